/*
 * Runs two self-tests inside the game, driven by repeated calls to Tick with the current time. One
 * checks the ship's placement in the woods and photographs it, placing it first if the story
 * hasn't yet. The other searches the ground round the park for spots where the ship could stand
 * and photographs the best four. Tick waits until the time in _at, then runs the step chosen by
 * _step and sets the next wait, so every step gets some seconds of game frames before the next
 * one. PlaceMode picks the test and is read on every call, and Check tallies the results that the
 * placement test prints at its end.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.AI;

namespace MixingStationMkIII
{
    /// <summary>
    /// RVPLACE — check the ship as it stands in the woods, then photograph it from the
    /// places someone arriving would see it from.
    /// RVFOREST — look round the park for where the ship could go.
    /// </summary>
    internal static class SelfTestRvForest
    {
        /// <summary>
        /// Index of the next step of whichever test runs. Tick and Place both read and advance it,
        /// and nothing shown resets it, so each test runs its steps once.
        /// </summary>
        private static int _step;

        public static string Mode = "";
        /// <summary>
        /// True sends every step through Place, and false runs the candidate search in Tick.
        /// Because it is read on every call, changing it midway would hand the current step number
        /// to the other test.
        /// </summary>
        public static bool PlaceMode;
        /// <summary>
        /// Counts of Check results, printed by the last step of the placement test.
        /// </summary>
        private static int _pass, _fail;
        /// <summary>
        /// Time at which the next step may run. The negative start value marks that Tick hasn't
        /// been called yet, and the first call only sets it two seconds ahead.
        /// </summary>
        private static float _at = -1f;

        /// <summary>
        /// World point the search rings are drawn around, the player is teleported near, and
        /// several photos aim at.
        /// </summary>
        public static readonly Vector3 Park = new Vector3(91.5f, 4.0f, -122f);

        /// <summary>
        /// Records one result in the tallies and logs it with a PASS or FAIL tag, so results can be
        /// picked out of the log line by line.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (ok) _pass++; else _fail++;
            Mod.Log.Msg($"RVPLACE {(ok ? "PASS" : "FAIL")}: {what}");
        }

        /// <summary>
        /// Photos are saved into MelonLoader's user data folder.
        /// </summary>
        private static string Folder => MelonEnvironment.UserDataDirectory;

        /// <summary>
        /// Starts the photo as a coroutine and returns at once. The steps that call it are spaced
        /// 1.5 s apart, so one photo finishes before the next one moves the camera.
        /// </summary>
        private static void Shoot(string name, Vector3 from, Vector3 to)
        {
            MelonCoroutines.Start(ShotRoutine(System.IO.Path.Combine(Folder, $"Rv_{name}.png"), from, to));
        }

        private static System.Collections.IEnumerator ShotRoutine(string file, Vector3 from, Vector3 to)
        {
            // Without a main camera the photo is skipped without a message.
            var cam = Camera.main;
            if (cam == null) yield break;
            var ctl = PlayerSingleton<PlayerCamera>.Instance;
            var t = cam.transform;
            // The camera's parent is moved rather than the camera, and the camera's local pose is
            // zeroed, so the shot is taken exactly at the requested point. Both poses and the
            // field of view are saved here to be put back afterwards.
            var box = t.parent;
            var oldPos = box.position; var oldRot = box.rotation;
            var lp = t.localPosition; var lr = t.localRotation;
            float fov = cam.fieldOfView;
            var wasOn = ctl != null && ctl.enabled;
            // The player camera controller is switched off while the pose is held so it can't move
            // the camera. Its earlier enabled state is restored at the end.
            if (ctl != null) ctl.enabled = false;

            var look = Quaternion.LookRotation(to - from);
            // The pose and a 65 degree field of view are set again on each of four frames,
            // overriding anything else that moves the camera during them.
            for (int i = 0; i < 4; i++)
            {
                box.SetPositionAndRotation(from, look);
                t.localPosition = Vector3.zero; t.localRotation = Quaternion.identity;
                cam.fieldOfView = 65f;
                yield return null;
            }
            box.SetPositionAndRotation(from, look);
            t.localPosition = Vector3.zero; t.localRotation = Quaternion.identity;
            // ScreenCapture.CaptureScreenshot takes the image at the end of the current frame, so
            // the pose is held for two more frames before everything is restored.
            ScreenCapture.CaptureScreenshot(file);
            yield return null;
            yield return null;

            box.SetPositionAndRotation(oldPos, oldRot);
            t.localPosition = lp; t.localRotation = lr;
            cam.fieldOfView = fov;
            if (ctl != null) ctl.enabled = wasOn;
        }

        /// <summary>One step of the test; true once it is done.</summary>
        public static bool Tick(float now)
        {
            // The first call only arms a two-second delay.
            if (_at < 0) { _at = now + 2f; return false; }
            if (now < _at) return false;
            // The placement test takes over from here, still gated by the timer above.
            if (PlaceMode) return Place(now);
            // Any exception in a step is logged and ends the test by returning true, so a failing
            // step isn't retried on every call.
            try
            {
                switch (_step)
                {
                    case 0:
                        // Sets the in-game clock to 1230, so every run photographs at the same
                        // game time. A failure to set it is only a warning.
                        try { NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.SetTime(1230); }
                        catch (System.Exception e) { Mod.Log.Warning("time: " + e.Message); }
                        Instanced();
                        // Candidates fills _best, which steps 1 to 8 photograph.
                        Candidates();
                        // The player is put on the navmesh within 8 m of Park, 0.2 m up, if such a
                        // point exists. The first photo then follows six seconds later.
                        if (NavMesh.SamplePosition(Park, out var hp, 8f, -1))
                            PlayerSingleton<PlayerMovement>.Instance.Teleport(hp.position + Vector3.up * 0.2f, true);
                        _step = 1; _at = now + 6f;
                        return false;
                    case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 8:
                    {
                        // Steps 1 to 8 are four pairs. Odd steps take the top view and even steps
                        // the side view of candidate (_step-1)/2, so step 5 gives index 2 and a
                        // top shot named cand3_top. If fewer candidates were found, the step
                        // passes without a photo.
                        int idx = (_step - 1) / 2;
                        if (idx < _best.Count)
                        {
                            var c = _best[idx].Pos;
                            var yaw = Quaternion.Euler(0f, _best[idx].Yaw, 0f);
                            // The top view stands 28 m up and 6 m behind along the candidate's
                            // heading, looking at its ground point. The side view stands at (14,
                            // 6, -6) in the heading's frame and aims 1.5 m above that point.
                            if ((_step - 1) % 2 == 0)
                                Shoot($"cand{idx + 1}_top", c + Vector3.up * 28f + yaw * Vector3.back * 6f, c);
                            else
                                Shoot($"cand{idx + 1}_side", c + yaw * new Vector3(14f, 6f, -6f), c + Vector3.up * 1.5f);
                        }
                        _step++; _at = now + 1.5f;
                        return false;
                    }
                    case 9:
                        // Two views of the park follow. The first is from 60 m up and 20 m towards
                        // -z. The second is at 1.7 m height, 25 m towards +z.
                        Shoot("park_top", Park + Vector3.up * 60f + Vector3.back * 20f, Park);
                        _step = 10; _at = now + 1.5f;
                        return false;
                    case 10:
                        Shoot("park_low", Park + new Vector3(0f, 1.7f, 25f), Park);
                        _step = 11; _at = now + 1.5f;
                        return false;
                    // From step 11 on, every call reports completion.
                    default: return true;
                }
            }
            catch (System.Exception e) { Mod.Log.Error($"RVFOREST: {e}"); return true; }
        }

        private static bool Place(float now)
        {
            try
            {
                // rv, pos and rot are read again on every call, so step 1 sees the ship that
                // TestPlace put down in step 0.
                var rv = CapnCook.Rv;
                var pos = RvSpot.WoodsPosition;
                var rot = Quaternion.Euler(0f, RvSpot.WoodsYaw, 0f);
                switch (_step)
                {
                    case 0:
                        try { NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.SetTime(1230); }
                        catch (System.Exception e) { Mod.Log.Warning("time: " + e.Message); }
                        // look: what's around, now that it's really placed by the map
                        if (NavMesh.SamplePosition(Park, out var wp, 8f, -1))
                            PlayerSingleton<PlayerMovement>.Instance.Teleport(wp.position + Vector3.up * 0.2f, true);
                        var found = new Dictionary<string, int>();
                        // Keeps every MonoBehaviour whose Il2Cpp type name mentions a vegetation
                        // or terrain word. Keys combine the type with the object's path, so
                        // repeats collapse into one entry, and at most 40 are logged.
                        foreach (var m in Object.FindObjectsOfType<MonoBehaviour>())
                        {
                            if (m == null) continue;
                            var tn = m.GetIl2CppType().FullName;
                            var low = tn.ToLowerInvariant();
                            if (!(low.Contains("tree") || low.Contains("instanc") || low.Contains("foliage")
                                || low.Contains("nature") || low.Contains("vegetation") || low.Contains("grass")
                                || low.Contains("terrain")))
                                continue;
                            var key = tn + " on " + PathOf(m.transform);
                            found[key] = 1;
                        }
                        foreach (var k in found.Keys.Take(40))
                            Mod.Log.Msg($"RVPLACE renderer system: {k}");
                        // Logs the tree drawing settings of the terrain named Main Terrain, with
                        // each tree prototype's prefab name, or "-" where there is none.
                        var tr = Terrain.activeTerrains.FirstOrDefault(t => t.name == "Main Terrain");
                        if (tr != null)
                            Mod.Log.Msg($"RVPLACE terrain draws trees {tr.drawTreesAndFoliage}, tree distance {tr.treeDistance}, billboard {tr.treeBillboardDistance}, prototypes [{string.Join(", ", tr.terrainData.treePrototypes.Select(p => p.prefab != null ? p.prefab.name : "-"))}]");
                        Mod.Log.Msg("RVPLACE on load: ship " + (CapnCook.Rv != null
                            ? $"{CapnCook.Rv.name} at {CapnCook.Rv.transform.position:F1}"
                            : "not placed (the story isn't there yet)"));
                        // If the story hasn't placed the ship, TestPlace does, so the checks in
                        // step 1 have something to look at.
                        if (CapnCook.Rv == null)
                            CapnCook.TestPlace();
                        _step = 1; _at = now + 6f;
                        return false;
                    // this asks: did the ship get placed at all, and not overlapped with the
                    // RV's wreck
                    case 1:
                    {
                        // Placed means a ship exists, carries RvSpot.WoodsShipName, and has its
                        // origin within 0.1 m of RvSpot.WoodsPosition.
                        bool placed = rv != null && rv.name == RvSpot.WoodsShipName
                            && Vector3.Distance(rv.transform.position, pos) < 0.1f;
                        Check(placed, $"the Krystal Ship stands in the woods ({rv?.name} at {rv?.transform.position:F1})");
                        // Neither of the two named objects may exist in the scene. The wreck at
                        // its scene path must exist and be active.
                        Check(GameObject.Find("SM Krystal Ship (Cap'n Cook)") == null && GameObject.Find("SM RV Door") == null,
                              "RVRepairVan's switch-off (which looks for the old names) doesn't find it");
                        var wreck = GameObject.Find("@Properties/RV/Destroyed RV");
                        Check(wreck != null && wreck.activeInHierarchy,
                              "the old RV's wreck is left alone (for RVRepairVan)");

                        // the ground and the trees
                        var terrain = Terrain.activeTerrains.FirstOrDefault(t => t.name == "Main Terrain");
                        int onIt = 0;
                        if (terrain != null)
                        {
                            var td = terrain.terrainData;
                            Vector3 tp = terrain.transform.position;
                            // Tree instance positions are normalised to the terrain, so scaling by
                            // its size and adding its position gives world points, which are then
                            // turned into the ship's frame. A tree counts when it is within 6.2 m
                            // along x of 0.21 and within 2.5 m along z of -0.12. For example, a
                            // tree at local (3, 1) counts, since 2.79 and 1.12 are both inside
                            // those limits.
                            foreach (var ti in td.treeInstances)
                            {
                                var w = tp + Vector3.Scale(ti.position, td.size);
                                Vector3 l = Quaternion.Inverse(rot) * (w - pos);
                                if (Mathf.Abs(l.x - 0.21f) < 6.2f && Mathf.Abs(l.z + 0.12f) < 2.5f)
                                    onIt++;
                            }
                        }
                        Check(onIt == 0, $"no trees stand on the ship ({onIt})");

                        // the ground under it, at the corners of the body
                        if (terrain != null && rv != null)
                        {
                            // The body box starts as a point at the ship's origin and grows over
                            // each mesh renderer with a material named rv_Main-something. Because
                            // it starts at the origin, its bottom is never above the origin.
                            var body = new Bounds(rv.transform.position, Vector3.zero);
                            foreach (var r in rv.GetComponentsInChildren<MeshRenderer>())
                                if (r.sharedMaterials.Any(m => m != null && m.name.StartsWith("rv_Main")))
                                    body.Encapsulate(r.bounds);
                            float lo = 99f, hi = -99f;
                            // Ground heights are sampled at four corners, 5.5 m and 2.2 m either
                            // side of the same offset centre, giving the range lo..hi.
                            foreach (var sx in new float[] { -1, 1 })
                            foreach (var sz in new float[] { -1, 1 })
                            {
                                var corner = pos + rot * new Vector3(0.21f + sx * 5.5f, 0f, -0.12f + sz * 2.2f);
                                float h = terrain.SampleHeight(corner) + terrain.transform.position.y;
                                lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                            }
                            Mod.Log.Msg($"RVPLACE body bottom {body.min.y:F2}, ground under the corners {lo:F2}..{hi:F2}, ship origin {pos.y:F2}");
                            // Passes when the body bottom is less than 0.5 m above the highest
                            // ground and less than 0.6 m below the lowest. Ground 4.0..4.3 with
                            // bottom 4.5 passes, since 0.2 < 0.5 and 4.5 > 3.4.
                            Check(body.min.y - hi < 0.5f && body.min.y > lo - 0.6f, $"it stands on the ground (body bottom {body.min.y:F2}, ground {lo:F2}..{hi:F2})");
                        }

                        // its door: on walkable ground
                        var door = CapnCook.Door;
                        // The door counts as on walkable ground when a navmesh point lies within 1
                        // m of it, and the distance to that point is logged.
                        bool onFloor = NavMesh.SamplePosition(door, out var dhp, 1.0f, -1);
                        Check(onFloor, $"its door ({door:F1}) is on walkable ground ({(onFloor ? Vector3.Distance(dhp.position, door).ToString("F2") : "-")} m off)");
                        // and how far round it (gazebo, road, bus stop)
                        foreach (var (what, at) in new[] { ("the gazebo", new Vector3(92, 4, -129f)),
                                                           ("the road", new Vector3(90, 4, -100.5f)),
                                                           ("the bus stop", new Vector3(111.1f, 4, -112.5f)) })
                        {
                            // Each landmark is snapped to the navmesh within 4 m and must be
                            // reached by a complete path from the door's navmesh point. Its length
                            // is the sum of the corner-to-corner segments. If the door isn't on
                            // the navmesh, all three checks fail with 0 m.
                            var path = new NavMeshPath();
                            bool reaches = onFloor && NavMesh.SamplePosition(at, out var ahp, 4f, -1)
                                && NavMesh.CalculatePath(dhp.position, ahp.position, -1, path) && path.status == NavMeshPathStatus.PathComplete;
                            float len = 0;
                            if (reaches)
                            {
                                var c = path.corners;
                                for (int i = 1; i < c.Length; i++) len += Vector3.Distance(c[i - 1], c[i]);
                            }
                            Check(reaches, $"a walk from its door to {what} ({len:0} m)");
                        }
                        var capn = CapnCookNpc.Instance;
                        Mod.Log.Msg($"RVPLACE Cap'n Cook at {capn?.gameObject.transform.position.ToString("F1") ?? "-"}, inside {CapnCook.Inside:F1}");
                        _step = 2; _at = now + 0.5f;
                        return false;
                    }
                    case 2:
                        // Six photos follow, 1.5 s apart. Offsets multiplied by rot are in the
                        // ship's frame, so place_high stands 16 m along its -x and 16 m along its
                        // -z, 14 m up.
                        Shoot("place_high", pos + rot * new Vector3(-16f, 14f, -16f), pos);
                        _step++; _at = now + 1.5f; return false;
                    case 3:
                        Shoot("place_top", pos + Vector3.up * 24f + Vector3.forward * 4f, pos);
                        _step++; _at = now + 1.5f; return false;
                    case 4:
                        Shoot("place_gazebo", Park + new Vector3(0f, 1.7f, -4f), pos + Vector3.up * 1.2f);
                        _step++; _at = now + 1.5f; return false;
                    case 5:
                        Shoot("place_door", CapnCook.Door + rot * new Vector3(1f, 1.6f, -5f), CapnCook.Door + Vector3.up * 1.2f);
                        _step++; _at = now + 1.5f; return false;
                    case 6:
                        Shoot("place_far", pos + rot * new Vector3(10f, 2f, 14f), pos + Vector3.up * 1.5f);
                        _step++; _at = now + 1.5f; return false;
                    case 7:
                        // place_road is taken from a fixed world point rather than one relative to
                        // the ship.
                        Shoot("place_road", new Vector3(90f, 5.7f, -100f), pos + Vector3.up * 1.5f);
                        _step++; _at = now + 1.5f; return false;
                    default:
                        // After the last photo, every call prints the totals and reports
                        // completion.
                        Mod.Log.Msg($"RVPLACE: {_pass} passed, {_fail} failed");
                        return true;
                }
            }
            catch (System.Exception e) { Mod.Log.Error($"RVPLACE: {e}"); return true; }
        }

        // the best spots found for the ship, and its heading there
        private static readonly List<(Vector3 Pos, float Yaw)> _best = new List<(Vector3, float)>();

        /// <summary>
        /// RVFOREST — where can the ship go? Samples the trees and the ground, and keeps
        /// the places where it could actually be put: flat enough, nothing underneath it,
        /// and somewhere you can walk to from the gazebo.
        /// </summary>
        private static void Candidates()
        {
            // The ship model at this scene path supplies the footprint. Without it or the main
            // terrain, the search stops here and _best stays empty, so steps 1 to 8 take no
            // photos.
            var rv = GameObject.Find("@Properties/RV/RV/rv")?.transform;
            var terrain = Terrain.activeTerrains.FirstOrDefault(t => t.name == "Main Terrain");
            if (rv == null || terrain == null) { Mod.Log.Msg("RVFOREST: no rv / terrain"); return; }

            // the ship's footprint, in its own coordinates
            var lb = new Bounds();
            bool first = false;
            foreach (var r in rv.GetComponentsInChildren<MeshRenderer>())
            {
                var b = r.bounds;
                // The eight corners of each renderer's world bounds are picked by bits 0, 1 and 2
                // of i for x, y and z, then moved into the model's frame. lb grows to contain them
                // all, so it covers the world-aligned boxes and can be larger than the mesh when
                // the model is turned.
                for (int i = 0; i < 8; i++)
                {
                    var p = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    var l = rv.InverseTransformPoint(p);
                    if (!first) { lb = new Bounds(l, Vector3.zero); first = true; }
                    else lb.Encapsulate(l);
                }
            }
            Mod.Log.Msg($"RVFOREST ship footprint (local) centre {lb.center:F2} size {lb.size:F2}");
            // A fixed world point is taken into the model's frame to serve as the door, so it can
            // be turned with each trial heading.
            var door = rv.InverseTransformPoint(new Vector3(10.6f, 0.1f, -81.2f));
            Mod.Log.Msg($"RVFOREST door (local) {door:F2}");

            var d = terrain.terrainData;
            var tp = terrain.transform.position;
            // World positions of every terrain tree, computed once for all trials.
            var trees = d.treeInstances.Select(t => tp + Vector3.Scale(t.position, d.size)).ToList();
            // The gazebo end of every path is the navmesh point within 6 m of Park.
            NavMesh.SamplePosition(Park, out var gazebo, 6f, -1);

            var rej = new Dictionary<string, int>();
            void Rej(Vector3 at, string why)
            {
                // Rejection reasons are tallied only for trial points with z below -112, the side
                // the log calls south of the road.
                if (at.z < -112f) rej[why] = (rej.TryGetValue(why, out var n) ? n : 0) + 1;
            }

            // Each entry holds score, position, heading and a description of the passing spot.
            var best = new List<(float, Vector3, float, string)>();

            // round the park: every distance, direction and heading
            for (float r = 8f; r <= 90f; r += 2f)
            for (float a = 0; a < 360f; a += 6f)
            for (float yaw = 0; yaw < 180f; yaw += 15f)
            {
                // The search tries 42 distances (8 to 90 m in 2 m steps), 60 directions and 12
                // headings from 0 to 165 degrees, 30240 trials in all. Each trial is dropped at
                // the first test it fails.
                var p = Park + new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0f, Mathf.Sin(a * Mathf.Deg2Rad)) * r;
                p.y = terrain.SampleHeight(p) + tp.y;
                var rot = Quaternion.Euler(0f, yaw, 0f);

                // how level the ground is under it, at corners of its real footprint
                float lo = 999, hi = -999;
                // Nine ground samples are taken on a 3 by 3 grid over the footprint's corners,
                // edge midpoints and centre. A spread of more than 0.7 m between them rejects the
                // spot.
                foreach (var sx in new float[] { -1, 0, 1 })
                foreach (var sz in new float[] { -1, 0, 1 })
                {
                    var corner = p + rot * new Vector3(lb.center.x + sx * lb.extents.x, 0f, lb.center.z + sz * lb.extents.z);
                    float h = terrain.SampleHeight(corner) + tp.y;
                    lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                }
                if (hi - lo > 0.7f) { Rej(p, "slope"); continue; }

                // nothing built under it, in the spot it's going
                var hits = Physics.OverlapBox(p + rot * new Vector3(lb.center.x, lb.size.y * 0.5f + 0.4f, lb.center.z),
                    new Vector3(lb.extents.x + 0.6f, lb.extents.y, lb.extents.z + 0.6f), rot)
                    .Where(h => h != null && !h.isTrigger && h.GetComponent<TerrainCollider>() == null
                        && !PathOf(h.transform).StartsWith("Map/Map Sounds")).ToList();
                // The overlap box is raised by half the footprint height plus 0.4 m so it starts
                // above the ground, and is widened 0.6 m on each side. Triggers, the terrain
                // collider and anything under Map/Map Sounds don't count, and up to three hit
                // paths are tallied per rejection.
                if (hits.Count > 0) { foreach (var h in hits.Take(3)) Rej(p, "hit " + PathOf(h.transform).Replace("Map/Hyland Point/", "")); continue; }

                // walk in through its own door from the gazebo
                if (!NavMesh.SamplePosition(p + rot * door, out var dhp, 1.2f, -1)) { Rej(p, "door off navmesh"); continue; }
                // The door, turned with the heading, must have navmesh within 1.2 m, and a
                // complete path must lead from there to the gazebo. The path's length feeds the
                // score.
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(dhp.position, gazebo.position, -1, path) || path.status != NavMeshPathStatus.PathComplete) { Rej(p, "no path"); continue; }
                float len = 0;
                var c = path.corners;
                for (int i = 1; i < c.Length; i++) len += Vector3.Distance(c[i - 1], c[i]);

                // trees: none in the footprint (with a margin), and enough round it
                int blocked = 0, around = 0;
                // Each tree is taken into the footprint's frame around its centre. It blocks when
                // it lies inside the half sizes plus 2.6 m on both axes. Otherwise it counts as
                // around when within 16 m horizontally of the trial point. A spot needs no
                // blockers and at least 8 trees around.
                foreach (var tpos in trees)
                {
                    var l = Quaternion.Inverse(rot) * (tpos - p) - lb.center;
                    l.y = 0f;
                    if (Mathf.Abs(l.x) < lb.extents.x + 2.6f && Mathf.Abs(l.z) < lb.extents.z + 2.6f) blocked++;
                    else { var hd = new Vector2(tpos.x - p.x, tpos.z - p.z); if (hd.magnitude < 16f) around++; }
                }
                if (around < 8 || blocked > 0) { Rej(p, blocked > 0 ? "trees in the way" : "too few trees"); continue; }

                // north of the road counts against it
                float roadBonus = p.z > -112f ? 25f : 0f;
                // Lower scores are better. A 40 m path, a 0.3 m rise and 20 trees round, south of
                // the road, scores 12 + 3.6 - 10 = 5.6; the same spot with z above -112 scores
                // 30.6. Trees round stop helping at 40.
                float score = len * 0.3f + (hi - lo) * 12f + blocked * 0.8f - Mathf.Min(around, 40) * 0.5f + roadBonus;
                best.Add((score, p, yaw, $"path {len:0}m, slope {hi-lo:0.00}, trees to clear {blocked}, trees round {around}"));
            }

            Mod.Log.Msg($"RVFOREST {best.Count} spots pass");
            // The 25 most frequent rejection reasons are logged.
            foreach (var k in rej.OrderByDescending(k => k.Value).Take(25))
                Mod.Log.Msg($"RVFOREST rejected (south of the road) {k.Value}x: {k.Key}");

            // the best of them, but spread: not two in the same bit of wood
            foreach (var x in best.OrderBy(x => x.Item1))
            {
                // Spots are taken best first, skipping any within 15 m of one already kept, until
                // four are chosen. _best gains entries only here.
                if (_best.Any(b => Vector3.Distance(b.Pos, x.Item2) < 15f)) continue;
                _best.Add((x.Item2, x.Item3));
                Mod.Log.Msg($"RVFOREST candidate {_best.Count}: {x.Item2:F1} yaw {x.Item3:0} score {x.Item1:0.0}: {x.Item4}");
                if (_best.Count >= 4) break;
            }
        }

        /// <summary>What grows and lies round the park, by name, and the shape of the ground there.</summary>
        private static void Woods()
        {
            // pile together the trees, bushes and rocks round the park, by name
            var pile = new Dictionary<string, (int Count, Vector3 Lo, Vector3 Hi)>();
            // Takes each mesh renderer within 90 m of Park horizontally whose name mentions a
            // tree, bush or rock word. It is grouped by parent path plus its name without a
            // trailing copy number like " (3)". Each group keeps a count and its min and max
            // positions.
            foreach (var r in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (r == null) continue;
                var p = r.transform.position;
                if (new Vector2(p.x - Park.x, p.z - Park.z).magnitude > 90f) continue;
                var n = r.name.ToLowerInvariant();
                if (!(n.Contains("tree") || n.Contains("pine") || n.Contains("fir") || n.Contains("bush")
                    || n.Contains("rock") || n.Contains("cliff") || n.Contains("forest") || n.Contains("birch")
                    || n.Contains("oak") || n.Contains("spruce"))) continue;
                var key = (r.transform.parent != null ? PathOf(r.transform.parent) : "") + " :: " + System.Text.RegularExpressions.Regex.Replace(r.name, @"\s*\(\d+\)$", "");
                if (!pile.TryGetValue(key, out var cur)) cur = (0, p, p);
                pile[key] = (cur.Count + 1, Vector3.Min(cur.Lo, p), Vector3.Max(cur.Hi, p));
            }
            foreach (var kv in pile.OrderByDescending(k => k.Value.Count).Take(25))
            {
                // For each of the 25 largest groups, a renderer is found again by name so the log
                // can say whether it or a parent has a collider and whether it is static.
                var r = Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(r => r != null && kv.Key.EndsWith(" :: " + System.Text.RegularExpressions.Regex.Replace(r.name, @"\s*\(\d+\)$", "")));
                Mod.Log.Msg($"RVFOREST woods {kv.Value.Count}x '{kv.Key}' x {kv.Value.Lo.x:0}..{kv.Value.Hi.x:0} y {kv.Value.Lo.y:0}..{kv.Value.Hi.y:0} z {kv.Value.Lo.z:0}..{kv.Value.Hi.z:0}, collider {r != null && r.GetComponentInParent<Collider>() != null}, static {r?.gameObject.isStatic}");
            }
            // the shape of the ground round the park
            var tr = Terrain.activeTerrains.FirstOrDefault(t => t.name == "Main Terrain");
            if (tr == null) return;
            // Logs a height grid in 10 m steps around Park: 13 rows from +40 to -80 in z, and 17
            // columns from -80 to +80 in x. Each value is five characters wide.
            for (float dz = 40; dz >= -80; dz -= 10)
            {
                string row = "";
                for (float dx = -80; dx <= 80; dx += 10)
                    row += $"{tr.SampleHeight(Park + new Vector3(dx, 0f, dz)) + tr.transform.position.y,5:0.0}";
                Mod.Log.Msg($"RVFOREST height z{Park.z + dz,6:0}: {row}");
            }
        }

        private static void ParkProps()
        {
            var park = GameObject.Find("Map/Hyland Point/Region_Suburbia/Residential park");
            if (park == null) { Mod.Log.Msg("RVFOREST: no park object"); return; }
            // Logs the park object's children and grandchildren, inactive ones included, with the
            // region prefix cut from their paths.
            foreach (var c in park.GetComponentsInChildren<Transform>(true))
            {
                if (c.parent != park.transform && c.parent?.parent != park.transform) continue;
                Mod.Log.Msg($"RVFOREST park prop '{PathOf(c).Replace("Map/Hyland Point/Region_Suburbia/", "")}' at {c.position.ToString("F1")} active {c.gameObject.activeInHierarchy}");
            }
        }

        // instancing: what the game draws instanced, and where
        internal static void Instanced()
        {
            var mgr = Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
            var objs = mgr?.BackedInstanceObjects;
            // Logs each instanced object's settings and, where it has a position texture, its
            // first four texels.
            Mod.Log.Msg($"RVFOREST instancing: manager {mgr != null}, {objs?.Count} objects, drawing {mgr?._drawInstancedObjects}");
            for (int i = 0; objs != null && i < objs.Count; i++)
            {
                var o = objs[i];
                var tx = o.PositionData;
                Mod.Log.Msg($"RVFOREST inst '{o.Id}' mesh {o.Mesh?.name} mat {o.Material?.name}: {o.InstanceCount} instances, res {o.TextureResolution}, offset {o.PositionOffset:F1}, lod {o.MinMaxLodDistance}, pos tex {tx?.width}x{tx?.height} {tx?.format} readable {tx?.isReadable}, rot tex {o.RotationData?.format}");
                if (tx == null) continue;
                // The position texture is blitted into a temporary linear float render texture and
                // read back into a float Texture2D. Then the earlier active render texture is
                // restored, the temporary one released and the Texture2D destroyed.
                var rt = UnityEngine.RenderTexture.GetTemporary(tx.width, tx.height, 0, UnityEngine.RenderTextureFormat.ARGBFloat, UnityEngine.RenderTextureReadWrite.Linear);
                UnityEngine.Graphics.Blit(tx, rt);
                var prev = UnityEngine.RenderTexture.active;
                UnityEngine.RenderTexture.active = rt;
                var t2 = new UnityEngine.Texture2D(tx.width, tx.height, UnityEngine.TextureFormat.RGBAFloat, false, true);
                t2.ReadPixels(new UnityEngine.Rect(0, 0, tx.width, tx.height), 0, 0);
                t2.Apply();
                UnityEngine.RenderTexture.active = prev;
                UnityEngine.RenderTexture.ReleaseTemporary(rt);
                var px = t2.GetPixels();
                var s = string.Join(" ", Enumerable.Range(0, System.Math.Min(4, px.Length)).Select(k => $"({px[k].r:F2},{px[k].g:F2},{px[k].b:F2},{px[k].a:F2})"));
                Mod.Log.Msg($"RVFOREST inst '{o.Id}' first pixels {s}");
                UnityEngine.Object.Destroy(t2);
            }
        }

        private static void Scout()
        {
            // the ship: is the model there now?
            var rv = GameObject.Find("@Properties/RV/RV/rv");
            var wreck = GameObject.Find("@Properties/RV/Destroyed RV");
            Mod.Log.Msg($"RVFOREST rv model {(rv != null ? rv.transform.position.ToString("F2") + " rot " + rv.transform.eulerAngles.ToString("F1") : "none")}, wreck {(wreck != null ? wreck.transform.position.ToString("F2") : "none")}");

            // the people the game already has: where they are and what they're called
            var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            // Each NPC is logged inside its own try, so a failing entry logs its index and message
            // and the rest continue.
            for (int i = 0; reg != null && i < reg.Count; i++)
            {
                try {
                    var n = reg[i];
                    if (n != null)
                        Mod.Log.Msg($"RVFOREST npc {n.ID} '{n.FirstName} {n.LastName}' at {n.transform.position.ToString("F1")}");
                } catch (System.Exception e) { Mod.Log.Msg($"RVFOREST npc #{i}: {e.Message}"); }
            }

            // any place in the scene with "park" or anything to do with the campers
            foreach (var t in Object.FindObjectsOfType<Transform>(true))
            {
                if (t == null) continue;
                var n = t.name.ToLowerInvariant();
                // && binds tighter than ||, so a name with "park" counts only when it lacks
                // "parking", while each other word counts on its own.
                if (n.Contains("park") && !n.Contains("parking") || n.Contains("suburb") || n.Contains("hippie")
                    || n.Contains("camp") || n.Contains("tent") || n.Contains("forest") || n.Contains("playground"))
                    Mod.Log.Msg($"RVFOREST place '{PathOf(t)}' at {t.position.ToString("F1")}");
            }
            foreach (var terrain in Terrain.activeTerrains)
            {
                var td = terrain.terrainData;
                // Logs every active terrain's position, size, tree count, prototype count and
                // whether it draws trees.
                Mod.Log.Msg($"RVFOREST terrain '{terrain.name}' at {terrain.transform.position.ToString("F1")} size {td.size.ToString("F0")}, {td.treeInstanceCount} trees, {td.treePrototypes.Length} kinds, draw trees {terrain.drawTreesAndFoliage}");
            }
        }

        private static string PathOf(Transform t)
        {
            string s = t.name;
            // Prefixes each ancestor's name, building the slash-separated path from the root down
            // to t.
            for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
            return s;
        }
    }
}
