using HarmonyLib;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Growing;

namespace MixingStationMkIII
{
    [HarmonyPatch(typeof(TrashContainerVisuals), nameof(TrashContainerVisuals.UpdateVisuals))]
    internal static class TrashPileVisualsPatch
    {
        /// <summary>
        /// Runs after the game's redraw, so this sizing wins.
        /// </summary>
        static void Postfix(TrashContainerVisuals __instance)
        {
            TrashBins.FitPile(__instance);
        }
    }

    [HarmonyPatch(typeof(WeedPlant), nameof(WeedPlant.GetHarvestedProduct))]
    internal static class WeedHarvestQualityPatch
    {
        /// <summary>
        /// Runs after harvest; __result is the product the game returned.
        /// </summary>
        static void Postfix(WeedPlant __instance, Il2CppScheduleOne.ItemFramework.ItemInstance __result)
        {
            CustomSoils.BoostQuality(__instance, __result);
        }
    }
}
