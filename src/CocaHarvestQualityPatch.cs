using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using CPlant = Il2CppScheduleOne.Growing.CocaPlant;

namespace MixingStationMkIII;

#region Patches

/// <summary>
/// Lets the custom soils raise the quality of harvested coca.
/// </summary>
[HarmonyPatch(typeof(CPlant), nameof(CPlant.GetHarvestedProduct))]
internal static class CocaHarvestQualityPatch
{
    private static void Postfix(CPlant __instance, ItemInstance __result)
    {
        // As a postfix this receives the product the game has already built, for BoostQuality to
        // work on.
        CustomSoils.BoostQuality(__instance, __result);
    }
}

#endregion
