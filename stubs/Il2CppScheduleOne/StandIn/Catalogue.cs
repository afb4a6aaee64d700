// Stand-in for the game's item catalogue (stand-in only): the Registry with every vanilla item the mod clones or looks up,
// and the mix recipes the player knows. Made once, as assets are: the Registry survives scene loads.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using static Il2CppScheduleOne.StandIn.Kit;

namespace Il2CppScheduleOne.StandIn
{
    public static class Catalogue
    {
        // The mix recipes known to the player (product + mixer -> product), handed to the ProductManager of each game.
        public static readonly List<StationRecipe> Recipes = new();
        public static readonly List<ProductDefinition> Products = new();
        public static readonly List<TrashItem> TrashPrefabs = new();

        // Every mixer: id, name, price (each gives its own property).
        static readonly (string id, string name, float price)[] Mixers =
        {
            ("cuke", "Cuke", 2f), ("banana", "Banana", 2f), ("chili", "Chili", 7f), ("donut", "Donut", 3f),
            ("energydrink", "Energy Drink", 6f), ("motoroil", "Motor Oil", 6f), ("gasoline", "Gasoline", 5f), ("battery", "Battery", 8f),
            ("megabean", "Mega Bean", 7f), ("mouthwash", "Mouth Wash", 4f), ("addy", "Addy", 9f), ("flumedicine", "Flu Medicine", 5f),
            ("iodine", "Iodine", 8f), ("viagra", "Viagor", 4f), ("paracetamol", "Paracetamol", 3f), ("horsesemen", "Horse Semen", 9f),
        };

