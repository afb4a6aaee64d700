// Stand-in for the game's Il2CppScheduleOne.UI.Phone.Messages (only what the mod uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    // The panel in a text thread that shows who the other side is.
    public class MessageSenderInterface : MonoBehaviour { }

    // The phone app that lists the recruited dealers and the customers assigned to the one on display.
    public class DealerManagementApp : MonoBehaviour
    {
        static DealerManagementApp _instance;
        public static DealerManagementApp Instance => _instance != null ? _instance : _instance = FindObjectsOfType<DealerManagementApp>(true).FirstOrDefault();
        public Dealer SelectedDealer;
        public RectTransform Content;
        public Il2CppReferenceArray<RectTransform> CustomerEntries = new Il2CppReferenceArray<RectTransform>(0);
        public Text CustomerTitleLabel;
        public Button AssignCustomerButton;
        public bool isOpen;

        void Awake() => _instance = this;

        public void SetOpen(bool open)
        {
            isOpen = open;
            gameObject.SetActive(open);
            if (open) Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDisplayedDealer(Dealer dealer)
        {
            SelectedDealer = dealer;
            Refresh();
        }

        // Shows one customer entry (its "Name" text) per assigned customer, up to MAX_CUSTOMERS entries.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            var customers = SelectedDealer != null ? SelectedDealer.AssignedCustomers : null;
            int count = customers != null ? customers.Count : 0;
            for (int i = 0; i < CustomerEntries.Length && i < Dealer.MAX_CUSTOMERS; i++)
            {
                var entry = CustomerEntries[i];
                if (entry == null) continue;
                entry.gameObject.SetActive(i < count);
                var name = i < count ? entry.Find("Name")?.GetComponent<Text>() : null;
                if (name != null) name.text = customers[i]?.NPC?.FullName ?? "";
            }
            if (CustomerTitleLabel != null) CustomerTitleLabel.text = $"Assigned Customers ({count}/{Dealer.MAX_CUSTOMERS})";
            if (AssignCustomerButton != null) AssignCustomerButton.gameObject.SetActive(SelectedDealer != null && count < Dealer.MAX_CUSTOMERS);
        }

        public void AddCustomer(Customer customer)
        {
            SelectedDealer?.AddCustomer(customer);
            Refresh();
        }

        public void RemoveCustomer(Customer customer)
        {
            SelectedDealer?.RemoveCustomer(customer);
            Refresh();
        }
    }
}
