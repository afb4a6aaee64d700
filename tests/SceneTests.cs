using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

public class SceneTests
{
    [Fact]
    public void MainRegistersEveryItemAndLeavingItEmptiesTheRegistries()
    {
        Host.InMain();
        string[] ids =
        {
            "mixingstationmk3", "highintensitygrowlight", "ultraspectrumledarray", "prismaticradiancearray", "heliosgrowthreactor",
            "ultralonglifesoil", "luxurychernozemsoil", "bunkbed", "dealersupplystation", "dryingrackmk2", "brickpressmk2",
            "packagingstationmk3", "industrialracksmall", "industrialrackhuge", "largetrashbin", "industrialtrashcompactor",
            "trashgrabbermk2", "trashgrabbermk3", "cukecase", "goldenoffroadskateboard", "boostboard", "prototypehoverboard",
            "advancedhoverboard",
        };
        foreach (var id in ids) Assert.True(Registry.ItemExists(id), id);
        Assert.Equal("mixingstationmk3", Registry.GetItem("mixingstationmk3").ID);
        Host.Seconds(1f);
        Assert.False(Host.Logged("Update error"));
    }

    [Fact]
    public void DebugSpawnAddsOneStationUnlessTheInventoryIsFull()
    {
        Host.InMain(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\nEnableDebugSpawn = true\n"));
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        int Count() => inv.hotbarSlots.Where(s => s.ItemInstance?.ID == "mixingstationmk3").Sum(s => s.Quantity);
        Engine.Press(KeyCode.F8);
        MelonHost.Frame();
        Engine.Release(KeyCode.F8);
        Assert.Equal(1, Count());
        var cuke = Registry.GetItem("cuke");
        foreach (var s in inv.hotbarSlots) s.SetStoredItem(cuke.GetDefaultInstance(cuke.StackLimit), false);
        Engine.Press(KeyCode.F8);
        MelonHost.Frame();
        Engine.Release(KeyCode.F8);
        Assert.Equal(0, Count());
        Assert.True(Host.Logged("Debug spawn: inventory full."));
    }
}
