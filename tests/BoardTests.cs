using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using MelonLoader;
using System.Reflection;
using UnityEngine;

// The skate seller's boards: the golden off-road board, the secret stock and its boost board and hoverboards.
public class BoardTests
{
    static DialogueController_SkateboardSeller Seller => UnityEngine.Object.FindObjectOfType<DialogueController_SkateboardSeller>();
    static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;

    static void Prefs(string d, string lines) => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\n" + lines);

    // Talks to the seller: the labels of the entry choices (a board's label is its item ID).
    static List<string> Talk()
    {
        Seller.Interacted();
        return Seller.handler.CurrentChoices.Select(c => c.ChoiceLabel).ToList();
    }

    // Runs body in a save of its own (unlocks are per save and remembered for the whole session).
    static void InNewSave(Action body)
    {
        var load = Singleton<LoadManager>.Instance;
        var old = load.ActiveSaveInfo;
        load.ActiveSaveInfo = new SaveInfo { SavePath = Path.Combine("Saves", "Board_" + Guid.NewGuid().ToString("N")), DateCreated = DateTime.Now };
        try { body(); }
        finally { load.ActiveSaveInfo = old; }
    }

    // Asks for the secret stock and answers every line of the seller's conversation (paying when asked); gives the lines heard.
    static List<string> AskForTheSecretStock()
    {
        var h = Seller.handler;
        h.ChoiceSelected(Talk().IndexOf(MixingStationMkIII.SecretStock.AskChoice));
        Host.Seconds(0.3f);
        var heard = new List<string>();
        for (int guard = 0; guard < 12 && h.IsDialogueInProgress; guard++)
        {
            heard.Add(DialogueHandler.ActiveDialogueNode.DialogueNodeLabel);
            int pay = h.CurrentChoices.FindIndex(c => c.ChoiceLabel == "SM_SECRET_PAY");
            if (pay >= 0) h.ChoiceSelected(pay);
            else if (h.CurrentChoices.Count > 0 && h.CurrentChoices[0].ChoiceText != "") h.ChoiceSelected(0);
            else h.ContinueSubmitted();
        }
        return heard;
    }

