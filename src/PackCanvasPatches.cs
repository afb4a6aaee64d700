/*
 * Harmony patches that pass control of the packaging station canvas to PackagingStationMk3
 * whenever the canvas's station is a MkIII one. When the canvas opens, it gets the station's
 * stored mode, its restore and extra-slot setup, and its decoration. Later mode changes are passed
 * back to PackagingStationMk3.SetMode, and the vanilla Begin handler is skipped. UpdateUI and
 * every Update call re-run the decoration, and Close restores the canvas.
 */
using System;
using HarmonyLib;
using S1UI = Il2CppScheduleOne.UI;
using S1 = Il2CppScheduleOne;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(S1UI.Stations.PackagingStationCanvas), nameof(S1UI.Stations.PackagingStationCanvas.Open))]
internal static class PackCanvasOpenPatch
{
    /// <summary>
    /// The flag is raised before the original Open runs, so any SetMode call made inside that Open
    /// returns early in the mode postfix and is not recorded back onto the station.
    /// </summary>
    static void Prefix() => PackagingStationMk3.Opening = true;

    static void Postfix(S1UI.Stations.PackagingStationCanvas __instance)
    {
        // Cleared before the explicit SetMode below, so that call passes through the mode postfix
        // and decorates the canvas.
        PackagingStationMk3.Opening = false;
        var station = __instance?.Station;
        if (!PackagingStationMk3.IsMk3(station)) return;

        // A failure to set the mode is only logged, and the restore and decoration steps still
        // run.
        try { __instance!.SetMode(PackagingStationMk3.ModeOf(station)); }
        catch (Exception e) { Mod.Log.Warning("Packaging MkIII mode: " + e.Message); }

        PackagingStationMk3.RestoreCanvas(__instance!);
        PackagingStationMk3.ExtraSlotUis(__instance!);
        PackagingStationMk3.DecorateCanvas(__instance!);
    }
}

[HarmonyPatch(typeof(S1UI.Stations.PackagingStationCanvas), nameof(S1UI.Stations.PackagingStationCanvas.SetMode))]
internal static class PackCanvasModePatch
{
    static void Postfix(S1UI.Stations.PackagingStationCanvas __instance, S1.ObjectScripts.PackagingStation.EMode mode)
    {
        if (PackagingStationMk3.Opening) return;
        if (PackagingStationMk3.IsMk3(__instance?.Station))
        {
            PackagingStationMk3.SetMode(__instance!.Station, mode);
            PackagingStationMk3.DecorateCanvas(__instance);
        }
    }
}

[HarmonyPatch(typeof(S1UI.Stations.PackagingStationCanvas), nameof(S1UI.Stations.PackagingStationCanvas.BeginButtonPressed))]
internal static class PackCanvasBeginPatch
{
    /// <summary>
    /// Returning false skips the original handler for MkIII stations. Any other station runs it as
    /// normal.
    /// </summary>
    static bool Prefix(S1UI.Stations.PackagingStationCanvas __instance)
        => !PackagingStationMk3.IsMk3(__instance?.Station);
}

[HarmonyPatch(typeof(S1UI.Stations.PackagingStationCanvas), nameof(S1UI.Stations.PackagingStationCanvas.UpdateUI))]
internal static class PackCanvasUiPatch
{
    static void Postfix(S1UI.Stations.PackagingStationCanvas __instance)
        => PackagingStationMk3.DecorateCanvas(__instance);
}

[HarmonyPatch(typeof(S1UI.Stations.PackagingStationCanvas), nameof(S1UI.Stations.PackagingStationCanvas.Update))]
internal static class PackCanvasUpdatePatch
{
    static void Postfix(S1UI.Stations.PackagingStationCanvas __instance)
        => PackagingStationMk3.DecorateCanvas(__instance);
}

[HarmonyPatch(typeof(S1UI.Stations.PackagingStationCanvas), nameof(S1UI.Stations.PackagingStationCanvas.Close))]
internal static class PackCanvasClosePatch
{
    static void Postfix(S1UI.Stations.PackagingStationCanvas __instance)
        => PackagingStationMk3.RestoreCanvas(__instance);
}
