/*
 * Adds four grow lights by cloning a registry grow light whose name contains "Full Spectrum". Each
 * clone gets the ID, name, description, icon, price and rank from its LightSpec. The price, rank,
 * tier and bonus are read from ModConfig through delegates each time they are used.
 * AddShopListings calls EnsureRegistered first, because it needs each spec's Def and the source ID
 * that FindSource records. Attach sets up a placed light and records it in _placed. Update polls
 * that list to switch each model's glow with its light and to drop dead entries, and Clear empties
 * it.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;

namespace MixingStationMkIII;

#region Registration: items, shop listings

/// <summary>
/// Registers the custom grow lights: each one is a clone of the "Full Spectrum" item with its
/// own ID, name, shop price and unlock rank.
/// </summary>
internal static class CustomLights
{
    /// <summary>
    /// Matched against each definition's display name as a case-insensitive substring, not against
    /// its ID.
    /// </summary>
    private const string SourceName = "Full Spectrum";
    public const string HeliosId = "heliosgrowthreactor";
    public const string PrismId = "prismaticradiancearray";
    /// <summary>
    /// The description passes through string.Format with the bonus in percent as argument {0}, so
    /// only a description containing {0} shows that number.
    /// </summary>
    public static readonly LightSpec[] Specs =
    {
        new LightSpec
        {
            Id = "highintensitygrowlight",
            DisplayName = "High-Intensity Grow Light",
            Description = "Industrial three-tube grow light built for serious indoor cultivation.",
            ModelResource = "hilight.bin",
            IconResource = "hilighticon.png",
            Price = () => ModConfig.HiLightPrice,
            Rank = () => ModConfig.HiLightRank,
            Tier = () => ModConfig.HiLightRankTier,
            Bonus = () => ModConfig.HiLightGrowBonus,
        },
        new LightSpec
        {
            Id = "ultraspectrumledarray",
            DisplayName = "UltraSpectrum LED Array",
            Description = "Five-bar ultra-spectrum LED array designed to push plant growth far beyond conventional lighting.",
            ModelResource = "uslight.bin",
            IconResource = "uslighticon.png",
            Price = () => ModConfig.UltraLightPrice,
            Rank = () => ModConfig.UltraLightRank,
            Tier = () => ModConfig.UltraLightRankTier,
            Bonus = () => ModConfig.UltraLightGrowBonus,
        },
        new LightSpec
        {
            Id = PrismId,
            DisplayName = "Prismatic Radiance Array",
            Description = "Triple-ring prismatic array that floods plants in a shifting rainbow spectrum.",
            ModelResource = "prismlight.bin",
            IconResource = "prismlighticon.png",
            Price = () => ModConfig.PrismPrice,
            Rank = () => ModConfig.PrismRank,
            Tier = () => ModConfig.PrismRankTier,
            Bonus = () => ModConfig.PrismGrowBonus,
        },
        new LightSpec
        {
            Id = HeliosId,
            DisplayName = "Helios Growth Reactor",
            Description = "A massive cultivation reactor built around a contained miniature sun.",
            ModelResource = "helios.bin",
            IconResource = "heliosicon.png",
            Price = () => ModConfig.HeliosPrice,
            Rank = () => ModConfig.HeliosRank,
            Tier = () => ModConfig.HeliosRankTier,
            Bonus = () => ModConfig.HeliosGrowBonus,
        },
    };

    /// <summary>
    /// Each entry is one placed light with its custom renderer. Attach replaces entries and Update
    /// prunes them.
    /// </summary>
    private static readonly List<Placed> _placed = new List<Placed>();
    /// <summary>
    /// Seconds left until Update next polls the tracked lights; it starts at 0, so the first call
    /// polls at once.
    /// </summary>
    private static float _poll;

    /// <summary>
    /// The static constructor runs before any member is used, so every spec has its Model before
    /// registration or placement. Get returns null for an unknown ID, so the two hook lines need
    /// both IDs to stay in Specs.
    /// </summary>
    static CustomLights()
    {
        foreach(var s in Specs)
            s.Model = new Model.LightModel(s.ModelResource, s.DisplayName);
        // The prism and Helios lights set up their own glow materials.
        Get(PrismId).Model.MaterialHook = PrismEffects.SetupGlow;
        Get(HeliosId).Model.MaterialHook = PrismEffects.SetupSun;
    }

    /// <summary>
    /// A linear search that returns the first spec with this ID, or null.
    /// </summary>
    public static LightSpec Get(string id) => Specs.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// A null item gives a null ID, which no spec has, so the result is null.
    /// </summary>
    public static LightSpec Get(ItemInstance item) => Get(item?.ID);

    /// <summary>Clones the source grow light into the registry for every custom light that is
    /// not registered yet; one already registered only has its definition picked up.</summary>
    public static void EnsureRegistered()
    {
        // With no registry yet, nothing is done, and the method can be called again later.
        Registry registry = Singleton<Registry>.Instance;
        if(registry == null) return;
        // The source is looked up at most once per call, and only when some spec still needs
        // cloning.
        BuildableItemDefinition source = null;
        foreach(var spec in Specs)
        {
            try
            {
                // An item already in the registry keeps its definition; only the spec's Def
                // reference is filled in.
                if(Registry.ItemExists(spec.Id))
                {
                    spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<BuildableItemDefinition>();
                    continue;
                }
                source ??= FindSource(registry);
                // The break stops the loop, so the remaining specs also stay unregistered in this
                // call.
                if(source == null)
                {
                    Mod.Log.Warning($"{SourceName} grow light definition not found; {spec.DisplayName} not registered.");
                    break;
                }
                // The clone is reused unless it is missing or its native object was collected. Its
                // name drops spaces, so "Helios Growth Reactor" becomes "HeliosGrowthReactor".
                // DontUnloadUnusedAsset keeps Unity's unused-asset unloading from removing it.
                if(spec.Def == null || spec.Def.WasCollected)
                {
                    spec.Def = UnityEngine.Object.Instantiate(source);
                    spec.Def.name = spec.DisplayName.Replace(" ", "");
                    spec.Def.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                spec.Def.ID = spec.Id;
                spec.Def.Name = spec.DisplayName;
                // A bonus of 0.5 becomes Math.Round(50), which fills {0} with 50.
                spec.Def.Description = string.Format(spec.Description, Math.Round(spec.Bonus() * 100));
                // If the icon fails to load, the clone keeps the source light's icon.
                var sprite = ModIcons.Load(spec.IconResource, $"{spec.DisplayName} Icon");
                if(sprite != null) spec.Def.Icon = sprite;
                spec.Def.BasePurchasePrice = spec.Price();
                spec.Def.RequiresLevelToPurchase = true;
                // The rank text is trimmed, its spaces become underscores and it is parsed
                // ignoring case, so " block boss " is tried as "block_boss". Anything that fails
                // to parse falls back to ERank.Hustler.
                spec.Def.RequiredRank = new FullRank
                {
                    Rank = Enum.TryParse<ERank>(spec.Rank().Trim().Replace(' ', '_'), true, out var rank) ? rank : ERank.Hustler,
                    Tier = spec.Tier(),
                };
                registry.AddToRegistry(spec.Def);
                // _sourceId was set by the FindSource call earlier in this method.
                Mod.Log.Msg($"Registered item '{spec.Id}' (cloned from '{_sourceId}'), grow speed x{spec.GrowSpeed:0.##}.");
            }
            catch(Exception ex) { Mod.Log.Error($"Failed to register {spec.DisplayName}: {ex}"); }
        }
    }

    /// <summary>Logs every grow light in the registry other than our own and returns the first
    /// whose name contains the source name.</summary>
    private static BuildableItemDefinition FindSource(Registry registry)
    {
        // Only the first match is kept, but every grow light found is still logged.
        BuildableItemDefinition best = null;
        var defs = registry.GetAllItems();
        for(int i = 0; i < defs.Count; i++)
        {
            var def = defs[i]?.TryCast<BuildableItemDefinition>();
            var light = def?.BuiltItem != null ? def.BuiltItem.GetComponent<GrowLight>() : null;
            // Skips definitions without a GrowLight, and skips this class's own clones so that a
            // clone is never picked as the source.
            if(light == null || Get(def.ID) != null) continue;
            // -1 appears only in the log and marks a light with no usable light source.
            float speed = light.usableLightSource != null ? light.usableLightSource.GrowSpeedMultiplier : -1f;
            Mod.Log.Msg($"Grow light '{def.ID}' ({def.Name}): ${def.BasePurchasePrice}, grow speed x{speed:0.##}.");
            if(best == null && def.Name != null && def.Name.Contains(SourceName, StringComparison.OrdinalIgnoreCase))
                best = def;
        }
        // Set to null when nothing matches, which makes AddShopListings return early.
        _sourceId = best?.ID;
        return best;
    }
    private static string _sourceId;

    // -- Shops that stock the source light --
    /// <summary>Lists our lights in any shop that sells the source light, copying that listing's
    /// delivery setting.</summary>
    public static void AddShopListings(ShopInterface shop)
    {
        try
        {
            if(shop?.Listings == null) return;
            EnsureRegistered();
            // _sourceId is only set when FindSource runs, and that only happens while some spec
            // still needs cloning.
            if(_sourceId == null) return;
            ShopListing source = null;
            // If several listings sell the source, the last one is used.
            for(int i = 0; i < shop.Listings.Count; i++)
                if(shop.Listings[i]?.Item?.ID == _sourceId) source = shop.Listings[i];
            if(source == null) return;
            foreach(var spec in Specs)
            {
                // A spec whose registration failed has no Def and is not listed.
                if(spec.Def == null) continue;
                bool stocked = false;
                // Checks the existing listings so that repeated calls for the same shop add no
                // duplicates.
                for(int i = 0; i < shop.Listings.Count; i++)
                    stocked |= shop.Listings[i]?.Item?.ID == spec.Id;
                if(stocked) continue;
                // The price always comes from the config and stock is unlimited; only the delivery
                // setting comes from the source listing.
                var listing = new ShopListing
                {
                    name = spec.DisplayName,
                    Item = spec.Def,
                    OverridePrice = true,
                    OverriddenPrice = spec.Price(),
                    LimitedStock = false,
                    CanBeDelivered = source.CanBeDelivered,
                    UseIconTint = false,
                    EnforceMinimumGameCreationVersion = false
                };
                shop.Listings.Add(listing);
                // The listing's UI is created right after the listing is added, so the open shop
                // shows it.
                shop.CreateListingUI(listing);
                Mod.Log.Msg($"Added {spec.DisplayName} (${spec.Price()}, rank {spec.Rank()} {spec.Tier()}) to shop '{shop.ShopName}'.");
            }
        }
        catch(Exception ex) { Mod.Log.Error($"Failed to add the custom light listings: {ex}"); }
    }

    #endregion

    #region Placement

    /// <summary>Gives a placed custom light its grow speed and model (the vanilla one hidden)
    /// and keeps track of it.</summary>
    public static void Attach(GrowLight light, LightSpec spec)
    {
        try
        {
            if(light.usableLightSource != null)
                light.usableLightSource.GrowSpeedMultiplier = spec.GrowSpeed;
            Model.LightModel.HideVanilla(light.transform);
            // The model is built lit when the light is on right now. A null renderer leaves the
            // light untracked and without effects.
            var renderer = spec.Model.Build(light.transform, light.Light != null && light.Light.isOn);
            if(renderer == null) return;
            // Drops dead entries and any earlier entry for the same native light, compared by
            // Pointer, so attaching again replaces the entry instead of adding a second one.
            _placed.RemoveAll(p => p.Light == null || p.Light.WasCollected || p.Light.Pointer == light.Pointer);
            _placed.Add(new Placed { Light = light, Spec = spec, Model = renderer });
            if(spec.Id == PrismId) PrismEffects.Attach(light, FxStyle.Prism);
            if(spec.Id == HeliosId) PrismEffects.Attach(light, FxStyle.Helios);
        }
        catch(Exception ex) { Mod.Log.Error($"{spec.DisplayName} setup failed: {ex}"); }
    }

    /// <summary>Build ghost dressing: vanilla mesh hidden, the custom model shown lit.</summary>
    public static void ApplyToGhost(GameObject ghost, LightSpec spec)
    {
        // Ghosts are always shown lit and are not tracked, so Update never touches them.
        Model.LightModel.HideVanilla(ghost.transform);
        spec.Model.Build(ghost.transform, true);
    }

    /// <summary>Every 0.2 s: feeds on/off to each tracked light's glow and drops lights that
    /// are gone.</summary>
    public static void Update(float dt)
    {
        // Effects advance every frame; only the on/off polling below is throttled.
        PrismEffects.Update(dt);
        _poll -= dt;
        if(_poll > 0f) return;
        // At a dt of 0.016, _poll falls from 0.2 to 0 or below on the 13th frame, so polling runs
        // about every 13 frames.
        _poll = 0.2f;
        // Walking backward lets RemoveAt drop an entry without skipping the next one.
        for(int i = _placed.Count - 1; i >= 0; i--)
        {
            var p = _placed[i];
            if(p.Light == null || p.Light.WasCollected || p.Model == null || p.Model.WasCollected)
            {
                _placed.RemoveAt(i);
                continue;
            }
            bool on = p.Light.Light != null && p.Light.Light.isOn;
            // On starts as null, which equals neither true nor false, so the first poll always
            // applies the glow; after that, only changes call SetGlow.
            if(p.On != on)
            {
                p.On = on;
                p.Spec.Model.SetGlow(p.Model, on);
            }
        }
    }

    /// <summary>Forgets every tracked light and its effects.</summary>
    public static void Clear()
    {
        // Only forgets the tracked lights; the built models are left in place.
        _placed.Clear();
        PrismEffects.Clear();
    }

    private sealed class Placed
    {
        public GrowLight Light;
        public LightSpec Spec;
        public MeshRenderer Model;
        /// <summary>
        /// Null until the first poll has applied a glow state.
        /// </summary>
        public bool? On;
    }

    #endregion
}
