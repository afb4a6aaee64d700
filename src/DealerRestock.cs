using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using OBehaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.ItemFramework;

namespace MixingStationMkIII
{
    /// <summary>
    /// When a recruited dealer runs low on product and isn't busy, they walk to the nearest Dealer
    /// Supply Station holding product in their row, take what they can carry and deposit their cash.
    /// Server-side; the trip lasts until they're done.
    /// </summary>
    internal static class DealerRestock
    {
        private sealed class Trip
        {
            public Dealer Dealer;
            public DealerStation.Station Station;
            public Vector3 Target;
            /// <summary>
            /// ArrivedAt below 0 means not arrived yet.
            /// </summary>
            public float Started, LastMoveCheck, LastProgress, ArrivedAt = -1f, BestDist = float.MaxValue;
            public int Reissues;
            public bool Stationary; // we paused their schedule for the trip; resume it after
        }

        /// <summary>
        /// Keyed by the native object pointer; Cooldown uses the same key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.IntPtr, Trip> Trips = new System.Collections.Generic.Dictionary<System.IntPtr, Trip>();
        private static readonly System.Collections.Generic.Dictionary<System.IntPtr, float> Cooldown = new System.Collections.Generic.Dictionary<System.IntPtr, float>();
        private static float _next;
        private const float CheckInterval = 3f;
        private const float ArriveDistance = 1.4f;
        private const float TripTimeout = 240f; // seconds, then they just get there
        private const float StayTime = 2.5f;    // linger at the station a moment, restocking visibly
        private const float StuckTime = 45f;    // no progress to the station for this long → help them through

        public static bool IsOnTrip(Dealer d) { return d != null && Trips.ContainsKey(d.Pointer); }

        public static void Update()
        {
            if (!InstanceFinder.IsServer) return;
            var now = Time.time;
            // Snapshot the keys, because Advance and End remove entries and a dictionary can't
            // change while it is enumerated.
            foreach (var id in Trips.Keys.ToList())
            {
                try { Advance(Trips[id], now); }
                catch (System.Exception e) { Mod.Log.Warning("Dealer restock trip error: " + e.Message); End(Trips[id], "error"); }
            }
            // Trips advance every frame, but new trips are looked for only every CheckInterval
            // seconds.
            if (now < _next) return;
            _next = now + CheckInterval;
            if (!DealerStation.All().Any()) return;
            foreach (var d in DealerStation.RecruitedDealers())
            {
                try { Consider(d, now); }
                catch (System.Exception e) { Mod.Log.Warning("Dealer restock check for " + d?.FirstName + ": " + e.Message); }
            }
        }

        private static bool Busy(Dealer d)
        {
            if (d.ActiveContracts != null && d.ActiveContracts.Count > 0) return true;
            if (!d.IsConscious || d.isInBuilding) return true; // knocked out / holed up: leave it
            var ab = d.Behaviour?.activeBehaviour;
            // Anything other than their own daily schedule — don't interrupt.
            return ab != null && ab.TryCast<ScheduleBehaviour>() == null;
        }

        private static void Consider(Dealer d, float now)
        {
            if (d == null || Trips.ContainsKey(d.Pointer)) return;
            // Cooldown holds the time before which this dealer isn't considered again: 20 s after
            // a completed trip, 60 s after an aborted one.
            float cd; if (Cooldown.TryGetValue(d.Pointer, out cd) && now < cd) return;
            if (d.GetPackagedProductAmount() >= ModConfig.DealerRestockBelow) return; // enough to go on with
            int row = DealerStation.RowOf(d);
            if (row < 0) return;                 // not tied to a stash spot
            if (Busy(d)) return;
            if (FreeSpace(d) <= 0) return;       // no room to carry anything
            // Find the nearest station with product in their row.
            DealerStation.Station best = null; float bestD = float.MaxValue;
            foreach (var st in DealerStation.All())
            {
                if (DealerStation.ProductCount(st.Drawer(row)) <= 0) continue;
                // Nearest means straight-line distance to the station root, not path length.
                var dist = Vector3.Distance(d.transform.position, st.Root.position);
                if (dist < bestD) { bestD = dist; best = st; }
            }
            if (best == null) return;
            Start(d, best, now);
        }

