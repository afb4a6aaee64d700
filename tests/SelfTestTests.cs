// The mod's built-in self-test (UserData/MkIII_selftest.txt), the time skip (sleep) and the placeholder resources.
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.StandIn;
using MelonLoader;
using MixingStationMkIII;
using MixingStationMkIII.Model;
using UnityEngine;

/// <summary>
/// Starts the mod's self-test modes from the Menu through a trigger file, checks how sleeping
/// catches up the Brick Press MkII and Packaging Station MkIII, and checks that every embedded
/// model, icon and texture loads.
/// </summary>
public class SelfTestTests
{
    /// <summary>
    /// The loop time at which "SELFTEST: started" was first seen in the latest RunSelfTest call, or
    /// -1 if it never appeared. It is static so that tests can read it after the call returns.
    /// </summary>
    static float _startedAt;
    /// <summary>
    /// After a run, the tests assert that this file no longer exists.
    /// </summary>
    static string Trigger => Path.Combine(Host.UserData, "MkIII_selftest.txt");

    // Starts the mod in the Menu (with these saved games on the machine, if given) with the trigger file holding `mode`,
    // then runs frames (0.25 s each) until the self-test logs its end line (at most `seconds` of game time).
    static string RunSelfTest(string mode, SaveInfo[] saves = null, float seconds = 40f, float dt = 0.25f)
    {
        // MenuScene.Saves is shared static state, so a copy is kept for the finally block to
        // restore and later tests see the original list.
        var kept = MenuScene.Saves.ToList();
        // A null saves argument leaves the machine's list as it is, while an empty array clears
        // it, which gives the "no save to load" case.
        if (saves != null) { MenuScene.Saves.Clear(); MenuScene.Saves.AddRange(saves); }
        try
        {
            // The callback writes the trigger file into the data directory Boot hands it, with
            // mode as its whole content; an empty mode runs the shop check for mixingstationmk3.
            Host.Boot(d => File.WriteAllText(Path.Combine(d, "MkIII_selftest.txt"), mode));
            // Reset here so a value from an earlier run cannot satisfy this run's timing check.
            _startedAt = -1f;
            // With the defaults this is at most 160 frames (40 / 0.25); storagetest's 120 s at
            // 1/60 s gives up to 7200.
            for (float t = 0; t < seconds; t += dt)
            {
                MelonHost.Frame(dt);
                // t is the loop time before this frame advanced, so the recorded start lags the
                // log line by up to one dt.
                if (_startedAt < 0 && Host.Logged("SELFTEST: started")) _startedAt = t;
                // Either end line stops the run, and the whole log line is returned so callers can
                // check its wording.
                var end = Host.Log.FirstOrDefault(l => l.Contains("SELFTEST: DONE") || l.Contains("SELFTEST: FAILED"));
                if (end != null) return end;
            }
            // Neither end line appeared within `seconds`, so the caller's Assert.Contains fails on
            // null.
            return null;
        }
        finally { MenuScene.Saves.Clear(); MenuScene.Saves.AddRange(kept); }
    }

    /// <summary>
    /// Only the organisation name and the month of DateLastPlayed vary, so a save's recency is set
    /// by the month alone.
    /// </summary>
    static SaveInfo Save(string org, int month) => new() { SavePath = Path.Combine("Saves", org), OrganisationName = org, DateCreated = new DateTime(2025, 1, 1), DateLastPlayed = new DateTime(2025, month, 1) };

    // The player opens a save of their own from the Menu (a new one each time: the story stages are kept per save).
    static void InSave()
    {
        Host.Boot();
        LoadManager.Instance.StartGame(new SaveInfo { SavePath = Path.Combine("Saves", "Sleep_" + Guid.NewGuid().ToString("N")), OrganisationName = "Sleepers", DateCreated = DateTime.Now, DateLastPlayed = DateTime.Now });
        // Three frames run after StartGame before callers touch the level, time and placement
        // singletons.
        MelonHost.RunFrames(3);
    }

    static ItemInstance Item(string id, int n) => Registry.GetItem(id).GetDefaultInstance(n);

