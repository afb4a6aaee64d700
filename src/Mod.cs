/*
 * MelonLoader entry point that wires up every feature of the mod. At start-up it loads the config
 * and applies each Harmony patch class one at a time, skipping any class named in the skip file. A
 * failing class is logged and does not stop the others. Each scene load records whether the "Main"
 * scene is active, clears the feature registries when it is not, and registers the custom items.
 * While in Main, each frame prunes and ticks the machines, updates every feature, and checks the
 * debug spawn key.
 */
using System;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;

[assembly: MelonInfo(
    typeof(MixingStationMkIII.Mod),
    "MixingStationMkIII",
    "1.2.0",
    "Sam Sample",
    null
)]
[assembly: MelonGame(null, null)]
[assembly: HarmonyDontPatchAll]

namespace MixingStationMkIII
{
    /// <summary>
    /// Entry point.
    /// </summary>
    public sealed class Mod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon; it is null before then.
        /// </summary>
        internal static MelonLogger.Instance Log;

        /// <summary>
        /// True only while the scene named "Main" is loaded; OnUpdate skips all game-side work when
        /// it is false.
        /// </summary>
        private bool _inGame;

        /// <summary>Hook classes to skip (one per line in UserData/sm_skip_hooks.txt).</summary>
        private static System.Collections.Generic.HashSet<string> SkipHooks
        {
            // The file is read again on every access, so the loop below rereads it for each patch
            // class. Lines are trimmed and blank lines dropped, and names are matched
            // case-sensitively against the simple type name. A missing file or any read error
            // gives an empty set, so nothing is skipped.
            get
            {
                string path = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "sm_skip_hooks.txt");
                try
                {
                    return System.IO.File.Exists(path)
                        ? new System.Collections.Generic.HashSet<string>(
                            System.IO.File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
                        : new System.Collections.Generic.HashSet<string>();
                }
                catch
                {
                    return new System.Collections.Generic.HashSet<string>();
                }
            }
        }

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            // This must run before the loop, which reads ModConfig.VerboseHooks.
            ModConfig.Init();
            Type[] types;
            try
            {
                types = typeof(Mod).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                // If some types fail to load, their entries in Types are null and are dropped, so
                // the classes that did load are still patched.
                types = rtle.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types)
            {
                // Only classes that carry HarmonyPatch directly count as hook classes, because
                // attribute inheritance is turned off.
                if (type.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                if (SkipHooks.Contains(type.Name))
                {
                    Log.Msg($"hook {type.Name} skipped");
                    continue;
                }
                if (ModConfig.VerboseHooks)
                {
                    Log.Msg($"hook {type.Name}");
                }
                try
                {
                    // Patching happens here because HarmonyDontPatchAll stops MelonLoader from
                    // applying patches automatically. Patching class by class means one failure
                    // does not stop the others.
                    HarmonyInstance.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.Error($"Hook {type.Name} failed: {ex.Message}");
                }
            }
            Log.Msg($"Loaded. MaxMixSteps={ModConfig.MaxMixSteps}, mix time x{ModConfig.MixTimeMultiplier:0.##}, price ${ModConfig.MachinePrice}, debug spawn {(ModConfig.EnableDebugSpawn ? ModConfig.DebugSpawnKey.ToString() : "off")}.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // The registries are cleared on every scene other than Main, the menu included.
            // Registration below runs on every scene load either way.
            _inGame = sceneName == "Main";
            if (!_inGame)
            {
                Machines.Clear();
                CustomLights.Clear();
                CustomPots.Clear();
                BunkBed.Clear();
                DealerRestock.Clear();
                DealerStation.Clear();
                DryingRackMk2.Clear();
                BrickPressMk2.Clear();
                PackagingStationMk3.Clear();
                GoldenSkateboard.Clear();
                BoostBoard.Clear();
                HoverBoards.Clear();
                TrashGrabbers.Clear();
                Heisenberg.Clear();
                CapnCook.Clear();
            }
            MkIIIItem.EnsureRegistered();
            CustomLights.EnsureRegistered();
            CustomPots.EnsureRegistered();
            BunkBed.EnsureRegistered();
            CustomSoils.EnsureRegistered();
            StationItems.EnsureRegistered();
            StorageRacks.EnsureRegistered();
            TrashBins.EnsureRegistered();
            TrashGrabbers.EnsureRegistered();
            BulkItems.EnsureRegistered();
            GoldenSkateboard.EnsureRegistered();
            BoostBoard.EnsureRegistered();
            HoverBoards.EnsureRegistered();
        }

        public override void OnUpdate()
        {
            // SelfTest runs every frame, even outside Main.
            SelfTest.Update();
            if (!_inGame)
            {
                return;
            }
            try
            {
                // Machines are pruned before they are ticked.
                Machines.Prune();
                // This one delta time is shared by every per-frame update below.
                float dt = UnityEngine.Time.deltaTime;
                // ToList() because Tick() can mutate the registry if a station
                // vanished (EnforceMinimumVersion -> Machines.Remove).
                foreach (var m in Machines.All.ToList())
                {
                    m.Tick(dt);
                    m.Visual?.Update(dt);
                }
                CustomLights.Update(dt);
                CustomPots.Update(dt);
                BunkBed.Update(dt);
                DryingRackMk2.Update(dt);
                BrickPressMk2.Update(dt);
                PackagingStationMk3.Update(dt);
                BoostBoard.Update(dt);
                SecretStock.Update();
                HoverBoards.Update(dt);
                DealerStation.Update();
                DealerRestock.Update();
                // CapnCook gets the seconds since the game loaded once the LoadManager exists and
                // reports the game loaded; otherwise it gets 0. Heisenberg below gets the same
                // value.
                CapnCook.Update(Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance != null
                    && Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.IsGameLoaded
                    ? Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.TimeSinceGameLoaded : 0f);
                HeisenbergLook.FixOtherPortraits();
                Heisenberg.Update(Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance != null
                    && Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.IsGameLoaded
                    ? Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.TimeSinceGameLoaded : 0f);
                if (ModConfig.EnableDebugSpawn && Input.KeyDown(ModConfig.DebugSpawnKey))
                {
                    DebugSpawn();
                }
            }
            catch (Exception ex)
            {
                // An exception aborts the rest of this frame's updates, and the next frame starts
                // again from the top.
                Log.Error($"Update error: {ex}");
            }
        }

        /// <summary>
        /// Registers the definition first so it exists, then adds one default instance only if it
        /// fits in the inventory; otherwise it logs a warning.
        /// </summary>
        private static void DebugSpawn()
        {
            MkIIIItem.EnsureRegistered();
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (MkIIIItem.Definition == null || inv == null)
            {
                return;
            }
            var item = MkIIIItem.Definition.GetDefaultInstance(1);
            if (!inv.CanItemFitInInventory(item, 1))
            {
                Log.Warning("Debug spawn: inventory full.");
                return;
            }
            inv.AddItemToInventory(item);
            Log.Msg("Debug spawn: added a Mixing Station MkIII to your inventory.");
        }
    }
}
