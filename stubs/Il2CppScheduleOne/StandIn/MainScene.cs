// Stand-in for the game's "Main" scene (stand-in only): the world the mod plays in. The catalogue (Registry + vanilla
// items), the managers it reads, the player with hotbar, cash and camera, the shops with their listings and delivery
// pages, the skateboard seller, the dealers, the story world (StandIn/Story.cs), the HUD screens and the game clock.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using PropertyT = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne.StandIn
{
    public static class MainScene
    {
        // What a new game starts with (tests may change these before loading "Main").
        public static float StartingCash = 5000f;
        public static ERank StartingRank = ERank.Hustler;
        public static int StartingTier = 1;
        public static int StartingTime = 900;
        public static Vector3 PlayerStart = new(0f, 0f, 0f);

        // Each shop: its name and the vanilla items it lists (all deliverable).
        public static readonly (string name, string[] items)[] Shops =
        {
            ("Hardware Store", new[] { "plasticpot", "soil", "longlifesoil", "extralonglifesoil", "fullspectrumgrowlight", "mixingstation",
                "dryingrack", "packagingstation", "mediumstoragerack", "hugestoragecloset", "bed", "trashcan", "trashgrabber", "coffeetable",
                "baggie", "jar", "ogkushseed" }),
            ("Chemical Supplier", new[] { "phosphorus", "acid", "mixingstationmk2", "brickpress" }),
            ("Gas-Mart (Central)", new[] { "cuke", "banana", "chili", "donut", "energydrink", "motoroil", "gasoline", "battery", "megabean" }),
            ("Pharmacy", new[] { "addy", "flumedicine", "iodine", "viagra", "paracetamol", "mouthwash", "horsesemen" }),
        };

        public static readonly string[] SkateboardSellerStock = { "skateboard", "offroadskateboard", "goldenskateboard" };

        // The flat ground the world stands on (top at y = 0), on the layer skateboards detect ground on (Default).
        public const int GroundLayer = 0;

        public static void Build()
        {
            Catalogue.Ensure();
            MenuScene.EnsureLoadManager();
            var load = LoadManager.Instance;
            if (load.ActiveSaveInfo == null)
            {
                // The game only ever opens "Main" with a save: without one chosen in the menu, the latest is opened.
                var info = MenuScene.LatestSave();
                load.ActiveSaveInfo = info;
                load.LoadedGameFolderPath = info.SavePath;
                LoadManager.LastPlayedGame = info;
            }

            var managers = new GameObject("Managers");
            managers.SetActive(false);
            managers.AddComponent<MoneyManager>().cashBalance = StartingCash;
            var level = managers.AddComponent<LevelManager>();
            level.Rank = StartingRank;
            level.Tier = StartingTier;
            managers.AddComponent<TimeManager>().CurrentTime = StartingTime;
            var products = managers.AddComponent<ProductManager>();
            foreach (var r in Catalogue.Recipes) products.mixRecipes.Add(r);
            ProductManager.DiscoveredProducts.Clear();
            foreach (var p in Catalogue.Products) ProductManager.DiscoveredProducts.Add(p);
            managers.AddComponent<TrashManager>().TrashPrefabs = Catalogue.TrashPrefabs.ToArray();
            Npcs.Employees(managers.AddComponent<EmployeeManager>());
            managers.SetActive(true);

            var ground = new GameObject("Ground") { layer = GroundLayer };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);

            BuildPlayer();
            BuildProperty();
            BuildShops();
            Dealers.Build();
            Story.Build();
            Screens.Build();
        }

        static void BuildPlayer()
        {
            var player = new GameObject("Player");
            player.SetActive(false);
            player.transform.position = PlayerStart;
            player.AddComponent<Player>().IsLocalPlayer = true;
            player.AddComponent<PlayerInventory>();
            player.AddComponent<PlayerMovement>().Controller = player.AddComponent<BoxCollider>();
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(player.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            cam.AddComponent<Camera>();
            cam.AddComponent<PlayerCamera>();
            player.SetActive(true);
            Cursor.lockState = CursorLockMode.Locked;   // first-person play: the cursor is locked while no menu is open
        }

        // The player's own property, where employees work, and the console command that hires them there.
        static void BuildProperty()
        {
            var go = Kit.Node(new GameObject("@Properties").transform, "Warehouse", new Vector3(20f, 0f, 0f)).gameObject;
            var property = go.AddComponent<PropertyT>();
            property.PropertyName = "Warehouse";
            property.PropertyCode = "warehouse";
            property.EmployeeCapacity = 10;
            property.NPCSpawnPoint = Kit.Node(go.transform, "NPCSpawnPoint", new Vector3(0f, 0f, 2f));
            PropertyT.OwnedProperties.RemoveAll(p => p == null);
            PropertyT.OwnedProperties.Add(property);
            Console.Commands["addemployee"] = AddEmployee;
        }

        // "addemployee <botanist|packager|chemist|cleaner> <property code>"
        static void AddEmployee(string[] args)
        {
            if (args.Length < 2 || !Enum.TryParse<EEmployeeType>(args[0], true, out var type)) { Debug.LogWarning("Usage: addemployee <type> <property code>"); return; }
            var property = PropertyT.OwnedProperties.FirstOrDefault(p => p != null && p.PropertyCode == args[1]);
            var manager = EmployeeManager.Instance;
            if (property == null || manager == null) { Debug.LogWarning("addemployee: no property " + args[1]); return; }
            int n = manager.AllEmployees.Count + 1;
            var spawn = property.NPCSpawnPoint != null ? property.NPCSpawnPoint : property.transform;
            manager.CreateEmployee_Server(property, type, type.ToString(), "No. " + n, type.ToString().ToLowerInvariant() + "_" + n, n % 2 == 0, 0, spawn.position, spawn.rotation, Guid.NewGuid().ToString());
        }

        static void BuildShops()
        {
            var root = new GameObject("Shops");
            var delivery = new GameObject("Delivery App");
            delivery.SetActive(false);
            foreach (var (name, items) in Shops)
            {
                var go = new GameObject(name);
                go.SetActive(false);
                go.transform.SetParent(root.transform, false);
                var shop = go.AddComponent<ShopInterface>();
                shop.ShopName = name;
                Screens.Shop(shop);
                foreach (var id in items)
                {
                    var def = Registry.GetItem(id) as StorableItemDefinition ?? throw new InvalidOperationException("stand-in shop item missing: " + id);
                    shop.Listings.Add(new ShopListing { name = def.Name, Item = def, CanBeDelivered = true });
                }
                go.SetActive(true);
                var page = new GameObject(name + " (delivery)");
                page.transform.SetParent(delivery.transform, false);
                page.AddComponent<DeliveryShop>().MatchingShopInterfaceName = name;
            }
            delivery.SetActive(true);

            // The skateboard seller: a character whose dialogue offers the boards.
            var seller = new GameObject("Skateboard Seller");
            seller.SetActive(false);
            var npc = seller.AddComponent<NPC>();
            npc.ID = "skateboard_seller";
            npc.FirstName = "Skate";
            npc.LastName = "Seller";
            Npcs.Body(seller);
            var options = seller.GetComponentInChildren<DialogueHandler>(true).gameObject.AddComponent<DialogueController_SkateboardSeller>();
            var talk = ScriptableObject.CreateInstance<Conversation>();
            talk.name = "Skateboard Seller";
            talk.DialogueNodeData.Add(new DialogueNodeData { Guid = Guid.NewGuid().ToString(), DialogueNodeLabel = "ENTRY", DialogueText = "Need a board?" });
            options.DialogueConversation = talk;
            foreach (var id in SkateboardSellerStock)
            {
                var def = (StorableItemDefinition)Registry.GetItem(id);
                options.Options.Add(new DialogueController_SkateboardSeller.Option { Name = def.Name, Price = def.BasePurchasePrice, IsAvailable = true, Item = def });
            }
            seller.SetActive(true);
        }
    }
}
