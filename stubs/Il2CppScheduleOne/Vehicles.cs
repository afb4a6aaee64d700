// Stand-in for the game's Il2CppScheduleOne.Vehicles (only what the mod uses).
namespace Il2CppScheduleOne.Vehicles
{
    // The game has this namespace; src imports it but names none of its types.
    internal static class NamespaceMarker { }
}
