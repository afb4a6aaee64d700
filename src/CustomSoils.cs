using System;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// Custom soils cloned from the longest-lasting soil in the registry.
/// - Ultra Long-Life Soil: the same soil with more uses and its own bag.
/// - Luxury Chernozem Soil: darkened soil and its own bag.
/// Both are also added to the soils a grow container allows, so they can be planted there.
///
/// Alongside that, Chernozem produces a better-quality yield, applied to the harvested product.
/// </summary>
internal static partial class CustomSoils
{
    public const string ChernozemId = "luxurychernozemsoil";

    public static readonly SoilSpec[] Specs =
    {
        new SoilSpec
        {
            Id = "ultralonglifesoil",
            Name = "Ultra Long-Life Soil",
            BagTexture = "soil_ultra.png",
            Icon = "soil_ultra_icon.png",
            Uses = 6,
            Description = "Premium ultra long-lasting soil formulated to stay productive through multiple harvests.",
            Price = () => ModConfig.UltraSoilPrice,
            Rank = () => ModConfig.UltraSoilRank,
            Tier = () => ModConfig.UltraSoilRankTier,
            FallbackRank = ERank.Peddler,
            Darken = 1f,
        },
        new SoilSpec
        {
            Id = ChernozemId,
            Name = "Luxury Chernozem Soil",
            BagTexture = "soil_chernozem.png",
            Icon = "soil_chernozem_icon.png",
            Uses = 12,
            Description = "Exceptionally rich black earth prized for its fertility, longevity, and the quality it brings out in every crop.",
            Price = () => ModConfig.ChernozemPrice,
            Rank = () => ModConfig.ChernozemRank,
            Tier = () => ModConfig.ChernozemRankTier,
            FallbackRank = ERank.Hustler,
            Darken = 0.42f,
            QualityBoost = true,
        },
    };

    private static string _sourceId;

    private static readonly System.Collections.Generic.Dictionary<string, Material> BagMats = new();
    private static GameObject _holder;

    /// <summary>
    /// Adds any custom soil this grow container doesn't already allow. The container's allowed
    /// list is a native array, so it's rebuilt and reassigned rather than added to in place.
    /// </summary>
    public static void AllowIn(GrowContainer gc)
    {
        try
        {
            var allowed = gc?.AllowedSoils;
            // A null or empty allowed list is left unchanged.
            if (allowed == null || allowed.Length == 0) return;

            var list = new System.Collections.Generic.List<SoilDefinition>();
            for (var i = 0; i < allowed.Length; i++) list.Add(allowed[i]);

            var changed = false;
            foreach (var spec in Specs)
            {
                var def = Registry.GetItem(spec.Id)?.TryCast<SoilDefinition>();
                if (def == null) continue;
                // Matching by ID keeps repeated calls from adding a soil twice, and null entries
                // in the list are skipped.
                if (list.Any(d => d != null && d.ID == spec.Id)) continue;
                list.Add(def);
                changed = true;
            }

            // The array is only replaced when a soil was actually added.
            if (changed) gc.AllowedSoils = new Il2CppReferenceArray<SoilDefinition>(list.ToArray());
        }
        catch (Exception ex)
        {
            Mod.Log.Warning($"Botanist soils: {ex.Message}");
        }
    }

    public static SoilSpec Get(string id)
    {
        return id == null ? null : Specs.FirstOrDefault(s => s.Id == id);
    }

    public static bool IsCustom(SoilDefinition soil) => soil != null && Get(soil.ID) != null;

    /// <summary>
    /// Idempotent. Skips soils that are already registered and only resolves the source once.
    /// </summary>
    public static void EnsureRegistered()
    {
        var registry = Singleton<Registry>.Instance;
        if (registry == null) return;

        try
        {
            SoilDefinition source = null;

            foreach (var spec in Specs)
            {
                if (Registry.ItemExists(spec.Id))
                {
                    // An already registered soil gets its Def filled in from the registry, so
                    // later callers can still use spec.Def.
                    spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<SoilDefinition>();
                    continue;
                }

                // The source is looked up only when a soil still needs cloning, and at most once
                // per call. FindSource skips custom soils, so a clone never becomes a source.
                source ??= FindSource(registry);
                if (source == null)
                {
                    Mod.Log.Warning("Extra Long-Life Soil not found; custom soils not registered.");
                    // Without a source no later soil can be cloned either, so the loop stops here.
                    break;
                }

                var def = UnityEngine.Object.Instantiate(source);
                // For example, "Ultra Long-Life Soil" becomes "UltraLong-LifeSoil".
                def.name = spec.Name.Replace(" ", "");
                // The clone is referenced by no scene, so this keeps an unused-asset unload from
                // freeing it.
                def.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                def.ID = spec.Id;
                def.Name = spec.Name;
                def.Description = spec.Description;
                def.Uses = spec.Uses;
                def.BasePurchasePrice = spec.Price();
                def.RequiresLevelToPurchase = true;
                def.RequiredRank = ModItems.Rank(spec.Rank(), spec.Tier(), spec.FallbackRank);

                var icon = ModIcons.Load(spec.Icon, spec.Name + " Icon");
                if (icon != null) def.Icon = icon;

                // Only soils darkened below 0.99 get VeryGood quality and new materials, so Ultra
                // at 1 keeps the source's look and quality, while Chernozem at 0.42 is changed.
                if (spec.Darken < 0.99f)
                {
                    def.SoilQuality = SoilDefinition.ESoilQuality.VeryGood;

                    def.DrySoilMat = Darkened(source.DrySoilMat, spec.Darken, spec.Name + " dry");
                    // Wet soil is darkened further than dry: 0.42 × 0.85 ≈ 0.357.
                    def.WetSoilMat = Darkened(source.WetSoilMat, spec.Darken * 0.85f, spec.Name + " wet");
                    def.ParticleColor = source.ParticleColor * spec.Darken;
                }

                spec.Def = def;
                MakeBagPrefabs(source, spec);
                registry.AddToRegistry(def);
                Mod.Log.Msg($"Registered soil '{spec.Id}' (cloned from '{source.ID}'), {spec.Uses} uses, ${spec.Price()}.");
            }
        }
        catch (Exception ex)
        {
            // Soils registered before the exception stay registered.
            Mod.Log.Error($"Failed to register the custom soils: {ex}");
        }
    }

