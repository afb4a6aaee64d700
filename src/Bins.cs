using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI.Shop;
using ModelFile = MixingStationMkIII.Model.ModelFile;

namespace MixingStationMkIII;

// reshape a bonus bin before the game initialises it, and set it up afterwards
[HarmonyPatch(typeof(TrashContainerItem), "InitializeGridItem")]
internal static class TrashBinInitPatch
{
    /// <summary>
    /// Runs before InitializeGridItem, so the footprint is already stretched when the game
    /// initialises the item. A null instance or a non-bonus id gets no spec and leaves the trash
    /// can untouched.
    /// </summary>
    private static void Prefix(TrashContainerItem __instance, ItemInstance instance)
    {
        BinSpec spec = TrashBins.Get(instance?.ID);
        if (spec != null)
        {
            TrashBins.PrepareShape(__instance.gameObject, spec);
        }
    }

    private static void Postfix(TrashContainerItem __instance, ItemInstance instance)
    {
        BinSpec spec = TrashBins.Get(instance?.ID);
        if (spec != null)
        {
            TrashBins.Setup(__instance, spec);
        }
    }
}

// Bonus bins: trash cans with a bigger footprint and a bigger appetite.
// Each one is registered as a clone of the trash can, then reshaped when placed:
// the footprint is stretched, its own model is built, and the colliders, detection
// area, bag drop, access points and trash pile are refitted to the new size.
internal static class TrashBins
{
    public const string SourceId = "trashcan"; // the trash can we duplicate

    // the original trash can's pile radius and the height band of its contents
    private const float PileRadius = 0.35133f;
    /// <summary>
    /// Setup maps MinY onto FloorY and MaxY onto TopY when it stretches the can vertically.
    /// </summary>
    private const float MinY = 0.09f;
    private const float MaxY = 0.893f;

    /// <summary>
    /// The floor slab's top, 0.20 + 0.08 / 2 = 0.24, matches FloorY, so the lowest point of the
    /// contents rests on it.
    /// </summary>
    public static readonly BinSpec Large = new()
    {
        Id = "largetrashbin",
        Name = "Large Trash Bin",
        Key = "LargeTrashBin",
        Icon = "trashbin_large_icon.png",
        FallbackRank = ERank.Peddler,
        Description = "A wheeled dumpster-style bin. Holds much more than any ol' trash bin.",
        Model = new ModelFile("trashbin_large.bin", "Large Trash Bin"),
        Tiles = 3,
        CenterX = 0f,
        CenterZ = 0f,
        HalfX = 0.56f,
        HalfZ = 0.37f,
        FloorY = 0.24f,
        TopY = 1.04f,
        Height = 1.1f,
        Colliders = new (UnityEngine.Vector3 Center, UnityEngine.Vector3 Size)[]
        {
            (new(0f, 0.20f, 0f), new(1.12f, 0.08f, 0.76f)), // floor slab (under the dip)
            (new(0f, 0.63f, 0.405f), new(1.28f, 0.95f, 0.05f)), // front
            (new(0f, 0.63f, -0.405f), new(1.28f, 0.95f, 0.05f)), // back
            (new(0.595f, 0.63f, 0f), new(0.05f, 0.95f, 0.86f)), // right
            (new(-0.595f, 0.63f, 0f), new(0.05f, 0.95f, 0.86f)), // left
            (new(0f, 1.58f, -0.42f), new(1.34f, 0.94f, 0.06f)), // lid
        },
        BagSpawn = new UnityEngine.Vector3(0f, 0.5f, 0.8f), // on the ground, in front of the bin
    };

