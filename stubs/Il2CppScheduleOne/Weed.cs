// Stand-in for the game's Il2CppScheduleOne.Weed (only what the mod uses).
namespace Il2CppScheduleOne.Weed
{
    // The game has this namespace; src imports it but names none of its types.
    internal static class NamespaceMarker { }
}
