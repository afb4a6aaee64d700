/*
 * Harmony postfixes route game events to DealerStation: a storage entity initialised from the
 * dealer station item gets set up, and every storage menu open or close is reported to it.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(PlaceableStorageEntity), nameof(PlaceableStorageEntity.InitializeGridItem))]
internal static class DealerStationInitPatch
{
    private static void Postfix(PlaceableStorageEntity __instance, ItemInstance instance)
    {
        if (instance?.ID == StationItems.DealerStationId)
        {
            DealerStation.Setup(__instance);
        }
    }
}

[HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.CloseMenu))]
internal static class DealerStationMenuClosePatch
{
    private static void Postfix() => DealerStation.CloseUi();
}

/// <summary>
/// The type array picks the Open overload taking a StorageEntity and an Il2Cpp Action; other Open
/// overloads stay unpatched.
/// </summary>
[HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.Open), new Type[] { typeof(StorageEntity), typeof(Il2CppSystem.Action) })]
internal static class DealerStationMenuOpenPatch
{
    private static void Postfix(StorageMenu __instance, StorageEntity entity) => DealerStation.OnMenuOpened(__instance, entity);
}
