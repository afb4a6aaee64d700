// Stand-in for the game's Il2CppScheduleOne.Law: the mod imports this namespace but uses nothing from it.
namespace Il2CppScheduleOne.Law
{
    internal static class NamespaceMarker { }
}
