/*
 * Drives the mod's two story lines in a loaded game. Heisenberg texts the player, waits at his
 * spot to be hired for twenty premium meth and a fee, then cooks at Heavenly quality and can be
 * rehired after firing; Cap'n Cook appears in the Krystal Ship after the intro quest, answers
 * knocks and is recruited as a dealer with more pay, slots and customers. Each story's stage is
 * stored per save in a text file under UserData and read back after a restart. Tests begin with
 * Start, clearing cached state through Forget, and advance game time with Run.
 */
using System.Reflection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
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
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.StandIn;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;
using MixingStationMkIII;
using S1API.Interaction;
using S1API.Quests.Constants;
using UnityEngine;
using UnityEngine.UI;

public class StoryTests : IDisposable
{
    /// <summary>
    /// Static members of any visibility; without the Instance flag these find only static fields
    /// and properties, which is what the mod's caches are.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    // Empties the mod's per-session caches (stages, quests, ship spot), as a new game process has them.
    static void Forget()
    {
        foreach (var t in new[] { typeof(Heisenberg), typeof(CapnCook) }) t.GetField("_stages", Any).SetValue(null, null);
        typeof(SayHisNameQuest).GetProperty("Instance").SetValue(null, null);
        typeof(ACertainCookQuest).GetProperty("Instance").SetValue(null, null);
        RvSpot.ForTest(null);
    }

    /// <summary>
    /// xUnit builds a new class instance for each test and disposes it afterwards, so cached stages
    /// never carry from one test into the next, even after a failure.
    /// </summary>
    public void Dispose() => Forget();

    // A new game process: the mod starts with cfg (and what more adds to UserData) and loads "Main".
    static void Start(string cfg = "", Action<string> more = null)
    {
        Forget();
        Host.InMain(d =>
        {
            // The section header comes first, and cfg gets a trailing newline so a single setting
            // like "CapnRvHome = false" ends its line; more runs after and can drop extra files,
            // such as the trigger or saved stage files, before the game starts.
            File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\n" + cfg + "\n");
            more?.Invoke(d);
        });
    }

    /// <summary>
    /// Writes a stage file into the ScheduleMaintenance folder of a UserData directory, creating
    /// the folder first, so a restart finds stages as if an earlier game had written them.
    /// </summary>
    static void Put(string d, string name, string text)
    {
        Directory.CreateDirectory(Path.Combine(d, "ScheduleMaintenance"));
        File.WriteAllText(Path.Combine(d, "ScheduleMaintenance", name), text);
    }

    /// <summary>
    /// An empty file: only its presence matters, and the mod deletes it once it has sent the intro
    /// texts.
    /// </summary>
    static void Trigger(string d) => File.WriteAllText(Path.Combine(d, "SM_heisenberg_message.txt"), "");
    /// <summary>
    /// The second argument is s capped at 0.5: Run(0.1f) passes 0.1, Run(7) passes 0.5.
    /// </summary>
    static void Run(float s) => MelonHost.RunSeconds(s, Math.Min(0.5f, s));
    /// <summary>
    /// Current is private and static; Convert.ToInt32 turns its value into an int whether it is an
    /// enum or a number.
    /// </summary>
    static int HeisStage => Convert.ToInt32(typeof(Heisenberg).GetProperty("Current", Any).GetValue(null));
    static string File_(string name) => Path.Combine(Host.UserData, "ScheduleMaintenance", name);
    /// <summary>
    /// The per-save key used in stage files, the save folder name and its creation ticks joined by
    /// '@'; each file line is "key=stage".
    /// </summary>
    static string Key => Singleton<LoadManager>.Instance.ActiveSaveInfo is var i ? Path.GetFileName(i.SavePath) + "@" + i.DateCreated.Ticks : "";
    static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;
    static string Node => DialogueHandler.ActiveDialogueNode?.DialogueNodeLabel;
    static string Said => DialogueHandler.ActiveDialogueNode?.DialogueText;
    /// <summary>
    /// Null both before he is hired and after he is fired, since fired employees and null entries
    /// are skipped.
    /// </summary>
    static Employee Heis => NetworkSingleton<EmployeeManager>.Instance.AllEmployees.ToArray().FirstOrDefault(e => e != null && !e.Fired && e.ID == Heisenberg.NpcId);
    /// <summary>
    /// The private static conversation of his texts; null until the intro texts are sent.
    /// </summary>
    static MSGConversation Texts => (MSGConversation)typeof(Heisenberg).GetField("_convo", Any).GetValue(null);
    static Dealer Cap => CapnCook.TestNpc();
    /// <summary>
    /// The prompt on the door at the default ship spot; the woods spot names its door
    /// RvSpot.WoodsDoorName instead.
    /// </summary>
    static InteractionPrompt Knock => InteractionPrompt.On(GameObject.Find("SM RV Door"));
    static Color Hex(string h) { ColorUtility.TryParseHtmlString("#" + h, out var c); return c; }
    static string[] Worn(AvatarAppearance a) => a._wornObjects.ToArray().Select(o => o.Id).ToArray();
    /// <summary>
    /// First throws if nothing worn has that id; only the first colour slot is read.
    /// </summary>
    static Color Colour(AvatarAppearance a, string id) => a._wornObjects.ToArray().First(o => o.Id == id).Colors[0].Value;

