/*
 * Postfix on the generic pick-up check that refuses pickup of a mixing station whose registered
 * machine is running or has items in its extra slots.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.CanBePickedUp))]
static class CanBePickedUpPatch
{
    static void Postfix(BuildableItem __instance, ref string reason, ref bool __result)
    {
        if (!__result) return;
        // Every buildable hits this patch, so non-stations cast to null and pass unchanged.
        var station = __instance.TryCast<MixingStation>();
        Machine machine = station == null ? null : Machines.Get(station);
        if (machine == null) return;

        if (machine.Running || !machine.ExtraSlotsEmpty)
        {
            __result = false;
            reason = machine.Running ? "The MkIII is mixing" : "Empty the MkIII ingredient slots first";
        }
    }
}
