using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;

namespace MixingStationMkIII
{
    // The done sound only plays when the station ends.
    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.MixingDone))]
    internal static class StageDoneSoundPatch
    {
        private static bool Prefix(MixingStation __instance)
        {
            Machine m = Machines.Get(__instance);
            // With no tracked machine, a stopped machine or the finishing stage, vanilla
            // MixingDone runs and plays its sound.
            if (m == null || !m.Running || m.IsFinishingStage) return true; //normal sound on the last stage
            // Between stages, listeners still get onMixDone, and returning false skips the vanilla
            // body.
            __instance.onMixDone?.Invoke();
            return false;
        }
    }
}
