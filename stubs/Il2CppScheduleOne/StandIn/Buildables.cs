// Stand-in for the game's buildable item assets (stand-in only): the vanilla stations, storage, pot, light, bed and trash can,
// each a definition with its built prefab, carrying the child paths and components the mod reads on it.
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Trash;
using Il2CppTMPro;
using UnityEngine;
using static Il2CppScheduleOne.StandIn.Kit;

namespace Il2CppScheduleOne.StandIn
{
    public static class Buildables
    {
        static readonly Vector3 Small = new(0.2f, 0.2f, 0.2f);
        static readonly Color Grey = new(0.5f, 0.5f, 0.5f);

        static BuildableItemDefinition Def<T>(string id, string name, float price, string prefabName, out T item) where T : BuildableItem
        {
            var d = Kit.Def<BuildableItemDefinition>(id, name, price);
            item = Prefab(prefabName).AddComponent<T>();
            d.BuiltItem = item;
            return d;
        }

        public static BuildableItemDefinition MixingStation(string id, string name, float price, int maxMix, int timePerItem, bool mk2)
        {
            var d = Kit.Def<BuildableItemDefinition>(id, name, price);
            var root = Prefab(mk2 ? "MixingStationMk2" : "MixingStation");
            var st = mk2 ? root.AddComponent<MixingStationMk2>() : root.AddComponent<MixingStation>();
            d.BuiltItem = st;
            st.MaxMixQuantity = maxMix;
            st.MixTimePerItem = timePerItem;
            Footprint(root, 4, 2);
            Node(root.transform, "BuildPoint");
            var model = Node(root.transform, "Mixing Station/Mixing station");
            var main = Mesh(model, "Main", new Vector3(1.8f, 1f, 0.7f), Mat("mixing station body", Grey), Mat("mixing station metal", Color.white));
            var canvas = Node(main.transform, "Canvas", new Vector3(0.5f, 0.3f, 0.36f));
            foreach (var part in new[] { "Head", "Head/Lid", "Pole", "Pole.001" })
            {
                Mesh(model, part, Small, Mat("mixing station metal"));
                Box(model, part, Vector3.one);
            }
            Node(root.transform, "Mixing Station/Inputs");
            Node(root.transform, "Mixing Station/Output");
            st.Clock = Add<StationClock>(root.transform, "Mixing Station/Clock");
            st.IntObj = root.AddComponent<InteractableObject>();
            st.StartSound = Add<AudioSource>(root.transform, "Mixing Station/StartSound");
            // This clip is 4410 samples at 44100 Hz, a tenth of a second that holds no sound data,
            // unlike the game's recorded mixing sounds.
            st.StartSound.clip = AudioClip.Create("mixing start", 4410, 1, 44100, false);
            st.DoneSound = Add<AudioSource>(root.transform, "Mixing Station/DoneSound");
            st.DoneSound.clip = AudioClip.Create("mixing done", 4410, 1, 44100, false);
            Box(root.transform, "Mixing Station", new Vector3(2f, 1.2f, 1f));
            if (st is MixingStationMk2 m2) m2.ProgressLabel = Add<TextMeshPro>(canvas, "Progress");
            return d;
        }

        // The grow light whose light source and switch the mod reads, with its LED strips under "ledlight".
        public static BuildableItemDefinition GrowLight(string id, string name, float price, float growSpeed)
        {
            var d = Def<GrowLight>(id, name, price, name.Replace(" ", ""), out var light);
            var root = light.transform;
            light.usableLightSource = root.gameObject.AddComponent<UsableLightSource>();
            light.usableLightSource.GrowSpeedMultiplier = growSpeed;
            light.Light = root.gameObject.AddComponent<ToggleableLight>();
            Mesh(root, "ledlight/Light Bar", new Vector3(1f, 0.05f, 0.2f), Mat("grow light housing", Grey), Mat("grow light emissive", Color.white));
            Mesh(root, "ledlight/Cable", new Vector3(0.02f, 1f, 0.02f), Mat("cable", Color.black));
            var spot = Add<Light>(root, "Spot Light");
            spot.type = LightType.Spot;
            return d;
        }

        public static BuildableItemDefinition Pot(string id, string name, float price, float drainPerHour, float capacity, params SoilDefinition[] soils)
        {
            var d = Def<Pot>(id, name, price, name.Replace(" ", ""), out var pot);
            pot.AllowedSoils = soils;
            pot.MoistureCapacity = capacity;
            pot._moistureDrainPerHour = drainPerHour;
            var root = pot.transform;
            Footprint(root.gameObject, 1, 1);
            Mesh(root, "Model/Pot", new Vector3(0.5f, 0.4f, 0.5f), Mat("plastic pot", Color.black));
            var soil = Node(root, "Model/Soil Container", new Vector3(0f, 0.35f, 0f));
            foreach (var dirt in new[] { "Dirt_Flat", "Dirt_Parted" })
                Mesh(soil, dirt, new Vector3(0.45f, 0.02f, 0.45f), Mat("dirt", new Color(0.3f, 0.2f, 0.1f))).gameObject.AddComponent<MeshCollider>();
            Node(root, "Model/Moisture Display/Canvas", new Vector3(0f, 0.3f, 0.26f));
            return d;
        }

