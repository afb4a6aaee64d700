using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Instancing;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.AI;

namespace MixingStationMkIII
{
    /// <summary>
    /// Where the Krystal Ship stands in the woods by Suburbia's park, whether that spot is used instead
    /// of the old RV, and the trees, walking space and other mods' parts that have to make room for it.
    /// </summary>
    internal static class RvSpot
    {
        /// <summary>Where the ship stands in the woods, and which way it faces.</summary>
        public static Vector3 WoodsPosition = new(89.10f, 4.25f, -135.80f);
        /// <summary>
        /// Degrees about the vertical axis.
        /// </summary>
        public static float WoodsYaw = 180f;

        /// <summary>The names of the ship object and of its door.</summary>
        public const string WoodsShipName = "SM Krystal Ship (Cap'n Cook, Suburbia)";
        public const string WoodsDoorName = "SM Krystal Ship Door";

        // The ship's footprint in its own space: centre on (x, z) and half extents.
        private static readonly Vector2 FootCentre = new(0.21f, -0.12f);
        /// <summary>
        /// The footprint measures 12.4 by 5.0 around its centre.
        /// </summary>
        private static readonly Vector2 FootHalf = new(6.2f, 2.5f);

        // How far round the footprint, and round the door, trees are cleared.
        private const float TreeMargin = 2.6f;
        /// <summary>
        /// With the margin, trees are cleared out to 8.8 by 5.1 half extents. The door clearance is
        /// a flat x/z radius.
        /// </summary>
        private const float DoorClearance = 3.5f;

        /// <summary>
        /// Null until first read, then cached for the session.
        /// </summary>
        private static bool? _active;

        /// <summary>Whether the ship stands in the woods; decided once, from the config or the installed mods.</summary>
        public static bool Active
        {
            get
            {
                if (!_active.HasValue)
                    _active = Detect();
                return _active.Value;
            }
        }

        /// <summary>
        /// Passing null makes the next read of Active run detection again.
        /// </summary>
        internal static void ForTest(bool? active)
        {
            _active = active;
        }

