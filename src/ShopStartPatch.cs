/*
 * A Harmony prefix on the shop interface's Start gives each custom item module a chance to add
 * listings to that shop before the game's own Start code runs.
 */
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Weed;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII
{
    //define the singular shop items to be added
    [HarmonyPatch(typeof(ShopInterface), nameof(ShopInterface.Start))]
    internal static class ShopStartPatch
    {
        private static void Prefix(ShopInterface __instance)
        {
            // The same shop instance goes to every module in this fixed order. An exception
            // escaping one call skips all the calls after it.
            MkIIIItem.AddShopListing(__instance);
            CustomLights.AddShopListings(__instance);
            CustomPots.AddShopListings(__instance);
            CustomSoils.AddShopListings(__instance);
            StationItems.AddShopListings(__instance);
            StorageRacks.AddShopListings(__instance);
            TrashBins.AddShopListings(__instance);
            TrashGrabbers.AddShopListings(__instance);
            BunkBed.AddShopListing(__instance);
            // Delivery listings are added last, after every regular shop listing.
            BulkItems.AddDeliveryListings(__instance);
        }
    }
}
