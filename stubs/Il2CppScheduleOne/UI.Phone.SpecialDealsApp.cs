// Stand-in for the game's Il2CppScheduleOne.UI.Phone.SpecialDealsApp: the mod imports this namespace but uses nothing from it.
namespace Il2CppScheduleOne.UI.Phone.SpecialDealsApp
{
    internal static class NamespaceMarker { }
}
