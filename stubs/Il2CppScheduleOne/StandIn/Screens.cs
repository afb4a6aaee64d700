// Stand-in for the game's HUD canvas in the "Main" scene (stand-in only): the station screens, the storage menu and the
// item UI manager, with the slot widgets, labels and buttons the mod reads and lays out. Nothing is drawn.
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.StandIn
{
    public static class Screens
    {
        static TextMeshProUGUI Label(Transform parent, string name, string text, Vector2 pos, float width = 200f)
        {
            var t = Kit.Rect(parent, name, pos, new Vector2(width, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = 18f;
            return t;
        }

        // One slot on screen: background, caption, hint, problem text and the container of the item's icon.
        public static ItemSlotUI Slot(Transform parent, string name, string caption, Vector2 pos)
        {
            var rt = Kit.Rect(parent, name, pos, new Vector2(80f, 80f));
            Kit.Rect(rt, "Background", Vector2.zero, new Vector2(80f, 80f)).gameObject.AddComponent<Image>();
            var ui = rt.gameObject.AddComponent<ItemSlotUI>();
            ui.Rect = rt;
            ui.ItemContainer = Kit.Rect(rt, "ItemContainer", Vector2.zero, new Vector2(70f, 70f));
            ui.LockContainer = Kit.Rect(rt, "LockContainer", Vector2.zero, new Vector2(80f, 80f)).gameObject;
            ui.LockContainer.SetActive(false);
            Label(rt, "Label", caption, new Vector2(0f, -55f), 80f);
            Label(rt, "Hint", "", new Vector2(0f, 55f), 80f).gameObject.SetActive(false);
            Label(rt, "Problem", "", new Vector2(0f, -75f), 80f);
            return ui;
        }

        static Button Button(Transform parent, string name, string text, Vector2 pos)
        {
            var rt = Kit.Rect(parent, name, pos, new Vector2(160f, 40f));
            rt.gameObject.AddComponent<Image>();
            var b = rt.gameObject.AddComponent<Button>();
            Label(rt, "Label", text, Vector2.zero, 150f);
            return b;
        }

        // A screen: an inactive root with the component (so its fields are set before it wakes), and its container.
        static T Screen<T>(Transform canvas, string name, out RectTransform container) where T : Component
        {
            var rt = Kit.Rect(canvas, name, Vector2.zero, new Vector2(1920f, 1080f));
            rt.gameObject.SetActive(false);
            container = Kit.Rect(rt, "Container", Vector2.zero, new Vector2(800f, 500f));
            return rt.gameObject.AddComponent<T>();
        }

        static ListingUI _listingPrefab;

        // A shop's counter: the scrolling list its buttons go in (cloned from one button prefab) and the detail panel.
        public static void Shop(ShopInterface shop)
        {
            if (_listingPrefab == null)
            {
                var rt = Kit.Rect(Kit.Holder, "ListingUI", Vector2.zero, new Vector2(300f, 60f));
                _listingPrefab = rt.gameObject.AddComponent<ListingUI>();
                _listingPrefab.Icon = Kit.Rect(rt, "Icon", new Vector2(-120f, 0f), new Vector2(50f, 50f)).gameObject.AddComponent<Image>();
                _listingPrefab.NameLabel = Label(rt, "Name", "", new Vector2(0f, 10f));
                _listingPrefab.PriceLabel = Label(rt, "Price", "", new Vector2(0f, -15f));
                _listingPrefab.LockedContainer = Kit.Rect(rt, "Locked", Vector2.zero, new Vector2(300f, 60f)).gameObject;
            }
            var root = Kit.Rect(shop.transform, "Container", Vector2.zero, new Vector2(900f, 600f));
            var scroll = Kit.Rect(root, "Scroll View", new Vector2(-200f, 0f), new Vector2(320f, 560f)).gameObject.AddComponent<ScrollRect>();
            scroll.viewport = Kit.Rect(scroll.transform, "Viewport", Vector2.zero, new Vector2(320f, 560f));
            scroll.content = Kit.Rect(scroll.viewport, "Content", Vector2.zero, new Vector2(320f, 560f));
            scroll.horizontal = false;
            shop.ListingScrollRect = scroll;
            shop.ListingUIPrefab = _listingPrefab;
            var panel = Kit.Rect(root, "DetailPanel", new Vector2(250f, 0f), new Vector2(400f, 560f)).gameObject.AddComponent<ShopDetailPanel>();
            panel.NameLabel = Label(panel.transform, "Name", "", new Vector2(0f, 200f), 380f);
            panel.DescriptionLabel = Label(panel.transform, "Description", "", new Vector2(0f, 100f), 380f);
            panel.gameObject.SetActive(false);
            shop.DetailPanel = panel;
        }

        public static void Build()
        {
            var canvas = Kit.Rect(null, "UI", Vector2.zero, new Vector2(1920f, 1080f));

            var mix = Screen<MixingStationInterface>(canvas, "MixingStationInterface", out var c);
            Label(c, "Title", "Mixing Station", new Vector2(0f, 220f));
            var slots = Kit.Rect(c, "ItemSlots", new Vector2(0f, 40f), new Vector2(600f, 120f));
            mix.ProductSlotUI = Slot(slots, "ProductSlot", "Product", new Vector2(-200f, 0f));
            Kit.Rect(slots, "Plus", new Vector2(-100f, 0f), new Vector2(30f, 30f));
            mix.IngredientSlotUI = Slot(slots, "IngredientSlot", "Mixer", new Vector2(0f, 0f));
            Kit.Rect(slots, "Arrow", new Vector2(100f, 0f), new Vector2(40f, 30f));
            mix.PreviewSlotUI = Slot(slots, "PreviewSlot", "Output", new Vector2(200f, 0f));
            Kit.Rect(slots, "Shade", Vector2.zero, new Vector2(600f, 120f));
            mix.PreviewIcon = Kit.Rect(c, "PreviewIcon", new Vector2(200f, 140f), new Vector2(60f, 60f)).gameObject.AddComponent<Image>();
            mix.UnknownOutputIcon = Kit.Rect(c, "UnknownOutputIcon", new Vector2(200f, 140f), new Vector2(60f, 60f));
            mix.PreviewLabel = Label(c, "PreviewLabel", "", new Vector2(200f, 190f));
            mix.PreviewPropertiesLabel = Label(c, "PreviewPropertiesLabel", "", new Vector2(320f, 140f));
            mix.InstructionLabel = Label(c, "InstructionLabel", "", new Vector2(0f, -100f), 400f);
            mix.BeginButton = Button(c, "BeginButton", "Begin", new Vector2(0f, -170f));
            mix.BeginButton.onClick.AddListener((System.Action)mix.BeginButtonPressed);
            Kit.Rect(mix.BeginButton.transform, "EmbeddedInputPrompt", new Vector2(-60f, 0f), new Vector2(30f, 30f));

            var press = Screen<BrickPressCanvas>(canvas, "BrickPressCanvas", out c);
            Label(c, "ProductCaption", "Product", new Vector2(-150f, 120f));
            press.ProductSlotUIs = new[] { Slot(c, "ProductSlot 1", "", new Vector2(-200f, 40f)), Slot(c, "ProductSlot 2", "", new Vector2(-100f, 40f)) };
            Label(c, "OutputCaption", "Output", new Vector2(150f, 120f));
            press.OutputSlotUI = Slot(c, "OutputSlot", "", new Vector2(150f, 40f));
            press.InstructionLabel = Label(c, "InstructionLabel", "", new Vector2(0f, -100f), 400f);
            press.BeginButton = Button(c, "BeginButton", "Press", new Vector2(0f, -170f));

            var rack = Screen<DryingRackInterface>(canvas, "DryingRackInterface", out c);
            Label(c, "InputCaption", "Input", new Vector2(-150f, 120f));
            rack.InputSlotUI = Slot(c, "InputSlot", "", new Vector2(-150f, 40f));
            Label(c, "OutputCaption", "Output", new Vector2(150f, 120f));
            rack.OutputSlotUI = Slot(c, "OutputSlot", "", new Vector2(150f, 40f));

            var pack = Screen<PackagingStationCanvas>(canvas, "PackagingStationCanvas", out c);
            pack.ProductSlotUI = Slot(c, "ProductSlot", "Product", new Vector2(-200f, 40f));
            pack.PackagingSlotUI = Slot(c, "PackagingSlot", "Packaging", new Vector2(0f, 40f));
            pack.OutputSlotUI = Slot(c, "OutputSlot", "Output", new Vector2(200f, 40f));
            pack.InstructionLabel = Label(c, "InstructionLabel", "", new Vector2(0f, -100f), 400f);
            pack.BeginButton = Button(c, "BeginButton", "Begin", new Vector2(0f, -170f));

            var menu = Screen<StorageMenu>(canvas, "StorageMenu", out c);
            menu.Container = c;
            menu.TitleLabel = Label(c, "Title", "", new Vector2(0f, 220f), 400f);
            menu.SubtitleLabel = Label(c, "Subtitle", "", new Vector2(0f, 190f), 400f);
            menu.SlotContainer = Kit.Rect(c, "SlotContainer", Vector2.zero, new Vector2(700f, 300f));
            menu.SlotGridLayout = menu.SlotContainer.gameObject.AddComponent<GridLayoutGroup>();
            menu.SlotGridLayout.cellSize = new Vector2(80f, 80f);
            menu.SlotGridLayout.spacing = new Vector2(8f, 8f);
            menu.SlotGridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            menu.SlotGridLayout.constraintCount = 5;
            var uis = new ItemSlotUI[20];
            for (int i = 0; i < uis.Length; i++) uis[i] = Slot(menu.SlotContainer, "Slot " + i, "", new Vector2((i % 5) * 88f - 176f, -(i / 5) * 88f));
            menu.SlotsUIs = uis;
            menu.CloseButtonContainer = Kit.Rect(c, "CloseButtonContainer", new Vector2(0f, -220f), new Vector2(160f, 40f));
            Button(menu.CloseButtonContainer, "CloseButton", "Close", Vector2.zero);

            var items = new GameObject("ItemUIManager").AddComponent<ItemUIManager>();
            items.transform.SetParent(canvas, false);
            var prefab = Slot(Kit.Holder, "ItemSlotUI", "", Vector2.zero);
            items.ItemSlotUIPrefab = prefab;
            new GameObject("NotificationsManager").AddComponent<NotificationsManager>().transform.SetParent(canvas, false);
            new GameObject("Console").AddComponent<ConsoleUI>().transform.SetParent(canvas, false);

            // Screens wake with their widgets in place; they stay closed (and their roots active, as the game keeps them).
            foreach (var s in new Component[] { mix, press, rack, pack, menu }) s.gameObject.SetActive(true);
        }
    }
}
