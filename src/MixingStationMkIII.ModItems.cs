using Il2CppScheduleOne;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using System;


namespace MixingStationMkIII
{
    /// <summary>
    /// Registers a new item definition for a data-only mod, cloned from a vanilla
    /// definition, and puts it on a shop.
    /// </summary>
    internal static class ModItems
    {
        /// <summary>Builds a <see cref="FullRank"/> from a rank name and tier, using <paramref name="fallback"/>
        /// when the name is not recognised.</summary>
        public static FullRank Rank(string rank, int tier, ERank fallback)
        {
            // A null rank becomes an empty string and falls back. Parsing ignores case, and spaces
            // count as underscores.
            var key = (rank ?? "").Trim().Replace(' ', '_');
            return new FullRank
            {
                Rank = Enum.TryParse<ERank>(key, true, out var r) ? r : fallback,
                Tier = Math.Clamp(tier, 1, 5)
            };
        }

        /// <summary>
        /// Clones <paramref name="source"/>, gives the clone our own <paramref name="id"/>,
        /// name, description and icon, sets its price / rank, and registers it.<br/>
        /// Returns the existing definition if <paramref name="id"/> is already registered, or null on failure.
        /// </summary>
        public static BuildableItemDefinition Register(
            BuildableItemDefinition source,
            string id, string name, string description, string iconResource,
            int price, FullRank rank)
        {
            var registry = Il2CppScheduleOne.DevUtilities.Singleton<Registry>.Instance;
            if (registry == null) return null;

            // Repeat calls return the definition already registered, without applying the new
            // price, rank or icon. The result is null if that item is not a
            // BuildableItemDefinition.
            if (Registry.ItemExists(id))
            {
                return Registry.GetItem(id)?.TryCast<BuildableItemDefinition>();
            }
            else if (source == null)
            {
                return null;
            }

            // The clone keeps every value of source that is not overwritten below.
            var def = UnityEngine.Object.Instantiate(source);
            // "Mixing Station Mk III" becomes "MixingStationMkIII".
            def.name = name.Replace(" ", "");
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // The ID must be set before AddToRegistry, since the ItemExists check above looks
            // items up by ID.
            def.ID = id;
            def.Name = name;
            def.Description = description;

            var icon = ModIcons.Load(iconResource, name + " Icon");
            // If the icon fails to load, the clone keeps the source's icon.
            if (icon != null)
                def.Icon = icon;

            def.BasePurchasePrice = price;
            def.RequiresLevelToPurchase = true;
            def.RequiredRank = rank;

            registry.AddToRegistry(def);
            Mod.Log.Msg($"Registered item '{id}' (cloned from '{source.ID}'), ${price}, rank {rank.Rank} {rank.Tier}.");
            return def;
        }

        /// <summary>
        /// Adds the item to <paramref name="shop"/> if it isn't already listed there.<br/>
        /// <paramref name="sourceId"/> is any item already in that shop (its delivery
        /// setting is copied).
        /// </summary>
        public static void AddListing(ShopInterface shop, StorableItemDefinition def, string sourceId, int price)
        {
            if (shop?.Listings == null || def == null || sourceId == null) return;

            ShopListing source = null;
            // One pass both detects an existing listing and finds the source. If the same ID is
            // listed more than once, the last match is used.
            for (int i = 0; i < shop.Listings.Count; i++)
            {
                var id = shop.Listings[i]?.Item?.ID;
                if (id == def.ID) return;          // already there
                if (id == sourceId) source = shop.Listings[i];
            }
            // If no listing has sourceId, the item is not added to this shop.
            if (source == null) return;

            var listing = new ShopListing
            {
                name = def.Name,
                Item = def,
                OverridePrice = true,
                OverriddenPrice = price,
                LimitedStock = false,
                CanBeDelivered = source.CanBeDelivered,
                UseIconTint = false,
                EnforceMinimumGameCreationVersion = false
            };

            // Adding to Listings lets later calls stop at the duplicate check.
            shop.Listings.Add(listing);
            shop.CreateListingUI(listing);
            Mod.Log.Msg($"Added {def.Name} (${price}) to shop '{shop.ShopName}'.");
        }
    }
}
