// Stand-in for the game's Il2CppScheduleOne.Money (only what the mod uses): the player's cash.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) =>
            cashBalance = Math.Max(0f, cashBalance + change);
    }
}
