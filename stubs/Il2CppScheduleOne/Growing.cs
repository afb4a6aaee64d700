// Stand-in for the game's Il2CppScheduleOne.Growing (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace Il2CppScheduleOne.Growing
{
    public class PlantGrowthStage : MonoBehaviour
    {
        public Il2CppReferenceArray<Transform> GrowthSites = new Il2CppReferenceArray<Transform>(0);
    }

    public class Plant : MonoBehaviour
    {
        public Pot Pot;
        public ProductDefinition ProductDefinition;
        public Il2CppReferenceArray<PlantGrowthStage> GrowthStages = new Il2CppReferenceArray<PlantGrowthStage>(0);
        public PlantGrowthStage FinalGrowthStage => GrowthStages != null && GrowthStages.Length > 0 ? GrowthStages[GrowthStages.Length - 1] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        protected ItemInstance HarvestedProduct() => ProductDefinition?.GetDefaultInstance(1);
    }

    public class WeedPlant : Plant
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemInstance GetHarvestedProduct() => HarvestedProduct();
    }

    public class CocaPlant : Plant
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemInstance GetHarvestedProduct() => HarvestedProduct();
    }

    public class GrowContainer : GridItem
    {
        public Il2CppReferenceArray<SoilDefinition> AllowedSoils = new Il2CppReferenceArray<SoilDefinition>(0);

        // An empty list means the container takes any soil.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSoilAllowed(SoilDefinition soil)
        {
            if (AllowedSoils == null || AllowedSoils.Length == 0) return true;
            for (int i = 0; i < AllowedSoils.Length; i++)
                if (AllowedSoils[i] != null && soil != null && AllowedSoils[i].ID == soil.ID) return true;
            return false;
        }
    }

    public class SoilDefinition : StorableItemDefinition
    {
        // The stand-in's own soils are Good (the first value); only what the mod sets is VeryGood.
        public enum ESoilQuality { Good, VeryGood }
        public int Uses;
        public ESoilQuality SoilQuality;
        public Material DrySoilMat;
        public Material WetSoilMat;
        public Color ParticleColor;
    }

    public class SeedDefinition : StorableItemDefinition
    {
        public Plant PlantPrefab;
    }
}
