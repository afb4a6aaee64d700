using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using MixingStationMkIII.Model;
using UnityEngine;
using UnityEngine.UI;

namespace MixingStationMkIII;

/// <summary>
/// Industrial storage racks: four sizes of a four-shelf pallet rack built on the Huge Storage Closet.
/// Each size has its own footprint (4/5/6/7 tiles), slot count and price, and keeps the closet's
/// colliders, access points and item slots, stretched to the rack's length.
/// </summary>
internal static class StorageRacks
{
    /// <summary>The storage closet all four racks build on.</summary>
    public const string SourceId = "hugestoragecloset";

    /// <summary>The closet's own model, hidden under the rack.</summary>
    private const string ClosetBody = "Storage Rack Mk2 (Huge)";

    /// <summary>
    /// Height also sets the rack collider below: its centre sits at 1.04, half of 2.08, so the box
    /// runs from the floor to the top.
    /// </summary>
    private const float Height = 2.08f;
    private const float Depth = 0.96f;
    private const int GridRows = 4;
    // Shelf heights over the floor.
    private static readonly float[] Decks = { 0.16f, 0.64f, 1.12f, 1.6f };

    /// <summary>
    /// Menu positions saved before the last rack adjustment. There is one pair for all menus, so
    /// only one adjusted menu can be restored at a time.
    /// </summary>
    private static Vector2? _menuPos;
    private static Vector2? _closePos;

    /// <summary>The four rack sizes: tiles, slots and price.</summary>
    public static readonly RackSpec[] All =
    {
        Spec("Small", 4, 30, 275),
        Spec("Medium", 5, 40, 400),
        Spec("Large", 6, 50, 525),
        Spec("Huge", 7, 60, 875),
    };

    public static string Description(RackSpec s)
        => $"A heavy-duty warehouse pallet rack with four steel shelves. Holds "
           + $"{s.Slots} stacks, far more than any storage closet.";

    /// <summary>
    /// Null for a null id or an id that isn't a rack.
    /// </summary>
    public static RackSpec? Get(string? id)
        => id == null ? null : All.FirstOrDefault(s => s.Id == id);