    // In a save at rank Bagman `tier`: a filled Brick Press MkII (four 20-unit slots) and Packaging Station MkIII (20 meth,
    // 20 baggies), at 23:50.
    static (BrickPress, PackagingStation, TimeManager) BeforeBed(int tier)
    {
        InSave();
        var lm = NetworkSingleton<LevelManager>.Instance;
        // Rank and tier are written directly; the Heisenberg checks below depend on the tier being
        // 4.
        lm.Rank = ERank.Bagman; lm.Tier = tier;
        var press = Host.Place<BrickPress>("brickpressmk2", new Vector3(11, 0, 5));
        var pack = Host.Place<PackagingStation>("packagingstationmk3", new Vector3(14, 0, 5));
        // Every product slot of the press gets 20 meth.
        foreach (var s in press.ProductSlots) s.SetStoredItem(Item("meth", 20), false);
        pack.ProductSlot.SetStoredItem(Item("meth", 20), false);
        pack.PackagingSlot.SetStoredItem(Item("baggie", 20), false);
        var clock = NetworkSingleton<TimeManager>.Instance;
        // The time is in hhmm form, so 2350 is 23:50 and a sleep to 5 (00:05) crosses midnight and
        // spans 15 minutes.
        clock.SetTime(2350);
        return (press, pack, clock);
    }

