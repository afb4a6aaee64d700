/*
 * Walks every item in the game's registry and writes INFO lines to the mod log that describe
 * selected prefabs: packaging stations, storage containers, trash objects, storage grids,
 * colliders, nav obstacles and held-item models. After that walk it dumps the item with ID "cuke",
 * the shops and delivery shops that list it, stored items larger than one cell, and the storage
 * menu's slot count. Run only reads game objects and keeps no state of its own. RelativePath turns
 * transforms into slash-separated paths so each log line can be matched to a node in a prefab. The
 * last two sections each have their own try block, so a failure there logs only the exception
 * message.
 */
using System.Linq;

namespace MixingStationMkIII;

internal static class SelfTestInfo
{
    /// <summary>
    /// Climbs parent links from t and collects names until it reaches root or runs out of parents,
    /// then reverses them so the path reads from the top down. For example, a node "Grid" under
    /// "Shelf" under root gives "Shelf/Grid". Root's own name is never included, so t equal to root
    /// gives an empty string.
    /// </summary>
    private static string RelativePath(UnityEngine.Transform t,
                                       UnityEngine.Transform root)
    {
        var parts = new System.Collections.Generic.List<string>();
        while (t != null && t != root) { parts.Add(t.name); t = t.parent; }
        parts.Reverse();
        return string.Join("/", parts);
    }