    // Picks each choice in turn, a beat apart, as the player clicks through a dialogue.
    static void Choose(DialogueHandler h, params int[] picks) { foreach (var i in picks) { h.ChoiceSelected(i); Run(0.1f); } }
    /// <summary>
    /// The short run after Interacted lets the dialogue open so Node can be read.
    /// </summary>
    static void Talk(Employee e) { e.GetComponentInChildren<DialogueController>().Interacted(); Run(0.1f); }

    static void GiveMeth(int n, EQuality q)
    {
        // TryCast turns the game's item instance into a product instance so its quality can be set
        // before it goes into the inventory.
        var m = Registry.GetItem("meth").GetDefaultInstance(n).TryCast<ProductItemInstance>();
        m.SetQuality(q);
        PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(m);
    }

    /// <summary>
    /// Sent by the trigger file, Heisenberg waits on the ground at his spot, unpaid, in his own
    /// clothes. With 20 premium meth but only 5000 cash the talk ends at H_BROKE and nothing is
    /// taken; with 20000 he takes 10000 at H_WHERE and joins the Warehouse at 600 a day with 1.5
    /// speed and 8 stations. Fired, he returns unpaid with 4 stations and rejoins for another
    /// 10000.
    /// </summary>
    [Fact]
    public void HeisenbergIsHiredForMethAndFeeAndRehiredAfterFiring()
    {
        Start(more: Trigger);
        Run(7);
        var h = Heis;
        // At his spot, set down on the ground under it.
        var spot = Vector3.Scale(Heisenberg.SpotPosition, new Vector3(1f, 0f, 1f));
        // y is zeroed because he stands on the ground below the spot, not at its height.
        Assert.True(Vector3.Distance(h.transform.position, spot) < 0.5f);
        Assert.Equal(0f, h.DailyWage);
        var look = h.GetComponentInChildren<AvatarAppearance>();
        Assert.Equal(new[] { "porkpiehat", "rectangularframeglasses", "buttonupshirt", "collarjacket", "jeans", "dressshoes" }, Worn(look));
        // Empty colour strings stay empty: they read as white.
        Assert.Equal((1.79f, Hex("e3c4ac"), Color.white, Color.white), (look.AppliedNakedAppearance.Height,
            look.AppliedNakedAppearance.SkinColor, look.AppliedNakedAppearance.LeftEyebrowSettings.Color, Colour(look, "collarjacket")));

        var station = new GameObject("Chemistry Station").AddComponent<ChemistryStation>();
        var oven = new GameObject("Lab Oven").AddComponent<LabOven>();
        // Bare station and oven whose NPC user is his network object, so their cook operations
        // count as his.
        station.NPCUserObject = oven.NPCUserObject = h.GetComponent<NetworkObject>();
        station.SendCookOperation(new ChemistryCookOperation { ProductQuality = EQuality.Standard });
        // Before he is hired a Standard cook stays Standard.
        Assert.Equal(EQuality.Standard, station.CurrentCookOperation.ProductQuality);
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
        Assert.Equal(("Warehouse", 600f, 1.5f, 1.5f, 8), (h.AssignedProperty.PropertyName, h.DailyWage, h.CurrentWorkSpeed,
            h.Movement.SpeedController.SpeedMultiplier, ((Chemist)h).configuration.Stations.MaxItems));

        station.SendCookOperation(new ChemistryCookOperation { ProductQuality = EQuality.Standard });
        // After hiring, a Standard request comes out Heavenly for both the station and the oven.
        Assert.Equal(EQuality.Heavenly, station.CurrentCookOperation.ProductQuality);
        oven.SendCookOperation(new OvenCookOperation { IngredientQuality = EQuality.Standard });
        Assert.Equal(EQuality.Heavenly, oven.CurrentOperation.IngredientQuality);

        h.Fire();
        Run(7);
        var back = Heis;
        // The fired employee's object is destroyed, which Unity's == reports as null; back is a
        // new employee.
        Assert.True(h == null);
        Assert.True(Vector3.Distance(back.transform.position, spot) < 0.5f);
        Assert.Equal((0f, 4), (back.DailyWage, ((Chemist)back).configuration.Stations.MaxItems));
        Talk(back);
        Assert.Equal("H_BACK", Node);
        Choose(back.DialogueHandler, 0, 0, 0, 0);
        // Rejoining takes the 10000 left from earlier, leaving 0.
        Assert.Equal(0f, Cash);
        Run(2);
        Assert.Equal(("Warehouse", 600f), (back.AssignedProperty.PropertyName, back.DailyWage));
    }

