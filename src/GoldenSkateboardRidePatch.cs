/*
 * After every skateboard equippable Update, the instance is passed to the golden, boost and hover
 * board handlers in turn.
 */
using HarmonyLib;
using Il2CppScheduleOne.Skating;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(Skateboard_Equippable), nameof(Skateboard_Equippable.Update))]
static class GoldenSkateboardRidePatch
{
    static void Postfix(Skateboard_Equippable __instance)
    {
        GoldenSkateboard.OnEquippableUpdate(__instance);
        BoostBoard.OnEquippableUpdate(__instance);
        HoverBoards.OnEquippableUpdate(__instance);
    }
}