    /// <summary>
    /// The opening sits off-centre over the body (CenterX -0.41), beside the crusher tank at +0.53;
    /// the pile, contents and flies follow CenterX and CenterZ.
    /// </summary>
    public static readonly BinSpec Compactor = new()
    {
        Id = "industrialtrashcompactor",
        Name = "Industrial Trash Compactor",
        Key = "TrashCompactor",
        Icon = "trashcompactor_icon.png",
        FallbackRank = ERank.Bagman,
        Description = "A heavy-duty compactor that crushes trash down to a fraction of its size allowing it to hold a crazy amount of trash for all your needs.",
        Model = new ModelFile("trashcompactor.bin", "Industrial Trash Compactor"),
        Tiles = 4,
        CenterX = -0.41f,
        CenterZ = -0.03f,
        HalfX = 0.45f,
        HalfZ = 0.31f,
        FloorY = 0.56f,
        TopY = 1.06f,
        Height = 1.6f,
        Colliders = new (UnityEngine.Vector3 Center, UnityEngine.Vector3 Size)[]
        {
            (new(-0.43f, 0.275f, 0f), new(1.06f, 0.55f, 0.88f)), // body slab (0..0.55)
            (new(-0.43f, 0.825f, 0.4f), new(1.06f, 0.55f, 0.08f)), // body front
            (new(-0.43f, 0.925f, -0.4f), new(1.06f, 0.75f, 0.08f)), // body back
            (new(-0.92f, 0.875f, 0f), new(0.08f, 0.65f, 0.88f)), // body left
            (new(0.06f, 0.875f, 0f), new(0.08f, 0.65f, 0.88f)), // body right (at the seam)
            (new(0.53f, 0.79f, 0f), new(0.86f, 1.58f, 0.88f)), // crusher tank
        },
        BagSpawn = new UnityEngine.Vector3(0.5f, 0.5f, 0.8f),
    };

    public static readonly BinSpec[] All = { Large, Compactor };

    /// <summary>
    /// Keyed by the Il2Cpp object pointer so FitPile can still find the spec when the item has no
    /// instance id.
    /// </summary>
    private static readonly Dictionary<nint, BinSpec> SpecByRoot = new();

    private const string PileName = "SM Trash Pile";
    /// <summary>
    /// A disc scaled by size / DiscRadius gets a radius of size.
    /// </summary>
    private const float DiscRadius = 0.49f; // radius of the trash can's pile mesh

    // ---- trash pile ----

