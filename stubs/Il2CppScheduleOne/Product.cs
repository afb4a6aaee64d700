// Stand-in for the game's Il2CppScheduleOne.Product (+ .Packaging) (only what the mod uses): products, their instances and packaging.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.StationFramework;
using EffectList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>;

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { }

    public class ProductDefinition : QualityItemDefinition
    {
        public EDrugType DrugType;
        public EffectList Properties = new();
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity, EQuality.Standard);
    }

    public class ProductItemInstance : QualityItemInstance
    {
        public string PackagingID;
        public ProductItemInstance() { }
        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity, quality) { }

        PackagingDefinition _packaging;
        public PackagingDefinition AppliedPackaging
        {
            get
            {
                if (string.IsNullOrEmpty(PackagingID)) return null;
                if (_packaging == null || _packaging.ID != PackagingID) _packaging = Registry.GetItem(PackagingID) as PackagingDefinition;
                return _packaging;
            }
        }

        public void SetPackaging(PackagingDefinition def) { _packaging = def; PackagingID = def?.ID; DataChanged(); }

        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            base.CanStackWith(other, checkQuantities) && ((ProductItemInstance)other).PackagingID == PackagingID;

        public override ItemData GetItemData() => new ProductItemData(ID, Quantity, Quality.ToString(), PackagingID ?? "");
    }

    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts = new();
        public Il2CppSystem.Collections.Generic.List<StationRecipe> mixRecipes = new();
        public MixOperation CurrentMixOperation;
        public bool IsMixComplete;
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
        // Product units one package holds.
        public int Quantity = 1;
    }
}
