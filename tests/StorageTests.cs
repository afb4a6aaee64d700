/*
 * Checks, in a loaded game scene, the mod's storage additions: storage racks whose slot counts
 * come from preferences and which move the storage menu while open, larger trash bins with scaled
 * capacity and a visible trash pile, bigger trash grabbers including a held vacuum with LEDs, and
 * bulk cases that shops list, delivery pages hide until a rank, and mixing stations take as twenty
 * of their base item. Each test first starts the scene with Host.InMain, passing Cfg when it needs
 * a preferences file in the UserData directory. It then places buildables with Place, holds
 * grabbers with Hold and drops trash with Litter, and reads results straight from game objects, UI
 * components and singletons.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using MelonLoader;
using MixingStationMkIII;
using UnityEngine;

public class StorageTests
{
    /// <summary>
    /// Returns a callback that writes MelonPreferences.cfg into the directory it is given, with the
    /// [MixingStationMkIII] section header first; each setting in body must end with "\n" to sit on
    /// its own line, as in Cfg("StorageRackHugeSlots = 45\n").
    /// </summary>
    static Action<string> Cfg(string body) => d => File.WriteAllText(Path.Combine(d, "MelonPreferences.cfg"), "[MixingStationMkIII]\n" + body);

    /// <summary>
    /// Includes inactive objects (the true argument); First throws when no shop has that name, so a
    /// wrong shop name fails loudly instead of reading as an unlisted item.
    /// </summary>
    static ShopInterface Shop(string name) => UnityEngine.Object.FindObjectsOfType<ShopInterface>(true).First(s => s.ShopName == name);

    /// <summary>
    /// Gives null when the shop has no listing for the ID, which is how Assert.Null checks that an
    /// item is not sold there; listings without an item are skipped by the ?. on Item.
    /// </summary>
    static float? Listed(string shop, string id) => Shop(shop).Listings.FirstOrDefault(l => l.Item?.ID == id)?.Price;

    // What the game's build step does: the item's built prefab is cloned into the world and initialised with the item.
    static T Place<T>(string id) where T : GridItem => Host.Place<T>(id);

    // The player takes the item into the hotbar and holds it.
    static Equippable_TrashGrabber Hold(string id)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        // One default instance goes into the inventory; the next line then looks for it among the
        // hotbar slots, and First throws if no hotbar slot holds it.
        inv.AddItemToInventory(Registry.GetItem(id).GetDefaultInstance(1));
        inv.Equip(inv.hotbarSlots.First(s => s.ItemInstance?.ID == id));
        // The cast throws for any equipped item that is not a trash grabber, so Hold only suits
        // grabber IDs.
        return (Equippable_TrashGrabber)inv.Equippable;
    }

    /// <summary>
    /// Drops a trash item at height 1.7, z metres along the world z axis and x to the side, at rest
    /// and with a fresh GUID; the vacuum tests aim along +z, so z reads as distance ahead and a
    /// negative z as behind.
    /// </summary>
    static TrashItem Litter(string id, float z, float x = 0f) =>
        NetworkSingleton<TrashManager>.Instance.CreateTrashItem(id, new Vector3(x, 1.7f, z), Quaternion.identity, Vector3.zero, Guid.NewGuid().ToString());

    /// <summary>
    /// The vacuum tests read this velocity as the pull on the item: negative z is toward the
    /// holder, zero means untouched.
    /// </summary>
    static Vector3 Pull(TrashItem t) => t.GetComponent<Rigidbody>().velocity;

    /// <summary>
    /// Every rack spec is listed at the Hardware Store for its default price behind Shot_Caller,
    /// and a placed huge rack with 45 configured slots builds its model, footprint and grids and
    /// makes the storage menu raise its box and lower its close button only while open.
    /// </summary>
    [Fact]
    public void RacksAreSoldBesideTheClosetAndPlacedHoldTheirSlots()
    {
        Host.InMain(Cfg("StorageRackHugeSlots = 45\n"));
        foreach (var spec in StorageRacks.All)
        {
            Assert.Equal(spec.DefaultPrice, Listed("Hardware Store", spec.Id));
            Assert.Equal(ERank.Shot_Caller, ((BuildableItemDefinition)Registry.GetItem(spec.Id)).RequiredRank.Rank);
        }
        var rack = Place<PlaceableStorageEntity>("industrialrackhuge");
        var storage = rack.StorageEntity;
        Assert.Equal(45, storage.ItemSlots.Count);
        // Forty-five slots display in five rows, one of the tall layouts that move the menu below.
        Assert.Equal(5, storage.DisplayRowCount);
        Assert.Equal("Industrial Storage Rack (Huge)", storage.StorageEntityName);
        Assert.Equal(14, rack.transform.Find("FootprintTiles").childCount);
        Assert.NotNull(rack.transform.Find("SM Model"));
        Assert.Equal(4, rack.GetComponentInChildren<StorageVisualizer>(true).StorageGrids.Length);

        var menu = Singleton<StorageMenu>.Instance;
        // Both anchored positions are saved before opening so the asserts can show that opening
        // moves them and closing puts them back exactly.
        Vector2 box = menu.Container.anchoredPosition, close = menu.CloseButtonContainer.anchoredPosition;
        menu.Open(storage, null);
        Assert.Equal(45, menu.SlotsUIs.Count(u => u.gameObject.activeSelf && u.assignedSlot != null));
        Assert.True(menu.Container.anchoredPosition.y > box.y);
        Assert.True(menu.CloseButtonContainer.anchoredPosition.y < close.y);
        menu.CloseMenu();
        Assert.Equal(box, menu.Container.anchoredPosition);
        Assert.Equal(close, menu.CloseButtonContainer.anchoredPosition);
    }

    /// <summary>
    /// Slot settings are clamped and only tall layouts move the menu: a three-row menu raises the
    /// box but leaves the close button, a closet opened right after a rack opens at the usual
    /// place, and the menu grows to 200 slot tiles.
    /// </summary>
    [Fact]
    public void RackSlotsAreClampedAndOnlyTallRackMenusMove()
    {
        // 500 is above the limit the mod keeps, so the small rack is held at 200 slots in five
        // rows.
        Host.InMain(Cfg("StorageRackSmallSlots = 500\nStorageRackLargeSlots = 25\n"));
        var big = Place<PlaceableStorageEntity>("industrialracksmall").StorageEntity;
        var three = Place<PlaceableStorageEntity>("industrialracklarge").StorageEntity;
        var closet = Place<PlaceableStorageEntity>("hugestoragecloset");
        Assert.Equal((200, 5), (big.ItemSlots.Count, big.DisplayRowCount));
        Assert.Equal((25, 3), (three.ItemSlots.Count, three.DisplayRowCount));
        // The closet keeps 20 slots and, unlike the racks, gets no SM Model child.
        Assert.Equal(20, closet.StorageEntity.ItemSlots.Count);
        Assert.Null(closet.transform.Find("SM Model"));

        var menu = Singleton<StorageMenu>.Instance;
        Vector2 box = menu.Container.anchoredPosition, close = menu.CloseButtonContainer.anchoredPosition;
        menu.Open(three, null);   // three rows: the box goes up, the close button stays
        Assert.True(menu.Container.anchoredPosition.y > box.y);
        Assert.Equal(close, menu.CloseButtonContainer.anchoredPosition);
        menu.Open(closet.StorageEntity, null);   // a closet opened next opens where it always does
        Assert.Equal(box, menu.Container.anchoredPosition);
        // Only the closet's 20 slot tiles stay active after a rack had more shown.
        Assert.Equal(20, menu.SlotsUIs.Count(u => u.gameObject.activeSelf));
        menu.Open(big, null);
        // The tile array itself grows to 200, and the Distinct count shows no two tiles share a
        // slot.
        Assert.Equal(200, menu.SlotsUIs.Length);
        Assert.Equal(200, menu.SlotsUIs.Select(u => u.assignedSlot).Distinct().Count());
    }

    /// <summary>
    /// The large bin and the compactor sell at 250 and 1000 and hold 50 and 100. Each placed bin
    /// carries an SM Trash Pile of several pieces, hidden while empty; after 30 cups go into one
    /// bin only its pile shows, so two bins of the same kind don't share content.
    /// </summary>
    [Fact]
    public void BinsAreSoldBesideTheCanAndPlacedHoldMoreTrash()
    {
        Host.InMain();
        Assert.Equal(250f, Listed("Hardware Store", "largetrashbin"));
        Assert.Equal(1000f, Listed("Hardware Store", "industrialtrashcompactor"));
        var bin = Place<TrashContainerItem>("largetrashbin");
        var other = Place<TrashContainerItem>("largetrashbin");
        Assert.Equal(50, bin.Container.TrashCapacity);
        Assert.Equal(100, Place<TrashContainerItem>("industrialtrashcompactor").Container.TrashCapacity);
        Assert.NotNull(bin.transform.Find("SM Model"));
        var pile = bin.transform.Find("SM Trash Pile");
        Assert.True(pile.childCount > 1);
        Assert.False(pile.gameObject.activeSelf);
        bin.Container.Content.AddTrash("cup", 30);   // trash thrown in
        // TrashLevelChanged is called by hand on both bins so each refreshes its pile from its own
        // level after the add.
        bin.TrashLevelChanged();
        other.TrashLevelChanged();
        Assert.True(pile.gameObject.activeSelf);
        // The other bin holds its own trash: none.
        Assert.Equal(0, other.Container.TrashLevel);
        Assert.False(other.transform.Find("SM Trash Pile").gameObject.activeSelf);
    }

    /// <summary>
    /// With factors 1.5 and 0.01 the large bin holds 30 and the compactor 2, the low end its
    /// capacity is kept at; the trash can stays at 20 and gets no pile.
    /// </summary>
    [Fact]
    public void BinCapacityIsScaledWithinItsLimitsAndTheCanIsLeftAlone()
    {
        Host.InMain(Cfg("LargeTrashBinCapacity = 1.5\nTrashCompactorCapacity = 0.01\n"));
        Assert.Equal(30, Place<TrashContainerItem>("largetrashbin").Container.TrashCapacity);
        Assert.Equal(2, Place<TrashContainerItem>("industrialtrashcompactor").Container.TrashCapacity);
        var can = Place<TrashContainerItem>("trashcan");
        Assert.Equal(20, can.Container.TrashCapacity);
        Assert.Null(can.transform.Find("SM Trash Pile"));
    }

    /// <summary>
    /// Mk2 and Mk3 grabbers sell at 350 and 900. After 12 cups the Mk2 has 28 left of 40 and its
    /// tile shows the fill as a percentage, 12 / 40 = 30 %, while the stock grabber has 8 left of
    /// 20 and shows the count, 12.
    /// </summary>
    [Fact]
    public void GrabbersReportRoomLeftAndFillInPercent()
    {
        Host.InMain();
        Assert.Equal(350f, Listed("Hardware Store", "trashgrabbermk2"));
        Assert.Equal(900f, Listed("Hardware Store", "trashgrabbermk3"));
        // The hotbar tile and its label are built by hand, so UpdateUI writes into a label the
        // test can read.
        var ui = new GameObject("Hotbar tile").AddComponent<TrashGrabberItemUI>();
        ui.ValueLabel = new GameObject("Value").AddComponent<TextMeshProUGUI>();
        foreach (var (id, room, shown) in new[] { ("trashgrabbermk2", 28, "30%"), ("trashgrabber", 8, "12") })
        {
            var eq = Hold(id);
            // All 12 pickups fit: the Mk2 holds 40 and the stock grabber 20.
            for (int i = 0; i < 12; i++) eq.PickupTrash(Litter("cup", 5f));
            Assert.Equal(room, eq.GetCapacity());
            // One tile serves both grabbers by pointing it at each one's instance in turn.
            ui.trashGrabberInstance = eq.trashGrabberInstance;
            ui.UpdateUI();
            Assert.Equal(shown, ui.ValueLabel.text);
        }
    }

    /// <summary>
    /// With room for two, holding the right mouse button (KeyCode.Mouse1) pulls trash ahead toward
    /// the fan and swallows the nearest two; the third is let go unchanged. The hum outlasts the
    /// release while the fan winds down, then both stop. Ejecting throws the newest item 0.3 m
    /// ahead of the mouth with forward speed.
    /// </summary>
    [Fact]
    public void VacuumSwallowsTrashInFrontUntilFullAndEjectsForward()
    {
        Host.InMain(Cfg("TrashGrabberMk3Capacity = 0.01\n"));   // 0.01 x 20 holds 2
        var eq = Hold("trashgrabbermk3");
        var fan = eq.transform.Find("SM Vacuum/SM Model/Fan");
        var mouth = fan.position;
        // Three items 1.5, 3 and 4.5 m ahead; with room for two, the farthest is the one left
        // over.
        var items = new[] { Litter("cup", 1.5f), Litter("bottle", 3f), Litter("cup", 4.5f) };
        // Its scale is saved to show it is back at its own size once let go.
        var size = items[2].transform.localScale;
        // Held: the fan spins up and hums, and the trash in front is pulled in and swallowed at the mouth.
        Engine.Press(KeyCode.Mouse1);
        Host.Seconds(0.3f);
        // Within 0.3 s even the item 4.5 m out already moves toward the holder.
        Assert.True(Pull(items[2]).z < 0f);   // pulled toward the mouth
        Host.Seconds(1.7f);
        Engine.Release(KeyCode.Mouse1);
        var hum = eq.transform.Find("SM Vacuum/SM Vacuum Hum").GetComponent<AudioSource>();
        // Right after release the hum still plays, since the fan is still winding down.
        Assert.True(hum.isPlaying);
        // Entries are (ID, count) pairs in pickup order: the nearer cup first, then the bottle.
        Assert.Equal(new[] { ("cup", 1), ("bottle", 1) }, eq.trashGrabberInstance.Content.Entries);
        // Full: the last one is let go, at its own size, with its gravity back.
        Assert.True(items[0] == null && items[1] == null && items[2] != null);
        Assert.Equal(size, items[2].transform.localScale);
        Assert.True(items[2].GetComponent<Rigidbody>().useGravity);
        // Let go: the fan winds down (in about 0.83 s) and the hum stops.
        Host.Seconds(1f);
        var still = fan.localRotation;
        MelonHost.Frame();
        // No change over one more frame means the fan has stopped after the 1 s wait.
        Assert.Equal(still, fan.localRotation);
        Assert.False(hum.isPlaying);

        // Ejected: the newest is thrown from 0.3 m past the mouth along the view.
        eq.EjectTrash();
        // EjectTrash took the newest entry, the bottle, leaving the cup.
        Assert.Equal(("cup", 1), eq.trashGrabberInstance.Content.Entries.Single());
        // The manager's list ends with the item just created, which is taken as the thrown one.
        var thrown = NetworkSingleton<TrashManager>.Instance._trashItems.ToArray().Last();
        Assert.Equal("bottle", thrown.ID);
        // Measured from the mouth position saved before the vacuum ran: within 1 cm of 0.3 m along
        // +z.
        Assert.True((thrown.transform.position - (mouth + Vector3.forward * 0.3f)).magnitude < 0.01f);
        Assert.True(thrown.GetComponent<Rigidbody>().velocity.z > 0f);
    }

    /// <summary>
    /// The reach is set to 3 m. Only inRange is taken; every item in left is checked to be where it
    /// was and at zero velocity, so neither a move nor a pull on it would go unnoticed.
    /// </summary>
    [Fact]
    public void VacuumLeavesBagsAndTrashBehindOutOfRangeOrAside()
    {
        Host.InMain(Cfg("TrashGrabberMk3Range = 3\n"));
        var eq = Hold("trashgrabbermk3");
        // The last bottle, at x 1.5 and z 1.5, lies 45 degrees off the +z aim.
        var left = new[] { Litter("trashbag", 1.5f), Litter("cup", -0.4f), Litter("bottle", 3.3f), Litter("bottle", 1.5f, 1.5f) };
        var where = left.Select(t => t.transform.position).ToArray();
        var inRange = Litter("cup", 2.8f);   // behind the bag, which is no wall
        Engine.Press(KeyCode.Mouse1);
        Host.Seconds(1f);
        Engine.Release(KeyCode.Mouse1);
        Assert.True(inRange == null);
        Assert.Equal(("cup", 1), eq.trashGrabberInstance.Content.Entries.Single());
        // The bag, the cup behind, the bottle past the 3 m reach and the one 45 degrees off the aim stay as they were.
        Assert.Equal(where, left.Select(t => t.transform.position));
        // Zero velocity shows the vacuum applied no pull at all, not just that the item ended
        // where it began.
        Assert.All(left, t => Assert.Equal(Vector3.zero, Pull(t)));
    }

    /// <summary>
    /// The vacuum ignores the button while the cursor is free, as in a menu, and starts once it is
    /// locked again. Its five LEDs show the fill rounded up to fifths: with room for two, one item
    /// is half full, 0.5 × 5 = 2.5, so three LEDs; two items light all five.
    /// </summary>
    [Fact]
    public void VacuumRunsOnlyInGameplayAndItsLedsShowTheFill()
    {
        Host.InMain(Cfg("TrashGrabberMk3Capacity = 0.01\n"));
        var eq = Hold("trashgrabbermk3");
        var vac = eq.transform.Find("SM Vacuum/SM Model");
        var fan = vac.Find("Fan");
        var rest = fan.localRotation;
        // A menu frees the cursor: the button does nothing there.
        Cursor.lockState = CursorLockMode.None;
        Engine.Press(KeyCode.Mouse1);
        Host.Seconds(0.3f);
        Assert.Equal(rest, fan.localRotation);
        // Locking the cursor while the button is still held is enough to start the fan, without a
        // new press.
        Cursor.lockState = CursorLockMode.Locked;
        Host.Seconds(0.3f);
        Engine.Release(KeyCode.Mouse1);
        Assert.NotEqual(rest, fan.localRotation);

        // 0.01 x 20 holds 2. One LED per fifth of the fill, rounded up.
        string Lit() => string.Concat(Enumerable.Range(0, 5).Select(i => vac.Find($"Led{i}").GetComponent<MeshRenderer>().sharedMaterial.name == "SM Vac LED off" ? '0' : '1'));
        // Lit reads Led0 to Led4 as '0' for the off material and '1' otherwise; empty shows none
        // lit.
        Assert.Equal("00000", Lit());
        eq.PickupTrash(Litter("cup", 5f));
        Assert.Equal(1, eq.GetCapacity());
        Assert.Equal("11100", Lit());
        eq.PickupTrash(Litter("cup", 5f));
        Assert.Equal(0, eq.GetCapacity());
        Assert.Equal("11111", Lit());
        // Held while full: only the top LED blinks (a full and a four-fifths gauge, a quarter second each).
        var seen = new HashSet<string>();
        Engine.Press(KeyCode.Mouse1);
        // Forty frames are sampled, so both blink states turn up in the set of patterns seen.
        for (int f = 0; f < 40; f++) { MelonHost.Frame(); seen.Add(Lit()); }
        Engine.Release(KeyCode.Mouse1);
        Assert.Equal(new[] { "11110", "11111" }, seen.OrderBy(x => x));
    }

    /// <summary>
    /// Every case has stack limit 10 and the same definition type as its base item. A price of 0
    /// leaves the computed price, 300 sets it outright. A case is listed where its base is sold, so
    /// the addy case only at the Pharmacy and the viagra case at both. On the delivery page the ten
    /// Gas-Mart cases show only from Hustler 5.
    /// </summary>
    [Fact]
    public void CasesAreListedWhereTheirBaseIsSoldAndHiddenUntilTheRank()
    {
        Host.InMain(Cfg("CukeCasePrice = 0\nAddyCasePrice = 300\n"));
        foreach (var spec in BulkItems.All)
        {
            var def = (StorableItemDefinition)Registry.GetItem(spec.Id);
            Assert.Equal((10, Registry.GetItem(spec.BaseId).GetType()), (def.StackLimit, def.GetType()));
        }
        Assert.Equal(55f, Listed("Gas-Mart (Central)", "cukecase"));   // $2 x 20 + 35 % = $54, up to $55
        Assert.Equal(190f, Listed("Gas-Mart (Central)", "chiliproducecrate"));
        Assert.Equal(300f, Listed("Pharmacy", "addypharmacycase"));
        Assert.Null(Listed("Gas-Mart (Central)", "addypharmacycase"));
        Assert.Equal(110f, Listed("Gas-Mart (Central)", "viagrapharmacycase"));
        Assert.Equal(110f, Listed("Pharmacy", "viagrapharmacycase"));

        var page = UnityEngine.Object.FindObjectsOfType<DeliveryShop>(true).First(d => d.MatchingShopInterfaceName == "Gas-Mart (Central)");
        // Entries are kept in page order and filtered to bulk IDs; cases[0] is the one whose
        // quantity is tracked.
        var cases = page.listingEntries.ToArray().Where(e => BulkItems.IsBulk(e.MatchingListing.Item.ID)).ToList();
        Assert.Equal(10, cases.Count);
        Assert.All(cases, e => Assert.False(e.gameObject.activeSelf));   // Hustler 1 of the Hustler 5 needed
        Assert.True(page.listingEntries.ToArray().Single(e => e.MatchingListing.Item.ID == "cuke").gameObject.activeSelf);
        var level = NetworkSingleton<LevelManager>.Instance;
        // Each tuple is rank, tier and whether cases should show: Hustler 4 is one tier short,
        // Bagman 1 is a higher rank, and Street_Rat 5 stays hidden because rank counts before
        // tier.
        foreach (var (rank, tier, shown) in new[] { (ERank.Hustler, 4, false), (ERank.Hustler, 5, true), (ERank.Bagman, 1, true), (ERank.Street_Rat, 5, false) })
        {
            // A quantity of 3 is picked before each open; an entry hidden on open resets it to 0,
            // a shown one keeps it.
            cases[0].SetQuantity(3);
            (level.Rank, level.Tier) = (rank, tier);
            page.Open();
            Assert.All(cases, e => Assert.Equal(shown, e.gameObject.activeSelf));
            Assert.Equal(shown ? 3 : 0, cases[0].SelectedQuantity);
        }
    }

    /// <summary>
    /// With the unlock set to street rat, tier 0, all seven Pharmacy cases are visible to a player
    /// at Street_Rat.
    /// </summary>
    [Fact]
    public void CasesShowFromTheStartWhenTheUnlockIsStreetRatOne()
    {
        // The rank is written in lower case with a space, and still matches ERank.Street_Rat.
        Host.InMain(Cfg("BulkUnlockRank = \"street rat\"\nBulkUnlockRankTier = 0\n"));
        var page = UnityEngine.Object.FindObjectsOfType<DeliveryShop>(true).First(d => d.MatchingShopInterfaceName == "Pharmacy");
        NetworkSingleton<LevelManager>.Instance.Rank = ERank.Street_Rat;
        page.Open();
        Assert.Equal(7, page.listingEntries.ToArray().Count(e => BulkItems.IsBulk(e.MatchingListing.Item.ID) && e.gameObject.activeSelf));
    }

    /// <summary>
    /// In a Mk2 station a case counts as 20 of its base: 3 cases with 15 product give no mix, 25
    /// give a mix of 20, which takes one case and 20 product, leaving 2 and 5, and is recorded as
    /// 20 cuke. The Mk1 station takes no cases but still 20 loose cukes.
    /// </summary>
    [Fact]
    public void CasesMixAsTwentyOfTheirBaseAndOnlyInMk2Stations()
    {
        Host.InMain();
        var box = Registry.GetItem("cukecase");
        var station = Place<MixingStationMk2>("mixingstationmk2");
        // Capacity for cases is 10, their stack limit.
        Assert.Equal(10, station.MixerSlot.GetCapacityForItem(box.GetDefaultInstance(1)));
        station.MixerSlot.SetStoredItem(box.GetDefaultInstance(3));
        station.ProductSlot.SetStoredItem(Registry.GetItem("ogkush").GetDefaultInstance(15));
        Assert.Equal(0, station.GetMixQuantity());   // a case is mixed whole, with 20 product
        Assert.False(station.CanStartMix());
        // 15 + 10 = 25 product, enough for one case.
        station.ProductSlot.ChangeQuantity(10);
        Assert.Equal(20, station.GetMixQuantity());
        var screen = Singleton<MixingStationInterface>.Instance;
        screen.Open(station);
        screen.BeginButtonPressed();
        Assert.Equal((5, 2), (station.ProductSlot.Quantity, station.MixerSlot.Quantity));
        var op = station.CurrentMixOperation;
        Assert.Equal(("cuke", 20), (op.IngredientID, op.Quantity));
        Assert.True(op.IsOutputKnown(out _));

        var mk1 = Place<MixingStation>("mixingstation");
        Assert.Equal(0, mk1.MixerSlot.GetCapacityForItem(box.GetDefaultInstance(1)));
        Assert.Equal(20, mk1.MixerSlot.GetCapacityForItem(Registry.GetItem("cuke").GetDefaultInstance(1)));
    }
}
