// Stand-in for the game's Il2CppScheduleOne.UI.Phone.Delivery (only what the mod uses): the phone's delivery shops and their order rows.
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Il2CppScheduleOne.UI.Shop;

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    // One orderable listing in a delivery shop, with the quantity in the basket.
    public class ListingEntry : MonoBehaviour
    {
        public ShopListing MatchingListing;
        public int SelectedQuantity { get; private set; }

        public void Initialize(ShopListing match) { MatchingListing = match; SelectedQuantity = 0; }

        public void SetQuantity(int quant, bool notify = true) => SelectedQuantity = Math.Max(0, quant);
    }

    // A shop's page in the delivery app: one entry per deliverable listing of the shop interface it matches.
    public class DeliveryShop : MonoBehaviour
    {
        public string MatchingShopInterfaceName;
        public bool AvailableByDefault = true;
        public Il2CppSystem.Collections.Generic.List<ListingEntry> listingEntries = new();
        public bool IsOpen { get; private set; }
        bool _initialized;

        void Start() { if (!_initialized) Initialize(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            _initialized = true;
            var shop = Object.FindObjectsOfType<ShopInterface>(true).FirstOrDefault(s => s.ShopName == MatchingShopInterfaceName);
            if (shop == null) return;
            for (int i = 0; i < shop.Listings.Count; i++)
            {
                var listing = shop.Listings[i];
                if (listing == null || !listing.CanBeDelivered || listingEntries.Exists(e => e != null && e.MatchingListing == listing)) continue;
                var entry = new GameObject(listing.name ?? "Entry").AddComponent<ListingEntry>();
                entry.transform.SetParent(transform, false);
                entry.Initialize(listing);
                listingEntries.Add(entry);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            if (!_initialized) Initialize();
            IsOpen = true;
            gameObject.SetActive(true);
        }

    }
}
