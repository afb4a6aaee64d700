/*
 * Defines four custom buildable stations and registers each one as a new item copied from a
 * matching vanilla buildable. EnsureRegistered reuses a definition already in the game registry,
 * or else finds a vanilla source through the spec's IsSource test and registers a copy with the
 * config price and rank. AddShopListings runs registration first, then lists every spec in the
 * shop, using the source id to copy the vanilla listing. BuildVisual and ApplyToGhost swap the
 * vanilla look for the custom model. The specs are static and shared, so Def and SourceId persist
 * across shops and calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;

namespace MixingStationMkIII
{
    internal static class StationItems
    {
        /// <summary>
        /// Item ids of the custom stations. Get and Is compare against them exactly.
        /// </summary>
        public const string DealerStationId = "dealersupplystation";
        public const string DryingRackId = "dryingrackmk2";
        public const string BrickPressId = "brickpressmk2";
        public const string PackStationId = "packagingstationmk3";

        /// <summary>
        /// Copied from the medium storage rack. IsSource needs both a GameObject name starting with
        /// StorageRack_Medium and a PlaceableStorageEntity on the built item.
        /// </summary>
        public static readonly StationSpec DealerStation = new StationSpec
        {
            Id = DealerStationId,
            Name = "Dealer Supply Station",
            Icon = "dealerstation_icon.png",
            Description = "A dispatch cabinet for your dealers. Stock each dealer's row and they'll come by to restock themselves when they run low, dropping off their cash in the deposit safe.",
            Model = new Model.ModelFile("dealerstation.bin", "Dealer Supply Station"),
            IsSource = d => d.BuiltItem.gameObject.name.StartsWith("StorageRack_Medium") && d.BuiltItem.GetComponent<PlaceableStorageEntity>() != null,
            Price = () => ModConfig.DealerStationPrice,
            Rank = () => ModConfig.DealerStationRank,
            Tier = () => ModConfig.DealerStationRankTier,
            FallbackRank = ERank.Enforcer,
            HideTrees = new[] { "1.5x0.5_storagerack (1)" },
            AlignToBuildPoint = true,
        };

        /// <summary>
        /// Hides renderers by GameObject name anywhere under the root, not by subtree, so every
        /// renderer with a listed name is disabled wherever it sits.
        /// </summary>
        public static readonly StationSpec DryingRack = new StationSpec
        {
            Id = DryingRackId,
            Name = "Drying Rack MkII",
            Icon = "dryingrack2_icon.png",
            Description = "A ventilated, fan-assisted drying rack. Holds twice as much as a regular drying rack and dries just a little faster.",
            Model = new Model.ModelFile("dryingrack2.bin", "Drying Rack MkII"),
            IsSource = d => d.BuiltItem.GetComponent<Il2CppScheduleOne.ObjectScripts.DryingRack>() != null,
            Price = () => ModConfig.DryingRackPrice,
            Rank = () => ModConfig.DryingRackRank,
            Tier = () => ModConfig.DryingRackRankTier,
            FallbackRank = ERank.Enforcer,
            HideNames = new[] { "Frame_LOD0", "Frame_LOD1", "Line", "Line.001", "Line.002", "Line.003", "Mesh.001", "Mesh.001 (1)" },
        };

        public static readonly StationSpec BrickPress = new StationSpec
        {
            Id = BrickPressId,
            Name = "Brick Press MkII",
            Icon = "brickpress2_icon.png",
            Description = "An automated hydraulic brick press. Load loose product on one side and it stamps out bricks by itself.",
            Model = new Model.ModelFile("brickpress2.bin", "Brick Press MkII"),
            IsSource = d => d.BuiltItem.GetComponent<Il2CppScheduleOne.ObjectScripts.BrickPress>() != null,
            Price = () => ModConfig.BrickPressPrice,
            Rank = () => ModConfig.BrickPressRank,
            Tier = () => ModConfig.BrickPressRankTier,
            FallbackRank = ERank.Underlord,
            HideTrees = new[] { "Brick press/brick press" },
        };

        /// <summary>
        /// IsSource also requires the vanilla id packagingstation, so other definitions that carry
        /// a PackagingStation component are not picked.
        /// </summary>
        public static readonly StationSpec PackStation = new StationSpec
        {
            Id = PackStationId,
            Name = "Packaging Station MkIII",
            Icon = "packagingstation3_icon.png",
            Description = "A fully automatic packing bench. Load product, baggies and jars, pick package or unpackage, and walk away, bags and jars everything by itself, using up baggies before jars.",
            Model = new Model.ModelFile("packagingstation3.bin", "Packaging Station MkIII"),
            IsSource = d => d.ID == "packagingstation" && d.BuiltItem.GetComponent<PackagingStation>() != null,
            Price = () => ModConfig.PackStationPrice,
            Rank = () => ModConfig.PackStationRank,
            Tier = () => ModConfig.PackStationRankTier,
            FallbackRank = ERank.Enforcer,
            HideTrees = new[] { "PackagingStation" },
        };

        /// <summary>
        /// Registration and listing both walk this array in this order.
        /// </summary>
        public static readonly StationSpec[] All = { DealerStation, DryingRack, BrickPress, PackStation };

        public static StationSpec Get(string id)
        {
            // A null or unknown id gives null. FindSource relies on this to tell vanilla items
            // from the custom ones.
            if (id == null) return null;
            return All.FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// A null item or instance yields a null id, which never equals a spec id, so the result is
        /// false.
        /// </summary>
        public static bool Is(BuildableItem item, StationSpec spec) => item?.ItemInstance?.ID == spec.Id;

        //first vanilla buildable that matches the spec and isn't one of ours
        private static BuildableItemDefinition FindSource(StationSpec spec, Il2CppSystem.Collections.Generic.List<ItemDefinition> items)
        {
            BuildableItemDefinition source = null;
            // The loop stops at the first match, so when several vanilla items pass IsSource, the
            // earliest in registry order wins.
            for (int i = 0; i < items.Count && source == null; i++)
            {
                // TryCast gives null for non-buildables, and the null-conditional also covers null
                // entries.
                BuildableItemDefinition candidate = items[i]?.TryCast<BuildableItemDefinition>();
                // The Get check means a registered custom station is never taken as the source,
                // even if it passes IsSource.
                if (candidate?.BuiltItem != null && Get(candidate.ID) == null && spec.IsSource(candidate)) source = candidate;
            }
            return source;
        }

        public static void EnsureRegistered()
        {
            Registry registry = Singleton<Registry>.Instance;
            // With no registry yet, nothing happens and the method can simply be called again
            // later.
            if (registry == null) return;

            foreach (StationSpec spec in All)
            {
                // Each spec has its own try, so one failure is logged and the remaining specs
                // still register.
                try
                {
                    if (Registry.ItemExists(spec.Id))
                    {
                        // The item is already registered, for example after loading a save or on a
                        // second call. Def is filled only if still unset, and SourceId is left as
                        // is for AddShopListings to recover.
                        spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<BuildableItemDefinition>();
                        continue;
                    }

                    BuildableItemDefinition source = FindSource(spec, registry.GetAllItems());
                    if (source == null)
                    {
                        // Def stays null for this spec.
                        Mod.Log.Warning($"{spec.Name}: vanilla source item not found; not registered.");
                        continue;
                    }

                    // Set before Register, so the source id is kept even if Register throws.
                    spec.SourceId = source.ID;
                    // The Price, Rank and Tier delegates are read here, so the definition gets the
                    // config values as they are at registration.
                    spec.Def = ModItems.Register(source, spec.Id, spec.Name, spec.Description, spec.Icon, spec.Price(), ModItems.Rank(spec.Rank(), spec.Tier(), spec.FallbackRank));
                }
                catch (Exception ex)
                {
                    Mod.Log.Error($"Failed to register {spec.Name}: {ex}");
                }
            }
        }

        public static void AddShopListings(ShopInterface shop)
        {
            // Running registration here means a shop opening before any other registration still
            // has definitions to list.
            EnsureRegistered();
            foreach (StationSpec spec in All)
            {
                try
                {
                    //already registered (e.g. from a save) - still need the vanilla item to copy the listing from
                    if (spec.SourceId == null && spec.Def != null)
                    {
                        // EnsureRegistered only sets SourceId when it registers the item itself,
                        // so a definition found in the registry needs its vanilla source looked up
                        // again.
                        BuildableItemDefinition source = FindSource(spec, Singleton<Registry>.Instance.GetAllItems());
                        if (source != null) spec.SourceId = source.ID;
                    }
                    // Price is read again here, so the listing follows the current config even if
                    // it changed since registration. The call happens even when Def or SourceId is
                    // still null, and any exception is logged per spec.
                    ModItems.AddListing(shop, spec.Def, spec.SourceId, spec.Price());
                }
                catch (Exception ex)
                {
                    Mod.Log.Error($"Failed to add the {spec.Name} listing: {ex}");
                }
            }
        }

        /// <summary>
        /// The vanilla renderers are hidden before the custom model is built, so the hide passes
        /// never catch the new model's renderers.
        /// </summary>
        public static Dictionary<string, MeshRenderer> BuildVisual(Transform root, StationSpec spec)
        {
            if (spec.HideTrees != null)
            {
                foreach (string path in spec.HideTrees)
                {
                    // Find takes a slash-separated path relative to root. Paths that are not found
                    // are skipped.
                    Transform tree = root.Find(path);
                    if (tree == null) continue;
                    // Passing true includes inactive children, so renderers on disabled objects
                    // are hidden too.
                    foreach (MeshRenderer renderer in tree.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
                }
            }

            if (spec.HideNames != null)
            {
                foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The match is on the exact GameObject name, inactive objects included.
                    if (spec.HideNames.Contains(renderer.gameObject.name)) renderer.enabled = false;
                }
            }

            Dictionary<string, MeshRenderer> parts = spec.Model.Build(root);

            if (spec.AlignToBuildPoint)
            {
                Transform buildPoint = root.Find("BuildPoint");
                Transform model = root.Find(Model.ModelFile.ChildName);
                // Centres the model horizontally and lifts it to the BuildPoint's local height.
                // For example, a BuildPoint at (0.2, 0.5, 0) puts the model at (0, 0.5, 0). If
                // either child is missing, the model stays where Build left it.
                if (buildPoint != null && model != null) model.localPosition = new Vector3(0f, buildPoint.localPosition.y, 0f);
            }
            return parts;
        }

        public static void ApplyToGhost(GameObject ghost, StationSpec spec)
        {
            // Specs are compared by reference to the static instances. The pack station's shape is
            // prepared before the visual is built, and its moving parts are hidden only
            // afterwards, once the model exists.
            if (spec == PackStation) PackagingStationMk3.PrepareShape(ghost);
            BuildVisual(ghost.transform, spec);
            if (spec == DryingRack) DryingRackMk2.AddFans(ghost.transform, false);
            if (spec == PackStation) PackagingStationMk3.HideMovingParts(ghost.transform);
        }
    }

    /// <summary>
    /// Per-station settings. IsSource picks the vanilla buildable to copy, and Model, HideNames,
    /// HideTrees and AlignToBuildPoint drive BuildVisual.
    /// </summary>
    internal sealed class StationSpec
    {
        public string Id, Name, Description, Icon;
        public Model.ModelFile Model;
        public Func<BuildableItemDefinition, bool> IsSource;
        public Func<int> Price, Tier;
        public Func<string> Rank;
        public ERank FallbackRank;
        public string[] HideNames;     //hide every renderer with one of these GameObject names
        public string[] HideTrees;     //hide every renderer under a subtree
        public bool AlignToBuildPoint;
        public BuildableItemDefinition Def;   //set when registered
        public string SourceId;               //the vanilla item that provided the build prefab
    }
}
