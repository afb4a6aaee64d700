// Stand-in for the game's dealers in the "Main" scene (stand-in only): characters who sell product for the player once
// recruited, each out in the street with a body (inventory, movement, behaviours), cash, a mugshot and a daily schedule.
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static class Dealers
    {
        // Each dealer: id, first and last name, where they stand, cash on hand, and whether the player has recruited them.
        public static readonly (string id, string first, string last, Vector3 at, float cash, bool recruited)[] All =
        {
            ("dealer_north", "Nora", "North", new Vector3(-30f, 0f, 20f), 150f, true),
            ("dealer_south", "Sam", "South", new Vector3(-30f, 0f, -20f), 80f, true),
            ("dealer_east", "Ed", "East", new Vector3(60f, 0f, 0f), 40f, false),
        };

        public static void Build()
        {
            var root = new GameObject("Dealers");
            foreach (var (id, first, last, at, cash, recruited) in All)
            {
                var go = new GameObject(first + " " + last);
                go.SetActive(false);
                go.transform.SetParent(root.transform, false);
                go.transform.position = at;
                var dealer = go.AddComponent<Dealer>();
                dealer.ID = id;
                dealer.FirstName = first;
                dealer.LastName = last;
                dealer.Cash = cash;
                dealer.IsRecruited = recruited;
                dealer.NPCData._appearance = new ValueOrReference<Appearance, AppearancePreset>(new Appearance { Mugshot = Kit.Icon(first + " " + last) });
                Npcs.Body(go, 10);
                // Their day runs on the schedule; pausing it (standing still) takes over while enabled.
                var stationary = go.GetComponentInChildren<StationaryBehaviour>(true);
                stationary.Name = "Stationary";
                stationary.Priority = 10;
                var schedule = Kit.Add<ScheduleBehaviour>(go.transform, "Behaviour/Schedule");
                schedule.Name = "Schedule";
                schedule.Enabled = true;
                go.SetActive(true);
            }
        }
    }
}
