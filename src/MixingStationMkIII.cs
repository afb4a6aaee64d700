/*
 * Declares the per-board HoverSpec data and Harmony patches that forward Skateboard physics,
 * ground checks and jumps to HoverBoards. Other patches give MixingStation its MkIII hover text,
 * setup and interface hooks. During grid setup, the prefix swaps a pending-load station's item for
 * an MkIII instance and prepares its shape. The postfix then either blocks a vanilla station or
 * creates the machine, restores its saved JSON once and attaches its visual.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using MixingStationMkIII.Model;
using MixingStationMkIII.UI;
using S1API.Saveables;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.UI.Stations;


namespace MixingStationMkIII
{
    // ========================================================================
    //  HOVERBOARDS -- MkI / MkII / MkIII
    //  The per-board spec and the Skateboard hooks that make them fly.
    // ========================================================================

    internal sealed class HoverSpec
    {
        public string Id, Name, Description, Icon, Marker, ModelRes;
        /// <summary>
        /// Stored as delegates, so each read of these stats is computed at call time.
        /// </summary>
        public Func<int> Price;
        public Func<float> Speed, Boost, MaxHeight, Handling;
        public bool Rainbow;
        public float TurnRate, Thrust, Grip;
        public Color Glow;
        public ModelFile Model;
        public StorableItemDefinition Def;
    }

    [HarmonyPatch(typeof(Skateboard), "FixedUpdate")]
    internal static class HoverFixedUpdatePatch
    {
        static void Postfix(Skateboard __instance) => HoverBoards.OnFixedUpdate(__instance);
    }

    [HarmonyPatch(typeof(Skateboard), "CheckGrounded")]
    internal static class HoverGroundedPatch
    {
        static void Postfix(Skateboard __instance) => HoverBoards.AfterCheckGrounded(__instance);
    }

    [HarmonyPatch(typeof(Skateboard), "CheckJump")]
    internal static class HoverNoJumpPatch
    {
        /// <summary>
        /// When BlockJump returns true the vanilla CheckJump is skipped entirely.
        /// </summary>
        static bool Prefix(Skateboard __instance) => !HoverBoards.BlockJump(__instance);
    }

    // ============================ MACHINE ================================

    [HarmonyPatch(typeof(MixingStation), "Hovered")]
    static class HoveredPatch
    {
        static void Postfix(MixingStation __instance)
        {
            // The message is replaced only for stations registered with Machines that have an
            // interactable object.
            if (Machines.Get(__instance) != null && __instance.IntObj != null)
                __instance.IntObj.SetMessage("Use Mixing Station MkIII");
        }
    }

    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.InitializeGridItem))]
    static class InitializeGridItemPatch
    {
        static void Prefix(MixingStation __instance, ref ItemInstance instance, string GUID)
        {
            // Because instance is passed by ref, a station whose GUID is awaiting load is
            // initialized as an MkIII even if its saved item is not one.
            if (GUID != null && Machines.PendingLoad.ContainsKey(GUID) && !MkIIIItem.IsMkIII(instance)
                && MkIIIItem.Definition != null)
                instance = MkIIIItem.Definition.GetDefaultInstance(1);
            if (MkIIIItem.IsMkIII(instance))
            {
                // A shape failure is logged and does not stop the vanilla initialization.
                try { MkIIIVisual.PrepareShape(__instance.gameObject); }
                catch (Exception e) { Mod.Log.Error($"MkIII shape setup failed: {e}"); }
            }
        }
        static void Postfix(MixingStation __instance, ItemInstance instance, string GUID)
        {
            try
            {
                if (!MkIIIItem.IsMkIII(instance))
                {
                    BulkItems.BlockInVanillaStation(__instance);
                    return;
                }
                var m = Machines.GetOrCreate(__instance, GUID);
                // Remove consumes the pending entry, so the saved state is applied only once.
                // Stage is logged 1-based.
                if (GUID != null && Machines.PendingLoad.Remove(GUID, out var json))
                {
                    m.LoadJson(json);
                    Mod.Log.Msg($"Restored MkIII {GUID}: recipe={m.Recipe?.TargetId ?? "none"}, " +
                                 $"stage {m.Stage + 1}, qty {m.Quantity}, running={m.Running}");
                }
                // An existing visual is reused, but Attach runs on every initialization.
                m.Visual ??= new MkIIIVisual(m);
                m.Visual.Attach();
            }
            catch (Exception e) { Mod.Log.Error($"MkIII init failed: {e}"); }
        }
    }

    [HarmonyPatch(typeof(MixingStationInterface), "Open")]
    static class InterfaceOpenPatch
    {
        static void Postfix(MixingStationInterface __instance, MixingStation station) =>
            MkIIIInterface.OnOpen(__instance, station);
    }

    [HarmonyPatch(typeof(MixingStationInterface), "Close")]
    static class InterfaceClosePatch
    {
        static void Prefix() => MkIIIInterface.OnClose();
    }

    [HarmonyPatch(typeof(MixingStationInterface), "Update")]
    static class InterfaceUpdatePatch
    {
        /// <summary>
        /// Shared by every interface instance, so the throttle is global rather than per station.
        /// </summary>
        static float _next;
        static void Postfix(MixingStationInterface __instance)
        {
            if (!MkIIIInterface.ActiveFor(__instance.Station) || Time.unscaledTime < _next) return;
            // At unscaled time 10.0 the next refresh is allowed at 10.25, so this gives at most
            // about four refreshes a second, and changes to the time scale do not slow it.
            _next = Time.unscaledTime + 0.25f;
            MkIIIInterface.Refresh();
        }
    }
}
