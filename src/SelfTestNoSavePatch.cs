using HarmonyLib;
using Il2CppScheduleOne.Persistence;

namespace MixingStationMkIII
{
    /// <summary>
    /// Skips the game's save once a self-test has started in this session, so the save folder
    /// stays as it was for the whole run.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), "Save", typeof(string))]
    internal static class SelfTestNoSavePatch
    {
        /// <summary>
        /// Returning false skips SaveManager.Save; since Started never resets, every save after the
        /// first test in a session is skipped.
        /// </summary>
        private static bool Prefix()
        {
            if (!SelfTest.Started) return true;
            Mod.Log.Msg("SELFTEST: the game's save skipped (a self-test ran in this session).");
            return false;
        }
    }
}
