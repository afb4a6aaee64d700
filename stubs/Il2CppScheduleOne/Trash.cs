// Stand-in for the game's Il2CppScheduleOne.Trash (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne.Trash
{
    public class TrashItem : MonoBehaviour
    {
        public string ID = "";
        public int Size = 1;
        // Nothing in the stand-in drags trash around.
        public bool IsBeingDragged() => false;
    }

    public class TrashBag : TrashItem { }

    // What a container or a grabber holds: trash ids with their counts, in the order they went in. Serialized: each
    // placed container has its own.
    [Serializable]
    public class TrashContent : Il2CppSystem.Object
    {
        public readonly List<(string ID, int Quantity)> Entries = new();

        public void AddTrash(string id, int quantity)
        {
            if (quantity <= 0) return;
            int i = Entries.FindIndex(e => e.ID == id);
            if (i >= 0) Entries[i] = (id, Entries[i].Quantity + quantity);
            else Entries.Add((id, quantity));
        }

        public void RemoveTrash(string id, int quantity)
        {
            int i = Entries.FindIndex(e => e.ID == id);
            if (i < 0) return;
            int left = Entries[i].Quantity - quantity;
            if (left > 0) Entries[i] = (id, left); else Entries.RemoveAt(i);
        }

        public int GetTotalSize() => Entries.Sum(e => e.Quantity * TrashManager.SizeOf(e.ID));
    }

    // A trash grabber's item: it carries the trash picked up.
    public class TrashGrabberInstance : ItemInstance
    {
        public TrashContent Content = new TrashContent();
        public TrashGrabberInstance() { }
        public TrashGrabberInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
        public int GetTotalSize() => Content.GetTotalSize();

        public override ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (TrashGrabberInstance)base.GetCopy(overrideQuantity);
            copy.Content = new TrashContent();
            foreach (var e in Content.Entries) copy.Content.AddTrash(e.ID, e.Quantity);
            return copy;
        }
    }

    public class TrashGrabberDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new TrashGrabberInstance(this, quantity);
    }

    public class TrashContainer : MonoBehaviour
    {
        public int TrashCapacity = 20;
        public Transform TrashBagDropLocation;
        public TrashContent Content = new TrashContent();
        public int TrashLevel => Content.GetTotalSize();
    }

    public class TrashContainerItem : GridItem
    {
        public TrashContainer Container;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID) => base.InitializeGridItem(instance, GUID);

        public void TrashLevelChanged()
        {
            foreach (var v in GetComponentsInChildren<TrashContainerVisuals>(true)) v.UpdateVisuals();
        }
    }

    public class TrashContainerVisuals : MonoBehaviour
    {
        public Transform VisualsContainer;

        // The pile shows while the container holds any trash.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVisuals()
        {
            var container = GetComponentInParent<TrashContainer>();
            if (VisualsContainer != null && container != null) VisualsContainer.gameObject.SetActive(container.TrashLevel > 0);
        }
    }

    public class TrashManager : NetworkSingleton<TrashManager>
    {
        public Il2CppReferenceArray<TrashItem> TrashPrefabs = new Il2CppReferenceArray<TrashItem>(0);
        public Il2CppSystem.Collections.Generic.List<TrashItem> _trashItems = new Il2CppSystem.Collections.Generic.List<TrashItem>();

        public TrashItem GetTrashPrefab(string id) => TrashPrefabs?.FirstOrDefault(p => p != null && p.ID == id);

        internal static int SizeOf(string id) => Instance?.GetTrashPrefab(id)?.Size ?? 1;

        public TrashItem CreateTrashItem(string id, Vector3 position, Quaternion rotation, Vector3 initialVelocity, string guid)
        {
            var prefab = GetTrashPrefab(id);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab.gameObject, position, rotation);
            go.SetActive(true);
            var item = go.GetComponent<TrashItem>();
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) rb.velocity = initialVelocity;
            _trashItems.Add(item);
            return item;
        }

        public void DestroyTrash(TrashItem item)
        {
            if (item == null) return;
            _trashItems.Remove(item);
            Object.Destroy(item.gameObject);
        }
    }
}
