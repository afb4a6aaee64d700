/*
 * The game's EjectTrash is bracketed by two TrashGrabbers calls on the same grabber, one before it
 * runs and one after.
 */
using HarmonyLib;
using Il2CppScheduleOne.Equipping;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(Equippable_TrashGrabber), nameof(Equippable_TrashGrabber.EjectTrash))]
static class GrabberEjectPatch
{
    static void Prefix(Equippable_TrashGrabber __instance) => TrashGrabbers.BeforeEject(__instance);
    static void Postfix(Equippable_TrashGrabber __instance) => TrashGrabbers.AfterEject(__instance);
}
