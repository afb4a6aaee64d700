/*
 * Turns registered Brick Press stations into self-running ones. Attach records a Placed entry
 * keyed by the press's native pointer, adds product slots and widens the output shelf. Each frame,
 * Update drives Tick for every entry: Tick polls the press state twice a second, runs a normalized
 * stroke T from 0 to 1, and calls the game's CompletePress at Slam. All state is static: ByPress
 * holds the presses, and two lists carry the cloned slot UIs and original rect positions from
 * ExtraSlotUis to RestoreCanvas. ExtraSlotUis calls RestoreCanvas first, so each canvas open
 * undoes the previous layout before building a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>
    /// The Brick Press MkII is a stock Brick Press that presses by itself. When it is ready and nobody is
    /// using it, it runs a timed stroke. Halfway through the stroke it calls the game's own CompletePress,
    /// so the bricks come out exactly as they would from a manual press. It also gets extra product slots
    /// and a wider output shelf.
    /// </summary>
    internal static class BrickPressMk2
    {
        /// <summary>
        /// Phase boundaries as fractions of the normalized stroke T: the ram descends until Down,
        /// the press fires at Slam, and the ram is back at rest by Up.
        /// </summary>
        private const float Down = 0.42f, Slam = 0.5f, Up = 0.82f;
        /// <summary>
        /// This is the ram's full drop in local units.
        /// </summary>
        private const float RamTravel = 0.13f;

        /// <summary>
        /// Presses are matched by their native pointer rather than by managed wrapper identity.
        /// </summary>
        public static bool IsMk2(BrickPress press) => press != null && ByPress.ContainsKey(press.Pointer);

        public static void Attach(BrickPress press)
        {
            try
            {
                // A repeat Attach for an already registered press returns here, so slots and grids
                // are not added a second time.
                if (ByPress.ContainsKey(press.Pointer)) return;
                var vis = StationItems.BuildVisual(press.transform, StationItems.BrickPress);
                var p = new Placed { Press = press };
                // Ram and lamps are optional parts; a missing one leaves its field null, and Tick
                // skips it.
                if (vis.TryGetValue("Ram", out var ram)) { p.Ram = ram.transform; p.RamRest = ram.transform.localPosition; }
                vis.TryGetValue("LampRun", out p.LampRun);
                vis.TryGetValue("LampIdle", out p.LampIdle);
                var output = press.transform.Find("Output");
                // The output is moved and widened only when the press has an Output child and the
                // model defines an Output anchor.
                if (output != null && StationItems.BrickPress.Model.TryAnchor("Output", out var pos, out _)) { output.localPosition = pos; output.localRotation = Quaternion.identity; WidenOutput(press); }
                AddProductSlots(press);
                // Registration comes after setup, so an exception above leaves the press
                // unregistered and it is never auto-pressed.
                ByPress[press.Pointer] = p;
                Mod.Log.Msg("Brick Press MkII ready.");
            }
            catch (Exception e) { Mod.Log.Error($"Brick Press MkII setup failed: {e}"); }
        }

        static void AddProductSlots(BrickPress press)
        {
            // The target is never below 2. For example, a config of 5 with 2 stock slots appends
            // slots at indexes 2, 3 and 4; with 5 or more stock slots nothing changes.
            int target = Math.Max(2, ModConfig.BrickPressProductSlots);
            var arr = press.ProductSlots;
            if (arr == null || arr.Length >= target) return;
            var owner = press.Cast<IItemSlotOwner>();
            var slots = new Il2CppReferenceArray<ItemSlot>(target);
            for (int j = 0; j < arr.Length; j++) slots[j] = arr[j];
            for (int j = arr.Length; j < target; j++)
            {
                var s = new ItemSlot();
                s.SetSlotOwner(owner);
                // Each new slot copies the hard filters of the first stock slot, so it accepts the
                // same items.
                var src = arr[0].HardFilters;
                for (int k = 0; src != null && k < src.Count; k++) s.AddFilter(src[k]);
                // New slots also join InputSlots when that list exists, so the station counts them
                // as inputs.
                press.InputSlots?.Add(s);
                slots[j] = s;
            }
            press.ProductSlots = slots;
        }

        public static void ExtraSlotUis(Il2CppScheduleOne.UI.Stations.BrickPressCanvas canvas)
        {
            // A null canvas makes RestoreCanvas only destroy the earlier clones and reset the
            // moved rects.
            RestoreCanvas(null);
            var press = canvas?.Press;
            if (press == null || !IsMk2(press) || canvas.ProductSlotUIs is not { Length: >= 2 }) return;
            var pslots = press.ProductSlots;
            var slotUi = canvas.ProductSlotUIs[0].GetComponent<RectTransform>();
            var nextSlotUi = canvas.ProductSlotUIs[1].GetComponent<RectTransform>();
            var corners = new Il2CppStructArray<Vector3>(4);
            slotUi.GetWorldCorners(corners);
            // Corners 0 and 1 are bottom-left and top-left, giving the height. The gap is the
            // centre distance of the first two slots minus the width (corner 2 minus corner 1).
            // Example: height 60, centres 80 apart and width 60 give a gap of 20 and a rowHeight
            // of 60 + max(7.2, 20) = 80.
            float height = corners[1].y - corners[0].y, gap = Mathf.Abs(nextSlotUi.position.x - slotUi.position.x) - (corners[2].x - corners[1].x);
            float rowHeight = height + Mathf.Max(height * 0.12f, gap);

            // Extra product slots go in rows below the stock ones; the output slot and its caption move
            // down half a row to make room.
            float originalRowY = slotUi.position.y;
            float rowY = originalRowY, extraRowY = originalRowY - rowHeight;
            if (canvas.OutputSlotUI != null)
            {
                // Each rect's anchoredPosition is recorded before it is moved, so RestoreCanvas
                // can put it back.
                var outUi = canvas.OutputSlotUI.GetComponent<RectTransform>(); _movedRects.Add((outUi, outUi.anchoredPosition));
                outUi.position -= new Vector3(0f, rowHeight * 0.5f, 0f);
                // The Output caption is found by its text. Text inside the output slot is skipped
                // because it already moved with its parent.
                foreach (var t in canvas.GetComponentsInChildren<TextMeshProUGUI>(true)) if (t != null && t.text != null && t.text.Trim() == "Output" && !t.transform.IsChildOf(outUi)) { var tr = t.GetComponent<RectTransform>(); _movedRects.Add((tr, tr.anchoredPosition)); tr.position -= new Vector3(0f, rowHeight * 0.5f, 0f); }
            }

            // The "Product" heading moves down a row. Restored by RestoreCanvas.
            var heads = new List<(RectTransform tr, Vector3 from)>();
            foreach (var t in canvas.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t != null && t.text != null && t.text.Trim() == "Product") { var tr = t.GetComponent<RectTransform>(); heads.Add((tr, tr.position)); _movedRects.Add((tr, tr.anchoredPosition)); }

            // Stock slots are aligned to the first slot's height before the extra rows are placed
            // beneath them.
            for (int i = 0; i < canvas.ProductSlotUIs.Length; i++) { var tr = canvas.ProductSlotUIs[i].GetComponent<RectTransform>(); _movedRects.Add((tr, tr.anchoredPosition)); tr.position = new Vector3(tr.position.x, rowY, tr.position.z); }
            for (int i = canvas.ProductSlotUIs.Length; i < pslots.Length; i++)
            {
                // i % perRow selects the template in the same column, so each clone takes that
                // column's x position.
                var template = canvas.ProductSlotUIs[i % canvas.ProductSlotUIs.Length];
                var go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                go.name = "SM Product Slot " + i;
                var ui = go.GetComponent<Il2CppScheduleOne.UI.ItemSlotUI>();
                // The template's item visuals and labels are stripped, so the clone shows only the
                // slot assigned below.
                if (ui.ItemContainer != null) for (int c = ui.ItemContainer.childCount - 1; c >= 0; c--) UnityEngine.Object.Destroy(ui.ItemContainer.GetChild(c).gameObject);
                foreach (var label in go.GetComponentsInChildren<TextMeshProUGUI>(true)) label.gameObject.SetActive(false);
                var tr = go.GetComponent<RectTransform>();
                {
                    var srcTr = template.GetComponent<RectTransform>();
                    int perRow = canvas.ProductSlotUIs.Length;
                    // i / perRow - 1 counts extra rows from zero. With 2 slots per row, i = 2 and
                    // 3 sit at extraRowY, and i = 4 and 5 sit one rowHeight lower.
                    tr.position = new Vector3(srcTr.position.x, extraRowY - (i / perRow - 1) * rowHeight, srcTr.position.z);
                    ui.AssignSlot(pslots[i]); _extraUis.Add(go);
                }
            }
            // This moves the Product heading down by exactly one rowHeight, since extraRowY -
            // originalRowY equals -rowHeight.
            Vector3 headMove = new(0f, extraRowY - originalRowY, 0f);
            foreach (var (tr, from) in heads) tr.position = from + headMove;
        }

        // Three extra copies of each output grid, side by side, so the output shelf holds more bricks.
        static void WidenOutput(BrickPress press)
        {
            var vis = press.OutputVisuals;
            var grids = vis?.StorageGrids;
            if (grids == null || grids.Length == 0) return;
            var all = new List<StorageGrid>();
            for (int i = 0; i < grids.Length; i++)
            {
                var g = grids[i];
                if (g == null) continue;
                all.Add(g);
                // Columns 1 to 3 are offset along local x by col × 0.13, giving four grids
                // per original.
                for (int col = 1; col < 4; col++)
                {
                    // Clones share the original's parent, so they sit beside it in the same local
                    // space.
                    var go = UnityEngine.Object.Instantiate(g.gameObject, g.transform.parent);
                    go.name = g.gameObject.name + " (SM col " + col + ")";
                    go.transform.localPosition = g.transform.localPosition + new Vector3(col * 0.13f, 0f, 0f);
                    go.transform.localRotation = g.transform.localRotation;
                    all.Add(go.GetComponent<StorageGrid>());
                }
            }
            // The rebuilt array holds every original followed by its three clones, so two grids
            // become eight.
            var widened = new Il2CppReferenceArray<StorageGrid>(all.Count);
            int capacity = 0;
            for (int j = 0; j < all.Count; j++)
            {
                widened[j] = all[j];
                // Grids whose footprint cannot be read add nothing. If none can be read, the
                // capacity already stored is left unchanged.
                try { capacity += all[j].GetTotalFootprintSize(); } catch { }
            }
            vis.StorageGrids = widened;
            if (capacity > 0) vis.totalFootprintCapacity = capacity;
            try { vis.QueueRefresh(); } catch { }
        }

        public static void DestroySlotUi(GameObject go)
        {
            // Objects that are null or already collected on the native side are left alone.
            // Otherwise the slot binding is cleared before the object is destroyed.
            if (go == null || go.WasCollected) return;
            try { go.GetComponent<Il2CppScheduleOne.UI.ItemSlotUI>()?.ClearSlot(); } catch { }
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Automatic pressing waits while a player or an NPC occupies the press.
        /// </summary>
        static bool InUse(BrickPress press) => press.PlayerUserObject != null || press.NPCUserObject != null;

        static string Describe(PackagingStation.EState s)
        {
            switch (s)
            {
                case PackagingStation.EState.CanBegin: return "Ready";
                case PackagingStation.EState.InsufficentProduct: return "Waiting for product (20 of one kind per brick)";
                case PackagingStation.EState.MissingItems: return "Waiting for product";
                case PackagingStation.EState.OutputSlotFull: return "Output full - take the bricks out";
                case PackagingStation.EState.Mismatch: return "Output holds a different brick";
                default: return "Idle";
            }
        }

        // ---------------------------------------------------------------- the press step

        public static void Update(float dt)
        {
            if (ByPress.Count == 0) return;
            float now = UnityEngine.Time.time;
            // The keys are copied so that entries for destroyed presses can be removed during the
            // loop. An exception sets T to -1, ending that stroke.
            foreach (var key in ByPress.Keys.ToList())
            {
                var p = ByPress[key];
                if (p.Press == null || p.Press.WasCollected) { ByPress.Remove(key); continue; }
                try { Tick(p, dt, now); }
                catch (Exception e) { Mod.Log.Warning("Brick Press MkII: " + e.Message); p.T = -1f; }
            }
        }

        static void Tick(Placed p, float dt, float now)
        {
            var press = p.Press;
            // A stroke lasts at least 1.5 seconds. With 3 seconds and dt 0.1, T rises by about
            // 0.033 per frame and reaches Slam after 1.5 seconds.
            float stroke = Math.Max(1.5f, ModConfig.BrickPressSeconds);
            // A negative T means the press is idle. While idle, the state is polled only every 0.5
            // seconds.
            if (p.T < 0f)
            {
                if (now >= p.NextCheck)
                {
                    p.NextCheck = now + 0.5f;
                    var state = press.GetState();
                    p.Status = InUse(press) ? "In use" : Describe(state);
                    // Resetting Pressed allows exactly one CompletePress per stroke.
                    if (state == PackagingStation.EState.CanBegin && !InUse(press)) { p.T = 0f; p.Pressed = false; }
                }
            }
            else
            {
                p.T += dt / stroke;
                // The result of PressOne is ignored, so the animation finishes even when no brick
                // is made.
                if (!p.Pressed && p.T >= Slam) { p.Pressed = true; PressOne(press); }
                // NextCheck = 0 makes the next idle tick poll at once instead of waiting half a
                // second.
                if (p.T >= 1f) { p.T = -1f; p.NextCheck = 0f; }
                else p.Status = $"Pressing... {Mathf.RoundToInt(Mathf.Clamp01(p.T) * 100f)}%";
            }

            // Ram travel: accelerates down, eases into the slam, dwells, then rises back to rest.
            float travel = 0f;
            if (p.T >= 0f)
            {
                // Travel rises quadratically to 0.85 at Down, eases to 1 at Slam, holds until
                // 0.56, and returns to 0 by Up. Example: T = 0.21 gives f = 0.5 and travel 0.2125.
                // Past Up, travel stays 0.
                if (p.T < Down) { float f = p.T / Down; travel = f * f * 0.85f; }
                else if (p.T < Slam) travel = 0.85f + 0.15f * Mathf.SmoothStep(0f, 1f, (p.T - Down) / (Slam - Down));
                else if (p.T < 0.56f) travel = 1f;
                else if (p.T < Up) travel = 1f - Mathf.SmoothStep(0f, 1f, (p.T - Slam - 0.06f) / 0.26f);
            }
            if (p.Ram != null) p.Ram.localPosition = p.RamRest + Vector3.down * (RamTravel * travel);
            bool running = p.T >= 0f;
            // The run lamp blinks three times a second and is lit for 60% of each cycle. The idle
            // lamp shows whenever no stroke is running.
            if (p.LampRun != null) p.LampRun.enabled = running && Mathf.Repeat(now * 3f, 1f) < 0.6f;
            if (p.LampIdle != null) p.LampIdle.enabled = !running;
        }

        static bool PressOne(BrickPress press)
        {
            // Only the server calls CompletePress; other peers still play the stroke animation.
            if (!InstanceFinder.IsServer) return false;
            ProductItemInstance product = null;
            // HasSufficientProduct fills product through the ref. The state is checked again
            // because it may have changed since the stroke began.
            if (!press.HasSufficientProduct(ref product) || product == null) return false;
            if (press.GetState() != PackagingStation.EState.CanBegin) return false;
            try { press.CompletePress(product); }
            catch (Exception e) { Mod.Log.Warning("Brick Press MkII: press failed (" + e.Message + ")."); return false; }
            try { press.SlamSound?.Play(); } catch { }
            return true;
        }

        public static void OnTimeSkip(int minutes)
        {
            float stroke = Math.Max(1.5f, ModConfig.BrickPressSeconds);
            // Example: minutes = 60 with a stroke of 4 gives 15 attempts for each press.
            int presses = (int)(minutes / stroke);
            if (presses <= 0) return;
            foreach (var p in ByPress.Values.ToList())
            {
                if (p.Press == null || p.Press.WasCollected) continue;
                int done = 0;
                // Pressing stops at the first failure, such as running out of product or filling
                // the output.
                for (; done < presses; done++) if (!PressOne(p.Press)) break;
                if (done > 0) Mod.Log.Msg($"Brick Press MkII: pressed {done} brick(s) during the time skip.");
            }
        }

        /// <summary>
        /// Returns null for presses that are not registered.
        /// </summary>
        public static string StatusOf(BrickPress press) => press != null && ByPress.TryGetValue(press.Pointer, out var p) ? p.Status : null;

        public static void DecorateCanvas(Il2CppScheduleOne.UI.Stations.BrickPressCanvas canvas)
        {
            var press = canvas?.Press;
            if (press == null || !IsMk2(press)) return;
            // The manual Begin button is hidden, and the instruction label shows the automatic
            // status instead.
            if (canvas.BeginButton != null) canvas.BeginButton.gameObject.SetActive(false);
            if (canvas.InstructionLabel != null)
            {
                canvas.InstructionLabel.gameObject.SetActive(true);
                canvas.InstructionLabel.enabled = true;
                canvas.InstructionLabel.text = "<b>Brick Press MkII</b> (automated): " + StatusOf(press);
            }
        }

        public static void RestoreCanvas(BrickPressCanvas canvas)
        {
            // The button is shown again only when a canvas is passed in; the cleanup below runs
            // either way.
            if (canvas?.BeginButton != null) canvas.BeginButton.gameObject.SetActive(true);
            foreach (var go in _extraUis) DestroySlotUi(go);
            _extraUis.Clear();
            foreach (var (tr, at) in _movedRects)
                if (tr != null && !tr.WasCollected) tr.anchoredPosition = at;
            _movedRects.Clear();
        }

        /// <summary>
        /// Only the registry is emptied; cloned UIs and moved rects stay until RestoreCanvas runs.
        /// </summary>
        public static void Clear() => ByPress.Clear();

        private static readonly Dictionary<IntPtr, Placed> ByPress = new();
        private static readonly List<GameObject> _extraUis = new();
        private static readonly List<(RectTransform, Vector2)> _movedRects = new();

        /// <summary>
        /// Per-press runtime state: T is stroke progress from 0 to 1, or -1 when idle. NextCheck is
        /// the time of the next idle poll, and RamRest is the ram's resting local position.
        /// </summary>
        private sealed class Placed
        {
            public BrickPress Press;
            public Transform Ram; public Vector3 RamRest;
            public MeshRenderer LampRun, LampIdle;
            public float T = -1f;
            public bool Pressed;
            public float NextCheck;
            public string Status = "Idle";
        }
    }
}
