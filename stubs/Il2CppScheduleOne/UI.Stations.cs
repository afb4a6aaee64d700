// Stand-in for the game's Il2CppScheduleOne.UI.Stations (only what the mod uses): the station screens. Nothing is drawn;
// the screens hold the station and their widgets, bind slot UIs to the station's slots and run the station's actions.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI.Items;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations
{
    internal static class StationScreens
    {
        public static void Bind(ItemSlotUI ui, ItemSlot slot)
        {
            if (ui == null) return;
            if (slot != null) ui.AssignSlot(slot); else ui.ClearSlot();
        }

        // While a station screen is open, a quick move from the inventory goes into its slots.
        public static void QuickMoveTo(System.Collections.Generic.IEnumerable<ItemSlot> slots) =>
            Singleton<ItemUIManager>.Instance?.SetSecondarySlots(slots);
    }

    public class MixingStationInterface : Singleton<MixingStationInterface>
    {
        public bool IsOpen;
        public MixingStation Station;
        public ItemSlotUI ProductSlotUI, IngredientSlotUI, PreviewSlotUI;
        public TextMeshProUGUI InstructionLabel, PreviewLabel, PreviewPropertiesLabel;
        public Button BeginButton;
        public Image PreviewIcon;
        public RectTransform UnknownOutputIcon;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(MixingStation station)
        {
            if (station == null) return;
            Station = station;
            IsOpen = true;
            StationScreens.Bind(ProductSlotUI, station.ProductSlot);
            StationScreens.Bind(IngredientSlotUI, station.MixerSlot);
            StationScreens.Bind(PreviewSlotUI, station.OutputSlot);
            StationScreens.QuickMoveTo(station.InputSlots);
            UpdateDisplayMode();
            StationContentsChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            ProductSlotUI?.ClearSlot(); IngredientSlotUI?.ClearSlot(); PreviewSlotUI?.ClearSlot();
            StationScreens.QuickMoveTo(null);
            Station = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsOpen && Station != null) CheckForUnknownMix();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StationContentsChanged()
        {
            UpdatePreview();
            UpdateInstruction();
            UpdateBeginButton();
        }

        // The product the loaded product and mixer would make, when that mix is known.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePreview()
        {
            ProductDefinition known = null;
            var product = Station?.ProductSlot?.ItemInstance;
            var mixer = Station?.MixerSlot?.ItemInstance;
            if (product != null && mixer != null)
                new MixOperation(product.ID, default, mixer.ID, 1).IsOutputKnown(out known);
            if (PreviewIcon != null) { PreviewIcon.sprite = known?.Icon; PreviewIcon.enabled = known != null; }
            if (PreviewLabel != null) PreviewLabel.text = known != null ? known.Name : string.Empty;
            if (PreviewPropertiesLabel != null) PreviewPropertiesLabel.text = known?.Properties != null ? GetPropertyListString(known.Properties) : string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInstruction()
        {
            if (InstructionLabel == null || Station == null) return;
            InstructionLabel.text = Station.CurrentMixOperation != null ? (Station.IsMixingDone ? "Mixing done" : "Mixing...")
                : Station.CanStartMix() ? $"Ready to mix {Station.GetMixQuantity()}x" : "Insert a product and a mixer";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBeginButton()
        {
            if (BeginButton != null) BeginButton.interactable = Station != null && Station.CanStartMix();
        }

        // Which panel shows (the slots, or the naming of a new mix): nothing is drawn here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDisplayMode() { }

        // A finished mix whose result is not known yet would ask for a name: there is no naming screen here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForUnknownMix() { }

        // Begin: the loaded product and mixer go into a mix operation on the station.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginButtonPressed()
        {
            if (Station == null || !Station.CanStartMix()) return;
            int quantity = Station.GetMixQuantity();
            var product = Station.ProductSlot.ItemInstance;
            var quality = product is QualityItemInstance q ? q.Quality : default;
            var op = new MixOperation(product.ID, quality, Station.MixerSlot.ItemInstance.ID, quantity);
            Station.ProductSlot.ChangeQuantity(-quantity, false);
            Station.MixerSlot.ChangeQuantity(-quantity, false);
            Station.SendMixingOperation(op, 0);
            StationContentsChanged();
        }

        public string GetPropertyString(Effect property) =>
            property == null ? string.Empty : $"<color=#{ColorUtility.ToHtmlStringRGBA(property.LabelColor)}>• {property.Name}</color>";

        public string GetPropertyListString(Il2CppSystem.Collections.Generic.List<Effect> properties)
        {
            var lines = new System.Collections.Generic.List<string>();
            if (properties != null) foreach (var p in properties) if (p != null) lines.Add(GetPropertyString(p));
            return string.Join("\n", lines);
        }
    }

    public class BrickPressCanvas : Singleton<BrickPressCanvas>
    {
        public bool IsOpen;
        public BrickPress Press;
        public Il2CppReferenceArray<ItemSlotUI> ProductSlotUIs = new ItemSlotUI[0];
        public ItemSlotUI OutputSlotUI;
        public Button BeginButton;
        public TextMeshProUGUI InstructionLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(BrickPress press)
        {
            if (press == null) return;
            Press = press;
            IsOpen = true;
            for (int i = 0; ProductSlotUIs != null && i < ProductSlotUIs.Length; i++)
                StationScreens.Bind(ProductSlotUIs[i], press.ProductSlots != null && i < press.ProductSlots.Length ? press.ProductSlots[i] : null);
            StationScreens.Bind(OutputSlotUI, press.OutputSlot);
            StationScreens.QuickMoveTo(press.InputSlots);
            UpdateUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            for (int i = 0; ProductSlotUIs != null && i < ProductSlotUIs.Length; i++) ProductSlotUIs[i]?.ClearSlot();
            OutputSlotUI?.ClearSlot();
            StationScreens.QuickMoveTo(null);
            Press = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsOpen && Press != null) UpdateUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            if (Press == null) return;
            var state = Press.GetState();
            if (BeginButton != null) BeginButton.interactable = state == PackagingStation.EState.CanBegin;
            if (InstructionLabel != null) InstructionLabel.text = state.ToString();
        }

        // Begin: one brick is pressed from the loaded product.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginButtonPressed()
        {
            if (Press == null || Press.GetState() != PackagingStation.EState.CanBegin) return;
            ProductItemInstance product = null;
            if (Press.HasSufficientProduct(ref product)) Press.CompletePress(product);
            UpdateUI();
        }
    }

    public class DryingRackInterface : Singleton<DryingRackInterface>
    {
        public bool IsOpen;
        public DryingRack Rack;
        public ItemSlotUI InputSlotUI, OutputSlotUI;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(DryingRack rack)
        {
            if (rack == null) return;
            Rack = rack;
            IsOpen = true;
            StationScreens.Bind(InputSlotUI, rack.InputSlot);
            StationScreens.Bind(OutputSlotUI, rack.OutputSlot);
            StationScreens.QuickMoveTo(rack.InputSlots);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            InputSlotUI?.ClearSlot(); OutputSlotUI?.ClearSlot();
            StationScreens.QuickMoveTo(null);
            Rack = null;
        }

        // Insert: what the input slot holds is hung on the rack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert()
        {
            if (Rack != null && Rack.CanStartOperation()) Rack.StartOperation();
        }
    }

    public class PackagingStationCanvas : Singleton<PackagingStationCanvas>
    {
        public bool IsOpen;
        public PackagingStation Station;
        public PackagingStation.EMode CurrentMode;
        public ItemSlotUI ProductSlotUI, PackagingSlotUI, OutputSlotUI;
        public Button BeginButton;
        public TextMeshProUGUI InstructionLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(PackagingStation station)
        {
            if (station == null) return;
            Station = station;
            IsOpen = true;
            StationScreens.Bind(ProductSlotUI, station.ProductSlot);
            StationScreens.Bind(PackagingSlotUI, station.PackagingSlot);
            StationScreens.Bind(OutputSlotUI, station.OutputSlot);
            StationScreens.QuickMoveTo(station.ItemSlots);
            SetMode(PackagingStation.EMode.Package);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            ProductSlotUI?.ClearSlot(); PackagingSlotUI?.ClearSlot(); OutputSlotUI?.ClearSlot();
            StationScreens.QuickMoveTo(null);
            Station = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMode(PackagingStation.EMode mode)
        {
            CurrentMode = mode;
            UpdateUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsOpen && Station != null) UpdateUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            if (Station == null) return;
            bool can = CanBegin(out _, out _);
            if (BeginButton != null) BeginButton.interactable = can;
            if (InstructionLabel != null) InstructionLabel.text = CurrentMode == PackagingStation.EMode.Package ? "Package" : "Unpackage";
        }

        // Package: one package from the packaging slot takes as much product as it holds. Unpackage: the reverse.
        bool CanBegin(out ProductItemInstance product, out PackagingDefinition packaging)
        {
            product = Station?.ProductSlot?.ItemInstance as ProductItemInstance;
            packaging = null;
            if (Station == null) return false;
            if (CurrentMode == PackagingStation.EMode.Package)
            {
                packaging = Station.PackagingSlot?.ItemInstance?.Definition as PackagingDefinition;
                return product != null && packaging != null && product.AppliedPackaging == null
                    && Station.ProductSlot.Quantity >= Math.Max(1, packaging.Quantity);
            }
            var packed = Station.OutputSlot?.ItemInstance as ProductItemInstance;
            return packed?.AppliedPackaging != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginButtonPressed()
        {
            if (!CanBegin(out var product, out var packaging)) return;
            if (CurrentMode == PackagingStation.EMode.Package)
            {
                var packed = product.GetCopy(1) as ProductItemInstance;
                packed.SetPackaging(packaging);
                if (Station.OutputSlot.GetCapacityForItem(packed, false) < 1) return;
                Station.ProductSlot.ChangeQuantity(-Math.Max(1, packaging.Quantity), false);
                Station.PackagingSlot.ChangeQuantity(-1, false);
                Station.OutputSlot.InsertItem(packed);
            }
            else
            {
                var packed = Station.OutputSlot.ItemInstance as ProductItemInstance;
                var pack = packed.AppliedPackaging;
                var loose = packed.GetCopy(Math.Max(1, pack.Quantity)) as ProductItemInstance;
                loose.SetPackaging(null);
                if (Station.ProductSlot.GetCapacityForItem(loose, false) < loose.Quantity) return;
                Station.OutputSlot.ChangeQuantity(-1, false);
                Station.ProductSlot.InsertItem(loose);
                var empty = pack.GetDefaultInstance(1);
                if (empty != null && Station.PackagingSlot.GetCapacityForItem(empty, false) >= 1) Station.PackagingSlot.InsertItem(empty);
            }
            UpdateUI();
        }
    }
}
