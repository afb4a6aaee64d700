using System;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI;

namespace MixingStationMkIII
{
    // Every NPC inventory goes through CapnCook.DoubleInventory once it has started.
    [HarmonyPatch(typeof(NPCInventory), "Start")]
    internal static class CapnCookInventoryPatch
    {
        /// <summary>
        /// Being a postfix, this runs only after the game's own Start has finished.
        /// </summary>
        private static void Postfix(NPCInventory __instance) => CapnCook.DoubleInventory(__instance);
    }

    // Lay out the storage menu for a trade with Cap'n Cook.
    [HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.Open), new Type[] { typeof(IItemSlotOwner), typeof(string), typeof(string), typeof(Il2CppSystem.Action) })]
    internal static class CapnCookTradeLayoutPatch
    {
        private static void Postfix(StorageMenu __instance, string title) => CapnCook.TradeLayout(__instance, title);
    }
    /// <summary>
    /// Open has a second overload with the owner third; patching both applies the trade layout
    /// whichever one a caller uses.
    /// </summary>
    [HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.Open), new Type[] { typeof(string), typeof(string), typeof(IItemSlotOwner), typeof(Il2CppSystem.Action) })]
    internal static class CapnCookTradeLayoutPatch2
    {
        private static void Postfix(StorageMenu __instance, string title) => CapnCook.TradeLayout(__instance, title);
    }
    // Undo the trade layout whenever any storage menu closes.
    [HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.CloseMenu))]
    internal static class CapnCookTradeLayoutRestorePatch
    {
        /// <summary>
        /// This runs for every storage menu that closes, including menus that never got the trade
        /// layout.
        /// </summary>
        private static void Postfix(StorageMenu __instance) => CapnCook.RestoreTradeLayout(__instance);
    }
}
