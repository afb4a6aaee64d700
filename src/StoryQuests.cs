/*
 * Brings the two story quests up to the stage given by the counters heis and cap, and shows a
 * running mix's minutes on the station's screen. Sync walks each quest's entries in order, begins
 * and completes them as the counters allow, and only starts on the cook quest once heis reaches 3.
 * The Harmony postfix runs after the game's own screen update, so its label text or screen
 * shutdown wins.
 */
using System;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppTMPro;
using MelonLoader;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>Brings the two story quests in line with the progress of the save.</summary>
internal static class StoryQuests
{
    /// <summary>
    /// Only the two known quest types have a State here; any other quest counts as Inactive, so
    /// Active and Done are false for it.
    /// </summary>
    private static QuestState StateOf(Quest q)
    {
        if (q is SayHisNameQuest say) return say.State;
        if (q is ACertainCookQuest cook) return cook.State;
        return QuestState.Inactive;
    }

    private static bool Active(Quest? q) => q != null && StateOf(q) == QuestState.Active;

    private static bool Done(Quest? q) => q != null && StateOf(q) == QuestState.Completed;

    /// <summary>
    /// Relies on the enum order: any state above Inactive counts as started.
    /// </summary>
    private static bool Started(QuestEntry? e) => e != null && e.State > QuestState.Inactive;

    private static T? Ensure<T>(T? existing) where T : Quest
    {
        if (existing != null) return existing;
        try
        {
            // On failure the quest stays null, and the caller's null checks skip it.
            return (T)QuestManager.CreateQuest(typeof(T), null);
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Quest " + typeof(T).Name + ": " + e.Message);
            return default;
        }
    }

    public static void Sync(int heis, int cap)
    {
        try
        {
            if (heis >= 1)
            {
                var say = SayHisNameQuest.Instance;
                // A missing quest is only created while heis is below 3. At 3 or more, a missing
                // quest is skipped but the cook quest is still handled.
                if (say == null && heis < 3) say = Ensure<SayHisNameQuest>(say);
                if (say != null && !Done(say))
                {
                    if (!Active(say)) say.Begin();
                    if (!Started(say.Meet)) say.Meet.Begin();
                    // Checking Meet's state keeps later syncs at heis 2 or more from completing
                    // Meet and beginning Meth again.
                    if (heis >= 2 && say.Meet.State != QuestState.Completed)
                    {
                        say.Meet.Complete();
                        say.Meth.Begin();
                    }
                    if (heis >= 3)
                    {
                        say.Meth.Complete();
                        say.Hire.Complete();
                        say.Complete();
                    }
                }
            }
            // The cook quest follows on only after the first quest's stage 3.
            if (heis < 3) return;

            var cook = ACertainCookQuest.Instance;
            // Same pattern as above, driven by cap: 1 completes Find and begins Recruit, 2
            // finishes the quest.
            if (cook == null && cap < 2) cook = Ensure<ACertainCookQuest>(cook);
            if (cook != null && !Done(cook))
            {
                if (!Active(cook)) cook.Begin();
                if (!Started(cook.Find)) cook.Find.Begin();
                if (cap >= 1 && cook.Find.State != QuestState.Completed)
                {
                    cook.Find.Complete();
                    cook.Recruit.Begin();
                }
                if (cap >= 2)
                {
                    cook.Recruit.Complete();
                    cook.Complete();
                }
            }
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Story quests: " + e.Message);
        }
    }
}

/// <summary>Shows the minutes left of a running mix on the station's screen and turns the screen
/// off while a finished mix waits for its name.</summary>
[HarmonyLib.HarmonyPatch(typeof(MixingStationMk2), nameof(MixingStationMk2.UpdateScreen))]
internal static class TabletScreenPatch
{
    private static void Postfix(MixingStationMk2 __instance)
    {
        var machine = Machines.Get(__instance);
        if (machine == null || __instance.ProgressLabel == null) return;
        if (machine.Running && !machine.AwaitingName && __instance.CurrentMixOperation != null && !__instance.IsMixingDone)
        {
            // MinutesLeft is clamped so the label never shows a negative count.
            __instance.ProgressLabel.text = $"{Math.Max(0, machine.MinutesLeft())} mins remaining";
            return;
        }
        // A finished or waiting mix turns the screen off instead of keeping the game's label.
        if (machine.AwaitingName || (!machine.Running && __instance.CurrentMixOperation != null && __instance.IsMixingDone))
            __instance.DisableScreen();
    }
}