        // Room in their carried inventory.
        private static int FreeSpace(Dealer d)
        {
            var inv = d.Inventory?.ItemSlots ?? d.ItemSlots; int space = 0;
            for (int i = 0; i < inv.Count; i++)
            {
                var s = inv[i]; if (s == null || s.IsLocked) continue;
                // An empty unlocked slot counts as 20 units of room. Slots with limit 10 holding
                // 7, plus one empty slot, give 3 + 20 = 23. Null and locked slots add nothing.
                space += s.ItemInstance != null ? System.Math.Max(0, s.ItemInstance.StackLimit - s.Quantity) : 20;
            }
            return space;
        }

        private static Vector3 ApproachPoint(DealerStation.Station st, Vector3 from)
        {
            // Used when the station has no AccessPoints children: 0.8 units in front of the root.
            var aps = st.Root.Find("AccessPoints"); Vector3 fb = st.Root.position + st.Root.forward * 0.8f;
            float best = float.MaxValue;
            if (aps != null) for (int i = 0; i < aps.childCount; i++)
            {
                // Score is squared distance from the dealer plus 4 for points not in front of the
                // station. A point behind it 1 unit away scores 5 and loses to a front point 2
                // units away, which scores 4.
                var p = aps.GetChild(i).position; var sc = (p - from).sqrMagnitude + (Vector3.Dot(p - st.Root.position, st.Root.forward) > 0 ? 0f : 4f);
                if (sc < best) { best = sc; fb = p; }
            }
            return fb;
        }

        private static void Start(Dealer d, DealerStation.Station st, float now)
        {
            // LastMoveCheck starts at now, but Reissues being 0 still forces a movement check on
            // the first tick.
            var t = new Trip { Dealer = d, Station = st, Started = now, LastMoveCheck = now };
            t.Target = ApproachPoint(st, d.transform.position);
            // Pause their schedule for the trip so NPCBehaviour doesn't keep pulling them away.
            var sb = d.Behaviour?.StationaryBehaviour;
            if (sb != null)
            {
                // Stationary is set only if pausing succeeded, so End resumes only what was paused
                // here.
                try { sb.Enable_Networked(); t.Stationary = true; }
                catch (System.Exception e) { Mod.Log.Warning(d.FirstName + ": couldn't pause the schedule (" + e.Message + ")."); }
            }
            Trips[d.Pointer] = t;
            Mod.Log.Msg(d.FullName + " is heading to a Dealer Supply Station to restock (" + d.GetPackagedProductAmount() + " units on hand, $" + d.Cash.ToString("0") + " cash).");
        }

