// Stand-in for the game's Il2CppScheduleOne.Economy (only what the mod uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;

namespace Il2CppScheduleOne.Economy
{
    // An NPC who sells product for the player once recruited: carries product and cash, serves assigned customers.
    public class Dealer : NPC
    {
        public static int MAX_CUSTOMERS = 8;
        public static Il2CppSystem.Collections.Generic.List<Dealer> AllPlayerDealers = new Il2CppSystem.Collections.Generic.List<Dealer>();

        public bool IsRecruited;
        public float Cash;
        public NPCEnterableBuilding Home;
        public NPCEvent_StayInBuilding HomeEvent;
        public NPCPoI DealerPoI;
        public NPCPoI PotentialDealerPoI;
        public Il2CppSystem.Collections.Generic.List<Customer> AssignedCustomers = new Il2CppSystem.Collections.Generic.List<Customer>();
        public Il2CppSystem.Collections.Generic.List<Contract> ActiveContracts = new Il2CppSystem.Collections.Generic.List<Contract>();
        public Contract currentContract;
        AttendDealBehaviour _attend;
        public AttendDealBehaviour _attendDealBehaviour { get => _attend != null ? _attend : _attend = GetComponentInChildren<AttendDealBehaviour>(true); set => _attend = value; }

        protected override void Awake()
        {
            base.Awake();
            if (!AllPlayerDealers.Contains(this)) AllPlayerDealers.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            AllPlayerDealers.Remove(this);
        }

        public void SetIsRecruited(Il2CppSystem.Object conn) => IsRecruited = true;

        public void ChangeCash(float change) => Cash += change;

        public void SetCash(float cash) => Cash = cash;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitPayment(float payment) => Cash += payment;

        public void AddCustomer(Customer customer)
        {
            if (customer == null || AssignedCustomers.Contains(customer)) return;
            AssignedCustomers.Add(customer);
            customer.AssignedDealer = this;
        }

        public void RemoveCustomer(Customer customer)
        {
            if (customer == null) return;
            AssignedCustomers.Remove(customer);
            if (customer.AssignedDealer == this) customer.AssignedDealer = null;
        }

        // Units of product carried in packages (a jar of five counts five).
        public int GetPackagedProductAmount()
        {
            int n = 0;
            foreach (var slot in ItemSlots)
            {
                var p = slot?.ItemInstance?.TryCast<ProductItemInstance>();
                if (p?.AppliedPackaging != null) n += slot.Quantity * p.AppliedPackaging.Quantity;
            }
            return n;
        }
    }

    // The buyer side of an NPC.
    public class Customer : MonoBehaviour
    {
        NPC _npc;
        public NPC NPC { get => _npc != null ? _npc : _npc = GetComponentInParent<NPC>(); set => _npc = value; }
        public Dealer AssignedDealer;
    }
}
