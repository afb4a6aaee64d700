using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;

namespace MixingStationMkIII;

internal static partial class Heisenberg
{
    /// <summary>Premium-quality meth in the player's inventory; 0 on any failure.</summary>
    private static int PremiumMeth()
    {
        try
        {
            var slots = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots;
            int total = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                var product = slots[i]?.ItemInstance?.TryCast<ProductItemInstance>();
                if (product != null && product.ID == "meth" && product.Quality == EQuality.Premium) total += product.Quantity;
            }
            return total;
        }
        catch
        {
            return 0;
        }
    }
}
