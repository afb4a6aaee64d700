/*
 * Checks that the mod's added grow lights, pots and soils are in the item registry with their
 * expected prices, ranks, shop listings and stats, and that placing them builds their replacement
 * models and effects while vanilla items stay as they were. Each test first calls Host.InMain to
 * load the Main scene, then places items through the helpers at the top, which clone the built
 * prefab and initialize it as the game does. Changes that happen over frames, such as glow swaps
 * and beams, are checked after Host.Seconds lets time pass. Further tests cover container soil
 * rules, botanist jobs, harvest quality and the bud site multiplier.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using Il2CppVLB;
using UnityEngine;
using Object = UnityEngine.Object;

public class GrowTests
{
    static BuildableItemDefinition Def(string id) => (BuildableItemDefinition)Registry.GetItem(id);
    static SoilDefinition Soil(string id) => (SoilDefinition)Registry.GetItem(id);
    /// <summary>
    /// First throws if no shop has that name, while FirstOrDefault returns null when the shop lacks
    /// the item; the Chemical Supplier check below relies on that null.
    /// </summary>
    static ShopListing Listing(string shop, string id) =>
        ShopInterface.AllShops.First(s => s.ShopName == shop).Listings.FirstOrDefault(l => l.Item?.ID == id);

    // Placed as the game places them: the built prefab cloned, then initialized with a new item instance.
    static GrowLight PlaceLight(string id, bool on)
    {
        // The lamp state is set before initialization, so the placed light starts out on or off as
        // the test needs and the effects are set up against that state.
        var light = Object.Instantiate(Def(id).BuiltItem.gameObject).GetComponent<GrowLight>();
        light.Light.isOn = on;
        light.InitializeProceduralGridItem(Def(id).GetDefaultInstance(1), Guid.NewGuid().ToString());
        return light;
    }

    /// <summary>
    /// Pots go through Host.Place, which activates the clone and calls InitializeGridItem; lights
    /// above use the procedural grid initializer instead.
    /// </summary>
    static Pot PlacePot(string id) => Host.Place<Pot>(id);

    /// <summary>
    /// Only the renderer on this exact transform is read, so materials on child meshes are not
    /// included.
    /// </summary>
    static string[] MatNames(Transform t) => t.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name).ToArray();
    /// <summary>
    /// activeSelf reads the child's own flag, so the result does not depend on whether the parent
    /// is active.
    /// </summary>
    static bool Shown(GrowLight l, string child) => l.transform.Find(child).gameObject.activeSelf;

    [Fact]
    public void LightsAreClonedListedAndPlacedWithTheirModelSpeedAndGlow()
    {
        Host.InMain();
        // Each row gives the shop price, required rank and tier, and the grow speed the placed
        // light must report.
        var expected = new (string id, int price, ERank rank, int tier, float speed)[]
        {
            ("highintensitygrowlight", 600, ERank.Hustler, 5, 1.4f), ("ultraspectrumledarray", 1500, ERank.Bagman, 5, 1.5f),
            ("prismaticradiancearray", 3500, ERank.Block_Boss, 4, 1.75f), ("heliosgrowthreactor", 8000, ERank.Kingpin, 1, 2f),
        };
        foreach (var (id, price, rank, tier, speed) in expected)
        {
            var def = Def(id);
            Assert.NotNull(def.BuiltItem.GetComponent<GrowLight>());
            Assert.Equal(price, def.BasePurchasePrice);
            Assert.Equal((rank, tier), (def.RequiredRank.Rank, def.RequiredRank.Tier));
            var listing = Listing("Hardware Store", id);
            // The override flag and price must both be set, and the item must be deliverable; the
            // id is passed as the failure message.
            Assert.True(listing.OverridePrice && listing.OverriddenPrice == price && listing.CanBeDelivered, id);
            Assert.Null(Listing("Chemical Supplier", id));
            var placed = PlaceLight(id, true);
            // Compared to three decimal places, since the multiplier is a float.
            Assert.Equal(speed, placed.usableLightSource.GrowSpeedMultiplier, 3);
            Assert.NotNull(placed.transform.Find("Custom Light Model"));
            // The vanilla light bar mesh is hidden under the custom model, but the cable mesh
            // stays visible.
            Assert.False(placed.transform.Find("ledlight/Light Bar").GetComponent<MeshRenderer>().enabled);
            Assert.True(placed.transform.Find("ledlight/Cable").GetComponent<MeshRenderer>().enabled);
        }

        // The glow follows the lamp: the glowing materials swap for their dim pair while it is off.
        var hi = PlaceLight("highintensitygrowlight", false);
        var model = hi.transform.Find("Custom Light Model");
        Assert.Contains("High-Intensity Grow Light HL Tube glow off", MatNames(model));
        hi.Light.TurnOn();
        // The swap is not checked straight after TurnOn; 0.3 seconds of frames are run first so
        // the material change has time to take effect.
        Host.Seconds(0.3f);
        Assert.Contains("High-Intensity Grow Light HL Tube glow", MatNames(model));
        Assert.DoesNotContain(MatNames(model), n => n.EndsWith(" off"));
        // isOn is set directly rather than through a call, which shows the glow tracks the lamp's
        // state and not only the TurnOn call.
        hi.Light.isOn = false;
        Host.Seconds(0.3f);
        Assert.Contains("High-Intensity Grow Light HL Tube glow off", MatNames(model));

        // The vanilla light keeps its speed and meshes.
        var vanilla = PlaceLight("fullspectrumgrowlight", true);
        // 1.25 is the vanilla multiplier, kept exactly, so no tolerance is given.
        Assert.Equal(1.25f, vanilla.usableLightSource.GrowSpeedMultiplier);
        Assert.Null(vanilla.transform.Find("Custom Light Model"));
        Assert.True(vanilla.transform.Find("ledlight/Light Bar").GetComponent<MeshRenderer>().enabled);

        // The build ghost shows the model, lit; a vanilla ghost is left alone.
        var build = new GameObject("Build").AddComponent<BuildStart_ProceduralGrid>();
        // A ghost is built straight from the definition, with no placed item and no lamp state
        // behind it.
        var ghost = build.CreateGhostModel(Def("ultraspectrumledarray")).transform;
        Assert.Contains("UltraSpectrum LED Array US LED glow", MatNames(ghost.Find("Custom Light Model")));
        Assert.False(ghost.Find("ledlight/Light Bar").GetComponent<MeshRenderer>().enabled);
        // The vanilla ghost is checked only for the absence of the custom model.
        Assert.Null(build.CreateGhostModel(Def("fullspectrumgrowlight")).transform.Find("Custom Light Model"));
        Assert.False(Host.Logged("setup failed"));
    }

    [Fact]
    public void PrismAndHeliosEffectsShowOnlyWhileTheLampIsOn()
    {
        Host.InMain();
        var prism = PlaceLight("prismaticradiancearray", false);
        var helios = PlaceLight("heliosgrowthreactor", false);
        var lit = PlaceLight("prismaticradiancearray", true);
        // A short run of frames lets the effects be built before anything is checked.
        Host.Seconds(0.1f);
        foreach (var l in new[] { prism, helios })
        {
            // The beam component exists on lamps that are off, so the effects are built up front
            // and only hidden.
            Assert.NotNull(l.transform.Find("SM Prism Beam").GetComponent<VolumetricLightBeamSD>());
            Assert.False(Shown(l, "SM Prism Beam") || Shown(l, "SM Prism Glare"), l.name + " shows its beam while off");
        }
        Assert.False(Shown(helios, "SM Helios FX"));
        // Only the Helios reactor gets the extra effects rig; the prism array has the beam and
        // glare alone.
        Assert.Null(prism.transform.Find("SM Helios FX"));
        Assert.True(Shown(lit, "SM Prism Beam") && Shown(lit, "SM Prism Glare"));

        prism.Light.TurnOn();
        helios.Light.TurnOn();
        Host.Seconds(0.3f);
        foreach (var l in new[] { prism, helios }) Assert.True(Shown(l, "SM Prism Beam") && Shown(l, "SM Prism Glare"));
        // The rig transform is kept so the same object can be checked as hidden, not removed, once
        // the lamps go off.
        var rig = helios.transform.Find("SM Helios FX");
        Assert.True(rig.gameObject.activeSelf);
        foreach (var part in new[] { "Corona A", "Corona B", "Plasma Shell", "Prominence 4", "Mote 2", "Embers", "Sun Light" })
            Assert.NotNull(rig.Find(part));

        // The glow materials get their own textures.
        Material Glow(GrowLight l, string name) => l.transform.Find("Custom Light Model").GetComponent<MeshRenderer>().sharedMaterials.First(m => m.name.EndsWith(name));
        // _BaseMap is the base colour texture slot of the Universal Render Pipeline's lit shaders.
        Assert.Equal("SM Rainbow", Glow(prism, "PR Rainbow glow").GetTexture("_BaseMap").name);
        Assert.Equal("SM Helios Plasma", Glow(helios, "HG Sun glow").GetTexture("_BaseMap").name);

        prism.Light.isOn = helios.Light.isOn = false;
        Host.Seconds(0.3f);
        foreach (var l in new[] { prism, helios }) Assert.False(Shown(l, "SM Prism Beam") || Shown(l, "SM Prism Glare"));
        Assert.False(rig.gameObject.activeSelf);
        Assert.False(Host.Logged("effects failed") || Host.Logged("unavailable"));
    }

    [Fact]
    public void PotsAreClonedListedAndPlacedWithTheirStatsModelRingAndDirt()
    {
        Host.InMain();
        // Rows give price, yield, grow speed, moisture drain per hour, the moisture display's
        // forward offset, and whether the pot is square.
        var expected = new (string id, int price, float yield, float speed, float drain, float frontZ, bool square)[]
        {
            ("deepbedpot", 250, 1.3f, 1f, 0.45f, 0.445f, true), ("hydropot", 450, 1f, 1.2f, 0.1f, 0.335f, false),
            ("industrialpot", 1000, 1.3f, 1.25f, 0.25f, 0.43f, true), ("experimentalpot", 3000, 1.5f, 1.5f, 1f, 0.37f, false),
            ("apexpot", 10000, 2f, 2f, 0f, 0.46f, true),
        };
        foreach (var (id, price, yield, speed, drain, frontZ, square) in expected)
        {
            Assert.Equal(price, Listing("Hardware Store", id).OverriddenPrice);
            var pot = PlacePot(id);
            // A short wait lets the pot's setup run after placement before stats and meshes are
            // read.
            Host.Seconds(0.05f);
            // Each stat is rounded to three places before the exact tuple comparison, so float
            // drift cannot fail it; the apex pot's drain must round to 0.
            Assert.Equal((yield, speed, drain), (MathF.Round(pot.YieldMultiplier, 3), MathF.Round(pot.GrowSpeedMultiplier, 3), MathF.Round(pot._moistureDrainPerHour, 3)));
            var t = pot.transform;
            // The original pot mesh stays in place but hidden, and the mod's model sits beside it
            // under Model/SM Model.
            Assert.False(t.Find("Model/Pot").GetComponent<MeshRenderer>().enabled);
            Assert.NotNull(t.Find("Model/SM Model/Pot").GetComponent<MeshRenderer>());
            var dirt = t.Find("Model/Soil Container/Dirt_Flat");
            var ring = t.Find("Model/Soil Container/SoilRing").GetComponent<MeshRenderer>();
            // Ring and dirt share one material instance, so the ring always shows the same soil as
            // the dirt.
            Assert.Same(dirt.GetComponent<MeshRenderer>().sharedMaterial, ring.sharedMaterial);
            // Only square pots get a dirt mesh whose name ends in soil DirtFlat; round pots keep
            // theirs.
            Assert.Equal(square, dirt.GetComponent<MeshFilter>().sharedMesh.name.EndsWith("soil DirtFlat"));
            // On square pots the collider is given the same mesh, so clicks and placement match
            // the visible dirt.
            if (square) Assert.Same(dirt.GetComponent<MeshFilter>().sharedMesh, dirt.GetComponent<MeshCollider>().sharedMesh);
            // Larger pots move the moisture display further forward, such as 0.46 for the apex pot
            // against 0.335 for the hydro pot.
            Assert.Equal(frontZ, t.Find("Model/Moisture Display/Canvas").localPosition.z, 3);
        }
        var plastic = PlacePot("plasticpot");
        // The plastic pot is compared without rounding, since its vanilla values must be left
        // exactly as they were.
        Assert.Equal((1f, 1f, 0.5f), (plastic.YieldMultiplier, plastic.GrowSpeedMultiplier, plastic._moistureDrainPerHour));
        Assert.Null(plastic.transform.Find("Model/SM Model"));
        Assert.False(Host.Logged("setup failed"));
    }

    [Fact]
    public void SoilsAreClonedListedAndEachCarriesItsOwnBag()
    {
        Host.InMain();
        var source = Soil("extralonglifesoil");
        var ultra = Soil("ultralonglifesoil");
        var cher = Soil("luxurychernozemsoil");
        // The two new soils last for 6 and 12 uses.
        Assert.Equal((6, 12), (ultra.Uses, cher.Uses));
        // Ultra keeps the source's quality; Chernozem is VeryGood.
        Assert.Equal((source.SoilQuality, SoilDefinition.ESoilQuality.VeryGood), (ultra.SoilQuality, cher.SoilQuality));
        Assert.Equal((180, 350), (Listing("Hardware Store", ultra.ID).OverriddenPrice, Listing("Hardware Store", cher.ID).OverriddenPrice));
        // Ultra keeps the source's soil; Chernozem's is darker.
        Assert.Same(source.DrySoilMat, ultra.DrySoilMat);
        // Only the red channel is compared: Chernozem's must be under half the source soil's, both
        // dry and wet.
        Assert.True(cher.DrySoilMat.GetColor("_BaseColor").r < source.DrySoilMat.GetColor("_BaseColor").r * 0.5f);
        Assert.True(cher.WetSoilMat.GetColor("_BaseColor").r < source.WetSoilMat.GetColor("_BaseColor").r * 0.5f);

        // Shown on a shelf and held in the hand, each soil shows its own bag; the source's bag is left as it was.
        string[] Textures(Component c) => c.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => m.mainTexture?.name).Distinct().ToArray();
        // The rack is placed by hand so that its storage slots can display the bags.
        var rack = Object.Instantiate(Def("mediumstoragerack").BuiltItem.gameObject).GetComponent<PlaceableStorageEntity>();
        rack.InitializeGridItem(Def("mediumstoragerack").GetDefaultInstance(1), Guid.NewGuid().ToString());
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        foreach (var (soil, tex) in new[] { (ultra, "soil_ultra.png"), (cher, "soil_chernozem.png") })
        {
            Assert.NotSame(source.StoredItem, soil.StoredItem);
            Assert.NotSame(source.Equippable, soil.Equippable);
            rack.StorageEntity.ItemSlots[0].SetStoredItem(soil.GetDefaultInstance(1));
            // A short wait lets the rack build its display of the stored bag.
            Host.Seconds(0.05f);
            // Single fails unless exactly one stored item is shown, so the previous soil's display
            // must have been replaced.
            var shown = rack.GetComponentsInChildren<StoredItem>().Single();
            Assert.True(shown.gameObject.activeInHierarchy);
            Assert.Equal(new[] { tex }, Textures(shown));
            // The same soil goes into the first hotbar slot and is equipped, so the held model is
            // checked too.
            inv.hotbarSlots[0].SetStoredItem(soil.GetDefaultInstance(1));
            inv.Equip(inv.hotbarSlots[0]);
            Assert.True(inv.Equippable.gameObject.activeInHierarchy);
            Assert.Equal(new[] { tex }, Textures(inv.Equippable));
        }
        // Across the source soil's shelf and hand models only its own bag texture may appear, so
        // the new bags were made as separate copies.
        Assert.Equal(new[] { "extralonglifesoil_soil_bag" }, Textures(source.StoredItem).Concat(Textures(source.Equippable)).Distinct());
        Assert.False(Host.Logged("bag not made"));
    }

    [Fact]
    public void ContainersAndBotanistsTakeTheCustomSoilsOnly()
    {
        Host.InMain();
        var pot = PlacePot("plasticpot");
        // The plastic pot accepts both new soils as well as plain soil.
        foreach (var id in new[] { "ultralonglifesoil", "luxurychernozemsoil", "soil" }) Assert.True(pot.IsSoilAllowed(Soil(id)), id);
        // A container that takes only plain soil takes the custom soils too, but no other vanilla soil.
        var narrow = PlacePot("plasticpot");
        narrow.AllowedSoils = new[] { Soil("soil") };
        Assert.True(narrow.IsSoilAllowed(Soil("luxurychernozemsoil")));
        // Long-life soil is vanilla and not plain soil, so the narrowed container still rejects
        // it.
        Assert.False(narrow.IsSoilAllowed(Soil("longlifesoil")));

        // A console command hires one botanist for the test.
        Il2CppScheduleOne.Console.SubmitCommand("addemployee botanist warehouse");
        // Single fails if more than one botanist exists, so each run starts from a fresh scene.
        var job = Object.FindObjectsOfType<Botanist>().Single().GetComponentInChildren<AddSoilToGrowContainerBehaviour>(true);
        job.GetRequiredItemSuitableIDs(pot);
        // The list is read on a second call, so ids added again by each call would show up as
        // duplicates and fail the exact comparison.
        var ids = job.GetRequiredItemSuitableIDs(pot).ToArray();
        // The two custom soil ids follow the three vanilla ones.
        Assert.Equal(new[] { "soil", "longlifesoil", "extralonglifesoil", "ultralonglifesoil", "luxurychernozemsoil" }, ids);
        // A container that takes any soil keeps its empty list.
        var any = PlacePot("plasticpot");
        any.AllowedSoils = new SoilDefinition[0];
        // An empty list means any soil, and the job keeps it empty rather than filling in the
        // custom ids.
        Assert.Empty(job.GetRequiredItemSuitableIDs(any));
    }

    [Fact]
    public void ChernozemRaisesTheHarvestOneQualityStepOtherSoilsDoNot()
    {
        Host.InMain();
        var pot = PlacePot("plasticpot");
        // Every harvest uses the same pot; only its current soil changes between calls, and null
        // leaves the pot without soil.
        EQuality Harvest(Plant plant, string soil)
        {
            plant.Pot = pot;
            pot.CurrentSoil = soil == null ? null : Soil(soil);
            // Weed and coca plants each have their own harvest method, so the plant is cast to the
            // matching type.
            var product = plant is CocaPlant c ? c.GetHarvestedProduct() : ((WeedPlant)plant).GetHarvestedProduct();
            return ((QualityItemInstance)product).Quality;
        }
        var weed = (WeedPlant)Grow().plant;
        // Chernozem lifts the Standard harvest one step to Premium; other soils and no soil leave
        // it at Standard.
        Assert.Equal(EQuality.Premium, Harvest(weed, "luxurychernozemsoil"));
        Assert.Equal(EQuality.Standard, Harvest(weed, "ultralonglifesoil"));
        Assert.Equal(EQuality.Standard, Harvest(weed, null));
        // With no pot at all the harvest falls back to Standard as well.
        weed.Pot = null;
        Assert.Equal(EQuality.Standard, ((QualityItemInstance)weed.GetHarvestedProduct()).Quality);

        // The coca plant is a bare component with only its product set, not a clone of a seed
        // prefab.
        var coca = new GameObject("Coca").AddComponent<CocaPlant>();
        coca.ProductDefinition = (ProductDefinition)Registry.GetItem("cocaine");
        Assert.Equal(EQuality.Premium, Harvest(coca, "luxurychernozemsoil"));
        Assert.Equal(EQuality.Standard, Harvest(coca, "soil"));
    }

    // A plant as the game grows one from the seed's prefab (its Awake runs on the clone).
    static (Plant plant, Plant prefab) Grow()
    {
        // The prefab is returned as well, so the tests can compare the clone against the unchanged
        // prefab.
        var prefab = ((SeedDefinition)Registry.GetItem("ogkushseed")).PlantPrefab;
        return (Object.Instantiate(prefab.gameObject).GetComponent<Plant>(), prefab);
    }

    [Fact]
    public void BudSitesOfTheLastStageAreMultiplied()
    {
        Host.InMain();
        var (plant, prefab) = Grow();
        var sites = plant.FinalGrowthStage.GrowthSites;
        // The final stage has 12 sites on the prefab and 36 on the clone, three times as many by
        // default; the single first-stage site is left as it was.
        Assert.Equal((1, 36, 12), (plant.GrowthStages[0].GrowthSites.Length, sites.Length, prefab.FinalGrowthStage.GrowthSites.Length));
        // The originals come first; each added site sits beside them, under the same stage.
        for (int i = 0; i < 12; i++) Assert.Equal(prefab.FinalGrowthStage.GrowthSites[i].name, sites[i].name);
        for (int i = 12; i < 36; i++)
        {
            Assert.Same(plant.FinalGrowthStage.transform, sites[i].parent);
            // Each added site must be at least 0.001 away from every original one, since the
            // squared distance must be at least 1e-6.
            Assert.DoesNotContain(sites.Take(12), s => (s.position - sites[i].position).sqrMagnitude < 1e-6f);
        }
        // The setting is read as 1..4.
        Host.InMain(d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\nBudSiteMultiplier = 9\n"));
        Assert.Equal(48, Grow().plant.FinalGrowthStage.GrowthSites.Length);
    }
}
