using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII
{
    /// <summary>
    /// Refreshes an MkIII's clock display each time its mixing station's time passes.
    /// </summary>
    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.OnTimePass))]
    internal static class ClockRefreshPatch
    {
        private static void Postfix(MixingStation __instance)
        {
            // Get gives null for a station that is not an MkIII, and a machine may have no Visual;
            // both make this a no-op.
            Machines.Get(__instance)?.Visual?.UpdateClock();
        }
    }
}
