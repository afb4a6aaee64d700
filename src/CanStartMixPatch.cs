/*
 * Postfix that replaces the mix-start verdict: stations with a registered machine use its
 * EmployeeCanStart, and others go through BulkItems.VanillaCanStartMix.
 */
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.CanStartMix))]
static class CanStartMixPatch
{
    static void Postfix(MixingStation __instance, ref bool __result)
    {
        var machine = Machines.Get(__instance);
        if (machine != null)
        {
            // This discards the vanilla result entirely.
            __result = machine.EmployeeCanStart(out _);
            return;
        }
        else BulkItems.VanillaCanStartMix(__instance, ref __result);
    }
}