    // Holds the board item and gets on it (a primary click).
    static Skateboard Ride(string id)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        inv.hotbarSlots[0].SetStoredItem(Registry.GetItem(id).GetDefaultInstance(1), false);
        inv.Equip(inv.hotbarSlots[0]);
        Click();
        return ((Skateboard_Equippable)inv.Equippable).ActiveSkateboard;
    }

    static void Click()
    {
        Engine.Press(KeyCode.Mouse0);
        MelonHost.Frame();
        Engine.Release(KeyCode.Mouse0);
    }

    // Space down on the ground: the board's own jump check, as its physics step runs it after the ground check. That
    // check finds no ground (the stand-in's physics has no hits), so the board is set on the ground here. Gives the
    // vertical speed the jump adds.
    static float JumpOnGround(Skateboard b)
    {
        float vy = b.Rb.velocity.y;
        b.isGrounded = true;
        Engine.Press(KeyCode.Space);
        try { typeof(Skateboard).GetMethod("CheckJump", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, null); }
        finally { Engine.Release(KeyCode.Space); }
        return b.Rb.velocity.y - vy;
    }

    static void Hold(KeyCode key, float seconds)
    {
        Engine.Press(key);
        try { Host.Seconds(seconds); }
        finally { Engine.Release(key); }
    }

    // How far the board sinks in the given time (one physics step per frame), with key held (None: no key).
    static float Sink(Skateboard b, float seconds, KeyCode key = KeyCode.None)
    {
        float y = Y(b);
        if (key != KeyCode.None) Engine.Press(key);
        try { for (int i = 0; i < (int)Math.Round(seconds / Time.fixedDeltaTime); i++) MelonHost.Frame(Time.fixedDeltaTime); }
        finally { if (key != KeyCode.None) Engine.Release(key); }
        return y - Y(b);
    }

    static string[] Materials(Skateboard b) => b.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => m?.name).ToArray();
    static float Y(Skateboard b) => b.transform.position.y;

    [Fact]
    public void GoldenBoardIsSoldAfterTheOffRoadBoardAndRiddenInGold()
    {
        Host.InMain();
        // A clone of the off-road board: it rides the same board prefab.
        var gold = (Il2CppScheduleOne.ItemFramework.StorableItemDefinition)Registry.GetItem("goldenoffroadskateboard");
        var offroad = (Il2CppScheduleOne.ItemFramework.StorableItemDefinition)Registry.GetItem("offroadskateboard");
        Assert.Same(((Skateboard_Equippable)offroad.Equippable).SkateboardPrefab, ((Skateboard_Equippable)gold.Equippable).SkateboardPrefab);
        var labels = Talk();
        Assert.Equal(labels.IndexOf("offroadskateboard") + 1, labels.IndexOf("goldenoffroadskateboard"));
        Assert.Contains("Golden Off-Road Skateboard ($2,500)", Seller.handler.CurrentChoices.Select(c => c.ChoiceText));
        Assert.Single(Talk(), "goldenoffroadskateboard");
        var board = Ride("goldenoffroadskateboard");
        Assert.Contains("golden offroad skateboard mat", Materials(board));
        Assert.DoesNotContain("offroad skateboard mat", Materials(board));
        // Off and on again: the new board is gold too.
        Click();
        Assert.True(board == null);
        Click();
        var again = ((Skateboard_Equippable)PlayerSingleton<PlayerInventory>.Instance.Equippable).ActiveSkateboard;
        Assert.True(again != null);
        Assert.Equal(new[] { "golden offroad skateboard mat" }, Materials(again));
    }

    [Fact]
    public void StockBoardsKeepTheirLookSpeedAndJump()
    {
        Host.InMain();
        var board = Ride("offroadskateboard");
        Hold(KeyCode.LeftShift, 0.5f);
        Assert.Contains("offroad skateboard mat", Materials(board));
        Assert.DoesNotContain("golden offroad skateboard mat", Materials(board));
        Assert.Equal(25f, board.TopSpeed_Kmh);
        Assert.Equal(1f, board.TurnForce);
        Assert.True(JumpOnGround(board) > 0f);
    }

    [Fact]
    public void SecretStockIsBoughtOnceForThisSave()
    {
        Host.InMain();
        InNewSave(() =>
        {
            Assert.DoesNotContain("boostboard", Talk());
            NetworkSingleton<LevelManager>.Instance.Rank = ERank.Shot_Caller;
            Money.cashBalance = 5200f;
            var heard = AskForTheSecretStock();
            Assert.Contains("SM_YOURS", heard);
            Assert.Equal(200f, Money.cashBalance);
            string file = Path.Combine(Host.UserData, "ScheduleMaintenance", "secret_stock.txt");
            var save = Singleton<LoadManager>.Instance.ActiveSaveInfo;
            Assert.Contains($"{Path.GetFileName(save.SavePath)}@{save.DateCreated.Ticks}", File.ReadAllLines(file));
            var labels = Talk();
            Assert.DoesNotContain(MixingStationMkIII.SecretStock.AskChoice, labels);
            Assert.Equal(new[] { "skateboard", "offroadskateboard", "goldenoffroadskateboard", "boostboard", "prototypehoverboard", "advancedhoverboard", "goldenskateboard" }, labels);
            Assert.Equal(labels, Talk());
        });
        // Another save is still locked: the question is back and the hidden boards are gone again.
        InNewSave(() =>
        {
            var labels = Talk();
            Assert.Contains(MixingStationMkIII.SecretStock.AskChoice, labels);
            Assert.DoesNotContain("boostboard", labels);
            Assert.DoesNotContain("prototypehoverboard", labels);
        });
    }

    [Fact]
    public void SecretStockTakesNothingBelowTheRankOrWithoutTheMoney()
    {
        Host.InMain();
        InNewSave(() =>
        {
            var level = NetworkSingleton<LevelManager>.Instance;
            level.Rank = ERank.Enforcer;
            level.Tier = 5;
            Money.cashBalance = 9000f;
            var heard = AskForTheSecretStock();
            Assert.Contains("SM_COME_BACK", heard);
            Assert.DoesNotContain("SM_PRICE", heard);
            Assert.Equal(9000f, Money.cashBalance);

            level.Rank = ERank.Shot_Caller;
            level.Tier = 1;
            Money.cashBalance = 4999f;
            heard = AskForTheSecretStock();
            Assert.Contains("SM_BROKE", heard);
            Assert.Equal(4999f, Money.cashBalance);
            var labels = Talk();
            Assert.Contains(MixingStationMkIII.SecretStock.AskChoice, labels);
            Assert.DoesNotContain("boostboard", labels);
        });
    }

    [Fact]
    public void BoostBoardRampsUpWhileTheKeyIsHeldAndBackWhenReleased()
    {
        Host.InMain();
        var board = Ride("boostboard");
        MelonHost.Frame();
        // Not boosting: BoostBoardSpeed 1.2 on the stock 25 km/h and push 1.
        Assert.Equal(30f, board.TopSpeed_Kmh, 3);
        Assert.Equal(1.2f, board.PushForceMultiplier, 3);
        Assert.Equal(1f, board.TurnForce, 3);
        Engine.Press(KeyCode.LeftShift);
        Host.Seconds(0.1f);
        float part = board.TopSpeed_Kmh;
        Assert.InRange(part, 31f, 44f);
        Host.Seconds(0.3f);
        Engine.Release(KeyCode.LeftShift);
        // Full boost: x BoostBoardBoost 1.5; handling 1.3 turns 1.3 and grips 1 + 0.3 x 1.5.
        Assert.Equal(45f, board.TopSpeed_Kmh, 3);
        Assert.Equal(1.8f, board.PushForceMultiplier, 3);
        Assert.Equal(1.3f, board.TurnForce, 3);
        Assert.Equal(1.45f, board.LateralFrictionForceMultiplier, 3);
        Assert.Equal(45f, board.CurentSettings.TopSpeed_Kmh, 3);
        Host.Seconds(0.1f);
        Assert.InRange(board.TopSpeed_Kmh, 31f, 44f);
        Host.Seconds(0.4f);
        Assert.Equal(30f, board.TopSpeed_Kmh, 3);
        Assert.Equal(1f, board.LateralFrictionForceMultiplier, 3);
    }

    [Fact]
    public void HoverboardsLiftOffAndFlyWithNoGroundBelow()
    {
        Host.InMain();
        var proto = Ride("prototypehoverboard");
        // Space (the hover up key) is no jump, even on the ground.
        Assert.Equal(0f, JumpOnGround(proto));
        // Not driven for the first 0.5 s: it stays where it was mounted and counts as airborne (no ground is found).
        Host.Seconds(0.4f);
        Assert.Equal((0f, 0f), (Y(proto), proto.Rb.velocity.y));
        Assert.True(proto.timeAirborne > 0f);
        // Lifted off: grounded while flying. With no ground found (gap 999) Lift starts at its cap
        // ProtoHoverboardMaxHeight and the hover floor is 1000 below, so it sinks at HoverFallSpeed 3 m/s.
        Host.Seconds(0.4f);
        Assert.False(proto.isGrounded);
        Assert.Equal(0f, proto.timeAirborne);
        Assert.True(proto.timeGrounded > 0f);
        Assert.InRange(Sink(proto, 1f), 2.98f, 3.02f);
        // Up adds nothing to a Lift at its cap. Down sinks faster (at -Vy + 0.5 = 3.58 m/s, Vy -> -1.4 x climb rate 2.2)
        // only while Lift runs down from 2.2 to 0; once it is at 0, no faster than 3 m/s. Up fills it again.
        Assert.InRange(Sink(proto, 1f, KeyCode.Space), 2.98f, 3.02f);
        float first = Sink(proto, 2f, KeyCode.LeftControl), empty = Sink(proto, 2f, KeyCode.LeftControl);
        Assert.InRange(empty, 5.98f, 6.02f);
        Assert.InRange(first - empty, 0.32f, 0.39f);
        Hold(KeyCode.Space, 2f);
        Assert.InRange(Sink(proto, 2f, KeyCode.LeftControl) - empty, 0.32f, 0.39f);

        var adv = Ride("advancedhoverboard");
        Assert.True(proto == null);
        Host.Seconds(0.6f);
        // No cap for the Advanced: it keeps its own altitude (no sinking), climbs past the Prototype's limit and, with
        // no ground below, goes down past where it lifted off.
        Assert.InRange(Sink(adv, 1f), -0.01f, 0.01f);
        Hold(KeyCode.Space, 1.5f);
        Assert.True(Y(adv) > 4f, $"advanced at {Y(adv)}");
        Assert.Equal(0f, adv.timeAirborne);
        float top = Y(adv);
        Host.Seconds(0.5f);
        Assert.InRange(Y(adv), top - 0.1f, top + 1f);
        Hold(KeyCode.LeftControl, 2.5f);
        Assert.True(Y(adv) < -3f, $"advanced at {Y(adv)}");
        Assert.False(Host.Logged("Update error"));
    }

    [Fact]
    public void SettingsGivePricesKeysAndLimits()
    {
        Host.InMain(d => Prefs(d, "GoldenOffRoadSkateboardPrice = 1234\nBoostBoardKey = \"E\"\nBoostBoardSpeed = 2.0\nBoostBoardBoost = 9.0\n" +
            "BoostBoardHandling = 2.0\nProtoHoverboardMaxHeight = 1.0\nHoverUpKey = \"U\"\nHoverDownKey = \"J\"\n"));
        Talk();
        Assert.Contains("Golden Off-Road Skateboard ($1,234)", Seller.handler.CurrentChoices.Select(c => c.ChoiceText));

        var boost = Ride("boostboard");
        Hold(KeyCode.LeftShift, 0.5f);
        Assert.Equal(50f, boost.TopSpeed_Kmh, 3);
        // BoostBoardBoost is clamped to 5: 25 x 2 x 5.
        Hold(KeyCode.E, 0.5f);
        Assert.Equal(250f, boost.TopSpeed_Kmh, 3);
        Assert.Equal(2f, boost.TurnForce, 3);
        Assert.Equal(2.5f, boost.LateralFrictionForceMultiplier, 3);

        // Down is J, not LeftControl: it sinks faster only while Lift runs down from its cap 1.0 to 0. Up is U, not Space.
        var proto = Ride("prototypehoverboard");
        Host.Seconds(1f);
        float ctrl = Sink(proto, 2f, KeyCode.LeftControl), first = Sink(proto, 2f, KeyCode.J), empty = Sink(proto, 2f, KeyCode.J);
        Assert.InRange(ctrl - empty, -0.01f, 0.01f);
        Assert.InRange(first - empty, 0.1f, 0.15f);
        Hold(KeyCode.Space, 2f);
        Assert.InRange(Sink(proto, 2f, KeyCode.J) - empty, -0.01f, 0.01f);
        Hold(KeyCode.U, 2f);
        Assert.InRange(Sink(proto, 2f, KeyCode.J) - empty, 0.1f, 0.15f);
    }
}