        // A bed that is an employee's home, with its storage, clipboard and briefcase.
        public static BuildableItemDefinition Bed(string id, string name, float price)
        {
            var d = Def<PlaceableStorageEntity>(id, name, price, "Bed", out var bed);
            var root = bed.transform;
            root.gameObject.AddComponent<Bed>();
            Footprint(root.gameObject, 2, 4);
            var storage = root.gameObject.AddComponent<StorageEntity>();
            storage.StorageEntityName = "Bed";
            storage.SlotCount = 8;
            storage.DisplayRowCount = 1;
            bed.StorageEntity = storage;
            Mesh(root, "singlebed/Frame", new Vector3(1f, 0.3f, 2f), Mat("metal_lightgrey_mat", new Color(0.8f, 0.8f, 0.8f)), Mat("metal light black", new Color(0.1f, 0.1f, 0.1f)));
            Mesh(root, "singlebed/Sheet", new Vector3(0.9f, 0.1f, 1.9f), Mat("bed sheet", Color.white, Texture("bed sheet")));
            Mesh(root, "singlebed/Pillow", new Vector3(0.6f, 0.1f, 0.3f), Mat("pillow", Color.white, Texture("pillow")));
            Mesh(root, "singlebed/Blanket", new Vector3(0.95f, 0.1f, 1.4f), Mat("blanket", new Color(0.3f, 0.4f, 0.6f)));
            var home = root.gameObject.AddComponent<EmployeeHome>();
            home.Storage = storage;
            home.SpecificMat_Default = Mat("blanket");
            home.SpecificMat_Botanist = Mat("blanket botanist", new Color(0.2f, 0.6f, 0.2f));
            home.SpecificMat_Chemist = Mat("blanket chemist", new Color(0.2f, 0.3f, 0.8f));
            home.SpecificMat_Packager = Mat("blanket packager", new Color(0.9f, 0.8f, 0.2f));
            home.SpecificMat_Cleaner = Mat("blanket cleaner", Grey);
            home.EmployeeSpecificMeshes = new[] { root.Find("singlebed/Blanket").GetComponent<MeshRenderer>() };
            var clip = Mesh(root, "EmployeeStuff/Clipboard", new Vector3(0.25f, 0.35f, 0.02f), Mat("clipboard", Color.white)).gameObject;
            home.Clipboard = clip;
            home.MugshotSprite = Add<SpriteRenderer>(clip.transform, "Mugshot");
            home.NameLabel = Add<TextMeshPro>(clip.transform, "Name");
            var briefcase = Mesh(root, "EmployeeStuff/Heavy duty briefcase", new Vector3(0.5f, 0.35f, 0.15f), Mat("briefcase", Color.black));
            Add<StorageEntityInteractable>(briefcase.transform, "Interaction").StorageEntity = storage;
            return d;
        }

        // A shelf unit: a placeable storage with a visualizer over one grid, its body named as the mod looks it up.
        public static BuildableItemDefinition StorageRack(string id, string name, float price, string prefabName, string body, int w, int h, int slots, int cols, int rows)
        {
            var d = Def<PlaceableStorageEntity>(id, name, price, prefabName, out var rack);
            var root = rack.transform;
            Footprint(root.gameObject, w, h);
            Node(root, "BuildPoint");
            var storage = root.gameObject.AddComponent<StorageEntity>();
            storage.StorageEntityName = name;
            storage.SlotCount = slots;
            storage.DisplayRowCount = Math.Max(1, slots / 5);
            rack.StorageEntity = storage;
            Mesh(root, body + "/Frame", new Vector3(w * 0.5f, 2f, 0.5f), Mat("metal_lightgrey_mat"), Mat("metal_mediumgrey_mat", new Color(0.5f, 0.5f, 0.5f)));
            Box(root, body + "/Frame", Vector3.one);
            var grid = Grid(root, "Stored Items/Grid", cols, rows);
            grid.transform.localPosition = new Vector3(-(cols - 1) * StorageGrid.gridSize / 2f, 0.05f, -(rows - 1) * StorageGrid.gridSize / 2f);
            Visualizer(Node(root, "Stored Items"), grid);
            return d;
        }

