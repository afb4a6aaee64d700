using HarmonyLib;
using Il2CppScheduleOne.Storage;

namespace MixingStationMkIII
{
    /// <summary>Storage held locally skips the networked paths: SendAccessor sets the accessor
    /// directly, and GetNetworth is skipped. Other storage runs the originals unchanged.</summary>
    [HarmonyPatch(typeof(StorageEntity), nameof(StorageEntity.SendAccessor))]
    static class LocalStorageAccessorPatch
    {
        /// <summary>
        /// For local storage the accessor is set directly. Returning false skips the original, so
        /// no network send happens.
        /// </summary>
        static bool Prefix(StorageEntity __instance, Il2CppFishNet.Object.NetworkObject accessor)
        {
            if (!BunkBed.IsLocalStorage(__instance))
                return true;
            __instance.SetAccessor(accessor);
            return false;
        }
    }

    [HarmonyPatch(typeof(StorageEntity), nameof(StorageEntity.GetNetworth))]
    static class LocalStorageNetworthPatch
    {
        /// <summary>
        /// Returning false skips GetNetworth for local storage, so its result stays at the default
        /// value.
        /// </summary>
        static bool Prefix(StorageEntity __instance) => !BunkBed.IsLocalStorage(__instance);
    }
}
