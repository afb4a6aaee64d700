/*
 * Edits a MkIII station's save data after the game builds it: the base data's MkIII item ID is
 * swapped for the source item's, and the machine's own state is added as JSON; failures are only
 * logged.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.GetSaveData))]
internal static class GetSaveDataPatch
{
    private static void Postfix(MixingStation __instance, Il2CppScheduleOne.Persistence.Datas.DynamicSaveData __result)
    {
        try
        {
            var m = Machines.Get(__instance);
            if (m == null || __result == null) return;
            __result.BaseData = __result.BaseData?.Replace(MkIIIItem.Id, MkIIIItem.SourceId);
            __result.AddData(SaveKeys.AdditionalDataName, m.ToJson());
        }
        catch (Exception e) { Mod.Log.Error($"MkIII save failed: {e}"); }
    }
}
