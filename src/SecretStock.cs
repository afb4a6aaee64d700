/*
 * Adds a hidden branch to the skateboard seller's dialogue and keeps, per save, a record of a
 * one-time paid unlock. AfterChoices puts an extra choice into the seller's entry menu and hooks
 * that seller's choice event once. OnChoice then either schedules the hidden conversation or, for
 * the pay choice, takes the cash and calls Unlock. The conversation only starts when Update is
 * polled after a short delay, and Build assembles it through Builder, choosing branches from rank
 * and cash at that moment. The unlocked set is read lazily from a text file under the MelonLoader
 * user data folder and rewritten whole on each unlock.
 */
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Tools;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// The skate shop seller's secret stock. Asking "is this really all you've got?" starts a hidden
/// conversation. Past a certain rank, the player can pay 5,000 cash once to unlock the stock
/// permanently for the current save.
/// </summary>
internal static class SecretStock
{
    /// <summary>
    /// AfterChoices looks for this label so the choice is not added twice, and OnChoice matches it
    /// to schedule the conversation.
    /// </summary>
    public const string AskChoice = "SM_SECRET_ASK";
    /// <summary>
    /// Attached only to the pay reply in Build; OnChoice matches it to charge and unlock.
    /// </summary>
    const string PayChoice = "SM_SECRET_PAY";
    /// <summary>
    /// Used for the cash checks, the deduction and the shown choice text, where N0 formats it as
    /// "Pay $5,000".
    /// </summary>
    const int Price = 5000;

    /// <summary>
    /// Null until Set first runs; afterwards the cached set is used, so later edits to the file
    /// during play are not seen.
    /// </summary>
    static System.Collections.Generic.HashSet<string>? _unlocked;
    // Choosing the ask choice remembers the seller. Update starts the secret conversation shortly
    // afterwards, once the current dialogue has moved on.
    static Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller? _pendingSeller;
    /// <summary>
    /// Unscaled time, so the delay does not depend on Time.timeScale.
    /// </summary>
    static float _pendingAt;

