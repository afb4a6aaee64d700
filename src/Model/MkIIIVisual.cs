/*
 * Replaces a mixing station's Mk2 look with a wider three-piece MkIII model and animates it from
 * the station's live state. PrepareShape grows the grid footprint from 4x2 to 5x2 and scales the
 * station's children; it runs for both the placement ghost (ApplyToGhost) and the placed station
 * (Attach). BuildModel assembles the mesh groups supplied by MkIIIModel, and hands back the
 * carriage, rotor, lamp material and hopper bins that Update drives each frame. Update must follow
 * Attach: it does nothing until Valid, then moves the carriage and rotor, refreshes hopper levels
 * and the clock every quarter second, and fades the status lamp. Detach destroys the built model
 * and the materials created for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Tiles;
using MelonLoader;
using UnityEngine;

namespace MixingStationMkIII.Model;

internal sealed class MkIIIVisual
{
    // --- shape ---------------------------------------------------------
    public const float Scale = 1.25f;
    private static readonly Color LampOffColor = new Color(0.16f, 0.17f, 0.18f, 1f);
    private static readonly Color LampOnColor = new Color(0.12f, 0.95f, 0.25f, 1f);
    /// <summary>
    /// Average icon colour per item ID, shared by every station and filled lazily by IconColor;
    /// failed samples are cached too, so they are not retried.
    /// </summary>
    private static readonly Dictionary<string, Color> IconColors = new();
    private const string Mk2ModelPath = "Mixing Station/Mixing station";
    private const float Inner = 0.1375f, Bay = 0.25f, Narrow = 90f / 99f;
    private const float Travel = 0.26f, LowerSpeed = 0.55f;
    /// <summary>
    /// Spin reaches MaxSpin in about 540/420 ≈ 1.29 s after mixing starts and takes as long to
    /// coast to zero.
    /// </summary>
    private const float MaxSpin = 540f, SpinAccel = 420f;  // old hardware winds up, coasts out
    /// <summary>
    /// The lamp rises over LampOn seconds, stays lit for LampHold seconds after mixing stops, then
    /// fades over LampFade seconds.
    /// </summary>
    private const float LampOn = 0.3f, LampHold = 2f, LampFade = 1.5f;

    private readonly MixingStation _station;
    private readonly Machine _machine;
    private GameObject _root;

    /// <summary>
    /// True only between a successful Attach and Detach, or until Unity destroys the built root;
    /// Update uses it as its guard.
    /// </summary>
    public bool Valid => _root != null && !_root.WasCollected;

    // Hopper fill bars: current and target level per bin, animated towards the target.
    private Transform[] _bins = Array.Empty<Transform>();
    private Material[] _binMats = Array.Empty<Material>();   // per-bin instances, so each shows its own product
    private Vector3[] _binScale = Array.Empty<Vector3>();
    private float[] _binLevel = Array.Empty<float>();
    private float[] _binTarget = Array.Empty<float>();
    private float _binTimer;
    private const float BinFillSpeed = 0.9f;   // fraction of a bin per second

    private float _clockTimer;
    private Transform _carriage, _rotor;
    private Vector3 _carriageLowered;
    private Material _lamp;
    private Light _lampLight;
    /// <summary>
    /// _lampLevel starts at -1 so the first Update sees a change and calls ApplyLamp once, putting
    /// the lamp into its off state.
    /// </summary>
    private float _lowered, _spin, _lampLevel = -1f, _lampOffTimer;

    public MkIIIVisual(Machine machine)
    {
        _machine = machine;
        _station = machine.Station;
    }

    /// <summary>
    /// Widen the footprint from 4x2 to 5x2 by duplicating the station's last
    /// column of tiles, (3,i), one cell across, then scale the station's own
    /// children up to the larger size.
    /// </summary>
    public static void PrepareShape(GameObject stationRoot)
    {
        var gi = stationRoot.GetComponent<GridItem>();
        // The "MkIII Shape" child is the marker that this root was already prepared; it is created
        // last, so a second call returns here and does not scale twice.
        if (gi == null || stationRoot.transform.Find("MkIII Shape") != null) return;

        // A failed expansion is only logged, and the children are still scaled, so the station can
        // end up larger but keep its 4x2 footprint.
        try { ExpandFootprint(stationRoot, gi); }
        catch (Exception ex) { Mod.Log.Error($"MkIII footprint expansion failed (stays 4x2): {ex}"); }

        for (var c = 0; c < stationRoot.transform.childCount; c++)
        {
            var ch = stationRoot.transform.GetChild(c);
            // Footprint tiles and the build point keep their positions, and the MkIII model
            // carries its own scale, so these are not scaled again.
            if (ch.name == "FootprintTiles" || ch.name == "BuildPoint" || ch.name == "MkIII Model") continue;
            ch.localPosition *= Scale;
            ch.localScale *= Scale;
        }
        new GameObject("MkIII Shape").transform.SetParent(stationRoot.transform, false);
    }

    /// <summary>
    /// Duplicates the last column of footprint tiles (3,i) at x=4, shifts all
    /// tiles back by half a column and rewrites the pair list. Tiles are looked
    /// up by their coordinates, never by index.
    /// </summary>
    private static void ExpandFootprint(GameObject stationRoot, GridItem gi)
    {
        var tiles = stationRoot.GetComponentsInChildren<FootprintTile>(true).ToList();
        if (tiles.Count == 0) { Mod.Log.Warning("MkIII: no footprint tiles found."); return; }

        // Width and height come from the largest tile coordinates, so a stock station with X in
        // 0..3 and Y in 0..1 gives 4x2.
        var width = tiles.Max(t => t.X) + 1;
        var height = tiles.Max(t => t.Y) + 1;
        if (width != 4) return; // unknown base shape - leave alone

        FootprintTile Tile(int x, int i) => tiles.FirstOrDefault(t => t.X == x && t.Y == i);

        var t00 = Tile(0, 0);
        var t10 = Tile(1, 0);
        if (t00 == null || t10 == null)
        {
            Mod.Log.Warning("MkIII: footprint tiles (0,0)/(1,0) missing.");
            return;
        }

        // row spacing = (1,0) - (0,0), so a duplicate lands a full column over
        // whatever the spacing is
        var dir = t10.transform.position - t00.transform.position;

        // Only column 3 is copied; a row with no tile at (3,i) gets no copy at x=4.
        for (var i = 0; i < height; i++)
        {
            var src = Tile(3, i);
            if (src == null) continue;
            var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            go.name = $"[4,{i}]";
            go.transform.position = src.transform.position + dir;
            var copy = go.GetComponent<FootprintTile>();
            copy.X = 4;
            copy.Y = i;
            tiles.Add(copy);
        }

        // Shifting every tile back half a column keeps the wider 5-column grid centred on the same
        // spot as the original 4-column one.
        foreach (var t in tiles) t.transform.position -= dir * 0.5f;

        // Sorting by Y then X gives row-major order: (0,0)…(4,0), then (0,1)…(4,1).
        WritePairs(
            gi.CoordinateFootprintTilePairs,
            tiles.OrderBy(t => t.Y).ThenBy(t => t.X).ToList());

        Mod.Log.Msg($"MkIII footprint: {tiles.Count} tiles, {gi.FootprintX}x{gi.FootprintY}.");
    }

    // Rewrites the list's backing array in place: one (coord, tile) pair per
    // tile, in the given order, then sets the list's size.
    internal static unsafe void WritePairs(
        Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> pairs,
        List<FootprintTile> tiles)
    {
        if (pairs == null) throw new InvalidOperationException("footprint list missing");

        // Each tile's X and Y become a new Coordinate, and coords[i] is written next to tiles[i].
        var coords = tiles.Select(t => new Coordinate(t.X, t.Y)).ToList();

        var cls = Il2CppClassPointerStore<CoordinateFootprintTilePair>.NativeClassPtr;
        uint align = 0;
        // The struct's unboxed size is the stride between array elements.
        int size = IL2CPP.il2cpp_class_value_size(cls, ref align);
        // IL2CPP reports value-type field offsets as if the struct were boxed, so the two-pointer
        // object header is subtracted to get offsets inside an unboxed array element.
        int coordOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(cls, "coord")) - 2 * IntPtr.Size;
        int tileOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(cls, "footprintTile")) - 2 * IntPtr.Size;
        if (size <= 0 || coordOff < 0 || tileOff < 0)
            throw new InvalidOperationException($"unexpected struct layout ({size}, {coordOff}, {tileOff})");

        // Clear comes before the capacity change, so growing the list has no old items to copy;
        // the new entries are written directly into the backing array below.
        pairs.Clear();
        if (pairs.Capacity < tiles.Count) pairs.Capacity = tiles.Count; // count only, not items

        // _items is read only after Capacity is set, because growing the list can swap in a new
        // backing array.
        var list = pairs.Pointer;
        var listCls = IL2CPP.il2cpp_object_get_class(list);
        int itemsOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(listCls, "_items"));
        int sizeOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(listCls, "_size"));

        var arr = *(IntPtr*)((byte*)list.ToPointer() + itemsOff);
        if (arr == IntPtr.Zero || (uint)IL2CPP.il2cpp_array_length(arr) < (uint)tiles.Count)
            throw new InvalidOperationException("footprint array too small");

        var slot0 = (byte*)arr.ToPointer() + IntPtr.Size * 4; // il2cpp array header
        for (var i = 0; i < tiles.Count; i++)
        {
            var slot = slot0 + i * size;
            // Writes go through the GC write barrier because they store managed references into a
            // managed array.
            IL2CPP.il2cpp_gc_wbarrier_set_field(arr, (IntPtr)slot + coordOff, coords[i].Pointer);
            IL2CPP.il2cpp_gc_wbarrier_set_field(arr, (IntPtr)slot + tileOff, tiles[i].Pointer);
        }
        *(int*)((byte*)list.ToPointer() + sizeOff) = tiles.Count;
        // Keeps the Coordinate wrappers reachable until every pointer has been stored into the
        // array.
        GC.KeepAlive(coords);
    }

    /// <summary>Give the placement ghost the full three-piece model so it matches the finished placement.</summary>
    public static void ApplyToGhost(GameObject ghost)
    {
        try
        {
            // Without the loaded model data the ghost keeps its stock Mk2 look.
            if (!MkIIIModel.Load()) return;
            PrepareShape(ghost); // same grid footprint viewer + placement validation
            var model = ghost.transform.Find(Mk2ModelPath);
            var main = model?.Find("Main")?.GetComponent<MeshRenderer>();
            if (model == null || main == null) return;

            MkIIIModel.BuildMeshes();
            var shared = MkIIIModel.SharedMaterials(main);
            // Mk2 renderers are only disabled, not destroyed, so the Mk2 hierarchy stays in place.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            BuildModel(ghost.transform, shared, main.gameObject.layer,
                out _, out _, out _, out var gBins, out _);
            foreach (var b in gBins) if (b != null) b.gameObject.SetActive(false); // ghost has no products
        }
        catch (Exception ex) { Mod.Log.Warning($"MkIII ghost setup failed: {ex}"); }
    }

    /// <param name="lampInstance">per-station instance of the shared LED material, animated at runtime;
    /// a fresh one per built model so a lit status LED doesn't light the others.</param>
    private static GameObject BuildModel(
        Transform stationRoot, Material[] shared, int layer,
        out Transform carriage, out Transform rotor, out Material lampInstance,
        out Transform[] bins, out Material[] binMats)
    {
        // Outputs start null or empty and stay that way if no group with the matching name or
        // material exists.
        carriage = rotor = null;
        lampInstance = null;
        bins = new Transform[4];
        binMats = new Material[4];

        // The model root carries Scale itself, so the station's own children are scaled separately
        // in PrepareShape.
        var root = new GameObject("MkIII Model") { layer = layer };   // top level: own scale
        root.transform.SetParent(stationRoot, false);
        root.transform.localScale = Vector3.one * Scale;

        // made[] lets each group be parented to one built earlier, so a group's Parent index must
        // point to an earlier entry in Groups.
        var made = new Transform[MkIIIModel.Groups.Count];
        for (var i = 0; i < MkIIIModel.Groups.Count; i++)
        {
            var def = MkIIIModel.Groups[i];
            var go = new GameObject("MkIII " + def.Name) { layer = layer };
            var parent = def.Parent < 0 ? root.transform : made[def.Parent];
            go.transform.SetParent(parent, false);
            // Pivots are in model space, so a child's local position is its pivot minus its
            // parent's pivot.
            go.transform.localPosition = def.Pivot - (def.Parent < 0 ? Vector3.zero : MkIIIModel.Groups[def.Parent].Pivot);
            made[i] = go.transform;

            go.AddComponent<MeshFilter>().sharedMesh = def.Mesh;
            var mats = new Il2CppReferenceArray<Material>(def.Submeshes.Count);
            for (var s = 0; s < def.Submeshes.Count; s++)
            {
                var slot = def.Submeshes[s].mat;
                var mat = shared[slot];
                if (slot == MkIIIModel.LampMaterial && mat != null)
                {
                    // Every submesh that uses the lamp slot in this build shares a single
                    // instance, so one SetColor in ApplyLamp lights them all.
                    lampInstance ??= new Material(mat) { name = "MkIII Status lamp (instance)" };
                    mat = lampInstance;
                }
                if (def.Name.StartsWith("Bin") && mat != null)
                {
                    var bi = int.Parse(def.Name.Substring(3));
                    if (bi < 4)
                    {
                        // Groups named "Bin0" to "Bin3" each get their own material copy, so
                        // UpdateBins can tint each hopper separately.
                        binMats[bi] ??= new Material(mat) { name = $"MkIII Hopper fill {bi}" };
                        mat = binMats[bi]; // own material per bin
                    }
                }
                mats[s] = mat;
            }
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;

            if (def.Name.StartsWith("Bin") && int.TryParse(def.Name.Substring(3), out var bin) && bin < 4)
                bins[bin] = go.transform;
            if (def.Name == "Carriage") carriage = go.transform;
            if (def.Name == "Rotor") rotor = go.transform;
        }
        return root;
    }

    // --- live ----------------------------------------------------------

    public void Attach()
    {
        // Attaching is skipped if this object already has a live model or if the model data cannot
        // be loaded.
        if (Valid || !MkIIIModel.Load()) return;
        var stationRoot = _station.transform;
        PrepareShape(stationRoot.gameObject);

        var model = stationRoot.Find(Mk2ModelPath);
        var main = model?.Find("Main");
        var mainRenderer = main?.GetComponent<MeshRenderer>();
        if (model == null || mainRenderer == null)
        {
            Mod.Log.Warning("MkIII: Mk2 model hierarchy not found; keeping the Mk2 look.");
            return;
        }

        MkIIIModel.BuildMeshes();
        var shared = MkIIIModel.SharedMaterials(mainRenderer);

        // The Mk2 meshes are hidden, and the head and pole colliders are turned off; the single
        // box collider added below replaces them.
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var path in new[] { "Head", "Head/Lid", "Pole", "Pole.001" })
        {
            var t = model.Find(path);
            if (t == null) continue;
            foreach (var col in t.GetComponents<Collider>()) col.enabled = false;
        }

        _root = BuildModel(stationRoot, shared, main.gameObject.layer,
            out _carriage, out _rotor, out _lamp, out _bins, out _binMats);
        // The built scales are stored as the reference for AnimateBins, which sets a bin's height
        // to twice its level times this scale.
        _binScale = _bins.Select(b => b != null ? b.localScale : Vector3.one).ToArray();
        _binLevel = new float[_bins.Length];
        _binTarget = new float[_bins.Length];
        // Bins start hidden with level 0; AnimateBins shows one once its level rises above 0.002.
        for (var i = 0; i < _bins.Length; i++) if (_bins[i] != null) _bins[i].gameObject.SetActive(false);

        foreach (var b in _bins) if (b != null) b.gameObject.SetActive(false);
        var mixHierarchy = stationRoot.Find("Mixing Station");
        // The stock input and output objects under "Mixing Station" are hidden.
        foreach (var path in new[] { "Inputs", "Output" })
        {
            var t = mixHierarchy?.Find(path);
            if (t != null) t.gameObject.SetActive(false);
        }
        // The carriage is built at its lowered position; ApplyPose raises it from this base by up
        // to Travel.
        if (_carriage != null) _carriageLowered = _carriage.localPosition;
        var box = _root.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.51f, -0.05f); box.size = new Vector3(2f, 0.44f, 0.7f);

        // Point light at the lamp anchor; it follows the lamp material's level.
        if (MkIIIModel.Anchors.TryGetValue("Lamp", out var anchor))
        {
            var p = new GameObject("MkIII Status Light") { layer = _root.layer };
            p.transform.SetParent(_root.transform, false);
            // The anchor matrix's translation column places the light, pushed 0.08 further along
            // local z.
            p.transform.localPosition = new Vector3(anchor.m03, anchor.m13, anchor.m23 + 0.08f);
            _lampLight = p.AddComponent<Light>();
            _lampLight.type = LightType.Point;
            _lampLight.color = LampOnColor;
            _lampLight.range = 1.2f;
            _lampLight.intensity = 0f;
            _lampLight.enabled = false;
        }

        // move the controller canvas onto the wider body
        var canvas = main.Find("Canvas");
        if (canvas != null)
        {
            // Works in unscaled station space: a point on the right side (x > 0) is moved outward,
            // for example x = 0.5 becomes 0.25 + 0.3625 × 90/99 ≈ 0.58, then it is scaled back.
            var p = stationRoot.InverseTransformPoint(canvas.position) / Scale;
            if (p.x > 0f) p.x = Bay + (p.x - Inner) * Narrow;
            canvas.position = stationRoot.TransformPoint(p * Scale);
        }

        // Resets the animation state so a re-attach starts raised, still and with the lamp off.
        _lowered = 0f;
        _spin = 0f;
        _lampLevel = -1f;
        ApplyPose();
        Mod.Log.Msg("MkIII model attached (5x2).");
    }

    public void Detach()
    {
        if (Valid) UnityEngine.Object.Destroy(_root);
        _root = null;
        // This build's own lamp and hopper materials go with it.
        foreach (var m in _binMats) if (m != null) UnityEngine.Object.Destroy(m);
        if (_lamp != null) UnityEngine.Object.Destroy(_lamp);
    }

    public void Update(float dt)
    {
        if (!Valid) return;

        // Counts as mixing only while an operation exists and is not yet done.
        var mixing = _station.CurrentMixOperation != null && !_station.IsMixingDone;

        if (_carriage != null)
        {
            _spin = Mathf.MoveTowards(_spin, mixing ? MaxSpin : 0f, SpinAccel * dt);
            // The carriage only lowers once the rotor passes half speed, about 0.64 s into a mix;
            // the full lowering then takes 1/0.55 ≈ 1.8 s. When mixing stops it rises straight
            // away while the rotor coasts down.
            var target = mixing && _spin > MaxSpin * 0.5f ? 1f : 0f;
            _lowered = Mathf.MoveTowards(_lowered, target, LowerSpeed * dt);

            if (_rotor != null && _spin > 0.01f) _rotor.Rotate(0f, _spin * dt, 0f, Space.Self);
            ApplyPose();
        }

        // bins: targets refresh a few times a second, levels animate every frame
        _binTimer -= dt;
        if (_binTimer <= 0f)
        {
            _binTimer = 0.25f;
            UpdateBins();
        }
        AnimateBins(dt);

        _clockTimer -= dt;
        if (_clockTimer <= 0f)
        {
            _clockTimer = 0.25f;
            UpdateClock();
        }

        var before = _lampLevel;
        if (mixing)
        {
            _lampOffTimer = 0f;
            // Max(…, 0) clamps the initial -1 so the rise starts from zero and reaches 1 in 0.3 s.
            _lampLevel = Mathf.MoveTowards(Mathf.Max(_lampLevel, 0f), 1f, dt / LampOn);
        }
        else
        {
            _lampOffTimer += dt;
            // The level holds for LampHold seconds after mixing ends; the _lampLevel < 0 case
            // makes the first frame jump from -1 to 0 without waiting.
            if (_lampOffTimer > LampHold || _lampLevel < 0f)
                _lampLevel = Mathf.MoveTowards(Mathf.Max(_lampLevel, 0f), 0f, dt / LampFade);
        }
        // ApplyLamp runs only on frames where the level changed, so material and light updates
        // stop once the lamp is steady.
        if (!Mathf.Approximately(before, _lampLevel)) ApplyLamp();
    }
    private void UpdateBins()
    {
        // Bin 0 shows the station's product slot, and bins 1 to 3 show the machine's display
        // quantities 0 to 2.
        for (var bi = 0; bi < _bins.Length; bi++)
        {
            if (_bins[bi] == null) continue;
            int qty;
            string id;
            if (bi == 0)
            {
                var s = _station.ProductSlot;
                qty = Machine.Has(s) ? s.Quantity : 0;
                id = qty > 0 ? s.ItemInstance.ID : null;
            }
            else
            {
                qty = _machine.DisplayQuantity(bi - 1, out id);
            }
            if (qty <= 0 || id == null) { _binTarget[bi] = 0f; continue; }
            var limit = Registry.ItemExists(id) ? Math.Max(1, Registry.GetItem(id).StackLimit) : 20;
            // A non-empty bin fills to at least 10%. For example, 10 items with a stack limit of
            // 20 give Lerp(0.1, 1, 0.5) = 0.55; items not in the registry use a limit of 20.
            _binTarget[bi] = Mathf.Lerp(0.1f, 1f, Mathf.Clamp01((float)qty / limit));
            // The tint changes only when the bin holds something; an emptied bin keeps its last
            // colour while it drains.
            if (_binMats[bi] != null && _binMats[bi].HasProperty("_BaseColor"))
                _binMats[bi].SetColor("_BaseColor", IconColor(id));
        }
    }
    private void AnimateBins(float dt)
    {
        for (var i = 0; i < _bins.Length; i++)
        {
            var b = _bins[i];
            if (b == null) continue;
            var target = _binTarget[i];
            var cur = _binLevel[i];
            if (!Mathf.Approximately(cur, target))
            {
                // The speed is four times the remaining gap per second, with a minimum of 0.135,
                // so a bin eases in: a 0.55 gap starts at 2.2 per second.
                var speed = Mathf.Max(0.135f, Mathf.Abs(target - cur) * 4f) * dt;
                cur = Mathf.MoveTowards(cur, target, speed);
                _binLevel[i] = cur;
                var show = cur > 0.002f;
                if (b.gameObject.activeSelf != show) b.gameObject.SetActive(show);
                var bs = _binScale[i];
                // Only the height changes: a level of 0.5 gives the built height and 1 gives
                // double.
                b.localScale = new Vector3(bs.x, bs.y * 2f * cur, bs.z);
            }
        }
    }

    public void UpdateClock()
    {
        if (_machine.Running)
        {
            // Any exception from the screen refresh is swallowed so the clock update still runs.
            try { _station.TryCast<MixingStationMk2>()?.UpdateScreen(); } catch { }
        }

        // Clock shows minutes left while running, the output count when done.
        var clock = _station.Clock;
        if (clock == null) return;
        try
        {
            // The branches run in priority order: running shows minutes left, waiting for a name
            // blanks the clock, and an idle or finished station shows the output count if there is
            // one.
            if (_machine.Running && !_machine.AwaitingName)
            {
                clock.SetScreenLit(true);
                clock.DisplayMinutes(Math.Max(0, _machine.MinutesLeft()));
            }
            else if (_machine.AwaitingName)
            {
                clock.SetScreenLit(false);
                clock.DisplayText(string.Empty);
            }
            else if (_station.CurrentMixOperation == null || _station.IsMixingDone)
            {
                if (Machine.Has(_station.OutputSlot))
                {
                    clock.SetScreenLit(true);
                    clock.DisplayText(_station.OutputSlot.Quantity.ToString());
                }
                else
                {
                    clock.SetScreenLit(false);
                    clock.DisplayText(string.Empty);
                }
            }
        }
        catch { }
    }


    /// <summary>Hopper-fill tint: the item's average icon colour, sampled once and cached.</summary>
    private static Color IconColor(string id)
    {
        // Only the first request for an ID renders the icon; later calls return the cached colour.
        if (IconColors.TryGetValue(id, out var cached)) return cached;
        var color = new Color(0.6f, 0.6f, 0.6f, 1f);
        try
        {
            var sprite = Registry.ItemExists(id) ? Registry.GetItem(id)?.Icon : null;
            var tex = sprite?.texture;
            if (tex != null)
            {
                var rect = sprite.textureRect;
                var rt = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32);
                // The scale and offset map the sprite's rectangle within its texture, so an atlas
                // sprite samples only its own area into the 32x32 target.
                Graphics.Blit(tex, rt,
                    new Vector2(rect.width / tex.width, rect.height / tex.height),
                    new Vector2(rect.x / tex.width, rect.y / tex.height));
                // ReadPixels reads from the active render texture, so the previous one is saved
                // and restored afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var flat = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                flat.ReadPixels(new Rect(0, 0, 32, 32), 0, 0);
                flat.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                var pixels = flat.GetPixels32();
                double r = 0, g = 0, b = 0;
                var n = 0;
                for (var i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Pixels with alpha under 128 are skipped so transparent edges don't darken
                    // the average; if none remain, the grey default stays.
                    if (p.a < 128) continue;
                    r += p.r; g += p.g; b += p.b;
                    n++;
                }
                UnityEngine.Object.Destroy(flat);
                if (n > 0) color = new Color((float)(r / n / 255), (float)(g / n / 255), (float)(b / n / 255), 1f);
            }
        }
        catch (Exception ex) { Mod.Log.Warning("Icon colour for " + id + " failed: " + ex.Message); }
        IconColors[id] = color;
        return color;
    }
    private void ApplyPose()
    {
        if (_carriage == null) return;
        // SmoothStep eases both ends of the travel: _lowered 0 holds the carriage Travel (0.26)
        // above its lowered base, and 1 puts it at the base.
        var s = Mathf.SmoothStep(0f, 1f, _lowered);
        _carriage.localPosition = _carriageLowered + new Vector3(0f, Travel * (1f - s), 0f);
    }

    private void ApplyLamp()
    {
        // Clamping covers the -1 start value, so the lamp is drawn fully off then.
        var level = Mathf.Clamp01(_lampLevel);

        if (_lamp != null)
        {
            var color = Color.Lerp(LampOffColor, LampOnColor, level);
            if (_lamp.HasProperty("_BaseColor")) _lamp.SetColor("_BaseColor", color);
            // Emission scales with the level up to 2.5 times the on colour, so the LED glows
            // beyond its base colour when fully on.
            if (_lamp.HasProperty("_EmissionColor")) _lamp.SetColor("_EmissionColor", LampOnColor * (2.5f * level));
        }

        if (_lampLight != null)
        {
            _lampLight.intensity = 1.5f * level;
            // The light is disabled below 1% so a faded lamp costs nothing to render.
            _lampLight.enabled = level > 0.01f;
        }
    }
}
