/*
 * Runs a scripted in-game check of the storage racks, trash bins, trash grabbers, the MkIII mixing
 * station and the bulk cases. A caller drives it by calling Tick with the current time until it
 * returns true. Tick is a step machine: each step does one batch of work, then sets the next step
 * number and the earliest time it may run. The static fields carry the spawned objects, timers and
 * baselines from one step to the next. Results go to the log as PASS/FAIL lines, and screenshots
 * are written into the user data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Object = UnityEngine.Object;

namespace MixingStationMkIII;

/// <summary>
/// In-game self-test for the storage racks, trash bins, trash grabbers, the MkIII
/// mixing run and the bulk cases: spawns each item high above the player, logs
/// PASS/FAIL checks and saves screenshots into the user data folder.
/// </summary>
internal static class SelfTestStorage
{
    /// <summary>
    /// Current state of the step machine in Tick. The numbers are not in running order: 0, 1, 2, 3,
    /// 4, 10, 5, 11, 7, 8, 9, 20, 21, 22, 23, 24, then 25, which falls to the default case and ends
    /// the test.
    /// </summary>
    private static int _step;
    /// <summary>
    /// Earliest time at which Tick acts again. It starts at zero, so the first call runs step 0 at
    /// once.
    /// </summary>
    private static float _at;
    private static GameObject _rackSmall;
    private static GameObject _rackHuge;
    private static GameObject _bin;
    private static GameObject _compactor;
    private static GameObject _vm2;
    private static GameObject _vm3;
    private static GameObject _av2;
    private static GameObject _av3;
    /// <summary>
    /// Anchor point 60 units above the camera at setup time. Every test object is laid out relative
    /// to it, so it sits clear of the level.
    /// </summary>
    private static Vector3 _sky;
    /// <summary>
    /// Grabber load recorded just before the trash is spawned. VacuumCheck compares against it.
    /// </summary>
    private static int _trashBefore;
    /// <summary>
    /// End of the three-second window in which step 11 lets the vacuum collect trash.
    /// </summary>
    private static float _vacUntil;
    /// <summary>
    /// Horizontal direction the player looks along while standing on the sky rack. It is set by
    /// LookAtOpenSpace and used by SpawnTrash for the camera and the trash line. A zero value means
    /// fall back to the live camera forward.
    /// </summary>
    private static Vector3 _lookFwd;
    /// <summary>
    /// Time for the one screenshot taken during the vacuum window. It is reset to zero once that
    /// shot is taken, so the shot happens only once.
    /// </summary>
    private static float _shotAt;
    private static Machine _mk3;
    /// <summary>
    /// Deadline after which Mk3Tick stops waiting for the MkIII run and checks the result anyway.
    /// </summary>
    private static float _mk3Until;
    private static GameObject _bulkShelf;
    private static GameObject _bulkHeld;
    /// <summary>
    /// When set before the first Tick, step 0 runs only the bulk setup and jumps straight to step
    /// 22. The rack, bin, grabber and MkIII steps are skipped.
    /// </summary>
    public static bool BulkOnly;

    /// <summary>
    /// Every object made by Spawn or copied for screenshots. Shots re-activates each one before
    /// photographing.
    /// </summary>
    private static readonly List<GameObject> _spawned = new();

    private static string Folder => MelonEnvironment.UserDataDirectory;

    /// <summary>
    /// Only logs the outcome. It never throws, so one failed check does not stop the remaining
    /// steps.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        Mod.Log.Msg("TEST " + (ok ? "PASS" : "FAIL") + ": " + what);
    }

    /// <summary>
    /// Yields null when the id is not registered or the item is not storable. Callers that
    /// dereference the result assume the id exists.
    /// </summary>
    private static StorableItemDefinition Def(string id) =>
        Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<StorableItemDefinition>();

    /// <summary>
    /// Copies the definition's built prefab, places and activates it, and records it in _spawned.
    /// That record lets later steps switch it back on.
    /// </summary>
    private static GameObject Spawn(BuildableItemDefinition def, Vector3 pos, Quaternion rot)
    {
        var go = Object.Instantiate(def.BuiltItem.gameObject);
        go.transform.SetPositionAndRotation(pos, rot);
        go.SetActive(true);
        _spawned.Add(go);
        return go;
    }

    /// <summary>Advances the test one step; returns true once it is finished.</summary>
    public static bool Tick(float now)
    {
        // Waiting steps return false so the caller keeps ticking. Only the default case and the
        // exception handler return true.
        if (now < _at) return false;
        try
        {
            switch (_step)
            {
                case 0:
                    // In bulk-only mode, BulkSetup spawns just the small rack, which step 22 then
                    // stocks.
                    if (BulkOnly)
                    {
                        BulkSetup();
                        _step = 22;
                        _at = now + 1.5f;
                        return false;
                    }
                    Setup();
                    _step = 1;
                    _at = now + 2.5f;
                    return false;
                case 1:
                    Shots();
                    _step = 2;
                    _at = now + 0.5f;
                    return false;
                case 2:
                    // Opens the real storage UI on the huge rack so step 3 can photograph it.
                    // Steps 2 to 4 are spaced a second apart to let the menu appear and close.
                    Singleton<StorageMenu>.Instance.Open(_rackHuge.GetComponent<PlaceableStorageEntity>().StorageEntity, null);
                    _step = 3;
                    _at = now + 1f;
                    return false;
                case 3:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_rack_ui.png"));
                    _step = 4;
                    _at = now + 1f;
                    return false;
                case 4:
                {
                    var menu = Singleton<StorageMenu>.Instance;
                    menu.CloseMenu();
                    // CloseMenu is tried first, and Close is called only if the menu still reports
                    // open.
                    if (menu.IsOpen) menu.Close();
                    _step = 10;
                    _at = now + 1.5f;
                    return false;
                }
                case 10:
                    // Closes any open console UI before the player is moved and handed the vacuum.
                    foreach (var console in Object.FindObjectsOfType<ConsoleUI>())
                        console.SetIsOpen(false);
                    LookAtOpenSpace();
                    EquipVacuum();
                    _step = 5;
                    _at = now + 2f;
                    return false;
                case 5:
                    SpawnTrash();
                    // TestHold stays true for the whole vacuum window. The exception handler and
                    // step 7 are where it is cleared.
                    TrashGrabbers.TestHold = true;
                    _step = 11;
                    _vacUntil = now + 3f;
                    _shotAt = now + 0.4f;
                    return false;
                // Step 11 never sets _at, so it runs on every tick until _vacUntil passes.
                case 11:
                {
                    var grabber = HeldGrabber();
                    // When the held grabber's object is inactive in the hierarchy,
                    // TrashGrabbers.AfterUpdate is invoked from here each tick instead.
                    if (grabber != null && !grabber.gameObject.activeInHierarchy)
                        TrashGrabbers.AfterUpdate(grabber);
                    if (_shotAt > 0f && now >= _shotAt)
                    {
                        _shotAt = 0f;
                        ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_vacuum.png"));
                    }
                    if (now >= _vacUntil) _step = 7;
                    return false;
                }
                case 7:
                    TrashGrabbers.TestHold = false;
                    VacuumCheck();
                    _step = 8;
                    _at = now + 0.5f;
                    return false;
                case 8:
                    EquipMk2();
                    _step = 9;
                    _at = now + 1.5f;
                    return false;
                case 9:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_grabber2_held.png"));
                    _step = 20;
                    _at = now + 0.5f;
                    return false;
                case 20:
                    Mk3Setup();
                    _step = 21;
                    _at = now + 1f;
                    _mk3Until = now + 30f;
                    return false;
                case 21:
                    // Mk3Tick returns false while the run is still going, which keeps the machine
                    // on step 21 until it finishes or _mk3Until passes.
                    if (!Mk3Tick(now)) return false;
                    _step = 22;
                    _at = now + 0.5f;
                    return false;
                case 22:
                    BulkChecks();
                    _step = 23;
                    _at = now + 1.5f;
                    return false;
                case 23:
                {
                    BulkShots();
                    var inventory = PlayerSingleton<PlayerInventory>.Instance;
                    foreach (var console in Object.FindObjectsOfType<ConsoleUI>())
                        console.SetIsOpen(false);
                    // Puts three Cuke Cases in the hotbar and equips them, so step 24 can capture
                    // the first-person held view.
                    inventory.AddItemToInventory(BulkItems.CukeCase.Def.GetDefaultInstance(3));
                    var slot = SlotWith(BulkItems.CukeCase.Id);
                    if (slot != null) inventory.Equip(slot);
                    _step = 24;
                    _at = now + 1.5f;
                    return false;
                }
                case 24:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_bulk_firstperson.png"));
                    _step = 25;
                    _at = now + 1f;
                    return false;
                default:
                    return true;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the whole test. TestHold is cleared here so the grabber does not
            // stay held in test mode.
            Mod.Log.Error($"STORAGETEST step {_step} failed: {ex}");
            TrashGrabbers.TestHold = false;
            return true;
        }
    }

    private static void Setup()
    {
        // Registration comes first because each check below reads the definitions it creates.
        StorageRacks.EnsureRegistered();
        TrashBins.EnsureRegistered();
        TrashGrabbers.EnsureRegistered();
        foreach (var rack in StorageRacks.All)
            Check(rack.Def != null && rack.Def.RequiredRank.Rank == ERank.Shot_Caller,
                $"{rack.Name} registered, ${rack.Price}, {rack.Slots} slots");
        foreach (var bin in TrashBins.All)
            Check(bin.Def != null, $"{bin.Name} registered, ${bin.Price}, holds {bin.Capacity}");
        foreach (var grabber in TrashGrabbers.All)
            Check(grabber.Def != null && grabber.Def.Equippable != null,
                $"{grabber.Name} registered, ${grabber.Price}, holds {grabber.Capacity}");

        var cam = Camera.main;
        // Camera forward is flattened onto the ground plane, and right is built from it. The
        // layout therefore stays level even if the player looks up or down.
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, fwd);
        // Objects face back along -fwd, so their fronts point toward the player's original
        // position.
        var facing = Quaternion.LookRotation(-fwd);
        _sky = cam.transform.position + Vector3.up * 60f;

        // Indices 0 and 3 are the smallest and largest rack in StorageRacks.All. The small rack
        // sits 3.2 units left of the anchor and the huge one 1.2 units right.
        _rackSmall = Spawn(StorageRacks.All[0].Def, _sky - right * 3.2f, facing);
        _rackHuge = Spawn(StorageRacks.All[3].Def, _sky + right * 1.2f, facing);
        foreach (var (go, spec) in new[] { (_rackSmall, StorageRacks.All[0]), (_rackHuge, StorageRacks.All[3]) })
        {
            var entity = go.GetComponent<PlaceableStorageEntity>();
            StorageRacks.Setup(entity, spec);
            var grid = go.GetComponent<GridItem>();
            Check(entity.StorageEntity.ItemSlots.Count == spec.Slots,
                $"{spec.Name}: {entity.StorageEntity.ItemSlots.Count} slots");
            // The footprint pair count is checked against twice the spec's Tiles value. For
            // example, a spec with 4 tiles must yield 8 pairs.
            Check(grid.CoordinateFootprintTilePairs.Count == spec.Tiles * 2,
                $"{spec.Name}: footprint {grid.CoordinateFootprintTilePairs.Count} tiles");
            var visualizer = go.GetComponentInChildren<StorageVisualizer>(true);
            Check(visualizer != null && visualizer.StorageGrids.Length == 4,
                $"{spec.Name}: {visualizer?.StorageGrids.Length} shelf grids, {visualizer?.totalFootprintCapacity} tiles");
            // Stocking the rack here gives Shots something to draw on the shelves.
            Fill(entity.StorageEntity, spec.Slots);

            var sides = 0;
            for (var i = 0; i < go.transform.childCount; i++)
                if (go.transform.GetChild(i).name.StartsWith("Interactable")) sides++;
            Check(sides == 4, $"{spec.Name}: opens from {sides} sides");

            var filterable = 0;
            for (var i = 0; i < entity.StorageEntity.ItemSlots.Count; i++)
                if (entity.StorageEntity.ItemSlots[i].CanPlayerSetFilter) filterable++;
            Check(filterable == spec.Slots, $"{spec.Name}: {filterable}/{spec.Slots} slots filterable");
        }

        _bin = Spawn(TrashBins.Large.Def, _sky + fwd * 4f - right * 2f, facing);
        _compactor = Spawn(TrashBins.Compactor.Def, _sky + fwd * 4f + right * 1.5f, facing);
        foreach (var (go, spec) in new[] { (_bin, TrashBins.Large), (_compactor, TrashBins.Compactor) })
        {
            var item = go.GetComponent<TrashContainerItem>();
            TrashBins.Setup(item, spec);
            var container = item.Container;
            Check(container != null && container.TrashCapacity == spec.Capacity,
                $"{spec.Name}: capacity {container?.TrashCapacity}");
            var manager = NetworkSingleton<TrashManager>.Instance;
            // Uses the first registered trash prefab's ID, falling back to "cuke" when the manager
            // is missing or has no prefabs.
            var trashId = manager != null && manager.TrashPrefabs.Length > 0 ? manager.TrashPrefabs[0].ID : "cuke";
            // Fills to two thirds of capacity with integer division. For example, a capacity of
            // 150 gets 100 units.
            container?.Content.AddTrash(trashId, spec.Capacity * 2 / 3);
            try
            {
                // A failure in TrashLevelChanged is swallowed so setup continues. The visuals are
                // then refreshed directly on the next lines.
                item.TrashLevelChanged();
            }
            catch
            {
            }
            foreach (var visuals in go.GetComponentsInChildren<TrashContainerVisuals>(true))
                visuals.UpdateVisuals();
            // The 20 in this check is the level a standard can holds, per the message. The bin
            // must hold more than that.
            Check(container != null && container.TrashLevel > 20,
                $"{spec.Name}: holds {container?.TrashLevel} trash (more than a can's 20)");
            // The pile must have been split into several child discs, and its active state and
            // height are logged for the screenshots.
            var pile = go.transform.Find("SM Trash Pile");
            Check(pile != null && pile.childCount > 1,
                $"{spec.Name}: tiled trash pile ({pile?.childCount} discs, active {pile?.gameObject.activeSelf}, y {pile?.localPosition.y:0.00})");
        }

        var potDef = Il2CppScheduleOne.Registry.GetItem("plasticpot")?.TryCast<BuildableItemDefinition>();
        // A plastic pot is spawned five units under the anchor only to confirm CustomSoils.AllowIn
        // adds every mod soil to its allowed list.
        var pot = potDef != null ? Spawn(potDef, _sky + Vector3.down * 5f, Quaternion.identity) : null;
        var growContainer = pot == null ? null : pot.GetComponentInChildren<GrowContainer>(true);
        if (growContainer != null)
        {
            CustomSoils.AllowIn(growContainer);
            var allIn = true;
            // Each custom soil must appear somewhere in AllowedSoils. One missing soil turns allIn
            // false for the whole check.
            foreach (var soil in CustomSoils.Specs)
            {
                var found = false;
                for (var i = 0; i < growContainer.AllowedSoils.Length; i++)
                    if (growContainer.AllowedSoils[i]?.ID == soil.Id) found = true;
                allIn &= found;
            }
            Check(allIn, $"pot allows the mod's soils ({growContainer.AllowedSoils.Length} soils)");
        }
        else
        {
            Check(false, "no pot to check soils on");
        }

        foreach (var grabber in TrashGrabbers.All)
        {
            var avatar = grabber.Def.Equippable.TryCast<Equippable_Viewmodel>()?.AvatarEquippable;
            // The third-person prefab's asset path must be AvatarPrefix followed by the grabber's
            // Id.
            Check(avatar != null && avatar.AssetPath == TrashGrabbers.AvatarPrefix + grabber.Id,
                grabber.Name + " third-person path '" + avatar?.AssetPath + "'");
            if (avatar == null) continue;
            var copy = Object.Instantiate(avatar.gameObject);
            // The MkIII avatar copy is placed 3.5 units to the right and the other grabber's 3.5
            // units to the left, eight units ahead and 1.5 up, so both fit in separate shots.
            copy.transform.position = _sky + fwd * 8f + right * (grabber == TrashGrabbers.Mk3 ? 3.5f : -3.5f) + Vector3.up * 1.5f;
            copy.transform.rotation = Quaternion.LookRotation(fwd);
            copy.transform.localScale = Vector3.one;
            copy.SetActive(true);
            _spawned.Add(copy);
            if (grabber == TrashGrabbers.Mk3) _av3 = copy;
            else _av2 = copy;
        }

        _vm2 = Object.Instantiate(TrashGrabbers.Mk2.Def.Equippable.gameObject);
        _vm3 = Object.Instantiate(TrashGrabbers.Mk3.Def.Equippable.gameObject);
        // The viewmodel copies stand 1.2 units either side of centre beside the avatar copies.
        foreach (var (viewmodel, offset) in new[] { (_vm2, -1.2f), (_vm3, 1.2f) })
        {
            viewmodel.transform.position = _sky + fwd * 8f + right * offset + Vector3.up * 1.5f;
            viewmodel.transform.rotation = Quaternion.LookRotation(fwd);
            viewmodel.SetActive(true);
            // Switches off the copies' behaviours so they stay as posed props for the camera.
            foreach (var behaviour in viewmodel.GetComponentsInChildren<Behaviour>(true))
                if (behaviour.TryCast<Renderer>() == null && behaviour.TryCast<Transform>() == null)
                    behaviour.enabled = false;
            _spawned.Add(viewmodel);
        }
    }

    /// <summary>
    /// Cycles through ten item ids, so slot i gets ids[i % 10]. Each slot gets half the item's
    /// stack limit, but never less than one: a limit of 20 gives 10, and a limit of 1 gives 1. An
    /// unknown id leaves its slot empty but still advances the cycle.
    /// </summary>
    private static void Fill(StorageEntity storage, int slots)
    {
        string[] ids = { "ogkush", "baggie", "jar", "cuke", "banana", "flumedicine", "gasoline", "energydrink", "viagra", "mouthwash" };
        var next = 0;
        for (var i = 0; i < slots; i++)
        {
            var def = Def(ids[next++ % ids.Length]);
            if (def == null) continue;
            storage.ItemSlots[i].SetStoredItem(def.GetDefaultInstance(Math.Max(1, def.StackLimit / 2)), false);
        }
    }

    private static void Shots()
    {
        // Places the camera in front of the object's local frame, looking at a point height units
        // above its origin. For "srack_small" (1, 3.2, 0.4), the camera sits 3.2 units ahead, 1.28
        // units to the side and 0.6 units above a target one unit up.
        void Shot(string name, GameObject go, float height, float distance, float side)
        {
            if (go == null) return;
            var t = go.transform;
            var target = t.position + Vector3.up * height;
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_" + name + ".png"),
                target + t.forward * distance + t.right * distance * side + Vector3.up * 0.6f, target);
        }

        // Re-activates every spawned object before any shot is taken.
        foreach (var go in _spawned)
            if (go != null) go.SetActive(true);

        foreach (var rack in new[] { _rackSmall, _rackHuge })
        {
            var visualizer = rack.GetComponentInChildren<StorageVisualizer>(true);
            var storage = rack.GetComponent<PlaceableStorageEntity>().StorageEntity;
            // A visualizer with no tracked slots is linked to every storage slot first. Otherwise
            // RefreshVisuals would have nothing to draw.
            if (visualizer.itemSlots.Count == 0)
                for (var i = 0; i < storage.ItemSlots.Count; i++)
                    visualizer.AddSlot(storage.ItemSlots[i], false);
            visualizer.RefreshVisuals();
            // The count is -1 when the visualizer has no item container, which fails the check
            // just as zero does.
            var shown = visualizer.ItemContainer != null ? visualizer.ItemContainer.childCount : -1;
            Check(shown > 0, $"rack shelves show {shown} stored items ({visualizer.itemSlots.Count} slots tracked)");
        }

        Shot("srack_small", _rackSmall, 1f, 3.2f, 0.4f);
        Shot("srack_huge", _rackHuge, 1f, 4.2f, 0.35f);
        Shot("srack_close", _rackHuge, 1f, 1.6f, 0.1f);

        foreach (var (go, name) in new[] { (_bin, "trashbin_top"), (_compactor, "compactor_top") })
        {
            // A temporary point light above and in front of each bin lights its open top for the
            // shot. It is destroyed half a second later.
            var light = new GameObject("SM Test Light").AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 6f;
            light.intensity = 3f;
            light.transform.position = go.transform.position + Vector3.up * 2.5f + go.transform.forward * 0.8f;
            // For the compactor, the aim point moves 0.4 units to the left along its right axis.
            var target = go.transform.position + Vector3.up * 0.9f + go.transform.right * (name == "compactor_top" ? -0.4f : 0f);
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_" + name + ".png"),
                target + Vector3.up * 1.3f + go.transform.forward * 0.9f, target);
            Object.Destroy(light.gameObject, 0.5f);
        }

        Shot("trashbin", _bin, 0.7f, 2.6f, 0.5f);
        Shot("compactor", _compactor, 0.8f, 3f, 0.4f);

        foreach (var (go, name) in new[] { (_av2, "avatar2"), (_av3, "avatar3") })
        {
            if (go == null) continue;
            var target = go.transform.position;
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_" + name + ".png"),
                target + go.transform.right * 1.4f + Vector3.up * 0.3f, target);
        }

        foreach (var (go, name) in new[] { (_vm2, "grabber2"), (_vm3, "grabber3") })
        {
            // Aims at the named child that holds the grabber model, "SM Vacuum" for the MkIII and
            // "Trash Grabber" for the other. If the child is missing, it falls back to the root.
            var target = (go.transform.Find(name == "grabber3" ? "SM Vacuum" : "Trash Grabber") ?? go.transform).position;
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_" + name + ".png"),
                target - go.transform.forward * 1f + go.transform.right * 0.5f + Vector3.up * 0.4f, target);
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_" + name + "_side.png"),
                target + go.transform.right * 1.3f + Vector3.up * 0.3f, target);
        }
    }

    private static Equippable_TrashGrabber HeldGrabber()
    {
        // Prefers the player's current equippable. If that is not a trash grabber, it scans the
        // scene for any grabber whose spec is the MkIII.
        var grabber = PlayerSingleton<PlayerInventory>.Instance.Equippable?.TryCast<Equippable_TrashGrabber>();
        if (grabber == null)
            grabber = Object.FindObjectsOfType<Equippable_TrashGrabber>()
                .FirstOrDefault(e => TrashGrabbers.SpecOf(e) == TrashGrabbers.Mk3);
        return grabber;
    }

    private static void LookAtOpenSpace()
    {
        // Teleports the player onto the huge rack's top, 2.12 units above its origin. Its right
        // axis is stored as the direction to look along into open air.
        var top = _rackHuge.transform.position + Vector3.up * 2.12f;
        PlayerSingleton<PlayerMovement>.Instance.Teleport(top, true);
        _lookFwd = _rackHuge.transform.right;
        Mod.Log.Msg("STORAGETEST: standing on the sky rack");
    }

    private static void Mk3Setup()
    {
        var def = MkIIIItem.Definition;
        // Takes the first catalog chain that has a target and between two and
        // ModConfig.MaxMixSteps stages. The later checks that compare mixers 1 and 2 rely on there
        // being at least two stages.
        var chain = RecipeCatalog.Build()
            .Select(e => e.Chain)
            .FirstOrDefault(c => c != null && c.TargetId != null && c.Stages >= 2 && c.Stages <= ModConfig.MaxMixSteps);
        if (def == null || chain == null)
        {
            Check(false, $"MkIII test: no MkIII ({def != null}) or no known multi-mix recipe ({chain != null})");
            return;
        }
        var station = Spawn(def, _sky + Vector3.down * 8f, Quaternion.identity).GetComponent<MixingStation>();
        _mk3 = Machines.GetOrCreate(station, "sm-selftest-mk3");
        _mk3.EnsureExtraSlots();
        // The mixer list is copied, so changes made during the run do not touch the catalog's
        // chain.
        _mk3.Recipe = new RecipeChain { TargetId = chain.TargetId, BaseId = chain.BaseId, Mixers = new List<string>(chain.Mixers) };
        // Ten base items go in the product slot, and ten of stage i's mixer go in ingredient slot
        // i.
        station.ProductSlot.SetStoredItem(Def(chain.BaseId).GetDefaultInstance(10), false);
        for (var i = 0; i < chain.Stages; i++)
            _mk3.IngredientSlot(i).SetStoredItem(Def(chain.Mixers[i]).GetDefaultInstance(10), false);
        // The second argument is false, which starts the run directly rather than through the
        // station screen.
        var error = _mk3.Begin(_mk3.Recipe, false);
        Check(error == null,
            $"MkIII test: {RecipeCatalog.Name(chain.TargetId)} ({chain.Stages} mixes) started without the screen: {error ?? "ok"}");
    }

    private static bool Mk3Tick(float now)
    {
        if (_mk3 == null) return true;
        var station = _mk3.Station;
        // Sets the current operation's mix time to its full length on every tick, so each stage
        // completes without waiting.
        if (station.CurrentMixOperation != null && !station.IsMixingDone)
            station.CurrentMixTime = station.GetMixTimeForCurrentOperation();
        // Waits while the machine is still running, unless the thirty-second deadline has passed.
        if (_mk3.Running && now < _mk3Until) return false;

        // Passes only if the machine stopped by itself and the output holds the chain's target
        // item.
        var finished = !_mk3.Running && Machine.Has(station.OutputSlot) && station.OutputSlot.ItemInstance.ID == _mk3.Recipe.TargetId;
        Check(finished,
            $"MkIII test: run finished on its own: {(Machine.Has(station.OutputSlot) ? station.OutputSlot.ItemInstance.ID + " x" + station.OutputSlot.Quantity : "no output")} ({_mk3.Status})");
        // This machine tick refreshes the slot filters before the lock-out check below.
        _mk3.Tick(0f);

        var product = Def(_mk3.Recipe.BaseId).GetDefaultInstance(1);
        var mixer = Def(_mk3.Recipe.Mixers[0]).GetDefaultInstance(1);
        // While a finished batch sits in the output, the product slot must refuse even the
        // recipe's own base item.
        Check(!station.ProductSlot.DoesItemMatchHardFilters(product), "MkIII test: inputs closed while the finished batch waits in the output");
        station.OutputSlot.ClearStoredInstance(false);
        // Ticks again after the output is cleared, so the filters can reopen to the recipe's
        // items.
        _mk3.Tick(0f);
        Check(station.ProductSlot.DoesItemMatchHardFilters(product) && _mk3.IngredientSlot(0).DoesItemMatchHardFilters(mixer),
            "MkIII test: inputs take the recipe's items once the output is emptied");
        // When the first two mixers are the same item, both comparisons are skipped, since slot 1
        // may rightly accept it.
        Check(_mk3.Recipe.Stages < 2 || _mk3.Recipe.Mixers[0] == _mk3.Recipe.Mixers[1] || !_mk3.IngredientSlot(1).DoesItemMatchHardFilters(mixer),
            "MkIII test: mixer 2 rejects mixer 1's ingredient");
        Check((_mk3.Recipe.Mixers[0] == _mk3.Recipe.Mixers[1] || _mk3.IngredientSlot(1).GetCapacityForItem(mixer, true) == 0)
              && _mk3.IngredientSlot(0).GetCapacityForItem(mixer, true) > 0,
            "MkIII test: carriers' capacity check follows the recipe (wrong slot 0 room, right slot has room)");
        // Applies a lock with no owner to simulate a leftover lock. UnstickSlots must then clear
        // it.
        station.ProductSlot.ApplyLock((NetworkObject)null, "test", false);
        _mk3.UnstickSlots();
        Check(!station.ProductSlot.IsLocked, "MkIII test: stale slot locks are cleared");
        Check(!station.ProductSlot.CanPlayerSetFilter, "MkIII test: no player filter button on the inputs");
        // Removes the station from Machines so the bulk steps start from a fresh registry entry.
        Machines.Remove(station);
        return true;
    }

    private static void BulkSetup()
    {
        StorageRacks.EnsureRegistered();
        var cam = Camera.main;
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        _sky = cam.transform.position + Vector3.up * 60f;
        // Places the small rack in the same spot Setup uses. It is left empty here, and BulkChecks
        // stocks it later.
        _rackSmall = Spawn(StorageRacks.All[0].Def, _sky - Vector3.Cross(Vector3.up, fwd) * 3.2f, Quaternion.LookRotation(-fwd));
        StorageRacks.Setup(_rackSmall.GetComponent<PlaceableStorageEntity>(), StorageRacks.All[0]);
        var visualizer = _rackSmall.GetComponentInChildren<StorageVisualizer>(true);
        var storage = _rackSmall.GetComponent<PlaceableStorageEntity>().StorageEntity;
        _rackSmall.SetActive(true);
        if (visualizer.itemSlots.Count == 0)
            for (var i = 0; i < storage.ItemSlots.Count; i++)
                visualizer.AddSlot(storage.ItemSlots[i], false);
    }

    private static void BulkChecks()
    {
        BulkItems.EnsureRegistered();
        var cukeCase = BulkItems.CukeCase;
        var caseDef = cukeCase.Def;
        // The expected values are a stack of 10 and a price of 55, against 40 for twenty loose
        // Cuke.
        Check(caseDef != null && caseDef.StackLimit == 10 && caseDef.BasePurchasePrice == 55f,
            $"Cuke Case registered: stack {caseDef?.StackLimit}, ${caseDef?.BasePurchasePrice} (20 Cuke = $40)");
        Check(caseDef?.StoredItem != null && caseDef.StoredItem.SizeX * caseDef.StoredItem.SizeY == 2,
            $"Cuke Case takes a 2x1 shelf spot ({caseDef?.StoredItem?.SizeX}x{caseDef?.StoredItem?.SizeY})");
        Check(caseDef?.Equippable != null && caseDef.Equippable.GetIl2CppType().Name == "Equippable_Viewmodel",
            "Cuke Case is held as a plain item (" + caseDef?.Equippable?.GetIl2CppType().Name + "), not drunk");

        foreach (var spec in BulkItems.All)
        {
            var baseDef = Def(spec.BaseId);
            // Twenty times the base item's purchase price; zero when the base item is unknown. For
            // example, a base price of 2 gives 40.
            var twenty = (baseDef?.BasePurchasePrice ?? 0f) * 20f;
            var inApp = false;
            foreach (var shop in Object.FindObjectsOfType<DeliveryShop>(true))
                for (var i = 0; shop.listingEntries != null && i < shop.listingEntries.Count; i++)
                    if (shop.listingEntries[i]?.MatchingListing?.Item?.ID == spec.Id) inApp = true;
            var stored = spec.Def?.StoredItem;
            Check(stored != null && stored.SizeX == spec.ShelfX && stored.SizeY == spec.ShelfY,
                $"{spec.Name}: shelf spot {stored?.SizeX}x{stored?.SizeY} (want {spec.ShelfX}x{spec.ShelfY})");
            // The case must cost at least 35 percent more than twenty loose items, with 0.01 of
            // slack for float rounding. With twenty = 40 the floor is 54, so 55 passes at +38%.
            // The case must also appear in some delivery app listing.
            Check((spec.Def != null && baseDef != null && spec.Price >= twenty * 1.35f - 0.01f) & inApp,
                $"{spec.Name}: ${spec.Price} vs 20 {baseDef?.Name} ${twenty} (+{(twenty > 0f ? (spec.Price / twenty - 1f) * 100f : 0f):0}%), in the delivery app {inApp}");
        }

        foreach (var shop in Object.FindObjectsOfType<ShopInterface>(true))
        {
            var sellsCuke = false;
            var listed = false;
            var deliverable = false;
            var counterButton = false;
            for (var i = 0; i < shop.Listings.Count; i++)
            {
                var listing = shop.Listings[i];
                if (listing?.Item?.ID == "cuke") sellsCuke = true;
                if (listing?.Item?.ID == cukeCase.Id)
                {
                    listed = true;
                    deliverable = listing.CanBeDelivered;
                }
            }
            for (var i = 0; shop.listingUI != null && i < shop.listingUI.Count; i++)
                if (shop.listingUI[i]?.Listing?.Item?.ID == cukeCase.Id) counterButton = true;
            // Only shops that sell loose Cuke are checked. They must list the case as deliverable,
            // with no counter button for it.
            if (sellsCuke)
                Check(listed & deliverable && !counterButton,
                    $"'{shop.ShopName}': case listed {listed}, deliverable {deliverable}, counter button {counterButton}");
        }

        foreach (var shop in Object.FindObjectsOfType<DeliveryShop>(true))
        {
            // Only delivery shops whose interface name starts with this prefix are required to
            // offer the case.
            if (!shop.MatchingShopInterfaceName.StartsWith("Gas-Mart")) continue;
            var offered = false;
            for (var i = 0; shop.listingEntries != null && i < shop.listingEntries.Count; i++)
                if (shop.listingEntries[i]?.MatchingListing?.Item?.ID == cukeCase.Id) offered = true;
            Check(offered, "delivery app '" + shop.MatchingShopInterfaceName + "' offers the Cuke Case");
        }

        var station = Spawn(MkIIIItem.Definition, _sky + Vector3.down * 12f, Quaternion.identity).GetComponent<MixingStation>();
        var machine = Machines.GetOrCreate(station, "sm-selftest-bulk");
        machine.EnsureExtraSlots();
        // A freshly made MkIII output slot must already be add-locked, before any run.
        Check(station.OutputSlot.IsAddLocked, $"fresh MkIII output slot refuses player items (add-locked {station.OutputSlot.IsAddLocked})");
        machine.UnstickSlots();
        Check(station.OutputSlot.IsAddLocked && !machine.IngredientSlot(1).IsAddLocked,
            "after clearing stale locks the output still refuses items, mixers still take them");

        // The test recipe has no target. It is used only for the quantity and consumption checks.
        var recipe = new RecipeChain { BaseId = "ogkush", Mixers = new List<string> { "cuke" } };
        station.ProductSlot.SetStoredItem(Def("ogkush").GetDefaultInstance(19), false);
        machine.IngredientSlot(0).SetStoredItem(caseDef.GetDefaultInstance(3), false);
        // LoadedSequence must report the case in ingredient slot 0 as plain "cuke".
        var sequence = machine.LoadedSequence();
        Check(sequence.Item2.Count == 1 && sequence.Item2[0] == "cuke",
            "MkIII reads a Cuke Case as Cuke (" + string.Join(",", sequence.Item2) + ")");
        // With 19 product and a case, the run is refused. With 20 it mixes 20. Beginning that run
        // must take one case (3 becomes 2) and empty the product slot.
        Check(machine.GetRunQuantity(recipe, out var reason) == 0, "19 product + a case: refused (" + reason + ")");
        station.ProductSlot.SetStoredItem(Def("ogkush").GetDefaultInstance(20), false);
        var quantity = machine.GetRunQuantity(recipe, out reason);
        Check(quantity == 20, $"20 product + a case: mixes {quantity} {reason}");
        var error = machine.Begin(recipe, true);
        Check(error == null && machine.IngredientSlot(0).Quantity == 2 && !Machine.Has(station.ProductSlot),
            $"a run of 20 used one case (cases left {machine.IngredientSlot(0).Quantity}, product left {station.ProductSlot.Quantity}) {error}");

        // Stops the run and releases its locks, so the tick below can set the slots' filters from
        // a recipe with a target.
        machine.Running = false;
        machine.SetLocks(false);
        machine.Recipe = new RecipeChain { TargetId = "cuke-test", BaseId = "ogkush", Mixers = new List<string> { "cuke" } };
        machine.Tick(0f);
        var slot0 = machine.IngredientSlot(0);
        // Lists slot 0's hard filters for the log. ID filters show whether they are a white- or
        // blacklist and their IDs; any other filter shows its type name.
        var filters = string.Join(" | ", Enumerable.Range(0, slot0.HardFilters.Count).Select(index =>
        {
            var filter = slot0.HardFilters[index];
            var idFilter = filter?.TryCast<ItemFilter_ID>();
            if (idFilter == null) return filter?.GetIl2CppType().Name;
            return $"ID({(idFilter.IsWhitelist ? "white" : "black")}: {string.Join(",", Enumerable.Range(0, idFilter.IDs.Count).Select(k => idFilter.IDs[k]))})";
        }));
        var takesCases = slot0.DoesItemMatchHardFilters(caseDef.GetDefaultInstance(1));
        var takesCans = slot0.DoesItemMatchHardFilters(Def("cuke").GetDefaultInstance(1));
        Check(takesCases & takesCans,
            $"MkIII recipe slot for Cuke takes cases {takesCases} and cans {takesCans} (filters: {filters}; running {machine.Running})");
        Machines.Remove(station);

        var vanillaDef = Il2CppScheduleOne.Registry.GetItem("mixingstation")?.TryCast<BuildableItemDefinition>();
        var vanilla = vanillaDef != null
            ? Spawn(vanillaDef, _sky + Vector3.down * 16f, Quaternion.identity).GetComponent<MixingStation>()
            : null;
        if (vanilla != null)
        {
            // BlockInVanillaStation must make the standard station's mixer slot refuse the case
            // while still taking loose Cuke.
            BulkItems.BlockInVanillaStation(vanilla);
            Check(!vanilla.MixerSlot.DoesItemMatchHardFilters(caseDef.GetDefaultInstance(1))
                  && vanilla.MixerSlot.DoesItemMatchHardFilters(Def("cuke").GetDefaultInstance(1)),
                "vanilla Mixing Station refuses a Cuke Case, still takes Cuke");
        }
        else
        {
            Check(false, "no vanilla mixing station to test");
        }

        // Free-standing copies of the case's shelf model and held model, three units above the
        // anchor, for close-up shots.
        _bulkShelf = Object.Instantiate(caseDef.StoredItem.gameObject);
        _bulkShelf.transform.position = _sky + Vector3.up * 3f;
        _bulkShelf.SetActive(true);
        _spawned.Add(_bulkShelf);
        _bulkHeld = Object.Instantiate(caseDef.Equippable.gameObject);
        _bulkHeld.transform.position = _sky + Vector3.up * 3f + Vector3.right * 1.5f;
        _bulkHeld.SetActive(true);
        // The held copy's behaviours are switched off so it stays a static prop.
        foreach (var behaviour in _bulkHeld.GetComponentsInChildren<Behaviour>(true))
            if (behaviour.TryCast<Renderer>() == null)
                behaviour.enabled = false;
        _spawned.Add(_bulkHeld);

        var storage = _rackSmall.GetComponent<PlaceableStorageEntity>().StorageEntity;
        // Slot 0 gets a full stack of ten cases and slot 1 gets twenty Cuke for comparison. The
        // bulk items then fill slots from 2, with each step guarded by the rack's slot count.
        storage.ItemSlots[0].SetStoredItem(caseDef.GetDefaultInstance(10), false);
        storage.ItemSlots[1].SetStoredItem(Def("cuke").GetDefaultInstance(20), false);
        var next = 2;
        foreach (var spec in new[] { BulkItems.MegaBeanSack, BulkItems.GasolineDrum, BulkItems.MotorOilCase, BulkItems.BreedingSampleCooler,
                     BulkItems.BananaProduceCrate, BulkItems.DonutPartyBox, BulkItems.MouthWashCase, BulkItems.IndustrialBatteryPack })
        {
            if (spec.Def != null && next < storage.ItemSlots.Count)
                storage.ItemSlots[next++].SetStoredItem(spec.Def.GetDefaultInstance(1), false);
        }
        _rackSmall.SetActive(true);
        _rackSmall.GetComponentInChildren<StorageVisualizer>(true).RefreshVisuals();
    }

    private static void ShelfVisibility()
    {
        var storage = _rackSmall.GetComponent<PlaceableStorageEntity>().StorageEntity;
        var visualizer = _rackSmall.GetComponentInChildren<StorageVisualizer>(true);
        // For each bulk item in turn, the rack is emptied and one unit is placed in slot 0. After
        // a refresh, exactly one StoredItem must exist, with at least one drawable mesh.
        foreach (var spec in BulkItems.All)
        {
            for (var i = 0; i < storage.ItemSlots.Count; i++)
                storage.ItemSlots[i].ClearStoredInstance(false);
            storage.ItemSlots[0].SetStoredItem(spec.Def.GetDefaultInstance(1), false);
            visualizer.RefreshVisuals();
            var items = 0;
            var drawn = 0;
            foreach (var stored in visualizer.ItemContainer.GetComponentsInChildren<StoredItem>(true))
            {
                items++;
                // A part counts as drawn only if its renderer is enabled, not forced off, and has
                // a mesh assigned.
                drawn += stored.GetComponentsInChildren<MeshRenderer>(true).Count(r =>
                    r.enabled && !r.forceRenderingOff && r.GetComponent<MeshFilter>()?.sharedMesh != null);
            }
            Check(items == 1 && drawn > 0, $"{spec.Name} shows on a shelf ({items} stored item, {drawn} drawn parts)");
        }

        for (var i = 0; i < storage.ItemSlots.Count; i++)
            storage.ItemSlots[i].ClearStoredInstance(false);
        var next = 0;
        // Restocks the rack with six bulk items, one per slot, for the rack screenshot.
        foreach (var spec in new[] { BulkItems.GasolineDrum, BulkItems.MotorOilCase, BulkItems.MegaBeanSack,
                     BulkItems.BreedingSampleCooler, BulkItems.DonutPartyBox, BulkItems.CukeCase })
            storage.ItemSlots[next++].SetStoredItem(spec.Def.GetDefaultInstance(1), false);
        visualizer.RefreshVisuals();
    }

    private static void BulkShots()
    {
        // A failure in the shelf checks is only logged as a warning, so the screenshots below are
        // still taken.
        try
        {
            ShelfVisibility();
        }
        catch (Exception ex)
        {
            Mod.Log.Warning("shelf visibility: " + ex.Message);
        }

        foreach (var (go, name, distance) in new[] { (_bulkShelf, "bulk_shelf", 0.8f), (_bulkHeld, "bulk_held", 0.9f) })
        {
            if (go == null) continue;
            var light = new GameObject("SM Test Light").AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 5f;
            light.intensity = 2.5f;
            light.transform.position = go.transform.position + new Vector3(0.6f, 1.2f, -0.8f);
            var target = go.transform.position + Vector3.up * 0.12f;
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_" + name + ".png"),
                target + new Vector3(distance * 0.6f, distance * 0.5f, -distance), target);
            Object.Destroy(light.gameObject, 0.5f);
        }

        var rack = _rackSmall.transform;
        var rackLight = new GameObject("SM Test Light").AddComponent<Light>();
        rackLight.type = LightType.Point;
        rackLight.range = 6f;
        rackLight.intensity = 3f;
        rackLight.transform.position = rack.position + rack.forward * 1.5f + Vector3.up * 1.2f;
        // Aims 0.3 units above the small rack's origin from 1.6 units in front, with a point light
        // placed in front of it.
        var rackTarget = rack.position + Vector3.up * 0.3f;
        SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_bulk_rack.png"),
            rackTarget + rack.forward * 1.6f + Vector3.up * 0.4f, rackTarget);
        Object.Destroy(rackLight.gameObject, 0.5f);
    }

    /// <summary>
    /// Searches only the hotbar and returns the first slot holding that id, or null if none does.
    /// </summary>
    private static HotbarSlot SlotWith(string id)
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        for (var i = 0; i < inventory.hotbarSlots.Count; i++)
            if (inventory.hotbarSlots[i]?.ItemInstance?.ID == id)
                return inventory.hotbarSlots[i];
        return null;
    }

    private static void Give(GrabberSpec spec)
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Adds one only when none is already in the hotbar, so repeated calls do not stack extras.
        // The slot is then looked up again after adding.
        if (SlotWith(spec.Id) == null)
            inventory.AddItemToInventory(spec.Def.GetDefaultInstance(1));
        var slot = SlotWith(spec.Id);
        Check(slot != null, spec.Name + " in the hotbar");
        if (slot != null) inventory.Equip(slot);
    }

    private static void EquipVacuum()
    {
        Give(TrashGrabbers.Mk3);
    }

    private static void EquipMk2()
    {
        Give(TrashGrabbers.Mk2);
    }

    private static void SpawnTrash()
    {
        if (_lookFwd != Vector3.zero)
            PlayerSingleton<PlayerCamera>.Instance.OverrideTransform(Camera.main.transform.position, Quaternion.LookRotation(_lookFwd), 0f, true);

        var grabber = HeldGrabber();
        Check(grabber != null && TrashGrabbers.SpecOf(grabber) == TrashGrabbers.Mk3, "MkIII equipped");
        // The reported free space must equal the MkIII capacity minus what the grabber already
        // holds.
        Check(grabber != null && grabber.GetCapacity() == TrashGrabbers.Mk3.Capacity - grabber.trashGrabberInstance.GetTotalSize(),
            $"MkIII capacity {grabber?.GetCapacity()}");
        _trashBefore = grabber?.trashGrabberInstance.GetTotalSize() ?? 0;

        // The state dump is only diagnostics. Any error inside it is logged, and the trash is
        // still spawned.
        try
        {
            var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
            var uiElements = playerCamera != null
                ? string.Join(",", Enumerable.Range(0, playerCamera.activeUIElements.Count).Select(i => playerCamera.activeUIElements[i]))
                : "";
            Mod.Log.Msg($"STORAGETEST: menu open {Singleton<StorageMenu>.Instance.IsOpen}, cursor {Cursor.lockState}, eq active {grabber?.gameObject.activeInHierarchy}, ui elements {playerCamera?.ActiveUIElementCount}, ui [{uiElements}]");
        }
        catch (Exception ex)
        {
            Mod.Log.Msg("STORAGETEST: state log failed " + ex.Message);
        }

        var manager = NetworkSingleton<TrashManager>.Instance;
        var cam = Camera.main.transform;
        var flatFwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
        // Places six items in a line ahead, from 2.2 to 4.7 units away in 0.5 steps. Each is
        // offset sideways by (i % 3 - 1) * 0.4, giving -0.4, 0, 0.4 and repeating. Prefabs are
        // cycled in registry order.
        for (var i = 0; i < 6; i++)
        {
            var pos = cam.position + (_lookFwd != Vector3.zero ? _lookFwd : cam.forward) * (2.2f + i * 0.5f)
                      + Vector3.Cross(Vector3.up, flatFwd) * (i % 3 - 1) * 0.4f;
            var prefab = manager.TrashPrefabs[i % manager.TrashPrefabs.Length];
            var item = manager.CreateTrashItem(prefab.ID, pos, Quaternion.identity, Vector3.zero, Guid.NewGuid().ToString());
            Mod.Log.Msg($"STORAGETEST: trash '{prefab.ID}' at {pos} -> {(item != null ? item.transform.position.ToString() : "null")}");
        }
        Mod.Log.Msg($"STORAGETEST: spawned 6 trash items ahead; grabber holds {_trashBefore}");
    }

    private static void VacuumCheck()
    {
        var grabber = HeldGrabber();
        // Passes only if the held load grew past the baseline from SpawnTrash. With nothing held,
        // the eject test is skipped.
        var held = grabber?.trashGrabberInstance.GetTotalSize() ?? 0;
        Check(held > _trashBefore, $"vacuum picked up trash: {_trashBefore} -> {held}");
        if (grabber == null || held <= 0) return;

        var manager = NetworkSingleton<TrashManager>.Instance;
        var before = manager._trashItems.Count;
        grabber.EjectTrash();
        var after = manager._trashItems.Count;
        // Counts the manager's trash list before and after ejecting, and takes the newest entry as
        // the ejected item.
        var ejected = after > before ? manager._trashItems[after - 1] : null;
        var cam = Camera.main.transform;
        Check(ejected != null, $"MkIII ejected trash ({before} -> {after} items)");
        if (ejected != null)
            Mod.Log.Msg($"STORAGETEST: ejected at {(ejected.transform.position - cam.position).magnitude:0.00} m from the camera, {Vector3.Angle(cam.forward, ejected.transform.position - cam.position):0} deg off aim");
    }
}
