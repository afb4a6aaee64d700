// Stand-in for the game's Il2CppScheduleOne.Equipping (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne.Equipping
{
    // A held item's first-person object; the player inventory makes one from the item definition's prefab.
    public class Equippable : MonoBehaviour
    {
        public ItemInstance itemInstance;

        public virtual void Equip(ItemInstance item) { itemInstance = item; }

        public virtual void Unequip() { Object.Destroy(gameObject); }
    }

    public class Equippable_Viewmodel : Equippable
    {
        public AvatarEquippable AvatarEquippable;
    }

    public class Equippable_TrashGrabber : Equippable_Viewmodel
    {
        private const int Capacity = 20;
        public TrashGrabberInstance trashGrabberInstance;
        public Transform TrashContent;
        public Transform TrashContent_Min;
        public Transform TrashContent_Max;

        public override void Equip(ItemInstance item)
        {
            base.Equip(item);
            trashGrabberInstance = item as TrashGrabberInstance;
            RefreshVisuals();
        }

        // Room left, not the total size.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCapacity() => Capacity - (trashGrabberInstance?.GetTotalSize() ?? 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        public void PickupTrash(TrashItem item)
        {
            if (item == null || trashGrabberInstance == null) return;
            trashGrabberInstance.Content.AddTrash(item.ID, 1);
            var manager = NetworkSingleton<TrashManager>.Instance;
            if (manager != null) manager.DestroyTrash(item);
            else Object.Destroy(item.gameObject);
            RefreshVisuals();
        }

        // Throws out the last trash that went in, from the grabber forward.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectTrash()
        {
            var entries = trashGrabberInstance?.Content.Entries;
            var manager = NetworkSingleton<TrashManager>.Instance;
            if (entries == null || entries.Count == 0 || manager == null) return;
            string id = entries[entries.Count - 1].ID;
            trashGrabberInstance.Content.RemoveTrash(id, 1);
            manager.CreateTrashItem(id, transform.position + transform.forward * 0.5f, transform.rotation, transform.forward * 3f, System.Guid.NewGuid().ToString());
            RefreshVisuals();
        }

        // The content model sits between its empty and full poses by the fill.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshVisuals()
        {
            if (TrashContent == null || TrashContent_Min == null || TrashContent_Max == null) return;
            float fill = Mathf.Clamp01((trashGrabberInstance?.GetTotalSize() ?? 0) / (float)Capacity);
            TrashContent.localPosition = Vector3.Lerp(TrashContent_Min.localPosition, TrashContent_Max.localPosition, fill);
            TrashContent.localScale = Vector3.Lerp(TrashContent_Min.localScale, TrashContent_Max.localScale, fill);
        }
    }
}
