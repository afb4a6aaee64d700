// Stand-in for the game's Il2CppScheduleOne.NPCs (only what the mod uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Relation;

namespace Il2CppScheduleOne.NPCs
{
    // A character of the world. Its parts (dialogue, movement, behaviours, inventory, avatar) are components on it or
    // its children, looked up on first use unless set.
    public class NPC : NetworkBehaviour
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
        public NPCData NPCData = new NPCData();
        public Sprite MugshotSprite => NPCData?.Appearance?.Mugshot;
        public MSGConversation MSGConversation;
        public NPCRelationData RelationData = new NPCRelationData();
        public bool IsConscious = true;
        public bool isVisible = true;
        public NPCEnterableBuilding CurrentBuilding;
        public bool isInBuilding => CurrentBuilding != null;

        DialogueHandler _dialogueHandler;
        NPCMovement _movement;
        NPCBehaviour _behaviour;
        NPCInventory _inventory;
        AvatarFramework.Avatar _avatar;
        public DialogueHandler DialogueHandler { get => _dialogueHandler != null ? _dialogueHandler : _dialogueHandler = GetComponentInChildren<DialogueHandler>(true); set => _dialogueHandler = value; }
        public NPCMovement Movement { get => _movement != null ? _movement : _movement = GetComponentInChildren<NPCMovement>(true); set => _movement = value; }
        public NPCBehaviour Behaviour { get => _behaviour != null ? _behaviour : _behaviour = GetComponentInChildren<NPCBehaviour>(true); set => _behaviour = value; }
        public NPCInventory Inventory { get => _inventory != null ? _inventory : _inventory = GetComponentInChildren<NPCInventory>(true); set => _inventory = value; }
        public AvatarFramework.Avatar Avatar { get => _avatar != null ? _avatar : _avatar = GetComponentInChildren<AvatarFramework.Avatar>(true); set => _avatar = value; }
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots => Inventory != null ? Inventory.ItemSlots : new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        protected virtual void Awake() { if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this); }
        protected virtual void OnDestroy() => NPCManager.NPCRegistry.Remove(this);

        // Hides or shows the body (the avatar object when there is one, else nothing but the flag).
        public void SetVisible(bool visible, bool network)
        {
            isVisible = visible;
            if (Avatar != null && Avatar.gameObject != gameObject) Avatar.gameObject.SetActive(visible);
        }

        public void EnterBuilding(NPCEnterableBuilding building) => CurrentBuilding = building;

        public void ExitBuilding(NPCEnterableBuilding building)
        {
            if (building == null || CurrentBuilding == building) CurrentBuilding = null;
        }
    }

    public class NPCManager : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();
    }

    // What an NPC carries: a list of item slots it owns.
    public class NPCInventory : MonoBehaviour, IItemSlotOwner
    {
        public int SlotCount;
        public NPC _npc;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (_npc == null) _npc = GetComponentInParent<NPC>();
            while (ItemSlots.Count < SlotCount)
            {
                var slot = new ItemSlot();
                slot.SetSlotOwner(this);
                if (!ItemSlots.Contains(slot)) ItemSlots.Add(slot);
            }
        }
    }

    public class NPCSpeedController : MonoBehaviour
    {
        public float SpeedMultiplier = 1f;
        public void SetSpeedMultiplier(float mult) => SpeedMultiplier = mult;
    }

    // Moves the NPC it belongs to. There is no navmesh here, so a destination is recorded but never reached by walking.
    public class NPCMovement : MonoBehaviour
    {
        NPCSpeedController _speed;
        public NPCSpeedController SpeedController { get => _speed != null ? _speed : _speed = GetComponentInParent<NPC>()?.GetComponentInChildren<NPCSpeedController>(true); set => _speed = value; }
        public Vector3 CurrentDestination;
        public bool IsMoving;

        Transform Body => GetComponentInParent<NPC>() is { } npc ? npc.transform : transform;

        public void SetDestination(Vector3 pos)
        {
            CurrentDestination = pos;
            IsMoving = false; // no path
        }

        public void Stop() => IsMoving = false;

        public void Warp(Vector3 position) => Body.position = position;

        public void Warp(Vector3 position, Quaternion rotation) => Body.SetPositionAndRotation(position, rotation);

        public void FacePoint(Vector3 point, float lerpTime)
        {
            var dir = point - Body.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0f) Body.rotation = Quaternion.LookRotation(dir);
        }
    }
}