    // replace the trash can's single pile with a spread of piles covering the bin's
    // floor (a grid plus a ring along the walls), cloned from the original pile mesh;
    // the spread follows the original's height and visibility
    public static void FitPile(TrashContainerVisuals vis)
    {
        try
        {
            TrashContainerItem item = vis?.GetComponentInParent<TrashContainerItem>();
            if (item == null)
            {
                return;
            }
            BinSpec spec = Get(item.ItemInstance?.ID);
            // Falls back to the spec Setup recorded for this object when the item has no instance
            // id.
            if (spec == null && !SpecByRoot.TryGetValue(item.Pointer, out spec))
            {
                return;
            }

            UnityEngine.Transform root = item.transform;
            UnityEngine.Transform source = vis.VisualsContainer ?? root.Find("Trash Can/Contents/Trash pile");
            if (source == null)
            {
                return;
            }

            // The pile is built once per object; later calls only resync its visibility and
            // height.
            UnityEngine.Transform pile = root.Find(PileName);
            if (pile == null)
            {
                UnityEngine.MeshRenderer template = source.GetComponentsInChildren<UnityEngine.MeshRenderer>(true)
                    .FirstOrDefault(r => r.GetComponent<UnityEngine.MeshFilter>()?.sharedMesh != null);
                if (template == null)
                {
                    return;
                }

                // This is the template's rotation relative to the root. The holder sits at
                // identity under the root, so the discs keep the original pile's orientation.
                UnityEngine.Quaternion baseRotation =
                    UnityEngine.Quaternion.Inverse(root.rotation) * template.transform.rotation;
                UnityEngine.GameObject holder = new(PileName) { layer = template.gameObject.layer };
                holder.transform.SetParent(root, false);
                pile = holder.transform;

                // Large: 0.37 * 1.05 = 0.3885, capped to 0.33. Compactor: 0.31 * 1.05 = 0.3255.
                float radius = Math.Min(spec.HalfZ * 1.05f, 0.33f);
                // Discs are spaced 1.5 radii apart, so they overlap. Large: 1.12 / 0.495 rounds up
                // to 3 columns and 0.74 / 0.495 to 2 rows, six discs; the Compactor gets 2 by 2.
                int cols = Math.Max(1, (int)Math.Ceiling(2f * spec.HalfX / (radius * 1.5f)));
                int rows = Math.Max(1, (int)Math.Ceiling(2f * spec.HalfZ / (radius * 1.5f)));
                // string.GetHashCode is randomised per process on .NET 6, so the spin angles
                // repeat within a session but differ between launches.
                System.Random rng = new(spec.Id.GetHashCode());

                void AddDisc(int index, float x, float y, float z, float size)
                {
                    UnityEngine.GameObject disc = new("Pile " + index) { layer = holder.layer };
                    disc.transform.SetParent(pile, false);
                    disc.transform.localPosition = new UnityEngine.Vector3(x, y, z);
                    disc.transform.localRotation =
                        UnityEngine.Quaternion.AngleAxis((float)rng.NextDouble() * 360f, UnityEngine.Vector3.up) *
                        baseRotation;
                    disc.transform.localScale = UnityEngine.Vector3.one * (size / DiscRadius);
                    disc.AddComponent<UnityEngine.MeshFilter>().sharedMesh =
                        template.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
                    disc.AddComponent<UnityEngine.MeshRenderer>().sharedMaterials = template.sharedMaterials;
                }

                // the grid over the whole floor
                int n = 0;
                for (int col = 0; col < cols; col++)
                {
                    for (int row = 0; row < rows; row++)
                    {
                        // The outer discs sit 0.75 radii in from the walls. Large: -0.56 + 0.2475
                        // = -0.3125, stepping by (1.12 - 0.495) / 2 = 0.3125, giving -0.3125, 0
                        // and 0.3125.
                        float x = cols == 1
                            ? 0f
                            : -spec.HalfX + radius * 0.75f + col * (2f * spec.HalfX - 1.5f * radius) / (cols - 1);
                        float z = rows == 1
                            ? 0f
                            : -spec.HalfZ + radius * 0.75f + row * (2f * spec.HalfZ - 1.5f * radius) / (rows - 1);
                        // Heights cycle through 0, 0.006 and 0.012 so overlapping discs don't
                        // z-fight.
                        AddDisc(n, x, n % 3 * 0.006f, z, radius);
                        n++;
                    }
                }

                // smaller piles filling the corners and the middle of the long walls
                float edge = radius * 0.55f;
                // Rim discs are 0.55 radii in size and centred 0.7 of that in from the walls. They
                // cover the four corners plus the middle of the front and back walls, six in all.
                List<(float X, float Z)> rim = new();
                foreach (float sx in new[] { -1f, 1f })
                {
                    foreach (float sz in new[] { -1f, 1f })
                    {
                        rim.Add((sx * (spec.HalfX - edge * 0.7f), sz * (spec.HalfZ - edge * 0.7f)));
                    }
                }
                foreach (float sz in new[] { -1f, 1f })
                {
                    rim.Add((0f, sz * (spec.HalfZ - edge * 0.7f)));
                }
                foreach ((float x, float z) in rim)
                {
                    int index = n++;
                    // Rim discs sit 0.01 below the grid with a smaller stagger, so the grid covers
                    // them where they overlap.
                    AddDisc(index, x, -0.01f + n % 3 * 0.004f, z, edge);
                }

                // the original pile stays hidden for good
                foreach (UnityEngine.Renderer r in source.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    r.enabled = false;
                    // forceRenderingOff keeps the renderer hidden even if something turns enabled
                    // back on.
                    r.forceRenderingOff = true;
                }
            }

            // Runs on every call, so the pile follows the original's visibility and height each
            // time FitPile runs.
            pile.gameObject.SetActive(source.gameObject.activeInHierarchy);
            // Only the height is taken from the original pile; x and z stay on the bin's centre.
            float y = root.InverseTransformPoint(source.position).y;
            pile.localPosition = new UnityEngine.Vector3(spec.CenterX, y, spec.CenterZ);
            pile.localRotation = UnityEngine.Quaternion.identity;
        }
        catch (Exception e)
        {
            Mod.Log.Warning($"Trash pile: {e.Message}");
        }
    }

