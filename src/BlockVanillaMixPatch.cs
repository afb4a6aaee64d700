using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII;

/// <summary>
/// Stations the mod runs itself only send the mod's own mixing operation;
/// stock stations keep the vanilla one.
/// </summary>
[HarmonyPatch(typeof(MixingStation), "SendMixingOperation")]
internal static class BlockVanillaMixPatch
{
    /// <summary>
    /// Returning false skips the stock send. On mod-run stations, only the mod's own send passes,
    /// while Machine.SendingOwnMix is set.
    /// </summary>
    private static bool Prefix(MixingStation __instance) =>
        Machine.SendingOwnMix || Machines.Get(__instance) == null;
}
