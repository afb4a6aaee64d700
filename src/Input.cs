/*
 * Answers keyboard queries by key name and routes vanilla mixing-station interface calls to
 * MkIIIInterface whenever that interface reports itself active for the station. Key queries use
 * the legacy Input manager until it throws once, and from then on they use the Input System
 * keyboard. The Items helpers serialize and restore ItemInstance objects, cast interop objects and
 * decide which items count as mixable products.
 */
using System;
using HarmonyLib;
using MixingStationMkIII.UI;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;

namespace MixingStationMkIII
{
    // =========================  INPUT  ===================================
    //  Tries the legacy Input manager first; once it throws, every later
    //  query goes through the Input System keyboard instead.
    // =====================================================================
    static class Input
    {
        public static bool KeyDown(string keyName)
        {
            // A name that is not a KeyCode returns false here without trying the Input System,
            // while KeyHeld goes on to the Input System in that case.
            if (!Enum.TryParse<KeyCode>(keyName, true, out var code)) return false;
            if (!_legacyBroken)
                try { return UnityEngine.Input.GetKeyDown(code); }
                catch { _legacyBroken = true; }
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                // With no keyboard attached, current is null and the result is false.
                return kb != null && InputSystemKey(keyName, out var k) && kb[k].wasPressedThisFrame;
            }
            catch { return false; }
        }
        public static bool KeyHeld(string keyName)
        {
            if (!_legacyBroken && Enum.TryParse<KeyCode>(keyName, true, out var code))
                try { return UnityEngine.Input.GetKey(code); }
                catch { _legacyBroken = true; }
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                return kb != null && InputSystemKey(keyName, out var k) && kb[k].isPressed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rewrites legacy-style names first, so "LeftControl" becomes LeftCtrl and "Alpha1"
        /// becomes Digit1. If that fails, it tries the raw name, so a name like "Space" still
        /// matches.
        /// </summary>
        static bool InputSystemKey(string keyName, out UnityEngine.InputSystem.Key k) =>
            Enum.TryParse(keyName.Replace("Control", "Ctrl").Replace("Alpha", "Digit"), true, out k)
            || Enum.TryParse(keyName, true, out k);

        /// <summary>
        /// A static flag shared by KeyDown and KeyHeld, so a failure seen by one switches both.
        /// </summary>
        static bool _legacyBroken;
    }

    // ============================ INTERFACE ==============================

    [HarmonyPatch(typeof(MixingStationInterface), "BeginButtonPressed")]
    static class InterfaceBeginPatch
    {
        /// <summary>
        /// Returning false skips the vanilla handler, so when MkIII is active only its own Begin
        /// logic runs.
        /// </summary>
        static bool Prefix(MixingStationInterface __instance)
        {
            if (!MkIIIInterface.ActiveFor(__instance.Station)) return true;
            MkIIIInterface.BeginPressed();
            return false;
        }
    }

    [HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.CheckForUnknownMix))]
    static class InterfaceUnknownMixPatch
    {
        static bool Prefix(MixingStationInterface __instance)
        {
            if (!MkIIIInterface.ActiveFor(__instance.Station)) return true;
            var station = __instance.Station;
            var mix = station.CurrentMixOperation;
            // When MkIII is active, the vanilla unknown-mix check runs only if a mix exists,
            // mixing has finished and the output is not yet known.
            return mix != null && station.IsMixingDone && !mix.IsOutputKnown(out _);
        }
    }

    [HarmonyPatch]
    static class InterfaceRefreshPatch
    {
        /// <summary>
        /// One Postfix serves all five vanilla refresh points, so any vanilla UI update is followed
        /// by an MkIII refresh.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var t = typeof(MixingStationInterface);
            yield return AccessTools.Method(t, "UpdatePreview");
            yield return AccessTools.Method(t, "UpdateInstruction");
            yield return AccessTools.Method(t, "UpdateBeginButton");
            yield return AccessTools.Method(t, "UpdateDisplayMode");
            yield return AccessTools.Method(t, "StationContentsChanged");
        }
        static void Postfix(MixingStationInterface __instance)
        {
            if (MkIIIInterface.ActiveFor(__instance.Station)) MkIIIInterface.Refresh();
        }
    }

    // =========================  ITEM JSON  ===============================
    //  Round-trip an ItemInstance through S1's own serializer.
    // =====================================================================
    static class Items
    {
        public static string ToJson(ItemInstance item) => item.GetItemData().GetJson(false);

        public static ItemInstance FromJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var item = Il2CppScheduleOne.Persistence.ItemDeserializer.LoadItem(json);
                // A null item, an empty ID or a quantity of zero or less all become null, so
                // callers cannot tell a missing item from an invalid one.
                return item == null || string.IsNullOrEmpty(item.ID) || item.Quantity <= 0 ? null : item;
            }
            catch (Exception e) { Mod.Log.Warning("Could not restore item from save: " + e.Message); return null; }
        }

        /// <summary>Cast an Il2CppObjectBase; TryCast semantics, null-safe.</summary>
        public static T As<T>(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            if (o == null) return null;
            return o.TryCast<T>();
        }

        public static bool IsMixableProduct(ItemInstance item)
        {
            var pii = As<ProductItemInstance>(item);
            // Only an unpackaged ProductItemInstance qualifies. Any other item type, or a null
            // item, returns false.
            return pii != null && pii.AppliedPackaging == null;
        }
    }
}