    // the bonus bin with this item id, if any
    public static BinSpec Get(string id) =>
        id != null ? All.FirstOrDefault(s => s.Id == id) : null;

    // ---- registration & shops ----

    // grab the source item once the game's registry is up, and register each bonus bin
    // as a clone of it with its own id, name, description, icon, price and rank,
    // through ModItems like the other bonus items
    public static void EnsureRegistered()
    {
        // Before the registry exists nothing is registered; a later call does the work.
        if (Singleton<Registry>.Instance == null)
        {
            return;
        }

        BuildableItemDefinition source = Registry.GetItem(SourceId)?.TryCast<BuildableItemDefinition>(); // the trash can
        foreach (BinSpec spec in All)
        {
            try
            {
                // An id that is already registered is only looked up, so repeated calls never
                // register it twice.
                if (Registry.ItemExists(spec.Id))
                {
                    spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<BuildableItemDefinition>();
                    continue;
                }

                if (source == null)
                {
                    Mod.Log.Warning($"{spec.Name}: the trash can wasn't found; not registered.");
                    continue;
                }

                // The rank comes from the config keys <Key>Rank and <Key>RankTier, such as
                // LargeTrashBinRank, with FallbackRank passed alongside.
                spec.Def = ModItems.Register(
                    source, spec.Id, spec.Name, spec.Description, spec.Icon, spec.Price,
                    ModItems.Rank(ModConfig.Str(spec.Key + "Rank"), ModConfig.Int(spec.Key + "RankTier"),
                        spec.FallbackRank));
            }
            catch (Exception e)
            {
                Mod.Log.Error($"Failed to register {spec.Name}: {e}");
            }
        }
    }

    // one shop listing per bonus bin (same category as the trash can)
    public static void AddShopListings(ShopInterface shop)
    {
        EnsureRegistered();
        foreach (BinSpec spec in All)
        {
            try
            {
                ModItems.AddListing(shop, spec.Def, SourceId, spec.Price);
            }
            catch (Exception e)
            {
                Mod.Log.Error($"Failed to add the {spec.Name} listing: {e}");
            }
        }
    }

    // ---- setup ----

    // stretch the footprint to the bin's tile count
    public static void PrepareShape(UnityEngine.GameObject root, BinSpec spec) =>
        Footprint.Stretch(root, spec.Tiles, spec.Name);

    // hide the trash can's own renderers, build the bin's model, and size the
    // bounds and outline to the new footprint and height
    public static void BuildVisual(UnityEngine.Transform root, BinSpec spec)
    {
        UnityEngine.Transform vanilla = root.Find("Trash Can/trash can");
        if (vanilla != null)
        {
            foreach (UnityEngine.Renderer r in vanilla.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                r.enabled = false;
            }
        }

        spec.Model.Build(root);
        UnityEngine.Transform holder = root.Find(ModelFile.ChildName);
        if (holder != null)
        {
            holder.localPosition = new UnityEngine.Vector3(0f, 0.004f, 0f);
        }

        // Large: half is 1.5, so the bounds are 1.45 wide. Compactor: half is 2, so 1.95 wide.
        // Bounds and outline are centred at half the height.
        float half = spec.Tiles * 0.5f;
        UnityEngine.Transform bounds = root.Find("Bounds");
        if (bounds != null)
        {
            bounds.localPosition = new UnityEngine.Vector3(0f, spec.Height / 2f, 0f);
            bounds.localScale = new UnityEngine.Vector3(half - 0.05f, spec.Height, 0.95f);
        }
        UnityEngine.Transform outline = root.Find("OutlineRenderer");
        if (outline != null)
        {
            outline.localPosition = new UnityEngine.Vector3(0f, spec.Height / 2f, 0f);
            outline.localScale = new UnityEngine.Vector3(half * 0.95f, spec.Height / 2f, 0.95f);
        }
    }