    [Fact]
    public void ShopCheckLoadsTheLatestSaveSelectsTheMkIIIAndSkipsTheGamesSaves()
    {
        // The saves are listed out of order (months 2, 6, 4), so picking "Latest" shows that the
        // choice goes by last-played month, not list position.
        string end = RunSelfTest("", new[] { Save("Early", 2), Save("Latest", 6), Save("Middle", 4) });
        Assert.Contains("SELFTEST: DONE", end);
        // The start line must appear within the first two seconds of frames.
        Assert.True(Host.Logged("SELFTEST: started (mixingstationmk3).") && _startedAt is >= 0f and <= 2f);
        Assert.True(Host.Logged("SELFTEST: loading Latest ("));
        Assert.Equal("Main", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // The log line shows the self-test loaded the save, found the shop listing and read the
        // item's name and price from it.
        Assert.True(Host.Logged("SELFTEST: shop 'Chemical Supplier' lists mixingstationmk3"));
        // Locked: the player's Hustler 1 is below the MkIII's Shot_Caller 1.
        Assert.True(Host.Logged("name 'Mixing Station MkIII', price '$8,500', locked=True"));
        Assert.False(File.Exists(Trigger));
        // The game's save is called explicitly on the loaded folder; the log line shows the mod
        // skipped it during the self-test.
        Singleton<SaveManager>.Instance.Save(LoadManager.Instance.LoadedGameFolderPath);
        Assert.True(Host.Logged("SELFTEST: the game's save skipped"));
    }

    [Fact]
    public void SleepAcrossMidnightCatchesUpPressAndPackagerAndWakesHeisenberg()
    {
        var (press, pack, clock) = BeforeBed(4);
        // Sleeping to 0005 from 23:50 gives the 15 skipped minutes counted below.
        clock.Sleep(5);
        // 15 minutes: three 5 s strokes of the press (product for four), six 2.5 s baggies.
        Assert.Equal(3, press.OutputSlot.Quantity);
        Assert.True(Host.Logged("Brick Press MkII: pressed 3 brick(s) during the time skip."));
        // Group 2 of SlotsOf is the station's output slots, summed over all of them.
        Assert.Equal(6, PackagingStationMk3.SlotsOf(pack)[2].Sum(s => s.Quantity));
        Assert.True(Host.Logged("Packaging Station MkIII: packed 6 unit(s) during the time skip."));
        // Seven seconds of frames after waking give the story its chance to react.
        MelonHost.RunSeconds(7f, 0.25f);
        Assert.True(Host.Logged("Heisenberg: stage Texted."));
    }

    [Fact]
    public void ShortSkipPressesNothingAndHeisenbergWakesOnlyAtBagmanFourEvenAfterAZeroSkip()
    {
        var (press, pack, clock) = BeforeBed(3);
        var lm = NetworkSingleton<LevelManager>.Instance;
        // From 23:50 to 23:54 is 4 minutes.
        clock.Sleep(2354);
        // 4 minutes: less than one 5 s stroke, one 2.5 s baggie.
        Assert.Equal(0, press.OutputSlot.Quantity);
        Assert.Equal(1, PackagingStationMk3.SlotsOf(pack)[2].Sum(s => s.Quantity));
        MelonHost.RunSeconds(7f, 0.25f);
        // At tier 3 no Heisenberg stage is logged at all.
        Assert.False(Host.Logged("Heisenberg: stage"));
        lm.Tier = 4;
        // Sleeping to the current time is a zero-minute skip; at tier 4 it still advances the
        // story, so the check runs on waking rather than on skipped minutes.
        clock.Sleep(clock.CurrentTime);
        MelonHost.RunSeconds(7f, 0.25f);
        Assert.True(Host.Logged("Heisenberg: stage Texted."));
    }

    [Fact]
    public void WithNoSaveTheSelfTestFailsAndALightModeShootsItsModel()
    {
        // With an empty save list the run ends on the failure line, and the next line checks that
        // the trigger file is gone even so.
        Assert.Contains("SELFTEST: FAILED, no save to load", RunSelfTest("", new SaveInfo[0]));
        Assert.False(File.Exists(Trigger));
        // No saves are passed, so the Menu's restored list is used; this mode starts on
        // highintensitygrowlight instead.
        string end = RunSelfTest("hilight");
        Assert.Contains("SELFTEST: DONE", end);
        Assert.True(Host.Logged("SELFTEST: started (highintensitygrowlight)."));
        Assert.True(Host.Logged("SELFTEST: shop 'Hardware Store' lists highintensitygrowlight"));
        // The preview object must hold the child that LightModel builds under its ChildName.
        Assert.NotNull(GameObject.Find("HI Selftest Preview")?.transform.Find(LightModel.ChildName));
    }

    // Parts (p:), anchors (a:) and materials (m:) that the code looks up in each model.
    static readonly Dictionary<string, string[]> Needs = new()
    {
        ["bunkbed.bin"] = new[] { "p:Static", "p:BlanketLower", "p:BlanketUpper", "m:SM Bunk sheet", "m:SM Bunk pillow", "m:SM Bunk steel", "m:SM Bunk slats", "m:SM Bunk feet", "m:SM Blanket", "a:LowerClipboard", "a:UpperClipboard", "a:LowerLocker", "a:UpperLocker" },
        ["dryingrack2.bin"] = new[] { "p:FanBlades", "a:FanFL", "a:FanFR", "a:FanBL", "a:FanBR" },
        ["brickpress2.bin"] = new[] { "p:Ram", "p:LampRun", "p:LampIdle", "a:Output" },
        ["packagingstation3.bin"] = new[] { "p:Press", "p:Bag", "p:Jar", "p:LampRun", "p:LampIdle" },
        ["vacgun.bin"] = new[] { "p:Fan", "p:Led0", "p:Led1", "p:Led2", "p:Led3", "p:Led4", "a:FanPos" },
        ["boostboard.bin"] = new[] { "a:NozzleL", "a:NozzleR" },
        ["hoverboard_adv.bin"] = new[] { "m:PR Rainbow glow" },
        ["prismlight.bin"] = new[] { "m:PR Rainbow glow" },
        ["helios.bin"] = new[] { "m:HG Sun glow", "m:HG Amber glow" },
    };

    [Fact]
    public void EveryModelAndIconTheSpecsNameIsEmbeddedAndReadable()
    {
        Host.InMain();
        // Each entry is a collection of spec objects; every public field of every spec is scanned
        // below.
        object[] specs = { CustomLights.Specs, CustomPots.Specs, CustomSoils.Specs, StationItems.All, StorageRacks.All, TrashBins.All,
            TrashGrabbers.All, BulkItems.All, HoverBoards.All };
        // These seed sets name files that no spec field names; the HashSets drop duplicates that
        // several specs share.
        var models = new HashSet<string> { "bunkbed.bin", "boostboard.bin", "grabber_mk2_bracket.bin", "vacgun.bin" };
        var icons = new HashSet<string> { "mk3icon.png", "bunkbed.png", "boostboard_icon.png", "skate_goldoffroad_icon.png" };
        var textures = new HashSet<string> { "skate_goldoffroad.png", "skate_goldoffroad_metal.png", "fabric_sheet.png", "fabric_pillow.png" };
        // Adds the seven krystal_*.png part textures.
        foreach (var part in new[] { "main", "fascia", "door", "storagehatch", "panel", "mudguard", "curtain" }) textures.Add($"krystal_{part}.png");
        // Models named by a light spec are built through LightModel rather than ModelFile.
        var lights = CustomLights.Specs.Select(l => l.ModelResource).ToHashSet();
        foreach (var spec in specs.Cast<System.Collections.IEnumerable>().SelectMany(e => e.Cast<object>()))
            foreach (var f in spec.GetType().GetFields())
            {
                var v = f.GetValue(spec);
                // A ModelFile field is unwrapped to its private _resource string, so models held
                // that way are counted too.
                if (v is ModelFile mf) v = typeof(ModelFile).GetField("_resource", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(mf);
                if (v is not string name) continue;
                // A .bin name is a model; a .png is a texture if its field name contains
                // "Texture", otherwise an icon.
                if (name.EndsWith(".bin")) models.Add(name);
                else if (name.EndsWith(".png")) (f.Name.Contains("Texture") ? textures : icons).Add(name);
            }
        // The four above, 4 lights, 5 pots with 3 dirt models, 4 stations, 4 racks, 2 bins, 16 bulk cases, 2 hoverboards.
        Assert.Equal(4 + 4 + 5 + 3 + 4 + 4 + 2 + 16 + 2, models.Count);
        var bad = new List<string>();
        // Failures are collected instead of asserted one by one, so a single run reports every
        // missing file and part.
        void Need(bool ok, string what) { if (!ok) bad.Add(what); }
        foreach (var name in models)
        {
            // A fresh root per model keeps each build's children apart.
            var root = new GameObject("check " + name).transform;
            var need = Needs.GetValueOrDefault(name, Array.Empty<string>());
            if (lights.Contains(name))
            {
                var lm = new LightModel(name, name);
                Need(lm.Build(root) != null, name);
                // Light needs are material names, and n[2..] strips the two-character prefix, so
                // "m:HG Sun glow" asks for "HG Sun glow".
                foreach (var n in need) Need(lm.OnMaterial(n[2..]) != null, name + " " + n);
                continue;
            }
            var file = new ModelFile(name, name);
            var parts = file.Build(root);
            Need(parts.Count > 0, name);
            // Every pot_ or dirt_ model gets a fixed need list in place of any from the table.
            if (name.StartsWith("pot_")) need = new[] { "p:SoilRing", "m:SM Soil" };
            if (name.StartsWith("dirt_")) need = new[] { "p:DirtFlat", "p:DirtParted" };
            foreach (var n in need)
                Need(n[0] == 'p' ? parts.ContainsKey(n[2..]) : n[0] == 'a' ? file.TryAnchor(n[2..], out _, out _) : file.MaterialIndex(n[2..]) >= 0, name + " " + n);
        }
        // The MkIII model loads through its own class and is checked for its groups, lamp anchor
        // and three material indices.
        Need(MkIIIModel.Load(), "mk3model.bin");
        foreach (var g in new[] { "Carriage", "Rotor", "Bin0", "Bin1", "Bin2", "Bin3" }) Need(MkIIIModel.Groups.Any(x => x.Name == g), "mk3model.bin " + g);
        Need(MkIIIModel.Anchors.ContainsKey("Lamp") && MkIIIModel.LampMaterial >= 0 && MkIIIModel.GlassMaterial >= 0 && MkIIIModel.BinMaterial >= 0, "mk3model.bin lamp, glass, bin");
        // Icons load as sprites and textures as textures; each must come back with a width above
        // zero.
        foreach (var name in icons) Need(ModIcons.Load(name, name)?.texture?.width > 0, name);
        foreach (var name in textures) Need(ModIcons.LoadTexture(name)?.width > 0, name);
        Assert.Empty(bad);
        // No loader may have logged a missing resource during any of the builds.
        Assert.False(Host.Logged("resource missing"));
    }

    [Fact]
    public void CapTestWalksCaptainCooksStoryToTheEnd()
    {
        // The story's own checks run once per session (their steps live in statics), so this is the only captest run.
        string end = RunSelfTest("captest", new[] { Save("Cap_" + Guid.NewGuid().ToString("N"), 5) }, 80f);
        Assert.Contains("SELFTEST: DONE", end);
        Assert.True(Host.Logged("CAPTEST: done"));
        // Any story check logging "TEST FAIL" fails the test, even if the run still ends with
        // DONE.
        Assert.DoesNotContain(Host.Log, l => l.Contains("TEST FAIL"));
        foreach (var check in new[] { "the Krystal Ship is placed", "knock 2 gives the narration", "knock 3 opens the conversation",
            "he steps out (Met)", "the eight grand offer", "fee paid: ", "recruited", "recruiting conversation ended" })
            Assert.True(Host.Logged("TEST PASS: " + check), check);
        // The run puts both story stages back to 0 at the end.
        Assert.True(Host.Logged("CAPTEST stages restored (cap 0, heis 0)"));
    }

    [Fact]
    public void StorageTestVacuumsTheTrashAheadAndEjectsIt()
    {
        // At the game's frame rate: longer frames would carry the pulled trash past the vacuum's mouth. Four of the six
        // pieces are taken in; the two bags are left.
        string end = RunSelfTest("storagetest", seconds: 120f, dt: 1f / 60f);
        Assert.Contains("SELFTEST: DONE", end);
        Assert.True(Host.Logged("STORAGETEST: done"));
        Assert.True(Host.Logged("TEST PASS: vacuum picked up trash: 0 -> 4"));
        Assert.True(Host.Logged("TEST PASS: MkIII ejected trash"));
    }
}
