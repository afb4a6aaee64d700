/*
 * Boots the mod and inspects what start-up leaves behind: the written preferences file, the
 * loaded-settings log line, clamped setting values and the Harmony patches. One test lists a hook
 * in sm_skip_hooks.txt and checks that only that hook's target is left unpatched.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

public class StartTests
{
    static string Cfg => Path.Combine(Host.UserData, "MelonPreferences.cfg");

    [Fact]
    public void StartWritesSettingsAndPatchesEveryHook()
    {
        // Booting with no preferences file makes the mod write its section with default values.
        Host.Boot();
        string cfg = File.ReadAllText(Cfg);
        Assert.Contains("[MixingStationMkIII]", cfg);
        Assert.Contains("MaxMixSteps = 3", cfg);
        Assert.True(Host.Logged("Loaded. MaxMixSteps=3, "));
        // Any log line holding both "Hook " and " failed" marks a hook that did not apply.
        Assert.DoesNotContain(Host.Log, l => l.Contains("Hook ") && l.Contains(" failed"));
    }

    [Fact]
    public void SettingsAreClampedWhileTheFileKeepsWhatWasTyped()
    {
        Host.Boot(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"),
            "[MixingStationMkIII]\nMaxMixSteps = 20\nMixTimeMultiplier = 0.0\n"));
        // Out-of-range values are clamped in memory: 20 steps becomes 16 and a multiplier of 0.0
        // becomes 0.01.
        Assert.Equal(16, MixingStationMkIII.ModConfig.MaxMixSteps);
        Assert.Equal(0.01f, MixingStationMkIII.ModConfig.MixTimeMultiplier);
        string cfg = File.ReadAllText(Cfg);
        // The file keeps the typed 20 rather than the clamped value.
        Assert.Contains("MaxMixSteps = 20", cfg);
    }

    [Fact]
    public void SkippedHookIsNotPatchedWhileOthersAre()
    {
        // The skip file lists hook names one per line; here only ShopStartPatch is named.
        Host.Boot(d => File.WriteAllText(Path.Combine(d, "sm_skip_hooks.txt"), "ShopStartPatch\n"));
        Assert.True(Host.Logged("hook ShopStartPatch skipped"));
        // Harmony's GetPatchInfo returns null for a method with no patches, so an empty list
        // stands in for it.
        Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(AccessTools_Method(typeof(Il2CppScheduleOne.UI.Shop.ShopInterface), "Start"))?.Prefixes ?? new List<HarmonyLib.Patch>().AsReadOnly());
        // A different hook's target still carries its prefix, showing that the skip is per hook.
        Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(AccessTools_Method(typeof(Il2CppScheduleOne.ItemFramework.ItemSlot), "ChangeQuantity")).Prefixes);
    }

    /// <summary>
    /// Resolves a declared method by type and name through Harmony's AccessTools.
    /// </summary>
    static System.Reflection.MethodBase AccessTools_Method(Type t, string name) => HarmonyLib.AccessTools.Method(t, name);
}
