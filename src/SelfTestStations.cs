/*
 * Runs an in-game self test of the modded stations as a timed sequence. Tick is called repeatedly
 * with the current time, runs one step each time the clock passes _at, and returns true once the
 * sequence ends or a step throws. Setup spawns a dealer station, drying rack and brick press in
 * front of the camera, plus a second set high above it, and logs PASS/FAIL checks. Later steps
 * open each station's UI, save screenshots to the user data folder, drive a skateboard seller's
 * dialogue, and finally watch a recruited dealer's restock trip. All state lives in static fields
 * shared between steps, so every later step depends on Setup having run first.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MixingStationMkIII;

// ---------------------------------- SELFTEST ----------------------------------

internal static class SelfTestStations
{
    /// <summary>
    /// Screenshots are written to MelonLoader's UserData directory.
    /// </summary>
    private static string Folder => MelonLoader.Utils.MelonEnvironment.UserDataDirectory;

    /// <summary>
    /// Checks only log a result; a FAIL never stops the sequence.
    /// </summary>
    private static void Check(bool ok, string what) => Mod.Log.Msg($"TEST {(ok ? "PASS" : "FAIL")}: {what}");

    // ------------------------------- test bench --------------------------------

    private static GameObject _station, _rack, _press;
    /// <summary>
    /// The second set is spawned 60 units above the camera and is used for the close-up shots and
    /// the sky press run, so the ground set keeps its own contents.
    /// </summary>
    private static GameObject _skyStation, _skyRack, _skyPress;
    /// <summary>
    /// Set to the last skateboard seller that Skate iterates; the dialogue steps act on it and do
    /// nothing while it is null.
    /// </summary>
    private static DialogueController_SkateboardSeller _seller;
    /// <summary>
    /// The station entry whose entity is the ground station spawned in Setup.
    /// </summary>
    private static DealerStation.Station _st;
    private static Dealer _dealer;
    /// <summary>
    /// Row of the station that belongs to _dealer, set in Setup and reread by WatchTrip.
    /// </summary>
    private static int _row;
    /// <summary>
    /// A plain storage rack spawned 30 units above the ground station, used to screenshot the
    /// unmodified storage menu.
    /// </summary>
    private static GameObject _vanilla;

    /// <summary>
    /// Builds an "ogkush" product of the given quantity and, when asked, packs it in a "baggie".
    /// Returns null if the product lookup fails. If the baggie lookup fails, the item silently
    /// stays loose.
    /// </summary>
    private static Il2CppScheduleOne.Product.ProductItemInstance Product(int qty, bool packaged = false)
    {
        var def = Il2CppScheduleOne.Registry.GetItem("ogkush")?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
        var item = def?.GetDefaultInstance(qty)?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
        if (item != null && packaged)
        {
            var bag = Il2CppScheduleOne.Registry.GetItem("baggie")?.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>();
            if (bag != null) item.SetPackaging(bag);
        }
        return item;
    }

    /// <summary>
    /// Casts a ray from 3 units above p, straight down for 20 units, so it finds a surface between
    /// 3 above and 17 below p. On a miss, p is returned unchanged.
    /// </summary>
    private static Vector3 Ground(Vector3 p)
    {
        return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 20f) ? hit.point : p;
    }

    /// <summary>
    /// Instantiates the definition's built-item prefab directly, then positions and activates it;
    /// none of the normal building flow runs.
    /// </summary>
    private static GameObject Spawn(StationSpec spec, Vector3 pos, Quaternion rot)
    {
        var go = Object.Instantiate(spec.Def.BuiltItem.gameObject);
        go.transform.SetPositionAndRotation(pos, rot);
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// _step is the next case to run, and _at is the earliest time it may run.
    /// </summary>
    private static int _step;
    private static float _at;

    /// <summary>
    /// Returns false while steps remain and true when the test is over. Each step sets the delay
    /// before the next one so that UI and physics can settle before screenshots and checks.
    /// </summary>
    public static bool Tick(float now)
    {
        if (now < _at) return false;
        try
        {
            // The steps run in the order 0–6, then 8–17, then 7. Step 7 is kept for the trip
            // watch, which re-arms itself every second. Any other value means the test is
            // finished.
            switch (_step)
            {
                case 0:
                    // Two seconds after Setup, so the spawned objects settle before the first
                    // shots.
                    Setup();
                    _step = 1; _at = now + 2f;
                    break;
                case 1:
                    Shots();
                    _step = 2; _at = now + 0.5f;
                    break;
                case 2:
                    OpenStation();
                    _step = 3; _at = now + 1f;
                    break;
                case 3:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_dealerstation_ui.png"));
                    _step = 4; _at = now + 1f;
                    break;
                case 4:
                    // Closes the station storage menu from step 2, so the press screenshot shows
                    // only the press canvas.
                    Singleton<StorageMenu>.Instance?.CloseMenu();
                    OpenPress();
                    _step = 5; _at = now + 1f;
                    break;
                case 5:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_brickpress_ui.png"));
                    _step = 6; _at = now + 1f;
                    break;
                case 6:
                    Singleton<Il2CppScheduleOne.UI.Stations.BrickPressCanvas>.Instance?.Close();
                    OpenVanilla();
                    // Jumps over 7, which is only entered after the dialogue steps.
                    _step = 8; _at = now + 1f;
                    break;
                case 8:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_vanilla_storage_ui.png"));
                    _step = 9; _at = now + 1f;
                    break;
                case 9:
                    Singleton<StorageMenu>.Instance?.CloseMenu();
                    OpenRack();
                    _step = 10; _at = now + 1f;
                    break;
                case 10:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_dryingrack_ui.png"));
                    _step = 11; _at = now + 1f;
                    break;
                case 11:
                    Singleton<Il2CppScheduleOne.UI.Stations.DryingRackInterface>.Instance?.Close();
                    // RackCheck starts drying here; RackHung counts the hung items 1.5 s later.
                    RackCheck();
                    _step = 12; _at = now + 1.5f;
                    break;
                case 12:
                    RackHung();
                    Skate();
                    PressCheck();
                    // Starts the seller's secret-stock test. Steps 13, 15 and 17 screenshot its
                    // progress, and steps 14 and 16 advance it.
                    if (_seller != null) SecretStock.TestStart(_seller);
                    _step = 13; _at = now + 1.5f;
                    break;
                case 13:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_secret_1.png"));
                    _step = 14; _at = now + 1f;
                    break;
                case 14:
                    // Picks the first choice. Errors are only warned so the remaining steps still
                    // run.
                    try { _seller?.handler.ChoiceSelected(0); } catch (Exception e) { Mod.Log.Warning("choice: " + e.Message); }
                    _step = 15; _at = now + 1.5f;
                    break;
                case 15:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_secret_2.png"));
                    _step = 16; _at = now + 1f;
                    break;
                case 16:
                    try { _seller?.handler.ContinueSubmitted(); } catch (Exception e) { Mod.Log.Warning("continue: " + e.Message); }
                    _step = 17; _at = now + 1.5f;
                    break;
                case 17:
                    ScreenCapture.CaptureScreenshot(Path.Combine(Folder, "MkIII_secret_3.png"));
                    Mod.Log.Msg("STATIONTEST: dialogue node now " + Il2CppScheduleOne.Dialogue.DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel);
                    // Errors while closing the dialogue are ignored so the restock trip still
                    // starts.
                    try { _seller?.handler.EndDialogue(); } catch { }
                    StartTrip(now);
                    _step = 7; _at = now + 1f;
                    break;
                case 7:
                    // WatchTrip sets _at itself when it wants to be polled again.
                    return WatchTrip(now);
                default:
                    return true;
            }
            return false;
        }
        catch (Exception e)
        {
            Mod.Log.Error($"STATIONTEST step {_step} failed: {e}");
            // Returning true ends the test instead of retrying the same step every frame.
            return true;
        }
    }

    private static void Setup()
    {
        StationItems.EnsureRegistered();
        var cam = Camera.main;
        // The camera's forward is flattened onto the ground plane so the stations stand upright.
        // Cross(up, forward) gives the camera's right in Unity's coordinates, and rot turns the
        // stations to face the camera.
        var forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, forward);
        var basePos = Ground(cam.transform.position + forward * 3.5f);
        var rot = Quaternion.LookRotation(-forward);

        // The station is raised 0.87 units above the ground point; Shots subtracts the same offset
        // to find its base.
        _station = Spawn(StationItems.DealerStation, basePos + Vector3.up * 0.87f, rot);
        var pse = _station.GetComponent<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>();
        DealerStation.Setup(pse);
        // The spawned object is found by comparing the underlying Il2Cpp object pointers, not the
        // managed wrapper references.
        _st = DealerStation.All().FirstOrDefault(s => s.Entity.Pointer == pse.Pointer);

        Check(_st != null && _st.Storage.ItemSlots.Count == DealerStation.TotalSlots,
            $"station storage slots: {_st?.Storage.ItemSlots.Count}");

        // The drying rack now has two input slots.
        _rack = Spawn(StationItems.DryingRack, Ground(basePos + right * 2.2f), rot);
        var dryingRack = _rack.GetComponent<DryingRack>();
        // The capacity is read before and after Attach; the check expects it to double.
        int oldCap = dryingRack.ItemCapacity;
        DryingRackMk2.Attach(dryingRack, null);
        int newCap = dryingRack.ItemCapacity;
        Check(newCap == oldCap * 2, $"drying rack capacity {oldCap} -> {newCap}");

        int minutes = 100;
        // The check expects ScaleMinutes to turn 100 minutes into 125.
        DryingRackMk2.ScaleMinutes(dryingRack, ref minutes);
        Check(minutes == 125, $"drying rack 100 minutes -> {minutes}");

        _press = Spawn(StationItems.BrickPress, Ground(basePos - right * 2f), rot);
        var brickPress = _press.GetComponent<BrickPress>();
        BrickPressMk2.Attach(brickPress);
        Check(BrickPressMk2.IsMk2(brickPress), "brick press MkII attached");
        // Every product slot gets 40 units. The checks expect 4 product slots and 5 slots in all,
        // and PressCheck later expects this press to have made bricks on its own.
        for (int i = 0; i < brickPress.ProductSlots.Length; i++)
            brickPress.ProductSlots[i].SetStoredItem(Product(40));
        Check(brickPress.ProductSlots[0].Quantity == 40,
            $"press input holds {brickPress.ProductSlots[0].Quantity}");
        Check(brickPress.ProductSlots.Length == 4 && brickPress.ItemSlots.Count == 5,
            $"press has {brickPress.ProductSlots.Length} product slots, {brickPress.ItemSlots.Count} slots in all");
        var testProduct = Product(20);
        // The check expects the rack's output slot to accept 40 units of a product.
        Check(dryingRack.OutputSlot.GetCapacityForItem(testProduct) == 40,
            $"drying rack output takes {dryingRack.OutputSlot.GetCapacityForItem(testProduct)} buds");

        // The sky set is not snapped to the ground; it floats 60 units above the camera.
        var skyPos = cam.transform.position + Vector3.up * 60f;
        _skyStation = Spawn(StationItems.DealerStation, skyPos + Vector3.up * 0.87f, rot);
        DealerStation.Setup(_skyStation.GetComponent<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>());
        _skyRack = Spawn(StationItems.DryingRack, skyPos + right * 3f, rot);
        DryingRackMk2.Attach(_skyRack.GetComponent<DryingRack>(), null);
        _skyPress = Spawn(StationItems.BrickPress, skyPos - right * 3f, rot);
        BrickPressMk2.Attach(_skyPress.GetComponent<BrickPress>());

        // If no dealer is recruited, the first unrecruited dealer whose runtime type name is
        // exactly "Dealer" is recruited for the test.
        if (!DealerStation.RecruitedDealers().Any())
        {
            var dealer = DealerStation.AllDealers().FirstOrDefault(d => d.IsRecruited == false && d.GetIl2CppType().Name == "Dealer");
            if (dealer != null)
            {
                Mod.Log.Msg($"STATIONTEST: recruiting {dealer.FullName} for the test (session is not saved)");
                dealer.SetIsRecruited(null);
            }
        }
        _dealer = DealerStation.RecruitedDealers().FirstOrDefault();
        Mod.Log.Msg($"STATIONTEST: {DealerStation.RecruitedDealers().Count} recruited dealer(s): {string.Join(", ", DealerStation.RecruitedDealers().Select(d => d.ID))}");
        if (_dealer != null)
        {
            // The first two cells of the dealer's row get 10 and 5 packaged units, 15 in all.
            // WatchTrip treats any count below 15 as a sign that the dealer took stock.
            _row = DealerStation.RowOf(_dealer);
            var cells = _st.Row(_row).ToList();
            cells[0].SetStoredItem(Product(10, true));
            cells[1].SetStoredItem(Product(5, true));
            var stocked = DealerStation.ProductCount(_st.Row(_row));
            Check(stocked == 15, $"{_dealer.FirstName}'s row (row {_row}) stocked: {stocked}");
            var loose = Product(3);
            // A dealer row must refuse loose product, and the cash row must refuse packaged
            // product.
            Check(!cells[2].DoesItemMatchHardFilters(loose), "loose product rejected by dealer row");
            Check(!_st.Cash().First().DoesItemMatchHardFilters(Product(1, true)), "product rejected by cash row");
        }
    }

    private static void Reactivate()
    {
        // Every spawned object is re-enabled before shots and menus in case it was deactivated
        // since Setup; missing ones are skipped.
        foreach (var go in new[] { _station, _rack, _press, _skyStation, _skyRack, _skyPress })
            if (go != null) go.SetActive(true);
    }

    private static void Shots()
    {
        Reactivate();
        // Each entry gives the object, the file-name part, the pivot height above its base and the
        // camera distance.
        foreach (var (go, name, height, dist) in new[]
        {
            (_skyStation, "station", 0.55f, 2.2f),
            (_skyRack, "rack", 1f, 3f),
            (_skyPress, "press", 1.15f, 2.6f),
        })
        {
            if (go == null) continue;
            var t = go.transform;
            // For the station, the 0.87 spawn offset is removed first so its height is measured
            // from the base.
            var pivot = (name == "station" ? t.position + Vector3.down * 0.87f : t.position) + Vector3.up * height;
            // The front shot sits dist ahead, 0.45·dist to the right and 0.5 up. For example, the
            // station at 2.2 gets 2.2 ahead and 0.99 right.
            SelfTestBunk.ShootAt(Path.Combine(Folder, $"MkIII_{name}_front.png"),
                pivot + t.forward * dist + t.right * dist * 0.45f + Vector3.up * 0.5f, pivot);
            // The close shot sits 0.45·dist ahead, 0.2·dist to the left and 0.1 up. For example,
            // the press at 2.6 gets 1.17 ahead and 0.52 left.
            SelfTestBunk.ShootAt(Path.Combine(Folder, $"MkIII_{name}_close.png"),
                pivot + t.forward * dist * 0.45f - t.right * dist * 0.2f + Vector3.up * 0.1f, pivot);
        }
    }

    private static void OpenStation()
    {
        Reactivate();
        Singleton<StorageMenu>.Instance.Open(_st.Storage);
    }

    private static void OpenVanilla()
    {
        _ = StationItems.DealerStation.Def.ToString();
        // Falls back to "mediumstoragerack" when SourceId is null. If the lookup fails, no menu
        // opens and step 8 captures whatever is on screen.
        var def = Il2CppScheduleOne.Registry.GetItem(StationItems.DealerStation.SourceId ?? "mediumstoragerack")?.TryCast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
        if (def == null) return;
        _vanilla = Object.Instantiate(def.BuiltItem.gameObject);
        _vanilla.transform.position = _station.transform.position + Vector3.up * 30f;
        _vanilla.SetActive(true);
        var storage = _vanilla.GetComponent<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>()?.StorageEntity;
        if (storage != null) Singleton<StorageMenu>.Instance.Open(storage);
    }

    private static void OpenRack()
    {
        Reactivate();
        var dryingRack = _rack.GetComponent<DryingRack>();
        // ExtraOf gives the rack's second input slot. It gets 15 units next to the first slot's
        // 20, so RackHung expects 35.
        var extra = DryingRackMk2.ExtraOf(dryingRack);
        Check(extra != null, "drying rack has a second input slot");
        dryingRack.InputSlot.SetStoredItem(Product(20));
        if (extra != null) extra.SetStoredItem(Product(15));
        Singleton<Il2CppScheduleOne.UI.Stations.DryingRackInterface>.Instance?.Open(dryingRack);
    }

    private static void RackCheck()
    {
        var dryingRack = _rack.GetComponent<DryingRack>();
        // The operation starts only when CanStartOperation allows it; AfterInsert then runs on the
        // rack either way.
        if (dryingRack.CanStartOperation()) dryingRack.StartOperation();
        DryingRackMk2.AfterInsert(dryingRack);
    }

    private static void RackHung()
    {
        var dryingRack = _rack.GetComponent<DryingRack>();
        Check(dryingRack.GetTotalDryingItems() == 35,
            $"drying rack hung {dryingRack.GetTotalDryingItems()} (20 + 15 from both input slots)");
    }

    private static void Skate()
    {
        // The golden board passes only if it is registered and has an equippable model.
        var board = Il2CppScheduleOne.Registry.GetItem(GoldenSkateboard.Id)?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
        Check(board != null && board.Equippable != null, "golden off-road skateboard registered");

        int sellers = 0, listed = 0;
        foreach (var seller in Object.FindObjectsOfType<DialogueController_SkateboardSeller>())
        {
            sellers++;
            // The board is added to each seller, and that seller's options are then counted for
            // the board's ID.
            GoldenSkateboard.AddToSeller(seller);
            for (int i = 0; i < seller.Options.Count; i++)
                if (seller.Options[i]?.Item?.ID == GoldenSkateboard.Id) listed++;
            Mod.Log.Msg("STATIONTEST: seller options: " + string.Join(", ", Enumerable.Range(0, seller.Options.Count)
                .Select(i => $"{seller.Options[i].Name} ${seller.Options[i].Price}")));
        }
        // Passes when at least one seller exists and the number of matching options equals the
        // number of sellers.
        Check(sellers > 0 && listed == sellers, $"skateboard sellers {sellers}, listing the golden board {listed}");

        foreach (var seller in Object.FindObjectsOfType<DialogueController_SkateboardSeller>())
        {
            var choices = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>();
            // Each seller's "ENTRY" choice list must include the secret-stock question. _seller
            // ends up as the last seller in this loop.
            seller.ModifyChoiceList("ENTRY", ref choices);
            bool asked = false;
            for (int i = 0; i < choices.Count; i++)
                if (choices[i]?.ChoiceLabel == SecretStock.AskChoice) asked = true;
            Check(asked, $"secret stock question on the shop list ({choices.Count} choices)");
            _seller = seller;
        }

        // Without a board model, the screenshots, the boost board check and the material log are
        // all skipped.
        if (board?.Equippable == null) return;

        var spawn = Object.Instantiate(board.Equippable.gameObject);
        // The board clone is placed near the sky press, 2 units along world right and 1 up.
        spawn.transform.position = _skyPress.transform.position + Vector3.right * 2f + Vector3.up * 1f;
        spawn.SetActive(true);
        // The clone's Behaviour components are switched off, inactive children included, before
        // the shot.
        foreach (var component in spawn.GetComponentsInChildren<Behaviour>(true))
            if (component.TryCast<Renderer>() == null) component.enabled = false;
        var piv = spawn.transform.position;
        SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_skateboard.png"),
            piv + new Vector3(0.5f, 0.35f, 0.6f), piv);
        {
            var boost = Il2CppScheduleOne.Registry.GetItem(BoostBoard.Id)?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
            Check(boost != null && boost.Equippable != null, "boost board registered");
            if (boost?.Equippable != null)
            {
                var bSpawn = Object.Instantiate(boost.Equippable.gameObject);
                // The boost board is placed 1.2 units to the right of the golden board so the two
                // shots stay apart.
                bSpawn.transform.position = spawn.transform.position + Vector3.right * 1.2f;
                bSpawn.SetActive(true);
                foreach (var component in bSpawn.GetComponentsInChildren<Behaviour>(true))
                    if (component.TryCast<Renderer>() == null) component.enabled = false;
                var bp = bSpawn.transform.position;
                SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_boostboard.png"),
                    bp + new Vector3(0.55f, 0.35f, -0.45f), bp);
            }
        }
        // Every material the board is built from.
        Mod.Log.Msg("STATIONTEST: golden board renderers: " + string.Join(", ",
            spawn.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).Distinct()));
    }

    private static void OpenPress()
    {
        Reactivate();
        var pr = _press.GetComponent<BrickPress>();
        Singleton<Il2CppScheduleOne.UI.Stations.BrickPressCanvas>.Instance?.Open(pr);
    }

    private static void PressCheck()
    {
        // The sky press is filled with 40 per slot and advanced by OnTimeSkip(120). Its output is
        // only logged, not checked.
        var bp = _skyPress.GetComponent<BrickPress>();
        for (int i = 0; i < bp.ProductSlots.Length; i++) bp.ProductSlots[i].SetStoredItem(Product(40));
        BrickPressMk2.OnTimeSkip(120);
        Mod.Log.Msg($"STATIONTEST: sky press output {bp.OutputSlot.Quantity} bricks");
        Reactivate();
        var tr = _skyPress.transform;
        var sp = tr.position + Vector3.up * 0.35f;
        SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_press_tray.png"), sp + tr.forward * 1.1f + tr.right * 0.5f + Vector3.up * 0.25f, sp);

        var pr2 = _press.GetComponent<BrickPress>();
        Mod.Log.Msg($"STATIONTEST: press output {pr2.OutputSlot.Quantity} x {pr2.OutputSlot.ItemInstance?.Name}, input left {pr2.ProductSlots[0].Quantity}, status '{BrickPressMk2.StatusOf(pr2)}'");
        // The ground press was filled in Setup and never started from a UI, so any output here
        // counts as working unattended.
        Check(pr2.OutputSlot.Quantity >= 1, "brick press made bricks by itself");
    }

    private static void StartTrip(float now)
    {
        // With no dealer, step 7's WatchTrip returns true at once and the test ends.
        if (_dealer == null) { Mod.Log.Warning("STATIONTEST: no recruited dealer, skipping the restock trip."); return; }
        // They have to be out in the world for the real route to run.
        if (_dealer.isInBuilding) { try { _dealer.ExitBuilding(_dealer.CurrentBuilding); } catch { } }
        Mod.Log.Msg($"STATIONTEST: {_dealer.FirstName} starts {Vector3.Distance(_dealer.transform.position, _station.transform.position):0} m from the station");
        Mod.Log.Msg($"STATIONTEST: {_dealer.FirstName} had {_dealer.GetPackagedProductAmount()} units, ${_dealer.Cash:0}; contracts {_dealer.ActiveContracts.Count}, active behaviour {_dealer.Behaviour?.activeBehaviour?.Name}, in building {_dealer.isInBuilding}");
        // The dealer gets 321 extra cash. WatchTrip requires the station's cash total to be above
        // zero before it counts the trip as done.
        _dealer.SetCash(_dealer.Cash + 321f);
        // The start time for WatchTrip's 300-second limit and its 10-second progress log.
        _tripStart = now;
    }

    private static float _tripStart;

    /// <summary>
    /// Success requires three things together: the row is below the 15 stocked in Setup, the
    /// station holds cash, and the dealer is no longer on a trip. After a success shot, or after
    /// 300 s, it returns true and the test ends.
    /// </summary>
    private static bool WatchTrip(float now)
    {
        if (_dealer == null) return true;
        var onTrip = DealerRestock.IsOnTrip(_dealer);
        float rowAfter = DealerStation.ProductCount(_st.Row(_row));
        var cashAfter = DealerStation.CashTotal(_st);
        if (rowAfter < 15f && cashAfter > 0f && !onTrip)
        {
            Check(true, $"{_dealer.FirstName} restocked: row now {rowAfter}, cash deposit ${cashAfter:0}, dealer carries {_dealer.GetPackagedProductAmount()} units, ${_dealer.Cash:0}");
            // The shot after the trip, so the cash and the row are both in it.
            Reactivate();
            // The shot is taken from 3.5 units in front of the station, 1.5 to the right and 1 up.
            SelfTestBunk.ShootAt(Path.Combine(Folder, "MkIII_station_dealer.png"),
                _station.transform.position + _station.transform.forward * 3.5f + Vector3.up * 1f + _station.transform.right * 1.5f,
                _station.transform.position);
            return true;
        }
        if (now - _tripStart > 300f)
        {
            Check(false, $"dealer restock trip (on trip {onTrip}, row {rowAfter}, cash ${cashAfter:0}, dealer at {Vector3.Distance(_dealer.transform.position, _station.transform.position):0.0} m, behaviour {_dealer.Behaviour?.activeBehaviour?.Name}, moving {_dealer.Movement.IsMoving})");
            return true;
        }
        // Logs when the whole seconds elapsed are a multiple of 10, so at 20.3 s it logs. Polling
        // every second gives about one line per 10 s, though timing jitter can skip or repeat one.
        if ((int)(now - _tripStart) % 10 == 0)
            Mod.Log.Msg($"STATIONTEST: trip {onTrip}, dist {Vector3.Distance(_dealer.transform.position, _station.transform.position):0.0} m, behaviour {_dealer.Behaviour?.activeBehaviour?.Name}");
        // Polled again one second later.
        _at = now + 1f;
        return false;
    }
}
