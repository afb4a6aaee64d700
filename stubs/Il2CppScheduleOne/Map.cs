// Stand-in for the game's Il2CppScheduleOne.Map (only what the mod uses).
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    // A building NPCs can go into; its identity comes from BakedGUID when it wakes.
    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName = "";
        public string BakedGUID = "";
        public Il2CppReferenceArray<StaticDoor> Doors = new Il2CppReferenceArray<StaticDoor>(0);
        public Il2CppSystem.Guid GUID;

        private void Awake()
        {
            if (!string.IsNullOrEmpty(BakedGUID)) GUID = new Il2CppSystem.Guid(BakedGUID);
        }

        public void SetGUID(Il2CppSystem.Guid guid) { GUID = guid; }
    }

    // An NPC's marker on the phone map.
    public class NPCPoI : MonoBehaviour
    {
        public NPC NPC;
        public Transform IconContainer;
    }
}
