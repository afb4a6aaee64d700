// Stand-in for the game's storable item assets (stand-in only): mixers, soils, products, packaging, chemicals, cash,
// skateboards and the trash grabber, with the shelf models and held models the mod reads on them.
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using static Il2CppScheduleOne.StandIn.Kit;

namespace Il2CppScheduleOne.StandIn
{
    public static class Goods
    {
        // A held model: the equippable on a prefab with one box to look at.
        static T Held<T>(string name, Material mat) where T : Equippable
        {
            var root = Prefab(name + "_Equippable");
            var eq = root.AddComponent<T>();
            Mesh(root.transform, "Model", new Vector3(0.1f, 0.2f, 0.1f), mat);
            return eq;
        }

        public static T Plain<T>(string id, string name, float price, int stackLimit = 10) where T : StorableItemDefinition, new()
        {
            var d = Def<T>(id, name, price);
            d.StackLimit = stackLimit;
            var mat = Mat(id, Color.white, Texture(id));
            d.StoredItem = Stored(name, 1, 1, mat);
            d.Equippable = Held<Equippable_Viewmodel>(name, mat);
            return d;
        }

        // A mixer: it gives a product the property it carries.
        public static PropertyItemDefinition Mixer(string id, string name, float price, string property, Color color)
        {
            var d = Plain<PropertyItemDefinition>(id, name, price, 20);
            d.Properties.Add(new Effect { ID = property.ToLowerInvariant(), Name = property, LabelColor = color });
            return d;
        }

        public static ProductDefinition Product(string id, string name, float price, params Effect[] properties)
        {
            var d = Plain<ProductDefinition>(id, name, price, 20);
            foreach (var p in properties) d.Properties.Add(p);
            return d;
        }

        public static PackagingDefinition Packaging(string id, string name, float price, int quantity)
        {
            var d = Plain<PackagingDefinition>(id, name, price, 20);
            d.Quantity = quantity;
            return d;
        }

        // A soil bag: its shelf and held models show the soil bag texture; dry and wet soil materials for the pot.
        public static SoilDefinition Soil(string id, string name, float price, int uses, Color color)
        {
            var d = Def<SoilDefinition>(id, name, price);
            d.Uses = uses;
            var bag = Mat(name + " bag", Color.white, Texture(id + "_soil_bag"));
            d.StoredItem = Stored(name, 2, 1, bag);
            d.Equippable = Held<Equippable_Viewmodel>(name, bag);
            d.DrySoilMat = Mat(name + " dry", color);
            d.WetSoilMat = Mat(name + " wet", color * 0.6f);
            d.ParticleColor = color;
            return d;
        }

        public static SeedDefinition Seed(string id, string name, float price, ProductDefinition product)
        {
            var d = Plain<SeedDefinition>(id, name, price);
            var plant = Prefab(name + "_Plant").AddComponent<WeedPlant>();
            plant.ProductDefinition = product;
            var young = Add<PlantGrowthStage>(plant.transform, "Stage 1");
            young.GrowthSites = new[] { Node(young.transform, "Site 1", new Vector3(0f, 0.3f, 0f)) };
            var grown = Add<PlantGrowthStage>(plant.transform, "Stage 2");
            grown.GrowthSites = Enumerable.Range(0, 12).Select(i => Node(grown.transform, $"Site {i + 1}", Quaternion.Euler(0f, i * 137f, 0f) * new Vector3(0.15f, 0.4f + i * 0.05f, 0f))).ToArray();
            Mesh(young.transform, "Model", new Vector3(0.2f, 0.3f, 0.2f), Mat("plant leaves", new Color(0.2f, 0.5f, 0.2f)));
            Mesh(grown.transform, "Model", new Vector3(0.5f, 1f, 0.5f), Mat("plant leaves"));
            plant.GrowthStages = new[] { young, grown };
            d.PlantPrefab = plant;
            return d;
        }

