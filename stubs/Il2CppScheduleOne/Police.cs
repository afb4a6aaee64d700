// Stand-in for the game's Il2CppScheduleOne.Police: the mod imports this namespace but uses nothing from it.
namespace Il2CppScheduleOne.Police
{
    internal static class NamespaceMarker { }
}
