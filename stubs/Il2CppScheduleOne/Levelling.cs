// Stand-in for the game's Il2CppScheduleOne.Levelling (only what the mod uses): ranks and the player's level.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Levelling
{
    // In rank order (the mod's settings list them so and compare them by value).
    public enum ERank { Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin }

    public struct FullRank
    {
        public ERank Rank;
        public int Tier;
        public FullRank(ERank rank, int tier) { Rank = rank; Tier = tier; }
        public override string ToString() => $"{Rank} {Tier}";
    }

    public class LevelManager : NetworkSingleton<LevelManager>
    {
        public ERank Rank;
        public int Tier = 1;
        public FullRank GetFullRank() => new FullRank(Rank, Tier);
    }
}
