using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

/// <summary>A MkIII going away drops its visual and its record, and warns
/// if its extra slots still held something.</summary>
[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.Destroy))]
internal static class DestroyPatch
{
    private static void Prefix(MixingStation __instance)
    {
        var machine = Machines.Get(__instance);
        // Only stations tracked as MkIII are handled. Any other mixing station is left alone.
        if (machine == null)
            return;
        // This only warns. The prefix returns nothing, so the destroy always goes ahead.
        if (!machine.ExtraSlotsEmpty)
            Mod.Log.Warning("MkIII " + machine.Guid + " destroyed while holding items.");
        machine.Visual?.Detach();
        Machines.Remove(__instance);
    }
}
