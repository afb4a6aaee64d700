/*
 * A self-test that is driven by repeated calls to Tick with the current time. Each call waits
 * until _at, runs one step of a state machine keyed by _step, then schedules the next step. Step 0
 * always runs Setup, which spawns and stocks the station that every later step reads through _go
 * and _st. By default Tick checks packaging timing, the station menu and unpackaging. When
 * AnimMode is set, TickAnim instead freezes the packaging animation and photographs it. The slot
 * helpers sum quantities over the groups returned by PackagingStationMk3.SlotsOf, read as product,
 * packaging and output.
 */
using System;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// Fast smoke test: build a station 60 m above and 3 m in front of the camera, load product, jars and baggies, then
/// check the packaging station did 5 baggies before any jar, the tiles cover the whole footprint, the slot counts,
/// the station menu and unpackaging.
/// </summary>
internal static class SelfTestPack
{
    /// <summary>
    /// Current step of whichever path is running. The timing path also uses 70, between 6 and 7.
    /// Once Tick returns true the test is over.
    /// </summary>
    private static int _step;
    /// <summary>
    /// Earliest time at which the next step may run, on the same clock as the now passed to Tick.
    /// It starts at 0, so the first Tick runs Setup immediately.
    /// </summary>
    private static float _at;
    /// <summary>
    /// Time.time at the end of Setup, so Log prints seconds since the station was stocked.
    /// </summary>
    private static float _t0;
    private static GameObject? _go;
    private static PackagingStation? _st;
    /// <summary>Photographs frozen moments of the packaging animation instead of running the timing test.</summary>
    public static bool AnimMode;
    /// <summary>
    /// Number of moments frozen so far in the current animation pass. When it is above zero,
    /// Moments[_shot - 1] is the moment on display.
    /// </summary>
    private static int _shot;

    private static string Folder => MelonLoader.Utils.MelonEnvironment.UserDataDirectory;

    /// <summary>
    /// Only logs the result. A failed check never stops the test.
    /// </summary>
    private static void Check(bool ok, string what) => Mod.Log.Msg($"TEST {(ok ? "PASS" : "FAIL")}: {what}");

    /// <summary>
    /// Null when the registry has no item for id.
    /// </summary>
    private static ItemInstance? Item(string id, int qty) => Registry.GetItem(id)?.GetDefaultInstance(qty);

    /// <summary>
    /// Skips null slots and empty slots, so only slots holding id add their Quantity.
    /// </summary>
    private static int Qty(ItemSlot[] slots, string id)
        => Enumerable.Sum(Enumerable.Where(slots, s => s?.ItemInstance?.ID == id), s => s.Quantity);

    /// <summary>
    /// Non-product items cast to null and are skipped, so only product packed in the given
    /// packaging counts.
    /// </summary>
    private static int Packed(ItemSlot[] slots, string pack)
        => Enumerable.Sum(Enumerable.Where(slots, s => s?.ItemInstance?.TryCast<ProductItemInstance>()?.PackagingID == pack), s => s.Quantity);

    private static void Log(string tag)
    {
        // Group 0 holds product, group 1 holds packaging and group 2 holds output, as the labels
        // below read them.
        var groups = PackagingStationMk3.SlotsOf(_st!);
        Mod.Log.Msg($"PACKTEST {tag} t={Time.time - _t0:0.0}: product {Qty(groups[0], "ogkush")}, baggies {Qty(groups[1], "baggie")}, "
            + $"jars {Qty(groups[1], "jar")}, out bagged {Packed(groups[2], "baggie")} jarred {Packed(groups[2], "jar")}, "
            + $"status '{PackagingStationMk3.StatusOf(_st!)}'");
    }

    private static void Shot(string name, Vector3 from, Vector3 at)
    {
        // Re-activates the station so it appears in the photograph.
        _go!.SetActive(true);
        SelfTestBunk.ShootAt(System.IO.Path.Combine(Folder, $"MkIII_pack_{name}.png"), from, at);
    }

    /// <summary>Fractions of a packaging cycle at which the animation is frozen and photographed.</summary>
    private static readonly float[] Moments = { 0.10f, 0.30f, 0.45f, 0.62f, 0.70f, 0.76f, 0.90f };

