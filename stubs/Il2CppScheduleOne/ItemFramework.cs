// Stand-in for the game's Il2CppScheduleOne.ItemFramework (only what the mod uses): definitions, instances, slots, filters.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Standard, Premium, Heavenly }

    public class ItemDefinition : BaseItemDefinition
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit = 10;
        public Equippable Equippable;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;
        public FullRank RequiredRank;
        public StoredItem StoredItem;
    }

    public class BuildableItemDefinition : StorableItemDefinition
    {
        public BuildableItem BuiltItem;
    }

    // An ingredient that carries effect properties (the mixers).
    public class PropertyItemDefinition : StorableItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect> Properties = new();
    }

    public class QualityItemDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new QualityItemInstance(this, quantity, EQuality.Standard);
    }

    public class CashDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance(this, quantity);
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public string ID;
        public int Quantity;
        public event Action onDataChanged;

        public ItemInstance() { }
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            ID = definition?.ID;
            Quantity = quantity;
        }

        public string Name => Definition?.Name;
        public int StackLimit => Definition != null ? Definition.StackLimit : 1;

        public void ChangeQuantity(int change) { Quantity += change; DataChanged(); }
        protected void DataChanged() => onDataChanged?.Invoke();

        public virtual ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)MemberwiseClone();
            copy.NewPointer();
            copy.onDataChanged = null;
            if (overrideQuantity != -1) copy.Quantity = overrideQuantity;
            return copy;
        }

        public virtual bool CanStackWith(ItemInstance other, bool checkQuantities = true)
        {
            if (other == null || other.ID != ID || other.GetType() != GetType()) return false;
            return !checkQuantities || Quantity + other.Quantity <= StackLimit;
        }

        public virtual ItemData GetItemData() => new ItemData(ID, Quantity);
    }

    public class QualityItemInstance : ItemInstance
    {
        public EQuality Quality;
        public QualityItemInstance() { }
        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity) { Quality = quality; }
        public void SetQuality(EQuality quality) { Quality = quality; DataChanged(); }
        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            base.CanStackWith(other, checkQuantities) && ((QualityItemInstance)other).Quality == Quality;
        public override ItemData GetItemData() => new QualityItemData(ID, Quantity, Quality.ToString());
    }

    public class CashInstance : ItemInstance
    {
        public const float MAX_BALANCE = 1000f;
        public float Balance;
        public CashInstance() { }
        public CashInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
        public void ChangeBalance(float amount, bool _internal = false) => SetBalance(Balance + amount, _internal);
        public void SetBalance(float newBalance, bool _internal = false) { Balance = Mathf.Clamp(newBalance, 0f, MAX_BALANCE); DataChanged(); }
        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) => false;
        public override ItemData GetItemData() => new CashData(ID, Quantity, Balance);
    }

    public interface IItemSlotOwner
    {
        SlotList ItemSlots { get; set; }
    }

    public class ItemSlotLock : Il2CppSystem.Object
    {
        public NetworkObject LockOwner;
        public string LockReason;
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public IItemSlotOwner SlotOwner { get; private set; }
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;
        public bool IsLocked => ActiveLock != null;
        public ItemSlotLock ActiveLock { get; private set; }
        public bool IsAddLocked { get; private set; }
        public bool IsRemovalLocked { get; private set; }
        public Il2CppSystem.Collections.Generic.List<ItemFilter> HardFilters { get; private set; } = new();
        public SlotFilter PlayerFilter { get; private set; } = new SlotFilter();
        public bool CanPlayerSetFilter { get; private set; }
        public event Action onItemDataChanged;

        public void SetSlotOwner(IItemSlotOwner owner)
        {
            SlotOwner = owner;
            if (owner == null) return;
            owner.ItemSlots ??= new SlotList();
            if (!owner.ItemSlots.Contains(this)) owner.ItemSlots.Add(this);
        }

        public void SetStoredItem(ItemInstance instance, bool _internal = false)
        {
            if (ItemInstance != null) ItemInstance.onDataChanged -= ItemDataChanged;
            ItemInstance = instance;
            if (ItemInstance != null) ItemInstance.onDataChanged += ItemDataChanged;
            ItemDataChanged();
        }

        public void InsertItem(ItemInstance item)
        {
            if (item == null) return;
            if (ItemInstance == null) SetStoredItem(item.GetCopy());
            else ChangeQuantity(item.Quantity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.ChangeQuantity(change);
            if (ItemInstance.Quantity <= 0) ClearStoredInstance(_internal);
        }

        public void ClearStoredInstance(bool _internal = false) => SetStoredItem(null, _internal);

        public void ReplicateStoredInstance() => ItemDataChanged();

        void ItemDataChanged()
        {
            onItemDataChanged?.Invoke();
            (SlotOwner as StorageEntity)?.ContentsChanged();
        }

        public void AddFilter(ItemFilter filter) { if (filter != null) HardFilters.Add(filter); }

        public void SetPlayerFilter(SlotFilter filter, bool _internal = false) => PlayerFilter = filter ?? new SlotFilter();

        public void SetFilterable(bool filterable) => CanPlayerSetFilter = filterable;

        public bool DoesItemMatchHardFilters(ItemInstance item)
        {
            for (int i = 0; i < HardFilters.Count; i++)
                if (HardFilters[i] != null && !HardFilters[i].DoesItemMatchFilter(item)) return false;
            return true;
        }

        public bool DoesItemMatchPlayerFilters(ItemInstance item) => PlayerFilter == null || PlayerFilter.DoesItemMatchFilter(item);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCapacityForItem(ItemInstance item, bool checkPlayerFilters = false)
        {
            if (item == null || !DoesItemMatchHardFilters(item)) return 0;
            if (checkPlayerFilters && !DoesItemMatchPlayerFilters(item)) return 0;
            if (ItemInstance == null) return item.StackLimit;
            if (!ItemInstance.CanStackWith(item, false)) return 0;
            return Math.Max(0, ItemInstance.StackLimit - ItemInstance.Quantity);
        }

        public void ApplyLock(NetworkObject lockOwner, string lockReason, bool _internal = false) =>
            ActiveLock = new ItemSlotLock { LockOwner = lockOwner, LockReason = lockReason };

        public void RemoveLock(bool _internal = false) => ActiveLock = null;

        public void SetIsAddLocked(bool locked) => IsAddLocked = locked;

        public void SetIsRemovalLocked(bool locked) => IsRemovalLocked = locked;
    }

    public class ItemFilter : Il2CppSystem.Object
    {
        public virtual bool DoesItemMatchFilter(ItemInstance instance) => true;
    }

    public class ItemFilter_ID : ItemFilter
    {
        public bool IsWhitelist = true;
        public Il2CppSystem.Collections.Generic.List<string> IDs;
        public ItemFilter_ID(Il2CppSystem.Collections.Generic.List<string> ids) { IDs = ids ?? new(); }
        public override bool DoesItemMatchFilter(ItemInstance instance)
        {
            bool listed = instance != null && IDs.Contains(instance.ID);
            return IsWhitelist ? listed : !listed;
        }
    }

    // Accepts the mixers the game knows: items with mixing properties that a known mix recipe takes.
    public class ItemFilter_MixingIngredient : ItemFilter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoesItemMatchFilter(ItemInstance instance) => instance?.Definition is PropertyItemDefinition d
            && DevUtilities.NetworkSingleton<Product.ProductManager>.Instance?.mixRecipes.Exists(r => r.Ingredients.Exists(i => i.Item == d)) == true;
    }

    // Accepts product that is in packaging.
    public class ItemFilter_PackagedProduct : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) =>
            instance is Il2CppScheduleOne.Product.ProductItemInstance p && p.AppliedPackaging != null;
    }

    // The filter a player sets on a slot.
    public class SlotFilter : Il2CppSystem.Object
    {
        public enum EType { None }
        public EType Type;
        public Il2CppSystem.Collections.Generic.List<string> ItemIDs = new();
        public SlotFilter Clone() => new SlotFilter { Type = Type, ItemIDs = new Il2CppSystem.Collections.Generic.List<string>(ItemIDs) };
        public bool DoesItemMatchFilter(ItemInstance instance) => true;
    }
}
