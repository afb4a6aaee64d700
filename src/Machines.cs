using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using HarmonyLib;

namespace MixingStationMkIII
{
    /// <summary>
    /// Registry of live Machine instances, keyed by the native pointer of the
    /// underlying MixingStation. Also holds pending (deferred) loads that the
    /// Harmony load-hook has captured before the station object exists.
    /// </summary>
    internal static class Machines
    {
        /// <summary>
        /// Keyed by the native pointer, so a lookup matches the same station whichever managed
        /// wrapper is passed in.
        /// </summary>
        private static readonly Dictionary<IntPtr, Machine> ByStation
            = new Dictionary<IntPtr, Machine>();

        /// <summary>GUID-keyed pending loads whose station object does not exist yet.</summary>
        public static readonly Dictionary<string, string> PendingLoad
            = new Dictionary<string, string>();

        /// <summary>
        /// Live view of the dictionary: a caller that can add or remove machines while iterating
        /// must copy it first.
        /// </summary>
        public static IEnumerable<Machine> All => ByStation.Values;

        public static Machine Get(MixingStation station)
        {
            if (station == null) { return null; }
            // A station that was never registered yields null, which is how vanilla stations are
            // told apart.
            return ByStation.TryGetValue(station.Pointer, out var m) ? m : null;
        }

        /// <summary>
        /// Station must not be null. The guid is used only when the machine is created; an existing
        /// machine keeps its own.
        /// </summary>
        public static Machine GetOrCreate(MixingStation station, string guid)
        {
            var existing = Get(station);
            if (existing != null) { return existing; }
            var m = new Machine(station, guid);
            ByStation[station.Pointer] = m;
            return m;
        }

        public static void Remove(MixingStation station)
        {
            if (station == null) { return; }
            ByStation.Remove(station.Pointer);
        }

        public static void Clear()
        {
            // Pending loads are dropped too, so records captured for one save are never applied in
            // a later session.
            ByStation.Clear();
            PendingLoad.Clear();
        }

        /// <summary>Drop entries whose native object has been destroyed or unloaded.</summary>
        public static void Prune()
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var dead = ByStation
                .Where(kv => kv.Value.Station == null || kv.Value.Station.WasCollected)
                .Select(kv => kv.Key)
                .ToList();
            foreach (var k in dead) { ByStation.Remove(k); }
        }
    }

    /// <summary>Shows MkIII stations under their own name in management views.</summary>
    [HarmonyPatch(typeof(MixingStation), "GetManagementName")]
    internal static class ManagementNamePatch
    {
        private static void Postfix(MixingStation __instance, ref string __result)
        {
            // Only registered stations are renamed; vanilla stations keep the game's name.
            if (Machines.Get(__instance) != null)
            {
                __result = MkIIIItem.DisplayName;
            }
        }
    }

    /// <summary>
    /// Captures MkIII load records, keyed by station GUID, before
    /// MixingStationLoader runs so they are available once the station exists.
    /// </summary>
    [HarmonyPatch(typeof(MixingStationLoader), "Load", new Type[] { typeof(DynamicSaveData) })]
    internal static class MixingStationLoaderPatch
    {
        // Takes the first "GUID" string value from the BaseData JSON text.
        private static readonly System.Text.RegularExpressions.Regex GuidRx =
            new System.Text.RegularExpressions.Regex("\"GUID\"\\s*:\\s*\"([^\"]+)\"");

        private static void Prefix(Il2CppScheduleOne.Persistence.Datas.DynamicSaveData data)
        {
            try
            {
                if (data?.AdditionalDatas == null) { return; }
                for (int i = 0; i < data.AdditionalDatas.Count; i++)
                {
                    var ad = data.AdditionalDatas[i];
                    // Other additional-data entries belong to the game or other mods and are left
                    // alone.
                    if (ad?.Name != SaveKeys.AdditionalDataName) { continue; }
                    var m = GuidRx.Match(data.BaseData ?? "");
                    // Without a GUID there is no key to store the record under, so scanning stops.
                    if (!m.Success) { break; }
                    // Runs in a prefix, so the item exists before the original Load executes.
                    MkIIIItem.EnsureRegistered();
                    // Contents are kept raw; a second record for the same GUID overwrites the
                    // first.
                    Machines.PendingLoad[m.Groups[1].Value] = ad.Contents;
                }
            }
            catch (Exception ex)
            {
                // Swallowed so a failure here never stops the original Load from running.
                Mod.Log.Error($"MkIII load hook failed: {ex}");
            }
        }
    }
}
