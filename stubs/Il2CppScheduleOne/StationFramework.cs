// Stand-in for the game's Il2CppScheduleOne.StationFramework (only what the mod uses): station recipes.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.StationFramework
{
    // Ingredients in, Product out (a mix recipe: a product and a mixer make a new product).
    public class StationRecipe : Il2CppSystem.Object
    {
        public class ItemQuantity : Il2CppSystem.Object
        {
            public ItemDefinition Item;
            public int Quantity = 1;
        }

        public ItemQuantity Product;
        public Il2CppSystem.Collections.Generic.List<ItemQuantity> Ingredients = new();
    }
}