    /// <summary>Registers each rack as a copy of the storage closet, or picks up the one already registered.</summary>
    public static void EnsureRegistered()
    {
        // Before the registry exists nothing is registered, and each spec's Def stays as it was.
        if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance == null) return;
        var source = Il2CppScheduleOne.Registry.GetItem(SourceId)?.TryCast<BuildableItemDefinition>();
        foreach (var spec in All)
        {
            try
            {
                if (Il2CppScheduleOne.Registry.ItemExists(spec.Id))
                {
                    // Already registered, for example by an earlier call: only pick up the
                    // definition, keeping one already set.
                    spec.Def ??= Il2CppScheduleOne.Registry.GetItem(spec.Id)?.TryCast<BuildableItemDefinition>();
                    continue;
                }
                if (source == null) { Mod.Log.Warning($"{spec.Name}: the Huge Storage Closet wasn't found; not registered."); continue; }
                spec.Def = ModItems.Register(source, spec.Id, spec.Name, Description(spec), spec.Icon,
                    spec.Price, ModItems.Rank(ModConfig.Str("StorageRackRank"), ModConfig.Int("StorageRackRankTier"), ERank.Shot_Caller));
            }
            catch (Exception e)
            {
                Mod.Log.Error($"Failed to register {spec.Name}: {e}");
            }
        }
    }

    /// <summary>Adds a listing for each rack to the given shop.</summary>
    public static void AddShopListings(ShopInterface shop)
    {
        // Registers first so Def is set, but Def stays null if registration failed.
        EnsureRegistered();
        foreach (var spec in All)
            try { ModItems.AddListing(shop, spec.Def, SourceId, spec.Price); }
            catch (Exception e) { Mod.Log.Error($"Failed to add the {spec.Name} listing: {e}"); }
    }

    /// <summary>Stretches the closet's footprint to the rack's tile count.</summary>
    public static void PrepareShape(GameObject root, RackSpec spec) => Footprint.Stretch(root, spec.Tiles, spec.Name);

    public static void BuildVisual(Transform root, RackSpec spec)
    {
        var body = root.Find(ClosetBody);
        // Only the renderers are switched off. The closet object stays, because Setup still reads
        // its colliders.
        if (body != null) foreach (var r in body.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        spec.Model.Build(root);
        foreach (var name in new[] { "Bounds", "OutlineRenderer" })
        {
            var t = root.Find(name);
            if (t == null) continue;
            var s = t.localScale;
            // The x scale is set to the length, not multiplied by it, so applying this again gives
            // the same result.
            t.localScale = new Vector3(spec.Length, s.y, s.z);
        }
    }

    /// <summary>
    /// The placement preview gets the shape and visual only, with no colliders, slots or shelves.
    /// </summary>
    public static void ApplyToGhost(GameObject ghost, RackSpec spec)
    {
        PrepareShape(ghost, spec);
        BuildVisual(ghost.transform, spec);
    }

    /// <summary>
    /// Called once a rack exists. Replaces the closet visual with the four-shelf rack, gives it one
    /// collider over its whole length, moves and stretches the interactables and access points,
    /// adds item slots up to the rack's count and builds the shelves.
    /// </summary>
    public static void Setup(PlaceableStorageEntity entity, RackSpec spec)
    {
        try
        {
            // The rack collider created below marks a finished setup, so running Setup again does
            // nothing.
            if (entity == null || entity.transform.Find("SM Rack Collider") != null) return;   // already set up
            var root = entity.transform;
            PrepareShape(root.gameObject, spec);
            BuildVisual(root, spec);
            var length = spec.Length;
            var closet = root.Find(ClosetBody);

            // collider: the closet's own colliders are switched off, one box spans the whole rack
            int layer = 0;
            if (closet != null)
                foreach (var collider in closet.GetComponentsInChildren<Collider>(true))
                {
                    layer = collider.gameObject.layer;
                    collider.enabled = false;
                }
            var go = new GameObject("SM Rack Collider") { layer = layer };
            go.transform.SetParent(root, false);
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.04f, 0f);
            box.size = new Vector3(length - 0.04f, Height, Depth);

            // The closet's interactables move to the rack's front and back faces and stretch along its length.
            Transform? template = null;
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (!child.name.StartsWith("Interactable")) continue;
                // The first interactable becomes the template for the end pieces. They are cloned
                // after this loop, so they are never moved by it.
                template ??= child;
                var p = child.localPosition;
                child.localRotation = Quaternion.identity;
                // A z of zero counts as the front. The 0.51 offset is 3 cm past the half depth of
                // 0.48.
                child.localPosition = new Vector3(0f, p.y, Mathf.Sign(p.z == 0f ? 1f : p.z) * 0.51f);
                var col = child.GetComponent<BoxCollider>();
                if (col != null) col.size = new Vector3(length, col.size.y, col.size.z);
            }
            // and one on each end
            if (template != null)
                foreach (var side in new[] { -1f, 1f })
                {
                    var end = UnityEngine.Object.Instantiate(template.gameObject, root);
                    end.name = side < 0 ? "Interactable (SM end L)" : "Interactable (SM end R)";
                    end.transform.localRotation = Quaternion.identity;
                    // Just outside the collider's end, which sits at (length - 0.04) / 2.
                    end.transform.localPosition = new Vector3(side * (length / 2f + 0.01f), template.localPosition.y, 0f);
                    var col = end.GetComponent<BoxCollider>();
                    // A thin plate, 0.1 thick and Depth + 0.06 = 1.02 wide, covering the end face.
                    if (col != null) col.size = new Vector3(0.1f, col.size.y, Depth + 0.06f);
                }

            // navmesh obstacle along the length, access points on the ends
            var obstacle = root.Find("Obstacle")?.GetComponent<UnityEngine.AI.NavMeshObstacle>();
            // Only the x size grows, multiplied by length / 2.
            if (obstacle != null) { var s = obstacle.size; obstacle.size = new Vector3(s.x * length / 2f, s.y, s.z); }
            var access = root.Find("AccessPoints");
            if (access != null)
                for (int i = 0; i < access.childCount; i++)
                {
                    var t = access.GetChild(i);
                    var p = t.localPosition;
                    // Only points more than 1 from the centre count as end points. They move 0.25
                    // past the rack's ends, and the others keep their place.
                    if (Mathf.Abs(p.x) > 1f) t.localPosition = new Vector3(Mathf.Sign(p.x) * (length / 2f + 0.25f), p.y, p.z);
                }

            // storage: item slots up to the rack's count, all filterable
            var entityStorage = entity.StorageEntity;
            if (entityStorage != null)
            {
                var owner = entityStorage.Cast<IItemSlotOwner>();
                while (entityStorage.ItemSlots.Count < spec.Slots) new ItemSlot().SetSlotOwner(owner);
                for (int i = 0; i < entityStorage.ItemSlots.Count; i++)
                {
                    // A slot that can't be made filterable is skipped, and the rest still are.
                    try { entityStorage.ItemSlots[i].SetFilterable(true); } catch { }
                }
                entityStorage.SlotCount = entityStorage.ItemSlots.Count;
                // Ten slots per row, rounded up and capped at 5. For example, 30 gives 3, 40 gives
                // 4, and 60 gives 6 capped to 5.
                entityStorage.DisplayRowCount = Math.Min(5, (entityStorage.SlotCount + 9) / 10);
                entityStorage.StorageEntityName = spec.Name;
                // the reach grows with the rack's length so both ends can be opened
                entityStorage.MaxAccessDistance =
                    Math.Max(entityStorage.MaxAccessDistance, 0f) + spec.Length / 2f + 0.5f;
            }

            Shelves(entity, spec);
            Mod.Log.Msg($"{spec.Name} ready: {entityStorage?.ItemSlots.Count} slots, {spec.Tiles}x2 footprint.");
        }
        catch (Exception e)
        {
            Mod.Log.Error($"{spec.Name} setup failed: {e}");
        }
    }

    /// <summary>Builds one storage grid per shelf from the closet's grid, so stored items show on the shelves.</summary>
    private static void Shelves(PlaceableStorageEntity entity, RackSpec spec)
    {
        var root = entity.transform;
        var visualizer = entity.GetComponentInChildren<StorageVisualizer>(true);
        var storedItems = root.Find("Stored Items");
        var templateGo = storedItems?.Find("Grid");
        var grid = templateGo?.GetComponent<StorageGrid>();
        if (visualizer == null || grid == null)
        {
            Mod.Log.Warning($"{spec.Name}: no storage grid to copy; stored items won't show.");
            return;
        }
        // columns that fit on one shelf, at least 1
        var gridStep = StorageGrid.gridSize * templateGo!.lossyScale.x / Math.Max(0.0001f, root.lossyScale.x);
        // Takes off the collider's 0.04 and 0.14 more.
        var shelfLength = spec.Length - 0.04f - 0.14f;
        // The 0.01 absorbs float error, so an exact fit such as 3.9999 still gives 4 columns.
        var cols = Math.Max(1, (int)Math.Floor(shelfLength / gridStep + 0.01f));

        var grids = new List<StorageGrid>();
        var templateWasActive = templateGo!.gameObject.activeSelf;
        // Clones of an inactive object start inactive. Each shelf is switched on only after its
        // tiles are trimmed and filled.
        templateGo.gameObject.SetActive(false);   // the template's own tiles stay out of the clones below
        try
        {
            for (int i = 0; i < Decks.Length; i++)
            {
                var clone = UnityEngine.Object.Instantiate(templateGo.gameObject, storedItems);
                clone.name = $"SM Shelf {i}";
                var newGrid = clone.GetComponent<StorageGrid>();
                // trim the clone to cols x GridRows tiles
                var tiles = clone.GetComponentsInChildren<StorageTile>(true).ToList();
                // ToList first, because tiles is changed inside the loop.
                foreach (var tile in tiles.Where(t => t.x >= cols || t.y >= GridRows).ToList())
                {
                    newGrid.DeregisterTile(tile);
                    UnityEngine.Object.DestroyImmediate(tile.gameObject);   // no stale back-references on the clone
                    tiles.Remove(tile);
                }
                StorageTile? t00 = Tile(0, 0), t10 = Tile(1, 0), t01 = Tile(0, 1);
                // Tiles [1,0] and [0,1] must survive the trim, so a shelf needs at least two
                // columns. Otherwise that shelf is skipped and no grid is added.
                if (t00 == null || t10 == null || t01 == null) continue;
                Vector3 sx = t10.transform.localPosition - t00.transform.localPosition;   // one column over
                Vector3 sz = t01.transform.localPosition - t00.transform.localPosition;   // one row over
                for (int x = 0; x < cols; x++)
                for (int y = 0; y < GridRows; y++)
                {
                    // Tiles kept from the template stay, and only the gaps are filled.
                    if (Tile(x, y) != null) continue;
                    var tile = UnityEngine.Object.Instantiate(t00.gameObject, clone.transform);
                    tile.name = $"Grid [{x},{y}]";
                    tile.transform.localPosition = t00.transform.localPosition + sx * x + sz * y;
                    var ctile = tile.GetComponent<StorageTile>();
                    // Points the new tile at the cloned grid, not the template's.
                    ctile.x = x; ctile.y = y; ctile.ownerGrid = newGrid;
                    newGrid.RegisterTile(ctile);
                    tiles.Add(ctile);
                }
                clone.transform.localRotation = templateGo.localRotation;
                // line the shelf's first tile up with the left end of its deck
                var deckOffset = root.TransformPoint(new Vector3(-(cols - 1) * 0.5f * gridStep, Decks[i] + 0.004f, -1.5f * gridStep));
                // Moves the whole clone so that tile [0,0], not the clone's origin, lands on the
                // target.
                clone.transform.position += deckOffset - clone.transform.TransformPoint(t00.transform.localPosition);
                clone.SetActive(true);
                grids.Add(newGrid);
                // The line below only declares the helper; it reads this iteration's tiles list.
                continue;
                StorageTile? Tile(int x, int y) => tiles.FirstOrDefault(t => t.x == x && t.y == y);
            }
        }
        finally
        {
            // The template's active state comes back even if a clone fails.
            templateGo.gameObject.SetActive(templateWasActive);
        }

        // With no shelves built, the visualizer keeps its original grid.
        if (grids.Count == 0) return;
        // every other grid under Stored Items (the template) is hidden
        foreach (var g in storedItems!.GetComponentsInChildren<StorageGrid>(true))
            if (!grids.Any(x => x.Pointer == g.Pointer)) g.gameObject.SetActive(false);
        visualizer.StorageGrids = new Il2CppReferenceArray<StorageGrid>(grids.ToArray());
        visualizer.totalFootprintCapacity = grids.Sum(x => x.GetTotalFootprintSize());
        // if the visualizer already shows the first slot, add the rest of the slots too
        var stash = entity.StorageEntity;
        // Slots are added only when the visualizer already shows this storage's first slot.
        if (stash != null && visualizer.itemSlots != null && stash.ItemSlots.Count > 0 && visualizer.itemSlots.Contains(stash.ItemSlots[0]))
        {
            for (int i = 0; i < stash.ItemSlots.Count; i++)
                if (!visualizer.itemSlots.Contains(stash.ItemSlots[i])) visualizer.AddSlot(stash.ItemSlots[i], false);
        }
        visualizer.QueueRefresh();
    }

    /// <summary>
    /// Storage menu of a rack: lifts the container so the taller slot grid fits inside the window
    /// and, with four or more rows, pulls the close button down; closing restores both.
    /// </summary>
    public static void AfterMenuOpen(StorageMenu menu, StorageEntity entity)
    {
        try
        {
            // Undoes any earlier adjustment first, so shifts never stack and non-rack menus open
            // unshifted.
            RestoreMenu(menu);
            // Racks are recognised by StorageEntityName, which Setup sets.
            if (menu?.Container == null || entity == null || !All.Any(s => s.Name == entity.StorageEntityName)) return;
            var rows = Math.Max(1, entity.DisplayRowCount);
            if (rows <= 2) return;                            // two rows fit as they are
            var grid = menu.SlotGridLayout;
            // 80 is used when there is no grid layout.
            float rowH = grid != null ? grid.cellSize.y + grid.spacing.y : 80f;
            _menuPos = menu.Container.anchoredPosition;
            // For example, with 5 rows and rowH 80 the container rises 3 × 80 × 0.75 = 180.
            menu.Container.anchoredPosition = _menuPos.Value + new Vector2(0f, (rows - 2) * rowH * 0.75f);
            // the close button would otherwise be pushed out of the window: pull it down toward the grid
            if (menu.CloseButtonContainer != null && rows >= 4)
            {
                _closePos = menu.CloseButtonContainer.anchoredPosition;
                // For example, with 5 rows and rowH 80 the button moves down 80 × 0.35 × 2 = 56.
                menu.CloseButtonContainer.anchoredPosition = _closePos.Value - new Vector2(0f, rowH * 0.35f * (rows - 3));
            }
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Storage menu layout: " + e.Message);
        }
    }

    public static void RestoreMenu(StorageMenu menu)
    {
        try
        {
            // Only positions saved by AfterMenuOpen are restored, and both are cleared even if
            // restoring throws.
            if (_closePos.HasValue && menu?.CloseButtonContainer != null)
                menu.CloseButtonContainer.anchoredPosition = _closePos.Value;
            if (_menuPos.HasValue && menu?.Container != null)
                menu.Container.anchoredPosition = _menuPos.Value;
        }
        catch { }
        _menuPos = null;
        _closePos = null;
    }

    /// <summary>
    /// The storage menu has a fixed set of slot UIs, sized for the closet. When an entity has more
    /// item slots than that, the last slot UI is cloned until there is one per slot.
    /// </summary>
    public static void EnsureMenuSlots(StorageMenu menu, StorageEntity entity)
    {
        try
        {
            // Dealer stations are left as they are.
            if (menu?.SlotsUIs == null || entity?.ItemSlots == null || DealerStation.Get(entity) != null) return;
            int need = entity.ItemSlots.Count, have = ((Il2CppArrayBase<ItemSlotUI>)menu.SlotsUIs).Length;
            // Without at least one slot UI there is nothing to clone. Extra slot UIs are never
            // removed.
            if (need <= have || have == 0) return;
            var list = new List<ItemSlotUI>();
            for (int i = 0; i < ((Il2CppArrayBase<ItemSlotUI>)menu.SlotsUIs).Length; i++) list.Add(((Il2CppArrayBase<ItemSlotUI>)menu.SlotsUIs)[i]);
            var proto = list[list.Count - 1];
            while (list.Count < need)
            {
                // clone the GameObject and pull the component back
                var go = UnityEngine.Object.Instantiate(proto.gameObject, proto.transform.parent);
                var c = go.GetComponent<ItemSlotUI>();
                c.gameObject.name = $"SM Slot {list.Count}";
                // Clears whatever the prototype showed; a failure leaves the clone as copied.
                try { c.ClearSlot(); } catch { }
                list.Add(c);
            }
            // The menu keeps the larger array, so later opens with the same count add nothing.
            menu.SlotsUIs = new Il2CppReferenceArray<ItemSlotUI>(list.ToArray());
            Mod.Log.Msg($"Storage menu: {list.Count} slot UIs.");
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Storage menu slots: " + e.Message);
        }
    }

    /// <summary>
    /// For example, "Small" with 4 tiles gives the id "industrialracksmall", rack_4_icon.png and
    /// rack_4.bin.
    /// </summary>
    private static RackSpec Spec(string size, int tiles, int slots, int price)
        => new()
        {
            Id = "industrialrack" + size.ToLowerInvariant(),
            Name = "Industrial Storage Rack (" + size + ")",
            Size = size,
            Icon = $"rack_{tiles}_icon.png",
            Tiles = tiles, DefaultSlots = slots, DefaultPrice = price,
            Model = new ModelFile($"rack_{tiles}.bin", "Industrial Storage Rack (" + size + ")"),
        };
}