        // The huge closet: also its bounds, outline, interactables, navmesh obstacle and access points.
        public static BuildableItemDefinition HugeCloset(string id, string name, float price)
        {
            var d = StorageRack(id, name, price, "StorageCloset_Huge", "Storage Rack Mk2 (Huge)", 4, 2, 20, 8, 4);
            var root = d.BuiltItem.transform;
            Node(root, "Bounds").localScale = new Vector3(2f, 2f, 1f);
            Node(root, "OutlineRenderer").localScale = new Vector3(2f, 2f, 1f);
            foreach (var (side, z) in new[] { ("Interactable", 0.5f), ("Interactable (1)", -0.5f) })
            {
                Box(root, side, new Vector3(2f, 2f, 0.1f)).transform.localPosition = new Vector3(0f, 1f, z);
                Add<StorageEntityInteractable>(root, side).StorageEntity = root.GetComponent<StorageEntity>();
            }
            Add<UnityEngine.AI.NavMeshObstacle>(root, "Obstacle").size = new Vector3(2f, 2f, 1f);
            Node(root, "AccessPoints/Front", new Vector3(0f, 0f, 1f));
            Node(root, "AccessPoints/Left", new Vector3(-1.5f, 0f, 0f));
            Node(root, "AccessPoints/Right", new Vector3(1.5f, 0f, 0f));
            return d;
        }

        public static BuildableItemDefinition DryingRack(string id, string name, float price, int capacity, int dryTime)
        {
            var d = Def<DryingRack>(id, name, price, "DryingRack", out var rack);
            rack.ItemCapacity = capacity;
            rack.DryTime = dryTime;
            var root = rack.transform;
            Footprint(root.gameObject, 2, 1);
            foreach (var part in new[] { "Frame_LOD0", "Frame_LOD1", "Line", "Line.001", "Line.002", "Line.003", "Mesh.001", "Mesh.001 (1)" })
                Mesh(root, "Model/" + part, Small, Mat("drying rack", Color.white));
            return d;
        }

        public static BuildableItemDefinition BrickPress(string id, string name, float price, PackagingDefinition brick)
        {
            var d = Def<BrickPress>(id, name, price, "BrickPress", out var press);
            press.BrickPackaging = brick;
            var root = press.transform;
            Footprint(root.gameObject, 2, 1);
            Mesh(root, "Brick press/brick press", new Vector3(0.8f, 1.2f, 0.6f), Mat("brick press", Grey));
            var output = Node(root, "Output", new Vector3(0.3f, 0.8f, 0f));
            press.OutputVisuals = Visualizer(output, Grid(output, "Grid", 2, 2));
            press.SlamSound = Add<AudioSource>(root, "Slam");
            return d;
        }

        public static BuildableItemDefinition PackagingStation(string id, string name, float price)
        {
            var d = Def<PackagingStation>(id, name, price, "PackagingStation", out var station);
            var root = station.transform;
            Footprint(root.gameObject, 3, 2);
            Mesh(root, "PackagingStation", new Vector3(1f, 0.9f, 0.6f), Mat("packaging station", Grey));
            return d;
        }

        // The trash can: its container, the pile that shows its fill, the detection area, flies and bag drop.
        public static BuildableItemDefinition TrashCan(string id, string name, float price, int capacity)
        {
            var d = Def<TrashContainerItem>(id, name, price, "TrashCan", out var can);
            var root = can.transform;
            Footprint(root.gameObject, 2, 2);
            var container = root.gameObject.AddComponent<TrashContainer>();
            container.TrashCapacity = capacity;
            container.TrashBagDropLocation = Node(root, "TrashBagSpawn", new Vector3(0f, 0.5f, 0.6f));
            can.Container = container;
            Mesh(root, "Trash Can/trash can", new Vector3(0.7f, 0.9f, 0.7f), Mat("trash can", Grey));
            Box(root, "Trash Can/trash can", Vector3.one);
            var pile = Mesh(root, "Trash Can/Contents/Trash pile", new Vector3(0.98f, 0.05f, 0.98f), Mat("trash pile", new Color(0.4f, 0.35f, 0.3f)));
            pile.gameObject.SetActive(false);
            Add<SphereCollider>(root, "Trash Can/Contents/DetectionArea").radius = 0.4f;
            Add<TrashContainerVisuals>(root, "Trash Can/Contents").VisualsContainer = pile.transform;
            Node(root, "Flies", new Vector3(0f, 1f, 0f));
            Node(root, "Bounds").localScale = new Vector3(0.45f, 1f, 0.95f);
            Node(root, "OutlineRenderer").localScale = new Vector3(0.45f, 0.5f, 0.95f);
            Node(root, "AccessPoints/Front", new Vector3(0f, 0f, 0.8f));
            Node(root, "AccessPoints/Side", new Vector3(0.8f, 0f, 0f));
            Add<UnityEngine.AI.NavMeshObstacle>(root, "Obstacle").size = new Vector3(0.5f, 1f, 0.5f);
            return d;
        }

        // Furniture: only a footprint and the 2x2 model it shows on a shelf.
        public static BuildableItemDefinition Furniture(string id, string name, float price, int w, int h)
        {
            var d = Def<GridItem>(id, name, price, name.Replace(" ", ""), out var item);
            Footprint(item.gameObject, w, h);
            Mesh(item.transform, "Model", new Vector3(w * 0.5f, 0.5f, h * 0.5f), Mat(id, Color.white));
            d.StoredItem = Stored(name, w, h, Mat(id));
            return d;
        }
    }
}
