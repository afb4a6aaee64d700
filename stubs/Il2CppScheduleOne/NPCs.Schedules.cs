// Stand-in for the game's Il2CppScheduleOne.NPCs.Schedules (only what the mod uses).
using UnityEngine;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Map;

namespace Il2CppScheduleOne.NPCs.Schedules
{
    // A schedule entry that has the NPC go into a building through one of its doors and stay there.
    public class NPCEvent_StayInBuilding : MonoBehaviour
    {
        public NPCEnterableBuilding Building;
        public StaticDoor Door;
        public bool IsActive;
    }
}
