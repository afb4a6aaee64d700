using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.UI;

namespace MixingStationMkIII
{
    //put the player inventory/cash back up the moment the menu closes, so anything triggered out of it - building a custom rack, for example - never sees it gone
    [HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.CloseMenu))]
    internal static class StorageMenuRestorePatch
    {
        /// <summary>
        /// Postfix, so it runs after vanilla CloseMenu has finished. It is called for every storage
        /// menu close, custom rack or not.
        /// </summary>
        private static void Postfix(StorageMenu __instance)
        {
            StorageRacks.RestoreMenu(__instance);
        }
    }
}
