// Stand-in for the game's Il2CppScheduleOne.Tools (only what the mod uses: the namespace is imported, none of its types is used).
namespace Il2CppScheduleOne.Tools
{
    internal static class NamespaceMarker { }
}
