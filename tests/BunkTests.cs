/*
 * Checks the bunk bed through the game's own entry points: the shop listings, grid placement, the
 * employee home check, firing and a scene reload. Helpers place every bed at one spot and run a
 * frame, hire through the console and take the newest employee, and choose a home the way an
 * employee's configuration does, running the game's validity check before setting the home field.
 * Each test starts with Host.InMain and builds its own beds and employees. The assertions find
 * parts by child path ("Upper Bunk Home", "SM Model", the briefcase paths), so a renamed child
 * breaks them.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using PropertyT = Il2CppScheduleOne.Property.Property;

public class BunkTests
{
    /// <summary>
    /// A hard cast, so a registered item of another kind throws InvalidCastException instead of
    /// giving null.
    /// </summary>
    static BuildableItemDefinition Def(string id) => (BuildableItemDefinition)Registry.GetItem(id);

    // The game's placement: the built item is cloned into the world and initialized as a grid item.
    static PlaceableStorageEntity Place(string id, string guid = null)
    {
        // Every bed goes to the same point (20, 0, 5); a given guid lets the reload test rebuild a
        // bed under the GUID it had before.
        var bed = Host.Place<PlaceableStorageEntity>(id, new Vector3(20f, 0f, 5f), guid);
        // The tests read the bed only after this frame has run.
        MelonHost.Frame();
        return bed;
    }

    // Hires through the game's console, as the player does.
    static Employee Hire(string type)
    {
        Il2CppScheduleOne.Console.SubmitCommand("addemployee " + type + " warehouse");
        // The hire is read back as the last entry of AllEmployees, so this works only if the
        // command has added the employee by the time it returns; the tests hire one after another
        // and rely on that order.
        return EmployeeManager.Instance.AllEmployees[EmployeeManager.Instance.AllEmployees.Count - 1];
    }

    /// <summary>
    /// Each employee type keeps its own configuration class, so the home field is reached by type;
    /// any type not listed is cast to Cleaner, and that cast throws for anything else.
    /// </summary>
    static ObjectField HomeField(Employee e) => e switch
    {
        Botanist b => b.configuration.Home,
        Chemist c => c.configuration.Home,
        Packager p => p.configuration.Home,
        _ => ((Cleaner)e).configuration.Home,
    };

    // The employee's configuration picks the bed, after the game's check that it is a valid home.
    static bool Pick(Employee e, BuildableItem bed, out string reason)
    {
        // reason starts as null because the game's check takes it by ref; on a refusal the home is
        // left unchanged and reason holds the game's message, e.g. "Both bunks are taken (Botanist
        // and Chemist)".
        reason = null;
        if (!EmployeeHome.IsBuildableEntityAValidEmployeeHome(bed, ref reason)) return false;
        // Passed true here; the reload test passes false when it gives saved employees their home
        // again.
        HomeField(e).SetObject(bed, true);
        return true;
    }

    /// <summary>
    /// Find gives null for a missing child, so both helpers throw NullReferenceException on a bed
    /// the mod did not turn into a bunk.
    /// </summary>
    static EmployeeHome Upper(Component bed) => bed.transform.Find("Upper Bunk Home").GetComponent<EmployeeHome>();
    static GameObject UpperCase(Component bed) => bed.transform.Find("EmployeeStuff/Heavy duty briefcase (upper)").gameObject;

    [Fact]
    public void BunkBedIsSoldWhereTheBedIsAtItsPriceAndRank()
    {
        Host.InMain();
        var def = Def("bunkbed");
        Assert.NotNull(def.BuiltItem.GetComponent<Bed>());
        Assert.NotNull(def.BuiltItem.GetComponent<EmployeeHome>());
        Assert.NotNull(def.BuiltItem.GetComponent<PlaceableStorageEntity>());
        Assert.Equal(800f, def.BasePurchasePrice);
        Assert.True(def.RequiresLevelToPurchase);
        Assert.Equal(Il2CppScheduleOne.Levelling.ERank.Hustler, def.RequiredRank.Rank);
        Assert.Equal(3, def.RequiredRank.Tier);
        // Every shop is checked: the bunk bed must appear exactly where a vanilla "bed" appears,
        // and there only in the Hardware Store, at an overridden 800 and with a listing UI entry;
        // SingleOrDefault also fails the test if a shop lists it twice.
        foreach (var shop in ShopInterface.AllShops.ToArray())
        {
            var listings = shop.Listings.ToArray();
            var bunk = listings.SingleOrDefault(l => l.Item?.ID == "bunkbed");
            Assert.Equal(listings.Any(l => l.Item?.ID == "bed"), bunk != null);
            if (bunk == null) continue;
            Assert.Equal("Hardware Store", shop.ShopName);
            Assert.True(bunk.OverridePrice);
            Assert.Equal(800f, bunk.OverriddenPrice);
            Assert.Same(def, bunk.Item);
            Assert.Contains(shop.listingUI.ToArray(), u => u.Listing == bunk);
        }
        Assert.True(Host.Logged("Added Bunk Bed ($800) to shop 'Hardware Store'."));
    }

    [Fact]
    public void PlacedBunkBedHasTheModelTwoLockersAndAnUpperHome()
    {
        Host.InMain();
        // The log length at the start lets the last check look only at lines this test wrote.
        int logFrom = Host.Log.Length;
        var bed = Place("bunkbed");
        var root = bed.transform;
        // The vanilla single bed stays in the hierarchy with every renderer disabled, and the bunk
        // model sits beside it.
        Assert.All(root.Find("singlebed").GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.enabled));
        Assert.True(root.Find("SM Model/BlanketLower").GetComponent<MeshRenderer>().enabled);
        Assert.NotNull(root.Find("SM Model/BlanketUpper"));

        var storage = bed.StorageEntity;
        // The bed's storage grows to 16 slots (a vanilla bed has 8, as checked below); the lower
        // home views slots 0 to 7 and the upper home slots 8 to 15, as the same slot objects.
        Assert.Equal(16, storage.ItemSlots.Count);
        Assert.Equal(16, storage.SlotCount);
        var lower = bed.GetComponent<EmployeeHome>();
        var upper = Upper(bed);
        Assert.Equal(lower.HomeType, upper.HomeType);
        Assert.NotSame(lower.Storage, storage);
        Assert.Equal(Enumerable.Range(0, 8).Select(i => storage.ItemSlots[i]), lower.Storage.ItemSlots.ToArray());
        Assert.Equal(Enumerable.Range(8, 8).Select(i => storage.ItemSlots[i]), upper.Storage.ItemSlots.ToArray());
        Assert.Same(lower.Storage, root.Find("EmployeeStuff/Heavy duty briefcase").GetComponentInChildren<StorageEntityInteractable>(true).StorageEntity);
        Assert.Same(upper.Storage, UpperCase(bed).GetComponentInChildren<StorageEntityInteractable>(true).StorageEntity);
        // The upper briefcase stays hidden while nobody sleeps above.
        Assert.False(UpperCase(bed).activeSelf);

        // An item put in the upper locker is in the bed's storage and counts once towards net worth.
        var cuke = Registry.GetItem("cuke");
        // A stack of 5 put in upper slot 0 shows up in bed slot 8; its worth of 10 counts on the
        // bed's storage and 0 on the upper view, so the sum over every StorageEntity is 10, not
        // 20.
        upper.Storage.ItemSlots[0].SetStoredItem(cuke.GetDefaultInstance(5), false);
        Assert.Same(storage.ItemSlots[8].ItemInstance, upper.Storage.ItemSlots[0].ItemInstance);
        Assert.Equal(10f, storage.GetNetworth());
        Assert.Equal(0f, upper.Storage.GetNetworth());
        Assert.Equal(10f, UnityEngine.Object.FindObjectsOfType<StorageEntity>().Sum(s => s.GetNetworth()));

        // Initialized again (as on a reload of the same object), the bed is not doubled twice.
        bed.InitializeGridItem(bed.ItemInstance, bed.GUID.ToString());
        Assert.Equal(16, storage.ItemSlots.Count);
        Assert.Single(root.GetComponentsInChildren<EmployeeHome>(true), h => h != lower);

        // A vanilla bed stays a single bed; the placement ghost of the bunk bed shows the bunk model.
        var single = Place("bed");
        Assert.Null(single.transform.Find("SM Model"));
        Assert.Equal(8, single.StorageEntity.ItemSlots.Count);
        // The preview built from the definition is expected to carry the bunk model with the
        // single bed's frame hidden.
        var ghost = new GameObject("Build").AddComponent<BuildStart_Grid>().CreateGhostModel(Def("bunkbed"));
        Assert.NotNull(ghost.transform.Find("SM Model/BlanketUpper"));
        Assert.False(ghost.transform.Find("singlebed/Frame").GetComponent<MeshRenderer>().enabled);
        Assert.DoesNotContain(Host.Log.Skip(logFrom), l => l.Contains("Bunk Bed") && (l.Contains("fail") || l.Contains("missing") || l.Contains("not loaded")));
    }

    [Fact]
    public void SecondEmployeeSleepsAboveAThirdIsRefusedAndTheUpperBunkComesBackAfterAReload()
    {
        Host.InMain();
        var bed = Place("bunkbed");
        var lower = bed.GetComponent<EmployeeHome>();
        var upper = Upper(bed);
        var (a, b, c) = (Hire("botanist"), Hire("chemist"), Hire("packager"));

        Assert.True(Pick(a, bed, out _));
        Assert.Same(a, lower.AssignedEmployee);
        Assert.Null(upper.AssignedEmployee);
        Assert.Same(lower, a.GetHome());
        // A second pick of the same bed goes to the upper home; the lower keeps its sleeper and
        // b's home becomes the upper one.
        Assert.True(Pick(b, bed, out _));
        Assert.Same(a, lower.AssignedEmployee);
        Assert.Same(b, upper.AssignedEmployee);
        Assert.Same(upper, b.GetHome());
        Assert.True(UpperCase(bed).activeSelf);
        // The upper bunk gets its own name label, clipboard and blanket material, matched to the
        // chemist above and the botanist below.
        Assert.Equal("Chemist", upper.NameLabel.text);
        Assert.True(upper.Clipboard.activeSelf);
        Assert.Same(upper.SpecificMat_Chemist, bed.transform.Find("SM Model/BlanketUpper").GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Same(lower.SpecificMat_Botanist, bed.transform.Find("SM Model/BlanketLower").GetComponent<MeshRenderer>().sharedMaterial);
        Assert.False(Pick(c, bed, out var reason));
        Assert.Equal("Both bunks are taken (Botanist and Chemist)", reason);
        Assert.Null(c.GetHome());

        string file = Path.Combine(Host.UserData, "ScheduleMaintenance", "bunks.json");
        var map = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
        // bunks.json maps "save path|bed GUID" to the upper sleeper's GUID; the key is built with
        // Path.Combine, so it uses the platform's separator.
        Assert.Equal(b.GUID.ToString(), map[Path.Combine("Saves", "SaveGame_2") + "|" + bed.GUID]);

        // The save is loaded again: the game rebuilds the bed and the employees with their GUIDs and hands each
        // employee the bed as home again; the upper bunk's sleeper comes first, onto an empty bed.
        string bedGuid = bed.GUID.ToString(), aGuid = a.GUID.ToString(), bGuid = b.GUID.ToString();
        // Menu then Main reloads the scene, and three frames run before the bed is rebuilt under
        // its old GUID.
        MelonHost.LoadScene("Menu");
        MelonHost.LoadScene("Main");
        MelonHost.RunFrames(3);
        bed = Place("bunkbed", bedGuid);
        var property = PropertyT.OwnedProperties.ToArray().Last(p => p != null);
        // Recreates an employee under its saved GUID at the origin, with the type name as its
        // names.
        Employee Load(EEmployeeType type, string guid) =>
            EmployeeManager.Instance.CreateEmployee_Server(property, type, type.ToString(), "", type.ToString(), false, 0, Vector3.zero, Quaternion.identity, guid);
        // The chemist is loaded and handed the bed first, onto an empty bed, so the saved record
        // and not the order of arrival has to put it above.
        b = Load(EEmployeeType.Chemist, bGuid);
        a = Load(EEmployeeType.Botanist, aGuid);
        HomeField(b).SetObject(bed, false);
        HomeField(a).SetObject(bed, false);
        Assert.Same(b, Upper(bed).AssignedEmployee);
        Assert.Same(a, bed.GetComponent<EmployeeHome>().AssignedEmployee);
        Assert.True(UpperCase(bed).activeSelf);
    }

    [Fact]
    public void BunksKeepTheirSleepersAndTheUpperBriefcaseFollowsTheUpperBunk()
    {
        Host.InMain();
        var bed = Place("bunkbed");
        var lower = bed.GetComponent<EmployeeHome>();
        var upper = Upper(bed);
        var (a, b) = (Hire("botanist"), Hire("chemist"));
        Pick(a, bed, out _);
        Pick(b, bed, out _);

        // Picking the same bed again moves nobody.
        HomeField(a).SetObject(bed, true);
        HomeField(b).SetObject(bed, true);
        Assert.Same(a, lower.AssignedEmployee);
        Assert.Same(b, upper.AssignedEmployee);
        Assert.Same(upper, b.GetHome());

        // The upper sleeper leaves: the briefcase and clipboard go, and the bed takes someone again
        // although the game's own check finds the lower home taken.
        b.Fire();
        Assert.Null(upper.AssignedEmployee);
        Assert.False(UpperCase(bed).activeSelf);
        Assert.False(upper.Clipboard.activeSelf);
        Assert.True(Pick(Hire("packager"), bed, out var reason));
        // reason comes back as "" rather than the null it started with, so the check ran and wrote
        // to it before allowing the pick.
        Assert.Equal("", reason);
        Assert.Equal("Packager", upper.AssignedEmployee.FirstName);
        Assert.Same(a, lower.AssignedEmployee);
        Assert.True(UpperCase(bed).activeSelf);

        // A vanilla bed keeps the game's verdict; moving the upper sleeper there empties the upper bunk.
        var single = Place("bed");
        var c = upper.AssignedEmployee;
        Assert.True(Pick(c, single, out _));
        Assert.Same(c, single.GetComponent<EmployeeHome>().AssignedEmployee);
        Assert.Null(upper.AssignedEmployee);
        Assert.False(UpperCase(bed).activeSelf);
        // The refusal names the sleeper by first name; console hires are named after their type,
        // hence "Packager".
        Assert.False(Pick(Hire("cleaner"), single, out reason));
        Assert.Equal("Already occupied by Packager", reason);

        // With the lower sleeper gone and someone above, a newcomer takes the lower bunk.
        Pick(b = Hire("chemist"), bed, out _);
        Assert.Same(b, upper.AssignedEmployee);
        a.Fire();
        Assert.Null(lower.AssignedEmployee);
        var d = Hire("botanist");
        // With only the lower bunk free, the newcomer takes it and the upper sleeper stays.
        Assert.True(Pick(d, bed, out _));
        Assert.Same(d, lower.AssignedEmployee);
        Assert.Same(b, upper.AssignedEmployee);
        Assert.Same(lower, d.GetHome());
    }

    [Fact]
    public void RemovedBunkBedTakesItsLockersAlongAndABedWithoutStorageStaysSingle()
    {
        Host.InMain();
        var bed = Place("bunkbed");
        var views = new[] { bed.GetComponent<EmployeeHome>().Storage, Upper(bed).Storage };
        // Destroy does not act at once; the test waits 5.5 s of game time, and v == null uses
        // Unity's overloaded equality, which is true for destroyed objects.
        UnityEngine.Object.Destroy(bed.gameObject);
        Host.Seconds(5.5f);
        Assert.All(views, v => Assert.True(v == null));

        var def = Def("bunkbed");
        var broken = UnityEngine.Object.Instantiate(def.BuiltItem.gameObject).GetComponent<PlaceableStorageEntity>();
        // A clone whose StorageEntity is null is initialized directly; the mod is expected to log
        // the missing storage and leave the bed single, with no bunk model and no upper home.
        broken.StorageEntity = null;
        int logFrom = Host.Log.Length;
        broken.InitializeGridItem(def.GetDefaultInstance(1), Guid.NewGuid().ToString());
        Assert.Contains(Host.Log.Skip(logFrom), l => l.Contains("Bunk Bed: bed storage or home missing."));
        Assert.Null(broken.transform.Find("SM Model"));
        Assert.Null(broken.transform.Find("Upper Bunk Home"));
    }
}
