/*
 * Checks the mixing station MkIII: its registry item and shop listing, the machine attached to
 * each placed MkIII, and multi-stage mixing runs driven by that machine. Tests boot the Main scene
 * through Host.InMain, sometimes writing a preferences file first, then place stations and fill
 * their slots through the helpers below. A run starts with Machine.Begin, which returns null on
 * success or an error text, and RunUntil speeds game time so each stage finishes within a few
 * frames. Other tests cover the station screen, chemist behaviour, saving and loading, and the
 * clock, tablet and sounds.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using MelonLoader;
using MixingStationMkIII;
using UnityEngine;

public class MixingTests
{
    /// <summary>
    /// Item id of the MkIII, used both for the registry and for the shop and save checks.
    /// </summary>
    const string Mk3 = "mixingstationmk3";

    static MixingStation Place(string id) => Host.Place<MixingStation>(id);

    static void Put(ItemSlot slot, string id, int qty) => slot.SetStoredItem(Registry.GetItem(id).GetDefaultInstance(qty), false);

    /// <summary>
    /// The catalog is rebuilt on each call, and First throws if no chain targets the given product.
    /// </summary>
    static RecipeChain Chain(string target) => RecipeCatalog.Build().First(e => e.Chain.TargetId == target).Chain;

    // Game minutes pass with frames (10 a frame) until the condition holds.
    static void RunUntil(Func<bool> done, int maxFrames = 60)
    {
        // At 600 game minutes a second, the default 60 frames allow up to 600 game minutes before
        // the final assert fails.
        NetworkSingleton<TimeManager>.Instance.MinutesPerSecond = 600f;
        for (int i = 0; i < maxFrames && !done(); i++) MelonHost.Frame();
        Assert.True(done());
    }

    /// <summary>
    /// Minutes left in the station's current stage only, while Machine.MinutesLeft covers the whole
    /// run.
    /// </summary>
    static int StationLeft(MixingStation st) => st.GetMixTimeForCurrentOperation() - st.CurrentMixTime;

    /// <summary>
    /// Loads 10 OG Kush, 10 Cuke and, unless banana is false, 10 Banana in the first extra slot,
    /// which is enough for the two-stage recipe.
    /// </summary>
    static (MixingStation, Machine) Loaded(bool banana = true)
    {
        var st = Place(Mk3);
        var m = Machines.Get(st);
        Put(st.ProductSlot, "ogkush", 10);
        Put(st.MixerSlot, "cuke", 10);
        if (banana) Put(m.ExtraSlots[0], "banana", 10);
        return (st, m);
    }

    [Fact]
    public void ItemIsTheMk2CloneWithTheSettingsAndIsSoldWhereChemicalsAre()
    {
        var old = Registry.GetItem(Mk3);
        // Removing the registered item lets the boot below register it again with the written
        // settings.
        if (old != null) UnityEngine.Object.Destroy(old);
        try
        {
            Host.InMain(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"),
                "[MixingStationMkIII]\nMachinePrice = 1234\nRequiredRank = \"Nobody\"\nRequiredRankTier = 2\n"));
            var def = (BuildableItemDefinition)Registry.GetItem(Mk3);
            var mk2 = (BuildableItemDefinition)Registry.GetItem("mixingstationmk2");
            Assert.Equal(("Mixing Station MkIII", 1234f), (def.Name, def.BasePurchasePrice));
            // The MkIII shares the Mk2's built prefab, so it is placed as a Mk2 and changed
            // afterwards.
            Assert.Same(mk2.BuiltItem, def.BuiltItem);
            Assert.True(def.RequiresLevelToPurchase);
            // An unknown rank name falls back to Shot_Caller while the tier from the settings is
            // kept.
            Assert.Equal((ERank.Shot_Caller, 2), (def.RequiredRank.Rank, def.RequiredRank.Tier));
            var shops = UnityEngine.Object.FindObjectsOfType<ShopInterface>();
            ShopListing Listing(string shop) => shops.First(s => s.ShopName == shop).Listings.FirstOrDefault(l => l.Item?.ID == Mk3);
            var listing = Listing("Chemical Supplier");
            Assert.Equal(1234f, listing.OverriddenPrice);
            // The listing must also have a UI entry in that shop, so it is shown and not only
            // present in the data.
            Assert.Contains(shops.First(s => s.ShopName == "Chemical Supplier").listingUI, u => u.Listing == listing);
            Assert.Null(Listing("Hardware Store"));
        }
        finally
        {
            // The next test's start registers the item again with default settings.
            UnityEngine.Object.Destroy(Registry.GetItem(Mk3));
        }
    }

    [Fact]
    public void PlacedMkIIIGetsMachineModelAndNameWhileOtherStationsStayVanilla()
    {
        Host.InMain();
        var st = Place(Mk3);
        var m = Machines.Get(st);
        Assert.Equal(2, m.ExtraSlots.Count);
        // The extra slots are added to the station's input slots as well.
        Assert.All(m.ExtraSlots, s => Assert.Contains(s, st.InputSlots));
        Assert.NotNull(st.transform.Find("MkIII Model"));
        // Hovering updates the interaction message, which is checked next.
        st.Hovered();
        Assert.Equal(("Mixing Station MkIII", "Use Mixing Station MkIII"), (st.GetManagementName(), st.IntObj.message));
        var v = Place("mixingstationmk2");
        v.Hovered();
        Assert.Null(Machines.Get(v));
        Assert.Null(v.transform.Find("MkIII Model"));
        Assert.Equal(("Mixing Station Mk2", "Use Mixing Station Mk2"), (v.GetManagementName(), v.IntObj.message));

        var ghost = new GameObject("Build").AddComponent<BuildStart_Grid>().CreateGhostModel((BuildableItemDefinition)Registry.GetItem(Mk3));
        var model = ghost.transform.Find("MkIII Model");
        var mat = new Material((Shader)null);
        // The build manager's ghost material must reach every renderer of the MkIII model,
        // including inactive ones.
        new GameObject("BuildManager").AddComponent<BuildManager>().ApplyMaterial(ghost.gameObject, mat);
        var renderers = model.GetComponentsInChildren<MeshRenderer>(true);
        Assert.NotEmpty(renderers);
        Assert.All(renderers, r => Assert.All(r.sharedMaterials, x => Assert.Same(mat, x)));

        Put(m.ExtraSlots[1], "chili", 3);
        // Chili left in an extra slot blocks pickup with a message.
        Assert.False(st.CanBePickedUp(out var reason));
        Assert.Equal("Empty the MkIII ingredient slots first", reason);
        // Destroying it anyway logs the held items and removes the machine from the registry.
        st.Destroy();
        Assert.True(Host.Logged($"MkIII {m.Guid} destroyed while holding items."));
        Assert.DoesNotContain(m, Machines.All);

        Place(Mk3);
        // Leaving the scene empties the machine registry.
        MelonHost.LoadScene("Menu");
        Assert.Empty(Machines.All);
    }

    [Fact]
    public void TwoStageRecipeRunsBothStagesAndEndsWithTheProduct()
    {
        Host.InMain();
        var (st, m) = Loaded();
        Assert.Null(m.Begin(Chain("ogkushcukebanana"), false));
        // Stage 0 has taken the product into the station, while the banana stays in its slot until
        // stage 1.
        Assert.Equal((0, 0, 10), (m.Stage, st.ProductSlot.Quantity, m.ExtraSlots[0].Quantity));
        RunUntil(() => m.Stage == 1);
        // Stage 1 mixes the stage-0 result, OG Kush with Cuke, with the banana.
        Assert.Equal(("ogkushcuke", "banana"), (st.CurrentMixOperation.ProductID, st.CurrentMixOperation.IngredientID));
        Assert.False(Machine.Has(m.ExtraSlots[0]));
        RunUntil(() => !m.Running);
        Assert.Equal("Done: 10x OG Kush with Cuke and Banana", m.Status);
        Assert.Equal(("ogkushcukebanana", 10), (st.OutputSlot.ItemInstance.ID, st.OutputSlot.Quantity));
    }

    [Fact]
    public void StageMinutesFollowTheSettingsAndAMissingMixerWaits()
    {
        Host.InMain(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"),
            "[MixingStationMkIII]\nFirstMixMinutes = 10\nExtraMixMinutes = 6\nMixTimeMultiplier = 2.0\n"));
        var (st, m) = Loaded();
        var chain = Chain("ogkushcukebanana");
        // Four mixers exceed the limit of three.
        Assert.Equal("Needs more than 3 mixes", m.Begin(new RecipeChain { BaseId = "ogkush", Mixers = { "cuke", "banana", "chili", "donut" } }, false));
        // A target that does not match what the mixers make is rejected, and the message names
        // what the chain makes.
        Assert.StartsWith("Recipe invalid: Chain now produces OG Kush with Cuke and Banana",
            m.Begin(new RecipeChain { TargetId = "ogkushchili", BaseId = "ogkush", Mixers = { "cuke", "banana" } }, false));
        Assert.Null(m.Begin(chain, false));
        Assert.Equal("Already mixing", m.Begin(chain, false));
        // With the multiplier 2, stage 0 takes 10 × 2 = 20 minutes and the whole run 20 + 6 × 2 =
        // 32.
        Assert.Equal((20, 32), (StationLeft(st), m.MinutesLeft()));
        // Removing the banana leaves stage 1 without its ingredient.
        m.ExtraSlots[0].ClearStoredInstance();
        RunUntil(() => Machine.Has(st.OutputSlot));
        MelonHost.RunFrames(3);
        // The machine waits at stage 0 and names the missing count and slot; the first extra slot
        // is mixer 2.
        Assert.Equal((0, "Waiting for 10x Banana in mixer 2"), (m.Stage, m.Status));
        Put(m.ExtraSlots[0], "banana", 10);
        MelonHost.Frame();
        // One frame after the refill, stage 1 starts with its 12 minutes, which are also all that
        // is left.
        Assert.Equal((1, 12, 12), (m.Stage, StationLeft(st), m.MinutesLeft()));
    }

    [Fact]
    public void StageWithoutOutputGivesUpAfterThirtySeconds()
    {
        Host.InMain();
        var (st, m) = Loaded();
        Assert.Null(m.Begin(Chain("ogkushcukebanana"), false));
        m.ExtraSlots[0].ClearStoredInstance();
        RunUntil(() => Machine.Has(st.OutputSlot));
        // Clearing the stage output leaves the next stage with no product to mix.
        st.OutputSlot.ClearStoredInstance();
        MelonHost.Frame();
        Assert.Equal("Waiting for stage output", m.Status);
        // While it waits for that output, the station cannot be destroyed.
        Assert.False(st.CanBeDestroyed(out var reason));
        Assert.Equal("The MkIII is mixing", reason);
        // Game time is stopped, so only waiting time can end the run.
        NetworkSingleton<TimeManager>.Instance.MinutesPerSecond = 0f;
        MelonHost.RunFrames(4, 10f);
        Assert.False(m.Running);
        Assert.Equal("Stopped: stage output missing", m.Status);
        // After it gives up, the station can be destroyed again.
        Assert.True(st.CanBeDestroyed(out _));
    }

    [Fact]
    public void ScreenPagesRecipesEnablesBeginAndStartsTheMachine()
    {
        Host.InMain();
        // Without banana only the one-mixer recipe can be run.
        var (st, m) = Loaded(banana: false);
        var ui = MixingStationInterface.Instance;
        ui.Open(st);
        var slots = ui.ProductSlotUI.Rect.parent;
        var title = ui.InstructionLabel.transform.parent.Find("Title").GetComponent<Il2CppTMPro.TextMeshProUGUI>();
        Assert.Equal("Mixing Station MkIII", title.text);
        Assert.True(slots.Find("MkIII IngredientSlot 2").gameObject.activeSelf);
        Assert.Equal("OG Kush with Cuke", ui.PreviewLabel.text);
        Assert.StartsWith("<color=#999>1/3 matching</color>  Ready to mix 10x", ui.InstructionLabel.text);
        Assert.True(ui.BeginButton.interactable);
        var parent = ui.InstructionLabel.transform.parent;
        // The next recipe needs the second mixer, which is empty, so Begin is disabled and the
        // prompt asks for it.
        parent.Find("MkIII Recipe >").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.NotEqual("OG Kush with Cuke", ui.PreviewLabel.text);
        Assert.False(ui.BeginButton.interactable);
        Assert.Contains("Mixer 2: insert", ui.InstructionLabel.text);
        parent.Find("MkIII Recipe <").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal("OG Kush with Cuke", ui.PreviewLabel.text);
        // Begin starts the machine with the recipe shown, using all 10 of the product.
        ui.BeginButton.onClick.Invoke();
        Assert.True(m.Running);
        Assert.Equal(("ogkushcuke", 10), (m.Recipe.TargetId, st.CurrentMixOperation.Quantity));
        ui.Close();
        // Closing the screen unbinds the extra slot's UI from the machine's slot.
        Assert.Null(slots.Find("MkIII IngredientSlot 2").GetComponent<Il2CppScheduleOne.UI.ItemSlotUI>().assignedSlot);
        // On a vanilla station the title is reset and the MkIII controls are hidden.
        ui.Open(Place("mixingstationmk2"));
        Assert.Equal("Mixing Station", title.text);
        Assert.False(slots.Find("MkIII IngredientSlot 2").gameObject.activeSelf);
        Assert.False(parent.Find("MkIII Recipe >").gameObject.activeSelf);
    }

    [Fact]
    public void ChemistsStartAMkIIIThroughTheMachineAndVanillaSendsAreBlockedThere()
    {
        Host.InMain();
        var (st, m) = Loaded(banana: false);
        // With no recipe chosen, the station reports it cannot start and a quantity of 0.
        Assert.Equal((false, 0), (st.CanStartMix(), st.GetMixQuantity()));
        m.Recipe = Chain("ogkushcuke");
        Assert.Equal((true, 10), (st.CanStartMix(), st.GetMixQuantity()));
        // A vanilla mix request sent straight to a MkIII is ignored.
        st.SendMixingOperation(new MixOperation("ogkush", EQuality.Standard, "cuke", 10), 0);
        Assert.Null(st.CurrentMixOperation);
        var chemist = new GameObject("Chemist").AddComponent<StartMixingStationBehaviour>();
        chemist.targetStation = st;
        Assert.True(chemist.CanCookStart());
        // The chemist's start goes through the machine, which begins the chosen recipe and takes
        // the product.
        chemist.StartCook();
        Assert.True(m.Running);
        Assert.Equal(("ogkush", "cuke", 10), (st.CurrentMixOperation.ProductID, st.CurrentMixOperation.IngredientID, st.CurrentMixOperation.Quantity));
        Assert.False(Machine.Has(st.ProductSlot));

        var v = Place("mixingstationmk2");
        Put(v.ProductSlot, "ogkush", 5);
        Put(v.MixerSlot, "banana", 5);
        chemist.targetStation = v;
        chemist.StartCook();
        // On a vanilla station the chemist still starts an ordinary mix with all 5 of the product.
        Assert.Equal(("ogkush", 5), (v.CurrentMixOperation.ProductID, v.CurrentMixOperation.Quantity));
    }

    [Fact]
    public void SavedMkIIILoadsAsMkIIIWithItsRunAndExtraSlots()
    {
        Host.InMain();
        var (st, m) = Loaded();
        Put(m.ExtraSlots[1], "chili", 4);
        Assert.Null(m.Begin(Chain("ogkushcukebanana"), false));
        var data = st.GetSaveData();
        // The base save data names only the Mk2 item, while the MkIII run rides in additional data
        // named after the mod.
        Assert.Contains("mixingstationmk2", data.BaseData);
        Assert.DoesNotContain(Mk3, data.BaseData);
        Assert.Contains(data.AdditionalDatas, a => a.Name == "MixingStationMkIII");
        st.Destroy();
        // The loader rebuilds the station, and the saved additional data turns it back into a
        // MkIII.
        new MixingStationLoader().Load(data);
        var back = Machines.All.Single();
        Assert.NotSame(st, back.Station);
        // A new station object is made, but it keeps the item id and machine guid.
        Assert.Equal((Mk3, m.Guid), (back.Station.ItemInstance.ID, back.Guid));
        Assert.Equal(("ogkushcukebanana", 0, 10, true), (back.Recipe.TargetId, back.Stage, back.Quantity, back.Running));
        Assert.Equal(("banana", 10, "chili", 4), (back.ExtraSlots[0].ItemInstance.ID, back.ExtraSlots[0].Quantity,
            back.ExtraSlots[1].ItemInstance.ID, back.ExtraSlots[1].Quantity));
        // No saved machine is left waiting to be attached.
        Assert.Empty(Machines.PendingLoad);
    }

    [Fact]
    public void ClockAndTabletShowMinutesLeftAndSoundsPlayOnTheirStagesOnly()
    {
        Host.InMain();
        var (st, m) = Loaded();
        // A MkIII is a Mk2 component underneath, so it can be cast to reach the tablet's progress
        // label.
        var tablet = (MixingStationMk2)st;
        Assert.Null(m.Begin(Chain("ogkushcukebanana"), false));
        Assert.True(st.StartSound.isPlaying);
        // The start sound is stopped so the stage 1 check can tell whether it plays again.
        st.StartSound.Stop();
        MelonHost.Frame();
        Assert.True(st.Clock.ScreenLit);
        // The clock and tablet show the whole run's minutes left, not just the stage's.
        Assert.Equal(m.MinutesLeft().ToString(), st.Clock.Text);
        Assert.Equal($"{m.MinutesLeft()} mins remaining", tablet.ProgressLabel.text);
        RunUntil(() => m.Stage == 1);
        // Moving to stage 1 plays neither sound.
        Assert.False(st.StartSound.isPlaying || st.DoneSound.isPlaying);
        RunUntil(() => !m.Running);
        Assert.True(st.DoneSound.isPlaying);

        var n = (MixingStationMk2)Place(Mk3);
        var nm = Machines.Get(n);
        Put(n.ProductSlot, "meth", 5);
        Put(n.MixerSlot, "cuke", 5);
        // A chain with no target and the true flag starts an unnamed new mix.
        Assert.Null(nm.Begin(new RecipeChain { BaseId = "meth", Mixers = { "cuke" } }, true));
        Assert.True(Host.Logged("started 5x NEW MIX"));
        RunUntil(() => nm.AwaitingName);
        // Time is stopped while the new mix waits for a name, and 20 frames show that the state
        // holds.
        NetworkSingleton<TimeManager>.Instance.MinutesPerSecond = 0f;
        MelonHost.RunFrames(20);
        Assert.Equal("NEW MIX discovered! Open the station to name it", nm.Status);
        // While waiting for a name the clock goes dark and blank, and the tablet label is hidden.
        Assert.Equal((false, ""), (n.Clock.ScreenLit, n.Clock.Text));
        Assert.False(n.ProgressLabel.enabled);
    }
}
