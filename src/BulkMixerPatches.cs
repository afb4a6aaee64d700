/*
 * Three Harmony patches let "bulk" items work in the game's mixing station, and each one passes
 * its work to BulkItems. A postfix on the mixing-ingredient filter accepts any item whose ID
 * BulkItems.IsBulk recognises. A prefix on ItemSlot.ChangeQuantity lets BulkItems rewrite the
 * quantity change before the slot applies it. A prefix on MixingStation.SendMixingOperation passes
 * the operation to BulkItems.NormaliseOperation before the original method runs.
 */
using HarmonyLib;
using MelonLoader;
using MixingStationMkIII.Model;
using S1API.Building;
using S1API.Internal.Utils;
using S1API.Map;
using S1API.Quests;
using UnityEngine;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Core.Items.Framework.Loaders;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.UI.Store;
using Il2CppScheduleOne.UI.Tooltips;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.EntityFramework.Limits;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.AdvertisingLizardApp;
using Il2CppScheduleOne.UI.Phone.SpecialDealsApp;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Employees.Behaviours;
using Il2CppScheduleOne.Storage;
using Il2CppSystem.Linq;
using Il2CppInterop.Runtime;
using UnityEngine.AI;
using UnityEngine.UI;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSystem.Collections.Generic;

namespace MixingStationMkIII;

[HarmonyPatch(typeof(ItemFilter_MixingIngredient), nameof(ItemFilter_MixingIngredient.DoesItemMatchFilter))]
internal static class BulkMixerFilterPatch
{
    /// <summary>
    /// The filter is only ever widened. If the result is already true it is kept, and a null
    /// instance stays rejected. Only a false result for a bulk ID is turned into true.
    /// </summary>
    private static void Postfix(ItemInstance instance, ref bool __result)
    {
        if (__result || instance is null) return;
        if (BulkItems.IsBulk(instance.ID)) __result = true;
    }
}

[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.ChangeQuantity))]
internal static class BulkMixerTakePatch
{
    /// <summary>
    /// Because change is passed by ref, whatever AdjustMixerTake writes replaces the amount the
    /// game applies. The prefix runs on every ChangeQuantity call and does not check which slot it
    /// is.
    /// </summary>
    private static void Prefix(ItemSlot __instance, ref int change) =>
        BulkItems.AdjustMixerTake(__instance, ref change);
}

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.SendMixingOperation))]
internal static class BulkMixOperationPatch
{
    /// <summary>
    /// Any change NormaliseOperation makes to the operation object is in place before the original
    /// send runs.
    /// </summary>
    private static void Prefix(MixOperation operation) => BulkItems.NormaliseOperation(operation);
}