    /// <summary>
    /// At Bagman 3 waking sends nothing; at Bagman 4 it sends three texts from an unknown number as
    /// one group and stores stage 1 for the save. Waking again adds nothing, while the trigger file
    /// resends the texts, is deleted, and leaves a later stage set in between untouched.
    /// </summary>
    [Fact]
    public void IntroTextsComeOnWakingPastBagmanAndFromTheTriggerFile()
    {
        Start();
        var level = NetworkSingleton<LevelManager>.Instance;
        var clock = NetworkSingleton<TimeManager>.Instance;
        level.Rank = ERank.Bagman;
        level.Tier = 3;
        Run(6);
        clock.Sleep();
        Run(7);
        Assert.Null(Texts);
        Assert.Equal(0, HeisStage);

        level.Tier = 4;
        clock.Sleep();
        Run(13);
        var texts = Texts;
        Assert.Equal(("Unknown Number", Heisenberg.NpcId, false), (texts._sender.Name, texts.contactId, texts.isKnown));
        var msgs = texts.messageHistory.ToArray();
        Assert.StartsWith("I've heard you're producing", msgs[0].text);
        Assert.Contains("Les Ordures Puantes", msgs[2].text);
        Assert.All(msgs, m => Assert.Equal(Message.ESenderType.Other, m.sender));
        // Only the last of the three closes the group.
        Assert.Equal(new[] { false, false, true }, msgs.Select(m => m.endOfGroup));
        Assert.Contains(Key + "=1", File.ReadAllLines(File_("heisenberg.txt")));

        // Waking again sends nothing; the file sends them again (and goes) without pulling a later stage back.
        clock.Sleep();
        Run(8);
        // Still three: a second wake doesn't resend.
        Assert.Equal(3, texts.messageHistory.Count);
        Heisenberg.DebugSetStage(2);
        Trigger(Host.UserData);
        Run(9);
        Assert.False(File.Exists(Path.Combine(Host.UserData, "SM_heisenberg_message.txt")));
        // Three more from the file, six in all, while the stage stays at 2.
        Assert.Equal(6, Texts.messageHistory.Count);
        Assert.Equal(2, HeisStage);
    }