    /// <summary>
    /// The most-used non-custom soil available (Extra Long-Life Soil in practice).
    /// </summary>
    private static SoilDefinition FindSource(Registry registry)
    {
        SoilDefinition best = null;
        var items = registry.GetAllItems();
        for (var i = 0; i < items.Count; i++)
        {
            var def = items[i]?.TryCast<SoilDefinition>();
            if (def == null || IsCustom(def)) continue;
            // Strict comparison keeps the first soil found among soils with equal uses.
            if (best == null || def.Uses > best.Uses) best = def;
        }

        _sourceId = best?.ID;
        return best;
    }

    /// <summary>
    /// A darkened clone of a material, with its colour properties scaled rather than replaced.
    /// </summary>
    private static Material Darkened(Material m, float k, string name)
    {
        if (m == null) return null;

        var mat = new Material(m) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };

        var done = false;
        foreach (var prop in new[] { "_BaseColor", "_Color" })
        {
            if (!mat.HasProperty(prop)) continue;
            var c = mat.GetColor(prop);
            // The unequal channel factors shift the tint as well as darkening it; at k = 0.42 red
            // scales by 0.399, green by 0.378 and blue by about 0.370, and alpha is kept.
            mat.SetColor(prop, new Color(c.r * k * 0.95f, c.g * k * 0.9f, c.b * k * 0.88f, c.a));
            done = true;
        }

        if (!done)
            Mod.Log.Warning($"{name}: soil shader '{m.shader?.name}' has no colour to darken.");

        return mat;
    }

    /// <summary>
    /// The first soil texture on the source soil's stored item, or else its equippable.
    /// </summary>
    private static Texture BagTexture(SoilDefinition source)
    {
        var go = source.StoredItem != null ? source.StoredItem.gameObject : source.Equippable?.gameObject;
        if (go == null) return null;

        foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            foreach (var m in rend.sharedMaterials)
            {
                if (m == null || m.mainTexture == null) continue;
                // Returns the first main texture whose name contains "soil" in any case, searching
                // inactive children too.
                if (m.mainTexture.name.ToLowerInvariant().Contains("soil")) return m.mainTexture;
            }

        return null;
    }

    public static void AddShopListings(ShopInterface shop)
    {
        try
        {
            // Registering first means each spec.Def is set before its listing is added.
            EnsureRegistered();
            foreach (var spec in Specs)
                ModItems.AddListing(shop, spec.Def, _sourceId, spec.Price());
        }
        catch (Exception ex)
        {
            Mod.Log.Error($"Failed to add the custom soil listings: {ex}");
        }
    }

    // ===== Chernozem's quality =====

    /// <summary>
    /// Chernozem yields better-quality products than the same plant in plain soil would.
    /// This only ever promotes one tier, and never beyond the highest quality.
    /// </summary>
    public static void BoostQuality(Plant plant, ItemInstance product)
    {
        var soil = plant?.Pot?.CurrentSoil;
        var spec = soil != null ? Get(soil.ID) : null;
        // Only specs marked QualityBoost change the product; plain soils and Ultra return here.
        if (spec == null || !spec.QualityBoost) return;

        if (product?.TryCast<QualityItemInstance>() is { } q)
        {
            // The highest EQuality value caps the boost; q.Quality + 1 is the next value up in
            // numeric order.
            var top = System.Enum.GetValues(typeof(EQuality)).Cast<EQuality>().Max();
            if (q.Quality < top) q.SetQuality(q.Quality + 1);
        }
    }
}
