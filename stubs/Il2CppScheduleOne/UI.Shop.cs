// Stand-in for the game's Il2CppScheduleOne.UI.Shop (only what the mod uses): shops, their listings and listing buttons.
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using Il2CppTMPro;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing : Il2CppSystem.Object
    {
        public string name;
        public StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool LimitedStock;
        public bool CanBeDelivered;
        public bool UseIconTint;
        public bool EnforceMinimumGameCreationVersion;

        public float Price => OverridePrice ? OverriddenPrice : Item != null ? Item.BasePurchasePrice : 0f;
        public bool ShouldShow() => Item != null;
    }

    // One listing's button on the shop's counter.
    public class ListingUI : MonoBehaviour
    {
        public ShopListing Listing;
        public Image Icon;
        public TextMeshProUGUI NameLabel;
        public TextMeshProUGUI PriceLabel;
        public GameObject LockedContainer;

        public void Initialize(ShopListing listing)
        {
            Listing = listing;
            if (NameLabel != null) NameLabel.text = listing?.Item?.Name ?? listing?.name;
            if (PriceLabel != null) PriceLabel.text = "$" + (listing?.Price ?? 0f).ToString("N0");
            if (Icon != null) Icon.sprite = listing?.Item?.Icon;
            UpdateLock();
        }

        // The locked marker shows while the player's rank is below the item's.
        internal void UpdateLock()
        {
            var level = DevUtilities.NetworkSingleton<Levelling.LevelManager>.Instance;
            var need = Listing?.Item?.RequiredRank ?? default;
            if (LockedContainer != null && level != null)
                LockedContainer.SetActive(level.Rank < need.Rank || (level.Rank == need.Rank && level.Tier < need.Tier));
        }

        // Hovering a button shows its listing in the shop's detail panel.
        public void HoverStart() => GetComponentInParent<ShopInterface>(true)?.DetailPanel?.Open(this);
    }

    // The panel that describes the selected listing.
    public class ShopDetailPanel : MonoBehaviour
    {
        public TextMeshProUGUI NameLabel;
        public TextMeshProUGUI DescriptionLabel;
        public ListingUI Listing;

        public void Open(ListingUI listing)
        {
            Listing = listing;
            gameObject.SetActive(true);
            if (NameLabel != null) NameLabel.text = listing?.Listing?.Item?.Name;
            if (DescriptionLabel != null) DescriptionLabel.text = listing?.Listing?.Item?.Description;
        }

    }

    public class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new();

        public string ShopName;
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new();
        public Il2CppSystem.Collections.Generic.List<ListingUI> listingUI = new();
        public ScrollRect ListingScrollRect;
        public ShopDetailPanel DetailPanel;
        public ListingUI ListingUIPrefab;
        public bool IsOpen { get; private set; }

        // The counter buttons are made for the listings the shop has when it wakes.
        protected virtual void Awake()
        {
            if (!AllShops.Contains(this)) AllShops.Add(this);
            for (int i = 0; i < Listings.Count; i++)
                if (!listingUI.Exists(u => u != null && u.Listing == Listings[i])) CreateListingUI(Listings[i]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        protected virtual void OnDestroy() => AllShops.Remove(this);

        public void CreateListingUI(ShopListing listing)
        {
            if (listing == null) return;
            var parent = ListingScrollRect != null && ListingScrollRect.content != null ? ListingScrollRect.content : transform;
            var ui = ListingUIPrefab != null ? Object.Instantiate(ListingUIPrefab, parent) : new GameObject().AddComponent<ListingUI>();
            ui.name = listing.name ?? "Listing";
            ui.transform.SetParent(parent, false);
            ui.gameObject.SetActive(true);
            ui.Initialize(listing);
            listingUI.Add(ui);
        }

        // An opened shop shows each listing's lock for the player's rank now.
        public void SetIsOpen(bool isOpen)
        {
            IsOpen = isOpen;
            if (isOpen) foreach (var ui in listingUI) ui?.UpdateLock();
        }
    }
}