    /// <summary>
    /// Stages set with DebugSetStage are written to each story's file as one "key=2" line and come
    /// back after a restart for the same save. A line whose value isn't a number is dropped, and a
    /// key holding '=' is split at its last '=', so "a=b@2=3" reads as key "a=b@2". Another save
    /// reads 0, and with no save loaded a stage is neither read nor written.
    /// </summary>
    [Fact]
    public void StagesComeBackAfterARestartForTheirOwnSaveOnly()
    {
        Start();
        Heisenberg.DebugSetStage(2);
        CapnCook.DebugSetStage(2);
        string key = Key, heis = File.ReadAllText(File_("heisenberg.txt")), cap = File.ReadAllText(File_("capncook.txt"));
        Assert.Equal((key + "=2", key + "=2"), (heis.Trim(), cap.Trim()));

        // After a restart; the file also holds an old-style line and a key with '=' in it.
        Start(more: d => { Put(d, "heisenberg.txt", heis + "Old@1=Hired\na=b@2=3\n"); Put(d, "capncook.txt", cap); });
        // Cap'n Cook's stored stage 2 shows here as QuestProgress 1.
        Assert.Equal((key, 2, 1), (Key, HeisStage, CapnCook.QuestProgress));
        var read = (System.Collections.IDictionary)typeof(Heisenberg).GetField("_stages", Any).GetValue(null);
        Assert.Equal((false, true), (read.Contains("Old@1"), read.Contains("a=b@2")));

        // Another save has its own (none); with no save loaded nothing reads or is stored.
        var load = Singleton<LoadManager>.Instance;
        var mine = load.ActiveSaveInfo;
        // Any save other than the loaded one has no lines of its own, so both read as 0.
        load.ActiveSaveInfo = MenuScene.Saves.First(s => s != mine);
        Assert.Equal((0, 0), (HeisStage, CapnCook.QuestProgress));
        load.ActiveSaveInfo = null;
        Heisenberg.DebugSetStage(3);
        Assert.Equal(0, HeisStage);
        load.ActiveSaveInfo = mine;
        Assert.Equal(2, HeisStage);
        // Three lines, as the file held after the restart, so setting stage 3 with no save loaded
        // wrote nothing.
        Assert.Equal(3, File.ReadAllLines(File_("heisenberg.txt")).Length);
    }

    /// <summary>
    /// With the first owned property's employee limit at 0 he doesn't appear and a message is
    /// logged; raising it lets him appear within 1.2 s. Meth counts only at Premium: 19 Premium and
    /// 5 Heavenly get H_STILL, one more Premium gets H_RETURN, and turning the offer down leaves
    /// cash and hiring unchanged.
    /// </summary>
    [Fact]
    public void HeisenbergCountsOnlyPremiumMethAndWaitsForRoomAtAProperty()
    {
        Start();
        var warehouse = Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray().First(p => p != null);
        warehouse.EmployeeCapacity = 0;
        Heisenberg.DebugSetStage(2);
        Run(7);
        Assert.Null(Heis);
        Assert.True(Host.Logged("every property is at its employee limit"));
        warehouse.EmployeeCapacity = 10;
        Run(1.2f);
        var h = Heis;

        GiveMeth(19, EQuality.Premium);
        GiveMeth(5, EQuality.Heavenly);
        Talk(h);
        Assert.Equal("H_STILL", Node);
        Choose(h.DialogueHandler, 0, 0, 0);
        GiveMeth(1, EQuality.Premium);
        Talk(h);
        Assert.Equal("H_RETURN", Node);
        // The final pick of 1 instead of 0 declines the offer.
        Choose(h.DialogueHandler, 0, 0, 0, 1);
        Assert.False(h.DialogueHandler.IsDialogueInProgress);
        Assert.Equal((5000f, false), (Cash, Heisenberg.EverHired));

    }

