/*
 * Places the mod's stations in the Main scene as built items, then drives them through frames,
 * time skips and their windows. It covers the Dealer Supply Station with its per-dealer drawers
 * and restock trips, the Brick Press MkII, the Drying Rack MkII and the Packaging Station MkIII.
 * Shared helpers build product stacks, count slot contents by a predicate, find slot UIs by name
 * prefix and run game seconds. Dealer tests clear the mod's static row map before the scene
 * starts. Canvas tests open a window on a mod station, check the added "SM " slots and labels,
 * then close it and check the stock layout is back.
 */
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using MelonLoader;
using MixingStationMkIII;
using UnityEngine;
using EMode = Il2CppScheduleOne.ObjectScripts.PackagingStation.EMode;

public class StationTests
{
    // Placed as the game places a built item: a copy of the prefab, then InitializeGridItem with the item and a GUID.
    static T Place<T>(string id, float x, string guid = null) where T : GridItem => Host.Place<T>(id, new Vector3(x, 0, 5), guid);

    static ItemInstance Item(string id, int n) => Registry.GetItem(id).GetDefaultInstance(n);

    /// <summary>
    /// An ogkush stack of n units with its packaging set, by default to baggie.
    /// </summary>
    static ProductItemInstance Packed(int n, string pack = "baggie")
    {
        var p = (ProductItemInstance)Item("ogkush", n);
        p.SetPackaging((PackagingDefinition)Registry.GetItem(pack));
        return p;
    }

    /// <summary>
    /// Null slots and empty slots are skipped; the quantities of matching stacks are summed.
    /// </summary>
    static int Count(IEnumerable<ItemSlot> slots, Func<ItemInstance, bool> what) =>
        slots.Where(s => s?.ItemInstance != null && what(s.ItemInstance)).Sum(s => s.Quantity);

    /// <summary>
    /// Items that are not products give a null PackagingID and are never counted.
    /// </summary>
    static int Bagged(IEnumerable<ItemSlot> slots, string pack) => Count(slots, i => (i as ProductItemInstance)?.PackagingID == pack);

    /// <summary>
    /// Inactive children are included; the default empty prefix matches every slot UI.
    /// </summary>
    static ItemSlotUI[] Uis(Component c, string prefix = "") =>
        c.GetComponentsInChildren<ItemSlotUI>(true).Where(u => u != null && u.name.StartsWith(prefix)).ToArray();

    static void Run(float seconds, float dt = 0.1f) => MelonHost.RunSeconds(seconds, dt);

    /// <summary>
    /// Calls the time manager's client skip handler directly, with both times in hhmm form.
    /// </summary>
    static void Skip(int from, int to) => TimeManager.Instance.RpcLogic___OnTimeSkip_Client(from, to);

    static Dealer DealerOf(string id) => Dealer.AllPlayerDealers.ToArray().First(d => d.ID == id);

