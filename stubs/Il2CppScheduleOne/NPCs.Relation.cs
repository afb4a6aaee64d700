// Stand-in for the game's Il2CppScheduleOne.NPCs.Relation (only what the mod uses).
namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        public bool Unlocked;
    }
}
