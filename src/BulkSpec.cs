/*
 * Holds the settings for one bulk item and works out its price.
 */
using System;
using MixingStationMkIII.Model;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace MixingStationMkIII;

internal sealed class BulkSpec
{
    public string Id, Name, BaseId, Description, Icon, Texture, Key, AlsoSoldAt;
    public int DefaultPrice, Units = 20, StackLimit = 10, ShelfX = 2, ShelfY = 1;
    public float HeldYaw;
    public bool LieOnSide;
    public ModelFile Model;
    public StorableItemDefinition Def;

    public int Price
    {
        get
        {
            // The config key is Key plus "Price". A value of zero or less means no configured
            // price, so the price is computed instead.
            int configured = ModConfig.Int(Key + "Price");
            if (configured > 0) return configured;
            var base_ = Registry.GetItem(BaseId)?.TryCast<StorableItemDefinition>();
            // Example: a base purchase price of 3 with 20 units gives 3*20*1.35 = 81, then 81/5 =
            // 16.2, which rounds up to 17, and 17*5 = 85. If the base item is missing, the base
            // price counts as 0, so the floor of 5 applies.
            return Math.Max(5, (int)Math.Ceiling((base_?.BasePurchasePrice ?? 0) * Units * 1.35f / 5f) * 5);
        }
    }
}
