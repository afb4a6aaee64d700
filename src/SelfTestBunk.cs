/*
 * Runs in-game self-tests for the mod's bunk bed, custom pots, custom lights and a bud plant, and
 * writes PNG screenshots of them. Each test spawns objects near the main camera, checks their
 * state with Check, and renders shots through a short-lived camera in Shoot or ShootPlacedPots.
 * Check adds to the shared _pass/_fail tallies, which only Run and RunPots reset. Spawning must
 * come before shooting: SpawnBudPlant stores _testPlant for ShootBudPlant, and SpawnPrism fills
 * _testLights for ShootPrism. Run assigns employees to a spawned bunk bed through their own home
 * fields, then puts back each employee's earlier home in a finally block.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// Run by the BUNKTEST console command while a save is loaded. Uses the
/// game's own assignment path to drive a two-homes bunk bed through every case, screenshots it,
/// and puts everything back the way it was: every employee is assigned back to its own home/bed.
/// </summary>
internal static class SelfTestBunk
{
    /// <summary>
    /// Only Run and RunPots reset these counters, so checks made by SpawnBudPlant or SpawnPrism add
    /// onto whatever totals remain from the last reset.
    /// </summary>
    static int _pass, _fail;
    /// <summary>
    /// Set by SpawnBudPlant only after every step succeeds and read by ShootBudPlant; it stays
    /// null, or keeps the previous plant, when a spawn fails.
    /// </summary>
    static GameObject _testPlant;
    /// <summary>
    /// Counts one pass or one fail and logs the outcome; it never throws or stops the calling test.
    /// </summary>
    static void Check(bool ok, string what)
    {
        if (ok) _pass++; else _fail++;
        Mod.Log.Msg("TEST " + (ok ? "PASS" : "FAIL") + ": " + what);
    }

    /// <summary>An employee's EmployeeHome, whatever their type (every type has one).</summary>
    static ObjectField HomeField(Employee e)
    {
        // Each employee type is tried in turn and the first cast that succeeds wins; a null
        // configuration or any other type gives null, and callers treat null as an employee to
        // skip.
        if (e.TryCast<Botanist>() is { } b) return b.configuration?.Home;
        if (e.TryCast<Chemist>() is { } c) return c.configuration?.Home;
        if (e.TryCast<Packager>() is { } p) return p.configuration?.Home;
        if (e.TryCast<Cleaner>() is { } k) return k.configuration?.Home;
        return null;
    }

    /// <summary>
    /// Tops the roster up so the checks have employees to assign: with fewer than two, hires a
    /// botanist, a chemist and a packager at the first owned property with room for three.
    /// </summary>
    /// <returns>True when the commands were issued, false when nothing was done.</returns>
    public static bool HireIfNeeded()
    {
        // Only employees whose home field resolves are counted; for example, with two such
        // employees the method returns false and hires nobody.
        var existing = UnityEngine.Object.FindObjectsOfType<Employee>().Count(e => HomeField(e) != null);
        if (existing >= 2) return false;
        var owned = Property.OwnedProperties;
        Property property = null;
        // Properties are taken in list order, null entries are skipped, and the first with
        // EmployeeCapacity of at least 3 is chosen.
        for (var i = 0; i < owned.Count; i++)
        {
            if (owned[i] != null && owned[i].EmployeeCapacity >= 3) { property = owned[i]; break; }
        }
        if (property == null)
        {
            Mod.Log.Warning("BUNKTEST: no owned property with room for employees");
            return false;
        }
        foreach (var kind in new[] { "botanist", "chemist", "packager" })
            Il2CppScheduleOne.Console.SubmitCommand("addemployee " + kind + " " + property.PropertyCode);
        Mod.Log.Msg($"BUNKTEST: hired 3 temporary employees at '{property.PropertyCode}' (session is not saved).");
        return true;
    }


    /// <summary>
    /// Spawns an OG Kush plant above the camera with its final growth stage and every bud
    /// site shown.
    /// </summary>
    public static void SpawnBudPlant()
    {
        try
        {
            // A missing registry item or a failed cast to SeedDefinition leaves seed null and ends
            // the method with a warning.
            var seed = Il2CppScheduleOne.Registry.GetItem("ogkushseed")?.TryCast<SeedDefinition>();
            if (seed?.PlantPrefab == null) { Mod.Log.Warning("BUDTEST: no OG Kush seed"); return; }
            var cam = UnityEngine.Camera.main;
            var go = UnityEngine.Object.Instantiate(seed.PlantPrefab.gameObject);
            // The plant is placed 60 units above and 9 to the right of the main camera, out of
            // normal view; any exception here, such as a missing main camera, is caught below and
            // logged.
            go.transform.position = cam.transform.position + Vector3.up * 60f + Vector3.right * 9f;
            go.SetActive(true);
            var plant = go.GetComponent<Plant>();
            // Only the final stage shown, with every one of its growth sites active.
            var stages = plant.GrowthStages;
            // Only the last stage stays active; with five stages, only index 4 is shown.
            for (var i = 0; i < stages.Length; i++)
                stages[i].gameObject.SetActive(i == stages.Length - 1);
            var sites = plant.FinalGrowthStage.GrowthSites;
            for (var i = 0; i < sites.Length; i++) sites[i].gameObject.SetActive(true);
            // The check passes only when the final stage has at least 32 growth sites.
            Check(sites.Length >= 32, $"bud sites: {sites.Length}");
            _testPlant = go;
        }
        catch (System.Exception e) { Mod.Log.Warning($"BUDTEST failed: {e}"); }
    }

    /// <summary>The BUDTEST bud plant's fruit framed from two angles.</summary>
    public static void ShootBudPlant(string folder)
    {
        // The plant is reactivated in case it was disabled after spawning; without a plant there
        // is nothing to frame.
        if (_testPlant != null) _testPlant.SetActive(true);
        if (_testPlant == null) return;
        var plant = _testPlant.GetComponent<Plant>();
        // The bounds of every mesh under the final stage are merged into one box; with no renderer
        // found, Aggregate has no seed and throws.
        var bounds = plant.FinalGrowthStage.GetComponentsInChildren<MeshRenderer>()
            .Select(r => r.bounds).Aggregate((x, y) => { x.Encapsulate(y); return x; });
        Mod.Log.Msg($"BUDTEST: plant bounds {bounds.size}");
        var center = bounds.center;
        // The camera distance scales with plant size: extents of (0.5, 1, 0.5) have a magnitude of
        // about 1.22, giving a radius near 2.69, so the side shot sits at center plus (2.69, 0.40,
        // 1.08).
        var radius = bounds.extents.magnitude * 2.2f;
        ShootAt(Path.Combine(folder, "MkIII_buds_side.png"),
            center + new Vector3(radius, radius * 0.15f, radius * 0.4f), center);
        ShootAt(Path.Combine(folder, "MkIII_buds_top.png"),
            center + new Vector3(0.2f * radius, radius, 0.3f * radius), center);
    }

    /// <summary>A prism next to a reactor, left lit opposite a plant (both effects seen by eye).</summary>
    public static GameObject SpawnPrism()
    {
        // Clearing first means only the lights from this call are shot later; lights from earlier
        // calls stay in the scene.
        _testLights.Clear();
        HeliosEffects.NeverSleep = true; // see HeliosEffects.NeverSleep
        var cam = UnityEngine.Camera.main;
        var n = 0;
        // The prism is spawned first and the other light second, 3 units apart along world x
        // (offsets 0 and 3), both 60 units above the camera.
        foreach (var heliosId in new[] { CustomLights.PrismId, CustomLights.HeliosId })
        {
            var spec = CustomLights.Get(heliosId);
            var go = UnityEngine.Object.Instantiate(spec.Def.BuiltItem.gameObject);
            go.transform.position = cam.transform.position + Vector3.up * 60f + Vector3.right * (n++ * 3f);
            go.transform.rotation = Quaternion.identity;
            go.SetActive(true);
            var light = go.GetComponent<GrowLight>();
            light.Light?.TurnOn();
            CustomLights.Attach(light, spec);
            Check(go.transform.Find(Model.LightModel.ChildName) != null, $"{spec.DisplayName}: model built");
            // The speed check passes when the light has no usable light source, or when its
            // multiplier is within 0.01 of the spec's GrowSpeed.
            var speedOk = light.usableLightSource == null
                || Math.Abs(light.usableLightSource.GrowSpeedMultiplier - spec.GrowSpeed) < 0.01f;
            Check(speedOk, $"{spec.DisplayName}: grow speed x{light.usableLightSource?.GrowSpeedMultiplier:0.##}");
            Check(go.transform.Find("SM Prism Beam") != null
                && go.transform.Find("SM Prism Glare") != null, $"{spec.DisplayName}: beam and glare");
            _testLights.Add(go);
        }
        // Without an exception the list holds both lights, and index 0 is the prism.
        return _testLights[0];
    }

    /// <summary>Shoot each test light from two different spots below it.</summary>
    public static void ShootPrism(string folder, string suffix = "")
    {
        var n = 0;
        foreach (var go in _testLights)
        {
            // Lights destroyed or collected since they were spawned are skipped, and they don't
            // advance n.
            if (go == null || go.WasCollected) continue;
            go.SetActive(true);
            var tr = go.transform;
            var downCenter = tr.position + Vector3.down * 0.1f;
            // Two eye positions below the light: "a" is a wide oblique view, and "b" looks up from
            // almost directly underneath.
            foreach (var (tag, offset) in new[] {
                ("a", new Vector3(0.9f, -0.8f, 0.9f)), ("b", new Vector3(0.15f, -1.4f, 0.35f)) })
            {
                var eye = downCenter + offset;
                var glare = tr.Find("SM Prism Glare");
                if (glare != null)
                {
                    glare.gameObject.SetActive(true);
                    // The glare is turned to lie along the line from this eye to the light before
                    // each shot, so both shots see it face-on.
                    glare.rotation = Quaternion.LookRotation(downCenter - eye);
                    var mr = glare.GetComponent<MeshRenderer>();
                    var block = new MaterialPropertyBlock();
                    // The tint depends on the light's place in the list: pink-white for the first,
                    // amber for the rest. It is written to three color properties so whichever one
                    // the glare's shader reads gets it, at half strength for _TintColor.
                    var tint = n == 0 ? new Color(1f, 0.8f, 1f, 0.5f) : new Color(1f, 0.78f, 0.36f, 0.5f);
                    block.SetColor("_BaseColor", tint);
                    block.SetColor("_Color", tint);
                    block.SetColor("_TintColor", tint * 0.5f);
                    mr.enabled = true;
                    mr.SetPropertyBlock(block);
                }
                HeliosEffects.FaceFrom(eye);
                ShootAt(Path.Combine(folder, $"MkIII_light{n}_{tag}{suffix}.png"), eye, downCenter);
            }
            n++;
        }
    }

    /// <summary>Bunk-bed screenshots for everything placed.</summary>
    public static void ShootBunks(string folder)
    {
        var n = 0;
        // n numbers the beds; the close-up file uses n - 1 because n was already incremented while
        // naming the first shot.
        foreach (var bb in BunkBed.Placed())
        {
            var tr = bb.Bed.transform;
            var target = tr.position + Vector3.up * 0.6f;
            ShootAt(Path.Combine(folder, $"MkIII_bunk_{n++}.png"),
                target + tr.forward * 2.2f + tr.right * 1.6f + Vector3.up * 0.7f, target);
            // The close-up targets a point 0.75 behind the bed's pivot along its forward axis and
            // slightly below it.
            var l = tr.position + tr.forward * -0.75f + Vector3.up * -0.05f;
            ShootAt(Path.Combine(folder, $"MkIII_bunk_{n - 1}_close.png"),
                l + tr.forward * 0.9f + Vector3.up * 0.75f + tr.right * 0.25f, l);
        }
        Mod.Log.Msg($"BUNKSHOT: {n} bunk beds");
    }

    /// <summary>
    /// Public entry point to the private Shoot.
    /// </summary>
    public static void ShootAt(string file, Vector3 pos, Vector3 target) => Shoot(file, pos, target);

    /// <summary>Renders one 960x640 PNG from a temporary camera at pos looking at target.</summary>
    static void Shoot(string file, Vector3 pos, Vector3 target)
    {
        // The camera object is destroyed in finally, so it is removed even when rendering or
        // writing fails; failures are logged, not thrown.
        var go = new GameObject("SM Test Camera");
        try
        {
            var cam = go.AddComponent<UnityEngine.Camera>();
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.05f;
            cam.useOcclusionCulling = false;
            go.transform.position = pos;
            go.transform.LookAt(target);
            // Renders into a 960x640 target with a 24-bit depth buffer; ReadPixels reads from
            // RenderTexture.active, so that must be set after Render and cleared once the pixels
            // are copied.
            var tex = cam.targetTexture = new RenderTexture(960, 640, 24);
            cam.Render();
            RenderTexture.active = tex;
            // RGB24 with no mipmaps, so the PNG has no alpha channel.
            var png = new Texture2D(960, 640, TextureFormat.RGB24, false);
            png.ReadPixels(new Rect(0, 0, 960, 640), 0, 0);
            png.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(file, ImageConversion.EncodeToPNG(png));
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(png);
        }
        catch (System.Exception e)
        {
            Mod.Log.Warning("Test shot failed: " + e.Message);
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
        }
    }


    /// <summary>
    /// Screenshots every placed custom pot from a spot in front of it and above.
    /// </summary>
    public static void ShootPlacedPots(string folder)
    {
        // Uses the same capture steps as Shoot, written out here with a 50-degree field of view
        // and a log line per pot. Files are named by spec.Id, so a later pot of the same spec
        // overwrites an earlier one's shot.
        foreach (var (pot, spec) in CustomPots.PlacedPots())
        {
            var tr = pot.transform;
            var go = new GameObject("SM Test Camera");
            try
            {
                var cam = go.AddComponent<UnityEngine.Camera>();
                cam.fieldOfView = 50f;
                cam.nearClipPlane = 0.05f;
                var target = tr.position + Vector3.up * 0.15f;
                // The camera stands 0.95 in front of the pot, 0.35 to its right and 0.75 above a
                // target point just above the pot.
                go.transform.position = target + tr.forward * 0.95f + tr.right * 0.35f + Vector3.up * 0.75f;
                go.transform.LookAt(target);
                var tex = cam.targetTexture = new RenderTexture(960, 640, 24);
                cam.Render();
                RenderTexture.active = tex;
                var png = new Texture2D(960, 640, TextureFormat.RGB24, false);
                png.ReadPixels(new Rect(0, 0, 960, 640), 0, 0);
                png.Apply();
                RenderTexture.active = null;
                byte[] data = ImageConversion.EncodeToPNG(png);
                File.WriteAllBytes(Path.Combine(folder, "MkIII_pot_" + spec.Id + ".png"), data);
                cam.targetTexture = null;
                UnityEngine.Object.Destroy(tex);
                UnityEngine.Object.Destroy(png);
                Mod.Log.Msg($"POTSHOT: {spec.Name} at {tr.position}");
            }
            catch (System.Exception e)
            {
                Mod.Log.Warning("POTSHOT failed for " + spec.Name + ": " + e.Message);
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
            }
        }
    }

    /// <summary>POTTEST: every custom pot in front of the camera, its stats and soil checked.</summary>
    public static void RunPots(string shotPath)
    {
        _pass = _fail = 0;
        var cam = UnityEngine.Camera.main;
        // The camera's forward direction flattened onto the ground, and the matching horizontal
        // right, so pots line up level whatever the camera's pitch.
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, fwd);
        var i = 0;
        foreach (var spec in CustomPots.Specs)
        {
            // Pots form a row 1.15 ahead and 0.55 below the camera: spec 0 sits at -0.62 to the
            // side, spec 1 at the center, spec 2 at +0.62, each turned to face the camera and
            // rotated 25 degrees.
            var go = UnityEngine.Object.Instantiate(spec.Def.BuiltItem.gameObject,
                cam.transform.position + fwd * 1.15f + right * ((i - 1) * 0.62f) + Vector3.down * 0.55f,
                Quaternion.LookRotation(-fwd) * Quaternion.Euler(0, 25f, 0));
            var pot = go.GetComponent<Pot>();
            CustomPots.Attach(pot, spec);
            // Expected multipliers are 1 plus each bonus; a YieldBonus of 0.25 needs a yield
            // within 0.01 of 1.25. The drain rate is only logged, not checked.
            Check(Math.Abs(pot.YieldMultiplier - (1f + spec.YieldBonus)) < 0.01f
                && Math.Abs(pot.GrowSpeedMultiplier - (1f + spec.SpeedBonus)) < 0.01f,
                spec.Name + ": yield x" + pot.YieldMultiplier.ToString("0.##")
                + ", speed x" + pot.GrowSpeedMultiplier.ToString("0.##")
                + ", drain " + pot._moistureDrainPerHour.ToString("0.###") + "/h");
            // Show the soil at its full level.
            var container = go.transform.Find("Model/Soil Container");
            var fill = go.transform.Find("Model/Soil Max Transform");
            if (container != null && fill != null)
            {
                container.gameObject.SetActive(true);
                // Copying the max-fill transform's position and scale onto the container shows the
                // soil at full level.
                container.localPosition = fill.localPosition;
                container.localScale = fill.localScale;
                var dirt = container.Find("Dirt_Flat");
                if (dirt != null) dirt.gameObject.SetActive(true);
            }
            // The check passes when the spec has no custom dirt, or when the dirt mesh's name
            // contains "DirtFlat"; a missing container or child makes it fail when custom dirt is
            // expected.
            var dirtMesh = container?.Find("Dirt_Flat")?.GetComponent<MeshFilter>()?.sharedMesh;
            Check(spec.Dirt == null || (dirtMesh != null && dirtMesh.name.Contains("DirtFlat")),
                spec.Name + ": soil " + (spec.Dirt == null ? "is the game's round dirt"
                    : "reshaped to the square (" + dirtMesh?.name + ")"));
            i++;
        }
        // The per-pot shots go into the same folder as this screenshot.
        ScreenCapture.CaptureScreenshot(shotPath);
        ShootPlacedPots(Path.GetDirectoryName(shotPath));
        Mod.Log.Msg($"POTTEST: {_pass} passed, {_fail} failed.");
    }

    /// <param name="shotPath">Where to write the screenshot.</param>
    public static GameObject Run(string shotPath)
    {
        // Receive the rejection reason written by each validity check, for the log.
        string reason = null, reasonAgain = null;
        _pass = _fail = 0;
        // Takes at most three employees that have a home field, in whatever order
        // FindObjectsOfType returns them; with none, only the bed and cash checks run.
        var employees = UnityEngine.Object.FindObjectsOfType<Employee>()
            .Where(e => HomeField(e) != null).Take(3).ToList();
        Mod.Log.Msg($"BUNKTEST: {employees.Count} employees available "
            + $"({string.Join(", ", employees.Select(e => e.FirstName))}).");
        // Remember each employee's own home to put back.
        var originals = employees.ToDictionary(
            e => e.Pointer, e => HomeField(e).SelectedObject);

        var bedDef = Il2CppScheduleOne.Registry.GetItem(BunkBed.Id)?.TryCast<BuildableItemDefinition>();
        var cam = UnityEngine.Camera.main;
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        var go = UnityEngine.Object.Instantiate(bedDef.BuiltItem.gameObject,
            cam.transform.position + fwd * 2.6f + Vector3.down * 1.1f,
            Quaternion.LookRotation(Vector3.Cross(fwd, Vector3.up)));
        var psb = go.GetComponent<PlaceableStorageEntity>();
        BunkBed.Setup(psb);
        var bed = BunkBed.Get(psb);
        Check(bed != null, "bunk bed set up (two homes, two lockers)");
        // Without bunk-bed data nobody is assigned, so nothing needs restoring.
        if (bed == null) return go;

        // n is the slot count of one locker; the bed's combined storage must be 2n slots, with the
        // upper locker starting at index n, which the cash check relies on.
        var n = bed.LowerStorage.ItemSlots.Count;
        Check(psb.StorageEntity.ItemSlots.Count == 2 * n
            && bed.UpperStorage.ItemSlots.Count == n,
            $"bed storage has both lockers ({psb.StorageEntity.ItemSlots.Count} slots = 2 x {n})");
        var buildable = psb.Cast<BuildableItem>();

        try
        {
            if (employees.Count > 0)
            {
                // Assignment goes through the employee's own home field; the first employee on an
                // empty bed is expected on the lower bunk, and the second on the upper.
                HomeField(employees[0]).SetObject(buildable, false);
                Check(bed.Lower.AssignedEmployee?.Pointer == employees[0].Pointer,
                    employees[0].FirstName + " assigned to the lower bunk");
            }
            if (employees.Count > 1)
            {
                HomeField(employees[1]).SetObject(buildable, false);
                Check(bed.Upper.AssignedEmployee?.Pointer == employees[1].Pointer
                        && bed.Lower.AssignedEmployee?.Pointer == employees[0].Pointer,
                    employees[1].FirstName + " assigned to the upper bunk, "
                        + employees[0].FirstName + " still on the lower");
                Check(employees[1].GetHome()?.Pointer == bed.Upper.Pointer,
                    employees[1].FirstName + "'s home is the upper bunk");
                Check(bed.UpperCase != null && bed.UpperCase.activeSelf, "upper foot locker shown");
                // With both bunks taken, the bed must no longer count as a valid home, and the
                // game's rejection reason is logged.
                Check(!EmployeeHome.IsBuildableEntityAValidEmployeeHome(buildable, ref reason),
                    "third employee rejected (\"" + reason + "\")");
            }

            // Upper cash lives in the bed itself, lower cash in the employee's own locker.
            var cash = Il2CppScheduleOne.Registry.GetItem("cash")?.GetDefaultInstance(1)?.TryCast<CashInstance>();
            if (cash != null)
            {
                cash.SetBalance(500f, false);
                bed.UpperStorage.ItemSlots[0].SetStoredItem(cash, true);
                Check(Math.Abs(bed.Upper.GetCashSum() - 500f) < 0.01f
                    && bed.Lower.GetCashSum() < 0.01f,
                    $"upper locker cash only counts for the upper bunk (upper ${bed.Upper.GetCashSum():0}, lower ${bed.Lower.GetCashSum():0})");
                Check(psb.StorageEntity.ItemSlots[n].ItemInstance != null,
                    "upper locker contents sit in the bed's saved storage (slot " + n + ")");
            }
            else Check(false, "cash item not found");

            // Taken while both bunks are assigned and the cash is in place.
            ScreenCapture.CaptureScreenshot(shotPath);

            if (employees.Count > 1)
            {
                // Clearing the first employee must leave the lower bunk empty, keep the upper
                // assignment, and make the bed a valid home again.
                HomeField(employees[0]).SetObject(null, false);
                Check(bed.Lower.AssignedEmployee == null
                    && bed.Upper.AssignedEmployee?.Pointer == employees[1].Pointer,
                    "removing " + employees[0].FirstName + " keeps " + employees[1].FirstName + " on the upper bunk");
                Check(EmployeeHome.IsBuildableEntityAValidEmployeeHome(buildable, ref reasonAgain),
                    "bunk bed accepts an employee again");
            }
        }
        catch (System.Exception e) { Check(false, "exception: " + e); }
        finally
        {
            // Runs even after an exception; each restore has its own try, so one failure does not
            // stop the rest, and its errors are dropped silently.
            foreach (var e in employees)
                try { HomeField(e).SetObject(originals[e.Pointer], false); } catch { }
            Mod.Log.Msg($"BUNKTEST: {_pass} passed, {_fail} failed. Employees restored to their own beds.");
        }
        // The spawned bed stays in the scene and is returned to the caller.
        return go;
    }

    /// <summary>
    /// Filled by SpawnPrism, which clears it first, and read by ShootPrism.
    /// </summary>
    static readonly List<GameObject> _testLights = new();
}
