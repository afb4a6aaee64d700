// Stand-in for the game's story world in the "Main" scene (stand-in only): the intro quest "Welcome to Hyland Point",
// the RV property (the RV's model and its burnt wreck), the caravan NPCs can go into, the customers, and the phone's
// dealer management app with its customer rows. Nothing is drawn.
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.StandIn
{
    public static class Story
    {
        public const string IntroQuest = "Welcome to Hyland Point";
        // Where the RV stands (it faces -X: its door is on the world +Z side), and the caravan.
        public static readonly Vector3 RvAt = new(13.1f, 0.2f, -83.9f);
        public static readonly Vector3 CaravanAt = new(-60f, 0f, 40f);
        public const int CustomerCount = 12;

        public static void Build()
        {
            var quest = new GameObject(IntroQuest).AddComponent<Quest>();
            quest.title = IntroQuest;
            quest.State = EQuestState.Active;
            BuildRv();
            BuildCaravan();
            BuildCustomers();
            BuildDealerApp();
        }

        // @Properties/RV: the RV (its model "rv": body, interior, door panel and windows) and the burnt wreck beside it.
        static void BuildRv()
        {
            var props = GameObject.Find("@Properties") is { } p ? p.transform : new GameObject("@Properties").transform;
            var property = Kit.Node(props, "RV");
            var vehicle = Kit.Node(property, "RV");
            vehicle.SetPositionAndRotation(RvAt, Quaternion.Euler(0f, 180f, 0f));
            var rv = Kit.Node(vehicle, "rv");
            Kit.Mesh(rv, "Main", new Vector3(12.4f, 2.6f, 4.6f), Kit.Mat("rv_Main", new Color(0.9f, 0.9f, 0.85f))).transform.localPosition = new Vector3(0.21f, 1.5f, -0.12f);
            Kit.Mesh(rv, "Interior", new Vector3(12f, 2.4f, 4.4f), Kit.Mat("rv_Interior", new Color(0.6f, 0.5f, 0.4f))).transform.localPosition = new Vector3(0.21f, 1.5f, -0.12f);
            Kit.Mesh(rv, "Door", new Vector3(0.8f, 1.9f, 0.05f), Kit.Mat("rv_Door", new Color(0.85f, 0.85f, 0.8f))).transform.localPosition = new Vector3(2.5f, 1.15f, -2.45f);
            var glass = Kit.TransparentMat("Rv glass");
            Kit.Mesh(rv, "SideWindow/Glass", new Vector3(1.2f, 0.8f, 0.04f), glass).transform.localPosition = new Vector3(-2f, 1.9f, -2.44f);
            Kit.Mesh(rv, "SideWindow (1)/Glass", new Vector3(1.2f, 0.8f, 0.04f), glass).transform.localPosition = new Vector3(-2f, 1.9f, 2.2f);
            Kit.Mesh(rv, "FrontWindow/Glass", new Vector3(0.04f, 1f, 2.2f), glass).transform.localPosition = new Vector3(6.42f, 1.9f, -0.12f);
            var wreck = Kit.Node(property, "Destroyed RV");
            wreck.SetPositionAndRotation(RvAt, Quaternion.Euler(0f, 180f, 0f));
            Kit.Mesh(wreck, "Body", new Vector3(12f, 2f, 4.4f), Kit.Mat("rv_Burnt", new Color(0.1f, 0.1f, 0.1f))).transform.localPosition = new Vector3(0f, 1f, 0f);
        }

        // A building NPCs can live in, with one door (where they walk to, and what the player knocks on).
        static void BuildCaravan()
        {
            var go = new GameObject("Caravan");
            go.SetActive(false);
            go.transform.position = CaravanAt;
            var building = go.AddComponent<NPCEnterableBuilding>();
            building.BuildingName = "Caravan";
            building.BakedGUID = "5b0c2f4e-6a1d-4c3b-9e8f-7d2a1b0c3e4f";
            var door = Kit.Add<StaticDoor>(go.transform, "StaticDoor");
            door.transform.localPosition = new Vector3(0f, 0f, 1.5f);
            door.Building = building;
            door.AccessPoint = Kit.Node(door.transform, "AccessPoint", new Vector3(0f, 0f, 0.8f));
            var panel = Kit.Mesh(door.transform, "IntObj", new Vector3(0.8f, 1.9f, 0.05f), Kit.Mat("caravan_Door", Color.white));
            panel.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            panel.gameObject.AddComponent<BoxCollider>();
            door.IntObj = panel.gameObject.AddComponent<InteractableObject>();
            building.Doors = new[] { door };
            go.SetActive(true);
        }

        // The town's buyers: characters with a customer side that a dealer can be given.
        static void BuildCustomers()
        {
            var root = new GameObject("Customers").transform;
            for (int i = 1; i <= CustomerCount; i++)
            {
                var go = new GameObject("Customer " + i);
                go.SetActive(false);
                go.transform.SetParent(root, false);
                var npc = go.AddComponent<NPC>();
                npc.ID = "customer_" + i;
                npc.FirstName = "Customer";
                npc.LastName = "No. " + i;
                go.AddComponent<Customer>();
                go.SetActive(true);
            }
        }

        // The phone's dealer app: a title, one row per assignable customer (name, mugshot with its quality badge, remove
        // button), and the assign button. It stays closed until opened.
        static void BuildDealerApp()
        {
            var phone = Kit.Rect(null, "Phone", Vector2.zero, new Vector2(1200f, 800f));
            var app = Kit.Rect(phone, "DealerManagementApp", Vector2.zero, new Vector2(1200f, 800f));
            app.gameObject.SetActive(false);
            var dm = app.gameObject.AddComponent<DealerManagementApp>();
            dm.Content = Kit.Rect(app, "Content", Vector2.zero, new Vector2(1100f, 700f));
            dm.CustomerTitleLabel = Kit.Rect(dm.Content, "CustomerTitle", new Vector2(0f, 320f), new Vector2(400f, 30f)).gameObject.AddComponent<Text>();
            var entries = new RectTransform[Dealer.MAX_CUSTOMERS];
            for (int i = 0; i < entries.Length; i++)
            {
                var e = Kit.Rect(dm.Content, "AssignedCustomerEntry", new Vector2(0f, 280f - i * 60f), new Vector2(600f, 56f));
                Kit.Rect(e, "Name", new Vector2(0f, 0f), new Vector2(300f, 30f)).gameObject.AddComponent<Text>();
                var mug = Kit.Rect(e, "Mugshot", new Vector2(-250f, 0f), new Vector2(50f, 50f));
                mug.gameObject.AddComponent<Image>();
                Kit.Rect(mug, "ExpectedQuality", new Vector2(20f, -20f), new Vector2(16f, 16f)).gameObject.AddComponent<Image>().color = new Color(0.2f, 0.6f, 1f);
                var remove = Kit.Rect(e, "Remove", new Vector2(250f, 0f), new Vector2(40f, 40f));
                remove.gameObject.AddComponent<Image>();
                var button = remove.gameObject.AddComponent<Button>();
                var app1 = dm;
                var row = i;
                button.onClick.AddListener((System.Action)(() =>
                {
                    var list = app1.SelectedDealer != null ? app1.SelectedDealer.AssignedCustomers : null;
                    if (list != null && row < list.Count) app1.RemoveCustomer(list[row]);
                }));
                e.gameObject.SetActive(false);
                entries[i] = e;
            }
            dm.CustomerEntries = entries;
            dm.AssignCustomerButton = Kit.Rect(dm.Content, "AssignCustomerButton", new Vector2(0f, -330f), new Vector2(200f, 40f)).gameObject.AddComponent<Button>();
        }
    }
}
