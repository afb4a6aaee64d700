/*
 * Runs a scripted chemist character who texts the player, asks for Premium meth, then can be hired
 * for a fee and rehired after firing. A per-save Stage value, cached in a dictionary and written
 * to a text file, drives everything. Update is the per-frame driver: it sends queued texts,
 * watches his dialogue for story nodes, and once a second spawns, maintains, keeps or relocates
 * his employee body. Dialogue is rebuilt each time he is talked to. OnChoice records the chosen
 * property, and WatchConversation charges the fee and hires him when the matching nodes are
 * reached. Harmony patches feed firings and cook operations back into this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MixingStationMkIII;

/// <summary>Heisenberg, an NPC chemist. He texts from an unknown number, asks for twenty units of your own Premium
/// meth, and once he's satisfied he can be hired for a sign-on fee and a daily wage. If you let him go he's back at
/// the same spot, on the same terms. His stage is kept per save.</summary>
internal static partial class Heisenberg
{
    public const string NpcId = "sm_heisenberg";
    public const float Wage = 600f;
    public const float Fee = 10000f;
    public const float Speed = 1.5f;
    public const int MethNeeded = 20;

    /// <summary>
    /// Fixed world position where he waits; Ground drops it onto whatever floor is below before it
    /// is used.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(53.33f, 1.07f, 85.53f);
    /// <summary>
    /// Yaw of 224 degrees around the vertical axis, used for both his waiting pose and the
    /// direction of his exit walk.
    /// </summary>
    private static readonly Quaternion Facing = Quaternion.Euler(0f, 224f, 0f);

    private static readonly string[] Intro =
    {
        "I've heard you're producing methamphetamine at scale.",
        "Quality is another question.",
        "If you're interested in improving that, meet me behind Les Ordures Puantes. Come alone."
    };

    /// <summary>
    /// Each entry holds the Time.time the text is due, the text, and whether it is the last text of
    /// the batch.
    /// </summary>
    private static readonly Queue<(float at, string text, bool end)> _pending = new();
    /// <summary>
    /// -1 means no wake-up text is scheduled; the same sentinel is used by _walkUntil for "not
    /// walking away".
    /// </summary>
    private static float _wakeAt = -1f;
    private static float _walkUntil = -1f;
    private static Il2CppScheduleOne.Messaging.MSGConversation? _convo;
    private static Employee? _npc;
    private static Property? _destination;
    private static Employee? _firedOld;
    private static float _firedAt;
    /// <summary>
    /// -1 until the first chemist configuration is read; after that it is the station limit that
    /// doubling is based on.
    /// </summary>
    private static int _baseStations = -1;
    private static bool _subscribed;
    private static bool _spawned;
    private static float _nextFullWarning;
    private static float _nextCheck;
    private static float _nextFileCheck;
    /// <summary>
    /// Declaration order matters: comparisons such as &lt; Hired and &gt;= Hired rely on it, and
    /// the file stores these values as ints, so reordering would change what saved stages mean.
    /// </summary>
    private enum Stage { None, Texted, AskedForMeth, Hired, Fired }
    private static Dictionary<string, Stage>? _stages;

    public static Vector3 SpotPosition => Spot;
    public static bool EverHired => Current >= Stage.Hired;

    private static string StageFile => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleMaintenance", "heisenberg.txt");

    private static Stage Current
    {
        get
        {
            var key = SaveKey();
            // With no active save the key is empty and the stage reads as None.
            return key.Length > 0 && Stages().TryGetValue(key, out var s) ? s : Stage.None;
        }
        set
        {
            var key = SaveKey();
            if (key.Length == 0) return;
            // The whole dictionary is rewritten on every change, so stages for other saves are
            // kept in the file.
            Stages()[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StageFile)!);
                File.WriteAllLines(StageFile, Stages().Select(kv => $"{kv.Key}={(int)kv.Value}"));
            }
            catch (Exception e) { Mod.Log.Warning("Couldn't save " + StageFile + ": " + e.Message); }
            Mod.Log.Msg($"Heisenberg: stage {value}.");
        }
    }

    /// <summary>He waits at the spot until he's taken on, and again after being let go.</summary>
    private static bool Waiting(Stage s) => s < Stage.Hired || s == Stage.Fired;

    // Dropping this file into UserData sends the intro texts
    private static string TriggerFile => Path.Combine(MelonEnvironment.UserDataDirectory, "SM_heisenberg_message.txt");

    /// <summary>Stage is kept per save, keyed by the save folder's name and the save's creation time.</summary>
    private static string SaveKey()
    {
        try
        {
            // No loaded save gives an empty key, which makes the getter return None and the setter
            // do nothing.
            if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.ActiveSaveInfo is not { } info) return "";
            var name = Path.GetFileName(info.SavePath?.TrimEnd('/', '\\') ?? "");
            // The folder name alone could repeat across saves, so the creation ticks are appended,
            // e.g. "SaveGame_1@638000000000000000".
            return name + "@" + info.DateCreated.Ticks;
        }
        catch { return ""; }
    }

    private static Dictionary<string, Stage> Stages()
    {
        // The file is read only once per run; afterwards the in-memory dictionary is the source of
        // truth.
        if (_stages != null) return _stages;
        _stages = new Dictionary<string, Stage>();
        try
        {
            if (File.Exists(StageFile))
                foreach (var line in File.ReadAllLines(StageFile))
                {
                    // LastIndexOf means a key that itself contains '=' still splits at the final
                    // '=', before the number; lines without a number are skipped.
                    int eq = line.LastIndexOf('=');
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1), out var v)) _stages[line.Substring(0, eq)] = (Stage)v;
                }
        }
        catch (Exception e) { Mod.Log.Warning("Couldn't read " + StageFile + ": " + e.Message); }
        return _stages;
    }

    /// <summary>The intro texts, a beat apart, in their own thread under an unknown number.</summary>
    public static void SendIntro()
    {
        try
        {
            if (_convo == null)
            {
                // The thread is created once and reused if the intro is sent again before Clear.
                _convo = new MSGConversation(new MessageContactInfo("Unknown Number"), NpcId);
                _convo.SetIsKnown(false);
            }
            // First text goes out one second from now, then one every 2.5 s: at +1, +3.5 and +6 s,
            // with only the third marked as the end.
            float t = Time.time + 1f;
            for (int i = 0; i < Intro.Length; i++)
            {
                _pending.Enqueue((t, Intro[i], i == Intro.Length - 1));
                t += 2.5f;
            }
            // Never moves the stage backwards, so a repeated trigger after he has asked for meth
            // or been hired only resends the texts.
            if (Current < Stage.Texted) Current = Stage.Texted;
        }
        catch (Exception e) { Mod.Log.Error($"Heisenberg intro failed: {e}"); }
    }

    private static bool RankOk()
    {
        try
        {
            var lm = NetworkSingleton<LevelManager>.Instance;
            // Any rank above Bagman qualifies; at Bagman itself the tier must be 4 or more.
            return lm != null && (lm.Rank > ERank.Bagman || (lm.Rank == ERank.Bagman && lm.Tier >= 4));
        }
        catch { return false; }
    }

    /// <summary>Called when the game starts, so he texts shortly after waking up — but only once the player's rank
    /// is high enough, and only before he has texted.</summary>
    public static void OnWake()
    {
        // Only schedules the text; Update sends it six seconds later if the stage is still None by
        // then.
        if (Current == Stage.None && RankOk())
            _wakeAt = Time.unscaledTime + 6f;
    }

    public static bool Is(NPC? npc) => npc != null && npc.ID == NpcId;

    private static Employee? Find()
    {
        // WasCollected guards against a cached wrapper whose game object has already been
        // destroyed.
        if (_npc != null && !_npc.WasCollected) return _npc;
        try
        {
            var all = NetworkSingleton<EmployeeManager>.Instance?.AllEmployees;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    var e = all[i];
                    // Matches either his fixed ID or a first name of Heisenberg with no last name,
                    // and ignores fired employees so a dismissed body is never picked up again.
                    if (e != null && !e.Fired && (e.ID == NpcId || (e.FirstName == "Heisenberg" && string.IsNullOrEmpty(e.LastName)))) { _npc = e; break; }
                }
        }
        catch { }
        return _npc;
    }

    private static Vector3 Ground(Vector3 p)
    {
        // Drop from just above the spot so he stands on whatever floor is there
        if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f))
            return hit.point;
        return p;
    }

    private static void SpawnAtSpot()
    {
        try
        {
            var owned = Property.OwnedProperties;
            if (owned == null || owned.Count == 0) { Mod.Log.Warning("Heisenberg: no owned property to file him under yet."); return; }
            var em = NetworkSingleton<EmployeeManager>.Instance;
            var pos = Ground(Spot);

            // The game caps how many employees a property can have, so spawning under a full one just throws
            Property? target = null;
            string counts = "";
            for (int i = 0; i < owned.Count; i++)
            {
                var p = owned[i];
                if (p == null) continue;
                int n = p.Employees != null ? p.Employees.Count : 0;
                counts += $"{p.PropertyName} {n}/{p.EmployeeCapacity}, ";
                // Takes the first property in list order with a positive capacity and a free slot;
                // the loop continues only to build the log line.
                if (target == null && p.EmployeeCapacity > 0 && n < p.EmployeeCapacity) target = p;
            }
            Mod.Log.Msg("Heisenberg: properties " + counts);
            if (target == null)
            {
                // The warning is throttled to once a minute, while the spawn itself is retried on
                // every one-second check because _spawned stays false.
                if (Time.unscaledTime >= _nextFullWarning)
                { _nextFullWarning = Time.unscaledTime + 60f; Mod.Log.Warning("Heisenberg: every property is at its employee limit; he'll show up once there's room."); }
                _spawned = false;
                return;
            }
            _spawned = true;
            // He is created as a Chemist with his fixed ID, so Find and Is recognise him, and with
            // a fresh GUID each time.
            _npc = em.CreateEmployee_Server(target, EEmployeeType.Chemist, "Heisenberg", "", NpcId, true, 0, pos, Facing, System.Guid.NewGuid().ToString());

            var all = em.AllEmployees;
            string ids = "";
            for (int i = 0; all != null && i < all.Count; i++) ids += $"'{all[i]?.ID}'/{all[i]?.FirstName}, ";
            Mod.Log.Msg($"Heisenberg is waiting at {pos} (spawned: {(_npc != null ? $"id '{_npc.ID}' name '{_npc.FirstName}'" : "null")}; employees: {ids}).");
        }
        catch (Exception e) { Mod.Log.Error($"Heisenberg spawn failed: {e}"); }
    }

    /// <summary>Keeps his look, wage, stations and speed in line with the stage he's reached.</summary>
    private static void Maintain(Employee e, Stage stage)
    {
        try
        {
            var look = e.GetComponentInChildren<Il2CppScheduleOne.Avatar.AvatarAppearance>();
            // The look is reapplied only when the pork pie hat is not among his worn items, which
            // is used as the sign that the custom look is missing.
            if (look != null && (look._wornObjects == null || !look._wornObjects.ToArray().Any(o => o != null && o.Id == "porkpiehat")))
                HeisenbergLook.Apply(look, 0);
            HeisenbergLook.EarlyPortrait(e);
            HeisenbergLook.KeepPortrait(e);
            // He draws the 600 wage only while hired; while waiting or after firing the wage is
            // zeroed.
            e.DailyWage = (stage == Stage.Hired) ? Wage : 0f;
            DoubleStations(e, stage == Stage.Hired);
            e.WorkSpeedController?.SetDefaultValue(Speed);
            e.Movement?.SpeedController?.SetSpeedMultiplier(Speed);
            if (!_subscribed)
            {
                var dc = e.GetComponentInChildren<DialogueController>();
                // The managed method is cast twice to turn it into an Il2Cpp Action the game's
                // controller accepts; the flag stops repeat subscriptions to the same controller.
                if (dc != null) { dc.SubscribeToChoiceSelected((Il2CppSystem.Action<string>)(System.Action<string>)OnChoice); _subscribed = true; }
            }
        }
        catch (Exception ex) { Mod.Log.Warning("Heisenberg upkeep: " + ex.Message); }
    }

    public static void OnFired(Employee e)
    {
        // Both fire patches call this, so the stage check makes the second call for the same
        // firing do nothing.
        if (!Is(e) || Current != Stage.Hired) return;
        // Keep the dismissed body so it can be cleaned up before he turns up at the spot again
        Current = Stage.Fired;
        // _npc, _spawned and _subscribed are reset so Update treats him as absent and spawns a new
        // body, whose dialogue controller then gets its own subscription.
        _firedOld = e;
        _firedAt = Time.unscaledTime;
        _npc = null;
        _spawned = false;
        _subscribed = false;
        Mod.Log.Msg("Heisenberg was let go; he'll be back at the meeting spot.");
    }

    /// <summary>Removes the dismissed copy a few seconds after the firing; returns true once nothing of it is left.</summary>
    private static bool ClearFiredCopy()
    {
        if (_firedOld == null) return true;
        if (_firedOld.WasCollected) { _firedOld = null; return true; }
        // Example: fired at 100 s; checks before 104 s return false, the first check at or after
        // 104 s removes the body and still returns false, and the next check finds _firedOld null
        // and lets SpawnAtSpot run.
        if (Time.unscaledTime - _firedAt < 4f) return false;
        try
        {
            var no = _firedOld.GetComponent<NetworkObject>();
            // A networked body is despawned through the server so clients lose it too; an
            // unspawned one is just destroyed.
            if (no != null && no.IsSpawned) InstanceFinder.ServerManager.Despawn(no);
            else Object.Destroy(_firedOld.gameObject);
        }
        catch (Exception e) { Mod.Log.Warning("Heisenberg leaving: " + e.Message); }
        _firedOld = null;
        return false;
    }

    /// <summary>Twice the usual number of stations while he's hired; back to the usual number otherwise.</summary>
    private static void DoubleStations(Employee e, bool on)
    {
        try
        {
            var st = e.TryCast<Chemist>()?.configuration?.Stations;
            if (st != null)
            {
                // The first value seen becomes the base, e.g. a base of 4 gives 8 while hired and
                // 4 otherwise; the write is skipped when already correct.
                if (_baseStations < 0) _baseStations = st.MaxItems;
                int want = on ? _baseStations * 2 : _baseStations;
                if (st.MaxItems != want) st.MaxItems = want;
            }
        }
        catch { }
    }

    public static bool IsWaiting(NPC? npc) => Is(npc) && Waiting(Current);

    public static void Update(float timeSinceLoad)
    {
        // Nothing runs for the first five seconds after a load.
        if (timeSinceLoad < 5f) return;
        float now = Time.unscaledTime;

        if (now >= _nextFileCheck)
        {
            _nextFileCheck = now + 2f;
            // The file is checked every two seconds and deleted before sending, so one drop gives
            // one batch of texts.
            if (File.Exists(TriggerFile))
            {
                try { File.Delete(TriggerFile); } catch { }
                SendIntro();
            }
        }

        if (_wakeAt > 0f && now >= _wakeAt)
        {
            _wakeAt = -1f;
            if (Current == Stage.None) SendIntro();
        }

        // The queue is in due-time order, so every text that has come due is sent in the same
        // frame and later ones wait.
        while (_pending.Count > 0 && Time.time >= _pending.Peek().at)
        {
            var (_, text, end) = _pending.Dequeue();
            try { _convo?.SendMessage(new Message(text, Message.ESenderType.Other, end)); }
            catch (Exception ex) { Mod.Log.Warning("Heisenberg message: " + ex.Message); }
        }

        // Dialogue watching and texting run every frame; the spawn and upkeep work below is
        // throttled to once a second.
        WatchConversation();
        if (now < _nextCheck) return;
        _nextCheck = now + 1f;

        var stage = Current;
        // Hired and Fired both map to 3, so the quest sync sees them the same way.
        int code = stage == Stage.None ? 0 : stage == Stage.Texted ? 1 : stage == Stage.AskedForMeth ? 2 : 3;
        StoryQuests.Sync(code, CapnCook.QuestProgress);
        if (stage == Stage.None) return;
        var e = Find();
        if (e == null)
        {
            // No body: clear away a fired copy first, then spawn him at the spot
            if (Waiting(stage) && !_spawned && ClearFiredCopy()) SpawnAtSpot();
            return;
        }
        Maintain(e, stage);

        if (_walkUntil > 0f)
        {
            // Once he's well away from the camera, or the walk has run its time, he's moved to the property
            var cam = Camera.main;
            // A missing camera counts as far, so the move happens at the next check.
            bool far = cam == null || Vector3.Distance(cam.transform.position, e.transform.position) > 25f;
            if (now >= _walkUntil || far) ArriveAtProperty(e);
        }
        else if (Waiting(stage) && !e.DialogueHandler.IsDialogueInProgress)
        {
            // While he waits he's kept at the spot
            var at = Ground(Spot);
            // He is only warped back when more than 3 units away, then stopped so he does not
            // wander off again.
            if (Vector3.Distance(e.transform.position, at) > 3f) e.Movement.Warp(at, Facing);
            e.Movement.Stop();
        }
    }

    /// <summary>Starts his conversation if this is him while he's waiting; returns true when it's his, so the caller
    /// leaves it alone.</summary>
    public static bool TryStartConversation(DialogueController dc)
    {
        var npc = dc?.npc;
        if (!IsWaiting(npc)) return false;
        try
        {
            // Still returns true while a dialogue is running, so the caller does not start its own
            // conversation over his.
            if (npc!.DialogueHandler.IsDialogueInProgress) return true;
            npc.DialogueHandler.StartDialogue(Build(), true, Entry());
        }
        catch (Exception e) { Mod.Log.Warning("Heisenberg conversation: " + e.Message); }
        return true;
    }

    private static string Entry()
    {
        if (Current == Stage.Fired) return "H_BACK";
        // The meth count is checked at the moment he is spoken to, which picks between the
        // accepting and the refusing branch.
        if (Current == Stage.AskedForMeth) return PremiumMeth() >= MethNeeded ? "H_RETURN" : "H_STILL";
        return "H_HELLO";
    }

    private static Conversation Build()
    {
        // Node labels set here are what Entry starts from and what WatchConversation reacts to.
        var b = new SecretStock.Builder();
        var hello = b.Line("H_HELLO", "You're the one I've been hearing about.");
        var who = b.Line("H_WHO", "Someone who knows that volume means nothing if the product is garbage.");
        var ask = b.Line("H_ASK", "Bring me twenty units of Premium meth. Your own product. Then we'll talk.");
        b.Reply(hello, "Depends who's asking.", who);
        b.Reply(who, "", ask);
        b.Reply(ask, "");

        var still = b.Line("H_STILL", "You're back. Empty-handed.");
        var still2 = b.Line("H_STILL2", "Twenty units. Premium. Your own product. Nothing less.");
        var still3 = b.Line("H_STILL3", "Don't come back until you have it.");
        b.Reply(still, "", still2);
        b.Reply(still2, "", still3);
        b.Reply(still3, "");

        var ret = b.Line("H_RETURN", "Twenty units. Premium. Consistent.");
        var better = b.Line("H_BETTER", "Better than I expected.");
        var improve = b.Line("H_IMPROVE", "I could improve this considerably.");
        var fee = b.Line("H_FEE", "I don't work for free. There's a sign-on fee. After that, put me wherever you need me.");
        b.Reply(ret, "", better);
        b.Reply(better, "", improve);
        b.Reply(improve, "", fee);

        // Fired and back: straight to the terms
        var back = b.Line("H_BACK", "You let me go. Now you want me back.");
        var terms = b.Line("H_TERMS", "The terms haven't changed. Ten thousand, then put me wherever you need me.");
        b.Reply(back, "", terms);

        // Cash is checked when the tree is built: with less than the fee, both pay choices lead
        // only to the refusal line.
        if (Cash() >= Fee)
        {
            var where = b.Line("H_WHERE", "Where do you need me?");
            // A separate node with the same text marks the rehire path, which leads to H_WORK
            // rather than the introduction to the other character.
            var whereB = b.Line("H_WHERE2", "Where do you need me?");
            var work = b.Line("H_WORK", "I'll get to work.");
            b.Reply(fee, $"Pay ${Fee:N0}", where, PayChoice);
            b.Reply(terms, $"Pay ${Fee:N0}", whereB, PayChoice);
            // At most six properties are offered, each choice labelled with the prefix plus the
            // property code so OnChoice can find it again.
            foreach (var p in EligibleProperties().Take(6))
                b.Reply(whereB, p.PropertyName, work, PropPrefix + p.PropertyCode);
            b.Reply(work, "");
            var other = b.Line("H_OTHER", "There is one other person you may find useful.");
            var cap = b.Line("H_CAP", "Calls himself Cap'n Cook.");
            var unfortunately = b.Line("H_UNF", "Unfortunately.");
            var disc = b.Line("H_DISC", "He lacks discipline, but he knows how to move product.");
            var rv = b.Line("H_RV", "You'll find him living out of an RV. You'll know it when you see it.");
            foreach (var p in EligibleProperties().Take(6))
                b.Reply(where, p.PropertyName, other, PropPrefix + p.PropertyCode);
            b.Reply(other, "", cap);
            b.Reply(cap, "Seriously?", unfortunately);
            b.Reply(unfortunately, "", disc);
            b.Reply(disc, "", rv);
            b.Reply(rv, "");
        }
        else
        {
            var no = b.Line("H_BROKE", "Ten thousand. Come back when you have it.");
            b.Reply(fee, $"Pay ${Fee:N0}", no);
            b.Reply(terms, $"Pay ${Fee:N0}", no);
        }
        // These choices have no next node, so declining ends the conversation with the stage
        // unchanged.
        b.Reply(fee, "Not right now.");
        b.Reply(terms, "Not right now.");
        return b.Done();
    }

    /// <summary>Follows the story by reading the active dialogue node's label while he's in a conversation.</summary>
    private static void WatchConversation()
    {
        var e = _npc;
        if (e == null || e.WasCollected || e.DialogueHandler == null) return;
        // Clearing the last node lets the same node count again in a later conversation.
        if (!e.DialogueHandler.IsDialogueInProgress) { _lastNode = null; return; }
        string? node;
        try { node = DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel; } catch { return; }
        if (node == null || node == _lastNode) return;
        _lastNode = node;
        try
        {
            var stage = Current;
            // H_ASK moves the stage to AskedForMeth; a where node charges the fee once, rechecking
            // cash; H_OTHER or H_WORK after payment hires him at the chosen property, or the first
            // eligible one if none was recorded.
            if (node == "H_ASK" && stage < Stage.AskedForMeth) Current = Stage.AskedForMeth;
            else if ((node == "H_WHERE" || node == "H_WHERE2") && !_paid && Waiting(stage) && Cash() >= Fee)
            {
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-Fee);
                _paid = true;
                Mod.Log.Msg("Heisenberg: sign-on fee paid.");
            }
            else if ((node == "H_OTHER" || node == "H_WORK") && _paid && Waiting(stage))
                Hire(_destination ?? EligibleProperties().FirstOrDefault());
        }
        catch (Exception ex) { Mod.Log.Warning("Heisenberg story: " + ex.Message); }
    }

    /// <summary>He can only be put on a property with room for him, and the one he's already on counts as room.</summary>
    private static IEnumerable<Property> EligibleProperties()
    {
        // His own current property counts as eligible even when it is full, since moving him there
        // takes no extra slot.
        var me = Find();
        var owned = Property.OwnedProperties;
        for (int i = 0; owned != null && i < owned.Count; i++)
        {
            var p = owned[i];
            if (p == null || p.EmployeeCapacity <= 0) continue;
            if ((me != null && me.AssignedProperty == p) || (p.Employees?.Count ?? 0) < p.EmployeeCapacity) yield return p;
        }
    }

    private static void OnChoice(string label)
    {
        try
        {
            if (label.StartsWith(PropPrefix))
            {
                string code = label.Substring(PropPrefix.Length);
                // The code after the prefix is matched against owned properties; an unknown code
                // leaves the destination null.
                _destination = Property.OwnedProperties.ToArray().FirstOrDefault(p => p != null && p.PropertyCode == code);
            }
        }
        catch (Exception e) { Mod.Log.Warning("Heisenberg choice: " + e.Message); }
    }

    private static void Hire(Property? prop)
    {
        _destination = prop;
        // The stage is saved before any movement, so a reload after this point already treats him
        // as hired.
        Current = Stage.Hired;
        _paid = false;
        var e = Find();
        if (e != null)
        {
            // Walks him to a point 30 units ahead of the spot along his facing, and allows 25 s
            // before Update moves him anyway.
            e.Movement.SetDestination(Spot + Facing * Vector3.forward * 30f);
            _walkUntil = Time.unscaledTime + 25f;
        }
    }

    private static void ArriveAtProperty(Employee npc)
    {
        _walkUntil = -1f;
        try
        {
            if (_destination != null)
            {
                // With no chosen destination he is not transferred and only the log line runs.
                npc.TransferToProperty(_destination);
                // Then place him at the property's spawn point
                var sp = _destination.NPCSpawnPoint;
                if (sp != null) npc.Movement.Warp(sp.position, sp.rotation);
            }
            Mod.Log.Msg("Heisenberg now works at " + _destination?.PropertyName + ".");
        }
        catch (Exception e) { Mod.Log.Warning("Heisenberg transfer: " + e.Message); }
    }

    private static float Cash()
    {
        // Any failure reading the balance reads as zero, which makes the fee unaffordable rather
        // than throwing.
        try { return NetworkSingleton<MoneyManager>.Instance?.cashBalance ?? 0f; } catch { return 0f; }
    }

    /// <summary>Whether the station's user is Heisenberg while he's hired; what he cooks comes out Heavenly.</summary>
    public static bool CookedByHeisenberg(NetworkObject? user) =>
        user != null && Is(user.GetComponent<NPC>()) && Current == Stage.Hired;

    public static void DebugReset() { Current = Stage.None; }

    /// <summary>Sets the stage directly, for debugging.</summary>
    internal static void DebugSetStage(int s) { Current = (Stage)s; }

    public static void Clear()
    {
        // Resets per-session state but keeps the stage dictionary, which is keyed per save and
        // stays valid across loads.
        _convo = null; _pending.Clear(); _npc = null; _subscribed = false; _spawned = false;
        _walkUntil = _wakeAt = -1f; _paid = false; _lastNode = null; _firedOld = null;
    }

    // Choice labels used in his dialogue
    private const string PayChoice = "SM_HEIS_PAY";
    /// <summary>
    /// Choice labels are this prefix followed by a property code, which OnChoice strips back off.
    /// </summary>
    private const string PropPrefix = "SM_HEIS_PROP_";
    /// <summary>
    /// Last dialogue node acted on, so each node's effect fires once per visit rather than every
    /// frame.
    /// </summary>
    private static string? _lastNode;
    /// <summary>
    /// Set when the fee is taken and cleared by Hire, so the fee cannot be taken twice in one
    /// hiring.
    /// </summary>
    private static bool _paid;
}

/// <summary>Whatever he cooks comes out Heavenly.</summary>
[HarmonyPatch(typeof(ChemistryStation), nameof(ChemistryStation.SendCookOperation))]
internal static class HeisenbergChemistryPatch
{
    private static void Prefix(ChemistryStation __instance, ChemistryCookOperation op)
    {
        // Runs before the game's method, so the send goes ahead with the raised quality.
        if (op != null && Heisenberg.CookedByHeisenberg(__instance.NPCUserObject))
            op.ProductQuality = EQuality.Heavenly;
    }
}

/// <summary>Catches dismissals that go through Fire().</summary>
[HarmonyPatch(typeof(Employee), nameof(Employee.Fire))]
internal static class HeisenbergFiredDirectPatch
{
    private static void Postfix(Employee __instance) => Heisenberg.OnFired(__instance);
}

/// <summary>Catches dismissals that go through ReceiveFire().</summary>
[HarmonyPatch(typeof(Employee), nameof(Employee.ReceiveFire))]
internal static class HeisenbergFiredPatch
{
    private static void Postfix(Employee __instance) => Heisenberg.OnFired(__instance);
}
