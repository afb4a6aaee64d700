/*
 * The prefix may rewrite the equip asset path before the avatar loads it. Its return value travels
 * in __state, and the postfix runs only when that value is non-null.
 */
using HarmonyLib;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(Avatar), nameof(Avatar.SetEquippable))]
static class GrabberAvatarPatch
{
    static void Prefix(ref string assetPath, out string? __state)
        => __state = TrashGrabbers.BeforeAvatarEquip(ref assetPath);

    static void Postfix(string? __state, AvatarEquippable __result)
    {
        if (__state != null) TrashGrabbers.AfterAvatarEquip(__state, __result);
    }
}
