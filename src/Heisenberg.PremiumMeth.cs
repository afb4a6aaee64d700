using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;

namespace MixingStationMkIII;

internal static partial class Heisenberg
{
    /// <summary>Units of Premium-quality meth in the player's inventory; 0 on any failure.</summary>
    private static int PremiumMeth()
    {
        try
        {
            var slots = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots;
            int total = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                var product = slots[i]?.ItemInstance?.TryCast<ProductItemInstance>();
                // Units, not packages: a jar of five counts five.
                if (product != null && product.ID == "meth" && product.Quality == EQuality.Premium)
                    total += product.Quantity * (product.AppliedPackaging != null ? product.AppliedPackaging.Quantity : 1);
            }
            return total;
        }
        catch
        {
            return 0;
        }
    }
}
