using HarmonyLib;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace MixingStationMkIII;

/// <summary>
/// Lets botanists recognise the mod's custom soils when they work out which
/// items a grow container can take.
/// </summary>
[HarmonyPatch(typeof(AddSoilToGrowContainerBehaviour), nameof(AddSoilToGrowContainerBehaviour.GetRequiredItemSuitableIDs))]
internal static class BotanistSoilsPatch
{
    /// <summary>
    /// Runs before the suitable IDs are gathered, so the container already accepts the custom
    /// soils.
    /// </summary>
    private static void Prefix(GrowContainer growContainer) => CustomSoils.AllowIn(growContainer);
}