    /// <summary>Runs a bag pass, a jar pass and an unpackaging pass, freezing the animation at each moment and
    /// photographing it.</summary>
    private static bool TickAnim(float now)
    {
        // Null until Setup has run in step 0. Every later step dereferences it.
        var m = _go?.transform;
        switch (_step)
        {
            case 0:
                Setup();
                _step = 1; _at = now + 1f; return false;
            case 1: // bag
            case 3: // jar
            case 5: // unpack
            {
                string name = _step == 1 ? "bag" : _step == 3 ? "jar" : "unbag";
                // A moment was frozen 0.4 s earlier, so photograph it before freezing the next
                // one. For example, _shot = 1 means Moments[0] = 0.10 is on display.
                if (_shot > 0)
                {
                    Vector3 focus = m!.position + Vector3.up * 1.12f, f = m.forward;

                    // close up: 62 cm in front and 6 cm up
                    Shot($"anim_{name}_{_shot - 1}", focus + f * 0.62f + m.right * 0.05f + Vector3.up * 0.06f, focus);
                    // bags also from just above the front edge, looking down and back
                    if (name == "bag") Shot($"anim_{name}_side{_shot - 1}", m.position + m.forward * 0.02f + Vector3.up * 1.33f, m.position - m.forward * 0.15f + Vector3.up * 1.16f);
                    // one distant view during the jar pass
                    if (_shot == 3 && name == "jar") Shot("anim_far", focus + f * 4.0f + m.right * 0.4f + Vector3.up * 0.30f, focus);
                    // The wide view is taken only at the first moment of each pass.
                    if (_shot == 1) Shot($"anim_{name}_wide", focus + f * 0.95f + m.right * 0.55f + Vector3.up * 0.25f, focus);
                }
                // With seven moments, a pass takes seven 0.4 s ticks, and photos are taken on the
                // ticks after the first.
                if (_shot < Moments.Length)
                {
                    PackagingStationMk3.DebugFreezeT = Moments[_shot];
                    _shot++; _at = now + 0.4f;
                    return false;
                }
                Log(name);
                // Unfreezes the animation so the station finishes its work before the next step
                // checks the result.
                PackagingStationMk3.DebugFreezeT = -1f;
                _shot = 0; _step++;
                // _step has already been advanced here: the bag pass is followed by a 14 s wait,
                // the jar and unpack passes by 22 s.
                _at = now + (_step == 2 ? 14f : 22f);
                return false;
            }
            case 2: // trays: in front, and to either side; then the jar pass
            {
                var groups = PackagingStationMk3.SlotsOf(_st!);
                Log("bags done");
                // By now the bag pass should have used up all five baggies.
                Check(Packed(groups[2], "baggie") == 5, "all 5 baggies packed");
                Vector3 focus = m!.position + Vector3.up * 1.0f;
                Shot("anim_trays", focus + m.forward * 1.5f + Vector3.up * 0.6f, focus);
                Shot("anim_tray_out", focus + m.forward * 0.55f + Vector3.up * 0.35f - m.right * 0.75f, focus - m.right * 0.75f);
                Shot("anim_tray_in", focus + m.forward * 0.55f + Vector3.up * 0.35f + m.right * 0.75f, focus + m.right * 0.75f);
                _step = 3; _at = now + 0.6f;
                return false;
            }
            case 4: // switch to unpackaging
                Log("jars done");
                PackagingStationMk3.SetMode(_st!, PackagingStation.EMode.Unpackage);
                _step = 5; _at = now + 0.6f;
                return false;
            case 6:
            {
                Log("unpacked");
                PackagingStationMk3.SetMode(_st!, PackagingStation.EMode.Package);
                // two stacks of one product in two slots; only one jar should come of them
                var groups = PackagingStationMk3.SlotsOf(_st!);
                // Empties every slot so that only the stacks set below are present.
                foreach (var grp in groups)
                    foreach (var s in grp) s.ClearStoredInstance(false);
                // Puts 3 and 2 of the same product in separate slots, with one jar to fill.
                groups[0][0].SetStoredItem(Item("ogkush", 3), false);
                groups[0][2].SetStoredItem(Item("ogkush", 2), false);
                groups[1][1].SetStoredItem(Item("jar", 1), false);
                _step = 7; _at = now + 7f;
                return false;
            }
            case 7:
                Log("split");
                // Exactly one jar should result, showing that product is combined across the two
                // slots.
                Check(Packed(PackagingStationMk3.SlotsOf(_st!)[2], "jar") == 1, "3 + 2 product in two slots still fills a jar");
                return true;
            default:
                return true;
        }
    }

