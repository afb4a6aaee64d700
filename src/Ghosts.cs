using System;
using HarmonyLib;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(BuildStart_ProceduralGrid), nameof(BuildStart_ProceduralGrid.CreateGhostModel))]
static class GrowLightGhostPatch
{
    static void Postfix(BuildableItemDefinition itemDefinition, ProceduralGridItem? __result)
    {
        // Only custom lights have a spec; stock lights pass through untouched.
        var spec = CustomLights.Get(itemDefinition?.ID);
        if (spec == null || __result == null) return;
        // Errors are logged and swallowed so a failing ghost doesn't break placement.
        try { CustomLights.ApplyToGhost(__result!.gameObject, spec!); }
        catch (Exception e) { Mod.Log.Error($"High-Intensity ghost failed: {e}"); }
    }
}

[HarmonyPatch(typeof(GrowLight), nameof(GrowLight.InitializeProceduralGridItem))]
static class GrowLightInitPatch
{
    static void Postfix(GrowLight __instance, ItemInstance instance)
    {
        // The spec comes from the placed item instance, so only custom lights are changed.
        var spec = CustomLights.Get(instance);
        if (spec != null) CustomLights.Attach(__instance, spec!);
    }
}