        private static void Advance(Trip t, float now)
        {
            var d = t.Dealer;
            if (d == null || d.WasCollected || t.Station.Entity == null || t.Station.Entity.WasCollected) { End(t, "gone"); return; }
            if (!d.IsConscious) { End(t, "knocked out"); return; }
            // A new deal cancels the trip only before arrival. Once there, the stay runs out
            // normally.
            if (d.ActiveContracts != null && d.ActiveContracts.Count > 0 && t.ArrivedAt < 0f) { End(t, "a deal came in"); return; }

            // After StayTime they end with no reason, which counts as success and gives the
            // shorter cooldown.
            if (t.ArrivedAt >= 0f)
            {
                if (now - t.ArrivedAt >= StayTime) End(t, null);
                return;
            }

            var ab = d.Behaviour?.activeBehaviour;
            // Only when we paused their schedule, and only after the first second. Any behaviour
            // other than stationary or schedule ends the trip.
            if (t.Stationary && ab != null && ab.TryCast<StationaryBehaviour>() == null && ab.TryCast<ScheduleBehaviour>() == null
                && now - t.Started > 1f) { End(t, "busy with something else"); return; }

            var pos = d.transform.position;
            // Arrival is judged flat, within 1.4 units, and within 2 units vertically, so standing
            // under the target on another floor doesn't count.
            if (Vector3.Distance(new Vector3(pos.x, 0, pos.z), new Vector3(t.Target.x, 0, t.Target.z)) < ArriveDistance && Mathf.Abs(pos.y - t.Target.y) < 2f)
            {
                Arrive(t, now); return;
            }
            // Pulled out of any building on every tick while travelling; failures are ignored.
            if (d.isInBuilding) { try { d.ExitBuilding(d.CurrentBuilding); } catch { } }
            // Movement is re-issued at most every 1.5 s. While Reissues is still 0 this runs every
            // tick. A new destination is set only if they have stopped or are heading somewhere
            // more than about 0.7 units from the target.
            if (now - t.LastMoveCheck >= 1.5f || t.Reissues == 0)
            {
                t.LastMoveCheck = now;
                var movement = d.Movement;
                if (movement != null && (!movement.IsMoving || (movement.CurrentDestination - t.Target).sqrMagnitude > 0.5f))
                {
                    t.Reissues++;
                    movement.SetDestination(t.Target);
                }
            }
            float dist = Vector3.Distance(pos, t.Target);
            // Progress only counts when the dealer gets more than 1 unit closer than their best so
            // far. BestDist starts at float.MaxValue, so the first tick always records it.
            if (dist < t.BestDist - 1f) { t.BestDist = dist; t.LastProgress = now; }
            if (t.LastProgress <= 0f) t.LastProgress = now;
            // 45 s without progress warps them to the target and counts as arrival. Past the 240 s
            // timeout, the branch below handles it instead.
            if (now - t.LastProgress > StuckTime && now - t.Started <= TripTimeout) // ~know they can't get there → help the last stretch
            {
                Mod.Log.Msg(d.FirstName + " can't find a way to the station; helping them along.");
                d.Movement?.Warp(t.Target);
                Arrive(t, now);
                return;
            }
            if (now - t.Started > TripTimeout)
            {
                Mod.Log.Msg(d.FirstName + " couldn't walk to the station in time; helping them along.");
                d.Movement?.Warp(t.Target);
                Arrive(t, now);
            }
        }

        private static void Arrive(Trip t, float now)
        {
            var d = t.Dealer;
            t.ArrivedAt = now;
            // Turn to face the station while they "restock" (purely cosmetic; inventory edits below still happen).
            try { d.Movement?.Stop(); d.Movement?.FacePoint(t.Station.Root.position, 0.4f); } catch { }
            // The row is read again on arrival. If they no longer have one, nothing is taken, but
            // cash is still deposited.
            int row = DealerStation.RowOf(d);
            int took = row >= 0 ? TakeStock(d, t.Station, row) : 0;
            float cashIn = DepositCash(d, t.Station);
            Mod.Log.Msg(d.FullName + " restocked at a Dealer Supply Station: took " + took + " item(s), deposited $" + cashIn.ToString("0") + ".");
            if (ModConfig.DealerRestockNotify && (took > 0 || cashIn > 0f))
            {
                try { Singleton<NotificationsManager>.Instance?.SendNotification(d.FirstName + " restocked", took + " item(s) taken" + (cashIn > 0f ? ", $" + cashIn.ToString("N0") + " deposited" : ""), d.MugshotSprite, 5f, true); } catch { }
            }
        }