    public static void Run()
    {
        var log = Mod.Log;
        // The registry walk is outside any try block, so an exception thrown in the loop reaches
        // the caller of Run.
        var all = Il2CppScheduleOne.DevUtilities.Singleton<
            Il2CppScheduleOne.Registry>.Instance.GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            // TryCast gives null when the definition is not of that type, and items that are not
            // storable are skipped.
            var b = all[i]?.TryCast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
            var st = all[i]?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
            if (st == null) continue;
            // Only prefabs with a PackagingStation on the root object count as packaging stations.
            var pkg = b?.BuiltItem != null
                ? b.BuiltItem.GetComponent<Il2CppScheduleOne.ObjectScripts.PackagingStation>() : null;
            if (pkg != null)
            {
                // The footprint is the largest tile X plus one by the largest tile Y plus one. For
                // example, tiles with X 0..1 and Y 0..2 log "2x3". Passing true also includes
                // inactive children.
                var fpr = b.BuiltItem.GetComponentsInChildren<Il2CppScheduleOne.Tiles.FootprintTile>(true);
                log.Msg($"INFO PKG {st.ID} '{st.Name}' ${st.BasePurchasePrice} type {pkg.GetIl2CppType().Name} fp {(fpr.Length > 0 ? $"{fpr.Max(t => t.X) + 1}x{fpr.Max(t => t.Y) + 1}" : "-")} speed {pkg.PackagerEmployeeSpeedMultiplier} slots {pkg.ItemSlots?.Count} in {pkg.InputSlots?.Count} out {pkg.OutputSlots?.Count}");
                // The root is included here, and its path is logged as an empty string.
                foreach (var t in b.BuiltItem.GetComponentsInChildren<UnityEngine.Transform>(true))
                {
                    var comps = t.GetComponents<UnityEngine.Component>().Select(c => c.GetIl2CppType().Name)
                        .Where(n => n != "Transform").ToList();
                    var r = t.GetComponent<UnityEngine.Renderer>();
                    log.Msg($"INFO PKG   {RelativePath(t, b.BuiltItem.transform)} pos {t.localPosition} [{string.Join(",", comps)}]{(r != null ? $" b {r.bounds.size}" : "")}");
                }
            }
            // A null ID becomes empty so that the Contains checks below do not throw.
            var id = st.ID ?? "";
            bool cont = b?.BuiltItem != null && b.BuiltItem.GetComponent<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>() != null;
            // Trash is found either by a TrashContainer anywhere in the prefab or by "trash" in
            // the ID alone.
            bool trsh = (b?.BuiltItem != null && b.BuiltItem.GetComponentInChildren<Il2CppScheduleOne.Trash.TrashContainer>(true) != null)
                || id.Contains("trash");
            // Items that are neither containers nor trash skip the rest of the loop. A packaging
            // station has already been logged above by this point.
            if (!cont && !trsh) continue;
            var fp = b?.BuiltItem != null
                ? b.BuiltItem.GetComponentsInChildren<Il2CppScheduleOne.Tiles.FootprintTile>(true) : null;
            string fpStr = fp != null && fp.Length > 0 ? $"{fp.Max(t => t.X) + 1}x{fp.Max(t => t.Y) + 1}" : "-";
            // Slots stay 0 for items that are not containers, and trashcap logs -1 when there is
            // no TrashContainer.
            int slots = cont ? b.BuiltItem.GetComponent<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>().StorageEntity.SlotCount : 0;
            var trash = b?.BuiltItem != null
                ? b.BuiltItem.GetComponentInChildren<Il2CppScheduleOne.Trash.TrashContainer>(true) : null;
            log.Msg($"INFO item {id} '{st.Name}' ${st.BasePurchasePrice} rank {st.RequiredRank.Rank} {st.RequiredRank.Tier} footprint {fpStr} slots {slots} trashcap {(trash != null ? trash.TrashCapacity : -1)} prefab {b?.BuiltItem?.gameObject.name}");
            // Only containers whose ID contains "rack" or "closet" get their storage visualizers
            // and grids dumped.
            if (cont && (id.Contains("rack") || id.Contains("closet")))
            {
                var root = b.BuiltItem.transform;
                foreach (var vz in b.BuiltItem.GetComponentsInChildren<Il2CppScheduleOne.Storage.StorageVisualizer>(true))
                {
                    log.Msg($"INFO   visualizer on {RelativePath(vz.transform, root)} grids {vz.StorageGrids?.Length}");
                    if (vz.StorageGrids == null) continue;
                    foreach (var grid in vz.StorageGrids)
                    {
                        var stiles = grid.GetComponentsInChildren<Il2CppScheduleOne.Storage.StorageTile>(true);
                        // Gives the range of tile local x and z relative to each tile's parent, to
                        // three decimals, plus the largest tile grid indices. This is empty when
                        // the grid has no tiles.
                        string span = stiles.Length > 0
                            ? $"x {stiles.Min(t => t.transform.localPosition.x):0.###}..{stiles.Max(t => t.transform.localPosition.x):0.###} z {stiles.Min(t => t.transform.localPosition.z):0.###}..{stiles.Max(t => t.transform.localPosition.z):0.###} maxXY {stiles.Max(t => t.x)},{stiles.Max(t => t.y)}"
                            : "";
                        // gridSize is read from the StorageGrid type, so every grid logs the same
                        // value.
                        log.Msg($"INFO     grid {RelativePath(grid.transform, root)} pos {grid.transform.localPosition} rot {grid.transform.localEulerAngles} size {Il2CppScheduleOne.Storage.StorageGrid.gridSize} tiles {stiles.Length} {span} child0 {(grid.transform.childCount > 0 ? grid.transform.GetChild(0).name : "-")}");
                    }
                }
            }
            // These two exact IDs get a per-node dump of layers, colliders and nav obstacles.
            if (id == "hugestoragecloset" || id == "trashcan")
            {
                var root = b.BuiltItem.transform;
                foreach (var t in root.GetComponentsInChildren<UnityEngine.Transform>(true))
                {
                    var comps = t.GetComponents<UnityEngine.Component>().Select(c => c.GetIl2CppType().Name)
                        .Where(n => n != "Transform").ToList();
                    // Nodes that carry only a Transform are skipped, which keeps the dump to nodes
                    // that do something.
                    if (comps.Count == 0) continue;
                    log.Msg($"INFO   comp {RelativePath(t, root)} layer {t.gameObject.layer} [{string.Join(",", comps)}]");
                    foreach (var c in t.GetComponents<UnityEngine.Collider>())
                    {
                        var bx = c.TryCast<UnityEngine.BoxCollider>();
                        // Center and size are in the collider's local space, while bounds is the
                        // world-space box. Non-box colliders log only their bounds.
                        log.Msg($"INFO     collider {c.GetIl2CppType().Name} trigger {c.isTrigger} enabled {c.enabled} {(bx != null ? $"center {bx.center} size {bx.size}" : "")} bounds {c.bounds.size}");
                    }
                    var ob = t.GetComponent<UnityEngine.AI.NavMeshObstacle>();
                    if (ob != null)
                        log.Msg($"INFO     navobstacle center {ob.center} size {ob.size} carve {ob.carving}");
                }
            }
            // Held-item models are dumped for trash grabbers, trash cans and the exact "trashbin"
            // ID.
            if (id.Contains("trashgrabber") || id.Contains("trashcan")
                || id == "trashbin")
            {
                var eq = st.Equippable;
                // The avatar model is reached only when the equippable is a viewmodel kind.
                // Otherwise av is null and only the equippable's own renderers are logged.
                var av = eq?.TryCast<Il2CppScheduleOne.Equipping.Equippable_Viewmodel>()
                    ?.AvatarEquippable;
                if (av != null)
                {
                    var root = av.transform;
                    log.Msg($"INFO   avatar '{av.name}' path '{av.AssetPath}' hand {av.Hand} align {(av.AlignmentPoint != null ? $"{RelativePath(av.AlignmentPoint, root)} {av.AlignmentPoint.localPosition} {av.AlignmentPoint.localEulerAngles}" : "-")} scale {root.lossyScale}");
                    foreach (var t in root.GetComponentsInChildren<UnityEngine.Transform>(true))
                        log.Msg($"INFO     av node {RelativePath(t, root)} pos {t.localPosition} rot {t.localEulerAngles} scale {t.localScale} comps [{string.Join(",", t.GetComponents<UnityEngine.Component>().Select(c => c.GetIl2CppType().Name))}]");
                    // The renderer's world bounds corners are mapped into the avatar root's local
                    // space, so sizes read in the model's own units.
                    foreach (var mr in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
                        log.Msg($"INFO     av renderer {RelativePath(mr.transform, root)} mats {string.Join(",", mr.sharedMaterials.Select(m => m?.name))} min {root.InverseTransformPoint(mr.bounds.min)} max {root.InverseTransformPoint(mr.bounds.max)}");
                }
                if (eq != null)
                    foreach (var mr in eq.GetComponentsInChildren<UnityEngine.Renderer>(true))
                        log.Msg($"INFO   eq renderer {RelativePath(mr.transform, eq.transform)} mats {string.Join(",", mr.sharedMaterials.Select(m => m?.name))} pos {mr.transform.localPosition} scale {mr.transform.lossyScale}");
            }
        }
        // An exception anywhere in this block ends the rest of the cuke, shop and stored-size
        // dumps at once.
        try
        {
            var cuke = Il2CppScheduleOne.Registry.GetItem("cuke")?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
            if (cuke != null)
            {
                log.Msg($"INFO cuke type {cuke.GetIl2CppType().FullName} price {cuke.BasePurchasePrice} stack {cuke.StackLimit} rank {cuke.RequiredRank.Rank} {cuke.RequiredRank.Tier} level {cuke.RequiresLevelToPurchase}");
                // Pairs a label with the stored and equipped prefab objects. Either one may be
                // null and is then skipped.
                var parts = new[] {
                    ("stored", cuke.StoredItem?.gameObject),
                    ("equip", cuke.Equippable?.gameObject) };
                foreach (var (kind, root) in parts)
                {
                    if (root == null) continue;
                    var si = root.GetComponent<Il2CppScheduleOne.Storage.StoredItem>();
                    log.Msg($"INFO   cuke {kind} '{root.name}' size {(si != null ? $"{si.SizeX}x{si.SizeY}" : "-")}");
                    foreach (var w in root.GetComponentsInChildren<UnityEngine.Transform>(true))
                        log.Msg($"INFO     node {RelativePath(w, root.transform)} pos {w.localPosition} rot {w.localEulerAngles} scale {w.localScale} [{string.Join(",", w.GetComponents<UnityEngine.Component>().Select(c => c.GetIl2CppType().Name))}]");
                    foreach (var r in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
                    {
                        var mf = r.GetComponent<UnityEngine.MeshFilter>();
                        log.Msg($"INFO     renderer {RelativePath(r.transform, root.transform)} mesh bounds {(mf?.sharedMesh != null ? $"{mf.sharedMesh.bounds.size}" : "-")} lossy {r.transform.lossyScale}");
                    }
                }
            }
            // The call without an argument returns only active shop interfaces, and each listing
            // whose item ID is "cuke" is logged.
            foreach (var sh in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.UI.Shop.ShopInterface>())
                for (int i = 0; i < sh.Listings.Count; i++)
                    if (sh.Listings[i]?.Item?.ID == "cuke")
                        log.Msg($"INFO cuke sold at '{sh.ShopName}' (go '{sh.gameObject.name}') deliverable {sh.Listings[i].CanBeDelivered}");
            // Passing true also finds delivery shops on inactive objects.
            foreach (var ds in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>(true))
                log.Msg($"INFO delivery shop '{ds.gameObject.name}' matches '{ds.MatchingShopInterfaceName}' available {ds.AvailableByDefault}");
            // A second pass over the registry logs every stored item bigger than one cell, such as
            // 2x1.
            foreach (var it in Il2CppScheduleOne.DevUtilities.Singleton<
                         Il2CppScheduleOne.Registry>.Instance.GetAllItems())
            {
                var s = it?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                var si = s?.StoredItem;
                if (si != null && (si.SizeX > 1 || si.SizeY > 1))
                    log.Msg($"INFO stored size {s.ID} {si.SizeX}x{si.SizeY}");
            }
        }
        catch (System.Exception e) { log.Msg("INFO cuke dump " + e.Message); }
        // The storage menu is read in its own try block, so a missing menu, or any other exception
        // here, is logged by its message alone and does not affect the earlier output.
        try
        {
            var menu = Il2CppScheduleOne.DevUtilities.Singleton<
                Il2CppScheduleOne.UI.StorageMenu>.Instance;
            log.Msg($"INFO StorageMenu slot UIs: {menu.SlotsUIs.Length}");
        }
        catch (System.Exception e) { log.Msg("INFO menu " + e.Message); }
    }
}
