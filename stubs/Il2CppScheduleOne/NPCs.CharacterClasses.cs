// Stand-in for the game's Il2CppScheduleOne.NPCs.CharacterClasses: the mod imports this namespace but uses nothing from it.
namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    internal static class NamespaceMarker { }
}
