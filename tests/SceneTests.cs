/*
 * Both tests run in the Main scene through Host and MelonHost. The first looks up each mod item id
 * in Registry and checks that it resolves to its own definition: a separate object of the same
 * class as the stock item it was cloned from. It then runs a second of frames and checks that no
 * update error was logged. The second enables the debug spawn in a written preferences file,
 * presses the spawn key for one frame and counts stations in the hotbar. It then fills the hotbar
 * and presses again, and finally repeats the press with the legacy input manager switched off.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

public class SceneTests
{
    [Fact]
    public void MainRegistersEveryItemUnderItsOwnIdClonedFromItsSource()
    {
        Host.InMain();
        // Keys are mod item ids and values are the stock ids they are cloned from, so several keys
        // can share one source, as the three boards cloned from offroadskateboard do.
        var sources = new Dictionary<string, string>
        {
            ["mixingstationmk3"] = "mixingstationmk2", ["highintensitygrowlight"] = "fullspectrumgrowlight",
            ["heliosgrowthreactor"] = "fullspectrumgrowlight", ["apexpot"] = "plasticpot", ["luxurychernozemsoil"] = "extralonglifesoil",
            ["bunkbed"] = "bed", ["dealersupplystation"] = "mediumstoragerack", ["dryingrackmk2"] = "dryingrack",
            ["brickpressmk2"] = "brickpress", ["packagingstationmk3"] = "packagingstation", ["industrialrackhuge"] = "hugestoragecloset",
            ["industrialtrashcompactor"] = "trashcan", ["trashgrabbermk3"] = "trashgrabber", ["cukecase"] = "cuke",
            ["goldenoffroadskateboard"] = "offroadskateboard", ["boostboard"] = "offroadskateboard", ["advancedhoverboard"] = "offroadskateboard",
        };
        foreach (var (id, source) in sources)
        {
            var def = Registry.GetItem(id);
            var src = Registry.GetItem(source);
            // The id is passed as the message, so a failure names the entry whose lookup came back
            // null.
            Assert.True(def != null && src != null, id);
            Assert.Equal(id, def.ID);
            // The clone must be its own definition object, while the next line still requires the
            // same definition class as its source.
            Assert.NotSame(src, def);
            Assert.Equal(src.GetType(), def.GetType());
        }
        // A second of frames lets per-frame code meet the new items; any exception it logs as
        // "Update error" fails the test.
        Host.Seconds(1f);
        Assert.False(Host.Logged("Update error"));
    }

    [Fact]
    public void DebugSpawnAddsOneStationUnlessTheInventoryIsFull()
    {
        Host.InMain(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\nEnableDebugSpawn = true\n"));
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        // Count sums quantities over every hotbar slot holding mixingstationmk3, so a stack of two
        // counts as 2. It captures the variable inv, not its value, so it follows the reassignment
        // further down.
        int Count() => inv.hotbarSlots.Where(s => s.ItemInstance?.ID == "mixingstationmk3").Sum(s => s.Quantity);
        // The key is held across exactly one frame and released after it, so the mod sees a single
        // press.
        Engine.Press(KeyCode.F8);
        MelonHost.Frame();
        Engine.Release(KeyCode.F8);
        Assert.Equal(1, Count());
        var cuke = Registry.GetItem("cuke");
        // A full cuke stack of StackLimit in every hotbar slot leaves no room. It also overwrites
        // the station spawned above, which is why the expected count drops to 0.
        foreach (var s in inv.hotbarSlots) s.SetStoredItem(cuke.GetDefaultInstance(cuke.StackLimit), false);
        Engine.Press(KeyCode.F8);
        MelonHost.Frame();
        Engine.Release(KeyCode.F8);
        Assert.Equal(0, Count());
        Assert.True(Host.Logged("Debug spawn: inventory full."));

        // Without the legacy Input manager, a key given by its legacy name still spawns through the Input System.
        Host.InMain(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\nEnableDebugSpawn = true\nDebugSpawnKey = \"Alpha1\"\n"));
        // The scene is started again, so the inventory singleton is read afresh; Count then reads
        // this one through the captured variable.
        inv = PlayerSingleton<PlayerInventory>.Instance;
        // With the legacy path switched off, the configured "Alpha1" can only be read through the
        // Input System.
        Engine.LegacyInputOff = true;
        try
        {
            Engine.Press(KeyCode.Alpha1);
            MelonHost.Frame();
            Engine.Release(KeyCode.Alpha1);
            Assert.Equal(1, Count());
        }
        finally
        {
            Engine.LegacyInputOff = false;
            // The mod keeps _legacyBroken in a static field, so it is reset by reflection;
            // otherwise its value would carry into later tests in the same process.
            typeof(MixingStationMkIII.Input).GetField("_legacyBroken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        }
    }
}
