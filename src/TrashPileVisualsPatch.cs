/*
 * As a Harmony postfix, hands each TrashContainerVisuals to TrashBins.FitPile right after its
 * UpdateVisuals finishes.
 */
using HarmonyLib;
using Il2CppScheduleOne.Trash;

namespace MixingStationMkIII
{
    [HarmonyPatch(typeof(TrashContainerVisuals), nameof(TrashContainerVisuals.UpdateVisuals))]
    internal static class TrashPileVisualsPatch
    {
        static void Postfix(TrashContainerVisuals __instance)
        {
            TrashBins.FitPile(__instance);
        }
    }
}
