/*
 * Harmony postfixes that restyle the build-mode placement ghost for the mod's custom buildables.
 * Procedural-grid ghosts (grow lights) and grid ghosts are patched separately. Each one looks up
 * the item definition's ID in the mod's catalogues and passes the new ghost to the matching
 * ApplyToGhost. GhostMaterialPatch runs after the game's ApplyMaterial and repaints the mod's
 * extra model children with the same material. Without it, those children would keep their normal
 * look on a tinted ghost. Exceptions are logged rather than allowed to escape into the game's
 * build code.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MixingStationMkIII.Model;
using UnityEngine;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(BuildStart_ProceduralGrid), nameof(BuildStart_ProceduralGrid.CreateGhostModel))]
static class GrowLightGhostPatch
{
    static void Postfix(BuildableItemDefinition itemDefinition, ProceduralGridItem? __result)
    {
        var spec = CustomLights.Get(itemDefinition?.ID);
        // Nothing happens when the definition is not a custom light or the game produced no ghost.
        if (spec == null || __result == null) return;
        try { CustomLights.ApplyToGhost(__result.gameObject, spec); }
        catch (Exception e) { Mod.Log.Error($"High-Intensity ghost failed: {e}"); }
    }
}

[HarmonyPatch(typeof(GrowLight), nameof(GrowLight.InitializeProceduralGridItem))]
static class GrowLightInitPatch
{
    static void Postfix(GrowLight __instance, ItemInstance instance)
    {
        // The lookup here is by the placed item instance rather than by a definition ID, so a
        // light is attached only when that instance resolves to a spec.
        var spec = CustomLights.Get(instance);
        if (spec != null) CustomLights.Attach(__instance, spec);
    }
}

[HarmonyPatch(typeof(BuildStart_Grid), nameof(BuildStart_Grid.CreateGhostModel))]
internal static class GhostPatch
{
    private static void Postfix(BuildableItemDefinition itemDefinition, GridItem __result)
    {
        if (itemDefinition == null || __result == null) return;
        try
        {
            // The checks run in this fixed order and each match returns. An ID found in an earlier
            // catalogue is never offered to a later one.
            if (itemDefinition.ID == MkIIIItem.Id)
            {
                MkIIIVisual.ApplyToGhost(__result.gameObject);
                return;
            }
            if (itemDefinition.ID == BunkBed.Id)
            {
                BunkBed.ApplyToGhost(__result.gameObject);
                return;
            }
            var pot = CustomPots.Get(itemDefinition.ID);
            if (pot != null)
            {
                CustomPots.ApplyToGhost(__result.gameObject, pot);
                return;
            }
            var station = StationItems.Get(itemDefinition.ID);
            if (station != null)
            {
                StationItems.ApplyToGhost(__result.gameObject, station);
                return;
            }
            var rack = StorageRacks.Get(itemDefinition.ID);
            if (rack != null)
            {
                StorageRacks.ApplyToGhost(__result.gameObject, rack);
                return;
            }
            var bin = TrashBins.Get(itemDefinition.ID);
            if (bin != null) TrashBins.ApplyToGhost(__result.gameObject, bin);
        }
        catch (Exception e) { Mod.Log.Error($"Ghost model failed: {e}"); }
    }
}

[HarmonyPatch(typeof(BuildManager), nameof(BuildManager.ApplyMaterial))]
internal static class GhostMaterialPatch
{
    private static void Postfix(GameObject obj, Material mat)
    {
        if (obj == null || mat == null) return;
        // Each listed path is searched below obj, and paths that are absent on this object are
        // skipped.
        foreach (var path in new[] { "MkIII Model", "Custom Light Model", "SM Model", "Model/SM Model" })
        {
            var model = obj.transform.Find(path);
            if (model == null) continue;
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                // A fresh array of the same length is filled with mat in every slot, so
                // multi-material renderers are covered. It is assigned back whole because the
                // array read from sharedMaterials is a copy.
                var mats = new Il2CppReferenceArray<Material>(r.sharedMaterials.Length);
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
            }
        }
    }
}
