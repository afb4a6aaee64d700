using System;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.GameTime;

namespace MixingStationMkIII;

// Catch up the mod's machines every time the game fast-forwards: sleeping
// and any other time skip. The game reports a skip through
// TimeManager.RpcLogic___OnTimeSkip_Client(int oldTime, int newTime)
// (TimeOfDay clock format: HHmm; the skip can wrap midnight).
[HarmonyPatch]
internal static class TimeSkipPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        typeof(TimeManager).GetMethods(System.Reflection.BindingFlags.Public |
                                       System.Reflection.BindingFlags.NonPublic |
                                       System.Reflection.BindingFlags.Instance)
            .Where(m => m.Name.StartsWith("RpcLogic___OnTimeSkip_Client") &&
                        m.GetParameters().Length == 2);

    private static void Postfix(int oldTime, int newTime)
    {
        try
        {
            // Converts HHmm to minutes since midnight: 2330 becomes 23 * 60 + 30 = 1410.
            static int Minutes(int t) => (t / 100) * 60 + (t % 100);
            // From 2330 to 0615 this gives 375 - 1410 = -1035, and adding 1440 makes 405 minutes.
            int delta = Minutes(newTime) - Minutes(oldTime);
            if (delta < 0) delta += 1440; // wrapped past midnight
            if (delta > 0)
            {
                BrickPressMk2.OnTimeSkip(delta);
                PackagingStationMk3.OnTimeSkip(delta);
            }
            // Runs even when the skip is zero minutes.
            Heisenberg.OnWake();
        }
        catch (Exception e)
        {
            Mod.Log.Warning($"Time skip handling failed: {e.Message}");
        }
    }
}
