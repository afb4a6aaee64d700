/*
 * Scripted self-tests for the Heisenberg feature: one-shot diagnostics, a camera preview of the
 * look variants and the RV, and a full meet–hire–fire–rehire walkthrough. Preview and Story are
 * each polled with the current time and return false while work remains and true when finished or
 * after an error. Each keeps its own step counter and earliest-run time in static fields, so a
 * later poll resumes where the last one stopped. Shot reactivates the preview objects and saves a
 * PNG in the user data folder through SelfTestBunk.ShootAt. Story's outcomes go to the log as PASS
 * or FAIL lines through Check.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Dialogue;

namespace MixingStationMkIII
{
    // Heisenberg self-tests, with cameras.
    internal static class SelfTestHeis
    {
        /// <summary>
        /// Current Preview stage, 0 to 2.
        /// </summary>
        private static int _step;
        /// <summary>
        /// Earliest time the next Preview stage may run; each stage pushes it forward to wait for
        /// the game to settle.
        /// </summary>
        private static float _at;
        private static GameObject _rv;
        private static Vector3 _spot;
        /// <summary>
        /// Same order and length as _npcs, since both are filled together; Preview step 2 relies on
        /// index i matching in both lists.
        /// </summary>
        private static readonly List<GameObject> _heis = new List<GameObject>();
        private static readonly List<NPC> _npcs = new List<NPC>();

        private static string Folder => MelonLoader.Utils.MelonEnvironment.UserDataDirectory;

        // Diagnostics: every avatar's full property set (to read the base model's
        // colour names) and everywhere our objects stand.
        public static void Info()
        {
            var log = Mod.Log;

            try
            {
                // Per avatar, each colour property is serialised to "id=value" pairs. The inner
                // catch only drops that avatar's property text, so one bad avatar still gets its
                // line and does not stop the listing.
                var all = AvatarObjectLibrary.GetAllAvatarObjects();
                for (var i = 0; i < all.Count; i++)
                {
                    var avatar = all[i];
                    if (avatar == null) continue;
                    var props = "";
                    try
                    {
                        var colours = avatar.PropertyCollection?._colors;
                        if (colours != null)
                            for (var j = 0; j < colours.Length; j++)
                                props += colours[j].Serialize().PropertyId + "=" +
                                         colours[j].Serialize().Value + " ";
                    }
                    catch { }
                    log.Msg($"HEIS obj '{avatar.Id}' name '{avatar.Name}' type {avatar.PrimaryType} props {props}");
                }
            }
            catch (System.Exception e) { log.Warning("HEIS objects: " + e); }

            try
            {
                var n = 0;
                foreach (var a in Object.FindObjectsOfType<AvatarAppearance>())
                {
                    // Post-increment check: n goes 0 to 6 for seven logged appearances, and the
                    // eighth breaks.
                    if (n++ > 6) break;
                    var naked = a.AppliedNakedAppearance;
                    var worn = "";
                    if (a._wornObjects != null)
                        for (var i = 0; i < a._wornObjects.Count; i++)
                            worn += a._wornObjects[i]?.Id + ",";
                    log.Msg($"HEIS npc '{a.transform.root.name}' gender {a.Gender} naked {(naked != null ? naked.ToJson() : "-")} worn {worn}");
                }
            }
            catch (System.Exception e) { log.Warning("HEIS npcs: " + e); }

            // Matches objects whose names contain either marker, plus any "rv"/"RV" object that
            // has a child named "Main", so unrelated objects named rv are skipped. This loop has
            // no try, so an exception here ends Info.
            foreach (var t in Object.FindObjectsOfType<Transform>())
            {
                var n = t.name ?? "";
                if (n.IndexOf("Ordures", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("Pollos", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    !((n == "rv" || n == "RV") && t.Find("Main") != null))
                    continue;
                log.Msg($"HEIS place '{Path(t)}' at {t.position} rot {t.eulerAngles}");
            }

            foreach (var s in Object.FindObjectsOfType<Il2CppScheduleOne.UI.Shop.ShopInterface>())
                log.Msg($"HEIS shop '{s.ShopName}' at {s.transform.position}");
        }

        /// <summary>
        /// Full hierarchy path for logging, built by walking parents to the root and reversing,
        /// e.g. a child "Main" under "RV" under "Map" gives "Map/RV/Main".
        /// </summary>
        private static string Path(Transform t)
        {
            var stack = new List<string>();
            for (; t != null; t = t.parent) stack.Add(t.name);
            stack.Reverse();
            return string.Join("/", stack);
        }

        // The chosen NPCs stand side by side at the spot, facing back, held still.
        private static void PlaceNpcs()
        {
            for (var i = 0; i < _npcs.Count; i++)
            {
                // Spreads the NPCs 1.4 units apart along x, centred on the spot for four: i = 0..3
                // gives offsets -2.1, -0.7, 0.7, 2.1. Each point is then snapped to the ground.
                var p = Ground(_spot + new Vector3((i - 1.5f) * 1.4f, 0f, 0f));
                try
                {
                    // All face negative z, towards the player, who is teleported 7 units to -z of
                    // the spot.
                    _npcs[i].Movement.Warp(p, Quaternion.LookRotation(-Vector3.forward));
                    _npcs[i].Movement.Stop();
                    if(_npcs[i].Behaviour != null)
                        _npcs[i].Behaviour.enabled = false; // stand still
                    // With behaviour and movement off, nothing moves them after the warp; the
                    // per-NPC catch lets the others still be placed if one fails.
                    _npcs[i].Movement.enabled = false;
                }
                catch (System.Exception e) { Mod.Log.Warning($"HEISPREVIEW warp {i}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Casts 60 units down from 30 above p, so ground within 30 units above or below is found;
        /// with no hit p is returned unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var hit, 60f))
                return hit.point;
            return p;
        }

        private static void Shot(string name, Vector3 from, Vector3 at)
        {
            // Every preview NPC and the RV are forced active before each capture, so the image
            // shows them.
            foreach (var h in _heis) if (h != null) h.SetActive(true);
            if (_rv != null) _rv.SetActive(true);
            SelfTestBunk.ShootAt(System.IO.Path.Combine(Folder, "Heis_" + name + ".png"),
                from, at);
        }

        public static bool Preview(float now)
        {
            // Not yet time: do nothing and report unfinished.
            if (now < _at) return false;
            try
            {
                switch (_step)
                {
                    case 0:
                        // A failure to set the time is only logged; the preview still goes on.
                        try { NetworkSingleton<TimeManager>.Instance.SetTime(1230); }
                        catch (System.Exception e) { Mod.Log.Warning("time: " + e.Message); }
                        _step = 1; _at = now + 3f;
                        return false;

                    case 1:
                        _spot = Ground(new Vector3(3.6f, 0.5f, 83f));
                        // Female NPCs already in the scene each take one of the
                        // look's variants, built by the real code, so the
                        // preview is the mod.
                        foreach (var a in Object.FindObjectsOfType<AvatarAppearance>())
                        {
                            // One NPC per look variant, so the number of variants caps the group.
                            if (_npcs.Count >= HeisenbergLook.VariantNames.Length) break;
                            var npc = a != null ? a.GetComponentInParent<NPC>() : null;
                            // Skips objects without an NPC parent, non-female avatars, and NPCs
                            // already chosen, since one NPC can carry several AvatarAppearance
                            // components.
                            if (npc == null || a.Gender != Il2CppScheduleOne.Core.Avatar.EGender.Female ||
                                _npcs.Contains(npc)) continue;
                            // The variant index is the list size before adding, so variants go 0,
                            // 1, 2… in discovery order.
                            var variant = _npcs.Count;
                            Mod.Log.Msg($"HEISPREVIEW variant {variant} on '{npc.name}'");
                            _npcs.Add(npc);
                            _heis.Add(npc.gameObject);
                            // If Apply throws, the NPC stays in the lists and is still placed and
                            // photographed.
                            try { HeisenbergLook.Apply(a, variant);
                                  Mod.Log.Msg($"HEISPREVIEW variant {variant} applied"); }
                            catch (System.Exception e) { Mod.Log.Warning($"HEISPREVIEW variant {variant}: {e}"); }
                        }
                        PlaceNpcs();
                        try
                        {
                            PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>
                                .Instance.Teleport(_spot + new Vector3(0f, 0.2f, -7f), true);
                        }
                        catch (System.Exception e) { Mod.Log.Warning("teleport: " + e.Message); }
                        // The RV is built 80 units above the camera; Camera.main must exist here.
                        var at = Camera.main.transform.position + Vector3.up * 80f;
                        Mod.Log.Msg("HEISPREVIEW building the Krystal Ship");
                        _rv = KrystalShip.Build(at, Quaternion.identity);
                        Mod.Log.Msg($"HEISPREVIEW spot {_spot}, rv " +
                                    (_rv != null ? "built" : "missing"));
                        // Six seconds for the looks and the RV to settle before the shots.
                        _step = 2; _at = now + 6f;
                        return false;

                    case 2:
                        // Placed again so the NPCs are back in position after the wait.
                        PlaceNpcs();
                        for (var i = 0; i < _npcs.Count; i++)
                        {
                            var ap = _npcs[i].GetComponentInChildren<AvatarAppearance>();
                            var worn = ""; var naked = "";
                            if (ap?._wornObjects != null)
                                for (var k = 0; k < ap._wornObjects.Count; k++)
                                    worn += ap._wornObjects[k]?.Id + ",";
                            if (ap?._nakedObjects != null)
                                for (var k = 0; k < ap._nakedObjects.Count; k++)
                                    naked += ap._nakedObjects[k]?.Id + ",";
                            Mod.Log.Msg($"HEISPREVIEW v{i} '{_npcs[i].name}' at {_npcs[i].transform.position} worn [{worn}] naked [{naked}]");
                        }
                        var map = new Vector3(-10.7f, 0.5f, 66.8f);
                        // The -0.1 z offset keeps the view direction from being exactly vertical
                        // for the top-down shots.
                        Shot("map", map + new Vector3(0, 110f, -0.1f), map);
                        Shot("spot_top", _spot + new Vector3(0, 40f, -0.1f), _spot);
                        Shot("area", _spot + new Vector3(0, 6f, -14f), _spot + Vector3.up * 1.0f);
                        Shot("group", _spot + new Vector3(0, 1.6f, -4.5f), _spot + Vector3.up * 1.1f);
                        // Each variant by itself, to tell them apart.
                        for (var i = 0; i < _heis.Count; i++)
                        {
                            // Uses the avatar's own position when there is one, else the NPC root,
                            // so the face and body framing follow the visible model.
                            var p = _npcs[i].Avatar != null
                                ? _npcs[i].Avatar.transform.position
                                : _heis[i].transform.position;
                            Shot($"v{i}_face", p + new Vector3(0.25f, 1.65f, -0.9f), p + Vector3.up * 1.62f);
                            Shot($"v{i}_body", p + new Vector3(0.6f, 1.2f, -2.4f), p + Vector3.up * 0.95f);
                        }
                        // The RV framed around the bounds of its main body.
                        if (_rv != null)
                        {
                            // The bounds start as a zero-size box at the RV origin, so that point
                            // is always included. Only renderers with a material named "rv_Main…"
                            // add to it.
                            var b = new Bounds(_rv.transform.position, Vector3.zero);
                            foreach (var mr in _rv.GetComponentsInChildren<MeshRenderer>())
                                if (System.Linq.Enumerable.Any(mr.sharedMaterials,
                                        (Material m) => m != null && m.name.StartsWith("rv_Main")))
                                    b.Encapsulate(mr.bounds);
                            var bc = b.center;
                            // Camera distance grows with the RV's size: extents (2, 1.5, 4) have
                            // magnitude about 4.72, so br is about 7.55 and rv_side sits at bc +
                            // (5.66, 1.89, 4.53).
                            var br = b.extents.magnitude * 1.6f;
                            Mod.Log.Msg($"HEISPREVIEW rv bounds {b.size}");
                            Shot("rv_side", bc + new Vector3(br * 0.75f, br * 0.25f, br * 0.6f), bc);
                            Shot("rv_side2", bc + new Vector3(-br * 0.75f, br * 0.25f, -br * 0.6f), bc);
                            Shot("rv_front", bc + new Vector3(br * 0.2f, br * 0.2f, br * 0.95f), bc);
                            Shot("rv_back", bc + new Vector3(-br * 0.2f, br * 0.2f, -br * 0.95f), bc);
                        }
                        // All shots taken; the preview is done.
                        return true;
                }
            }
            catch (System.Exception e)
            {
                // Any failure ends the preview instead of retrying the same stage on every poll.
                Mod.Log.Error($"HEISPREVIEW step {_step} failed: {e}");
                return true;
            }
            return true;
        }

        private static void Check(bool ok, string what)
        {
            Mod.Log.Msg("TEST " + (ok ? "PASS" : "FAIL") + ": " + what);
        }

        /// <summary>
        /// First employee that is not fired and has Heisenberg's NPC id, or null. A fired one is
        /// never returned, so after firing this gives null until he is back as an active employee.
        /// </summary>
        private static Employee Npc()
        {
            var all = NetworkSingleton<EmployeeManager>.Instance.AllEmployees;
            for (var i = 0; i < all.Count; i++)
                if (all[i] != null && !all[i].Fired && all[i].ID == Heisenberg.NpcId)
                    return all[i];
            return null;
        }

        private static void Talk()
        {
            // Starts a conversation as if the player interacted. It needs Npc() to find him; in
            // Story any exception is caught and ends the run.
            Npc().GetComponentInChildren<DialogueController>().Interacted();
        }

        private static string Node()
        {
            // "-" when no dialogue node is active, so Check comparisons against a label fail
            // rather than throw.
            return DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel ?? "-";
        }

        /// <summary>
        /// Dialogue choice indices waiting to be picked, one per poll.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<int> _choices =
            new System.Collections.Generic.Queue<int>();
        private static int _storyStep;
        private static float _storyAt;
        /// <summary>
        /// Cash balance just before a hiring conversation, for measuring the fee taken.
        /// </summary>
        private static float _cashBefore;

        /// <summary>
        /// Polled like Preview. _storyAt holds it back, and queued dialogue choices are used up before
        /// the step switch runs again.
        /// </summary>
        public static bool Story(float now)
        {
            if (now < _storyAt) return false;
            try
            {
                // Pending choices: the dialogue picker is open, pick the next queued one.
                if (_choices.Count > 0)
                {
                    // Each queued choice takes its own poll, 0.9 seconds apart, so step 3's three
                    // zeros pick option 0 three times before step 4 runs.
                    var c = _choices.Dequeue();
                    Mod.Log.Msg($"HEISTEST at '{Node()}' choose {c}");
                    Npc().DialogueHandler.ChoiceSelected(c);
                    _storyAt = now + 0.9f;
                    return false;
                }

                switch (_storyStep)
                {
                    case 0:
                        // Clears earlier Heisenberg state first, so the run starts from the first
                        // meeting.
                        Heisenberg.DebugReset();
                        Heisenberg.SendIntro();
                        _storyStep = 1; _storyAt = now + 4f;
                        return false;

                    case 1:
                    {
                        var emp = Npc();
                        Check(emp != null, "Heisenberg spawned as an employee");
                        // Without him nothing later can run, so the test ends here.
                        if (emp == null) return true;
                        var ap = emp.GetComponentInChildren<AvatarAppearance>();
                        var worn = "";
                        if (ap?._wornObjects != null)
                            for (var i = 0; i < ap._wornObjects.Count; i++)
                                worn += ap._wornObjects[i]?.Id + ",";
                        Mod.Log.Msg($"HEISTEST npc '{emp.FirstName} {emp.LastName}' at {emp.transform.position} wage {emp.DailyWage} worn [{worn}]");
                        // Both item ids must appear in the comma-joined worn list.
                        Check(worn.Contains("porkpiehat") && worn.Contains("collarjacket"),
                              "outfit A applied");
                        Check(emp.DailyWage == 0f, "unpaid before hiring");
                        // Walk over and talk: scripted, the way a player would.
                        PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>
                            .Instance.Teleport(emp.transform.position + emp.transform.forward * 2.2f, true);
                        // The player stands 2.2 units in front of him, so the talk in the next
                        // step starts face to face.
                        _storyStep = 2; _storyAt = now + 3f;
                        return false;
                    }

                    case 2:
                    {
                        var emp = Npc();
                        var p = emp.transform.position;
                        // A third-person shot, to see what the player will see.
                        Shot("story_waiting", p + emp.transform.forward * 2.2f +
                             Vector3.up * 1.6f + emp.transform.right * 0.4f,
                             p + Vector3.up * 1.5f);
                        Talk();
                        _storyStep = 3; _storyAt = now + 1.2f;
                        return false;
                    }

                    case 3:
                    {
                        ScreenCapture.CaptureScreenshot(
                            System.IO.Path.Combine(Folder, "Heis_story_talk1.png"));
                        Mod.Log.Msg($"HEISTEST first talk node '{Node()}'");
                        // The first meeting must open at H_HELLO; the three queued zeros then take
                        // the first option through that conversation.
                        Check(Node() == "H_HELLO", "first meeting opens with his line");
                        foreach (var c in new[] { 0, 0, 0 }) _choices.Enqueue(c);
                        _storyStep = 4; _storyAt = now + 1f;
                        return false;
                    }

                    case 4:
                    {
                        Check(!Npc().DialogueHandler.IsDialogueInProgress, "first conversation ended");
                        // Twenty Premium meth in hand, and the fee for hiring him.
                        var m = Il2CppScheduleOne.Registry.GetItem("meth")?.GetDefaultInstance(Heisenberg.MethNeeded)
                            ?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                        // If the registry has no "meth" item, m stays null through the chain.
                        m?.SetQuality(Il2CppScheduleOne.ItemFramework.EQuality.Premium);
                        PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>
                            .Instance.AddItemToInventory(m);
                        var money = NetworkSingleton<MoneyManager>.Instance;
                        // Tops up by 15000 only when below it, so the balance ends at 15000 or
                        // more (e.g. 3000 becomes 18000) and the fee can be paid.
                        if (money.cashBalance < 15000f) money.ChangeCashBalance(15000f, true, true);
                        _storyStep = 5; _storyAt = now + 1f;
                        return false;
                    }

                    case 5:
                        // Taken before the talk, so step 8 sees exactly what the hiring
                        // conversation charged.
                        _cashBefore = NetworkSingleton<MoneyManager>.Instance.cashBalance;
                        Talk();
                        _storyStep = 6; _storyAt = now + 1.2f;
                        return false;

                    case 6:
                    {
                        Mod.Log.Msg($"HEISTEST second talk node '{Node()}'");
                        // With the meth in hand, the second talk must open at H_RETURN.
                        Check(Node() == "H_RETURN", "with 20 Premium meth he opens with the return lines");
                        foreach (var c in new[] { 0, 0, 0, 0 }) _choices.Enqueue(c);
                        _storyStep = 7; _storyAt = now + 1f;
                        return false;
                    }

                    case 7:
                    {
                        ScreenCapture.CaptureScreenshot(
                            System.IO.Path.Combine(Folder, "Heis_story_where.png"));
                        // This node is only logged, not checked; six more first-option picks
                        // finish the hiring conversation.
                        Mod.Log.Msg($"HEISTEST at '{Node()}' (expect H_WHERE)");
                        foreach (var c in new[] { 0, 0, 0, 0, 0, 0 }) _choices.Enqueue(c);
                        _storyStep = 8; _storyAt = now + 1f;
                        return false;
                    }

                    case 8:
                    {
                        var emp = Npc();
                        var after = NetworkSingleton<MoneyManager>.Instance.cashBalance;
                        // The drop in cash must equal Fee within max(1, 0.0001% of the balance):
                        // at 20000 the tolerance is 1, at 5,000,000 it is 5.
                        var eq = System.Math.Abs(_cashBefore - after - Heisenberg.Fee) <
                            System.Math.Max(1f, _cashBefore * 0.000001f);
                        Check(eq, $"sign-on fee paid: {_cashBefore} -> {after}");
                        Check(!emp.DialogueHandler.IsDialogueInProgress, "hiring conversation ended");
                        // Give him time to walk off to his property.
                        _storyStep = 9; _storyAt = now + 28f;
                        return false;
                    }

                    case 9:
                    {
                        var emp = Npc();
                        Mod.Log.Msg($"HEISTEST after walking off: at {emp.transform.position}, property '{emp.AssignedProperty?.PropertyName}', wage {emp.DailyWage}, work speed {emp.CurrentWorkSpeed}");
                        Check(emp.DailyWage == Heisenberg.Wage, "paid $600/day once hired");
                        Check(emp.AssignedProperty != null && emp.AssignedProperty.EmployeeCapacity > 0,
                              "assigned to a property with employee room");
                        Check(System.Math.Abs(emp.CurrentWorkSpeed - Heisenberg.Speed) < 0.01f, "works 1.5x faster");
                        SelfTestCap.DumpPortrait(emp, "Heis_portrait.png");
                        var chem = emp.TryCast<Il2CppScheduleOne.Employees.Chemist>();
                        var stations = chem?.configuration?.Stations;
                        // -1 when he is not a Chemist or has no station configuration, which fails
                        // the check below.
                        var limit = stations?.MaxItems ?? -1;
                        Mod.Log.Msg($"HEISTEST station limit {limit}");
                        // Passes at 8 or more stations.
                        var twice = limit >= 8;
                        Check(twice, $"twice the stations of a normal chemist ({limit})");
                        // Firing should send him back to the meeting spot, which step 10 checks
                        // after 9 seconds.
                        emp.Fire();
                        _storyStep = 10; _storyAt = now + 9f;
                        return false;
                    }

                    case 10:
                    {
                        var emp = Npc();
                        Mod.Log.Msg("HEISTEST after firing: " +
                                    (emp != null ? $"at {emp.transform.position}, fired {emp.Fired}" : "none yet"));
                        // Passes only if an unfired Heisenberg employee exists again within 4
                        // units of the meeting spot.
                        Check(emp != null && !emp.Fired &&
                              Vector3.Distance(emp.transform.position, Heisenberg.SpotPosition) < 4f,
                              "fired: he's back at the meeting spot");
                        if (emp == null) return true;
                        // Cash is recorded again, so step 12 can measure the rehire fee.
                        _cashBefore = NetworkSingleton<MoneyManager>.Instance.cashBalance;
                        Talk();
                        _storyStep = 11; _storyAt = now + 1.2f;
                        return false;
                    }

                    case 11:
                        Mod.Log.Msg($"HEISTEST rehire node '{Node()}'");
                        Check(Node() == "H_BACK", "rehire conversation");
                        foreach (var c in new[] { 0, 0, 0, 0 }) _choices.Enqueue(c);
                        _storyStep = 12; _storyAt = now + 1f;
                        return false;

                    case 12:
                    {
                        var after = NetworkSingleton<MoneyManager>.Instance.cashBalance;
                        var eq = System.Math.Abs(_cashBefore - after - Heisenberg.Fee) <
                            System.Math.Max(1f, _cashBefore * 0.000001f);
                        Check(eq, $"rehire fee paid: {_cashBefore} -> {after}");
                        Check(Heisenberg.EverHired, "rehired");
                        // Clears the test's Heisenberg state once the run is over.
                        Heisenberg.DebugReset();
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                // A failed step ends the walkthrough; the exception and the step number go to the
                // error log.
                Mod.Log.Error($"HEISTEST step {_storyStep} failed: {e}");
                return true;
            }
            return true;
        }
    }
}
