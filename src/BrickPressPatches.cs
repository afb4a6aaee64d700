/*
 * Harmony patches that route brick press canvas events to BrickPressMk2. For Mk2 presses the begin
 * button is blocked. On close the canvas is restored; on open it is restored, given extra slot UIs
 * and decorated. Decoration is redone after each UpdateUI and Update, and a press placed from the
 * Mk2 item is attached as a Mk2 press.
 */
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Stations;

namespace MixingStationMkIII;

/// <summary>The Mk2 press handles its own pressing; the stock begin button does nothing on it.</summary>
[HarmonyPatch(typeof(BrickPressCanvas), "BeginButtonPressed")]
internal static class BrickPressBeginPatch
{
    /// <summary>
    /// Returning false skips the stock handler, so only Mk2 presses are blocked; a null canvas
    /// hands IsMk2 a null press.
    /// </summary>
    private static bool Prefix(BrickPressCanvas __instance) => !BrickPressMk2.IsMk2(__instance?.Press);
}

[HarmonyPatch(typeof(BrickPressCanvas), "Close")]
internal static class BrickPressCanvasClosePatch
{
    private static void Postfix(BrickPressCanvas __instance) => BrickPressMk2.RestoreCanvas(__instance);
}

[HarmonyPatch(typeof(BrickPressCanvas), "Open")]
internal static class BrickPressCanvasOpenPatch
{
    private static void Postfix(BrickPressCanvas __instance)
    {
        // Restores first so that the extra slots and decoration are added to a canvas reset from
        // any earlier Mk2 session.
        BrickPressMk2.RestoreCanvas(__instance);
        BrickPressMk2.ExtraSlotUis(__instance);
        BrickPressMk2.DecorateCanvas(__instance);
    }
}

[HarmonyPatch(typeof(BrickPressCanvas), "UpdateUI")]
internal static class BrickPressCanvasUiPatch
{
    private static void Postfix(BrickPressCanvas __instance) => BrickPressMk2.DecorateCanvas(__instance);
}

[HarmonyPatch(typeof(BrickPressCanvas), "Update")]
internal static class BrickPressCanvasUpdatePatch
{
    private static void Postfix(BrickPressCanvas __instance) => BrickPressMk2.DecorateCanvas(__instance);
}

/// <summary>A press placed from the Mk2 item becomes a Mk2 press.</summary>
[HarmonyPatch(typeof(BrickPress), "InitializeGridItem")]
internal static class BrickPressInitPatch
{
    private static void Postfix(BrickPress __instance, ItemInstance instance)
    {
        // Only the placed item's ID decides this; presses from any other item stay stock.
        if (instance?.ID == StationItems.BrickPressId)
            BrickPressMk2.Attach(__instance);
    }
}
