/*
 * Makes a "mixingstationmk3" item by cloning the registered Mk2 buildable definition, renaming it
 * and setting its price and rank from ModConfig, then adds it to the game registry. The clone and
 * its icon are cached in static fields and reused across calls. EnsureRegistered is called both by
 * the save-load hook before stations exist and by AddShopListing, so it must cope with being
 * called again. AddShopListing adds the item only to shops whose listings include a marker item,
 * and copies delivery settings from a Mk2 listing when one exists.
 */
using System;
using System.IO;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;

namespace MixingStationMkIII
{
    /// <summary>
    /// The "mixingstationmk3" item definition (a clone of the vanilla Mk2's
    /// BuildableItemDefinition, registered once) plus the shop listing.
    /// </summary>
    internal static class MkIIIItem
    {
        public const string Id = "mixingstationmk3";
        public const string SourceId = "mixingstationmk2";
        public const string DisplayName = "Mixing Station MkIII";

        /// <summary>
        /// Cached clone, shared by every caller; Definition returns it and may be null until
        /// registration succeeds.
        /// </summary>
        private static BuildableItemDefinition _def;
        private static Sprite _icon;

        public static BuildableItemDefinition Definition => _def;

        public static bool IsMkIII(ItemInstance item) =>
            item != null && item.ID == Id;

        public static void EnsureRegistered()
        {
            try
            {
                var reg = Registry.Instance;
                if (reg == null) { return; }
                // If the id is already registered, the call only fills an empty cache from the
                // registry and returns, so repeated calls never register twice.
                if (Registry.ItemExists(Id))
                {
                    if (_def is null)
                    {
                        _def = Registry.GetItem(Id)?.TryCast<BuildableItemDefinition>();
                    }
                    return;
                }
                // Without a Mk2 definition to clone, the method returns and _def stays null;
                // AddShopListing checks for this.
                if (!Registry.ItemExists(SourceId)) { return; }
                var src = Registry.GetItem(SourceId)?.TryCast<BuildableItemDefinition>();
                if (src == null) { return; }
                // A new clone is made only when there is no live one; a surviving clone is reused,
                // and the fields below are set again before it is re-added.
                if (_def == null || _def.WasCollected)
                {
                    _def = UnityEngine.Object.Instantiate(src);
                    _def.name = "MixingStationMkIII";
                    _def.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                _def.ID = Id;
                _def.Name = DisplayName;
                _def.Description =
                    $"Industrial automated mixer. Load a product and up to {ModConfig.MaxMixSteps} ingredients in order and it performs every mix stage by itself. Recognises your discovered recipes.";
                // If no icon can be loaded, the clone keeps the Mk2 icon it was copied with.
                var icon = LoadIcon();
                if (icon != null) { _def.Icon = icon; }
                _def.BasePurchasePrice = ModConfig.MachinePrice;
                _def.RequiresLevelToPurchase = true;
                _def.RequiredRank = ParseRank();
                reg.AddToRegistry(_def);
                Mod.Log.Msg($"Registered item '{Id}' (cloned from '{SourceId}').");
            }
            catch (Exception ex)
            {
                Mod.Log.Error($"Failed to register the MkIII item: {ex}");
            }
        }

        private static FullRank ParseRank()
        {
            // Spaces become underscores and the parse ignores case, so "shot caller" parses to
            // ERank.Shot_Caller; any text that fails to parse also falls back to Shot_Caller.
            var raw = ModConfig.RequiredRank.Trim().Replace(' ', '_');
            var rank = Enum.TryParse<ERank>(raw, true, out var er) ? er : ERank.Shot_Caller;
            return new FullRank { Rank = rank, Tier = ModConfig.RequiredRankTier };
        }

        private static Sprite LoadIcon()
        {
            // The sprite is built once and kept until its native object is collected.
            if (_icon != null && !_icon.WasCollected) { return _icon; }
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                Stream stream = asm.GetManifestResourceStream("mk3icon.png");
                using (stream)
                {
                    if (stream == null) { return null; }
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        var bytes = ms.ToArray();
                        // Unity's LoadImage resizes the texture to the decoded image, so the 2x2
                        // size is only a placeholder.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = "MkIII Icon",
                            hideFlags = HideFlags.DontUnloadUnusedAsset,
                        };
                        if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(bytes)))
                        {
                            return null;
                        }
                        // The sprite covers the whole texture, with a centred pivot and 100 pixels
                        // per unit.
                        _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f);
                        _icon.name = "MkIII Icon";
                        _icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        return _icon;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only log a warning and return null, so registration still goes on without
                // a custom icon.
                Mod.Log.Warning("Could not load the MkIII icon: " + ex.Message);
                return null;
            }
        }

        // Shops whose listings contain any of these item ids get the MkIII listing.
        private static readonly string[] IllegalShopMarkers = { "phosphorus", "acid" };

        /// <summary>Append a MkIII shop listing.</summary>
        public static void AddShopListing(ShopInterface shop)
        {
            try
            {
                if (shop?.Listings == null) { return; }
                EnsureRegistered();
                // Registration can fail quietly, for example when the Mk2 definition is absent, so
                // no listing is added without a definition.
                if (_def == null) { return; }

                bool isIllegalDealer = false;
                ShopListing source = null;
                // One pass does three jobs: it stops if the shop already lists MkIII, which
                // prevents duplicates on repeated calls; it flags the shop when any marker item is
                // listed; and it keeps the Mk2 listing for its delivery setting.
                for (int i = 0; i < shop.Listings.Count; i++)
                {
                    var l = shop.Listings[i];
                    if (l?.Item == null) { continue; }
                    if (l.Item.ID == Id) { return; } // already has one
                    if (Array.Exists(IllegalShopMarkers, id => l.Item.ID == id))
                    {
                        isIllegalDealer = true;
                    }
                    if (l.Item.ID == SourceId) { source = l; }
                }
                if (!isIllegalDealer) { return; }

                // The price is overridden with the configured machine price. Delivery follows the
                // Mk2 listing, and defaults to true when the shop has no Mk2 listing.
                var listing = new ShopListing
                {
                    name = DisplayName,
                    Item = _def,
                    OverridePrice = true,
                    OverriddenPrice = ModConfig.MachinePrice,
                    LimitedStock = false,
                    CanBeDelivered = source?.CanBeDelivered ?? true,
                    UseIconTint = false,
                    EnforceMinimumGameCreationVersion = false,
                };
                shop.Listings.Add(listing);
                // The listing is added to the data list first, then its UI entry is created for
                // the shop as it is now.
                shop.CreateListingUI(listing);
                Mod.Log.Msg($"Added {DisplayName} (${ModConfig.MachinePrice}, rank {ModConfig.RequiredRank} {ModConfig.RequiredRankTier}) to shop '{shop.ShopName}'.");
            }
            catch (Exception ex)
            {
                Mod.Log.Error($"Failed to add the MkIII shop listing: {ex}");
            }
        }
    }
}
