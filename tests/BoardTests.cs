using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using MelonLoader;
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

    // Space down for one frame that holds a physics step.
    static void Jump()
    {
        Engine.Press(KeyCode.Space);
        MelonHost.Frame(Time.fixedDeltaTime);
        Engine.Release(KeyCode.Space);
    }

    static void Hold(KeyCode key, float seconds)
    {
        Engine.Press(key);
        try { Host.Seconds(seconds); }
        finally { Engine.Release(key); }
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
    public void StockBoardsKeepTheirLookSpeedAndJumpButHoverboardsDoNot()
    {
        Host.InMain();
        var board = Ride("offroadskateboard");
        Hold(KeyCode.LeftShift, 0.5f);
        Assert.Contains("offroad skateboard mat", Materials(board));
        Assert.DoesNotContain("golden offroad skateboard mat", Materials(board));
        Assert.Equal(25f, board.TopSpeed_Kmh);
        Assert.Equal(1f, board.TurnForce);
        // On the ground, Space jumps: the board leaves it.
        Assert.True(board.isGrounded);
        Jump();
        Assert.Equal(4f, board.Rb.velocity.y);
        Host.Seconds(0.5f);
        Assert.True(Y(board) > 1f && !board.isGrounded);

        // On a hoverboard, still on the ground, Space (the hover up key) is no jump.
        var proto = Ride("prototypehoverboard");
        Host.Seconds(0.1f);
        Assert.True(proto.isGrounded);
        Jump();
        Host.Seconds(0.2f);
        Assert.Equal((0f, 0f), (proto.Rb.velocity.y, Y(proto)));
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

        // A lost nozzle rebuilds the ride: one model with its effects again, and the speed still scaled from the stock 25.
        UnityEngine.Object.Destroy(board.GetComponentsInChildren<Transform>().First(t => t.name == "Boost NozzleL").gameObject);
        Host.Seconds(0.3f);
        Assert.Equal(30f, board.TopSpeed_Kmh, 3);
        Assert.Equal((1, 1, 1), (board.GetComponentsInChildren<Transform>().Count(t => t.name == "SM Model"),
            board.GetComponentsInChildren<Light>().Length, board.GetComponentsInChildren<Transform>().Count(t => t.name == "Boost NozzleL")));
    }

    [Fact]
    public void HoverboardsLiftOffAndOnlyThePrototypeIsHeldNearTheGround()
    {
        Host.InMain();
        var proto = Ride("prototypehoverboard");
        // Not driven for the first 0.5 s, then it lifts off to its resting height 0.25 over the ground.
        Host.Seconds(0.4f);
        Assert.Equal(0f, Y(proto));
        Host.Seconds(0.5f);
        Assert.InRange(Y(proto), 0.1f, 0.26f);
        // Up: no higher than ProtoHoverboardMaxHeight 2.2 over its resting height.
        Hold(KeyCode.Space, 2f);
        Assert.InRange(Y(proto), 2.3f, 2.46f);
        Host.Seconds(0.5f);
        Assert.InRange(Y(proto), 2.3f, 2.46f);
        Assert.False(proto.isGrounded);
        Assert.Equal(0f, proto.timeAirborne);
        Assert.True(proto.timeGrounded > 0f);
        Hold(KeyCode.LeftControl, 2f);
        Assert.InRange(Y(proto), 0.2f, 0.3f);

        // The Advanced climbs past that, holds its height, and comes down no lower than its resting height.
        var adv = Ride("advancedhoverboard");
        Assert.True(proto == null);
        Host.Seconds(0.6f);
        Hold(KeyCode.Space, 1.5f);
        Assert.True(Y(adv) > 4f, $"advanced at {Y(adv)}");
        Assert.Equal(0f, adv.timeAirborne);
        float top = Y(adv);
        Host.Seconds(0.5f);
        Assert.InRange(Y(adv), top - 0.1f, top + 1f);
        Hold(KeyCode.LeftControl, 2.5f);
        Assert.InRange(Y(adv), 0.2f, 0.3f);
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

        // Up is U, not Space, and the cap is 1.0 over the resting height 0.25; down is J.
        var proto = Ride("prototypehoverboard");
        Host.Seconds(1f);
        Hold(KeyCode.Space, 2f);
        Assert.InRange(Y(proto), 0.2f, 0.3f);
        Hold(KeyCode.U, 2f);
        Assert.InRange(Y(proto), 1.1f, 1.26f);
        Hold(KeyCode.LeftControl, 2f);
        Assert.InRange(Y(proto), 1.1f, 1.26f);
        Hold(KeyCode.J, 2f);
        Assert.InRange(Y(proto), 0.2f, 0.3f);
    }
}
