/*
 * Hooks the game's home assignment into the bunk bed with Harmony. A postfix on every home
 * assignment lets the bunk show or hide its upper briefcase, and each job configuration's
 * HomeChanged gets a prefix that records who held each bunk and a postfix that settles the change.
 * Exceptions are logged and kept out of the game's call.
 */
using HarmonyLib;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;

namespace MixingStationMkIII;

/// <summary>Passes every employee home assignment on to the bunk bed.</summary>
[HarmonyPatch(typeof(EmployeeHome), nameof(EmployeeHome.SetAssignedEmployee))]
internal static class BunkHomeAssignedPatch
{
    private static void Postfix(EmployeeHome __instance, Employee? employee)
    {
        try { BunkBed.HomeAssigned(__instance, employee); }
        catch (System.Exception e) { Mod.Log.Error($"Bunk Bed home update failed: {e}"); }
    }
}

/// <summary>
/// Each job configuration's home change: the bunk's state is captured
/// before and settled after (<see cref="BunkBed.AfterHomeChanged"/>).
/// </summary>
[HarmonyPatch]
internal static class BunkHomeChangedPatch
{
    private static System.Collections.Generic
        .IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(BotanistConfiguration), "HomeChanged");
        yield return AccessTools.Method(typeof(ChemistConfiguration), "HomeChanged");
        yield return AccessTools.Method(typeof(PackagerConfiguration), "HomeChanged");
        yield return AccessTools.Method(typeof(CleanerConfiguration), "HomeChanged");
    }

    /// <summary>
    /// Harmony passes this out state to the postfix of the same call; for a vanilla bed it is
    /// default, so AfterHomeChanged returns at once.
    /// </summary>
    private static void Prefix(BuildableItem? newItem, out BunkBed.AssignState __state) =>
        __state = BunkBed.Capture(newItem);

    private static void Postfix(EntityConfiguration __instance,
        BunkBed.AssignState __state)
    {
        // Runs after the game has put the employee in the bed's own home, which AfterHomeChanged
        // reads as the new pick.
        try { BunkBed.AfterHomeChanged(__instance, __state); }
        catch (System.Exception e)
        {
            Mod.Log.Error($"Bunk Bed assignment failed: {e}");
        }
    }
}
