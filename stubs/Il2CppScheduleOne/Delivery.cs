// Stand-in for the game's Il2CppScheduleOne.Delivery (only what the mod uses: the namespace is imported, none of its types is used).
namespace Il2CppScheduleOne.Delivery
{
    internal static class NamespaceMarker { }
}