        // Builds the Registry and its items unless they exist.
        public static void Ensure()
        {
            if (Registry.Instance != null) return;
            Recipes.Clear(); Products.Clear(); TrashPrefabs.Clear();
            _ = Holder;
            var reg = new GameObject("Registry").AddComponent<Registry>();
            void Add(ItemDefinition d) => reg.AddToRegistry(d);

            // Products, packaging, chemicals, cash, seeds.
            var ogkush = Goods.Product("ogkush", "OG Kush", 35f, new Effect { ID = "ogkusheffect", Name = "OG Kush Effect", LabelColor = new Color(1f, 0.8f, 0.6f) });
            var meth = Goods.Product("meth", "Meth", 70f);
            var cocaine = Goods.Product("cocaine", "Cocaine", 150f);
            foreach (var p in new[] { ogkush, meth, cocaine }) { Add(p); Products.Add(p); }
            Add(Goods.Packaging("baggie", "Baggie", 1f, 1));
            Add(Goods.Packaging("jar", "Jar", 3f, 5));
            var brick = Goods.Packaging("brick", "Brick", 0f, 20);
            Add(brick);
            Add(Goods.Plain<StorableItemDefinition>("phosphorus", "Phosphorus", 40f));
            Add(Goods.Plain<StorableItemDefinition>("acid", "Acid", 40f));
            var cash = Def<CashDefinition>("cash", "Cash", 0f);
            cash.StackLimit = 1000;
            Add(cash);
            Add(Goods.Seed("ogkushseed", "OG Kush Seed", 30f, ogkush));

            // Mixers; one known mix of OG Kush with each, and a chain of three mixes (cuke, then banana, then chili).
            ProductDefinition Mix(ProductDefinition product, PropertyItemDefinition mixer, string name)
            {
                var props = product.Properties.Concat(mixer.Properties).ToArray();
                var mixed = Goods.Product(product.ID + mixer.ID, name, product.BasePurchasePrice + 5f, props);
                Add(mixed);
                Products.Add(mixed);
                var recipe = new StationRecipe { Product = new StationRecipe.ItemQuantity { Item = mixed } };
                recipe.Ingredients.Add(new StationRecipe.ItemQuantity { Item = product });
                recipe.Ingredients.Add(new StationRecipe.ItemQuantity { Item = mixer });
                Recipes.Add(recipe);
                return mixed;
            }
            var mixers = new Dictionary<string, PropertyItemDefinition>();
            for (int i = 0; i < Mixers.Length; i++)
            {
                var (id, name, price) = Mixers[i];
                var mixer = mixers[id] = Goods.Mixer(id, name, price, name + " Effect", new Color(i / 16f, 1f - i / 16f, 0.5f));
                Add(mixer);
                Mix(ogkush, mixer, "OG Kush with " + name);
            }
            var two = Mix((ProductDefinition)Registry.GetItem("ogkushcuke"), mixers["banana"], "OG Kush with Cuke and Banana");
            Mix(two, mixers["chili"], "OG Kush with Cuke, Banana and Chili");

            // Soils.
            var soils = new[]
            {
                Goods.Soil("soil", "Soil", 10f, 1, new Color(0.45f, 0.33f, 0.22f)),
                Goods.Soil("longlifesoil", "Long-Life Soil", 30f, 2, new Color(0.4f, 0.3f, 0.2f)),
                Goods.Soil("extralonglifesoil", "Extra Long-Life Soil", 60f, 3, new Color(0.35f, 0.27f, 0.18f)),
            };
            foreach (var s in soils) Add(s);

            // Stations, storage, growing, furniture.
            Add(Buildables.MixingStation("mixingstation", "Mixing Station", 500f, 10, 3, false));
            Add(Buildables.MixingStation("mixingstationmk2", "Mixing Station Mk2", 2000f, 20, 1, true));
            Add(Buildables.DryingRack("dryingrack", "Drying Rack", 250f, 20, 720));
            Add(Buildables.BrickPress("brickpress", "Brick Press", 800f, brick));
            Add(Buildables.PackagingStation("packagingstation", "Packaging Station", 100f));
            Add(Buildables.StorageRack("mediumstoragerack", "Medium Storage Rack", 45f, "StorageRack_Medium", "1.5x0.5_storagerack (1)", 3, 1, 6, 6, 2));
            Add(Buildables.HugeCloset("hugestoragecloset", "Huge Storage Closet", 500f));
            Add(Buildables.Pot("plasticpot", "Plastic Pot", 20f, 0.5f, 100f, soils));
            Add(Buildables.GrowLight("fullspectrumgrowlight", "Full Spectrum Grow Light", 150f, 1.25f));
            Add(Buildables.Bed("bed", "Bed", 100f));
            Add(Buildables.TrashCan("trashcan", "Trash Can", 25f, 20));
            Add(Buildables.Furniture("coffeetable", "Coffee Table", 60f, 2, 2));

            // Tools and boards.
            Add(Goods.TrashGrabber("trashgrabber", "Trash Grabber", 50f));
            Add(Goods.Skateboard("skateboard", "Skateboard", 800f, "Skateboard", Mat("skateboard mat", new Color(0.6f, 0.4f, 0.2f), Texture("skateboard deck"))));
            var offroad = Mat("offroad skateboard mat", new Color(0.3f, 0.3f, 0.3f), Texture("offroad skateboard deck"));
            Add(Goods.Skateboard("offroadskateboard", "Off-Road Skateboard", 1500f, "OffroadSkateboard", offroad));
            var gold = Mat("gold skateboard mat", new Color(1f, 0.8f, 0.3f), Texture("gold skateboard deck"));
            gold.SetFloat("_Metallic", 1f);
            gold.SetFloat("_Smoothness", 0.8f);
            Add(Goods.Skateboard("goldenskateboard", "Golden Skateboard", 5000f, "GoldenSkateboard", gold));

            // Litter, and the game's see-through and glowing materials.
            TrashPrefabs.Add(Goods.Trash("cup", 1));
            TrashPrefabs.Add(Goods.Trash("bottle", 1));
            TrashPrefabs.Add(Goods.Trash("trashbag", 1, bag: true));
            TransparentMat("glass");
            AdditiveParticleMat("particle additive");
        }
    }
}
