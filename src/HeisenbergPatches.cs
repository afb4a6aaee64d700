using HarmonyLib;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII
{
    [HarmonyPatch(typeof(Il2CppScheduleOne.Employees.Employee), "UpdateBehaviour")]
    internal static class HeisenbergIdlePatch
    {
        private static bool Prefix(Il2CppScheduleOne.Employees.Employee __instance)
            => !Heisenberg.IsWaiting(__instance);
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.Dialogue.DialogueController), "Interacted")]
    internal static class HeisenbergTalkPatch
    {
        private static bool Prefix(Il2CppScheduleOne.Dialogue.DialogueController __instance)
            => !Heisenberg.TryStartConversation(__instance);
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.ObjectScripts.LabOven), "SendCookOperation")]
    internal static class HeisenbergOvenPatch
    {
        private static void Prefix(Il2CppScheduleOne.ObjectScripts.LabOven __instance, Il2CppScheduleOne.ObjectScripts.OvenCookOperation operation)
        {
            // Walter's batches are Heavenly regardless of his own skill.
            if (operation != null && Heisenberg.CookedByHeisenberg(__instance.NPCUserObject))
            {
                operation.IngredientQuality = Il2CppScheduleOne.ItemFramework.EQuality.Heavenly;
            }
        }
    }
}