        // A skateboard: the held board knows the board prefab it rides; deck planes carry the board's material.
        public static StorableItemDefinition Skateboard(string id, string name, float price, string prefabName, Material deck)
        {
            var d = Def<StorableItemDefinition>(id, name, price);
            d.StackLimit = 1;
            var board = Prefab(prefabName).AddComponent<Skateboard>();
            board.TopSpeed_Kmh = 25f;
            board.PushForceMultiplier = 1f;
            board.TurnForce = 1f;
            board.LateralFrictionForceMultiplier = 1f;
            board.HoverHeight = 0.1f;
            board.HoverRayLength = 0.3f;
            board.GroundDetectionMask = 1 << MainScene.GroundLayer;
            board.Rb = board.gameObject.AddComponent<Rigidbody>();
            Mesh(board.transform, "Model/Plane", new Vector3(0.25f, 0.02f, 0.8f), deck);
            var eq = Prefab(prefabName + "_Equippable").AddComponent<Skateboard_Equippable>();
            eq.SkateboardPrefab = board;
            Mesh(eq.transform, "Board/Plane", new Vector3(0.25f, 0.02f, 0.8f), deck);
            d.Equippable = eq;
            var stored = Stored(name, 1, 2, deck);
            Mesh(stored.transform, "Board/Plane", new Vector3(0.25f, 0.02f, 0.8f), deck);
            d.StoredItem = stored;
            return d;
        }

        // The trash grabber: claw with two prongs, its little bin, the trash it shows and its third-person model.
        public static TrashGrabberDefinition TrashGrabber(string id, string name, float price)
        {
            var d = Def<TrashGrabberDefinition>(id, name, price);
            d.StackLimit = 1;
            var grabber = Mat("trash grabber", new Color(0.8f, 0.2f, 0.1f));
            var bin = Mat("small bin", new Color(0.2f, 0.4f, 0.2f));
            var eq = Prefab("TrashGrabber_Equippable").AddComponent<Equippable_TrashGrabber>();
            var root = eq.transform;
            Mesh(root, "Trash Grabber/trash grabber", new Vector3(0.05f, 0.05f, 0.8f), grabber);
            Mesh(root, "Trash Grabber/trash grabber/GrabberL", Small, grabber).transform.localPosition = new Vector3(-0.3f, 0f, 0.5f);
            Mesh(root, "Trash Grabber/trash grabber/GrabberR", Small, grabber).transform.localPosition = new Vector3(0.3f, 0f, 0.5f);
            Mesh(root, "Small Bin", new Vector3(0.2f, 0.25f, 0.2f), bin);
            Mesh(root, "Bin_Raised", new Vector3(0.2f, 0.05f, 0.2f), bin);
            eq.TrashContent = Mesh(root, "Small Bin/Content", new Vector3(0.9f, 0.1f, 0.9f), Mat("trash pile")).transform;
            eq.TrashContent_Min = Node(root, "Small Bin/Content_Min", new Vector3(0f, -0.4f, 0f));
            eq.TrashContent_Max = Node(root, "Small Bin/Content_Max", new Vector3(0f, 0.4f, 0f));
            Add<AudioSource>(root, "Sound");
            var avatar = Prefab("TrashGrabber_AvatarEquippable").AddComponent<AvatarEquippable>();
            avatar.AssetPath = "Tools/TrashGrabber/TrashGrabber_AvatarEquippable";
            avatar.Hand = "Right";
            Mesh(avatar.transform, "Trash Grabber", new Vector3(0.05f, 0.05f, 0.8f), grabber);
            Mesh(avatar.transform, "Small Bin", new Vector3(0.2f, 0.25f, 0.2f), bin);
            eq.AvatarEquippable = avatar;
            d.Equippable = eq;
            d.StoredItem = Stored(name, 1, 2, grabber);
            Mesh(d.StoredItem.transform, "Small Bin", new Vector3(0.2f, 0.25f, 0.2f), bin);
            return d;
        }

        static readonly Vector3 Small = new(0.05f, 0.05f, 0.1f);

        // A piece of litter the trash manager can spawn.
        public static TrashItem Trash(string id, int size, bool bag = false)
        {
            var go = Prefab("Trash_" + id);
            var t = bag ? go.AddComponent<TrashBag>() : go.AddComponent<TrashItem>();
            t.ID = id;
            t.Size = size;
            t.gameObject.AddComponent<Rigidbody>();
            Mesh(t.transform, "Model", new Vector3(0.1f, 0.15f, 0.1f), Mat("trash " + id, Color.white));
            Box(t.transform, "Model", Vector3.one);
            return t;
        }
    }
}
