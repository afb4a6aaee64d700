using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.ObjectScripts;
using MixingStationMkIII.Model;

namespace MixingStationMkIII
{
    //Build the slots only after the scene position, so the build checks see their real footprint
    [HarmonyPatch(typeof(PlaceableStorageEntity), nameof(PlaceableStorageEntity.InitializeGridItem))]
    internal static class StorageRackInitPatch
    {
        private static void Prefix(PlaceableStorageEntity __instance, Il2CppScheduleOne.ItemFramework.ItemInstance instance)
        {
            // Only items that have a RackSpec are changed; a null instance gives a null id here.
            RackSpec spec = StorageRacks.Get(instance?.ID);
            if (spec != null) StorageRacks.PrepareShape(__instance.gameObject, spec);   //scale+collider before vanilla aims edges at this object
        }

        /// <summary>
        /// Setup runs after vanilla InitializeGridItem has finished, with the shape from the prefix
        /// already applied.
        /// </summary>
        private static void Postfix(PlaceableStorageEntity __instance, Il2CppScheduleOne.ItemFramework.ItemInstance instance)
        {
            RackSpec spec = StorageRacks.Get(instance?.ID);
            if (spec != null) StorageRacks.Setup(__instance, spec);
        }
    }
}
