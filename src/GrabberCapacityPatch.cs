/*
 * After the game's GetCapacity, TrashGrabbers may change the capacity returned for this grabber,
 * by reference.
 */
using HarmonyLib;
using Il2CppScheduleOne.Equipping;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.GetCapacity))]
static class GrabberCapacityPatch
{
    static void Postfix(Equippable_TrashGrabber __instance, ref int __result)
        => TrashGrabbers.AfterGetCapacity(__instance, ref __result);
}
