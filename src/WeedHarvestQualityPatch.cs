/*
 * Runs after WeedPlant.GetHarvestedProduct and hands the plant and its harvested item to
 * CustomSoils.BoostQuality.
 */
using HarmonyLib;
using Il2CppScheduleOne.Growing;

namespace MixingStationMkIII
{
    [HarmonyPatch(typeof(WeedPlant), nameof(WeedPlant.GetHarvestedProduct))]
    internal static class WeedHarvestQualityPatch
    {
        /// <summary>
        /// Harmony fills these parameters by name with the patched plant and the original method's
        /// return value.
        /// </summary>
        static void Postfix(WeedPlant __instance, Il2CppScheduleOne.ItemFramework.ItemInstance __result)
        {
            CustomSoils.BoostQuality(__instance, __result);
        }
    }
}
