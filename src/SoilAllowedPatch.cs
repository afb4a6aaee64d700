using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;

namespace MixingStationMkIII
{
    //custom grow containers say "i dont allow these custom soils" even when they should, fix that
    [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.IsSoilAllowed))]
    internal static class SoilAllowedPatch
    {
        private static void Postfix(GrowContainer __instance, SoilDefinition soil, ref bool __result)
        {
            // This only widens the answer, never narrows it: a custom soil passes only when the
            // container restricts soils at all. A null or empty AllowedSoils is left to vanilla.
            if (!__result && CustomSoils.IsCustom(soil) && __instance.AllowedSoils != null && __instance.AllowedSoils.Length > 0) __result = true;
        }
    }
}
