// Stand-in for the game's Il2CppScheduleOne.Storage (only what the mod uses): storage entities, shelf grids and their visuals.
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : NetworkBehaviour, IItemSlotOwner
    {
        public enum EAccessSettings { Full }

        public SlotList _ItemSlots_k__BackingField = new SlotList();
        public SlotList ItemSlots { get => _ItemSlots_k__BackingField; set => _ItemSlots_k__BackingField = value; }
        public string StorageEntityName = "Storage";
        public string StorageEntitySubtitle = "";
        public int SlotCount = 8;
        public int DisplayRowCount = 1;
        public EAccessSettings AccessSettings = EAccessSettings.Full;
        public float MaxAccessDistance = 6f;
        public bool SlotsAreFilterable = true;
        public bool EmptyOnSleep;
        public NetworkObject CurrentAccessor { get; private set; }
        public Action onContentsChanged;

        // Slots are runtime objects: each storage makes its own on wake, and its visualizers show them.
        protected virtual void Awake()
        {
            if (ItemSlots == null || ItemSlots.Exists(s => s == null || !ReferenceEquals(s.SlotOwner, this))) ItemSlots = new SlotList();
            while (ItemSlots.Count < SlotCount) new ItemSlot().SetSlotOwner(this);
            if (SlotsAreFilterable) for (int i = 0; i < ItemSlots.Count; i++) ItemSlots[i].SetFilterable(true);
            foreach (var v in GetComponentsInChildren<StorageVisualizer>(true))
            {
                if (v.GetComponentInParent<StorageEntity>(true) != this) continue;
                v.itemSlots = new SlotList();
                for (int i = 0; i < ItemSlots.Count; i++) v.AddSlot(ItemSlots[i], false);
            }
        }

        internal void ContentsChanged() => onContentsChanged?.Invoke();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendAccessor(NetworkObject accessor) => SetAccessor(accessor);

        public void SetAccessor(NetworkObject accessor) => CurrentAccessor = accessor;

        // The value of what is stored: each item's purchase price times its quantity (cash counts at its balance).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNetworth()
        {
            float sum = 0f;
            for (int i = 0; i < ItemSlots.Count; i++)
            {
                var item = ItemSlots[i]?.ItemInstance;
                if (item is CashInstance cash) sum += cash.Balance;
                else if (item?.Definition is StorableItemDefinition def) sum += def.BasePurchasePrice * item.Quantity;
            }
            return sum;
        }
    }

    // The part of a storage object the player clicks to open it.
    public class StorageEntityInteractable : MonoBehaviour
    {
        public StorageEntity StorageEntity;
    }

    // The model an item shows while it sits on a shelf; it takes SizeX x SizeY grid tiles.
    public class StoredItem : MonoBehaviour
    {
        public int _footprintX = 1;
        public int _footprintY = 1;
        public Il2CppSystem.Collections.Generic.List<CoordinateStorageFootprintTilePair> _coordinateFootprintTilePairs = new();
        public int SizeX => _footprintX;
        public int SizeY => _footprintY;
        public ItemInstance item;
    }

    public class StorageTile : MonoBehaviour
    {
        public int x, y;
        public StorageGrid ownerGrid;
    }

    public class StorageGrid : MonoBehaviour
    {
        public static float gridSize = 0.25f;
        public Il2CppSystem.Collections.Generic.List<StorageTile> storageTiles = new();

        public void RegisterTile(StorageTile tile) { if (tile != null && !storageTiles.Contains(tile)) storageTiles.Add(tile); }
        public void DeregisterTile(StorageTile tile) => storageTiles.Remove(tile);
        public int GetTotalFootprintSize() => storageTiles.Count(t => t != null);
    }

    // Shows the stored items of its slots on its grids: one StoredItem per unit, placed tile by tile, as long as they fit.
    public class StorageVisualizer : MonoBehaviour
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<StorageGrid> StorageGrids = new StorageGrid[0];
        public int totalFootprintCapacity;
        public Transform ItemContainer;
        public SlotList itemSlots = new SlotList();
        bool _refreshQueued;

        public void AddSlot(ItemSlot slot, bool refresh = false)
        {
            if (slot == null || itemSlots.Contains(slot)) return;
            itemSlots.Add(slot);
            slot.onItemDataChanged += QueueRefresh;
            if (refresh) RefreshVisuals();
        }

        public void QueueRefresh() => _refreshQueued = true;

        void LateUpdate() { if (_refreshQueued) RefreshVisuals(); }

        public void RefreshVisuals()
        {
            _refreshQueued = false;
            if (ItemContainer == null) return;
            for (int c = ItemContainer.childCount - 1; c >= 0; c--) Object.Destroy(ItemContainer.GetChild(c).gameObject);
            var tiles = new List<StorageTile>();
            if (StorageGrids != null)
                foreach (var g in StorageGrids)
                    if (g != null) tiles.AddRange(g.storageTiles.Where(t => t != null));
            int capacity = totalFootprintCapacity > 0 ? totalFootprintCapacity : tiles.Count;
            int used = 0;
            for (int i = 0; i < itemSlots.Count; i++)
            {
                var item = itemSlots[i]?.ItemInstance;
                var prefab = (item?.Definition as StorableItemDefinition)?.StoredItem;
                if (prefab == null) continue;
                int size = Math.Max(1, prefab.SizeX * prefab.SizeY);
                for (int n = 0; n < item.Quantity && used + size <= capacity; n++)
                {
                    var stored = Object.Instantiate(prefab, ItemContainer);
                    stored.item = item;
                    stored.gameObject.SetActive(true);
                    if (used < tiles.Count) stored.transform.position = tiles[used].transform.position;
                    used += size;
                }
            }
        }
    }
}
