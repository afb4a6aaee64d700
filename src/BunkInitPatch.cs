using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

/// <summary>Sets up a placed bunk bed when its grid item is initialized.</summary>
[HarmonyPatch(typeof(PlaceableStorageEntity), nameof(PlaceableStorageEntity.InitializeGridItem))]
internal static class BunkInitPatch
{
    /// <summary>
    /// As a postfix this runs after the game's own initialization. Vanilla beds pass through
    /// unchanged.
    /// </summary>
    private static void Postfix(PlaceableStorageEntity __instance, ItemInstance instance)
    {
        if (BunkBed.IsBunk(instance)) BunkBed.Setup(__instance);
    }
}
