/*
 * Harmony postfix that blocks destroying a mixing station with a registered machine while it runs
 * or its extra ingredient slots hold items.
 */
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.CanBeDestroyed))]
static class CanBeDestroyedPatch
{
    static void Postfix(MixingStation __instance, ref string reason, ref bool __result)
    {
        var machine = Machines.Get(__instance);
        // Vanilla refusals keep their own reason.
        if (!__result || machine == null) return;

        if (machine.Running || !machine.ExtraSlotsEmpty)
        {
            __result = false;
            reason = machine.Running ? "The MkIII is mixing" : "Empty the MkIII ingredient slots first";
        }
    }
}