    // The mod reads the dealer rows file once per process (the game runs one), so each dealer test starts afresh.
    static void FreshRows(string dir) =>
        typeof(DealerStation).GetField("_rowIds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

    [Fact]
    public void StationItemsAreClonedPricedListedWhereTheirSourceIsAndGhostsGetModels()
    {
        Host.InMain();
        // Each tuple gives the mod id, its stock source, the expected base price and the rank
        // text.
        foreach (var (id, source, price, rank) in new[]
        {
            ("dealersupplystation", "mediumstoragerack", 2500f, "Enforcer 3"), ("dryingrackmk2", "dryingrack", 1250f, "Enforcer 2"),
            ("brickpressmk2", "brickpress", 3000f, "Underlord 2"), ("packagingstationmk3", "packagingstation", 5000f, "Enforcer 3"),
        })
        {
            var def = (BuildableItemDefinition)Registry.GetItem(id);
            // Assert.Same: the clone uses the very same built prefab as its source.
            Assert.Same(((BuildableItemDefinition)Registry.GetItem(source)).BuiltItem, def.BuiltItem);
            Assert.Equal((price, rank), (def.BasePurchasePrice, def.RequiredRank.ToString()));
            foreach (var listings in ShopInterface.AllShops.ToArray().Select(s => s.Listings.ToArray()))
            {
                // In every shop the mod item is listed exactly when its source is, and each of its
                // listings is overridden to the base price.
                Assert.Equal(listings.Any(l => l.Item?.ID == source), listings.Any(l => l.Item?.ID == id));
                Assert.All(listings.Where(l => l.Item?.ID == id), l => Assert.Equal(price, l.OverriddenPrice));
            }
            var ghost = new GameObject("Builder").AddComponent<BuildStart_Grid>().CreateGhostModel(def).transform;
            Assert.NotNull(ghost.Find("SM Model"));
            // Only the packaging station's ghost gets the footprint and moving-part checks.
            if (id != "packagingstationmk3") continue;
            Assert.Equal(10, ghost.GetComponentsInChildren<FootprintTile>(true).Length);
            // The Press, Bag and Jar renderers move when the station works, and each one must be
            // hidden on the ghost.
            var moving = ghost.Find("SM Model").GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name is "Press" or "Bag" or "Jar");
            Assert.NotEmpty(moving);
            Assert.All(moving, r => Assert.False(r.enabled));
        }
    }

    [Fact]
    public void DealerStationHasANamedDrawerPerRecruitedDealerAndPutsTheMenuBack()
    {
        // FreshRows matches the Action<string> callback shape, so it runs on the data directory
        // before the scene starts.
        Host.InMain(FreshRows);
        var storage = Place<PlaceableStorageEntity>("dealersupplystation", 5).StorageEntity;
        var slots = storage.ItemSlots.ToArray();
        // The 130 slots fit ten per dealer row plus ten cash slots: 12 rows here, and the one-row
        // case below gives 20.
        Assert.Equal((130, "Dealer Supply Station"), (slots.Length, storage.StorageEntityName));
        // A drawer slot takes 20 packaged units but no loose product.
        Assert.Equal((20, 0), (slots[0].GetCapacityForItem(Packed(1)), slots[0].GetCapacityForItem(Item("ogkush", 1))));
        // Slot 120 is a cash slot: no product, up to 1000 cash.
        Assert.Equal((0, 1000), (slots[120].GetCapacityForItem(Packed(1)), slots[120].GetCapacityForItem(Item("cash", 1))));

        var menu = StorageMenu.Instance;
        // The container size is saved so that closing can be checked to restore it.
        var size = menu.Container.sizeDelta;
        menu.Open(storage);
        var panel = menu.Container.Find("SM Dealer Station Panel");
        // The stock slot grid is hidden while the dealer panel shows.
        Assert.False(menu.SlotContainer.gameObject.activeSelf);
        var labels = panel.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text).ToList();
        // Bold labels other than the cash one name the dealers, in the order they claimed rows.
        Assert.Equal(new[] { "<b>Nora North</b>", "<b>Sam South</b>" }, labels.Where(l => l.StartsWith("<b>") && !l.Contains("Cash")));
        Assert.Contains(labels, l => l.StartsWith("<b>Cash deposit</b>"));
        // Two drawers of ten (the recruited dealers' rows, in the order they were claimed) and the cash row.
        Assert.Equal(slots.Take(20).Concat(slots.Skip(120)), Uis(panel).Where(u => u.assignedSlot != null).Select(u => u.assignedSlot));
        // The rows file keeps one claimed dealer id per line, and a line's index is that dealer's
        // row.
        Assert.Equal(new[] { "dealer_north", "dealer_south" }, File.ReadAllLines(Path.Combine(Host.UserData, "ScheduleMaintenance", "dealer_rows.txt")));