        private static int TakeStock(Dealer d, DealerStation.Station st, int row)
        {
            int moved = 0;
            var inv = d.Inventory?.ItemSlots ?? d.ItemSlots;
            foreach (var s in st.Drawer(row))
            {
                var inst = s?.ItemInstance;
                // Only product is taken; other items stay in the drawer.
                if (inst == null || inst.TryCast<ProductItemInstance>() == null) continue;
                for (int j = 0; j < inv.Count; j++)
                {
                    // The source can run dry partway through, so check before each target slot and
                    // move to the next drawer slot.
                    if (s.ItemInstance == null || s.Quantity <= 0) break;
                    var target = inv[j];
                    if (target == null || target.IsLocked) continue;
                    // Each target slot takes what it can. A source of 15 into a slot with room for
                    // 10 moves 10 and leaves 5 for the next slot.
                    int cap = target.GetCapacityForItem(s.ItemInstance, false);
                    if (cap <= 0) continue;
                    int take = System.Math.Min(cap, s.Quantity);
                    target.InsertItem(s.ItemInstance.GetCopy(take));
                    s.ChangeQuantity(-take, false);
                    moved += take;
                }
            }
            return moved;
        }

        // Dump their carried cash into the station's cash slots (capped at the per-slot max,
        // topping up an existing wad or starting a new one; overflow stays with them).
        private static float DepositCash(Dealer d, DealerStation.Station st)
        {
            float cash = d.Cash;
            // Less than $1 isn't deposited.
            if (cash < 1f) return 0f;
            float remaining = cash;
            var cashItem = Registry.GetItem("cash");
            foreach (var s in st.Cash())
            {
                if (remaining < 0.01f) break;
                var ci = s?.ItemInstance?.TryCast<CashInstance>();
                if (ci != null)
                {
                    float room = System.Math.Max(0f, CashInstance.MAX_BALANCE - ci.Balance);
                    float put = System.Math.Min(remaining, room);
                    // A wad already at the max is skipped.
                    if (put <= 0f) continue;
                    ci.ChangeBalance(put);
                    s.ReplicateStoredInstance();
                    remaining -= put;
                }
                else if (s.ItemInstance == null && cashItem != null)
                {
                    // Start a new wad, capped at the per-slot max when there is one.
                    var ni = cashItem.GetDefaultInstance(1)?.TryCast<CashInstance>();
                    if (ni == null) break;
                    // If MAX_BALANCE isn't positive, the whole remainder goes into one wad. With a
                    // remainder of 1500 and a max of 1000, this wad gets 1000 and 500 moves on to
                    // the next empty slot.
                    float put = System.Math.Min(remaining, CashInstance.MAX_BALANCE > 0f ? CashInstance.MAX_BALANCE : remaining);
                    ni.SetBalance(put, false); s.SetStoredItem(ni, false);
                    remaining -= put;
                }
            }
            float deposited = cash - remaining;
            // Only what was placed leaves the dealer; any overflow stays in their cash.
            if (deposited > 0f) d.ChangeCash(-deposited);
            return deposited;
        }

        private static void End(Trip t, string why)
        {
            Trips.Remove(t.Dealer != null ? t.Dealer.Pointer : System.IntPtr.Zero);
            // Defensive: remove any trips that point at the same instance even if their pointer key
            // changed out from under us (shouldn't happen — pointers are stable within a game session —
            // but a stale entry would otherwise leak into Trips forever).
            foreach (var id in Trips.Where(kv => kv.Value == t).Select(kv => kv.Key).ToList()) Trips.Remove(id);
            if (t.Dealer != null && !t.Dealer.WasCollected)
            {
                Cooldown[t.Dealer.Pointer] = Time.time + (why == null ? 20f : 60f);     // successful cycle: cool briefly before the next one; aborted: back off
                if (t.Stationary)
                {
                    // Resume their schedule only if we paused it.
                    try { t.Dealer.Behaviour?.StationaryBehaviour?.Disable_Networked(null); } catch { }
                }
                if (why != null) Mod.Log.Msg(t.Dealer.FirstName + "'s restock trip ended early: " + why + ".");
            }
        }

        /// <summary>Drop any in-flight dealer-restock trips (e.g. when leaving the world).</summary>
        public static void Clear()
        {
            // End removes entries, so iterate over a copy. Cooldowns are dropped too, so every
            // dealer is eligible again.
            foreach (var t in Trips.Values.ToList()) End(t, "leaving the game");
            Trips.Clear();
            Cooldown.Clear();
        }
    }
}
