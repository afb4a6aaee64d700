/*
 * Adds sixteen bulk cases, each standing in for a number of one base item, and wires them into
 * registration, delivery shops and mixing stations. EnsureRegistered clones each base item's
 * definition, builds shelf and held prefabs through Fit under one hidden holder, and fills
 * BulkSpec.Def. AddDeliveryListings needs a filled Def, so it calls EnsureRegistered first and
 * then lists each case in shops that sell its base item. HideLocked runs after the order form is
 * built or opened and shows those listings only once the configured rank is reached. Mixer hooks
 * share one set of Mk II slot pointers: BlockInVanillaStation fills it and AdjustMixerTake reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;           // FullRank
using Il2CppScheduleOne.UI.Shop;              // ShopInterface, ShopListing
using Il2CppScheduleOne.UI.Phone.Delivery;    // DeliveryShop, ListingEntry
using MixingStationMkIII.Model;

namespace MixingStationMkIII
{
    /// <summary>
    /// All state is static and lives for the whole process, so registration and the Mk II slot set
    /// carry over between scenes.
    /// </summary>
    internal static class BulkItems
    {
        /// <summary>
        /// Only this spec sets DefaultPrice; the others keep whatever default BulkSpec gives that
        /// field.
        /// </summary>
        public static readonly BulkSpec CukeCase = new BulkSpec {
            Id = "cukecase", Name = "Cuke Case", BaseId = "cuke", Key = "CukeCase", Icon = "cukecase_icon.png", Texture = "cukecase.png",
            Description = "A case of twenty Cukes. Counts as 20 Cukes.",
            DefaultPrice = 55, Model = new ModelFile("cukecase.bin", "Cuke Case")
        };
        public static readonly BulkSpec AddyPharmacyCase = new BulkSpec {
            Id = "addypharmacycase", Name = "Addy Pharmacy Case", BaseId = "addy", Key = "AddyCase", Icon = "addypharmacycase_icon.png", Texture = "addypharmacycase.png",
            Description = "A pharmacy case of twenty Addy. Counts as 20 Addy.",
            Model = new ModelFile("addypharmacycase.bin", "Addy Pharmacy Case")
        };
        public static readonly BulkSpec EnergyDrinkCrate = new BulkSpec {
            Id = "energydrinkcrate", Name = "Energy Drink Crate", BaseId = "energydrink", Key = "EnergyDrinkCrate", Icon = "energydrinkcrate_icon.png", Texture = "energydrinkcrate.png",
            Description = "A crate of twenty energy drinks. Counts as 20 Energy Drinks.",
            Model = new ModelFile("energydrinkcrate.bin", "Energy Drink Crate")
        };
        public static readonly BulkSpec FluMedicineCase = new BulkSpec {
            Id = "flumedicinecase", Name = "Flu Medicine Case", BaseId = "flumedicine", Key = "FluMedicineCase", Icon = "flumedicinecase_icon.png", Texture = "flumedicinecase.png",
            Description = "A case of twenty bottles of flu medicine. Counts as 20 Flu Medicine bottles.",
            Model = new ModelFile("flumedicinecase.bin", "Flu Medicine Case")
        };
        public static readonly BulkSpec IodineSupplyCase = new BulkSpec {
            Id = "iodinesupplycase", Name = "Iodine Supply Case", BaseId = "iodine", Key = "IodineCase", Icon = "iodinesupplycase_icon.png", Texture = "iodinesupplycase.png",
            Description = "A supply case of twenty bottles of iodine. Counts as 20 Iodine.",
            Model = new ModelFile("iodinesupplycase.bin", "Iodine Supply Case")
        };
        /// <summary>
        /// AlsoSoldAt lets AddDeliveryListings list this case in a shop whose name starts with that
        /// text, even when that shop does not sell the base item.
        /// </summary>
        public static readonly BulkSpec ViagraPharmacyCase = new BulkSpec {
            Id = "viagrapharmacycase", Name = "Viagra Pharmacy Case", BaseId = "viagra", Key = "ViagraCase", Icon = "viagrapharmacycase_icon.png", Texture = "viagrapharmacycase.png",
            Description = "A pharmacy case of twenty packs of Viagra. Counts as 20 Viagor.",
            Model = new ModelFile("viagrapharmacycase.bin", "Viagra Pharmacy Case"),
            AlsoSoldAt = "Gas-Mart",
        };
        /// <summary>
        /// A ShelfY of 2 makes ShelfSource look for a stock 2x2 stored item, and a ShelfX wider
        /// than that source's SizeX makes EnsureRegistered stretch it.
        /// </summary>
        public static readonly BulkSpec BananaProduceCrate = new BulkSpec {
            Id = "bananaproducecrate", Name = "Banana Produce Crate", BaseId = "banana", Key = "BananaCrate", Icon = "bananaproducecrate_icon.png", Texture = "bananaproducecrate.png",
            Description = "A produce crate of twenty bananas. Counts as 20 Bananas.",
            Model = new ModelFile("bananaproducecrate.bin", "Banana Produce Crate"), ShelfX = 2, ShelfY = 2
        };
        public static readonly BulkSpec ChiliProduceCrate = new BulkSpec {
            Id = "chiliproducecrate", Name = "Chili Produce Crate", BaseId = "chili", Key = "ChiliCrate", Icon = "chiliproducecrate_icon.png", Texture = "chiliproducecrate.png",
            Description = "A produce crate of twenty chili peppers. Counts as 20 Chili Peppers.",
            Model = new ModelFile("chiliproducecrate.bin", "Chili Produce Crate"), ShelfX = 2, ShelfY = 2
        };
        public static readonly BulkSpec DonutPartyBox = new BulkSpec {
            Id = "donutpartybox", Name = "Donut Party Box", BaseId = "donut", Key = "DonutBox", Icon = "donutpartybox_icon.png", Texture = "donutpartybox.png",
            Description = "A party box of twenty donuts. Counts as 20 Donuts.",
            Model = new ModelFile("donutpartybox.bin", "Donut Party Box"), ShelfX = 2, ShelfY = 2
        };
        /// <summary>
        /// Fit gives held models a yaw of -90 plus HeldYaw, so this pack is held at -90 + 180 = 90
        /// degrees.
        /// </summary>
        public static readonly BulkSpec IndustrialBatteryPack = new BulkSpec {
            Id = "industrialbatterypack", Name = "Industrial Battery Pack", BaseId = "battery", Key = "BatteryPack", Icon = "industrialbatterypack_icon.png", Texture = "industrialbatterypack.png",
            Description = "An industrial pack of twenty batteries. Counts as 20 Batteries.",
            Model = new ModelFile("industrialbatterypack.bin", "Industrial Battery Pack"), ShelfX = 2, ShelfY = 1, HeldYaw = 180f
        };
        /// <summary>
        /// A ShelfY of 1 makes ShelfSource take the stored item of "soil" as the shelf template.
        /// </summary>
        public static readonly BulkSpec ParacetamolCase = new BulkSpec {
            Id = "paracetamolcase", Name = "Paracetamol Case", BaseId = "paracetamol", Key = "ParacetamolCase", Icon = "paracetamolcase_icon.png", Texture = "paracetamolcase.png",
            Description = "A pharmacy case of twenty packs of paracetamol. Counts as 20 Paracetamol.",
            Model = new ModelFile("paracetamolcase.bin", "Paracetamol Case"), ShelfX = 2, ShelfY = 1
        };
        /// <summary>
        /// A ShelfX of 3 is wider than any 2x2 source, so the stored footprint is always stretched
        /// for this spec.
        /// </summary>
        public static readonly BulkSpec MotorOilCase = new BulkSpec {
            Id = "motoroilcase", Name = "Motor Oil Case", BaseId = "motoroil", Key = "MotorOilCase", Icon = "motoroilcase_icon.png", Texture = "motoroilcase.png",
            Description = "A shrink-wrapped tray of twenty cans of motor oil. Counts as 20 cans of Motor Oil.",
            Model = new ModelFile("motoroilcase.bin", "Motor Oil Case"), ShelfX = 3, ShelfY = 2
        };
        public static readonly BulkSpec MouthWashCase = new BulkSpec {
            Id = "mouthwashcase", Name = "Mouth Wash Case", BaseId = "mouthwash", Key = "MouthWashCase", Icon = "mouthwashcase_icon.png", Texture = "mouthwashcase.png",
            Description = "A shrink-wrapped tray of twenty bottles of mouth wash. Counts as 20 Mouthwash bottles.",
            Model = new ModelFile("mouthwashcase.bin", "Mouth Wash Case"), ShelfX = 3, ShelfY = 2
        };
        public static readonly BulkSpec MegaBeanSack = new BulkSpec {
            Id = "megabeansack", Name = "Mega Bean Sack", BaseId = "megabean", Key = "MegaBeanSack", Icon = "megabeansack_icon.png", Texture = "megabeansack.png",
            Description = "A canvas sack of twenty Mega Beans. Counts as 20 Mega Beans.",
            Model = new ModelFile("megabeansack.bin", "Mega Bean Sack"), ShelfX = 2, ShelfY = 2
        };
        /// <summary>
        /// LieOnSide adds a 90 degree pitch to the shelf model, but only when Fit finds footprint
        /// tiles to anchor on.
        /// </summary>
        public static readonly BulkSpec GasolineDrum = new BulkSpec {
            Id = "gasolinedrum", Name = "Gasoline Drum", BaseId = "gasoline", Key = "GasolineDrum", Icon = "gasolinedrum_icon.png", Texture = "gasolinedrum.png",
            Description = "A steel drum holding twenty cans' worth of gasoline. Counts as 20 cans of Gasoline.",
            Model = new ModelFile("gasolinedrum.bin", "Gasoline Drum"), ShelfX = 3, ShelfY = 2, LieOnSide = true
        };
        public static readonly BulkSpec BreedingSampleCooler = new BulkSpec {
            Id = "breedingsamplecooler", Name = "Breeding Sample Cooler", BaseId = "horsesemen", Key = "BreedingCooler", Icon = "breedingsamplecooler_icon.png", Texture = "breedingsamplecooler.png",
            Description = "A refrigerated cooler of twenty breeding samples. Counts as 20 jugs of Horse Semen.",
            Model = new ModelFile("breedingsamplecooler.bin", "Breeding Sample Cooler"), ShelfX = 2, ShelfY = 2
        };

        /// <summary>
        /// Order here sets the order of registration, of delivery listings and of the ids IdsFor
        /// returns after the base id.
        /// </summary>
        public static readonly BulkSpec[] All = {
            CukeCase, BananaProduceCrate, ChiliProduceCrate, DonutPartyBox, IndustrialBatteryPack, ParacetamolCase,
            MotorOilCase, MouthWashCase, MegaBeanSack, GasolineDrum, BreedingSampleCooler, AddyPharmacyCase,
            EnergyDrinkCrate, FluMedicineCase, IodineSupplyCase, ViagraPharmacyCase
        };

        // Mixer slots of Mk II stations, by native pointer.
        private static readonly HashSet<IntPtr> Mk2MixerSlots = new HashSet<IntPtr>();

        /// <summary>The bulk spec with this item id, or null.</summary>
        public static BulkSpec Get(string id)
        {
            // A null id returns at once, so callers can pass a missing item ID straight through
            // and get "not bulk".
            if (id == null)
            {
                return null;
            }
            // A linear, case-sensitive scan of All; if two specs shared an id, the first one in
            // All would win.
            return All.FirstOrDefault(s => s.Id == id);
        }

        /// <summary>The base item id of a bulk item; any other id as it is.</summary>
        public static string BaseOf(string id) => Get(id)?.BaseId ?? id;

        /// <summary>How many base units one of this item counts as.</summary>
        public static int Units(string id) => Get(id)?.Units ?? 1;

        /// <summary>
        /// False for null ids and for any id not in All.
        /// </summary>
        public static bool IsBulk(string id) => Get(id) != null;

        /// <summary>The base id followed by the ids of every bulk item built on it.</summary>
        public static string[] IdsFor(string baseId)
        {
            // For example, IdsFor("cuke") gives ["cuke", "cukecase"], and an id with no bulk spec
            // gives a one-element array holding just that id.
            return new[] { baseId }.Concat(All.Where(s => s.BaseId == baseId).Select(s => s.Id)).ToArray();
        }

        /// <summary>How many items a use of this quantity takes: a bulk item is used whole.</summary>
        public static int Consumes(string id, int quantity)
        {
            // For example, Consumes("cuke", 20) is 20, but Consumes("cukecase", 20) is 1, because
            // the whole case is used at once.
            if (!IsBulk(id))
            {
                return quantity;
            }
            return 1;
        }

        // The rank a shop demands.
        public static FullRank UnlockRank => ModItems.Rank(
            ModConfig.Str("BulkUnlockRank"), Math.Max(1, ModConfig.Int("BulkUnlockRankTier")), ERank.Hustler);
        /// <summary>
        /// UnlockRank re-reads the config on each access, and the tier is clamped to at least 1.
        /// The rank requirement is off only when the configured rank is Street_Rat at tier 1.
        /// </summary>
        private static bool RequiresRank => UnlockRank.Rank != ERank.Street_Rat || UnlockRank.Tier > 1;

        /// <summary>True when the player has reached the unlock rank.</summary>
        public static bool Unlocked()
        {
            // With no rank requirement, the level manager is never consulted.
            if (!RequiresRank)
            {
                return true;
            }

            var manager = NetworkSingleton<LevelManager>.Instance;
            // With no level manager instance, the listings are treated as locked.
            if (manager == null)
            {
                return false;
            }

            var have = manager.GetFullRank();
            var need = UnlockRank;
            // Rank is compared first and tier only within the same rank. If Hustler tier 3 is
            // needed, Hustler tier 2 fails, while any higher rank passes whatever its tier.
            return have.Rank > need.Rank || (have.Rank == need.Rank && have.Tier >= need.Tier);
        }

        /// <summary>On the shop's storefront page, hides the bulk listings until the player has
        /// reached the unlock rank, zeroing anything in the basket at the time. Runs on every page
        /// refresh, which is what keeps it true as the player ranks up.</summary>
        public static void HideLocked(DeliveryShop ds)
        {
            try
            {
                // A null shop or a null entry list leaves the form unchanged.
                var entries = ds?.listingEntries;
                if (entries == null)
                {
                    return;
                }
                // Unlock state is computed once and applied to every bulk entry in this pass.
                bool unlocked = Unlocked();
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    if (entry == null)
                    {
                        continue;
                    }
                    // An entry without a listing or item yields a null id, which IsBulk rejects,
                    // so that entry is skipped.
                    string id = entry.MatchingListing?.Item?.ID;
                    if (!IsBulk(id))
                    {
                        continue;
                    }
                    // The quantity is zeroed before the entry is hidden, so a hidden listing
                    // cannot keep items in the order.
                    if (!unlocked && entry.SelectedQuantity > 0)
                    {
                        entry.SetQuantity(0, true);
                    }
                    // SetActive is only called when the state actually changes.
                    if (entry.gameObject.activeSelf != unlocked)
                    {
                        entry.gameObject.SetActive(unlocked);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and go no further, so the shop's own Open or
                // Initialize still completes.
                Mod.Log.Warning("Bulk delivery rank check: " + ex.Message);
            }
        }

        /// <summary>
        /// Inactive parent that persists across scenes and holds every cloned prefab, so the
        /// templates stay out of play.
        /// </summary>
        private static GameObject _holder;

        /// <summary>Registers every bulk item with the game. Safe to call repeatedly.</summary>
        public static void EnsureRegistered()
        {
            // Without a registry, nothing is registered and Def stays unset, so a later call can
            // try again.
            var registry = Singleton<Registry>.Instance;
            if (registry == null)
            {
                return;
            }

            foreach (var spec in All)
            {
                try
                {
                    // An id that is already registered is not cloned again; its Def is only filled
                    // in if it is still missing.
                    if (Registry.ItemExists(spec.Id))
                    {
                        if (spec.Def == null)
                        {
                            spec.Def = Registry.GetItem(spec.Id)?.TryCast<StorableItemDefinition>();
                        }
                        continue;
                    }

                    // The base item must exist and be a StorableItemDefinition, otherwise this
                    // spec is skipped and the others carry on.
                    var baseDef = Registry.GetItem(spec.BaseId)?.TryCast<StorableItemDefinition>();
                    if (baseDef == null)
                    {
                        Mod.Log.Warning($"{spec.Name}: '{spec.BaseId}' not found; not registered.");
                        continue;
                    }

                    // The copy keeps every base value that is not overwritten below.
                    var def = UnityEngine.Object.Instantiate(baseDef);
                    // For example, "Cuke Case" becomes the asset name "CukeCase".
                    def.name = spec.Name.Replace(" ", "");
                    // DontUnloadUnusedAsset keeps this runtime-created asset from being freed when
                    // Unity unloads unused assets.
                    def.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    def.ID = spec.Id;
                    def.Name = spec.Name;
                    def.Description = spec.Description;
                    def.StackLimit = spec.StackLimit;
                    def.BasePurchasePrice = spec.Price;
                    // Uses the same rank settings that HideLocked checks.
                    def.RequiresLevelToPurchase = RequiresRank;
                    def.RequiredRank = UnlockRank;

                    // When the icon fails to load, the base item's icon stays.
                    var icon = ModIcons.Load(spec.Icon, spec.Name + " Icon");
                    if (icon != null)
                    {
                        def.Icon = icon;
                    }

                    // The holder is created if it was never made or if its native object has been
                    // destroyed.
                    if (_holder == null || _holder.WasCollected)
                    {
                        _holder = new GameObject("Schedule Maintenance bulk prefabs");
                        _holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(_holder);
                    }

                    // The shelved case, stretched (Footprint) when its source is narrower than
                    // the intended footprint.
                    var shelf = ShelfSource(spec) ?? baseDef.StoredItem;
                    // With neither a shelf source nor a base stored item, the definition keeps the
                    // base item's StoredItem.
                    if (shelf != null)
                    {
                        var storedGo = UnityEngine.Object.Instantiate(shelf.gameObject, _holder.transform);
                        storedGo.name = "SM " + spec.Id + " (stored)";
                        var stored = storedGo.GetComponent<StoredItem>();
                        // Only a source narrower than ShelfX is stretched; one that is already
                        // wide enough is left as it is.
                        if (stored.SizeX < spec.ShelfX)
                        {
                            Footprint.StretchStored(storedGo, spec.ShelfX, spec.Name);
                        }
                        // Fit hides the source meshes and puts the case model on the tiles.
                        Fit(storedGo.transform, spec, onFloor: true);
                        def.StoredItem = storedGo.GetComponent<StoredItem>();
                    }

                    // The held equippable.
                    var neutral = NeutralEquippable();
                    // When no viewmodel equippable is found, the definition keeps the base item's
                    // Equippable.
                    if (neutral != null)
                    {
                        var heldGo = UnityEngine.Object.Instantiate(neutral.gameObject, _holder.transform);
                        heldGo.name = "SM " + spec.Id + " (equipped)";
                        Fit(heldGo.transform, spec, onFloor: false);
                        def.Equippable = heldGo.GetComponent<Equippable>();
                    }

                    // Def is set only after AddToRegistry succeeds, so a failure leaves Def null
                    // and AddDeliveryListings skips this spec.
                    registry.AddToRegistry(def);
                    spec.Def = def;
                    Mod.Log.Msg($"Registered '{spec.Id}' ({spec.Units}x {spec.BaseId}), ${spec.Price}, stack {spec.StackLimit}, held model from '{neutral?.name}'.");
                }
                catch (Exception ex)
                {
                    // Each spec has its own try, so one failure does not stop the rest from
                    // registering.
                    Mod.Log.Error($"Failed to register {spec.Name}: {ex}");
                }
            }
        }

        private static StoredItem ShelfSource(BulkSpec spec)
        {
            // Row height of 1: the soil stored item is the template, and any widening to ShelfX is
            // left to the caller.
            if (spec.ShelfY <= 1)
            {
                return Registry.GetItem("soil")?.TryCast<StorableItemDefinition>()?.StoredItem;
            }
            // The first stock item with a 2x2 footprint.
            string[] candidates = { "coffeetable", "toilet", "jukebox", "plastictable" };
            // Candidates are tried in order, and the first one that is exactly 2x2 wins; null
            // sends the caller back to the base item's stored item.
            foreach (var baseId in candidates)
            {
                var stored = Registry.GetItem(baseId)?.TryCast<StorableItemDefinition>()?.StoredItem;
                if (stored != null && stored.SizeX == 2 && stored.SizeY == 2)
                {
                    return stored;
                }
            }
            return null;
        }

        private static Equippable NeutralEquippable()
        {
            // Preferred ids are tried in order. The IL2CPP type name must equal
            // Equippable_Viewmodel exactly, so subclasses do not match.
            string[] preferred = { "gasoline", "iodine", "addy", "flumedicine", "mouthwash", "motoroil", "battery" };
            foreach (var id in preferred)
            {
                var equip = Registry.GetItem(id)?.TryCast<StorableItemDefinition>()?.Equippable;
                if (equip != null && equip.GetIl2CppType().Name == "Equippable_Viewmodel")
                {
                    return equip;
                }
            }
            // Fall back to any item with a viewmodel equippable.
            var items = Singleton<Registry>.Instance.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var equip = items[i]?.TryCast<StorableItemDefinition>()?.Equippable;
                if (equip != null && equip.GetIl2CppType().Name == "Equippable_Viewmodel")
                {
                    return equip;
                }
            }
            return null;
        }

        /// <summary>Sits the case on its wide side (the shelf footprint leads), normalised to a set
        /// size, centred at the local origin.</summary>
        private static void Fit(Transform root, BulkSpec spec, bool onFloor)
        {
            // Inactive children are included so the bounds cover the whole source model.
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            Bounds bounds = default;
            bool any = false;
            foreach (var r in renderers)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf?.sharedMesh == null)
                {
                    continue;
                }
                var local = mf.sharedMesh.bounds;
                // Each bit of i picks the sign on one axis; i = 5 (binary 101) is the +x, -y, +z
                // corner. Corners are mapped into root space, so rotated children are measured
                // correctly.
                for (int i = 0; i < 8; i++)
                {
                    var corner = root.InverseTransformPoint(r.transform.TransformPoint(local.center +
                        Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                    // The first corner seeds the bounds, so the default zero-size box at the
                    // origin is never part of the result.
                    if (!any) { bounds = new Bounds(corner, Vector3.zero); any = true; }
                    else bounds.Encapsulate(corner);
                }
            }

            // Hide the source model, and anchor a wrapper under the root.
            foreach (var r in renderers)
            {
                // The source renderers stay in place and have already been measured, but they draw
                // nothing; the case model under the wrapper takes their place.
                r.enabled = false;
                r.forceRenderingOff = true;
            }

            // The wrapper takes the first source renderer's layer, or layer 0 when there is none.
            var wrapper = new GameObject("SM Case") { layer = renderers.Length > 0 ? renderers[0].gameObject.layer : 0 };
            wrapper.transform.SetParent(root, false);

            // Scale stays at 1 on the shelf; only the held model is resized.
            float scale = 1f;
            Vector3? grounded = null;
            if (onFloor)
            {
                // Lying across the wider side, on its tiles, which comes from the stock footprint
                // (already stretched) rather than the rendered mesh.
                var tiles = root.GetComponentsInChildren<Il2CppScheduleOne.Tiles.FootprintTile>(true);
                // Tile spread gives the true footprint, including any stretching already done.
                if (tiles.Length > 0)
                {
                    var pts = tiles.Select(t => root.InverseTransformPoint(t.transform.position)).ToList();
                    float width = pts.Max(p => p.x) - pts.Min(p => p.x);
                    float depth = pts.Max(p => p.z) - pts.Min(p => p.z);
                    // Anchor is the tile centre in x and z. Its height is the mesh bottom, or the
                    // tiles' average height when no mesh was measured.
                    var anchor = new Vector3(pts.Average(p => p.x), any ? bounds.min.y : pts.Average(p => p.y), pts.Average(p => p.z));
                    // A 0.01 tolerance keeps square footprints unrotated. Tiles spread 0.5 in x
                    // and 0 in z turn the wrapper 90 degrees.
                    var flat = width > depth + 0.01f ? Quaternion.Euler(0, 90, 0) : Quaternion.identity;
                    // LieOnSide adds a 90 degree pitch about the wrapper's own x axis, on top of
                    // the yaw.
                    wrapper.transform.localRotation = spec.LieOnSide ? flat * Quaternion.Euler(90, 0, 0) : flat;
                    wrapper.transform.localPosition = anchor;
                    // The anchor is kept so the built model can be moved onto it after Build.
                    grounded = anchor;
                }
                else
                {
                    // Without tiles, the mesh bounds decide the yaw, and the model is not moved
                    // afterwards.
                    bool wide = bounds.size.x > bounds.size.z;
                    wrapper.transform.localRotation = wide ? Quaternion.Euler(0, 90, 0) : Quaternion.identity;
                    // The wrapper sits on the surface, so under it is at the mesh centre's x and z.
                    wrapper.transform.localPosition = any ? new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) : Vector3.zero;
                }
            }
            else
            {
                // A held model with no measurable mesh uses 0.30 as its longest side.
                float longest = any ? Math.Max(bounds.size.x, Math.Max(bounds.size.y, bounds.size.z)) : 0.30f;
                // A longest side of 0.22 gives 0.22 / 0.44 × 2 = 1.0. The 0.30 fallback gives
                // about 1.36, and the floor is 0.05 × 2 = 0.1.
                scale = Math.Max(0.05f, longest / 0.44f) * 2f;
                // The model is lowered in proportion to its scale, for example 0.095 below the
                // bounds centre at scale 1.
                wrapper.transform.localPosition = any ? bounds.center - new Vector3(0, 0.095f * scale, 0) : Vector3.zero;
                wrapper.transform.localRotation = Quaternion.Euler(0, -90 + spec.HeldYaw, 0);
            }

            // Scale is set before Build, so the built model takes it on.
            wrapper.transform.localScale = Vector3.one * scale;
            spec.Model.Build(wrapper.transform);

            // Rest the built model's bottom on the anchor, centred over it.
            if (grounded.HasValue)
            {
                // The built meshes are measured in root space, then the wrapper shifts so their
                // bottom centre lands on the anchor. With the anchor at (0, 0.1, 0) and built
                // bounds centred at x 0.05, z -0.02 with bottom 0.13, the shift is (-0.05, -0.03,
                // 0.02).
                var g = grounded.Value;
                var builtRenderers = wrapper.GetComponentsInChildren<MeshRenderer>(true);
                if (builtRenderers.Length > 0)
                {
                    Bounds cb = default; bool cAny = false;
                    foreach (var mr in builtRenderers)
                    {
                        var mf = mr.GetComponent<MeshFilter>();
                        if (mf?.sharedMesh == null) continue;
                        var lb = mf.sharedMesh.bounds;
                        for (int i = 0; i < 8; i++)
                        {
                            var corner = root.InverseTransformPoint(mr.transform.TransformPoint(lb.center +
                                Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                            if (!cAny) { cb = new Bounds(corner, Vector3.zero); cAny = true; }
                            else cb.Encapsulate(corner);
                        }
                    }
                    if (cAny)
                    {
                        wrapper.transform.localPosition += new Vector3(g.x - cb.center.x, g.y - cb.min.y, g.z - cb.center.z);
                    }
                }
            }

            // Every descendant, including the newly built meshes, is moved onto the wrapper's
            // layer.
            foreach (var t in wrapper.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = wrapper.layer;
            }
        }

        /// <summary>Lists each bulk item, at its own price, in a shop that sells its base item.</summary>
        public static void AddDeliveryListings(ShopInterface shop)
        {
            // A null shop or a null listing list leaves the shop unchanged.
            if (shop?.Listings == null)
            {
                return;
            }

            // Registration runs first because listings need each spec's Def.
            EnsureRegistered();

            foreach (var spec in All)
            {
                try
                {
                    // A spec that failed to register has no Def and is not listed.
                    if (spec.Def == null)
                    {
                        continue;   // not registered
                    }

                    bool sellsBase = false;
                    bool present = false;
                    // A single pass finds both whether the base item is sold and whether the case
                    // is already listed. The second check stops repeated calls from adding
                    // duplicates.
                    for (int i = 0; i < shop.Listings.Count; i++)
                    {
                        var id = shop.Listings[i]?.Item?.ID;
                        if (id == spec.BaseId) sellsBase = true;
                        if (id == spec.Id) present = true;
                    }
                    // Also list at an explicitly named vendor.
                    if (!sellsBase && spec.AlsoSoldAt != null && (shop.ShopName ?? "").StartsWith(spec.AlsoSoldAt)) sellsBase = true;
                    if (!sellsBase || present)
                    {
                        continue;
                    }

                    // The listing uses the spec's price rather than the definition's, has
                    // unlimited stock and can be delivered.
                    shop.Listings.Add(new ShopListing
                    {
                        name = spec.Name,
                        Item = spec.Def,
                        OverridePrice = true,
                        OverriddenPrice = spec.Price,
                        LimitedStock = false,
                        CanBeDelivered = true,
                        UseIconTint = false,
                        EnforceMinimumGameCreationVersion = false
                    });
                    Mod.Log.Msg($"Added {spec.Name} (${spec.Price}) to the delivery list of '{shop.ShopName}'.");
                }
                catch (Exception ex)
                {
                    Mod.Log.Error($"Failed to list {spec.Name}: {ex}");
                }
            }
        }

        /// <summary>Lists the bulk items in a shop's order form. Runs just before the form opens,
        /// so the grid is built with them already in it.</summary>
        public static void BeforeDeliveryShopInit(DeliveryShop ds)
        {
            try
            {
                // Inactive shops are searched too, and every shop whose name equals the form's
                // MatchingShopInterfaceName gets the listings.
                foreach (var shop in UnityEngine.Object.FindObjectsOfType<ShopInterface>(true))
                {
                    if (shop.ShopName == ds.MatchingShopInterfaceName)
                    {
                        AddDeliveryListings(shop);
                    }
                }
            }
            catch (Exception ex)
            {
                Mod.Log.Warning("Bulk delivery listing: " + ex.Message);
            }
        }

        /// <summary>Keeps bulk items out of a vanilla station's mixer slot; a Mk II's mixer slot
        /// is tracked instead.</summary>
        public static void BlockInVanillaStation(MixingStation station)
        {
            try
            {
                // A station with no mixer slot is left alone.
                var slot = station?.MixerSlot;
                if (slot == null)
                {
                    return;
                }
                // A Mk II slot gets no filter; its native pointer is recorded so AdjustMixerTake
                // can recognise the slot later.
                var mk2 = station.TryCast<MixingStationMk2>();
                if (mk2 != null)
                {
                    Mk2MixerSlots.Add(slot.Pointer);
                    return;
                }
                // A blacklist of all bulk ids: with IsWhitelist false, matching items are kept out
                // of the slot.
                var blocked = new Il2CppSystem.Collections.Generic.List<string>();
                foreach (var spec in All)
                {
                    blocked.Add(spec.Id);
                }
                slot.AddFilter(new ItemFilter_ID(blocked) { IsWhitelist = false });
            }
            catch (Exception ex)
            {
                Mod.Log.Warning("Bulk filter on a mixing station: " + ex.Message);
            }
        }

        private static bool BulkInMixer(MixingStation station, out int units)
        {
            units = 0;
            // An empty slot gives a null id, so the result is false with units left at 0.
            string id = station?.MixerSlot?.ItemInstance?.ID;
            if (!IsBulk(id))
            {
                return false;
            }
            units = Units(id);
            return true;
        }

        /// <summary>With a bulk item in the mixer, the mix size is its unit count when the
        /// product slot holds at least that many, and nothing otherwise.</summary>
        public static void VanillaMixQuantity(MixingStation station, ref int result)
        {
            if (BulkInMixer(station, out int units))
            {
                // For a case worth 20 units, 35 product in the slot gives a mix of 20, while 12
                // product gives 0.
                result = (station.ProductSlot?.Quantity ?? 0) >= units ? units : 0;
            }
        }

        public static void VanillaCanStartMix(MixingStation station, ref bool result)
        {
            // Only ever changes true to false; it never allows a mix the game refused.
            if (result && BulkInMixer(station, out int units) && (station.ProductSlot?.Quantity ?? 0) < units)
            {
                result = false;
            }
        }

        /// <summary>On a Mk II mixer slot, taking a bulk item's unit count takes the one case
        /// instead.</summary>
        public static void AdjustMixerTake(Il2CppScheduleOne.ItemFramework.ItemSlot slot, ref int change)
        {
            // Only removals (negative change) are adjusted. An empty set skips the pointer lookup.
            if (change < 0 && Mk2MixerSlots.Count > 0 && Mk2MixerSlots.Contains(slot.Pointer))
            {
                string id = slot.ItemInstance?.ID;
                // Only a removal of exactly the unit count is adjusted: taking 20 from a slot
                // whose case counts as 20 takes 1 case. Any other amount is left unchanged.
                if (IsBulk(id) && -change == Units(id))
                {
                    change = -1;
                }
            }
        }

        /// <summary>Replaces a mix operation's bulk ingredient with its base item.</summary>
        public static void NormaliseOperation(Il2CppScheduleOne.ObjectScripts.MixOperation op)
        {
            // A null operation or a non-bulk ingredient is left alone; "cukecase" becomes "cuke".
            if (op != null && IsBulk(op.IngredientID))
            {
                op.IngredientID = BaseOf(op.IngredientID);
            }
        }
    }
}
