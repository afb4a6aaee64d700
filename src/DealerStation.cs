/*
 * Keeps a registry of prepared dealer supply stations and gives each dealer a fixed row of ten
 * slots in the station's storage, with cash slots after all rows. It saves the dealer-to-row
 * mapping as a text file, one ID per line, where the line index is the row number. Setup grows and
 * filters a placed entity's storage and records it in two pointer-keyed dictionaries. OnMenuOpened
 * looks the storage up, claims rows for newly recruited dealers and swaps the game's slot grid for
 * a custom panel. Update must run every frame to close that panel when the menu goes away and to
 * refresh its labels, and CloseUi puts the game's layout back.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Product;
using Il2CppTMPro;

namespace MixingStationMkIII
{
    /// <summary>
    /// The Dealer Supply Station: one furniture piece with a drawer per recruited dealer
    /// plus a cash drawer.
    /// </summary>
    internal static class DealerStation
    {
        /// <summary>
        /// Row r covers slot indices r*10 through r*10+9; for example, row 2 is slots 20 to 29.
        /// </summary>
        public const int RowSlots = 10;
        /// <summary>
        /// Cash slots come after every dealer row. With 4 rows, TotalSlots is 4*10+10 = 50 and cash
        /// is slots 40 to 49.
        /// </summary>
        public const int CashSlots = 10;
        /// <summary>
        /// Added to an owner's ID to make the row-list entry that marks that owner's second drawer.
        /// </summary>
        private const string SecondSuffix = "#2";

        /// <summary>
        /// Read from config on every access, so TotalSlots and every slot range follow the current
        /// config value.
        /// </summary>
        public static int Rows => ModConfig.DealerStationRows;
        public static int TotalSlots => Rows * RowSlots + CashSlots;

        /// <summary>
        /// Pairs a placed entity with its storage component; slot ranges are worked out from Rows
        /// at each call, not stored here.
        /// </summary>
        public sealed class Station
        {
            public PlaceableStorageEntity Entity;
            public StorageEntity Storage;
            public Transform Root => Entity.transform;

            public IEnumerable<ItemSlot> Row(int r)
            {
                // Also bounded by the real slot count, so a storage with too few slots yields a
                // short or empty row instead of throwing.
                for (int i = r * RowSlots; i < (r + 1) * RowSlots && i < Storage.ItemSlots.Count; i++)
                    yield return Storage.ItemSlots[i];
            }

            /// <summary>Row plus the owner's second drawer, if they have one.</summary>
            public IEnumerable<ItemSlot> Drawer(int r)
            {
                foreach (var slot in Row(r)) yield return slot;
                // The second row comes from the shared row list, not from this station, so every
                // station gives the same owner the same pair of rows.
                int second = DealerStation.SecondRow(r);
                if (second < 0) yield break;
                foreach (var slot in Row(second)) yield return slot;
            }

            public IEnumerable<ItemSlot> Cash()
            {
                // Starts right after the last dealer row, at Rows*RowSlots.
                for (int i = Rows * RowSlots; i < TotalSlots && i < Storage.ItemSlots.Count; i++)
                    yield return Storage.ItemSlots[i];
            }
        }

        /// <summary>
        /// Both maps are keyed by native pointer and point at the same Station object; ByEntity
        /// drives enumeration and the Setup duplicate check, and ByStorage serves lookups from a
        /// storage menu.
        /// </summary>
        private static readonly Dictionary<nint, Station> ByEntity = new();
        private static readonly Dictionary<nint, Station> ByStorage = new();

        /// <summary>Live stations; stale entries are dropped on the way.</summary>
        public static IEnumerable<Station> All()
        {
            // Iterates over a snapshot because stale keys are removed inside the loop; as a lazy
            // iterator, it prunes only as far as the caller enumerates.
            foreach (var p in ByEntity.Keys.ToList())
            {
                var s = ByEntity[p];
                if (s.Entity == null || s.Entity.WasCollected
                    || s.Storage == null || s.Storage.WasCollected)
                {
                    ByEntity.Remove(p);
                    // Finds the storage key by reference to the same Station, so both maps lose
                    // the stale entry together.
                    foreach (var k in ByStorage.Where(kv => kv.Value == s).Select(kv => kv.Key).ToList()) ByStorage.Remove(k);
                    continue;
                }
                yield return s;
            }
        }

        public static Station Get(StorageEntity storage)
        {
            // Returns null for a null storage or for one that Setup never registered.
            return storage != null && ByStorage.TryGetValue(storage.Pointer, out var s) ? s : null;
        }

        private static string RowsFile => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleMaintenance", "dealer_rows.txt");
        /// <summary>
        /// Null until RowIds first loads it, then cached for the session; entries are dealer IDs or
        /// ID+"#2" second-drawer markers.
        /// </summary>
        private static List<string> _rowIds;

        // ---- dealer <-> row persistence ---------------------------

        /// <summary>The station row this dealer uses, claiming one if they have
        /// none. A row is allocated once and never changes, so a dealer's storage
        /// slot index is stable for the life of the save. -1 if the station is
        /// full. Capn Cook gets a second row automatically (his drawer is twice
        /// the size).</summary>
        public static int RowOf(Dealer d)
        {
            // An existing entry at an index of Rows or more, for example after the configured row
            // count drops, returns -1 but stays in the list.
            if (d == null) return -1;
            var ids = RowIds();
            int found = ids.IndexOf(d.ID);
            if (found >= 0)
            {
                // A drawer owner who can hold a second one but has none yet
                // gets it now.
                if (found < Rows && HasDoubleDrawer(d.ID) && !ids.Contains(d.ID + SecondSuffix)
                    && ids.Count < Rows)
                {
                    ids.Add(d.ID + SecondSuffix);
                    SaveRows();
                }
                // Returns the first row even when a second was just added, because callers reach
                // the second through SecondRow.
                return found >= Rows ? -1 : found;
            }
            if (ids.Count >= Rows) return -1;
            // A new double-drawer owner needs two free rows. With Rows 6 and 3 entries, they take
            // rows 3 and 4 and 3 is returned. With 5 entries, 5+1<6 fails and they fall through to
            // a single row at 5.
            if (HasDoubleDrawer(d.ID) && ids.Count + 1 < Rows)
            {
                ids.Add(d.ID); ids.Add(d.ID + SecondSuffix);
                SaveRows();
                return ids.Count - 2;
            }
            ids.Add(d.ID);
            // Writes the whole list like SaveRows does; if the write fails, the claim still holds
            // in memory for this session.
            try { Directory.CreateDirectory(Path.GetDirectoryName(RowsFile));
                  File.WriteAllLines(RowsFile, ids); }
            catch (Exception e) { Mod.Log.Warning("Couldn't save " + RowsFile + ": " + e.Message); }
            return ids.Count - 1;
        }

        /// <summary>
        /// Null for a row nobody has claimed; may return a "#2" marker entry.
        /// </summary>
        public static string RowOwnerId(int r) => r < RowIds().Count ? RowIds()[r] : null;

        /// <summary>Who gets the double-width drawer: Capn Cook's drawer is
        /// twice the size of anyone else's.</summary>
        public static bool HasDoubleDrawer(string id) => id == CapnCookNpc.NpcId;

        /// <summary>The row that extends this one's drawer, or -1.</summary>
        public static int SecondRow(int r) =>
            r >= 0 && r < RowIds().Count && RowIds().IndexOf(RowIds()[r] + SecondSuffix) is >= 0 and var i
            && i < Rows ? i : -1;

        /// <summary>Whether this row is someone's second drawer.</summary>
        public static bool IsSecondRow(int r) => RowOwnerId(r)?.EndsWith(SecondSuffix) == true;

        /// <summary>
        /// Rewrites the whole file from the cached list; a failure is only logged.
        /// </summary>
        private static void SaveRows()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(RowsFile));
                  File.WriteAllLines(RowsFile, RowIds()); }
            catch (Exception e) { Mod.Log.Warning("Couldn't save " + RowsFile + ": " + e.Message); }
        }

        /// <summary>
        /// Lines are trimmed and blank ones dropped. A read failure leaves an empty list, and that
        /// empty list is cached just like a successful read.
        /// </summary>
        private static List<string> RowIds()
        {
            if (_rowIds != null) return _rowIds;
            _rowIds = new List<string>();
            try { if (File.Exists(RowsFile)) _rowIds.AddRange(File.ReadAllLines(RowsFile).Select(l => l.Trim()).Where(l => l.Length > 0)); }
            catch (Exception e) { Mod.Log.Warning("Couldn't read " + RowsFile + ": " + e.Message); }
            return _rowIds;
        }

        /// <summary>Recruited dealers, in AllPlayerDealers order.</summary>
        public static List<Dealer> RecruitedDealers()
        {
            // An exception or a null dealer list gives an empty list instead of an error.
            var list = new List<Dealer>();
            try
            {
                var all = Dealer.AllPlayerDealers;
                if (all == null) return list;
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null && all[i].IsRecruited) list.Add(all[i]);
            }
            catch { } // game state not ready yet
            return list;
        }

        /// <summary>
        /// Unlike RecruitedDealers, this includes every Dealer component that Unity's
        /// FindObjectsOfType finds, recruited or not.
        /// </summary>
        public static List<Dealer> AllDealers()
        {
            var list = new List<Dealer>();
            foreach (var d in UnityEngine.Object.FindObjectsOfType<Dealer>())
                if (d != null) list.Add(d);
            return list;
        }

        /// <summary>
        /// Sums slot quantities, counting only slots that hold a ProductItemInstance; for example,
        /// slots of 5 and 3 products with one seed slot give 8.
        /// </summary>
        public static int ProductCount(IEnumerable<ItemSlot> slots)
        {
            int n = 0;
            foreach (var s in slots)
                if (s?.ItemInstance != null && s.ItemInstance.TryCast<ProductItemInstance>() != null)
                    n += s.Quantity;
            return n;
        }

        /// <summary>
        /// Sums the Balance of each CashInstance in the cash slots; empty or non-cash slots add 0.
        /// </summary>
        public static float CashTotal(Station st)
        {
            float t = 0f;
            foreach (var s in st.Cash())
                t += s?.ItemInstance?.TryCast<CashInstance>()?.Balance ?? 0f;
            return t;
        }

        // ---- placement -------------------------------------------

        public static void Setup(PlaceableStorageEntity entity)
        {
            try
            {
                // Runs only once per entity; a second call for a registered entity does nothing.
                if (ByEntity.ContainsKey(entity.Pointer)) return;
                var storage = entity.StorageEntity;
                if (storage == null) { Mod.Log.Warning("Dealer Supply Station: no storage."); return; }
                StationItems.BuildVisual(entity.transform, StationItems.DealerStation);
                // The game's storage visualizers are switched off, and the StoredItemContainer
                // child is hidden, so only the built visual shows.
                foreach (var v in entity.GetComponentsInChildren<StorageVisualizer>(true)) v.enabled = false;
                foreach (var name in new[] { "StoredItemContainer" })
                    entity.transform.Find(name)?.gameObject.SetActive(false);

                var owner = storage.Cast<IItemSlotOwner>();
                // The loop ends only once ItemSlots.Count reaches TotalSlots, so it depends on
                // SetSlotOwner adding each new slot to that list; extra existing slots are never
                // removed.
                while (storage.ItemSlots.Count < TotalSlots)
                    new ItemSlot().SetSlotOwner(owner);
                // Keeps the declared slot count the same as the grown slot list.
                storage.SlotCount = storage.ItemSlots.Count;
                storage.StorageEntityName = "Dealer Supply Station";
                storage.StorageEntitySubtitle = "Each dealer restocks from their own drawer";
                storage.SlotsAreFilterable = false;
                // Must run after the loop so the new slots get filters too.
                SetFilters(storage);

                var st = new Station { Entity = entity, Storage = storage };
                // Registration happens only after every step succeeds, so a setup that throws
                // leaves nothing registered and a later Setup call can try again.
                ByEntity[entity.Pointer] = st;
                ByStorage[storage.Pointer] = st;
                Mod.Log.Msg($"Dealer Supply Station ready: {Rows} dealer rows + cash deposit ({storage.ItemSlots.Count} slots).");
            }
            catch (Exception e) { Mod.Log.Error($"Dealer Supply Station setup failed: {e}"); }
        }

        private static void SetFilters(StorageEntity storage)
        {
            // Dealer rows accept packaged products and cash slots accept only the item ID "cash".
            // A filter that fails to build stays null and leaves those slots without a filter.
            ItemFilter products = null, cash = null;
            try { products = new ItemFilter_PackagedProduct(); } catch (Exception e) { Mod.Log.Warning("Dealer station: no product filter (" + e.Message + ")."); }
            try
            {
                var ids = new Il2CppSystem.Collections.Generic.List<string>();
                ids.Add("cash");
                cash = new ItemFilter_ID(ids) { IsWhitelist = true };
            }
            catch (Exception e) { Mod.Log.Warning("Dealer station: no cash filter (" + e.Message + ")."); }
            for (int i = 0; i < storage.ItemSlots.Count; i++)
            {
                var filter = i < Rows * RowSlots ? products : cash;
                // Slots that already have a hard filter are skipped, so repeated setups don't
                // stack filters.
                if (filter != null && storage.ItemSlots[i].HardFilters.Count == 0)
                    storage.ItemSlots[i].AddFilter(filter);
                // Stops the player from changing slot filters; a failure here is ignored.
                try { storage.ItemSlots[i].SetFilterable(false); } catch { }
            }
        }

        // ---- UI --------------------------------------------------

        private static GameObject _panel;            // ours, under the menu's Container
        /// <summary>
        /// The menu whose layout BuildUi changed, which CloseUi must restore.
        /// </summary>
        private static StorageMenu _menu;
        /// <summary>
        /// The station the open panel shows; Refresh does nothing while this is null.
        /// </summary>
        private static Station _open;
        /// <summary>
        /// Also serves as a flag: default means BuildUi never reached the resize step, so there is
        /// nothing to restore.
        /// </summary>
        private static Vector2 _containerSize;       // game's, to restore on close
        private static Vector2 _closePos;
        private static Vector2 _containerPos;
        private static TextMeshProUGUI _cashLabel;
        /// <summary>
        /// Each row label with its row index, so Refresh can work out the owner's current name
        /// again.
        /// </summary>
        private static readonly List<(int Row, TextMeshProUGUI Label)> _rowLabels = new();
        /// <summary>
        /// Unscaled time of the next label refresh.
        /// </summary>
        private static float _nextRefresh;

        public static void OnMenuOpened(StorageMenu menu, StorageEntity entity)
        {
            // Any previous panel is closed first; for storage that isn't a station, the method
            // stops there and leaves the game's menu untouched.
            CloseUi();
            var st = Get(entity);
            if (st == null) return;
            try { BuildUi(menu, st); }
            catch (Exception e) { Mod.Log.Error($"Dealer station UI failed: {e}"); CloseUi(); }
        }

        public static void CloseUi()
        {
            if (_panel != null && !_panel.WasCollected)
            {
                // Slot UIs are detached from their slots before the panel is destroyed.
                foreach (var s in _panel.GetComponentsInChildren<ItemSlotUI>(true))
                    try { s.ClearSlot(); } catch { }
                UnityEngine.Object.Destroy(_panel);
            }
            if (_menu != null && !_menu.WasCollected)
            {
                if (_menu.SlotContainer != null) _menu.SlotContainer.gameObject.SetActive(true);
                // Restores size and position only when BuildUi saved them, because a zero
                // _containerSize means nothing was changed.
                if (_menu.Container != null && _containerSize != default)
                {
                    _menu.Container.sizeDelta = _containerSize;
                    _menu.Container.anchoredPosition = _containerPos;
                }
                if (_menu.CloseButtonContainer != null && _containerSize != default)
                    _menu.CloseButtonContainer.anchoredPosition = _closePos;
            }
            // Resets all UI state so Update and Refresh see that no panel is open.
            _panel = null; _menu = null; _open = null; _cashLabel = null; _rowLabels.Clear();
            _containerSize = default;
        }

        private static TextMeshProUGUI Label(StorageMenu menu, Transform parent, string text, float size, Vector2 pos, Vector2 dims, TextAlignmentOptions align)
        {
            // Clones the menu's subtitle so the font and style match, then anchors it top-left for
            // the absolute layout.
            var go = UnityEngine.Object.Instantiate(menu.SubtitleLabel.gameObject, parent);
            go.name = "SM Label";
            var tmp = go.GetComponent<TextMeshProUGUI>();
            tmp.text = text; tmp.fontSize = size; tmp.enableAutoSizing = false;
            tmp.alignment = align; tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos; rt.sizeDelta = dims;
            return tmp;
        }

        private static Image Rect(Transform parent, string name, Vector2 pos, Vector2 dims, Color c)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos; rt.sizeDelta = dims;
            var img = go.AddComponent<Image>();
            img.color = c;
            return img;
        }

        private static void BuildUi(StorageMenu menu, Station st)
        {
            var pool = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.Items.ItemUIManager>.Instance;
            var prefab = pool?.ItemSlotUIPrefab;
            // Returns before touching _menu or the grid, so a missing prefab or container leaves
            // the game's own menu showing.
            if (prefab == null || menu.Container == null || menu.SlotContainer == null) return;
            _menu = menu; _open = st;
            var dealers = RecruitedDealers();
            foreach (var d in dealers)
                RowOf(d);                  // claim a row for anyone recruited since last time
            // (row, dealer or null, label) for every owned row, in row order; a
            // former dealer's row is shown only while their drawer still holds something.
            var rows = new System.Collections.Generic.List<(int Row, Dealer Dealer, string Label)>();
            for (int r = 0; r < Rows; r++)
            {
                var id = RowOwnerId(r);
                if (id == null || IsSecondRow(r)) continue;     // a second drawer is shown with its owner's
                var d = dealers.FirstOrDefault(x => x.ID == id);
                if (d != null) rows.Add((r, d, d.FullName));
                else if (st.Drawer(r).Any(s => s.ItemInstance != null))
                    rows.Add((r, null, Pretty(id) + " (no longer working for you)"));
            }

            var layout = menu.SlotGridLayout;
            // Uses the game's grid cell size when there is one, otherwise the prefab width with a
            // floor of 48.
            float size = layout != null ? layout.cellSize.x : Math.Max(48f, prefab.GetComponent<RectTransform>().sizeDelta.x);
            float gap = layout != null ? layout.spacing.x : 6f;
            float labelHeight = Math.Max(22f, menu.SubtitleLabel.fontSize + 8f);
            float rowGap = gap * 2f + 4f;
            // Eleven columns, one portrait and ten slots, with ten gaps plus two gaps of margin.
            // For example, size 60 and gap 6 give 660+60+12 = 732.
            float width = 11f * size + 10f * gap + gap * 2f;
            float rowHeight = labelHeight + size + rowGap;
            int doubles = rows.Count(x => SecondRow(x.Row) >= 0);
            // Each row, plus one extra slot line per double drawer, plus the cash label and slots,
            // plus 4. For example, with labelHeight 26, size 60 and gap 6, rowHeight is 102, and 3
            // rows with one double give 306+66+26+60+4 = 462.
            float contentHeight = Math.Max(1, rows.Count) * rowHeight + doubles * (size + gap) + labelHeight + size + 4f;
            // On a 1080-pixel screen the cap is 453.6, so the 462 example gets cut to that height
            // and scrolls.
            float maxHeight = Math.Min(UnityEngine.Screen.height * 0.42f, 470f);
            float height = Math.Min(contentHeight, maxHeight);

            // hide the game's slot grid and put our own panel in its place
            menu.SlotContainer.gameObject.SetActive(false);
            var grid = menu.SlotContainer;

            _panel = new GameObject("SM Dealer Station Panel");
            _panel.transform.SetParent(menu.Container, false);
            var prt = _panel.AddComponent<RectTransform>();
            prt.anchorMin = grid.anchorMin; prt.anchorMax = grid.anchorMax;
            prt.pivot = new Vector2(0.5f, 1f);
            // Moves from the grid's pivot to its top edge, so the panel's top lines up with the
            // hidden grid's top.
            prt.anchoredPosition = grid.anchoredPosition + new Vector2(0f, grid.rect.height * (1f - grid.pivot.y));
            prt.sizeDelta = new Vector2(width, height);
            // RectMask2D clips scrolled content, and the transparent Image gives the panel area an
            // Image component.
            _panel.AddComponent<RectMask2D>();
            _panel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            // the rows live in a content rect that scrolls when they don't fit
            var content = new GameObject("Content");
            content.transform.SetParent(_panel.transform, false);
            var crt = content.AddComponent<RectTransform>();
            crt.anchorMin = new Vector2(0f, 1f); crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = new Vector2(0f, contentHeight);
            // Scrolling is added only when content is more than 1 unit taller than the panel.
            if (contentHeight > height + 1f)
            {
                var scroll = _panel.AddComponent<ScrollRect>();
                scroll.content = crt;
                scroll.viewport = prt;
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 30f;
            }

            // y runs downward from the content top in negative steps.
            float y = 0f;
            if (rows.Count == 0)
            {
                Label(menu, content.transform, "Recruit a dealer to give them a drawer here.", menu.SubtitleLabel.fontSize,
                    new Vector2(0f, y), new Vector2(width, labelHeight), TextAlignmentOptions.Left);
                y -= rowHeight;
            }
            foreach (var (row, dealer, label) in rows)
            {
                var lab = Label(menu, content.transform, label, menu.SubtitleLabel.fontSize,
                    new Vector2(0f, y), new Vector2(width, labelHeight), TextAlignmentOptions.Left);
                _rowLabels.Add((row, lab));
                int col = 0;
                foreach (var slot in st.Drawer(row))
                {
                    var su = UnityEngine.Object.Instantiate(prefab, content.transform);
                    Place(su.GetComponent<RectTransform>(),
                        new Vector2(size + gap * 3f + col % RowSlots * (size + gap), y - labelHeight - col / RowSlots * (size + gap)), size);
                    su.AssignSlot(slot);
                    col++;
                }

                // a mugshot beside the drawer, so it says whose it is
                var portrait = UnityEngine.Object.Instantiate(prefab, content.transform);
                portrait.name = "Portrait";
                // keep the slot's frame, drop its contents and behaviour
                UnityEngine.Object.Destroy(portrait.ItemContainer != null ? portrait.ItemContainer.gameObject : null);
                if (portrait.LockContainer != null) portrait.LockContainer.SetActive(false);
                if (portrait.FilterButton != null) portrait.FilterButton.gameObject.SetActive(false);

                var rt = portrait.GetComponent<RectTransform>();
                Place(rt, new Vector2(0f, y - labelHeight), size);
                // Removes only the ItemSlotUI component, keeping the frame GameObject under which
                // the mugshot is drawn.
                UnityEngine.Object.Destroy(portrait);

                var box = Rect(rt, "Mugshot", new Vector2(3f, -3f), new Vector2(size - 6f, size - 6f), Color.white);
                var spr = dealer?.MugshotSprite;
                if (spr != null) { box.sprite = spr; box.preserveAspect = true; }
                else box.color = new Color(1f, 1f, 1f, 0.15f);

                // The extra line for a second drawer matches the doubles term in contentHeight.
                y -= rowHeight + (SecondRow(row) >= 0 ? size + gap : 0f);
            }

            // Starts empty; Refresh fills in the total.
            _cashLabel = Label(menu, content.transform, "", menu.SubtitleLabel.fontSize,
                new Vector2(0f, y), new Vector2(width, labelHeight), TextAlignmentOptions.Left);
            int col2 = 0;
            foreach (var slot in st.Cash())
            {
                var su = UnityEngine.Object.Instantiate(prefab, content.transform);
                Place(su.GetComponent<RectTransform>(), new Vector2(size + gap * 3f + col2 * (size + gap), y - labelHeight), size);
                su.AssignSlot(slot);
                col2++;
            }
            // grow the menu's box to fit, with the same margins
            _containerSize = menu.Container.sizeDelta;
            // Widens only when the panel plus a 24-unit margin on each side doesn't fit the
            // current container width.
            float cw = Math.Max(0f, width + 2f * 24f - menu.Container.rect.width);
            // Grows by however much the panel is taller than the grid it replaces.
            float ch = Math.Max(0f, height - grid.rect.height);
            menu.Container.sizeDelta = _containerSize + new Vector2(cw, ch);
            _containerPos = menu.Container.anchoredPosition;
            // keep the box vertically centred
            menu.Container.anchoredPosition = _containerPos + new Vector2(0f, (ch + gap) * 0.5f);
            // the Close button sits under the old grid, which is now hidden by ours
            if (menu.CloseButtonContainer != null)
            {
                _closePos = menu.CloseButtonContainer.anchoredPosition;
                // Moved down by the same growth plus one gap, so the button clears the taller
                // panel.
                menu.CloseButtonContainer.anchoredPosition = _closePos
                    - new Vector2(0f, height - grid.rect.height + gap);
            }
            // Setting the timer to 0 makes Update's next refresh fire at once, and the direct call
            // fills the labels now.
            _nextRefresh = 0f;
            Refresh();
        }

        private static void Place(RectTransform rt, Vector2 pos, float size)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos; rt.sizeDelta = new Vector2(size, size); rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Capitalises the first character; null or empty gives "?".
        /// </summary>
        private static string Pretty(string id) => string.IsNullOrEmpty(id)
            ? "?" : char.ToUpperInvariant(id[0]) + id.Substring(1);

        private static void Refresh()
        {
            if (_open == null) return;
            // Labels are rebuilt from current recruitment, so a dealer who stops working while the
            // menu is open is shown with the former-dealer note.
            var dealers = RecruitedDealers();
            foreach (var (row, lab) in _rowLabels)
            {
                if (lab == null || lab.WasCollected) continue;
                var id = RowOwnerId(row);
                var d = dealers.FirstOrDefault(x => x.ID == id);
                string who = d != null ? d.FullName : Pretty(id) + " (no longer working for you)";
                lab.text = "<b>" + who + "</b>";
            }
            if (_cashLabel != null && !_cashLabel.WasCollected)
                _cashLabel.text = $"<b>Cash deposit</b>  -  ${CashTotal(_open):N0}";
        }

        /// <summary>Closes the panel once its menu goes away and refreshes the
        /// labels twice a second while it is open.</summary>
        public static void Update()
        {
            // Does nothing unless a panel is open.
            if (_panel == null) return;
            // Closes and restores the layout once the menu object is gone or no longer open.
            if (_panel.WasCollected || _menu == null || _menu.WasCollected || !_menu.IsOpen)
            {
                CloseUi();
                return;
            }
            if (UnityEngine.Time.unscaledTime >= _nextRefresh)
            {
                // Unscaled time keeps the half-second refresh running even while game time is
                // paused or slowed.
                _nextRefresh = UnityEngine.Time.unscaledTime + 0.5f;
                Refresh();
            }
        }

        public static void Clear()
        {
            CloseUi();
            // Empties both registries; the cached row list and its file stay, so dealers keep
            // their rows.
            ByEntity.Clear(); ByStorage.Clear();
        }
    }
}
