/*
 * Skips the mixing station's start handling on every stage but the first of a running machine,
 * while still raising the station's start event.
 */
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;

namespace MixingStationMkIII
{
    // The start sound only plays at the very beginning
    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.MixingStart))]
    internal static class StageStartSoundPatch
    {
        private static bool Prefix(MixingStation __instance)
        {
            Machine m = Machines.Get(__instance);
            // Untracked stations, machines that aren't running, and the first stage all fall
            // through to the original method.
            if (m == null || !m.Running || m.IsFirstStage) return true;
            __instance.onMixStart?.Invoke();
            // Returning false skips the original MixingStart.
            return false;
        }
    }
}
