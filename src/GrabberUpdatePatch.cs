/*
 * After the game's own Update, each trash grabber is passed to TrashGrabbers every update.
 */
using HarmonyLib;
using Il2CppScheduleOne.Equipping;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.Update))]
static class GrabberUpdatePatch
{
    static void Postfix(Equippable_TrashGrabber __instance) => TrashGrabbers.AfterUpdate(__instance);
}