    // Unlocks are per save, remembered as "<SaveFolderName>@<DateCreated.Ticks>".
    static string File_ => System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "ScheduleMaintenance", "secret_stock.txt");

    /// <summary>
    /// Goes through Set, so the first query loads the file.
    /// </summary>
    public static bool Unlocked => Set().Contains(SaveName());

    static SaveInfo? Info()
    {
        // Any exception while reading the save info counts as no active save.
        try { return Singleton<LoadManager>.Instance?.ActiveSaveInfo; }
        catch { return null; }
    }

    /// <summary>
    /// Trailing separators are trimmed so GetFileName returns the last folder: "Saves/Save_1/"
    /// gives "Save_1" rather than an empty string.
    /// </summary>
    static string Folder(SaveInfo? i) => System.IO.Path.GetFileName((i?.SavePath ?? "").TrimEnd('/', '\\'));

    static string SaveName() // e.g. "Save_1@638471590371210000"
    {
        var i = Info();
        if (i == null) return "";
        // The creation ticks tell apart a newer save made in the same folder; if reading
        // DateCreated throws, the folder name alone is the key.
        try { return Folder(i) + "@" + i.DateCreated.Ticks; }
        catch { return Folder(i); }
    }

    static System.Collections.Generic.HashSet<string> Set()
    {
        if (_unlocked != null) return _unlocked;
        _unlocked = new System.Collections.Generic.HashSet<string>();
        // Lines are trimmed, blank lines are skipped and duplicates collapse in the HashSet. A
        // read failure leaves an empty set cached, and it is not retried.
        try { if (System.IO.File.Exists(File_)) foreach (var l in System.IO.File.ReadAllLines(File_)) if (l.Trim().Length > 0) _unlocked.Add(l.Trim()); }
        catch (System.Exception e) { Mod.Log.Warning($"Couldn't read {File_}: {e.Message}"); }
        return _unlocked;
    }

    static void Unlock()
    {
        // The key is added in memory before writing, so the unlock holds for this session even if
        // the write fails; the whole set is written back, one key per line.
        Set().Add(SaveName());
        try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File_)!); System.IO.File.WriteAllLines(File_, Set()); }
        catch (System.Exception e) { Mod.Log.Warning($"Couldn't save {File_}: {e.Message}"); }
        Mod.Log.Msg($"Secret skateboard stock unlocked for this save ({SaveName()}).");
    }

    static bool RankOk()
    {
        try
        {
            // The comparison relies on the order of the ERank values.
            var lm = NetworkSingleton<LevelManager>.Instance;
            // Ranks above Shot_Caller pass outright, while Shot_Caller passes only from tier 1 up.
            // Any failure reading the level counts as not ranked enough.
            return lm != null && (lm.Rank > ERank.Shot_Caller || (lm.Rank == ERank.Shot_Caller && lm.Tier >= 1));
        }
        catch { return false; }
    }

    static float Cash()
    {
        // A missing manager or any failure reads as zero cash, which fails every price check.
        try { return NetworkSingleton<MoneyManager>.Instance?.cashBalance ?? 0f; }
        catch { return 0f; }
    }

    // ----- the seller's entry choices -------------------------------------------
    public static void AfterChoices(Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller seller, string label, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData> choices)
    {
        try
        {
            // Only the "ENTRY" menu gets the choice, and only while locked. The scan below stops
            // repeated calls on the same list from adding it again.
            if (seller == null || choices == null || label != "ENTRY" || Unlocked) return;
            for (int i = 0; i < choices.Count; i++)
                if (choices[i]?.ChoiceLabel == AskChoice) return;
            choices.Add(new Il2CppScheduleOne.Dialogue.DialogueChoiceData { Guid = System.Guid.NewGuid().ToString(), ChoiceText = "Is this really all you've got? Nothing more exotic?", ChoiceLabel = AskChoice });
            Subscribe(seller);
        }
        catch (System.Exception e) { Mod.Log.Warning($"Secret stock choice: {e.Message}"); }
    }

    static void Subscribe(Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller seller)
    {
        if (Subscribed.Contains(seller.Pointer)) return;
        Subscribed.Add(seller.Pointer);
        // The lambda captures the seller so OnChoice knows which seller's dialogue raised the
        // choice.
        System.Action<string> onChoice = l => OnChoice(seller, l);
        seller.SubscribeToChoiceSelected(onChoice);
    }

    static void OnChoice(Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller seller, string label)
    {
        try
        {
            if (label == AskChoice)
            {
                // Only one seller is pending; a second ask before the delay ends replaces the
                // first. Update starts the conversation about 0.15 s later.
                _pendingSeller = seller;
                _pendingAt = Time.unscaledTime + 0.15f;
            }
            else if (label == PayChoice && !Unlocked && Cash() >= Price)
            {
                // Unlocked and cash are checked again here because Build chose its reply from cash
                // when it ran. With too little cash the pay reply leads to SM_BROKE and nothing is
                // charged.
                NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-Price, true, true);
                Unlock();
            }
        }
        catch (System.Exception e) { Mod.Log.Warning($"Secret stock: {e.Message}"); }
    }

    public static void Update()
    {
        // The pending seller is cleared before the try, so a failing start is not retried on every
        // call.
        if (_pendingSeller == null || Time.unscaledTime < _pendingAt) return;
        var seller = _pendingSeller;
        _pendingSeller = null;
        try
        {
            // WasCollected is true once the native object is gone.
            if (seller.WasCollected || seller.handler == null) return;
            // Any open dialogue is ended first so the new conversation replaces it; "SM_EXOTIC" is
            // the label of the first node Build creates.
            if (seller.handler.IsDialogueInProgress) seller.handler.EndDialogue();
            seller.handler.StartDialogue(Build(), true, "SM_EXOTIC");
        }
        catch (System.Exception e) { Mod.Log.Warning($"Secret stock conversation: {e.Message}"); }
    }

    internal static void TestStart(Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller seller)
    {
        // Starts at once, skipping the delay and the checks Update makes.
        seller.handler.StartDialogue(Build(), true, "SM_EXOTIC");
    }

    // ----- the conversation ---------------------------------------------------
    static Il2CppScheduleOne.Dialogue.Conversation Build()
    {
        // A new Conversation object is created on each call.
        var cb = new Builder();
        var exotic = cb.Line("SM_EXOTIC", "Exotic?");
        var maybe = cb.Line("SM_MAYBE", "...Maybe.");
        var backroom = cb.Line("SM_BACKROOM", "There's equipment I don't keep out front. Prototype stuff. Expensive stuff.");
        cb.Reply(exotic, "Something faster, crazier. Something nobody else has.", maybe);
        // A reply with empty text still adds a choice and a link, here chaining maybe to backroom.
        cb.Reply(maybe, "", backroom);

        // Rank is read when the conversation is built, so the branch reflects the rank at the time
        // it starts.
        if (!RankOk())
        {
            var notYet = cb.Line("SM_NOT_YET", "But I'm not sure you're experienced enough to handle what I got, don't need no legal action and shit you know?");
            var comeback = cb.Line("SM_COME_BACK", "Come back when you've made a real name for yourself.");
            cb.Reply(backroom, "", notYet);
            cb.Reply(notYet, "", comeback);
        }
        else
        {
            var sure = cb.Line("SM_SURE", "...You sure you can handle the stuff I got?");
            var price = cb.Line("SM_PRICE", "5k up front so I know I can trust you.");
            cb.Reply(backroom, "", sure);
            cb.Reply(sure, "Hell yeah.", price);
            // With 4,999 cash the pay reply links to SM_BROKE; with 5,000 or more it links to
            // SM_YOURS.
            var yours = Cash() >= Price
                ? cb.Line("SM_YOURS", "Alright, the secret stock is all yours.")
                : cb.Line("SM_BROKE", "You don't even have 5k on you? Get outta here, come back when you've got the money.");
            cb.Reply(price, $"Pay ${Price:N0}", yours, PayChoice);
            // This line, comeback and the reply targeted by the pay choice get no replies of their
            // own.
            var later = cb.Line("SM_LATER", "Suit yourself.");
            cb.Reply(price, "Not right now.", later);
        }
        return cb.Done();
    }

    // Sellers already subscribed to, by native pointer, so each is hooked only once.
    static readonly System.Collections.Generic.HashSet<System.IntPtr> Subscribed = new();

    internal sealed class Builder
    {
        public readonly Il2CppScheduleOne.Dialogue.Conversation Conv = ScriptableObject.CreateInstance<Il2CppScheduleOne.Dialogue.Conversation>();
        /// <summary>
        /// Choices are gathered here per node and copied onto the nodes only in Done, so Done must
        /// run after every Reply.
        /// </summary>
        readonly System.Collections.Generic.List<(Il2CppScheduleOne.Dialogue.DialogueNodeData node, System.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData> choices)> _nodes = new();
        public Builder()
        {
            Conv.name = "SM Conversation";
            Conv.DialogueNodeData = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueNodeData>();
            Conv.NodeLinks = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.NodeLinkData>();
            Conv.BranchNodeData = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.BranchNodeData>();
            Conv.SetAllowExit(true);
        }
        public Il2CppScheduleOne.Dialogue.DialogueNodeData Line(string label, string text)
        {
            var n = new Il2CppScheduleOne.Dialogue.DialogueNodeData { Guid = System.Guid.NewGuid().ToString(), DialogueNodeLabel = label, DialogueText = text };
            _nodes.Add((n, new System.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>()));
            Conv.DialogueNodeData.Add(n);
            return n;
        }
        public void Reply(Il2CppScheduleOne.Dialogue.DialogueNodeData from, string text, Il2CppScheduleOne.Dialogue.DialogueNodeData? to = null, string label = "")
        {
            var c = new Il2CppScheduleOne.Dialogue.DialogueChoiceData { Guid = System.Guid.NewGuid().ToString(), ChoiceText = text, ChoiceLabel = label };
            // The node is found by reference, so from must come from this builder's Line, or First
            // throws.
            _nodes.First(x => (object)x.node == from).choices.Add(c);
            // A reply with no target gets a choice but no link.
            if (to != null) Conv.NodeLinks.Add(new Il2CppScheduleOne.Dialogue.NodeLinkData { BaseDialogueOrBranchNodeGuid = from.Guid, BaseChoiceOrOptionGUID = c.Guid, TargetNodeGuid = to.Guid });
        }
        public Il2CppScheduleOne.Dialogue.Conversation Done()
        {
            foreach (var (node, choices) in _nodes)
            {
                // Each managed choice list is copied into a native reference array of the same
                // length and set as the node's choices.
                var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppScheduleOne.Dialogue.DialogueChoiceData>(choices.Count);
                for (int i = 0; i < choices.Count; i++) arr[i] = choices[i];
                node.choices = arr;
            }
            return Conv;
        }
    }
}
