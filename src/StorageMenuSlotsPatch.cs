/*
 * Wraps the storage menu's Open overload that takes an entity and a callback, so the storage rack
 * module can work on the menu around each opening. The prefix prepares the menu slots for the
 * entity before the original runs, and the postfix runs after the menu has opened.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.ObjectScripts;

namespace MixingStationMkIII
{
    /// <summary>
    /// The type array selects the two-parameter overload. The callback type is the Il2Cpp Action,
    /// not System.Action.
    /// </summary>
    [HarmonyPatch(typeof(StorageMenu), nameof(StorageMenu.Open), new Type[] { typeof(StorageEntity), typeof(Il2CppSystem.Action) })]
    internal static class StorageMenuSlotsPatch
    {
        // Runs before the original Open uses the menu's slots for this entity.
        private static void Prefix(StorageMenu __instance, StorageEntity entity) => StorageRacks.EnsureMenuSlots(__instance, entity);

        // Runs once the original Open has returned.
        private static void Postfix(StorageMenu __instance, StorageEntity entity) => StorageRacks.AfterMenuOpen(__instance, entity);
    }
}
