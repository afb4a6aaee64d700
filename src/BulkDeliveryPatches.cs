/*
 * Hooks the delivery shop with Harmony: before Initialize, bulk listings are added to the matching
 * shop's stock, and after Initialize or Open, locked bulk entries are hidden.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.Open))]
static class BulkDeliveryRankPatch
{
    static void Postfix(DeliveryShop __instance) => BulkItems.HideLocked(__instance);
}

[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.Initialize))]
static class BulkDeliveryPatch
{
    static void Prefix(DeliveryShop __instance) => BulkItems.BeforeDeliveryShopInit(__instance);
    static void Postfix(DeliveryShop __instance) => BulkItems.HideLocked(__instance);
}