    /// <returns>true once finished</returns>
    public static bool Tick(float now)
    {
        // Runs nothing until the scheduled time.
        if (now < _at) return false;
        if (AnimMode)
        {
            // On any error the animation is unfrozen so the station is not left stuck, and true
            // ends the test.
            try { return TickAnim(now); }
            catch (Exception ex) { Mod.Log.Error($"PACKANIM step {_step} failed: {ex}"); PackagingStationMk3.DebugFreezeT = -1f; return true; }
        }
        try
        {
            var m = _go?.transform;
            // Only step 0 runs before the station exists, and it does not use focus.
            Vector3 focus = m != null ? m.position + Vector3.up * 1.2f : Vector3.zero;
            switch (_step)
            {
                case 0:
                    Setup();
                    _step = 1; _at = now + 1.2f;
                    break;
                case 1: // running, then chamber close-up
                    Shot("front_running",
                        focus + m!.forward * 2.6f + m.right * 0.9f + Vector3.up * 0.4f,
                        focus);
                    Shot("chamber",
                        focus + m!.forward * 1.0f + Vector3.up * 0.1f,
                        focus - Vector3.up * 0.1f);
                    _step = 2; _at = now + 4f;
                    break;
                // This step runs about 1.2 + 4 = 5.2 s after Setup, plus frame delay. At 2.5 s per
                // baggie that gives 2, with 3 allowed for slack, and no jar yet.
                case 2: // ~6 s of running, so two or three baggies done, no jar yet
                {
                    Log("6s");
                    var g = PackagingStationMk3.SlotsOf(_st!);
                    int bagged = Packed(g[2], "baggie");
                    bool ok = bagged >= 2 && bagged <= 3 && Packed(g[2], "jar") == 0;
                    Check(ok, $"after ~6 s: {bagged} bagged (2.5 s each), no jars yet");
                    _step = 3; _at = now + 14f;
                    break;
                }
                // About 19.2 s after Setup the five baggies (12.5 s) are done, leaving about 6.7
                // s. At 4 s per jar that gives 1 jar, or 2 with slack.
                case 3: // the full 5 baggies (12.5 s) then jars
                {
                    Log("20s");
                    var groups = PackagingStationMk3.SlotsOf(_st!);
                    // all 5 baggies drawn and packed, before any jar
                    Check(Qty(groups[1], "baggie") == 0 && Packed(groups[2], "baggie") == 5, "all 5 baggies used before jars");
                    int jars = Packed(groups[2], "jar");
                    bool ok = jars >= 1 && jars <= 2;
                    Check(ok, $"jars: {jars} done in the ~6 s after the baggies (4 s each)");
                    // Opens the station menu so the next step can inspect the slots it offers for
                    // shift-click.
                    PackagingStationCanvas.Instance?.Open(_st!);
                    _step = 4; _at = now + 1.0f;
                    break;
                }
                case 4:
                {
                    var list = ItemUIManager.Instance?.SecondarySlots;
                    // 12 matches the station's total slot count checked in Setup.
                    bool ok = list != null && list.Count == 12;
                    Check(ok, $"shift-click targets all station slots: {list?.Count}");
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Folder, "MkIII_pack_ui.png"));
                    _step = 5; _at = now + 0.6f;
                    break;
                }
                case 5:
                    // Switches the mode through the menu, and the check confirms the station
                    // itself followed.
                    PackagingStationCanvas.Instance?.SetMode(PackagingStation.EMode.Unpackage);
                    Check(PackagingStationMk3.ModeOf(_st!) == PackagingStation.EMode.Unpackage, "mode toggle switches the station to unpackage");
                    _step = 6; _at = now + 0.8f;
                    break;
                case 6:
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Folder, "MkIII_pack_ui_unpack.png"));
                    Log("unpack start");
                    // Step 70 is an extra step that closes the menu before the unpackaging check
                    // at step 7.
                    _step = 70; _at = now + 0.5f;
                    break;
                case 70:
                    PackagingStationCanvas.Instance?.Close();
                    // 0.5 + 8.5 s makes roughly 9 s of unpackaging before the check.
                    _step = 7; _at = now + 8.5f;
                    break;
                case 7: // ~9 s of unpackaging: the packaging is back in the packaging slots, not dropped
                {
                    Log("unpack 9s");
                    var g = PackagingStationMk3.SlotsOf(_st!);
                    // At least two packaging items must have come back into the packaging slots.
                    Check(Qty(g[1], "baggie") + Qty(g[1], "jar") >= 2, "unpackaging returns packaging to the packaging slots");
                    // Restores Package mode before the final photograph.
                    PackagingStationMk3.SetMode(_st!, PackagingStation.EMode.Package);
                    Shot("front", focus + m!.forward * 2.6f - m.right * 0.9f + Vector3.up * 0.5f, focus);
                    // log the slot counts
                    Mod.Log.Msg($"PACKTEST slots: all {_st!.ItemSlots.Count}, in {_st.InputSlots.Count}, out {_st.OutputSlots.Count}");
                    return true;
                }
                default:
                    return true;
            }
        }
        catch (Exception ex) { Mod.Log.Error($"PACKTEST step {_step} failed: {ex}"); return true; }
        // Reached after a break, so the test keeps running.
        return false;
    }

    private static void Setup()
    {
        // Makes sure the station definition exists before its prefab is instantiated below.
        StationItems.EnsureRegistered();
        var cam = Camera.main!;
        // Flattening the camera's forward direction keeps the station upright even when the camera
        // looks up or down.
        Vector3 forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        Vector3 place = cam.transform.position + Vector3.up * 60f + forward * 3f;
        _go = UnityEngine.Object.Instantiate(StationItems.PackStation!.Def!.BuiltItem.gameObject);
        // LookRotation(-forward) turns the station's front back toward the camera.
        _go.transform.SetPositionAndRotation(place, Quaternion.LookRotation(-forward));
        _go.SetActive(true);
        _st = _go.GetComponent<PackagingStation>();
        PackagingStationMk3.Attach(_st!);
        Check(PackagingStationMk3.IsMk3(_st), "packaging station MkIII attached");
        int tiles = _go.GetComponentsInChildren<FootprintTile>(true).Length;
        // A 5×2 footprint needs 10 tiles, counting inactive children too.
        Check(tiles == 10, $"footprint 5x2: {tiles} tiles");
        // 8 input slots plus 4 output slots make the 12 total slots.
        Check(_st.ItemSlots.Count == 12 && _st.InputSlots.Count == 8 && _st.OutputSlots.Count == 4,
            $"slots: all {_st.ItemSlots.Count}, in {_st.InputSlots.Count}, out {_st.OutputSlots.Count}");

        // Product in two product slots, jars and baggies in two packaging slots.
        PackagingStationMk3.SetMode(_st, PackagingStation.EMode.Package);
        var g = PackagingStationMk3.SlotsOf(_st!);
        // Adds 40 product in total. Jars sit in an earlier packaging slot than baggies, so baggies
        // being used first comes from the station, not from slot order.
        g[0][0].SetStoredItem(Item("ogkush", 20), false);
        g[0][3].SetStoredItem(Item("ogkush", 20), false);
        g[1][0].SetStoredItem(Item("jar", 5), false);
        g[1][2].SetStoredItem(Item("baggie", 5), false);
        // Capacity 0 means the slot refuses that kind of item.
        Check(g[1][1].GetCapacityForItem(Item("ogkush", 1), false) == 0, "packaging slots refuse product");
        Check(g[0][1].GetCapacityForItem(Item("baggie", 1), false) == 0, "product slots refuse packaging");

        // Taken after stocking, so the timing checks count from here.
        _t0 = Time.time;
        Log("start");
    }
}