    /// <summary>
    /// Before any stage there is no quest. For stages 1 to 3 each row records the quest, Meet, Meth
    /// and Hire states; stage 3 completes the quest and creates the cook quest, whose Find and
    /// Recruit follow Cap'n Cook's stage and the game's own recruiting. After a restart the first
    /// quest is not made again.
    /// </summary>
    [Fact]
    public void StoryQuestsFollowTheStages()
    {
        Start();
        Run(6.5f);
        Assert.Null(SayHisNameQuest.Instance);
        var states = new List<QuestState[]>();
        foreach (int stage in new[] { 1, 2, 3 })
        {
            Heisenberg.DebugSetStage(stage);
            Run(1.2f);
            var q = SayHisNameQuest.Instance;
            states.Add(new[] { q.State, q.Meet.State, q.Meth.State, q.Hire.State });
            Assert.All(q.QuestEntries, e => Assert.Equal(Heisenberg.SpotPosition, e.POIPosition));
            Assert.Equal(stage == 3, ACertainCookQuest.Instance != null);
        }
        var (A, I, C) = (QuestState.Active, QuestState.Inactive, QuestState.Completed);
        // Hire never shows Active in these steps: stage 3 completes it straight away.
        Assert.Equal(new[] { new[] { A, A, I, I }, new[] { A, C, A, I }, new[] { C, C, C, C } }, states);

        var cook = ACertainCookQuest.Instance;
        Assert.All(cook.QuestEntries, e => Assert.Equal(CapnCook.Door, e.POIPosition));
        Assert.Equal(new[] { A, A, I }, new[] { cook.State, cook.Find.State, cook.Recruit.State });
        CapnCook.DebugSetStage(2);
        Run(1.2f);
        Assert.Equal(new[] { A, C, A }, new[] { cook.State, cook.Find.State, cook.Recruit.State });
        // Recruited in the game, he counts as recruited.
        CapnCookNpc.Instance.Dealer.RecruitDealer();
        Run(2.2f);
        Assert.Equal(new[] { C, C, C }, new[] { cook.State, cook.Find.State, cook.Recruit.State });

        // After a restart with him hired and no quest left, only the second quest is made.
        string file = File.ReadAllText(File_("heisenberg.txt"));
        // Only the Heisenberg file is carried over, so Cap'n Cook starts again and his quest is
        // Active.
        Start(more: d => Put(d, "heisenberg.txt", file));
        Run(6.5f);
        Assert.Null(SayHisNameQuest.Instance);
        Assert.Equal(A, ACertainCookQuest.Instance.State);
    }

    /// <summary>
    /// The ship needs the intro quest completed and four elapsed days: active at day 4 or completed
    /// at day 3 brings nothing. At the default spot it stands at Story.RvAt with Krystal paint, the
    /// destroyed RV removed, a knock prompt and stage 1 stored; in the woods the destroyed RV
    /// stays.
    /// </summary>
    [Fact]
    public void KrystalShipComesFourDaysAfterTheIntroAtTheOldRvOrInTheWoods()
    {
        Start();
        Run(7);
        var clock = NetworkSingleton<TimeManager>.Instance;
        var intro = Quest.Quests.ToArray().First(q => q.title == Story.IntroQuest);
        foreach (var (done, days) in new[] { (false, 4), (true, 3) })
        {
            intro.State = done ? EQuestState.Completed : EQuestState.Active;
            clock.ElapsedDays = days;
            Run(1.2f);
            Assert.Null(CapnCook.Rv);
        }
        // The intro stays Completed from the last pass, so day 4 now brings the ship.
        clock.ElapsedDays = 4;
        Run(1.2f);
        var ship = CapnCook.Rv;
        Assert.Equal(("SM Krystal Ship (Cap'n Cook)", Story.RvAt), (ship.name, ship.transform.position));
        Assert.Null(GameObject.Find("@Properties/RV/Destroyed RV"));
        Assert.Contains(ship.GetComponentsInChildren<MeshRenderer>(true), r => r.sharedMaterial.name == "rv_Main (Krystal)");
        Assert.True(KrystalShip.HasDoor);
        Assert.Equal("Knock", Knock.Message);
        Assert.Contains(Key + "=1", File.ReadAllLines(File_("capncook.txt")));

        Start("CapnCookSpot = \"Woods\"");
        Run(7);
        Quest.Quests.ToArray().First(q => q.title == Story.IntroQuest).State = EQuestState.Completed;
        NetworkSingleton<TimeManager>.Instance.ElapsedDays = 4;
        Run(1.2f);
        Assert.Equal((RvSpot.WoodsShipName, RvSpot.WoodsPosition), (CapnCook.Rv.name, CapnCook.Rv.transform.position));
        Assert.NotNull(GameObject.Find("@Properties/RV/Destroyed RV"));
        Assert.Equal("Knock", InteractionPrompt.On(GameObject.Find(RvSpot.WoodsDoorName)).Message);
        // Its knock box and door window sit at its own door, not the old RV's.
        var door = CapnCook.Rv.GetComponentsInChildren<MeshRenderer>().First(r => r.sharedMaterial.name.StartsWith("rv_Door")).bounds.center;
        // The door centre is the bounds centre of the first renderer painted rv_Door; the knock
        // box must lie within 0.1 m of it, the window within 0.5 m.
        Assert.InRange(Vector3.Distance(GameObject.Find(RvSpot.WoodsDoorName).transform.position, door), 0f, 0.1f);
        Assert.InRange(Vector3.Distance(CapnCook.Rv.transform.Find("SM Door Window").position, door), 0f, 0.5f);
    }

