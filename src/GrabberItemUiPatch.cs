/*
 * After the game refreshes a trash grabber's item UI, the UI is passed to TrashGrabbers.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Items;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(TrashGrabberItemUI), nameof(TrashGrabberItemUI.UpdateUI))]
static class GrabberItemUiPatch
{
    static void Postfix(TrashGrabberItemUI __instance) => TrashGrabbers.AfterItemUi(__instance);
}
