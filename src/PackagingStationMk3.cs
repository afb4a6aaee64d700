using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>
    /// The Packaging Station MkIII is a stock Packaging Station that packs by itself. While nobody is using it,
    /// it runs one timed cycle per packaged unit: a baggie cycle while baggies are left, then jar cycles. Product
    /// of one kind is pooled across its four product slots. In Unpackage mode it runs the cycles backwards,
    /// taking packaged units from the output slots back to product and packaging.
    /// </summary>
    internal static class PackagingStationMk3
    {
        /// <summary>Footprint width in tiles; the stock two rows make it 5x2.</summary>
        private const int Width = 5;
        /// <summary>Slots of each kind: the stock one and three more.</summary>
        private const int PerKind = 4;
        /// <summary>The model's animated parts: the press head and the package in the chamber.</summary>
        private static readonly string[] MovingParts = { "Press", "Bag", "Jar" };
        /// <summary>The press head's drop in local units.</summary>
        private const float HeadTravel = 0.08f;

        /// <summary>Set around PackagingStationCanvas.Open; while set, the SetMode postfix neither stores nor decorates.</summary>
        public static bool Opening;
        /// <summary>0 or more pins each station's cycle at that fraction (the self-test's animation mode); -1 runs normally.</summary>
        public static float DebugFreezeT = -1f;

        public static bool IsMk3(PackagingStation station) => station != null && ByStation.ContainsKey(station.Pointer);

        public static void PrepareShape(GameObject root) => Footprint.Stretch(root, Width, StationItems.PackStation.Name);

        /// <summary>The ghost is a still picture: the head, baggie and jar are not shown.</summary>
        public static void HideMovingParts(Transform root)
        {
            var model = root?.Find(Model.ModelFile.ChildName);
            if (model == null) return;
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
                if (MovingParts.Contains(r.gameObject.name)) r.enabled = false;
        }

        public static void Attach(PackagingStation station)
        {
            try
            {
                // Attaching the same station twice does nothing.
                if (station == null || ByStation.ContainsKey(station.Pointer)) return;
                // Repeat-safe, so a station placed through InitializeGridItem is not stretched again.
                PrepareShape(station.gameObject);
                var vis = StationItems.BuildVisual(station.transform, StationItems.PackStation);
                var p = new Placed { Station = station };
                if (vis.TryGetValue("Press", out var head)) { p.Head = head.transform; p.HeadRest = head.transform.localPosition; }
                vis.TryGetValue("Bag", out p.Bag);
                vis.TryGetValue("Jar", out p.Jar);
                vis.TryGetValue("LampRun", out p.LampRun);
                vis.TryGetValue("LampIdle", out p.LampIdle);
                p.Product = AddSlots(station, station.ProductSlot, true);
                p.Packaging = AddSlots(station, station.PackagingSlot, true);
                p.Output = AddSlots(station, station.OutputSlot, false);
                // The station is registered last, so if any earlier step throws, IsMk3 stays false for it.
                ByStation[station.Pointer] = p;
                Mod.Log.Msg("Packaging Station MkIII ready.");
            }
            catch (Exception e) { Mod.Log.Error($"Packaging Station MkIII setup failed: {e}"); }
        }

        /// <summary>The stock slot and three more owned by the station, with the stock slot's hard filters.</summary>
        static ItemSlot[] AddSlots(PackagingStation station, ItemSlot stock, bool input)
        {
            var slots = new ItemSlot[PerKind];
            slots[0] = stock;
            var owner = station.Cast<IItemSlotOwner>();
            for (int i = 1; i < PerKind; i++)
            {
                var s = new ItemSlot();
                s.SetSlotOwner(owner);
                var filters = stock?.HardFilters;
                for (int k = 0; filters != null && k < filters.Count; k++) s.AddFilter(filters[k]);
                if (input) station.InputSlots?.Add(s);
                else station.OutputSlots?.Add(s);
                slots[i] = s;
            }
            return slots;
        }

        /// <summary>{product, packaging, output}, four slots each, the stock slot first; null for other stations.</summary>
        public static ItemSlot[][] SlotsOf(PackagingStation station)
            => station != null && ByStation.TryGetValue(station.Pointer, out var p) ? new[] { p.Product, p.Packaging, p.Output } : null;

        /// <summary>Returns null for stations that are not MkIII.</summary>
        public static string StatusOf(PackagingStation station)
            => station != null && ByStation.TryGetValue(station.Pointer, out var p) ? p.Status : null;

        public static PackagingStation.EMode ModeOf(PackagingStation station)
            => station != null && ByStation.TryGetValue(station.Pointer, out var p) ? p.Mode : PackagingStation.EMode.Package;

        public static void SetMode(PackagingStation station, PackagingStation.EMode mode)
        {
            if (station == null || !ByStation.TryGetValue(station.Pointer, out var p) || p.Mode == mode) return;
            // A cycle of the other mode is dropped; nothing was taken for it yet.
            p.Mode = mode;
            p.T = -1f;
            p.NextCheck = 0f;
        }

        static bool InUse(PackagingStation station) => station.PlayerUserObject != null || station.NPCUserObject != null;

        static bool Has(ItemSlot s) => s?.ItemInstance != null && s.Quantity > 0;

        // ---------------------------------------------------------------- the work

        /// <summary>One packaging job: the packaging slot and, for packing, the product kind to pool.</summary>
        private sealed class Job
        {
            public PackagingDefinition Pack;
            public ItemSlot PackSlot;
            public ProductItemInstance Product;
            public ItemSlot UnitSlot;
        }

        static PackagingDefinition PackagingIn(ItemSlot s) => Has(s) ? s.ItemInstance.Definition?.TryCast<PackagingDefinition>() : null;

        static bool SameKind(ItemInstance a, ProductItemInstance b)
        {
            var q = a?.TryCast<ProductItemInstance>();
            return q != null && q.ID == b.ID && q.AppliedPackaging == null && q.Quality == b.Quality;
        }

        static int Pooled(Placed p, ProductItemInstance kind)
            => p.Product.Where(s => Has(s) && SameKind(s.ItemInstance, kind)).Sum(s => s.Quantity);

        /// <summary>What the next cycle would do, or null with the reason in status.</summary>
        static Job NextJob(Placed p, out string status)
        {
            return p.Mode == PackagingStation.EMode.Unpackage ? NextUnpack(p, out status) : NextPack(p, out status);
        }

        static Job NextPack(Placed p, out string status)
        {
            // Baggies first: packaging that holds fewer units comes before the larger packages.
            var packs = p.Packaging.Where(s => PackagingIn(s) != null).OrderBy(s => PackagingIn(s).Quantity).ToList();
            if (packs.Count == 0) { status = "Waiting for baggies or jars"; return null; }
            var kinds = p.Product.Where(s => Has(s) && s.ItemInstance.TryCast<ProductItemInstance>() is { AppliedPackaging: null })
                .Select(s => s.ItemInstance.TryCast<ProductItemInstance>()).ToList();
            if (kinds.Count == 0) { status = "Waiting for product"; return null; }
            bool outputFull = false;
            foreach (var slot in packs)
            {
                var pack = PackagingIn(slot);
                foreach (var kind in kinds)
                {
                    if (Pooled(p, kind) < Math.Max(1, pack.Quantity)) continue;
                    var unit = Packaged(kind, pack);
                    var target = p.Output.FirstOrDefault(o => o.GetCapacityForItem(unit, false) >= 1);
                    if (target == null) { outputFull = true; continue; }
                    status = "Ready";
                    return new Job { Pack = pack, PackSlot = slot, Product = kind, UnitSlot = target };
                }
            }
            status = outputFull ? "Output full - take the packages out" : "Waiting for product (not enough of one kind)";
            return null;
        }

        static Job NextUnpack(Placed p, out string status)
        {
            foreach (var slot in p.Output)
            {
                var unit = Has(slot) ? slot.ItemInstance.TryCast<ProductItemInstance>() : null;
                var pack = unit?.AppliedPackaging;
                if (pack == null) continue;
                var raw = Unpackaged(unit, pack);
                var packSlot = p.Packaging.FirstOrDefault(s => s.GetCapacityForItem(pack.GetDefaultInstance(1), false) >= 1);
                bool room = p.Product.Any(s => s.GetCapacityForItem(raw, false) >= raw.Quantity);
                if (packSlot == null || !room) { status = "No room for the unpacked product or packaging"; return null; }
                status = "Ready";
                return new Job { Pack = pack, PackSlot = packSlot, Product = unit, UnitSlot = slot };
            }
            status = "Nothing to unpack";
            return null;
        }

        static ProductItemInstance Packaged(ProductItemInstance kind, PackagingDefinition pack)
        {
            var unit = kind.GetCopy(1).TryCast<ProductItemInstance>();
            unit.SetPackaging(pack);
            return unit;
        }

        static ProductItemInstance Unpackaged(ProductItemInstance unit, PackagingDefinition pack)
        {
            var raw = unit.GetCopy(Math.Max(1, pack.Quantity)).TryCast<ProductItemInstance>();
            raw.SetPackaging(null);
            return raw;
        }

        /// <summary>Carries out one job, checked again first since the slots may have changed.</summary>
        static bool DoJob(Placed p, Job job)
        {
            // Only the server packs. Clients still run the animation, but no units are made there.
            if (!InstanceFinder.IsServer) return false;
            if (p.Mode == PackagingStation.EMode.Package)
            {
                int need = Math.Max(1, job.Pack.Quantity);
                if (PackagingIn(job.PackSlot) != job.Pack || Pooled(p, job.Product) < need) return false;
                var unit = Packaged(job.Product, job.Pack);
                if (job.UnitSlot.GetCapacityForItem(unit, false) < 1) return false;
                // Product is drawn from the product slots in order until one package is full.
                foreach (var s in p.Product)
                {
                    if (need == 0) break;
                    if (!Has(s) || !SameKind(s.ItemInstance, job.Product)) continue;
                    int take = Math.Min(need, s.Quantity);
                    s.ChangeQuantity(-take, false);
                    need -= take;
                }
                job.PackSlot.ChangeQuantity(-1, false);
                job.UnitSlot.InsertItem(unit);
                return true;
            }
            var packed = Has(job.UnitSlot) ? job.UnitSlot.ItemInstance.TryCast<ProductItemInstance>() : null;
            if (packed?.AppliedPackaging == null) return false;
            var raw = Unpackaged(packed, packed.AppliedPackaging);
            var productSlot = p.Product.FirstOrDefault(s => s.GetCapacityForItem(raw, false) >= raw.Quantity);
            var packaging = packed.AppliedPackaging.GetDefaultInstance(1);
            if (productSlot == null || job.PackSlot.GetCapacityForItem(packaging, false) < 1) return false;
            job.UnitSlot.ChangeQuantity(-1, false);
            productSlot.InsertItem(raw);
            job.PackSlot.InsertItem(packaging);
            return true;
        }

        static float CycleSeconds(PackagingDefinition pack)
            => pack != null && pack.ID == "baggie" ? ModConfig.PackStationBagSeconds : ModConfig.PackStationJarSeconds;

        public static void Update(float dt)
        {
            if (ByStation.Count == 0) return;
            float now = UnityEngine.Time.time;
            // A snapshot of the keys, because entries are removed inside the loop.
            foreach (var key in ByStation.Keys.ToList())
            {
                var p = ByStation[key];
                if (p.Station == null || p.Station.WasCollected) { ByStation.Remove(key); continue; }
                try { Tick(p, dt, now); }
                catch (Exception e) { Mod.Log.Warning("Packaging Station MkIII: " + e.Message); p.T = -1f; }
            }
        }

        static void Tick(Placed p, float dt, float now)
        {
            var station = p.Station;
            // T < 0 means idle. From 0 to 1, T is the fraction of the cycle done.
            if (p.T < 0f)
            {
                if (now >= p.NextCheck || DebugFreezeT >= 0f)
                {
                    // The slots are polled at most twice a second while idle.
                    p.NextCheck = now + 0.5f;
                    var job = NextJob(p, out var status);
                    p.Status = InUse(station) ? "In use" : status;
                    if (job != null && !InUse(station)) { p.Job = job; p.T = 0f; }
                }
            }
            else if (DebugFreezeT >= 0f) p.T = Mathf.Clamp01(DebugFreezeT);
            else
            {
                p.T += dt / Math.Max(0.5f, CycleSeconds(p.Job.Pack));
                if (p.T >= 1f)
                {
                    if (!InUse(station)) DoJob(p, p.Job);
                    // The next cycle may start on the following tick.
                    p.T = -1f; p.NextCheck = 0f; p.Job = null;
                }
                else p.Status = $"{(p.Mode == PackagingStation.EMode.Package ? "Packing" : "Unpacking")} {p.Job.Pack.Name}... {Mathf.RoundToInt(p.T * 100f)}%";
            }
            Animate(p, now);
        }

        /// <summary>The head drops onto the package halfway through a cycle; the package shows while it is in the chamber.</summary>
        static void Animate(Placed p, float now)
        {
            bool running = p.T >= 0f && p.Job != null;
            float drop = running ? Mathf.Sin(Mathf.Clamp01(p.T) * Mathf.PI) : 0f;
            if (p.Head != null) p.Head.localPosition = p.HeadRest + Vector3.down * (HeadTravel * drop);
            bool bag = running && p.Job.Pack.ID == "baggie";
            if (p.Bag != null) p.Bag.enabled = bag;
            if (p.Jar != null) p.Jar.enabled = running && !bag;
            // The run lamp blinks three times a second and is lit for 60% of each blink.
            if (p.LampRun != null) p.LampRun.enabled = running && Mathf.Repeat(now * 3f, 1f) < 0.6f;
            if (p.LampIdle != null) p.LampIdle.enabled = !running;
        }

        public static void OnTimeSkip(int minutes)
        {
            // One game minute of skip counts as one second of work, as for the Brick Press MkII.
            foreach (var p in ByStation.Values.ToList())
            {
                if (p.Station == null || p.Station.WasCollected || InUse(p.Station)) continue;
                float left = minutes;
                int done = 0;
                // This stops at the first cycle that cannot run, such as when the product runs out or
                // the output fills.
                while (true)
                {
                    var job = NextJob(p, out var status);
                    p.Status = status;
                    if (job == null) break;
                    float cycle = Math.Max(0.5f, CycleSeconds(job.Pack));
                    if (left < cycle || !DoJob(p, job)) break;
                    left -= cycle;
                    done++;
                }
                if (done > 0) Mod.Log.Msg($"Packaging Station MkIII: {(p.Mode == PackagingStation.EMode.Package ? "packed" : "unpacked")} {done} unit(s) during the time skip.");
            }
        }

        // ---------------------------------------------------------------- the canvas

        public static void ExtraSlotUis(PackagingStationCanvas canvas)
        {
            // Undo any earlier layout first, so repeated calls don't stack clones.
            RestoreCanvas(null);
            var station = canvas?.Station;
            if (station == null || !ByStation.TryGetValue(station.Pointer, out var p)) return;
            var stock = new[] { canvas.ProductSlotUI, canvas.PackagingSlotUI, canvas.OutputSlotUI };
            var groups = new[] { p.Product, p.Packaging, p.Output };
            for (int g = 0; g < stock.Length; g++)
            {
                var template = stock[g];
                if (template == null) continue;
                var slotUi = template.GetComponent<RectTransform>();
                var corners = new Il2CppStructArray<Vector3>(4);
                slotUi.GetWorldCorners(corners);
                // One slot height and a little more per row, below the stock slot.
                float rowHeight = (corners[1].y - corners[0].y) * 1.12f;
                for (int i = 1; i < groups[g].Length; i++)
                {
                    var go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                    go.name = $"SM Slot {g}.{i}";
                    var ui = go.GetComponent<ItemSlotUI>();
                    // Clears item visuals copied from the template.
                    if (ui.ItemContainer != null) for (int c = ui.ItemContainer.childCount - 1; c >= 0; c--) UnityEngine.Object.Destroy(ui.ItemContainer.GetChild(c).gameObject);
                    foreach (var label in go.GetComponentsInChildren<TextMeshProUGUI>(true)) label.gameObject.SetActive(false);
                    var tr = go.GetComponent<RectTransform>();
                    tr.position = slotUi.position - new Vector3(0f, rowHeight * i, 0f);
                    ui.AssignSlot(groups[g][i]);
                    _extraUis.Add(go);
                }
            }
            // Shift-click moves items into every station slot.
            var targets = ItemUIManager.Instance?.SecondarySlots;
            if (targets != null)
                foreach (var s in groups.SelectMany(x => x))
                    if (s != null && !targets.Contains(s)) targets.Add(s);
        }

        public static void DecorateCanvas(PackagingStationCanvas canvas)
        {
            var station = canvas?.Station;
            if (station == null || !IsMk3(station)) return;
            // The Begin button is hidden because the station starts itself.
            if (canvas.BeginButton != null) canvas.BeginButton.gameObject.SetActive(false);
            if (canvas.InstructionLabel != null)
            {
                canvas.InstructionLabel.gameObject.SetActive(true);
                canvas.InstructionLabel.enabled = true;
                canvas.InstructionLabel.text = "<b>Packaging Station MkIII</b> (automated): " + StatusOf(station);
            }
        }

        public static void RestoreCanvas(PackagingStationCanvas canvas)
        {
            if (canvas?.BeginButton != null) canvas.BeginButton.gameObject.SetActive(true);
            foreach (var go in _extraUis) BrickPressMk2.DestroySlotUi(go);
            _extraUis.Clear();
        }

        public static void Clear() => ByStation.Clear();

        /// <summary>
        /// Keyed by the native pointer, so any wrapper of the same native station finds the same entry.
        /// </summary>
        private static readonly Dictionary<IntPtr, Placed> ByStation = new();
        private static readonly List<GameObject> _extraUis = new();

        private sealed class Placed
        {
            public PackagingStation Station;
            public ItemSlot[] Product, Packaging, Output;
            public PackagingStation.EMode Mode = PackagingStation.EMode.Package;
            public Job Job;
            public Transform Head; public Vector3 HeadRest;
            public MeshRenderer Bag, Jar, LampRun, LampIdle;
            public float T = -1f;
            public float NextCheck;
            public string Status = "Idle";
        }
    }
}
