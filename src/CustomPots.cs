/*
 * Adds five extra pot types by cloning the game's plastic pot item, scaling its yield, growth
 * speed and moisture drain by each spec's bonuses, and swapping in custom meshes. EnsureRegistered
 * creates the items once the Registry singleton exists, and AddShopListings offers them in a shop.
 * Attach configures each placed pot and records it in a shared list. Update polls that list about
 * once a second, copying the stock soil material onto the custom soil ring and dropping destroyed
 * pots. The base stats are static state filled by FindSource, and Attach runs FindSource itself if
 * they are still unread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Shop;
using Il2CppInterop.Runtime.Injection;
using MixingStationMkIII.Model;
using UnityEngine;

namespace MixingStationMkIII;

internal static class CustomPots
{
    /// <summary>
    /// Links a live pot to its spec and to the two renderers whose material has to be kept in step:
    /// the custom soil ring and the stock dirt mesh.
    /// </summary>
    private sealed class Placed
    {
        public Pot Pot;
        public PotSpec Spec;
        public MeshRenderer Ring;
        public MeshRenderer Dirt;
    }

    /// <summary>
    /// Bonuses are fractions applied to the plastic pot's stats. Industrial yield is base × (1 +
    /// 0.30) and its drain is base × (1 − 0.50). Experimental's −1.00 doubles drain (base × 2), and
    /// Apex's 1.00 makes drain zero. Price, Rank and Tier are lambdas, so config values are read at
    /// each call. Specs without DirtModel keep the stock soil meshes.
    /// </summary>
    public static readonly PotSpec[] Specs =
    {
        new PotSpec
        {
            Id = "deepbedpot", Name = "Deep Bed Pot", Model = "pot_deepbed.bin", Icon = "pot_deepbed.png",
            DirtModel = "dirt_deepbed.bin",
            Description = "A deeper growing container designed to support larger harvests while retaining moisture more effectively.",
            Price = () => ModConfig.DeepBedPrice,
            Rank = () => ModConfig.DeepBedRank,
            Tier = () => ModConfig.DeepBedRankTier,
            FallbackRank = ERank.Hustler,
            YieldBonus = 0.30f, SpeedBonus = 0f, DrainReduction = 0.10f, FrontZ = 0.445f,
        },
        new PotSpec
        {
            Id = "hydropot", Name = "Hydro Pot", Model = "pot_hydro.bin", Icon = "pot_hydro.png",
            Description = "A high-efficiency growing pot designed to keep plants well hydrated and growing quickly.",
            Price = () => ModConfig.HydroPrice,
            Rank = () => ModConfig.HydroRank,
            Tier = () => ModConfig.HydroRankTier,
            FallbackRank = ERank.Bagman,
            YieldBonus = 0f, SpeedBonus = 0.20f, DrainReduction = 0.80f, FrontZ = 0.335f,
        },
        new PotSpec
        {
            Id = "industrialpot", Name = "Industrial Pot", Model = "pot_industrial.bin", Icon = "pot_industrial.png",
            DirtModel = "dirt_industrial.bin",
            Description = "A heavy-duty cultivation pot built for fast growth, strong yields, and minimal watering.",
            Price = () => ModConfig.IndustrialPrice,
            Rank = () => ModConfig.IndustrialRank,
            Tier = () => ModConfig.IndustrialRankTier,
            FallbackRank = ERank.Enforcer,
            YieldBonus = 0.30f, SpeedBonus = 0.25f, DrainReduction = 0.50f, FrontZ = 0.43f,
        },
        new PotSpec
        {
            Id = "experimentalpot", Name = "Experimental Pot", Model = "pot_experimental.bin", Icon = "pot_experimental.png",
            Description = "A prototype grow chamber engineered to push plants far beyond normal limits. Extremely productive, but very VERY thirsty. Water often!",
            Price = () => ModConfig.ExperimentalPrice,
            Rank = () => ModConfig.ExperimentalRank,
            Tier = () => ModConfig.ExperimentalRankTier,
            FallbackRank = ERank.Underlord,
            YieldBonus = 0.50f, SpeedBonus = 0.50f, DrainReduction = -1.00f, FrontZ = 0.37f,
        },
        new PotSpec
        {
            Id = "apexpot", Name = "Apex Pot", Model = "pot_apex.bin", Icon = "pot_apex.png",
            DirtModel = "dirt_apex.bin",
            Description = "The pinnacle of cultivation hardware. Massive harvests, exceptional growth, and virtually no watering maintenance.",
            Price = () => ModConfig.ApexPrice,
            Rank = () => ModConfig.ApexRank,
            Tier = () => ModConfig.ApexRankTier,
            FallbackRank = ERank.Baron,
            YieldBonus = 1.00f, SpeedBonus = 1.00f, DrainReduction = 1.00f, FrontZ = 0.46f,
        },
    };

    // Cheap Plastic Pot stats, read from the game at runtime.
    private static string _sourceId;
    private static float _baseYield = 1f;
    private static float _baseSpeed = 1f;
    /// <summary>
    /// A value of −1 means the base stats have not been read yet. Attach uses it to trigger a
    /// rescan and, if the value stays −1, leaves the prefab's drain untouched.
    /// </summary>
    private static float _baseDrain = -1f;
    private static readonly List<Placed> Pots = new();
    /// <summary>
    /// Seconds left until Update next does its work.
    /// </summary>
    private static float _poll;

    /// <summary>
    /// Loads one ModelFile per spec. Dirt is only set when DirtModel is given, and a null Dirt
    /// later makes Attach skip SquareDirt.
    /// </summary>
    static CustomPots()
    {
        foreach (PotSpec spec in Specs)
        {
            spec.ModelFile = new ModelFile(spec.Model, spec.Name);
            if (spec.DirtModel != null) spec.Dirt = new ModelFile(spec.DirtModel, spec.Name + " soil");
        }
    }

    public static PotSpec Get(string id)
    {
        // Returns null for a null or unknown id. Only the five ids in Specs match.
        return id == null ? null : Specs.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// Can be called repeatedly. Ids already in the registry only fill in a missing Def. The
    /// registry scan runs at most once per call, and only when some spec still needs registering.
    /// </summary>
    public static void EnsureRegistered()
    {
        var registry = Singleton<Registry>.Instance;
        if (registry == null) return;
        try
        {
            BuildableItemDefinition source = null;
            foreach (PotSpec spec in Specs)
            {
                if (Registry.ItemExists(spec.Id))
                {
                    spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<BuildableItemDefinition>();
                    continue;
                }
                source ??= FindSource(registry);
                // Without a source no spec can be cloned, so the loop stops and the remaining
                // specs stay unregistered until a later call.
                if (source == null) { Mod.Log.Warning("Cheap Plastic Pot definition not found; custom pots not registered."); break; }
                spec.Def = ModItems.Register(source, spec.Id, spec.Name, spec.Description, spec.Icon,
                    spec.Price(), ModItems.Rank(spec.Rank(), spec.Tier(), spec.FallbackRank));
            }
        }
        catch (Exception e)
        {
            Mod.Log.Error($"Failed to register the custom pots: {e}");
        }
    }

    /// <summary>
    /// Logs the stats of every pot item except this class's own. The first one whose name contains
    /// "Plastic" (case-insensitive) becomes the clone source and supplies the base stats. Skipping
    /// custom ids through Get keeps a cloned pot from ever becoming the source. _sourceId is null
    /// when no match is found.
    /// </summary>
    private static BuildableItemDefinition FindSource(Registry registry)
    {
        BuildableItemDefinition source = null;
        var list = registry.GetAllItems();
        for (int i = 0; i < list.Count; i++)
        {
            BuildableItemDefinition item = list[i]?.TryCast<BuildableItemDefinition>();
            Pot pot = item?.BuiltItem != null ? item.BuiltItem.GetComponent<Pot>() : null;
            if (pot == null || Get(item.ID) != null) continue;
            Mod.Log.Msg($"Pot '{item.ID}' ({item.Name}): ${item.BasePurchasePrice}, yield x{pot.YieldMultiplier:0.##}, speed x{pot.GrowSpeedMultiplier:0.##}, moisture drain {pot._moistureDrainPerHour:0.###}/h, capacity {pot.MoistureCapacity:0.#}.");
            if (source == null && item.Name != null && item.Name.Contains("Plastic", StringComparison.OrdinalIgnoreCase))
            {
                source = item;
                _baseYield = pot.YieldMultiplier;
                _baseSpeed = pot.GrowSpeedMultiplier;
                _baseDrain = pot._moistureDrainPerHour;
            }
        }
        _sourceId = source?.ID;
        return source;
    }

    public static void AddShopListings(ShopInterface shop)
    {
        try
        {
            // Registering first makes sure each spec's Def is filled before its listing is added.
            EnsureRegistered();
            foreach (PotSpec spec in Specs)
                ModItems.AddListing(shop, spec.Def, _sourceId, spec.Price());
        }
        catch (Exception e)
        {
            Mod.Log.Error($"Failed to add the custom pot listings: {e}");
        }
    }

    // Gives a pot its own shape and stats: the pot body of the cloned prefab
    // is hidden and this model takes its place, and the soil and readout are
    // moved to match.
    public static void Attach(Pot pot, PotSpec spec)
    {
        try
        {
            // Handles a pot attached before any registration scan has run in this session.
            if (_baseDrain < 0f) FindSource(Singleton<Registry>.Instance);

            // With a base of 1, Deep Bed gives 1 × 1.30 = 1.3 and Apex gives 1 × 2.00 = 2.
            pot.YieldMultiplier = _baseYield * (1f + spec.YieldBonus);
            pot.GrowSpeedMultiplier = _baseSpeed * (1f + spec.SpeedBonus);
            if (_baseDrain >= 0f) pot._moistureDrainPerHour = _baseDrain * (1f - spec.DrainReduction);

            var parts = BuildVisual(pot.transform, spec);

            var placed = new Placed { Pot = pot, Spec = spec };
            // Re-parents the ring under the soil container with an identity local transform so it
            // follows the soil. Without a container the ring is hidden instead.
            if (parts.TryGetValue("SoilRing", out MeshRenderer ring))
            {
                Transform soil = pot.transform.Find("Model/Soil Container");
                if (soil != null)
                {
                    ring.transform.SetParent(soil, false);
                    ring.transform.localPosition = Vector3.zero;
                    ring.transform.localRotation = Quaternion.identity;
                    ring.transform.localScale = Vector3.one;
                    placed.Ring = ring;
                    // The flat dirt renderer is preferred, with the parted one as the fallback.
                    // SyncSoil reads its material from this renderer.
                    placed.Dirt = soil.Find("Dirt_Flat")?.GetComponent<MeshRenderer>()
                                  ?? soil.Find("Dirt_Parted")?.GetComponent<MeshRenderer>();
                }
                else ring.gameObject.SetActive(false);
            }

            if (spec.Dirt != null) SquareDirt(pot.transform, spec);

            Transform display = pot.transform.Find("Model/Moisture Display/Canvas");
            if (display != null) display.localPosition = new Vector3(display.localPosition.x, display.localPosition.y, spec.FrontZ);

            // Removes entries for destroyed pots and any earlier entry for the same native object,
            // compared by Pointer. This way a second Attach on one pot replaces its entry rather
            // than duplicating it. The new entry is then synced at once instead of waiting for
            // Update.
            Pots.RemoveAll(p => p.Pot == null || p.Pot.WasCollected || p.Pot.Pointer == pot.Pointer);
            Pots.Add(placed);
            SyncSoil(placed);
        }
        catch (Exception e)
        {
            Mod.Log.Error($"{spec.Name} setup failed: {e}");
        }
    }

    /// <summary>
    /// Stock renderers are disabled, not destroyed, and inactive children are included. The custom
    /// model is built under root and moved under Model. The returned map gives access to named
    /// parts such as SoilRing.
    /// </summary>
    private static Dictionary<string, MeshRenderer> BuildVisual(Transform root, PotSpec spec)
    {
        Transform stock = root.Find("Model/Pot");
        if (stock != null)
            foreach (MeshRenderer r in stock.GetComponentsInChildren<MeshRenderer>(true))
                r.enabled = false;

        Dictionary<string, MeshRenderer> parts = spec.ModelFile.Build(root);
        Transform model = root.Find("Model");
        Transform built = root.Find(ModelFile.ChildName);
        // World position is kept, so the built model stays where it was and simply moves with the
        // Model hierarchy.
        if (model != null && built != null) built.SetParent(model, true);
        return parts;
    }

    private static void SquareDirt(Transform root, PotSpec spec)
    {
        // Maps the scene child names to mesh keys in the dirt model file. A missing child or mesh
        // is skipped. Both the filter and the collider get the new mesh, so the soil's collision
        // shape matches what is drawn.
        foreach ((string name, string key) in new[] { ("Dirt_Flat", "DirtFlat"), ("Dirt_Parted", "DirtParted") })
        {
            Transform dirt = root.Find("Model/Soil Container/" + name);
            Mesh mesh = spec.Dirt.GetMesh(key);
            if (dirt == null || mesh == null) continue;
            var filter = dirt.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = mesh;
            var collider = dirt.GetComponent<MeshCollider>();
            if (collider != null) collider.sharedMesh = mesh;
        }
    }

    public static void ApplyToGhost(GameObject ghost, PotSpec spec)
    {
        // A placement preview gets the custom body without the soil ring, and it is not added to
        // the tracked list.
        if (BuildVisual(ghost.transform, spec).TryGetValue("SoilRing", out MeshRenderer r)) r.gameObject.SetActive(false);
    }

    /// <summary>
    /// Does nothing until both the ring and the dirt renderer are known. Update repeats this call,
    /// so the ring follows later changes to the dirt's shared material.
    /// </summary>
    private static void SyncSoil(Placed p)
    {
        if (p.Ring == null || p.Dirt == null) return;
        Material mat = p.Dirt.sharedMaterial;
        if (mat != null) p.Spec.ModelFile.Replace(p.Ring, "SoilRing", "SM Soil", mat);
    }

    public static void Update(float dt)
    {
        // dt counts down until the interval has passed. At dt = 0.016 the body runs about every 63
        // frames.
        _poll -= dt;
        if (_poll > 0f) return;
        _poll = 1f;
        // Iterating backwards lets RemoveAt drop entries without skipping the one after.
        for (int i = Pots.Count - 1; i >= 0; i--)
        {
            Placed p = Pots[i];
            if (p.Pot == null || p.Pot.WasCollected) Pots.RemoveAt(i);
            else SyncSoil(p);
        }
    }

    public static IEnumerable<(Pot pot, PotSpec spec)> PlacedPots()
        => Pots.Where(p => p.Pot != null && !p.Pot.WasCollected).Select(p => (p.Pot, p.Spec));

    public static void Clear()
    {
        // Only forgets the tracked pots. Base stats, _sourceId and each spec's Def are kept.
        Pots.Clear();
    }
}
