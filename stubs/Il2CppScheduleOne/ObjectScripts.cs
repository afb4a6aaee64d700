// Stand-in for the game's Il2CppScheduleOne.ObjectScripts (only what the mod uses): placed stations, storage, pots and lights.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.ObjectScripts
{
    // ---------------------------------------------------------------- mixing

    public class MixOperation : Il2CppSystem.Object
    {
        public string ProductID;
        public EQuality ProductQuality;
        public string IngredientID;
        public int Quantity;

        public MixOperation() { }
        public MixOperation(string productID, EQuality productQuality, string ingredientID, int quantity)
        {
            ProductID = productID; ProductQuality = productQuality; IngredientID = ingredientID; Quantity = quantity;
        }

        // Known when one of the game's mix recipes turns this product and ingredient into a product.
        public bool IsOutputKnown(out ProductDefinition knownProduct)
        {
            knownProduct = null;
            var recipes = NetworkSingleton<ProductManager>.Instance?.mixRecipes;
            if (recipes == null) return false;
            for (int i = 0; i < recipes.Count; i++)
            {
                var r = recipes[i];
                if (r?.Product?.Item == null || r.Ingredients == null) continue;
                bool product = false, ingredient = false;
                for (int j = 0; j < r.Ingredients.Count; j++)
                {
                    var id = r.Ingredients[j]?.Item?.ID;
                    if (id == ProductID) product = true;
                    else if (id == IngredientID) ingredient = true;
                }
                if (!product || !ingredient) continue;
                knownProduct = r.Product.Item.TryCast<ProductDefinition>();
                if (knownProduct != null) return true;
            }
            return false;
        }
    }

    // A station's small display (minutes left, or a short text).
    public class StationClock : MonoBehaviour
    {
        public bool ScreenLit;
        public string Text = string.Empty;
        public void SetScreenLit(bool lit) => ScreenLit = lit;
        public void DisplayMinutes(int minutes) => Text = minutes.ToString();
        public void DisplayText(string text) => Text = text ?? string.Empty;
    }

    public class MixingStation : GridItem, IItemSlotOwner
    {
        public SlotList ItemSlots { get; set; } = new();
        public SlotList InputSlots = new();
        public SlotList OutputSlots = new();
        public ItemSlot ProductSlot, MixerSlot, OutputSlot;
        public int MaxMixQuantity;
        public int MixTimePerItem;
        public MixOperation CurrentMixOperation;
        public int CurrentMixTime;
        public InteractableObject IntObj;
        public StationClock Clock;
        public NetworkObject PlayerUserObject, NPCUserObject;
        public System.Action onMixStart, onMixDone;
        public AudioSource StartSound, DoneSound;

        public bool IsMixingDone => CurrentMixOperation != null && CurrentMixTime >= GetMixTimeForCurrentOperation();

        private void Awake() => EnsureSlots();

        // Every placed copy gets its own slots: a clone starts with the prefab's, which belong to the prefab.
        void EnsureSlots()
        {
            if (OutputSlot != null && ReferenceEquals(OutputSlot.SlotOwner, this)) return;
            ItemSlots = new SlotList();
            ProductSlot = new ItemSlot(); ProductSlot.SetSlotOwner(this);
            MixerSlot = new ItemSlot(); MixerSlot.SetSlotOwner(this);
            MixerSlot.AddFilter(new ItemFilter_MixingIngredient());
            OutputSlot = new ItemSlot(); OutputSlot.SetSlotOwner(this);
            OutputSlot.SetIsAddLocked(true);
            InputSlots = new SlotList(); InputSlots.Add(ProductSlot); InputSlots.Add(MixerSlot);
            OutputSlots = new SlotList(); OutputSlots.Add(OutputSlot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID)
        {
            EnsureSlots();
            base.InitializeGridItem(instance, GUID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hovered()
        {
            if (IntObj != null) IntObj.SetMessage("Use " + GetManagementName());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetManagementName() => ItemInstance?.Name ?? "Mixing Station";

        // The mix size: as much product as there is mixer for, up to the station's maximum.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetMixQuantity()
        {
            if (ProductSlot?.ItemInstance == null || MixerSlot?.ItemInstance == null) return 0;
            return Math.Min(Math.Min(ProductSlot.Quantity, MixerSlot.Quantity), MaxMixQuantity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanStartMix() =>
            CurrentMixOperation == null && GetMixQuantity() > 0 && (OutputSlot == null || OutputSlot.Quantity == 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMixingOperation(MixOperation operation, int mixTime)
        {
            CurrentMixOperation = operation;
            CurrentMixTime = mixTime;
            if (operation != null) MixingStart();
        }

        public int GetMixTimeForCurrentOperation() => CurrentMixOperation == null ? 0 : MixTimePerItem * CurrentMixOperation.Quantity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MixingStart() { if (StartSound != null) StartSound.Play(); onMixStart?.Invoke(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MixingDone() { if (DoneSound != null) DoneSound.Play(); onMixDone?.Invoke(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes)
        {
            if (CurrentMixOperation == null || IsMixingDone) return;
            CurrentMixTime += minutes;
            if (IsMixingDone) MixingDone();
        }

        public void TryCreateOutputItems() => RpcLogic___TryCreateOutputItems_2166136261();

        // A finished mix with a known result becomes that product in the output slot.
        public void RpcLogic___TryCreateOutputItems_2166136261()
        {
            var op = CurrentMixOperation;
            if (op == null || !IsMixingDone || !op.IsOutputKnown(out var product)) return;
            var item = product.GetDefaultInstance(op.Quantity);
            if (item is QualityItemInstance q) q.SetQuality(op.ProductQuality);
            OutputSlot.InsertItem(item);
            CurrentMixOperation = null;
            CurrentMixTime = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DynamicSaveData GetSaveData() => new DynamicSaveData { BaseData = GetBaseData() };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBeDestroyed(out string reason)
        {
            if (CurrentMixOperation != null) { reason = "Currently mixing"; return false; }
            foreach (var s in ItemSlots)
                if (s?.ItemInstance != null && s.Quantity > 0) { reason = "Contains items"; return false; }
            reason = string.Empty;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Destroy() => UnityEngine.Object.Destroy(gameObject);
    }

    public class MixingStationMk2 : MixingStation
    {
        public Il2CppTMPro.TextMeshPro ProgressLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateScreen()
        {
            if (ProgressLabel == null) return;
            ProgressLabel.enabled = true;
            ProgressLabel.text = CurrentMixOperation == null ? string.Empty
                : IsMixingDone ? "Done"
                : $"{GetMixTimeForCurrentOperation() - CurrentMixTime} mins remaining";
        }

        public void DisableScreen()
        {
            if (ProgressLabel != null) ProgressLabel.enabled = false;
        }
    }

    // ---------------------------------------------------------------- chemistry and oven

    public class ChemistryCookOperation : Il2CppSystem.Object
    {
        public string RecipeID;
        public EQuality ProductQuality;
    }

    public class ChemistryStation : GridItem
    {
        public NetworkObject PlayerUserObject, NPCUserObject;
        public ChemistryCookOperation CurrentCookOperation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendCookOperation(ChemistryCookOperation op) => CurrentCookOperation = op;
    }

    public class OvenCookOperation : Il2CppSystem.Object
    {
        public string IngredientID;
        public EQuality IngredientQuality;
        public int Quantity;
    }

    public class LabOven : GridItem
    {
        public NetworkObject PlayerUserObject, NPCUserObject;
        public OvenCookOperation CurrentOperation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendCookOperation(OvenCookOperation operation) => CurrentOperation = operation;
    }

    // ---------------------------------------------------------------- drying

    public class DryingOperation : Il2CppSystem.Object
    {
        public string ItemID;
        public int Quantity;
        public EQuality StartQuality;
        public int Time;
    }

    public class DryingRack : GridItem, IItemSlotOwner
    {
        public SlotList ItemSlots { get; set; } = new();
        public SlotList InputSlots = new();
        public SlotList OutputSlots = new();
        public ItemSlot InputSlot, OutputSlot;
        public int ItemCapacity;
        public int DryTime;
        public Il2CppSystem.Collections.Generic.List<DryingOperation> DryingOperations = new();

        private void Awake() => EnsureSlots();

        void EnsureSlots()
        {
            if (OutputSlot != null && ReferenceEquals(OutputSlot.SlotOwner, this)) return;
            ItemSlots = new SlotList();
            InputSlot = new ItemSlot(); InputSlot.SetSlotOwner(this);
            OutputSlot = new ItemSlot(); OutputSlot.SetSlotOwner(this);
            OutputSlot.SetIsAddLocked(true);
            InputSlots = new SlotList(); InputSlots.Add(InputSlot);
            OutputSlots = new SlotList(); OutputSlots.Add(OutputSlot);
            DryingOperations = new();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID)
        {
            EnsureSlots();
            base.InitializeGridItem(instance, GUID);
        }

        public int GetTotalDryingItems()
        {
            int n = 0;
            foreach (var op in DryingOperations) n += op.Quantity;
            return n;
        }

        public bool CanStartOperation() =>
            InputSlot?.ItemInstance != null && InputSlot.Quantity > 0 && GetTotalDryingItems() < ItemCapacity;

        // Hangs what the input holds, as far as the rack has room.
        public void StartOperation()
        {
            if (!CanStartOperation()) return;
            int n = Math.Min(InputSlot.Quantity, ItemCapacity - GetTotalDryingItems());
            var item = InputSlot.ItemInstance;
            DryingOperations.Add(new DryingOperation
            {
                ItemID = item.ID,
                Quantity = n,
                StartQuality = item is QualityItemInstance q ? q.Quality : default,
            });
            InputSlot.ChangeQuantity(-n, false);
        }

        // Hung items dry; once dried for DryTime minutes they come out one quality higher, if the output has room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes)
        {
            for (int i = DryingOperations.Count - 1; i >= 0; i--)
            {
                var op = DryingOperations[i];
                op.Time += minutes;
                if (op.Time < DryTime) continue;
                var item = Registry.GetItem(op.ItemID)?.GetDefaultInstance(op.Quantity);
                if (item == null) { DryingOperations.RemoveAt(i); continue; }
                if (item is QualityItemInstance q)
                    q.SetQuality((EQuality)Math.Min((int)op.StartQuality + 1, (int)Enum.GetValues(typeof(EQuality)).Cast<EQuality>().Max()));
                if (OutputSlot.GetCapacityForItem(item, false) < op.Quantity) continue;
                OutputSlot.InsertItem(item);
                DryingOperations.RemoveAt(i);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetBaseData() => base.GetBaseData();
    }

    // ---------------------------------------------------------------- packaging and pressing

    // Station slots that take only their kind: packaging in packaging slots, product in product slots.
    internal sealed class PackagingFilter : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) => instance?.Definition is PackagingDefinition;
    }

    internal sealed class ProductFilter : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) => instance is ProductItemInstance;
    }

    public class PackagingStation : GridItem, IItemSlotOwner
    {
        public enum EMode { Package, Unpackage }
        public enum EState { CanBegin, MissingItems, InsufficentProduct, OutputSlotFull, Mismatch, PackageSlotFull }

        public SlotList ItemSlots { get; set; } = new();
        public SlotList InputSlots = new();
        public SlotList OutputSlots = new();
        public ItemSlot ProductSlot, PackagingSlot, OutputSlot;
        public NetworkObject PlayerUserObject, NPCUserObject;
        public float PackagerEmployeeSpeedMultiplier = 1f;

        private void Awake() => EnsureSlots();

        void EnsureSlots()
        {
            if (OutputSlot != null && ReferenceEquals(OutputSlot.SlotOwner, this)) return;
            ItemSlots = new SlotList();
            PackagingSlot = new ItemSlot(); PackagingSlot.SetSlotOwner(this);
            PackagingSlot.AddFilter(new PackagingFilter());
            ProductSlot = new ItemSlot(); ProductSlot.SetSlotOwner(this);
            ProductSlot.AddFilter(new ProductFilter());
            OutputSlot = new ItemSlot(); OutputSlot.SetSlotOwner(this);
            InputSlots = new SlotList(); InputSlots.Add(PackagingSlot); InputSlots.Add(ProductSlot);
            OutputSlots = new SlotList(); OutputSlots.Add(OutputSlot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID)
        {
            EnsureSlots();
            base.InitializeGridItem(instance, GUID);
        }

        // Rendering of the packaging and product on the bench: nothing is drawn here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePackagingVisuals(int quantity) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateProductVisuals(int quantity) { }
    }

    public class BrickPress : GridItem, IItemSlotOwner
    {
        public SlotList ItemSlots { get; set; } = new();
        public SlotList InputSlots = new();
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemSlot> ProductSlots;
        public ItemSlot OutputSlot;
        public int ProductSlotCount = 2;
        public PackagingDefinition BrickPackaging;
        public StorageVisualizer OutputVisuals;
        public AudioSource SlamSound;
        public NetworkObject PlayerUserObject, NPCUserObject;

        private void Awake() => EnsureSlots();

        void EnsureSlots()
        {
            if (OutputSlot != null && ReferenceEquals(OutputSlot.SlotOwner, this)) return;
            ItemSlots = new SlotList();
            InputSlots = new SlotList();
            var slots = new ItemSlot[Math.Max(0, ProductSlotCount)];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new ItemSlot(); slots[i].SetSlotOwner(this);
                slots[i].AddFilter(new ProductFilter());
                InputSlots.Add(slots[i]);
            }
            ProductSlots = slots;
            OutputSlot = new ItemSlot(); OutputSlot.SetSlotOwner(this);
            OutputSlot.SetIsAddLocked(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID)
        {
            EnsureSlots();
            base.InitializeGridItem(instance, GUID);
        }

        int PerBrick => BrickPackaging != null ? Math.Max(1, BrickPackaging.Quantity) : int.MaxValue;

        // The product of which the slots hold enough (one brick's worth) in total.
        public bool HasSufficientProduct(ref ProductItemInstance product)
        {
            product = null;
            if (ProductSlots == null) return false;
            foreach (var slot in ProductSlots)
            {
                var p = slot?.ItemInstance as ProductItemInstance;
                if (p == null || p.AppliedPackaging != null) continue;
                int total = 0;
                foreach (var other in ProductSlots)
                    if (other?.ItemInstance != null && other.ItemInstance.CanStackWith(p, false)) total += other.Quantity;
                if (total >= PerBrick) { product = p; return true; }
            }
            return false;
        }

        public PackagingStation.EState GetState()
        {
            ProductItemInstance product = null;
            if (!HasSufficientProduct(ref product))
            {
                bool any = ProductSlots != null && ProductSlots.Any(s => s?.ItemInstance != null && s.Quantity > 0);
                return any ? PackagingStation.EState.InsufficentProduct : PackagingStation.EState.MissingItems;
            }
            var brick = MakeBrick(product);
            if (OutputSlot.ItemInstance != null && !OutputSlot.ItemInstance.CanStackWith(brick, false))
                return PackagingStation.EState.Mismatch;
            if (OutputSlot.GetCapacityForItem(brick, false) < 1) return PackagingStation.EState.OutputSlotFull;
            return PackagingStation.EState.CanBegin;
        }

        ProductItemInstance MakeBrick(ProductItemInstance product)
        {
            var brick = product.GetCopy(1) as ProductItemInstance;
            brick.SetPackaging(BrickPackaging);
            return brick;
        }

        // One brick's worth of the product is taken from the slots and one brick goes to the output.
        public void CompletePress(ProductItemInstance product)
        {
            if (product == null || BrickPackaging == null) return;
            var brick = MakeBrick(product);
            int need = PerBrick;
            foreach (var slot in ProductSlots)
            {
                if (need <= 0) break;
                if (slot?.ItemInstance == null || !slot.ItemInstance.CanStackWith(product, false)) continue;
                int n = Math.Min(need, slot.Quantity);
                slot.ChangeQuantity(-n, false);
                need -= n;
            }
            OutputSlot.InsertItem(brick);
        }
    }

    // ---------------------------------------------------------------- storage, pots, lights

    public class PlaceableStorageEntity : GridItem
    {
        public StorageEntity StorageEntity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID) => base.InitializeGridItem(instance, GUID);
    }

    public class Pot : Il2CppScheduleOne.Growing.GrowContainer
    {
        public Il2CppScheduleOne.Growing.SoilDefinition CurrentSoil;
        public float YieldMultiplier = 1f;
        public float GrowSpeedMultiplier = 1f;
        public float MoistureCapacity;
        public float _moistureDrainPerHour;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeGridItem(ItemInstance instance, string GUID) => base.InitializeGridItem(instance, GUID);
    }

    public class GrowLight : ProceduralGridItem
    {
        public UsableLightSource usableLightSource;
        public ToggleableLight Light;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeProceduralGridItem(ItemInstance instance, string GUID) => base.InitializeProceduralGridItem(instance, GUID);
    }
}
