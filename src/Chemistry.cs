using System;
using HarmonyLib;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace MixingStationMkIII;

#region Chemist behaviours

/// <summary>
/// On an MkIII station, whether a Chemist may start a cook is the machine's decision.
/// </summary>
[HarmonyPatch(typeof(StartMixingStationBehaviour), nameof(StartMixingStationBehaviour.CanCookStart))]
internal static class ChemistCanCookPatch
{
    private static void Postfix(StartMixingStationBehaviour __instance, ref bool __result)
    {
        // A station that is not an MkIII (Get returns null) keeps the game's own answer.
        var machine = Machines.Get(__instance.targetStation);
        if(machine != null)
            __result = machine.EmployeeCanStart(out _);
    }
}

/// <summary>
/// The server's RpcLogic start of a Chemist's cook: on an MkIII the machine starts its recipe
/// itself and the behaviour ends.
/// </summary>
[HarmonyPatch(typeof(StartMixingStationBehaviour), nameof(StartMixingStationBehaviour.RpcLogic___StartCook_2166136261))]
internal static class ChemistRpcStartCookPatch
{
    /// <summary>
    /// Returning false skips the game's RpcLogic for MkIII stations; every other station returns
    /// true and runs it unchanged.
    /// </summary>
    private static bool Prefix(StartMixingStationBehaviour __instance)
    {
        var machine = Machines.Get(__instance.targetStation);
        if(machine == null) return true;
        try
        {
            // Begin returns a reason when it refuses and null when the recipe started; either way
            // the Chemist's behaviour is ended.
            if(machine.Begin(machine.Recipe, false) is { } reason)
                Mod.Log.Msg($"MkIII {machine.Guid}: employee could not start: {reason}");
            else
                Mod.Log.Msg($"MkIII {machine.Guid}: started by a Chemist.");
            __instance.StopCook();
            __instance.Deactivate();
        }
        catch(Exception ex) { Mod.Log.Error($"MkIII employee start failed: {ex}"); }
        // False is returned even after an exception, so the game's own cook never runs on an
        // MkIII.
        return false;
    }
}

/// <summary>
/// The same for StartCook: on an MkIII the machine starts its recipe and the behaviour ends.
/// </summary>
[HarmonyPatch(typeof(StartMixingStationBehaviour), nameof(StartMixingStationBehaviour.StartCook))]
internal static class ChemistStartCookPatch
{
    private static bool Prefix(StartMixingStationBehaviour __instance)
    {
        var machine = Machines.Get(__instance.targetStation);
        if(machine == null) return true;
        try
        {
            // Unlike the RPC path, a successful start is not logged here.
            if(machine.Begin(machine.Recipe, false) is { } reason)
                Mod.Log.Msg($"MkIII {machine.Guid}: employee could not start: {reason}");
            __instance.StopCook();
            __instance.Deactivate();
        }
        catch(Exception ex) { Mod.Log.Error($"MkIII employee start failed: {ex}"); }
        return false;
    }
}

#endregion
