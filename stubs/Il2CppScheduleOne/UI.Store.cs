// Stand-in for the game's Il2CppScheduleOne.UI.Store (only what the mod uses: the namespace is imported, none of its types is used).
namespace Il2CppScheduleOne.UI.Store
{
    internal static class NamespaceMarker { }
}