        private static bool Detect()
        {
            // A missing setting counts as Auto. Matching is trimmed and case-insensitive. The
            // woods prefixes are checked first, so "Park RV" chooses the woods.
            string setting = (ModConfig.CapnCookSpot ?? "Auto").Trim().ToLowerInvariant();
            if (setting.StartsWith("wood") || setting.StartsWith("suburb") || setting.StartsWith("park"))
            {
                Mod.Log.Msg("Cap'n Cook: the Krystal Ship stands in the woods by Suburbia's park (set in the config).");
                return true;
            }
            // Anything else, Auto included, falls through to mod detection.
            if (setting.Contains("rv") || setting.StartsWith("old"))
                return false;

            // Left on Auto, the woods are used only when another mod already claims the old RV.
            bool vanMod = false;
            try
            {
                foreach (MelonBase melon in MelonBase.RegisteredMelons)
                {
                    string name = melon?.Info?.Name ?? "";
                    string assembly = melon?.MelonAssembly?.Assembly?.GetName().Name ?? "";
                    // A mod matches by its display name or its assembly name.
                    if (name.Equals("RVRepairVan", StringComparison.OrdinalIgnoreCase)
                        || assembly.Equals("RVRepairVan", StringComparison.OrdinalIgnoreCase))
                    {
                        vanMod = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Mod.Log.Warning($"Cap'n Cook: couldn't list the loaded mods ({ex.Message}).");
            }

            if (!vanMod)
            {
                try
                {
                    string mods = MelonEnvironment.ModsDirectory;
                    // Searches subfolders too, so the DLL only has to be present in the mods
                    // folder, not loaded.
                    vanMod = Directory.Exists(mods)
                        && Directory.EnumerateFiles(mods, "RVRepairVan.dll", SearchOption.AllDirectories).Any();
                }
                catch
                {
                    // An unreadable mods folder counts as no van mod.
                }
            }

            if (vanMod)
                Mod.Log.Msg("Cap'n Cook: RVRepairVan is installed, so the old RV is left to it; the Krystal Ship stands in the woods by Suburbia's park.");
            return vanMod;
        }

        /// <summary>Whether a world point lies on the ship's footprint, widened by <paramref name="margin"/>.</summary>
        private static bool OnFootprint(Vector3 point, Vector3 pos, Quaternion rot, float margin)
        {
            // Moves the point into the ship's own space. Height is ignored. Example: at yaw 0 with
            // margin 2.6, a point 8 m along x is inside, since |8 − 0.21| = 7.79 < 8.8.
            Vector3 local = Quaternion.Inverse(rot) * (point - pos);
            return Mathf.Abs(local.x - FootCentre.x) < FootHalf.x + margin
                && Mathf.Abs(local.z - FootCentre.y) < FootHalf.y + margin;
        }

        /// <summary>
        /// Removes the terrain trees on and around the ship and before its door, then the instanced
        /// trees drawn in the same place.
        /// </summary>
        public static void ClearTrees(Vector3 pos, Quaternion rot, Vector3 door)
        {
            try
            {
                // Only the first terrain whose x/z bounds hold the ship is cleared. If no terrain
                // holds it, nothing is felled.
                Terrain terrain = Terrain.activeTerrains
                    .FirstOrDefault(t => t != null && t.terrainData != null && Covers(t, pos));
                if (terrain == null)
                    return;

                TerrainData data = terrain.terrainData;
                Vector3 origin = terrain.transform.position;
                Il2CppStructArray<TreeInstance> trees = data.treeInstances;
                var kept = new List<TreeInstance>(trees.Length);
                int felled = 0;

                foreach (TreeInstance tree in trees)
                {
                    // Tree positions are stored as 0–1 fractions of the terrain. Example: (0.5, 0,
                    // 0.25) on a 1000×600×1000 terrain at the origin is (500, 0, 250).
                    Vector3 world = origin + Vector3.Scale(tree.position, data.size);
                    var fromDoor = new Vector2(world.x - door.x, world.z - door.z);
                    if (OnFootprint(world, pos, rot, TreeMargin) || fromDoor.magnitude < DoorClearance)
                        felled++;
                    else
                        kept.Add(tree);
                }

                // When no terrain tree falls, the instanced trees are left untouched as well.
                if (felled == 0)
                    return;

                var remaining = new Il2CppStructArray<TreeInstance>(kept.Count);
                for (int i = 0; i < kept.Count; i++)
                    remaining[i] = kept[i];
                // The array is replaced whole, and Flush pushes the change to rendering.
                data.treeInstances = remaining;
                terrain.Flush();

                int drawn = FellDrawnTrees(pos, rot, door);
                Mod.Log.Msg($"Cap'n Cook: {felled} tree(s) felled for the Krystal Ship ({drawn} drawn).");
            }
            catch (Exception ex)
            {
                Mod.Log.Warning($"Cap'n Cook: clearing the trees failed ({ex.Message}).");
            }
        }

        /// <summary>
        /// Hides the instanced trees in the same space by moving their pixels in the position
        /// textures far below ground and zeroing their alpha. Each texture is handled once.
        /// </summary>
        private static int FellDrawnTrees(Vector3 pos, Quaternion rot, Vector3 door)
        {
            int felled = 0;
            var instances = UnityEngine.Object.FindObjectOfType<InstancingManager>()?.BackedInstanceObjects;
            // Textures are keyed by native pointer, so one shared by several instance objects is
            // edited and counted once.
            var handled = new HashSet<nint>();

            for (int i = 0; instances != null && i < instances.Count; i++)
            {
                InstanceObjectData instance = instances[i];
                Texture2D texture = instance?.PositionData;
                // Unreadable textures are skipped because GetPixels needs read access.
                if (texture == null || !texture.isReadable || !handled.Add(texture.Pointer))
                    continue;

                Il2CppStructArray<Color> pixels = texture.GetPixels();
                // Only the first InstanceCount pixels are read, and never more than the texture
                // holds.
                int count = Math.Min(instance.InstanceCount, pixels.Length);
                bool changed = false;

                for (int j = 0; j < count; j++)
                {
                    Color pixel = pixels[j];
                    // Pixels with alpha at or below zero are skipped. This includes ones felled
                    // earlier, so a rerun doesn't count them again.
                    if (pixel.a <= 0f)
                        continue;

                    var point = new Vector3(pixel.r, pixel.g, pixel.b);
                    bool nearDoor = new Vector2(point.x - door.x, point.z - door.z).magnitude < DoorClearance;
                    if (!OnFootprint(point, pos, rot, TreeMargin) && !nearDoor)
                        continue;

                    // Keeps x and z, and sinks y to −1000 with alpha 0, so a later pass skips this
                    // pixel.
                    pixels[j] = new Color(pixel.r, -1000f, pixel.b, 0f);
                    changed = true;
                    felled++;
                }

                if (changed)
                {
                    texture.SetPixels(pixels);
                    // Uploads the edited pixels without rebuilding mipmaps.
                    texture.Apply(false);
                }
            }

            return felled;
        }

        private static bool Covers(Terrain t, Vector3 p)
        {
            Vector3 origin = t.transform.position;
            Vector3 size = t.terrainData.size;
            return p.x >= origin.x && p.x <= origin.x + size.x
                && p.z >= origin.z && p.z <= origin.z + size.z;
        }

        /// <summary>
        /// Carves the ship's body out of the navmesh with a stationary box obstacle a little smaller
        /// than the footprint, so that walkers go round the hull.
        /// </summary>
        public static void Carve(GameObject ship)
        {
            try
            {
                var holder = new GameObject("SM Krystal Ship NavMesh Obstacle");
                holder.transform.SetParent(ship.transform, false);
                // Raised by half the 2.4 height, so the box spans 0 to 2.4 in the ship's space.
                holder.transform.localPosition = new Vector3(FootCentre.x, 1.2f, FootCentre.y);

                var obstacle = holder.AddComponent<NavMeshObstacle>();
                obstacle.shape = NavMeshObstacleShape.Box;
                // Example: 12.4 − 0.4 = 12.0 wide and 5.0 − 0.6 = 4.4 deep, just inside the hull.
                obstacle.size = new Vector3(FootHalf.x * 2f - 0.4f, 2.4f, FootHalf.y * 2f - 0.6f);
                obstacle.carving = true;
                // The obstacle carves only once it stops moving.
                obstacle.carveOnlyStationary = true;
            }
            catch (Exception ex)
            {
                Mod.Log.Warning($"Cap'n Cook: the ship's walk-round obstacle failed ({ex.Message}).");
            }
        }

        /// <summary>Destroys every part another van mod hung under the ship.</summary>
        public static void StripOtherMods(GameObject ship)
        {
            int removed = 0;
            // Searches inactive parts too, from a snapshot, and never the ship itself.
            foreach (Transform part in ship.GetComponentsInChildren<Transform>(true).ToList())
            {
                if (part != null && part.gameObject != ship
                    && part.name.StartsWith("RVRepairVan", StringComparison.OrdinalIgnoreCase))
                {
                    UnityEngine.Object.Destroy(part.gameObject);
                    removed++;
                }
            }

            if (removed > 0)
                Mod.Log.Msg($"Cap'n Cook: {removed} RVRepairVan part(s) left off the Krystal Ship.");
        }
    }
}
