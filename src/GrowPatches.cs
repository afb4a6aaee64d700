/*
 * Harmony hooks for plants and pots: before a plant's Awake runs, BudSites.Expand is applied to
 * it, and after a pot's grid initialisation, any CustomPots spec matching the placed item's ID is
 * attached.
 */
using HarmonyLib;
using S1 = Il2CppScheduleOne;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(S1.Growing.Plant), nameof(S1.Growing.Plant.Awake))]
internal static class PlantBudSitesPatch
{
    static void Prefix(S1.Growing.Plant __instance) => BudSites.Expand(__instance);
}

[HarmonyPatch(typeof(S1.ObjectScripts.Pot), nameof(S1.ObjectScripts.Pot.InitializeGridItem))]
internal static class PotInitPatch
{
    static void Postfix(S1.ObjectScripts.Pot __instance, S1.ItemFramework.ItemInstance instance)
    {
        var spec = CustomPots.Get(instance?.ID);
        if (spec != null)
            CustomPots.Attach(__instance, spec);
    }
}