    /// <summary>
    /// Before he is met Cap'n Cook stays hidden inside. The first two knocks get unnamed narration,
    /// the third nothing until Heisenberg is at stage 3; then he comes to the door, and without
    /// enough cash the talk ends at C_BROKE and he goes back in. With 20000, paying leaves 12000, a
    /// fee of 8000; recruited, he lives in the Krystal Ship and knocks say he is out.
    /// </summary>
    [Fact]
    public void CapnIsRecruitedFromTheThirdKnockOnceHeisenbergWasHired()
    {
        Start();
        Run(6.5f);
        CapnCook.DebugSetStage(1);
        Run(1.2f);
        var npc = Cap;
        var talk = npc.DialogueHandler;
        var look = npc.GetComponentInChildren<AvatarAppearance>(true);
        Assert.Equal(new[] { "tshirt", "collarjacket", "jeans", "sneakers" }, Worn(look));
        Assert.Equal((Hex("d9b52c"), 1.74f, Color.white), (Colour(look, "collarjacket"), look.AppliedNakedAppearance.Height, look.AppliedNakedAppearance.SkinColor));
        // Before he is met he stays hidden inside.
        Assert.False(npc.isVisible);
        Assert.True(Vector3.Distance(npc.transform.position, CapnCook.Inside) < 1.5f);

        foreach (var word in new[] { "rustling", "Go away" })
        {
            Knock.Interact();
            Assert.Equal(("C_NARR", "???"), (Node, npc.FirstName));
            Assert.Contains(word, Said);
            // Picking the only choice closes each narration before the next knock.
            Choose(talk, 0);
        }
        Knock.Interact();
        Assert.False(talk.IsDialogueInProgress);
        Heisenberg.DebugSetStage(3);
        var away = Vector3.ProjectOnPlane(CapnCook.Door - CapnCook.RvPosition, Vector3.up).normalized;
        // away points from the ship to its door, flattened to the ground; the player is put 1.5 m
        // out from the door before knocking.
        PlayerSingleton<PlayerMovement>.Instance.Teleport(CapnCook.Door + away * 1.5f, true);
        Knock.Interact();
        Assert.Equal(("C_WHO", "Cap'n Cook"), (Node, npc.FullName));
        Choose(talk, 0);
        // Met now: progress 1, and he is visible.
        Assert.Equal(("C_WHAT", 1, true), (Node, CapnCook.QuestProgress, npc.isVisible));
        Assert.True(Vector3.Distance(npc.transform.position, CapnCook.Door) < 1.5f);
        Choose(talk, 0, 0, 0, 0);
        Assert.Equal("C_BROKE", Node);
        Choose(talk, 0);
        Assert.Equal((5000f, false), (Cash, npc.IsRecruited));
        Run(5);
        Assert.False(npc.isVisible);

        NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(15000f);
        Knock.Interact();
        Assert.Equal(("C_AGAIN", true), (Node, npc.isVisible));
        Choose(talk, 0, 0);
        Assert.Equal(("C_PAID", 12000f, true, 2), (Node, Cash, npc.IsRecruited, CapnCook.QuestProgress));
        Choose(talk, 0, 0);
        Run(1.2f);
        Assert.Equal(("Krystal Ship", "Cap'n Cook is out"), (npc.Home.BuildingName, Knock.Message));
        Knock.Interact();
        Assert.False(talk.IsDialogueInProgress);
    }