    // the placement ghost: reshaped and modelled like the real bin, without the trash contents
    public static void ApplyToGhost(UnityEngine.GameObject ghost, BinSpec spec)
    {
        PrepareShape(ghost, spec);
        BuildVisual(ghost.transform, spec);
        UnityEngine.Transform contents = ghost.transform.Find("Trash Can/Contents");
        if (contents != null)
        {
            contents.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Runs once per object life. Each refit step is skipped when its child is missing; an
    /// exception stops the remaining steps and is logged.
    /// </summary>
    public static void Setup(TrashContainerItem item, BinSpec spec)
    {
        try
        {
            UnityEngine.Transform tf = item.transform;
            // The collider holder doubles as the set-up marker, so its name must match the one
            // created below.
            if (tf.Find("SM Bin Colliders") != null)
            {
                return; // already set up this object's life (pool reuse)
            }

            PrepareShape(tf.gameObject, spec);
            BuildVisual(tf, spec);
            float half = spec.Tiles * 0.5f;
            UnityEngine.Transform can = tf.Find("Trash Can/trash can");

            // the trash can's own colliders go; the new boxes take over on the model's layer
            int layer = 0;
            if (can != null)
            {
                foreach (UnityEngine.Collider col in can.GetComponentsInChildren<UnityEngine.Collider>(true))
                {
                    layer = col.gameObject.layer; // capture the model's own layer before the vanilla colliders go
                    col.enabled = false;
                }
            }
            UnityEngine.GameObject colliders = new("SM Bin Colliders") { layer = layer };
            colliders.transform.SetParent(tf, false);
            // one box per piece (floor slab, walls, lid or tank)
            foreach ((UnityEngine.Vector3 center, UnityEngine.Vector3 size) in spec.Colliders)
            {
                UnityEngine.BoxCollider box = colliders.AddComponent<UnityEngine.BoxCollider>();
                box.center = center;
                box.size = size;
            }

            // stretch the original can (contents and detection area) over the bin's opening,
            // mapping its contents' height band onto the bin's floor-to-rim range
            UnityEngine.Transform body = tf.Find("Trash Can");
            if (body != null)
            {
                // Large: 0.56 * 0.97 / 0.35133 = 1.546 wide, and 0.37 * 0.97 / 0.35133 = 1.022
                // deep.
                float scaleX = spec.HalfX * 0.97f / PileRadius;
                float scaleZ = spec.HalfZ * 0.97f / PileRadius;
                // Large: 0.80 / 0.803 = 0.996. Compactor: 0.50 / 0.803 = 0.623.
                float scaleY = (spec.TopY - spec.FloorY) / (MaxY - MinY);
                body.localScale = new UnityEngine.Vector3(scaleX, scaleY, scaleZ);
                // Shifted down by MinY * scaleY so the lowest point of the contents lands on
                // FloorY. Large: 0.24 - 0.09 * 0.996 = 0.150.
                body.localPosition = new UnityEngine.Vector3(spec.CenterX, spec.FloorY - MinY * scaleY, spec.CenterZ);

                UnityEngine.Transform detectionArea = body.Find("Contents/DetectionArea");
                UnityEngine.SphereCollider detection = detectionArea?.GetComponent<UnityEngine.SphereCollider>();
                if (detection != null)
                {
                    detectionArea.localPosition = UnityEngine.Vector3.zero;
                    // the local radius is divided by the sphere's largest world scale so the
                    // reach stays the same however the can is stretched
                    UnityEngine.Vector3 ws = detectionArea.lossyScale;
                    float worldScale = Math.Max(Math.Abs(ws.x), Math.Max(Math.Abs(ws.y), Math.Abs(ws.z)));
                    // Large: 0.37 + 0.12 = 0.49. If the 1.546 stretch is the only scale, the local
                    // radius becomes 0.317.
                    float reach = Math.Min(spec.HalfX, spec.HalfZ) + 0.12f;
                    detection.center = UnityEngine.Vector3.zero;
                    // The 0.0001 floor avoids dividing by zero on a collapsed scale.
                    detection.radius = reach / Math.Max(0.0001f, worldScale);
                }
            }

            UnityEngine.Transform flies = tf.Find("Flies");
            if (flies != null)
            {
                flies.localPosition = new UnityEngine.Vector3(spec.CenterX, spec.TopY, spec.CenterZ); // just above the rim
            }

            TrashContainer container = item.Container ?? tf.GetComponent<TrashContainer>();
            if (container != null)
            {
                container.TrashCapacity = spec.Capacity;
                if (container.TrashBagDropLocation != null)
                {
                    container.TrashBagDropLocation.localPosition = spec.BagSpawn; // where a full bin spits its bag
                }
            }

            // The same spot is set on both the container's drop location and this marker.
            UnityEngine.Transform bagSpawn = tf.Find("TrashBagSpawn");
            if (bagSpawn != null)
            {
                bagSpawn.localPosition = spec.BagSpawn;
            }

            // access points move out to the new sides so npcs walk up to the bin
            UnityEngine.Transform access = tf.Find("AccessPoints");
            if (access != null)
            {
                for (int i = 0; i < access.childCount; i++)
                {
                    UnityEngine.Transform p = access.GetChild(i);
                    UnityEngine.Vector3 lp = p.localPosition;
                    if (UnityEngine.Mathf.Abs(lp.x) > 0.01f) // a side marker
                    {
                        // Large: ±(1.5 / 2 + 0.35) = ±1.1. Compactor: ±1.35. Markers within 0.01
                        // of the centre on both axes stay put.
                        p.localPosition = new UnityEngine.Vector3(
                            UnityEngine.Mathf.Sign(lp.x) * (half / 2f + 0.35f), lp.y, lp.z);
                    }
                    else if (UnityEngine.Mathf.Abs(lp.z) > 0.01f) // front/back markers centred on the mouth
                    {
                        p.localPosition = new UnityEngine.Vector3(
                            spec.CenterX, lp.y, UnityEngine.Mathf.Sign(lp.z) * 0.85f);
                    }
                }
            }

            UnityEngine.Transform obstacle = tf.Find("Obstacle");
            UnityEngine.AI.NavMeshObstacle meshObstacle = obstacle?.GetComponent<UnityEngine.AI.NavMeshObstacle>();
            if (meshObstacle != null)
            {
                // Matches the bounds: half - 0.05 wide and 0.95 deep, with the height unchanged.
                meshObstacle.size = new UnityEngine.Vector3(half - 0.05f, meshObstacle.size.y, 0.95f);
            }

            // Recorded before FitPile, which falls back to this map when the item has no instance
            // id.
            SpecByRoot[item.Pointer] = spec;
            foreach (TrashContainerVisuals vis in tf.GetComponentsInChildren<TrashContainerVisuals>(true))
            {
                FitPile(vis);
            }
            Mod.Log.Msg($"{spec.Name} ready: holds {spec.Capacity} trash, {spec.Tiles}x2 footprint.");
        }
        catch (Exception e)
        {
            Mod.Log.Error($"{spec.Name} setup failed: {e}");
        }
    }
}
