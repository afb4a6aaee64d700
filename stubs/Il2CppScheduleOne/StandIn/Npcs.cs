// Stand-in for the game's character prefabs (stand-in only): the parts every character of the game carries (avatar,
// movement with its speed, inventory, dialogue, behaviours) and the employee prefabs the employee manager hires from.
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static class Npcs
    {
        // Adds the standard character parts under npc (call it before the object wakes); parts already there are kept.
        public static void Body(GameObject npc, int inventorySlots = 5)
        {
            var t = npc.transform;
            if (npc.GetComponentInChildren<AvatarFramework.Avatar>(true) == null) Kit.Add<AvatarFramework.Avatar>(t, "Avatar");
            if (npc.GetComponentInChildren<global::Il2CppScheduleOne.Avatar.AvatarAppearance>(true) == null) Kit.Add<global::Il2CppScheduleOne.Avatar.AvatarAppearance>(t, "Avatar");
            if (npc.GetComponentInChildren<NPCMovement>(true) == null)
            {
                Kit.Add<NPCMovement>(t, "Movement");
                Kit.Add<NPCSpeedController>(t, "Movement");
            }
            if (npc.GetComponentInChildren<NPCInventory>(true) == null) Kit.Add<NPCInventory>(t, "Inventory").SlotCount = inventorySlots;
            if (npc.GetComponentInChildren<DialogueHandler>(true) == null) Kit.Add<DialogueHandler>(t, "Dialogue");
            if (npc.GetComponentInChildren<NPCBehaviour>(true) == null)
            {
                Kit.Add<NPCBehaviour>(t, "Behaviour");
                Kit.Add<StationaryBehaviour>(t, "Behaviour/Stationary");
            }
        }

        static T Employee<T>(string name) where T : Employee
        {
            var go = Kit.Prefab(name);
            var e = go.AddComponent<T>();
            Body(go);
            // Employees can be talked to: the player's interaction goes to their dialogue controller.
            Kit.Add<DialogueController>(go.transform, "Dialogue");
            // Hired employees are networked objects: stations record their user by it.
            go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            return e;
        }

        static Employee _botanist, _packager, _chemist, _cleaner;

        // Gives the manager the employee prefabs (made once, as assets).
        public static void Employees(EmployeeManager manager)
        {
            if (_botanist == null)
            {
                _botanist = Employee<Botanist>("Botanist");
                Kit.Add<AddSoilToGrowContainerBehaviour>(_botanist.transform, "Behaviour/Add Soil");
                _packager = Employee<Packager>("Packager");
                _chemist = Employee<Chemist>("Chemist");
                _cleaner = Employee<Cleaner>("Cleaner");
            }
            manager.BotanistPrefab = _botanist;
            manager.PackagerPrefab = _packager;
            manager.ChemistPrefab = _chemist;
            manager.CleanerPrefab = _cleaner;
        }
    }
}