    /// <summary>
    /// A payment of 1000 gives him 1350, 35 % more than the other dealer, and he has 20 inventory
    /// slots against 10. His inventory opens in ten fixed columns with the close button 88 lower,
    /// both restored on close. The dealer app shows 16 customer rows for him, 12 assigned, where
    /// the other dealer shows no more than 8.
    /// </summary>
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
        Assert.Equal((capCash + 1350f, otherCash + 1000f), (cap.Cash, other.Cash));
        Assert.Equal((20, 10), (cap.Inventory.ItemSlots.Count, other.Inventory.ItemSlots.Count));

        var menu = Singleton<StorageMenu>.Instance;
        var grid = menu.SlotGridLayout;
        var own = (grid.constraint, grid.constraintCount);
        var close = menu.CloseButtonContainer.anchoredPosition;
        menu.Open(cap.Inventory, "Cap'n Cook", "", null);
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 10, close.y - 88f), (grid.constraint, grid.constraintCount, menu.CloseButtonContainer.anchoredPosition.y));
        menu.CloseMenu();
        Assert.Equal((own.constraint, own.constraintCount, close), (grid.constraint, grid.constraintCount, menu.CloseButtonContainer.anchoredPosition));

        // Sorted by the number after '_' in each NPC ID so row i holds customers[i]; int.Parse
        // throws on an ID without such a number.
        var customers = UnityEngine.Object.FindObjectsOfType<Customer>().OrderBy(c => int.Parse(c.NPC.ID.Split('_')[1])).ToArray();
        foreach (var c in customers) cap.AddCustomer(c);
        var app = DealerManagementApp.Instance;
        app.SetOpen(true);
        app.SetDisplayedDealer(cap);
        var rows = app.CustomerEntries.ToArray();
        Assert.Equal((16, 12, "Assigned Customers (12/16)", true), (rows.Length, rows.Count(r => r.gameObject.activeSelf), app.CustomerTitleLabel.text, app.AssignCustomerButton.gameObject.activeSelf));
        Assert.Equal(customers[9].NPC.FullName, rows[9].Find("Name").GetComponent<Text>().text);
        // Remove on row 10 drops customers[10] from him and hides one row.
        rows[10].Find("Remove").GetComponent<Button>().onClick.Invoke();
        Assert.DoesNotContain(customers[10], cap.AssignedCustomers.ToArray());
        Assert.Equal(11, rows.Count(r => r.gameObject.activeSelf));
        app.SetDisplayedDealer(other);
        // The same rows for the other dealer hide from the ninth on.
        Assert.All(rows.Skip(8), r => Assert.False(r.gameObject.activeSelf));
    }

    /// <summary>
    /// With CapnRvHome off the recruited Cap'n Cook lives in the Caravan, and a knock says he is
    /// out moving product. The clock is set in HHMM form: at 2230 he is hidden inside the ship, at
    /// 600 visible at the door.
    /// </summary>
    [Fact]
    public void WithoutTheRvHomeTheRecruitedCapnIsOutByDayAndInTheShipAtNight()
    {
        Start("CapnRvHome = false");
        Run(6.5f);
        CapnCook.DebugSetStage(1);
        Run(1.2f);
        var npc = Cap;
        CapnCookNpc.Instance.Dealer.RecruitDealer();
        Run(1.2f);
        Assert.Equal((2, "Caravan", "Knock"), (CapnCook.QuestProgress, npc.Home.BuildingName, Knock.Message));
        Knock.Interact();
        Assert.Contains("out moving product", Said);
        Choose(npc.DialogueHandler, 0);

        var clock = NetworkSingleton<TimeManager>.Instance;
        clock.CurrentTime = 2230;
        // He starts a metre from the door, so the asserts show he is moved inside and then back to
        // the door exactly.
        npc.Movement.Warp(CapnCook.Door + Vector3.right);
        Run(1.2f);
        Assert.Equal((false, CapnCook.Inside), (npc.isVisible, npc.transform.position));
        clock.CurrentTime = 600;
        Run(1.2f);
        Assert.Equal((true, CapnCook.Door), (npc.isVisible, npc.transform.position));
    }
}
