/*
 * Patches the skateboard seller's choice-list builder on both sides. The prefix hands the seller
 * to the golden skateboard module before the game builds its choices. The postfix passes the
 * dialogue label and the finished choice list to the secret stock module.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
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
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Levelling;
using Il2CppSystem.Collections.Generic;

namespace MixingStationMkIII
{
    //insert the golden skateboard option before the choices are built, and the secret stock after
    [HarmonyPatch(typeof(DialogueController_SkateboardSeller), nameof(DialogueController_SkateboardSeller.ModifyChoiceList))]
    internal static class SkateSellerChoicesPatch
    {
        /// <summary>
        /// Runs before the original ModifyChoiceList, so anything added to the seller is already in
        /// place when the choices are built.
        /// </summary>
        private static void Prefix(DialogueController_SkateboardSeller __instance)
        {
            GoldenSkateboard.AddToSeller(__instance);
        }

        /// <summary>
        /// existingChoices is a reference type, so any change SecretStock makes to the list's
        /// contents is made to the same list object the original method filled.
        /// </summary>
        private static void Postfix(DialogueController_SkateboardSeller __instance, string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices)
        {
            SecretStock.AfterChoices(__instance, dialogueLabel, existingChoices);
        }
    }
}