        menu.CloseMenu();
        Assert.Null(menu.Container.Find("SM Dealer Station Panel"));
        Assert.Equal((true, size), (menu.SlotContainer.gameObject.activeSelf, menu.Container.sizeDelta));
        // A stock rack opened afterwards gets the plain menu with no panel.
        menu.Open(Place<PlaceableStorageEntity>("mediumstoragerack", 0).StorageEntity);
        Assert.Null(menu.Container.Find("SM Dealer Station Panel"));
        Assert.True(menu.SlotContainer.gameObject.activeSelf);
    }

    [Fact]
    public void DealerRowsComeFromTheFileAndAFullStationGivesNoDrawer()
    {
        // Before start, the row map is cleared, the station is limited to one row, and that row is
        // already given to dealer_south by the file.
        Host.InMain(d =>
        {
            FreshRows(d);
            File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\nDealerStationRows = 1\n");
            Directory.CreateDirectory(Path.Combine(d, "ScheduleMaintenance"));
            File.WriteAllText(Path.Combine(d, "ScheduleMaintenance", "dealer_rows.txt"), "dealer_south\n");
        });
        Assert.Equal(20, Place<PlaceableStorageEntity>("dealersupplystation", 5).StorageEntity.ItemSlots.Count);
        // With the only row taken, dealer_north gets -1 and no drawer.
        Assert.Equal((0, -1), (DealerStation.RowOf(DealerOf("dealer_south")), DealerStation.RowOf(DealerOf("dealer_north"))));
    }

    [Fact]
    public void LowDealerWalksToTheStationIsWarpedWhenStuckRestocksAndCoolsDown()
    {
        Host.InMain(FreshRows);
        var station = Place<PlaceableStorageEntity>("dealersupplystation", 5);
        var st = DealerStation.All().Single();
        var nora = DealerOf("dealer_north");
        // The ten slots of Nora's row.
        var drawer = st.Row(DealerStation.RowOf(nora)).ToList();
        drawer[0].SetStoredItem(Packed(10));
        Run(4f, 1f);
        Assert.True(DealerRestock.IsOnTrip(nora));
        Assert.False(DealerRestock.IsOnTrip(DealerOf("dealer_south"))); // nothing in his drawer
        // The trip's destination is 0.8 units in front of the station.
        var target = station.transform.position + station.transform.forward * 0.8f;
        Assert.Equal(target, nora.Movement.CurrentDestination);
        // During a trip the dealer stands in StationaryBehaviour.
        Assert.IsType<StationaryBehaviour>(nora.Behaviour.activeBehaviour);

        Run(48f, 1f); // no navmesh: the trip makes no progress, and after 45 s the mod warps them there
        Assert.True(Host.Logged("Nora can't find a way to the station; helping them along."));
        Assert.True(Vector3.Distance(target, nora.transform.position) < 0.01f);
        // The drawer's 10 units move to Nora; her cash goes into the station, which holds 150
        // while she holds 0.
        Assert.Equal((10, 0, 0f, 150f), (nora.GetPackagedProductAmount(), DealerStation.ProductCount(drawer), nora.Cash, DealerStation.CashTotal(st)));
        Run(3f, 1f);
        Assert.False(DealerRestock.IsOnTrip(nora));
        // With the trip over, she is back on her schedule.
        Assert.IsType<ScheduleBehaviour>(nora.Behaviour.activeBehaviour);

        // Still short, but a finished trip cools down for 20 s; then, standing there, the next trip is short.
        drawer[0].SetStoredItem(Packed(5));
        // She carries 30 again, to be deposited on the next trip.
        nora.ChangeCash(30f);
        Run(15f, 1f);
        // Fifteen seconds in, the 20 s cooldown still holds and the drawer is untouched.
        Assert.Equal(5, DealerStation.ProductCount(drawer));
        Run(10f, 1f);
        // After the cooldown she takes the 5 units (10 + 5 = 15) and deposits the 30 (150 + 30 =
        // 180).
        Assert.Equal((0, 15, 180f), (DealerStation.ProductCount(drawer), nora.GetPackagedProductAmount(), DealerStation.CashTotal(st)));
    }

    [Fact]
    public void DealersWithEnoughStockOrADealStayAndADealCancelsATrip()
    {
        Host.InMain(FreshRows);
        Place<PlaceableStorageEntity>("dealersupplystation", 5);
        var st = DealerStation.All().Single();
        var (nora, sam) = (DealerOf("dealer_north"), DealerOf("dealer_south"));
        // Each dealer's first drawer slot gets 10 packaged units, so both have something to fetch.
        foreach (var d in new[] { nora, sam }) st.Row(DealerStation.RowOf(d)).First().SetStoredItem(Packed(10));
        nora.Inventory.ItemSlots[0].SetStoredItem(Packed(4, "jar")); // 20 units: enough to go on with
        // A bare Contract in ActiveContracts counts as a deal in progress.
        var deal = new GameObject("Deal").AddComponent<Il2CppScheduleOne.Quests.Contract>();
        sam.ActiveContracts.Add(deal);
        Run(7f, 1f);
        // Nora stays because she holds enough stock; Sam stays because of the deal.
        Assert.False(DealerRestock.IsOnTrip(nora) || DealerRestock.IsOnTrip(sam));

        sam.ActiveContracts.Remove(deal);
        Run(4f, 1f);
        // With the deal gone, Sam starts a trip within 4 s.
        Assert.True(DealerRestock.IsOnTrip(sam));
        sam.ActiveContracts.Add(deal);
        Run(1f, 1f);
        // A deal arriving mid-trip ends the trip at once.
        Assert.False(DealerRestock.IsOnTrip(sam));
        Assert.True(Host.Logged("Sam's restock trip ended early: a deal came in."));
        // An aborted trip backs off for 60 s.
        sam.ActiveContracts.Remove(deal);
        Run(50f, 1f);
        // Fifty seconds after the abort, still no new trip.
        Assert.False(DealerRestock.IsOnTrip(sam));
        Run(14f, 1f);
        // By 64 s the 60 s back-off is over and a trip starts again.
        Assert.True(DealerRestock.IsOnTrip(sam));
    }

    [Fact]
    public void BrickPressMk2PressesByItselfUnlessInUseCatchesUpOnATimeSkipAndDecoratesItsCanvas()
    {
        Host.InMain();
        var press = Place<BrickPress>("brickpressmk2", 11);
        var slots = press.ProductSlots.ToArray();
        Assert.Equal(4, slots.Length);
        Assert.NotNull(press.transform.Find("SM Model"));
        // Product in slots 1 and 3 only; the press finds product in any of its four slots.
        slots[1].SetStoredItem(Item("ogkush", 20));
        slots[3].SetStoredItem(Item("ogkush", 20));
        // Any PlayerUserObject marks the press as in use, and an in-use press does not press.
        press.PlayerUserObject = new GameObject("User").AddComponent<Il2CppFishNet.Object.NetworkObject>();
        Run(3f);
        Assert.Equal((0, "In use"), (press.OutputSlot.Quantity, BrickPressMk2.StatusOf(press)));
        press.PlayerUserObject = null;
        Run(3.5f); // a stroke of 5 s presses halfway
        Assert.Equal(1, press.OutputSlot.Quantity);
        Run(5f);
        // Two bricks from 40 units, packaged as "brick", leave the product slots empty.
        Assert.Equal((2, "brick", 0), (press.OutputSlot.Quantity, ((ProductItemInstance)press.OutputSlot.ItemInstance).PackagingID, Count(slots, i => true)));

        // A sleep: one brick per 5 s of the skipped minutes, while the product lasts.
        for (int i = 0; i < 3; i++) slots[i].SetStoredItem(Item("ogkush", 20));
        // Ten skipped minutes make two more bricks: 2 + 2 = 4.
        Skip(900, 910);
        Assert.Equal(4, press.OutputSlot.Quantity);
        // From 23:30 to 00:30 crosses midnight; only 20 units remain, so a single brick is made
        // and the slots empty.
        Skip(2330, 30);
        Assert.Equal((5, 0), (press.OutputSlot.Quantity, Count(slots, i => true)));

        var canvas = BrickPressCanvas.Instance;
        // The stock slot positions are saved so that closing can be checked to restore them.
        var at = canvas.ProductSlotUIs.Select(u => u.GetComponent<RectTransform>().anchoredPosition).ToList();
        canvas.Open(press);
        Assert.False(canvas.BeginButton.gameObject.activeSelf);
        Assert.StartsWith("<b>Brick Press MkII</b> (automated): ", canvas.InstructionLabel.text);
        // The two added "SM Product Slot" UIs show the press's third and fourth slots.
        Assert.Equal(slots.Skip(2), Uis(canvas, "SM Product Slot").Select(u => u.assignedSlot));
        slots[0].SetStoredItem(Item("ogkush", 20));
        canvas.BeginButtonPressed(); // the stock Begin does nothing on a MkII
        // The output stays at 5 even with 20 units loaded.
        Assert.Equal(5, press.OutputSlot.Quantity);
        canvas.Close();
        Assert.Equal((true, 0), (canvas.BeginButton.gameObject.activeSelf, Uis(canvas, "SM ").Length));
        // Closing removes the "SM " UIs, shows Begin again and puts the stock slots back where
        // they were.
        Assert.Equal(at, canvas.ProductSlotUIs.Select(u => u.GetComponent<RectTransform>().anchoredPosition));
    }

    [Fact]
    public void DryingRackMk2HoldsTwiceTakesASecondInputDriesFasterAndShowsItsExtraSlots()
    {
        Host.InMain();
        var rack = Place<DryingRack>("dryingrackmk2", 8);
        var stock = Place<DryingRack>("dryingrack", 11);
        var (extra, extraOut) = (DryingRackMk2.ExtraOf(rack), DryingRackMk2.ExtraOutOf(rack));
        // The MkII holds 40 and has two input and two output slots.
        Assert.Equal((40, 2, 2), (rack.ItemCapacity, rack.InputSlots.Count, rack.OutputSlots.Count));
        // Offered a stack of 20, each rack slot has room for 40; the stock rack's for 20.
        Assert.All(new[] { rack.InputSlot, rack.OutputSlot, extra, extraOut }, s => Assert.Equal(40, s.GetCapacityForItem(Item("ogkush", 20))));
        Assert.Equal(20, stock.InputSlot.GetCapacityForItem(Item("ogkush", 20)));

        var ui = DryingRackInterface.Instance;
        ui.Open(rack);
        Assert.Equal(new[] { ("SM Input Slot 2", extra), ("SM Output Slot 2", extraOut) }, Uis(ui, "SM ").Select(u => (u.name, u.assignedSlot)));
        rack.InputSlot.SetStoredItem(Item("ogkush", 30));
        extra.SetStoredItem(Item("ogkush", 15));
        ui.Insert(); // hangs the 30, then the second input tops the stock one up and hangs what still fits
        // 30 are hung; the extra 15 refill the input; 10 of them fit up to 40, and 5 stay.
        Assert.Equal((40, 5, 0), (rack.GetTotalDryingItems(), rack.InputSlot.Quantity, extra.Quantity));
        ui.Close();
        ui.Open(stock); // a stock rack's window has no extra slots
        Assert.Empty(Uis(ui, "SM "));
        stock.InputSlot.SetStoredItem(Item("ogkush", 20));
        ui.Insert();
        ui.Close();

        // 720 minutes to dry; at x1.25 the MkII is done after 576.
        TimeManager.Instance.MinutesPerSecond = 60f;
        // 10.5 s at 60 minutes a second is 630 minutes: past the MkII's 576 but short of the stock
        // rack's 720, so the stock rack still holds 20.
        Run(10.5f, 0.25f);
        Assert.Equal((0, 40, 20), (rack.GetTotalDryingItems(), rack.OutputSlot.Quantity + extraOut.Quantity, stock.GetTotalDryingItems()));
    }

    [Fact]
    public void DryingRackMk2ExtraSlotsAreSavedAndComeBackWithTheirRack()
    {
        Host.InMain();
        string guid = Guid.NewGuid().ToString();
        var rack = Place<DryingRack>("dryingrackmk2", 8, guid);
        DryingRackMk2.ExtraOf(rack).SetStoredItem(Item("ogkush", 15));
        DryingRackMk2.ExtraOutOf(rack).SetStoredItem(Item("meth", 7));
        // GetBaseData is what writes the extra slots to the file.
        rack.GetBaseData();
        var file = Path.Combine(Host.UserData, "ScheduleMaintenance", "dryingrack_slots.txt");
        // One line each for the extra input and the extra output.
        Assert.Equal(2, File.ReadAllLines(file).Count(l => l.Contains(guid)));

        // The scene is reloaded, so the rack comes back only from the file.
        MelonHost.LoadScene("Menu");
        MelonHost.LoadScene("Main");
        Run(0.1f);
        // Placing a rack with the same GUID restores its extra slots.
        var back = Place<DryingRack>("dryingrackmk2", 8, guid);
        var (extra, extraOut) = (DryingRackMk2.ExtraOf(back), DryingRackMk2.ExtraOutOf(back));
        Assert.Equal(("ogkush", 15, "meth", 7), (extra.ItemInstance?.ID, extra.Quantity, extraOut.ItemInstance?.ID, extraOut.Quantity));
        // A rack placed with a fresh GUID starts with empty extra slots.
        Assert.Null(DryingRackMk2.ExtraOf(Place<DryingRack>("dryingrackmk2", 11)).ItemInstance);
        extra.ClearStoredInstance(); // an emptied slot drops its line
        back.GetBaseData();
        // Only the output's line remains, and its first tab-separated field ends in the GUID and
        // "|out".
        Assert.EndsWith(guid + "|out", Assert.Single(File.ReadAllLines(file), l => l.Contains(guid)).Split('\t')[0]);
    }

    [Fact]
    public void PackagingStationMk3PacksBaggiesFirstUnpacksCatchesUpAndDecoratesItsCanvas()
    {
        Host.InMain();
        var st = Place<PackagingStation>("packagingstationmk3", 14);
        // Twelve slots, eight of them inputs and four outputs, on a footprint of 10 tiles.
        Assert.Equal((12, 8, 4, 10), (st.ItemSlots.Count, st.InputSlots.Count, st.OutputSlots.Count, st.GetComponentsInChildren<FootprintTile>(true).Length));
        var g = PackagingStationMk3.SlotsOf(st);
        // SlotsOf groups product, packaging and output slots, each group led by the stock slot.
        Assert.Equal(new[] { st.ProductSlot, st.PackagingSlot, st.OutputSlot }, g.Select(k => k[0]));
        g[0][0].SetStoredItem(Item("ogkush", 20));
        g[0][3].SetStoredItem(Item("ogkush", 20));
        g[1][0].SetStoredItem(Item("jar", 5));
        g[1][2].SetStoredItem(Item("baggie", 5));
        // Packaging slots refuse product, and product slots refuse packaging.
        Assert.Equal((0, 0), (g[1][1].GetCapacityForItem(Item("ogkush", 1)), g[0][1].GetCapacityForItem(Item("baggie", 1))));
        int Loose() => Count(g[0], i => i.ID == "ogkush");
        int Empty(string id) => Count(g[1], i => i.ID == id);

        // On a client it packs nothing: only the server packs.
        InstanceFinder.IsServer = false;
        try { Run(3f); }
        finally { InstanceFinder.IsServer = true; }
        Assert.Equal((0, 40), (Bagged(g[2], "baggie"), Loose()));

        Run(14f); // 2.5 s a baggie, 4 s a jar
        // Baggies go first: five take 12.5 s, and the jar begun then is still unfinished at 14 s,
        // so 40 - 5 = 35 stay loose.
        Assert.Equal((5, 0, 0, 5, 35), (Bagged(g[2], "baggie"), Bagged(g[2], "jar"), Empty("baggie"), Empty("jar"), Loose()));
        Run(5f);
        // By 19 s one jar is done, using 5 more units (35 - 5 = 30).
        Assert.Equal((1, 4, 30), (Bagged(g[2], "jar"), Empty("jar"), Loose()));

        var canvas = PackagingStationCanvas.Instance;
        canvas.Open(st);
        canvas.SetMode(EMode.Unpackage);
        canvas.Close();
        Run(3f);
        // Unpack mode outlasts the closed canvas: one baggie comes apart in 2.5 s, giving 4
        // bagged, 1 empty and 31 loose.
        Assert.Equal((4, 1, 31), (Bagged(g[2], "baggie"), Empty("baggie"), Loose()));

        // A time skip does the cycles its minutes (a second of work each) hold; product of one kind is pooled.
        PackagingStationMk3.SetMode(st, EMode.Package);
        foreach (var s in g.SelectMany(k => k)) s.ClearStoredInstance();
        g[0][0].SetStoredItem(Item("ogkush", 3));
        g[0][2].SetStoredItem(Item("ogkush", 2));
        g[1][1].SetStoredItem(Item("jar", 1));
        // Five minutes is five seconds of work; the 3 and 2 units across two slots count as one
        // pool of 5 and fill one jar.
        Skip(900, 905);
        Assert.Equal((1, 0), (Bagged(g[2], "jar"), Loose()));
        g[0][1].SetStoredItem(Item("ogkush", 20));
        g[1][3].SetStoredItem(Item("baggie", 10));
        Skip(905, 915);
        // Ten minutes give 10 s, enough for floor(10 / 2.5) = 4 baggies.
        Assert.Equal(4, Bagged(g[2], "baggie"));
        Skip(915, 1015);
        // A hundred minutes could do far more, but only 10 baggies exist, so 10 bagged and 20 - 10
        // = 10 stay loose.
        Assert.Equal((10, 0, 10), (Bagged(g[2], "baggie"), Empty("baggie"), Loose()));

        // Opening the canvas keeps the station's mode; it shows all twelve slots and is put back on close.
        PackagingStationMk3.SetMode(st, EMode.Unpackage);
        canvas.Open(st);
        // All twelve slots are shown, compared in pointer order.
        Assert.Equal(st.ItemSlots.ToArray().OrderBy(s => s.Pointer), Uis(canvas).Select(u => u.assignedSlot).OrderBy(s => s.Pointer));
        Assert.False(canvas.BeginButton.gameObject.activeSelf);
        Assert.StartsWith("<b>Packaging Station MkIII</b> (automated): ", canvas.InstructionLabel.text);
        // Opening the canvas takes the station's mode rather than setting one.
        Assert.Equal((EMode.Unpackage, EMode.Unpackage), (canvas.CurrentMode, PackagingStationMk3.ModeOf(st)));
        canvas.SetMode(EMode.Package);
        st.ProductSlot.SetStoredItem(Item("ogkush", 1));
        st.PackagingSlot.SetStoredItem(Item("baggie", 1));
        canvas.BeginButtonPressed(); // the stock Begin does nothing on a MkIII
        // The mode change goes through to the station, and Begin bags nothing (still 10).
        Assert.Equal((EMode.Package, 10), (PackagingStationMk3.ModeOf(st), Bagged(g[2], "baggie")));
        canvas.Close();
        Assert.Equal((3, true), (Uis(canvas).Length, canvas.BeginButton.gameObject.activeSelf));
        canvas.Open(Place<PackagingStation>("packagingstation", 17));
        // A stock station's canvas shows its three slots, the plain "Package" label and the Begin
        // button.
        Assert.Equal((3, "Package", true), (Uis(canvas).Length, canvas.InstructionLabel.text, canvas.BeginButton.gameObject.activeSelf));
    }
}
