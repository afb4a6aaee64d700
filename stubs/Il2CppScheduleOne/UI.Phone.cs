// Stand-in for the game's Il2CppScheduleOne.UI.Phone: the mod imports this namespace but uses nothing from it.
namespace Il2CppScheduleOne.UI.Phone
{
    internal static class NamespaceMarker { }
}
