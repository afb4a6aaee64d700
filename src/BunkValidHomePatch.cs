/*
 * Harmony postfix on the employee-home validity check; passes the vanilla verdict and reason to
 * BunkBed.AdjustValidity, which can rewrite both.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(EmployeeHome), nameof(EmployeeHome.IsBuildableEntityAValidEmployeeHome))]
static class BunkValidHomePatch
{
    static void Postfix(BuildableItem obj, ref string reason, ref bool __result)
    {
        BunkBed.AdjustValidity(obj, ref __result, ref reason);
    }
}
