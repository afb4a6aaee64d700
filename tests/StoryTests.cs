using System.Reflection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.StandIn;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;
using S1API.Interaction;
using S1API.Quests.Constants;
using MixingStationMkIII;
using UnityEngine;
using UnityEngine.UI;
using PropertyT = Il2CppScheduleOne.Property.Property;

public class StoryTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    // Starts the mod as a new game process would (its per-session caches empty), with cfg in its settings, in "Main".
    static void Start(string cfg = "", Action<string> more = null)
    {
        foreach (var t in new[] { typeof(Heisenberg), typeof(CapnCook) }) t.GetField("_stages", Any).SetValue(null, null);
        typeof(SayHisNameQuest).GetProperty("Instance").SetValue(null, null);
        typeof(ACertainCookQuest).GetProperty("Instance").SetValue(null, null);
        RvSpot.ForTest(null);
        Host.InMain(d =>
        {
            File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\n" + cfg + "\n");
            more?.Invoke(d);
        });
    }

    static void Run(float seconds) => MelonHost.RunSeconds(seconds, 0.2f);
    static T Stage<T>(Type story) => (T)Convert.ChangeType(story.GetProperty("Current", Any).GetValue(null), typeof(T));
    static string Dir => Path.Combine(Host.UserData, "ScheduleMaintenance");
    static string Key
    {
        get
        {
            var i = Singleton<LoadManager>.Instance.ActiveSaveInfo;
            return Path.GetFileName(i.SavePath.TrimEnd('/', '\\')) + "@" + i.DateCreated.Ticks;
        }
    }
    static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;
    static string Node => DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel;
    static Employee Heis => NetworkSingleton<EmployeeManager>.Instance.AllEmployees.ToArray()
        .FirstOrDefault(e => e != null && !e.Fired && e.ID == Heisenberg.NpcId);

    // Picks each choice in turn, a beat apart, as the player clicks through the dialogue.
    static void Choose(DialogueHandler h, params int[] picks)
    {
        foreach (var i in picks) { h.ChoiceSelected(i); Run(0.1f); }
    }

    static void Talk(Employee e) { e.GetComponentInChildren<DialogueController>().Interacted(); Run(0.1f); }

    static void GiveMeth(int n, EQuality q)
    {
        var m = Registry.GetItem("meth").GetDefaultInstance(n).TryCast<ProductItemInstance>();
        m.SetQuality(q);
        PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(m);
    }

    [Fact]
    public void HeisenbergIsHiredForMethAndFeeAndRehiredAfterFiring()
    {
        Start(more: d => File.WriteAllText(Path.Combine(d, "SM_heisenberg_message.txt"), ""));
        Run(7);
        var h = Heis;
        Assert.NotNull(h);
        Assert.True(Vector3.Distance(h.transform.position, Heisenberg.SpotPosition) < 0.5f);
        Assert.Equal(0f, h.DailyWage);

        Talk(h);
        Assert.Equal("H_HELLO", Node);
        Choose(h.DialogueHandler, 0, 0, 0);
        Assert.False(h.DialogueHandler.IsDialogueInProgress);

        GiveMeth(20, EQuality.Premium);
        Talk(h);
        Assert.Equal("H_RETURN", Node);
        Choose(h.DialogueHandler, 0, 0, 0, 0);
        Assert.Equal("H_BROKE", Node);
        Assert.Equal(5000f, Cash);
        h.DialogueHandler.EndDialogue();

        NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(15000f);
        Talk(h);
        Choose(h.DialogueHandler, 0, 0, 0, 0);
        Assert.Equal("H_WHERE", Node);
        Assert.Equal(10000f, Cash);
        Choose(h.DialogueHandler, 0, 0, 0, 0, 0, 0);
        Assert.False(h.DialogueHandler.IsDialogueInProgress);
        Run(2);
        Assert.True(Heisenberg.EverHired);
        Assert.Equal("Warehouse", h.AssignedProperty.PropertyName);
        Assert.Equal(600f, h.DailyWage);
        Assert.Equal(1.5f, h.CurrentWorkSpeed);
        Assert.Equal(1.5f, h.Movement.SpeedController.SpeedMultiplier);
        Assert.Equal(8, ((Chemist)h).configuration.Stations.MaxItems);

        var station = new GameObject("Chemistry Station").AddComponent<ChemistryStation>();
        station.NPCUserObject = h.GetComponent<NetworkObject>();
        station.SendCookOperation(new ChemistryCookOperation { ProductQuality = EQuality.Standard });
        Assert.Equal(EQuality.Heavenly, station.CurrentCookOperation.ProductQuality);
        var oven = new GameObject("Lab Oven").AddComponent<LabOven>();
        oven.NPCUserObject = h.GetComponent<NetworkObject>();
        oven.SendCookOperation(new OvenCookOperation { IngredientQuality = EQuality.Standard });
        Assert.Equal(EQuality.Heavenly, oven.CurrentOperation.IngredientQuality);

        h.Fire();
        Run(7);
        var back = Heis;
        Assert.NotNull(back);
        Assert.True(h == null);
        Assert.True(Vector3.Distance(back.transform.position, Heisenberg.SpotPosition) < 0.5f);
        Assert.Equal(0f, back.DailyWage);
        Assert.Equal(4, ((Chemist)back).configuration.Stations.MaxItems);
        Talk(back);
        Assert.Equal("H_BACK", Node);
        Choose(back.DialogueHandler, 0, 0, 0, 0);
        Assert.Equal(0f, Cash);
        Run(2);
        Assert.Equal(600f, back.DailyWage);
        Assert.Equal("Warehouse", back.AssignedProperty.PropertyName);
    }

    static MSGConversation Texts => (MSGConversation)typeof(Heisenberg).GetField("_convo", Any).GetValue(null);
    static Dealer Cap => CapnCook.TestNpc();
    static InteractionPrompt Knock => InteractionPrompt.On(GameObject.Find("SM RV Door"));
    static Color Hex(string h) { ColorUtility.TryParseHtmlString("#" + h, out var c); return c; }

    [Fact]
    public void IntroTextsComeOnWakingPastBagmanAndFromTheTriggerFile()
    {
        Start();
        var level = NetworkSingleton<LevelManager>.Instance;
        level.Rank = ERank.Bagman;
        level.Tier = 3;
        Run(6);
        var clock = NetworkSingleton<TimeManager>.Instance;
        clock.Sleep();
        Run(13);
        Assert.Null(Texts);
        Assert.Equal(0, Stage<int>(typeof(Heisenberg)));

        level.Tier = 4;
        clock.Sleep();
        Run(13);
        var texts = Texts;
        Assert.Equal("Unknown Number", texts._sender.Name);
        Assert.Equal(Heisenberg.NpcId, texts.contactId);
        Assert.False(texts.isKnown);
        var msgs = texts.messageHistory.ToArray();
        Assert.Equal(3, msgs.Length);
        Assert.StartsWith("I've heard you're producing", msgs[0].text);
        Assert.Contains("Les Ordures Puantes", msgs[2].text);
        Assert.All(msgs, m => Assert.Equal(Message.ESenderType.Other, m.sender));
        Assert.Equal(new[] { false, false, true }, msgs.Select(m => m.endOfGroup));
        Assert.Equal(1, Stage<int>(typeof(Heisenberg)));
        Assert.Contains(Key + "=1", File.ReadAllLines(Path.Combine(Dir, "heisenberg.txt")));

        // Waking again once texted sends nothing; the trigger file sends the texts again (and is deleted) without
        // pulling a later stage back.
        clock.Sleep();
        Run(13);
        Assert.Equal(3, texts.messageHistory.Count);
        Heisenberg.DebugSetStage(2);
        string trigger = Path.Combine(Host.UserData, "SM_heisenberg_message.txt");
        File.WriteAllText(trigger, "");
        Run(9);
        Assert.False(File.Exists(trigger));
        Assert.Equal(6, texts.messageHistory.Count);
        Assert.Same(texts, Texts);
        Assert.Equal(2, Stage<int>(typeof(Heisenberg)));
    }

    [Fact]
    public void StagesComeBackAfterARestartForTheirOwnSaveOnly()
    {
        Start();
        Heisenberg.DebugSetStage(2);
        CapnCook.DebugSetStage(2);
        string key = Key;
        string heis = File.ReadAllText(Path.Combine(Dir, "heisenberg.txt")), cap = File.ReadAllText(Path.Combine(Dir, "capncook.txt"));
        Assert.Equal(key + "=2", heis.Trim());
        Assert.Equal(key + "=2", cap.Trim());

        // A restart: the files hold this save's stages, an old-style line and a key with '=' in it.
        Start(more: d =>
        {
            Directory.CreateDirectory(Path.Combine(d, "ScheduleMaintenance"));
            File.WriteAllText(Path.Combine(d, "ScheduleMaintenance", "heisenberg.txt"), heis + "Old@1=Hired\na=b@2=3\n");
            File.WriteAllText(Path.Combine(d, "ScheduleMaintenance", "capncook.txt"), cap);
        });
        Assert.Equal(key, Key);
        Assert.Equal(2, Stage<int>(typeof(Heisenberg)));
        Assert.Equal(1, CapnCook.QuestProgress);
        var read = (System.Collections.IDictionary)typeof(Heisenberg).GetField("_stages", Any).GetValue(null);
        Assert.False(read.Contains("Old@1"));
        Assert.True(read.Contains("a=b@2"));

        // Another save has its own (none); with no save loaded nothing reads or is stored.
        var load = Singleton<LoadManager>.Instance;
        var mine = load.ActiveSaveInfo;
        load.ActiveSaveInfo = MenuScene.Saves.First(s => s != mine);
        Assert.Equal(0, Stage<int>(typeof(Heisenberg)));
        Assert.Equal(0, CapnCook.QuestProgress);
        load.ActiveSaveInfo = null;
        Heisenberg.DebugSetStage(3);
        Assert.Equal(0, Stage<int>(typeof(Heisenberg)));
        load.ActiveSaveInfo = mine;
        Assert.Equal(2, Stage<int>(typeof(Heisenberg)));
        Assert.DoesNotContain("=3", File.ReadAllText(Path.Combine(Dir, "heisenberg.txt")).Replace("a=b@2=3", ""));
    }

    [Fact]
    public void HeisenbergCountsOnlyPremiumMethAndWaitsForRoomAtAProperty()
    {
        Start();
        var warehouse = PropertyT.OwnedProperties.ToArray().First(p => p != null);
        warehouse.EmployeeCapacity = 0;
        Heisenberg.DebugSetStage(2);
        Run(7);
        Assert.Null(Heis);
        Assert.True(Host.Logged("every property is at its employee limit"));
        warehouse.EmployeeCapacity = 10;
        Run(1.2f);
        var h = Heis;
        Assert.NotNull(h);

        GiveMeth(19, EQuality.Premium);
        GiveMeth(5, EQuality.Heavenly);
        Talk(h);
        Assert.Equal("H_STILL", Node);
        Choose(h.DialogueHandler, 0, 0, 0);
        Assert.False(h.DialogueHandler.IsDialogueInProgress);
        Assert.Equal(2, Stage<int>(typeof(Heisenberg)));
        GiveMeth(1, EQuality.Premium);
        Talk(h);
        Assert.Equal("H_RETURN", Node);
        Choose(h.DialogueHandler, 0, 0, 0);
        Assert.Equal("H_FEE", Node);
        Choose(h.DialogueHandler, 1);
        Assert.False(h.DialogueHandler.IsDialogueInProgress);
        Assert.Equal(5000f, Cash);
        Assert.False(Heisenberg.EverHired);

        // Anyone else at a station cooks as usual.
        var station = new GameObject("Chemistry Station").AddComponent<ChemistryStation>();
        Il2CppScheduleOne.Console.SubmitCommand("addemployee chemist warehouse");
        var other = NetworkSingleton<EmployeeManager>.Instance.AllEmployees.ToArray().Last();
        station.NPCUserObject = other.GetComponent<NetworkObject>();
        station.SendCookOperation(new ChemistryCookOperation { ProductQuality = EQuality.Standard });
        Assert.Equal(EQuality.Standard, station.CurrentCookOperation.ProductQuality);
        station.NPCUserObject = h.GetComponent<NetworkObject>();
        station.SendCookOperation(new ChemistryCookOperation { ProductQuality = EQuality.Standard });
        Assert.Equal(EQuality.Standard, station.CurrentCookOperation.ProductQuality);
    }

    [Fact]
    public void StoryQuestsFollowTheStages()
    {
        Start();
        Run(6.5f);
        Assert.Null(SayHisNameQuest.Instance);
        Heisenberg.DebugSetStage(1);
        Run(1.2f);
        var say = SayHisNameQuest.Instance;
        Assert.Equal(QuestState.Active, say.State);
        Assert.Equal(new[] { QuestState.Active, QuestState.Inactive, QuestState.Inactive }, new[] { say.Meet, say.Meth, say.Hire }.Select(e => e.State));
        Assert.All(say.QuestEntries, e => Assert.Equal(Heisenberg.SpotPosition, e.POIPosition));
        Heisenberg.DebugSetStage(2);
        Run(1.2f);
        Assert.Equal(new[] { QuestState.Completed, QuestState.Active, QuestState.Inactive }, new[] { say.Meet, say.Meth, say.Hire }.Select(e => e.State));
        Assert.Null(ACertainCookQuest.Instance);
        Heisenberg.DebugSetStage(3);
        Run(1.2f);
        Assert.Equal(QuestState.Completed, say.State);
        Assert.All(say.QuestEntries, e => Assert.Equal(QuestState.Completed, e.State));
        var cook = ACertainCookQuest.Instance;
        Assert.Equal(QuestState.Active, cook.State);
        Assert.Equal(new[] { QuestState.Active, QuestState.Inactive }, new[] { cook.Find, cook.Recruit }.Select(e => e.State));
        Assert.All(cook.QuestEntries, e => Assert.Equal(CapnCook.Door, e.POIPosition));
        CapnCook.DebugSetStage(2);
        Run(1.2f);
        Assert.Equal(new[] { QuestState.Completed, QuestState.Active }, new[] { cook.Find, cook.Recruit }.Select(e => e.State));
        // The game's recruit flag wins: recruited in the game, he counts as recruited.
        CapnCookNpc.Instance.Dealer.RecruitDealer();
        Run(2.2f);
        Assert.Equal(2, CapnCook.QuestProgress);
        Assert.Equal(QuestState.Completed, cook.State);

        // After a restart with him hired and no quest left, only the second quest is made.
        string file = File.ReadAllText(Path.Combine(Dir, "heisenberg.txt"));
        Start(more: d =>
        {
            Directory.CreateDirectory(Path.Combine(d, "ScheduleMaintenance"));
            File.WriteAllText(Path.Combine(d, "ScheduleMaintenance", "heisenberg.txt"), file);
        });
        Run(6.5f);
        Assert.Null(SayHisNameQuest.Instance);
        Assert.Equal(QuestState.Active, ACertainCookQuest.Instance.State);
    }

    [Fact]
    public void HeisenbergAndTheCapnWearTheModsLooks()
    {
        Start(more: d => File.WriteAllText(Path.Combine(d, "SM_heisenberg_message.txt"), ""));
        Run(7);
        var look = Heis.GetComponentInChildren<AvatarAppearance>();
        Assert.Equal(new[] { "porkpiehat", "rectangularframeglasses", "buttonupshirt", "collarjacket", "jeans", "dressshoes" },
            look._wornObjects.ToArray().Select(o => o.Id));
        var naked = look.AppliedNakedAppearance;
        Assert.Equal(1.79f, naked.Height);
        Assert.Equal(Hex("e3c4ac"), naked.SkinColor);
        Assert.Equal(Hex("57504a"), naked.HairColor);
        Assert.Equal(new[] { "neutralface", "balding", "goatee" }, naked.AvatarObjects.ToArray().Select(o => o.Id));
        // Empty colour strings stay empty: they read as white.
        Assert.Equal(Color.white, naked.LeftEyebrowSettings.Color);
        Assert.Equal(Color.white, look._wornObjects.ToArray().First(o => o.Id == "collarjacket").Colors[0].Value);
        Assert.Equal(Hex("b8a682"), look._wornObjects.ToArray().First(o => o.Id == "jeans").Colors[0].Value);

        var cap = Cap.GetComponentInChildren<AvatarAppearance>(true);
        Assert.Equal(new[] { "tshirt", "collarjacket", "jeans", "sneakers" }, cap._wornObjects.ToArray().Select(o => o.Id));
        Assert.Equal(Hex("d9b52c"), cap._wornObjects[1].Colors[0].Value);
        Assert.Equal(1.74f, cap.AppliedNakedAppearance.Height);
        Assert.Equal(Color.white, cap.AppliedNakedAppearance.SkinColor);
    }

    [Fact]
    public void KrystalShipComesFourDaysAfterTheIntroAtTheOldRvOrInTheWoods()
    {
        Start();
        Run(7);
        var clock = NetworkSingleton<TimeManager>.Instance;
        clock.ElapsedDays = 4;
        Run(1.2f);
        Assert.Null(CapnCook.Rv);
        Quest.Quests.ToArray().First(q => q.title == Story.IntroQuest).State = EQuestState.Completed;
        clock.ElapsedDays = 3;
        Run(1.2f);
        Assert.Null(CapnCook.Rv);
        clock.ElapsedDays = 4;
        Run(1.2f);
        var ship = CapnCook.Rv;
        Assert.Equal("SM Krystal Ship (Cap'n Cook)", ship.name);
        Assert.Equal(Story.RvAt, ship.transform.position);
        Assert.Null(GameObject.Find("@Properties/RV/Destroyed RV"));
        Assert.Contains(ship.GetComponentsInChildren<MeshRenderer>(true), r => r.sharedMaterial.name == "rv_Main (Krystal)");
        Assert.True(KrystalShip.HasDoor);
        Assert.Equal("Knock", Knock.Message);
        Assert.Contains(Key + "=1", File.ReadAllLines(Path.Combine(Dir, "capncook.txt")));

        Start("CapnCookSpot = \"Woods\"");
        Run(7);
        Quest.Quests.ToArray().First(q => q.title == Story.IntroQuest).State = EQuestState.Completed;
        NetworkSingleton<TimeManager>.Instance.ElapsedDays = 4;
        Run(1.2f);
        Assert.Equal(RvSpot.WoodsShipName, CapnCook.Rv.name);
        Assert.Equal(RvSpot.WoodsPosition, CapnCook.Rv.transform.position);
        Assert.NotNull(GameObject.Find("@Properties/RV/Destroyed RV"));
        Assert.Equal("Knock", InteractionPrompt.On(GameObject.Find(RvSpot.WoodsDoorName)).Message);
    }

    [Fact]
    public void CapnIsRecruitedFromTheThirdKnockOnceHeisenbergWasHired()
    {
        Start();
        Run(6.5f);
        CapnCook.DebugSetStage(1);
        Run(1.2f);
        var npc = Cap;
        var talk = npc.DialogueHandler;
        Assert.False(npc.isVisible);
        Assert.True(Vector3.Distance(npc.transform.position, CapnCook.Inside) < 1.5f);

        foreach (var word in new[] { "rustling", "Go away" })
        {
            Knock.Interact();
            Assert.Equal("C_NARR", Node);
            Assert.Contains(word, DialogueHandler.ActiveDialogueNode.DialogueText);
            Assert.Equal("???", npc.FirstName);
            Choose(talk, 0);
            Assert.False(talk.IsDialogueInProgress);
        }
        Knock.Interact();
        Assert.False(talk.IsDialogueInProgress);
        Heisenberg.DebugSetStage(3);
        var away = Vector3.ProjectOnPlane(CapnCook.Door - CapnCook.RvPosition, Vector3.up).normalized;
        PlayerSingleton<PlayerMovement>.Instance.Teleport(CapnCook.Door + away * 1.5f, true);
        Knock.Interact();
        Assert.Equal("C_WHO", Node);
        Assert.Equal("Cap'n Cook", npc.FullName);
        Choose(talk, 0);
        Assert.Equal("C_WHAT", Node);
        Assert.Equal(1, CapnCook.QuestProgress);
        Assert.True(npc.isVisible);
        Assert.True(Vector3.Distance(npc.transform.position, CapnCook.Door) < 1.5f);
        Choose(talk, 0, 0, 0, 0);
        Assert.Equal("C_BROKE", Node);
        Choose(talk, 0);
        Assert.Equal(5000f, Cash);
        Assert.False(npc.IsRecruited);
        Run(5);
        Assert.False(npc.isVisible);

        NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(15000f);
        Knock.Interact();
        Assert.Equal("C_AGAIN", Node);
        Assert.True(npc.isVisible);
        Choose(talk, 0, 0);
        Assert.Equal("C_PAID", Node);
        Assert.Equal(12000f, Cash);
        Assert.True(npc.IsRecruited);
        Assert.Equal(2, CapnCook.QuestProgress);
        Choose(talk, 0, 0);
        Run(1.2f);
        Assert.Equal("Krystal Ship", npc.Home.BuildingName);
        Assert.Equal("Cap'n Cook is out", Knock.Message);
        Knock.Interact();
        Assert.False(talk.IsDialogueInProgress);
    }

    [Fact]
    public void CapnPaysMoreCarriesTwentySlotsTradesInTenColumnsAndTakesTwiceTheCustomers()
    {
        Start();
        Run(6.5f);
        var cap = Cap;
        var other = Dealer.AllPlayerDealers.ToArray().First(d => d != null && d.ID == "dealer_north");
        float capCash = cap.Cash, otherCash = other.Cash;
        cap.SubmitPayment(1000f);
        other.SubmitPayment(1000f);
        Assert.Equal(capCash + 1350f, cap.Cash);
        Assert.Equal(otherCash + 1000f, other.Cash);
        Assert.Equal(20, cap.Inventory.ItemSlots.Count);
        Assert.Equal(10, other.Inventory.ItemSlots.Count);

        var menu = Singleton<StorageMenu>.Instance;
        var grid = menu.SlotGridLayout;
        grid.constraint = GridLayoutGroup.Constraint.Flexible;
        grid.constraintCount = 5;
        var close = menu.CloseButtonContainer.anchoredPosition;
        menu.Open(other.Inventory, other.FullName, "", null);
        Assert.Equal(5, grid.constraintCount);
        menu.CloseMenu();
        menu.Open(cap.Inventory, "Cap'n Cook", "", null);
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 10), (grid.constraint, grid.constraintCount));
        Assert.Equal(close.y - 88f, menu.CloseButtonContainer.anchoredPosition.y);
        menu.CloseMenu();
        Assert.Equal((GridLayoutGroup.Constraint.Flexible, 5), (grid.constraint, grid.constraintCount));
        Assert.Equal(close, menu.CloseButtonContainer.anchoredPosition);

        var customers = UnityEngine.Object.FindObjectsOfType<Customer>().OrderBy(c => int.Parse(c.NPC.ID.Split('_')[1])).ToArray();
        foreach (var c in customers) cap.AddCustomer(c);
        var app = DealerManagementApp.Instance;
        app.SetOpen(true);
        app.SetDisplayedDealer(cap);
        var rows = app.CustomerEntries.ToArray();
        Assert.Equal(16, rows.Length);
        Assert.Equal(12, rows.Count(r => r.gameObject.activeSelf));
        Assert.Equal("Assigned Customers (12/16)", app.CustomerTitleLabel.text);
        Assert.True(app.AssignCustomerButton.gameObject.activeSelf);
        Assert.Equal(customers[9].NPC.FullName, rows[9].Find("Name").GetComponent<Text>().text);
        rows[10].Find("Remove").GetComponent<Button>().onClick.Invoke();
        Assert.DoesNotContain(customers[10], cap.AssignedCustomers.ToArray());
        Assert.Equal(11, rows.Count(r => r.gameObject.activeSelf));
        app.SetDisplayedDealer(other);
        Assert.All(rows.Skip(8), r => Assert.False(r.gameObject.activeSelf));
    }
}
