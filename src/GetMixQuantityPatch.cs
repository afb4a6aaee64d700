/*
 * Overrides the mix quantity the game computes: a MkIII reports what its own EmployeeCanStart
 * check allows, or 0 when that fails, and other stations pass to BulkItems.
 */
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.GetMixQuantity))]
internal static class GetMixQuantityPatch
{
    private static void Postfix(MixingStation __instance, ref int __result)
    {
        var m = Machines.Get(__instance);
        if (m != null)
        {
            __result = m.EmployeeCanStart(out var quantity) ? quantity : 0;
            return;
        }
        BulkItems.VanillaMixQuantity(__instance, ref __result);
    }
}
