/*
 * Runs a timed diagnostic sequence, one stage per call to Tick, and logs what it finds about the
 * dealer from CapnCookNpc, building doors and the dealer management phone app. Tick does nothing
 * until the game time passed in reaches _at, and each stage moves _at forward. In RvMode it moves
 * the clock to night at the "Krystal Ship" building, waits for that dealer to go inside, takes
 * screenshots and knocks on the door. Otherwise it tests the customer slot count and customer
 * assignment, then dumps dealers, buildings, doors and the app's row layout. Both sequences share
 * _step, so RvMode has to be set before the first Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Phone.Messages;

namespace MixingStationMkIII
{
    /// <summary>
    /// Holds its progress in static fields, so one run is shared by every caller.
    /// </summary>
    internal static class SelfTestHome
    {
        /// <summary>
        /// Current stage of whichever sequence is running; 0 means not started.
        /// </summary>
        private static int _step;
        /// <summary>
        /// Time before which Tick returns false at once.
        /// </summary>
        private static float _at;
        public static bool RvMode;
        /// <summary>
        /// Counts the night polls in the RV sequence; it is never reset, so a second RV run would
        /// start with the old count.
        /// </summary>
        private static int _polls;
        /// <summary>
        /// Comma-joined type names of the object's components; a null component adds an empty
        /// entry.
        /// </summary>
        static string Comps(GameObject go) => string.Join(",",
            go.GetComponents<Component>().Select(c => c?.GetIl2CppType().Name));

        /// <summary>
        /// Logs a transform and its children down to depth 4 (five levels), indented two spaces per
        /// level, with each position also given relative to root.
        /// </summary>
        static void Tree(Transform t, Transform root, int depth)
        {
            if (depth > 4) return;
            Mod.Log.Msg($"HOMEINFO   {new string(' ', depth * 2)}{t.name} active={t.gameObject.activeSelf} layer={t.gameObject.layer} local={t.localPosition.ToString("F2")} rel={root.InverseTransformPoint(t.position).ToString("F2")} [{Comps(t.gameObject)}]");
            for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), root, depth + 1);
        }

        static void RvState(string tag)
        {
            var capn = Capn();
            var building = UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>().FirstOrDefault(x => x != null && x.BuildingName == "Krystal Ship");
            var door = building?.Doors != null && building.Doors.Length > 0 ? building.Doors[0] : null;
            string msg = ""; bool knockable = false;
            // IsKnockValid fills msg with its reason, and a thrown exception is logged in msg
            // instead of ending the dump.
            try { knockable = door != null && door.IsKnockValid(ref msg); } catch (Exception e) { msg = "ERR " + e.Message; }
            // Hovered runs before the prompt is read, so the logged message is the one left after
            // the hover handler.
            try { door?.Hovered(); } catch (Exception e) { Mod.Log.Msg("RVHOME hover: " + e.Message); }
            Mod.Log.Msg($"RVHOME {tag} hover: '{door?.IntObj?.message}' state={door?.IntObj?.interactionState}");
            int t = TimeManager.Instance?.CurrentTime ?? -1;
            Mod.Log.Msg($"RVHOME {tag} t={t}: building={building != null} home={capn?.Home?.BuildingName} event={capn?.HomeEvent?.Building?.BuildingName} eventActive={capn?.HomeEvent?.IsActive} inBuilding={capn?.isInBuilding} current={capn?.CurrentBuilding?.BuildingName} pos={capn?.transform.position.ToString("F1")} toDoor={(door != null && capn != null ? UnityEngine.Vector3.Distance(capn.transform.position, door.AccessPoint.position) : -1).ToString("F1")} visible={capn?.isVisible} doorIntObj={door?.IntObj?.gameObject.activeInHierarchy} knockValid={knockable} msg='{msg}' prompt='{door?.IntObj?.message}' contracts={capn?.ActiveContracts?.Count}");
        }

        /// <summary>
        /// Returns true once the RV sequence has ended, otherwise false with _at set to the next
        /// wake time.
        /// </summary>
        static bool TickRv(float now)
        {
            var capn = Capn();
            var building = UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>().FirstOrDefault(x => x != null && x.BuildingName == "Krystal Ship");
            var door = building?.Doors != null && building.Doors.Length > 0 ? building.Doors[0] : null;
            switch (_step)
            {
                // The first call only schedules the real start 6 seconds later.
                case 0:
                    _step = 1;
                    _at = now + 6;
                    return false;
                case 1:
                    RvState("start");
                    if (door != null)
                    {
                        var dp = door.IntObj.transform.position;
                        var dd = door.transform.forward;
                        // Puts the camera 3 units out along the door's forward axis and 0.2 up,
                        // aimed at the interaction object.
                        SelfTestBunk.ShootAt(UserDataPath("rv_door.png"), dp + dd * 3 + UnityEngine.Vector3.up * 0.2f, dp);
                    }
                    // Moves the game clock to 2330; the log steps that follow are tagged as night.
                    TimeManager.Instance?.SetTime(2330);
                    _step = 2;
                    _at = now + 8;
                    return false;
                case 2:
                    RvState($"night {_polls * 8}s");
                    // The tag uses _polls before the increment, so the logs read "night 0s" and
                    // then "night 8s". After the second poll, ++_polls makes it 2, and the
                    // sequence goes on whether or not the dealer is inside.
                    if (++_polls < 2 && (capn == null || !capn.isInBuilding))
                    {
                        _at = now + 8;
                        return false;
                    }
                    RvState("night end");
                    // The inside shot and the knock happen only when the dealer is in the
                    // building.
                    if (door != null && capn != null && capn.isInBuilding)
                    {
                        var dp = door.IntObj.transform.position;
                        var dd = door.transform.forward;
                        SelfTestBunk.ShootAt(UserDataPath("rv_inside.png"), dp + dd * 3 + UnityEngine.Vector3.up * 0.2f, dp);
                        try { door.Knock(); Mod.Log.Msg("RVHOME knocked"); }
                        catch (Exception e) { Mod.Log.Msg("RVHOME knock: " + e.Message); }
                    }
                    _step = 3;
                    _at = now + 10;
                    return false;
                // A final state dump 10 seconds after the knock ends the sequence.
                case 3:
                    RvState("after knock");
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Full path to a file in MelonLoader's user data directory.
        /// </summary>
        static string UserDataPath(string f) => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, f);

        /// <summary>
        /// Returns false while waiting and true when finished. An exception also ends the run,
        /// because both catch paths lead to returning true.
        /// </summary>
        public static bool Tick(float now)
        {
            if (now < _at) return false;
            if (RvMode)
            {
                // An RV failure is logged and ends the test, so later ticks do not run it again.
                try { return TickRv(now); }
                catch (Exception e) { Mod.Log.Error($"RVHOME failed: {e}"); return true; }
            }
            try
            {
                // Non-RV stages are a 3 s wait, then the experiment, 2 s later the re-check, and
                // 0.5 s later the final dump.
                if (_step == 0) { _step = 1; _at = now + 3; return false; }
                if (_step == 1) { CustomerExperiment(); _step = 2; _at = now + 2; return false; }
                if (_step == 2) { AfterExperiment(); _step = 3; _at = now + 0.5f; return false; }
                foreach (var d in UnityEngine.Object.FindObjectsOfType<Dealer>())
                    if (d != null) Mod.Log.Msg($"HOMEINFO dealer {d.ID}: home={d.Home?.BuildingName ?? "null"} homeEvent={(d.HomeEvent != null ? d.HomeEvent.Building?.BuildingName ?? "no building" : "null")} recruited={d.IsRecruited} customers={d.AssignedCustomers?.Count}");
                // the slot count
                Mod.Log.Msg($"HOMEINFO MAX_CUSTOMERS={Dealer.MAX_CUSTOMERS}");
                int n = 0;
                foreach (var b in UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>())
                {
                    if (b == null) continue;
                    // The first non-null building is always logged, and after that only those
                    // whose name contains "Caravan". With buildings A, B Caravan and C, that logs
                    // A and B.
                    if (n > 0 && !(b.BuildingName ?? "").Contains("Caravan")) continue;
                    n++;
                    Mod.Log.Msg($"HOMEINFO building '{b.BuildingName}' guid={b.GUID} baked={b.BakedGUID} doors={b.Doors?.Length} at {b.transform.position.ToString("F2")} path={Path(b.transform)} [{Comps(b.gameObject)}]");
                    if (b.Doors != null) foreach (var door in b.Doors) if (door != null)
                    {
                        // The access point is given in the building's local coordinates.
                        Mod.Log.Msg($"HOMEINFO  door {door.name} usable={door.Usable} canKnock={door.CanKnock} access={(door.AccessPoint != null ? door.Building.transform.InverseTransformPoint(door.AccessPoint.position).ToString("F2") : "null")} intObj={door.IntObj?.name} msg='{door.IntObj?.message}' building={door.Building?.BuildingName}");
                        Tree(door.transform, door.transform, 0);
                    }
                }
                var app = DealerManagementApp.Instance;
                if (app != null)
                {
                    Mod.Log.Msg($"HOMEINFO app entries={app.CustomerEntries?.Length} title='{app.CustomerTitleLabel?.text}' content={app.Content?.name}");
                    if (app.CustomerEntries != null && app.CustomerEntries.Length > 0)
                    {
                        var row = app.CustomerEntries[0];
                        Mod.Log.Msg($"HOMEINFO entry parent={row.parent?.name} siblings={row.parent?.childCount} parentComps=[{Comps(row.parent.gameObject)}] button parent={app.AssignCustomerButton?.transform.parent?.name}");
                        Tree(row.parent, row.parent, 0);
                    }
                }
            }
            catch (Exception e) { Mod.Log.Error($"HOMEINFO failed: {e}"); }
            return true;
        }

        /// <summary>
        /// Returns the first dealer whose ID matches CapnCookNpc.NpcId, or null if there is none.
        /// </summary>
        static Dealer Capn() => UnityEngine.Object.FindObjectsOfType<Dealer>()
            .FirstOrDefault(d => d != null && d.ID == CapnCookNpc.NpcId);

        static void AppState(string tag)
        {
            var app = DealerManagementApp.Instance;
            var b = app?.AssignCustomerButton;
            // Counts only the customer rows whose own GameObject is active.
            Mod.Log.Msg($"HOMEINFO {tag}: MAX={Dealer.MAX_CUSTOMERS} capn customers={Capn()?.AssignedCustomers?.Count} title='{app?.CustomerTitleLabel?.text}' button active={b?.gameObject.activeSelf}/{b?.gameObject.activeInHierarchy} interactable={b?.interactable} rows active={app?.CustomerEntries?.Count(e => e.gameObject.activeSelf)}");
        }

        /// <summary>
        /// Runs once, at _step 1. It gives up and logs if either the dealer or the app instance is
        /// missing.
        /// </summary>
        static void CustomerExperiment()
        {
            var capn = Capn();
            var app = DealerManagementApp.Instance;
            if (capn == null || app == null) { Mod.Log.Msg("HOMEINFO no capn / app"); return; }

            // 1) does the slot count live-patch? write it read it, put it back
            int orig = Dealer.MAX_CUSTOMERS;
            // Writes a value, reads it back and restores the original right away, so the slot
            // count is left as it was.
            Dealer.MAX_CUSTOMERS = 20;
            Mod.Log.Msg($"HOMEINFO write test: {orig} -> set 20 -> reads {Dealer.MAX_CUSTOMERS}");
            Dealer.MAX_CUSTOMERS = orig;

            var all = UnityEngine.Object.FindObjectsOfType<Customer>();
            // Customers with no NPC or relation data count as not unlocked.
            Mod.Log.Msg($"HOMEINFO customers: {all.Length}, no dealer {all.Count(c => c.AssignedDealer == null)}, unlocked {all.Count(c => c.NPC?.RelationData?.Unlocked ?? false)}");

            // 2) open the phone app for capn
            try { app.SetOpen(true); } catch (Exception e) { Mod.Log.Msg("HOMEINFO SetOpen: " + e.Message); }
            try { app.SetDisplayedDealer(capn); } catch (Exception e) { Mod.Log.Msg("HOMEINFO SetDisplayedDealer: " + e.Message); }
            AppState("shown");

            // 3) hand free customers to the app one by one
            var free = UnityEngine.Object.FindObjectsOfType<Customer>()
                .Where(c => c != null && c.AssignedDealer == null && c.NPC != null)
                .Take(4).ToList();
            Mod.Log.Msg($"HOMEINFO free unlocked customers: {free.Count}");
            // State is logged after each addition, so the change made by each single AddCustomer
            // call can be seen.
            foreach (var c in free)
            {
                try { app.AddCustomer(c); } catch (Exception e) { Mod.Log.Msg("HOMEINFO app.AddCustomer: " + e.Message); }
                AppState("after app.AddCustomer");
            }
        }

        /// <summary>
        /// Runs 2 seconds after the experiment. It shows the dealer again and ignores any error
        /// from doing so, so the two state dumps on each side can be compared.
        /// </summary>
        static void AfterExperiment()
        {
            AppState("after AddCustomer_Server");
            try { DealerManagementApp.Instance?.SetDisplayedDealer(Capn()); } catch { }
            AppState("reshown");
        }

        /// <summary>
        /// Walks parent links up to the scene root and reverses them, so a door under Map/Building
        /// gives "Map/Building/Door".
        /// </summary>
        static string Path(Transform t)
        {
            var parts = new List<string>();
            for (var p = t; p != null; p = p.parent) parts.Add(p.name);
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
