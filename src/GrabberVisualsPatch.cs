/*
 * After the game's RefreshVisuals has run, TrashGrabbers gets each grabber to apply its own visual
 * changes.
 */
using HarmonyLib;
using Il2CppScheduleOne.Equipping;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.RefreshVisuals))]
static class GrabberVisualsPatch
{
    static void Postfix(Equippable_TrashGrabber __instance) => TrashGrabbers.AfterRefreshVisuals(__instance);
}
