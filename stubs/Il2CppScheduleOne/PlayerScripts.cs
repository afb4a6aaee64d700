// Stand-in for the game's Il2CppScheduleOne.PlayerScripts (only what the mod uses).
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne.PlayerScripts
{
    // The game's named input buttons over the engine's keys.
    public static class GameInput
    {
        public enum ButtonCode { SecondaryClick }

        public static bool GetButton(ButtonCode button) => button switch
        {
            ButtonCode.SecondaryClick => Input.GetKey(KeyCode.Mouse1),
            _ => false,
        };
    }

    public class Player : NetworkBehaviour
    {
        public bool IsLocalPlayer;
    }

    public class HotbarSlot : ItemSlot { }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        private const int HotbarSize = 8;
        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = NewHotbar();
        public HotbarSlot equippedSlot;
        public Equippable Equippable;

        private static Il2CppSystem.Collections.Generic.List<HotbarSlot> NewHotbar()
        {
            var list = new Il2CppSystem.Collections.Generic.List<HotbarSlot>();
            for (int i = 0; i < HotbarSize; i++) list.Add(new HotbarSlot());
            return list;
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            if (item == null) return false;
            int room = 0;
            for (int i = 0; i < hotbarSlots.Count; i++) room += hotbarSlots[i].GetCapacityForItem(item);
            return room >= quantity;
        }

        // Stacks onto slots already holding the item first, then fills empty slots.
        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null) return;
            int left = item.Quantity;
            for (int pass = 0; pass < 2 && left > 0; pass++)
                for (int i = 0; i < hotbarSlots.Count && left > 0; i++)
                {
                    var slot = hotbarSlots[i];
                    if ((slot.ItemInstance == null) != (pass == 1)) continue;
                    int n = Math.Min(left, slot.GetCapacityForItem(item));
                    if (n <= 0) continue;
                    if (slot.ItemInstance == null) slot.SetStoredItem(item.GetCopy(n));
                    else slot.ChangeQuantity(n);
                    left -= n;
                }
        }

        // Holds the slot's item: its definition's equippable prefab is cloned in front of the camera.
        public void Equip(HotbarSlot slot)
        {
            if (Equippable != null) Equippable.Unequip();
            Equippable = null;
            equippedSlot = slot;
            var prefab = slot?.ItemInstance?.Definition?.TryCast<StorableItemDefinition>()?.Equippable;
            if (prefab == null) return;
            var holder = PlayerSingleton<PlayerCamera>.Instance;
            var go = Object.Instantiate(prefab.gameObject, holder != null ? holder.transform : transform);
            go.SetActive(true);
            Equippable = go.GetComponent<Equippable>();
            Equippable?.Equip(slot.ItemInstance);
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public Collider Controller;

        /// <summary>
        /// Only the transform is moved in this stub, and resetVelocity is ignored.
        /// </summary>
        public void Teleport(Vector3 position, bool resetVelocity = true) { transform.position = position; }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Il2CppSystem.Collections.Generic.List<string> activeUIElements = new Il2CppSystem.Collections.Generic.List<string>();
        public int ActiveUIElementCount => activeUIElements.Count;

        public void OverrideTransform(Vector3 worldPos, Quaternion rot, float lerpTime, bool keepParented = false)
        {
            transform.SetPositionAndRotation(worldPos, rot);
        }
    }
}
