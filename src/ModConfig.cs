/*
 * Registers the mod's settings as entries in one MelonPreferences category and exposes them
 * through static members that read each entry's Value when they are called. Init must run before
 * anything is read. It creates the category, creates each entry with its default, fills the three
 * keyed dictionaries, and then writes the category to file. Most named properties pass the raw
 * value through Math.Max or Math.Clamp, so an out-of-range number in the config file is corrected
 * on every read while the stored value stays as written. Keyed values reached through Int, Float
 * and Str come back exactly as stored, with no bounds applied.
 */
using System.Collections.Generic;
using MelonLoader;

namespace MixingStationMkIII
{
    /// <summary>
    /// Player-tweakable settings. Loaded from UserData/MelonPreferences.cfg
    /// (created on first run). Every consumer reads current values via
    /// these static properties - no caching, so changes apply on reload.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// The category that holds every entry. It stays null until Init assigns it, and AddInt,
        /// AddFloat and AddStr dereference it, so those helpers work only after Init has created
        /// the category.
        /// </summary>
        private static MelonPreferences_Category _cat;
        /// <summary>
        /// Each entry field stays null until Init assigns it, so any property that dereferences one
        /// throws a NullReferenceException if it is read before Init.
        /// </summary>
        private static MelonPreferences_Entry<int> _maxMixSteps;
        private static MelonPreferences_Entry<float> _mixTimeMultiplier;
        private static MelonPreferences_Entry<int> _firstMixMinutes;
        private static MelonPreferences_Entry<int> _extraMixMinutes;
        private static MelonPreferences_Entry<int> _machinePrice;
        private static MelonPreferences_Entry<string> _requiredRank;
        private static MelonPreferences_Entry<int> _requiredRankTier;
        private static MelonPreferences_Entry<bool> _enableDebugSpawn;
        private static MelonPreferences_Entry<string> _debugSpawnKey;
        /// <summary>
        /// The only entry read with null handling. CapnCookSpot uses ?. and ??, so it yields "Auto"
        /// before Init or when the stored string is null, where the other string properties would
        /// throw or return null.
        /// </summary>
        private static MelonPreferences_Entry<string> _capnSpot;

        /// <summary>
        /// Bounds the stage count to 1..16 on every read: a config value of 0 yields 1, 25 yields
        /// 16, and the default 3 passes through unchanged.
        /// </summary>
        public static int MaxMixSteps => System.Math.Clamp(_maxMixSteps.Value, 1, 16);
        /// <summary>
        /// Only a floor of 0.01 is applied, so 0 or a negative multiplier such as -2 becomes 0.01
        /// before it reaches a caller, while large values such as 10 pass through with no upper
        /// limit.
        /// </summary>
        public static float MixTimeMultiplier => System.Math.Max(0.01f, _mixTimeMultiplier.Value);
        /// <summary>
        /// Both stage lengths are floored at one minute, so 0 or -5 in the file reads as 1; there
        /// is no upper bound.
        /// </summary>
        public static int FirstMixMinutes => System.Math.Max(1, _firstMixMinutes.Value);
        public static int ExtraMixMinutes => System.Math.Max(1, _extraMixMinutes.Value);
        /// <summary>
        /// This and every other *Price property is floored at 0, so a negative price such as -100
        /// reads as 0, and 0 itself passes through.
        /// </summary>
        public static int MachinePrice => System.Math.Max(0, _machinePrice.Value);
        /// <summary>
        /// Rank strings are returned as stored and are not checked against the names listed in the
        /// entry's description, so a misspelt name, an empty string or null reaches the caller
        /// unchanged.
        /// </summary>
        public static string RequiredRank => _requiredRank.Value;
        /// <summary>
        /// Every *RankTier property clamps to 1..5 in the same way: 0 reads as 1, 9 reads as 5, and
        /// the value in the file is left as written.
        /// </summary>
        public static int RequiredRankTier => System.Math.Clamp(_requiredRankTier.Value, 1, 5);
        public static bool EnableDebugSpawn => _enableDebugSpawn.Value;
        /// <summary>
        /// Returned as raw text; nothing in this class checks that it names a valid key.
        /// </summary>
        public static string DebugSpawnKey => _debugSpawnKey.Value;

        // -------- High-Intensity Grow Light --------
        private static MelonPreferences_Entry<int> _hiPrice;
        private static MelonPreferences_Entry<string> _hiRank;
        private static MelonPreferences_Entry<int> _hiRankTier;
        private static MelonPreferences_Entry<float> _hiGrowBonus;

        public static int HiLightPrice => System.Math.Max(0, _hiPrice.Value);
        public static string HiLightRank => _hiRank.Value;
        public static int HiLightRankTier => System.Math.Clamp(_hiRankTier.Value, 1, 5);
        /// <summary>
        /// The four grow bonuses are the only named float properties with no bound at all, so a
        /// negative or very large bonus in the file is returned exactly as stored.
        /// </summary>
        public static float HiLightGrowBonus => _hiGrowBonus.Value;

        // -------- UltraSpectrum LED Array --------
        private static MelonPreferences_Entry<int> _usPrice;
        private static MelonPreferences_Entry<string> _usRank;
        private static MelonPreferences_Entry<int> _usRankTier;
        private static MelonPreferences_Entry<float> _usGrowBonus;

        public static int UltraLightPrice => System.Math.Max(0, _usPrice.Value);
        public static string UltraLightRank => _usRank.Value;
        public static int UltraLightRankTier => System.Math.Clamp(_usRankTier.Value, 1, 5);
        /// <summary>
        /// Passed through unbounded like HiLightGrowBonus; its default of 0.5 is set in Init.
        /// </summary>
        public static float UltraLightGrowBonus => _usGrowBonus.Value;

        // -------- S1Farms pots (priced and ranked here) --------
        private static MelonPreferences_Entry<int> _deepPrice;
        private static MelonPreferences_Entry<string> _deepRank;
        private static MelonPreferences_Entry<int> _deepTier;
        /// <summary>
        /// The pot, bed, soil, station, rack, press and packaging groups all repeat the same trio:
        /// a price floored at 0, a rank string passed through, and a tier clamped to 1..5.
        /// </summary>
        public static int DeepBedPrice => System.Math.Max(0, _deepPrice.Value);
        public static string DeepBedRank => _deepRank.Value;
        public static int DeepBedRankTier => System.Math.Clamp(_deepTier.Value, 1, 5);

        private static MelonPreferences_Entry<int> _hydroPrice;
        private static MelonPreferences_Entry<string> _hydroRank;
        private static MelonPreferences_Entry<int> _hydroTier;
        public static int HydroPrice => System.Math.Max(0, _hydroPrice.Value);
        public static string HydroRank => _hydroRank.Value;
        public static int HydroRankTier => System.Math.Clamp(_hydroTier.Value, 1, 5);

        private static MelonPreferences_Entry<int> _indPrice;
        private static MelonPreferences_Entry<string> _indRank;
        private static MelonPreferences_Entry<int> _indTier;
        public static int IndustrialPrice => System.Math.Max(0, _indPrice.Value);
        public static string IndustrialRank => _indRank.Value;
        public static int IndustrialRankTier => System.Math.Clamp(_indTier.Value, 1, 5);

        private static MelonPreferences_Entry<int> _bunkPrice;
        private static MelonPreferences_Entry<int> _bunkTier;
        private static MelonPreferences_Entry<string> _bunkRank;
        public static int BunkPrice => System.Math.Max(0, _bunkPrice.Value);
        public static string BunkRank => _bunkRank.Value;
        public static int BunkRankTier => System.Math.Clamp(_bunkTier.Value, 1, 5);
        private static MelonPreferences_Entry<int> _expPrice;
        private static MelonPreferences_Entry<int> _expTier;
        private static MelonPreferences_Entry<string> _expRank;
        public static int ExperimentalPrice => System.Math.Max(0, _expPrice.Value);
        public static string ExperimentalRank => _expRank.Value;
        public static int ExperimentalRankTier => System.Math.Clamp(_expTier.Value, 1, 5);
        private static MelonPreferences_Entry<int> _apexPrice;
        private static MelonPreferences_Entry<int> _apexTier;
        private static MelonPreferences_Entry<string> _apexRank;
        public static int ApexPrice => System.Math.Max(0, _apexPrice.Value);
        public static string ApexRank => _apexRank.Value;
        public static int ApexRankTier => System.Math.Clamp(_apexTier.Value, 1, 5);

        // -------- Prismatic Radiance Array --------
        private static MelonPreferences_Entry<int> _prismPrice;
        private static MelonPreferences_Entry<int> _prismTier;
        private static MelonPreferences_Entry<string> _prismRank;
        private static MelonPreferences_Entry<float> _prismBonus;
        /// <summary>
        /// Prism and Helios follow the grow-light pattern: the price is floored at 0, the tier is
        /// clamped to 1..5, and the grow bonus is passed through unbounded.
        /// </summary>
        public static int PrismPrice => System.Math.Max(0, _prismPrice.Value);
        public static string PrismRank => _prismRank.Value;
        public static int PrismRankTier => System.Math.Clamp(_prismTier.Value, 1, 5);
        public static float PrismGrowBonus => _prismBonus.Value;

        // -------- Helios Growth Reactor --------
        private static MelonPreferences_Entry<int> _heliosPrice;
        private static MelonPreferences_Entry<int> _heliosTier;
        private static MelonPreferences_Entry<string> _heliosRank;
        private static MelonPreferences_Entry<float> _heliosBonus;
        public static int HeliosPrice => System.Math.Max(0, _heliosPrice.Value);
        public static string HeliosRank => _heliosRank.Value;
        public static int HeliosRankTier => System.Math.Clamp(_heliosTier.Value, 1, 5);
        /// <summary>
        /// Its default of 1.0f is returned unclamped, like the other grow bonuses.
        /// </summary>
        public static float HeliosGrowBonus => _heliosBonus.Value;

        // -------- Soils --------
        private static MelonPreferences_Entry<int> _ultraSoilPrice;
        private static MelonPreferences_Entry<int> _ultraSoilTier;
        private static MelonPreferences_Entry<string> _ultraSoilRank;
        public static int UltraSoilPrice => System.Math.Max(0, _ultraSoilPrice.Value);
        public static string UltraSoilRank => _ultraSoilRank.Value;
        public static int UltraSoilRankTier => System.Math.Clamp(_ultraSoilTier.Value, 1, 5);

        private static MelonPreferences_Entry<int> _chernoPrice;
        private static MelonPreferences_Entry<int> _chernoTier;
        private static MelonPreferences_Entry<string> _chernoRank;
        public static int ChernozemPrice => System.Math.Max(0, _chernoPrice.Value);
        public static string ChernozemRank => _chernoRank.Value;
        public static int ChernozemRankTier => System.Math.Clamp(_chernoTier.Value, 1, 5);

        private static MelonPreferences_Entry<int> _budMultiplier;
        /// <summary>
        /// Clamped to 1..4, so the default 3 passes, 0 reads as 1, and 6 reads as 4.
        /// </summary>
        public static int BudSiteMultiplier => System.Math.Clamp(_budMultiplier.Value, 1, 4);

        // -------- Dealer Supply Station --------
        private static MelonPreferences_Entry<int> _dsPrice;
        private static MelonPreferences_Entry<int> _dsTier;
        private static MelonPreferences_Entry<string> _dsRank;
        private static MelonPreferences_Entry<int> _dsRows;
        private static MelonPreferences_Entry<int> _dsBelow;
        private static MelonPreferences_Entry<bool> _dsNotify;
        private static MelonPreferences_Entry<bool> _rvHome;
        public static int DealerStationPrice => System.Math.Max(0, _dsPrice.Value);
        public static string DealerStationRank => _dsRank.Value;
        public static int DealerStationRankTier => System.Math.Clamp(_dsTier.Value, 1, 5);
        /// <summary>
        /// Clamped to 1..40: the default 12 passes, 0 reads as 1, and 100 reads as 40.
        /// </summary>
        public static int DealerStationRows => System.Math.Clamp(_dsRows.Value, 1, 40);
        /// <summary>
        /// Floored at 1 with no upper bound, so 0 or a negative threshold reads as 1.
        /// </summary>
        public static int DealerRestockBelow => System.Math.Max(1, _dsBelow.Value);
        public static bool DealerRestockNotify => _dsNotify.Value;
        /// <summary>
        /// A plain bool, returned without change.
        /// </summary>
        public static bool CapnRvHome => _rvHome.Value;
        // Preferred mixing spot for Cap'n Cook's Krystal Ship.
        public static string CapnCookSpot => _capnSpot?.Value ?? "Auto";

        // -------- Drying Rack MkII --------
        private static MelonPreferences_Entry<int> _drPrice;
        private static MelonPreferences_Entry<int> _drTier;
        private static MelonPreferences_Entry<string> _drRank;
        private static MelonPreferences_Entry<float> _drCap;
        private static MelonPreferences_Entry<float> _drSpeed;
        public static int DryingRackPrice => System.Math.Max(0, _drPrice.Value);
        public static string DryingRackRank => _drRank.Value;
        public static int DryingRackRankTier => System.Math.Clamp(_drTier.Value, 1, 5);
        /// <summary>
        /// Both drying multipliers are clamped to 1..10, so a value under 1 such as 0.5 reads as 1
        /// and 15 reads as 10.
        /// </summary>
        public static float DryingRackCapacityMultiplier => System.Math.Clamp(_drCap.Value, 1f, 10f);
        public static float DryingRackSpeed => System.Math.Clamp(_drSpeed.Value, 1f, 10f);

        // -------- Brick Press MkII --------
        private static MelonPreferences_Entry<int> _bpPrice;
        private static MelonPreferences_Entry<int> _bpTier;
        private static MelonPreferences_Entry<string> _bpRank;
        private static MelonPreferences_Entry<float> _bpSeconds;
        private static MelonPreferences_Entry<bool> _verboseHooks;
        public static int BrickPressPrice => System.Math.Max(0, _bpPrice.Value);
        public static string BrickPressRank => _bpRank.Value;
        public static int BrickPressRankTier => System.Math.Clamp(_bpTier.Value, 1, 5);
        /// <summary>
        /// An unclamped bool. It is declared with the brick press entries but created among the
        /// packaging entries in Init; the order of these declarations has no effect on reads.
        /// </summary>
        public static bool VerboseHooks => _verboseHooks.Value;

        // -------- Boost Board --------
        private static MelonPreferences_Entry<int> _bbPrice;
        private static MelonPreferences_Entry<float> _bbSpeed;
        private static MelonPreferences_Entry<float> _bbBoost;
        private static MelonPreferences_Entry<float> _bbThrust;
        private static MelonPreferences_Entry<string> _bbKey;
        private static MelonPreferences_Entry<string> _hvUp;
        private static MelonPreferences_Entry<string> _hvDown;
        private static MelonPreferences_Entry<int> _hpPrice;
        private static MelonPreferences_Entry<int> _haPrice;
        private static MelonPreferences_Entry<float> _hpSpeed;
        private static MelonPreferences_Entry<float> _hpBoost;
        private static MelonPreferences_Entry<float> _hpMax;
        private static MelonPreferences_Entry<float> _haSpeed;
        private static MelonPreferences_Entry<float> _haBoost;
        private static MelonPreferences_Entry<float> _hvClimb;
        private static MelonPreferences_Entry<float> _hvFall;
        public static int BoostBoardPrice => System.Math.Max(0, _bbPrice.Value);
        /// <summary>
        /// Board and hover speeds share a floor of 0.5 but have different ceilings: 5 for this
        /// board, 6 for the prototype and 8 for the advanced one. The default 1.2 passes, and 9
        /// would read as 5 here.
        /// </summary>
        public static float BoostBoardSpeed => System.Math.Clamp(_bbSpeed.Value, 0.5f, 5f);
        /// <summary>
        /// Boost multipliers share the range 1..5, so 0.8 reads as 1.
        /// </summary>
        public static float BoostBoardBoost => System.Math.Clamp(_bbBoost.Value, 1f, 5f);
        /// <summary>
        /// The range starts at 0, so a thrust of 0 is accepted as written, and values above 60 are
        /// capped; the default 9 passes.
        /// </summary>
        public static float BoostBoardThrust => System.Math.Clamp(_bbThrust.Value, 0f, 60f);
        /// <summary>
        /// Key names are returned as unparsed text, like DebugSpawnKey.
        /// </summary>
        public static string BoostBoardKey => _bbKey.Value;
        /// <summary>
        /// The prototype's speed range is 0.5..6 and its boost range is 1..5, so its defaults of
        /// 1.6 and 1.5 both pass unchanged.
        /// </summary>
        public static int ProtoHoverPrice => System.Math.Max(0, _hpPrice.Value);
        public static float ProtoHoverSpeed => System.Math.Clamp(_hpSpeed.Value, 0.5f, 6f);
        public static float ProtoHoverBoost => System.Math.Clamp(_hpBoost.Value, 1f, 5f);
        /// <summary>
        /// The height range 0..50 includes 0; the default 2.2 passes.
        /// </summary>
        public static float ProtoHoverMax => System.Math.Clamp(_hpMax.Value, 0f, 50f);
        public static int AdvHoverPrice => System.Math.Max(0, _haPrice.Value);
        /// <summary>
        /// This ceiling of 8 is the highest of the three speed ranges; the default 2.1 passes.
        /// </summary>
        public static float AdvHoverSpeed => System.Math.Clamp(_haSpeed.Value, 0.5f, 8f);
        public static float AdvHoverBoost => System.Math.Clamp(_haBoost.Value, 1f, 5f);
        /// <summary>
        /// The climb rate is clamped to 0.2..20 and the fall speed to 0.5..30, so a zero in the
        /// file reads as the floor, not as 0.
        /// </summary>
        public static float HoverClimbRate => System.Math.Clamp(_hvClimb.Value, 0.2f, 20f);
        public static float HoverFallSpeed => System.Math.Clamp(_hvFall.Value, 0.5f, 30f);
        public static string HoverUpKey => _hvUp.Value;
        public static string HoverDownKey => _hvDown.Value;
        /// <summary>
        /// The body refers to _bbHandling, which is declared on the next line. C# allows this
        /// because member declaration order inside a class does not matter for such references. The
        /// value is clamped to 1..3.
        /// </summary>
        public static float BoostBoardHandling => System.Math.Clamp(_bbHandling.Value, 1f, 3f);
        private static MelonPreferences_Entry<float> _bbHandling;
        private static MelonPreferences_Entry<int> _skatePrice;
        public static int GoldenSkateboardPrice => System.Math.Max(0, _skatePrice.Value);
        private static MelonPreferences_Entry<int> _bpSlots;
        /// <summary>
        /// Clamped to 2..8, so 1 reads as 2 and 12 reads as 8; the default 4 passes.
        /// </summary>
        public static int BrickPressProductSlots => System.Math.Clamp(_bpSlots.Value, 2, 8);

        // -------- Brick Press MkII --------
        public static float BrickPressSeconds => System.Math.Clamp(_bpSeconds.Value, 1.5f, 600f);

        // -------- Packaging Station MkIII --------
        private static MelonPreferences_Entry<int> _pkPrice;
        private static MelonPreferences_Entry<int> _pkTier;
        private static MelonPreferences_Entry<string> _pkRank;
        private static MelonPreferences_Entry<float> _pkBag;
        private static MelonPreferences_Entry<float> _pkJar;
        public static int PackStationPrice => System.Math.Max(0, _pkPrice.Value);
        public static string PackStationRank => _pkRank.Value;
        public static int PackStationRankTier => System.Math.Clamp(_pkTier.Value, 1, 5);
        /// <summary>
        /// Bag and jar times share the range 0.5..600 seconds, so 0 reads as 0.5 and 1000 reads as
        /// 600.
        /// </summary>
        public static float PackStationBagSeconds => System.Math.Clamp(_pkBag.Value, 0.5f, 600f);
        public static float PackStationJarSeconds => System.Math.Clamp(_pkJar.Value, 0.5f, 600f);

        // -------- Keyed values --------
        // Entries registered in Init and read by key through Int / Float / Str.
        private static readonly Dictionary<string, MelonPreferences_Entry<int>> _ints = new Dictionary<string, MelonPreferences_Entry<int>>();
        private static readonly Dictionary<string, MelonPreferences_Entry<float>> _floats = new Dictionary<string, MelonPreferences_Entry<float>>();
        private static readonly Dictionary<string, MelonPreferences_Entry<string>> _strs = new Dictionary<string, MelonPreferences_Entry<string>>();

        /// <summary>
        /// Assigns through the indexer, so a second call with the same key replaces the stored
        /// entry reference instead of throwing. It needs _cat to be set, which is why it is called
        /// only after the category is created.
        /// </summary>
        private static void AddInt(string k, int d, string name, string desc = null)
            => _ints[k] = _cat.CreateEntry<int>(k, d, name, desc);

        private static void AddFloat(string k, float d, string name, string desc = null)
            => _floats[k] = _cat.CreateEntry<float>(k, d, name, desc);

        private static void AddStr(string k, string d, string name, string desc = null)
            => _strs[k] = _cat.CreateEntry<string>(k, d, name, desc);

        /// <summary>
        /// Reads straight from the dictionary, so a key that was never registered, or any call made
        /// before Init, throws KeyNotFoundException. The value has no floor or clamp, so a negative
        /// price in the file comes back negative.
        /// </summary>
        public static int Int(string k) => _ints[k].Value;
        /// <summary>
        /// Uses the same lookup rules as Int, applied to the float entries.
        /// </summary>
        public static float Float(string k) => _floats[k].Value;
        /// <summary>
        /// Uses the same lookup rules as Int; a stored null string is returned as null.
        /// </summary>
        public static string Str(string k) => _strs[k].Value;

        /// <summary>
        /// Must run before any property or keyed read. Calling it again repeats every CreateEntry
        /// and overwrites the fields and dictionary slots with whatever those calls return.
        /// </summary>
        public static void Init()
        {
            // Created first because every CreateEntry and Add* call below goes through _cat.
            _cat = MelonPreferences.CreateCategory("MixingStationMkIII", "Mixing Station MkIII");

            // -------- Mix timing --------
            _maxMixSteps = _cat.CreateEntry("MaxMixSteps", 3, "Max mix steps",
                "Maximum number of sequential mix stages (= ingredient slots) on the MkIII. Takes effect after a game restart.");
            // Float defaults need the f suffix. Writing 1 instead of 1f would infer an int entry,
            // which cannot be assigned to this float field and would not compile.
            _mixTimeMultiplier = _cat.CreateEntry("MixTimeMultiplier", 1f, "Mix time multiplier",
                "Multiplies the MkIII stage times (FirstMixMinutes / ExtraMixMinutes). 0.5 = twice as fast, 2.0 = half speed.");
            _firstMixMinutes = _cat.CreateEntry("FirstMixMinutes", 40, "First mix minutes",
                "In-game minutes for the first mix stage (1 in-game minute is about 1 real second). Independent of quantity.");
            _extraMixMinutes = _cat.CreateEntry("ExtraMixMinutes", 20, "Extra mix minutes",
                "In-game minutes each additional mix stage adds, so longer chains are rewarded.");

            // -------- Purchase --------
            _machinePrice = _cat.CreateEntry("MachinePrice", 8500, "Machine price",
                "Shop price of the Mixing Station MkIII (the Mk2 costs 2000).");
            _requiredRank = _cat.CreateEntry("RequiredRank", "Shot_Caller", "Required rank",
                "Rank needed to buy it: Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin.");
            _requiredRankTier = _cat.CreateEntry("RequiredRankTier", 1, "Required rank tier",
                "Tier (1-5) of the required rank.");

            // Defaults to false, so the spawn stays off unless the file sets it to true.
            _enableDebugSpawn = _cat.CreateEntry("EnableDebugSpawn", false, "Enable debug spawn",
                "If true, pressing the debug key in-game puts a Mixing Station MkIII in your inventory for free.");
            _debugSpawnKey = _cat.CreateEntry("DebugSpawnKey", "F8", "Debug spawn key",
                "Key for the debug spawn (UnityEngine KeyCode name).");

            // -------- High-Intensity Grow Light --------
            _hiPrice = _cat.CreateEntry("HiLightPrice", 600, "High-Intensity light price",
                "Shop price of the High-Intensity Grow Light.");
            _hiRank = _cat.CreateEntry("HiLightRank", "Hustler", "High-Intensity light rank",
                "Rank needed to buy the High-Intensity Grow Light (same names as RequiredRank).");
            _hiRankTier = _cat.CreateEntry("HiLightRankTier", 5, "High-Intensity light rank tier",
                "Tier (1-5) of that rank.");
            _hiGrowBonus = _cat.CreateEntry("HiLightGrowBonus", 0.4f, "High-Intensity light grow bonus",
                "Extra growth speed under a High-Intensity Grow Light (0.4 = 40% faster than a normal grow light).");

            _usPrice = _cat.CreateEntry("UltraLightPrice", 1500, "UltraSpectrum price",
                "Shop price of the UltraSpectrum LED Array.");
            _usRank = _cat.CreateEntry("UltraLightRank", "Bagman", "UltraSpectrum rank",
                "Rank needed to buy the UltraSpectrum LED Array (same names as RequiredRank).");
            _usRankTier = _cat.CreateEntry("UltraLightRankTier", 5, "UltraSpectrum rank tier",
                "Tier (1-5) of that rank.");
            _usGrowBonus = _cat.CreateEntry("UltraLightGrowBonus", 0.5f, "UltraSpectrum grow bonus",
                "Extra growth speed under an UltraSpectrum LED Array (0.5 = 50% faster than a normal grow light).");

            // -------- S1Farms pots (priced and ranked here) --------
            _deepPrice = _cat.CreateEntry("DeepBedPotPrice", 250, "Deep Bed Pot price");
            _deepRank = _cat.CreateEntry("DeepBedPotRank", "Hustler", "Deep Bed Pot rank");
            _deepTier = _cat.CreateEntry("DeepBedPotRankTier", 4, "Deep Bed Pot rank tier");
            _hydroPrice = _cat.CreateEntry("HydroPotPrice", 450, "Hydro Pot price");
            _hydroRank = _cat.CreateEntry("HydroPotRank", "Bagman", "Hydro Pot rank");
            _hydroTier = _cat.CreateEntry("HydroPotRankTier", 4, "Hydro Pot rank tier");
            _indPrice = _cat.CreateEntry("IndustrialPotPrice", 1000, "Industrial Pot price");
            _indRank = _cat.CreateEntry("IndustrialPotRank", "Enforcer", "Industrial Pot rank");
            _indTier = _cat.CreateEntry("IndustrialPotRankTier", 2, "Industrial Pot rank tier");
            _bunkPrice = _cat.CreateEntry("BunkBedPrice", 800, "Bunk Bed price");
            _bunkRank = _cat.CreateEntry("BunkBedRank", "Hustler", "Bunk Bed rank");
            _bunkTier = _cat.CreateEntry("BunkBedRankTier", 3, "Bunk Bed rank tier");
            _expPrice = _cat.CreateEntry("ExperimentalPotPrice", 3000, "Experimental Pot price");
            _expRank = _cat.CreateEntry("ExperimentalPotRank", "Underlord", "Experimental Pot rank");
            _expTier = _cat.CreateEntry("ExperimentalPotRankTier", 1, "Experimental Pot rank tier");
            _apexPrice = _cat.CreateEntry("ApexPotPrice", 10000, "Apex Pot price");
            _apexRank = _cat.CreateEntry("ApexPotRank", "Baron", "Apex Pot rank");
            _apexTier = _cat.CreateEntry("ApexPotRankTier", 1, "Apex Pot rank tier");

            // -------- Prismatic Radiance Array --------
            _prismPrice = _cat.CreateEntry("PrismaticPrice", 3500, "Prismatic Radiance Array price");
            _prismRank = _cat.CreateEntry("PrismaticRank", "Block_Boss", "Prismatic Radiance Array rank");
            _prismTier = _cat.CreateEntry("PrismaticRankTier", 4, "Prismatic Radiance Array rank tier");
            _prismBonus = _cat.CreateEntry("PrismaticGrowBonus", 0.75f, "Prismatic Radiance Array grow bonus",
                "Extra growth speed under a Prismatic Radiance Array (0.75 = 75% faster than a normal grow light).");

            // -------- Helios Growth Reactor --------
            _heliosPrice = _cat.CreateEntry("HeliosPrice", 8000, "Helios Growth Reactor price");
            _heliosRank = _cat.CreateEntry("HeliosRank", "Kingpin", "Helios Growth Reactor rank");
            _heliosTier = _cat.CreateEntry("HeliosRankTier", 1, "Helios Growth Reactor rank tier");
            _heliosBonus = _cat.CreateEntry("HeliosGrowBonus", 1.0f, "Helios Growth Reactor grow bonus",
                "Extra growth speed under a Helios Growth Reactor (1.0 = 100% faster than a normal grow light).");

            // -------- Soils --------
            _ultraSoilPrice = _cat.CreateEntry("UltraSoilPrice", 180, "Ultra Long-Life Soil price");
            _ultraSoilRank = _cat.CreateEntry("UltraSoilRank", "Peddler", "Ultra Long-Life Soil rank");
            _ultraSoilTier = _cat.CreateEntry("UltraSoilRankTier", 4, "Ultra Long-Life Soil rank tier");
            _chernoPrice = _cat.CreateEntry("ChernozemPrice", 350, "Luxury Chernozem Soil price");
            _chernoRank = _cat.CreateEntry("ChernozemRank", "Hustler", "Luxury Chernozem Soil rank");
            _chernoTier = _cat.CreateEntry("ChernozemRankTier", 5, "Luxury Chernozem Soil rank tier");
            // The default 3 lies inside the 1..4 range that BudSiteMultiplier applies.
            _budMultiplier = _cat.CreateEntry("BudSiteMultiplier", 3, "Bud site multiplier",
                "Vanilla plants have a fixed number of bud sites (16 for weed), which caps the yield of one plant no matter how good the pot is. This multiplies the number of sites (3 = up to 48 buds). 1 = vanilla.");

            // -------- Dealer Supply Station --------
            _dsPrice = _cat.CreateEntry("DealerStationPrice", 2500, "Dealer Supply Station price");
            _dsRank = _cat.CreateEntry("DealerStationRank", "Enforcer", "Dealer Supply Station rank");
            _dsTier = _cat.CreateEntry("DealerStationRankTier", 3, "Dealer Supply Station rank tier");
            // The default 12 lies inside the 1..40 clamp of DealerStationRows.
            _dsRows = _cat.CreateEntry("DealerStationRows", 12, "Dealer Supply Station dealer rows",
                "How many dealer rows a station has room for (changing this after placing stations moves the cash row - empty them first).");
            _dsBelow = _cat.CreateEntry("DealerRestockBelow", 20, "Dealer restock threshold",
                "A dealer goes to restock when carrying fewer than this many units of packaged product.");
            _dsNotify = _cat.CreateEntry("DealerRestockNotify", true, "Dealer restock notifications",
                "Phone notification when a dealer restocks.");
            _rvHome = _cat.CreateEntry("CapnRvHome", true, "RV as a real home",
                "The Krystal Ship is a real NPC home (the game's own door and night routine). Off: the older RV behaviour.");
            // Stored as free text, and CapnCookSpot returns it without checking it against the
            // options named in the description.
            _capnSpot = _cat.CreateEntry("CapnCookSpot", "Auto", "Krystal Ship spot",
                "Where Cap'n Cook's Krystal Ship stands. Auto: on the burnt-out RV's spot, or in the woods by Suburbia's park when RVRepairVan is installed (that mod repairs the old RV). Woods: always in the woods. Old RV: always on the old RV's spot.");

            // -------- Drying Rack MkII --------
            _drPrice = _cat.CreateEntry("DryingRackMk2Price", 1250, "Drying Rack MkII price");
            _drRank = _cat.CreateEntry("DryingRackMk2Rank", "Enforcer", "Drying Rack MkII rank");
            _drTier = _cat.CreateEntry("DryingRackMk2RankTier", 2, "Drying Rack MkII rank tier");
            _drCap = _cat.CreateEntry("DryingRackMk2Capacity", 2f, "Drying Rack MkII capacity multiplier",
                "Capacity compared to the vanilla drying rack.");
            _drSpeed = _cat.CreateEntry("DryingRackMk2Speed", 1.25f, "Drying Rack MkII speed",
                "Drying speed compared to the vanilla drying rack (1.25 = 25% faster).");

            // -------- Brick Press MkII --------
            _bpPrice = _cat.CreateEntry("BrickPressMk2Price", 3000, "Brick Press MkII price");
            _bpRank = _cat.CreateEntry("BrickPressMk2Rank", "Underlord", "Brick Press MkII rank");
            _bpTier = _cat.CreateEntry("BrickPressMk2RankTier", 2, "Brick Press MkII rank tier");
            // The default 5 lies inside the 1.5..600 clamp that BrickPressSeconds applies, so the
            // floor only matters if the file holds a smaller value.
            _bpSeconds = _cat.CreateEntry("BrickPressMk2Seconds", 5f, "Brick Press MkII seconds per brick",
                "Length of one stamping cycle (one brick).");

            // -------- Brick Press MkII --------
            _bpSlots = _cat.CreateEntry("BrickPressMk2ProductSlots", 4, "Brick Press MkII product slots",
                "Product input slots (the MkI has 2). Empty the presses before lowering it.");

            // -------- Packaging Station MkIII --------
            _pkPrice = _cat.CreateEntry("PackagingStationMk3Price", 5000, "Packaging Station MkIII price");
            _pkRank = _cat.CreateEntry("PackagingStationMk3Rank", "Enforcer", "Packaging Station MkIII rank");
            _pkTier = _cat.CreateEntry("PackagingStationMk3RankTier", 3, "Packaging Station MkIII rank tier");
            _pkBag = _cat.CreateEntry("PackagingStationMk3BaggieSeconds", 2.5f, "Packaging Station MkIII seconds per baggie");
            _pkJar = _cat.CreateEntry("PackagingStationMk3JarSeconds", 4f, "Packaging Station MkIII seconds per jar");
            _verboseHooks = _cat.CreateEntry("VerboseHooks", false, "Log each hook",
                "Debugging: log every game hook as it is attached.");

            // -------- Boost Board --------
            _bbPrice = _cat.CreateEntry("BoostBoardPrice", 7500, "Boost Board price");
            _bbSpeed = _cat.CreateEntry("BoostBoardSpeed", 1.2f, "Boost Board speed",
                "Top speed and push compared to the off-road board (1.2 = 20% faster).");
            _bbBoost = _cat.CreateEntry("BoostBoardBoost", 1.5f, "Boost Board booster speed",
                "Extra top speed while the boosters fire (1.5 = 50% faster).");
            // The default 9 lies inside BoostBoardThrust's 0..60 range.
            _bbThrust = _cat.CreateEntry("BoostBoardThrust", 9f, "Boost Board booster thrust",
                "Acceleration from the boosters, in m/s^2.");
            _bbKey = _cat.CreateEntry("BoostBoardKey", "LeftShift", "Boost Board booster key");
            // The default 1.3 lies inside the 1..3 clamp of BoostBoardHandling.
            _bbHandling = _cat.CreateEntry("BoostBoardHandling", 1.3f, "Boost Board handling while boosting",
                "Steering force while boosting (1.3 = 30% more; sideways grip rises half as much again).");
            _hpPrice = _cat.CreateEntry("ProtoHoverboardPrice", 20000, "Prototype Hoverboard price");
            _hpSpeed = _cat.CreateEntry("ProtoHoverboardSpeed", 1.6f, "Prototype Hoverboard speed",
                "Top speed compared to the off-road board.");
            _hpBoost = _cat.CreateEntry("ProtoHoverboardBoost", 1.5f, "Prototype Hoverboard boost",
                "Extra top speed while boosting.");
            _hpMax = _cat.CreateEntry("ProtoHoverboardMaxHeight", 2.2f, "Prototype Hoverboard max height",
                "Metres above its normal ride height.");
            _haPrice = _cat.CreateEntry("AdvancedHoverboardPrice", 50000, "Advanced Hoverboard price");
            _haSpeed = _cat.CreateEntry("AdvancedHoverboardSpeed", 2.1f, "Advanced Hoverboard speed",
                "Top speed compared to the off-road board.");
            _haBoost = _cat.CreateEntry("AdvancedHoverboardBoost", 1.6f, "Advanced Hoverboard boost",
                "Extra top speed while boosting.");
            // HoverClimbRate clamps this to 0.2..20; the default 2.2 passes unchanged.
            _hvClimb = _cat.CreateEntry("HoverClimbRate", 2.2f, "Hover climb rate",
                "Metres per second while holding the up / down keys (the Advanced board climbs 1.6x as fast).");
            _hvFall = _cat.CreateEntry("HoverFallSpeed", 3f, "Hover fall speed",
                "Fastest a hoverboard sinks when there's nothing under it (riding off a roof).");
            _hvUp = _cat.CreateEntry("HoverUpKey", "Space", "Hover up key");
            _hvDown = _cat.CreateEntry("HoverDownKey", "LeftControl", "Hover down key");
            _skatePrice = _cat.CreateEntry("GoldenOffRoadSkateboardPrice", 2500, "Golden Off-Road Skateboard price");

            // -------- Storage racks and trash --------
            foreach (var s in new[] { ("Small", 275, 30), ("Medium", 400, 40), ("Large", 525, 50), ("Huge", 875, 60) })
            {
                // Each tuple holds the size name, the default price and the default slot count;
                // Item1 is used to build the key names.
                string n = s.Item1;
                // For example, ("Medium", 400, 40) registers StorageRackMediumPrice with default
                // 400 and StorageRackMediumSlots with default 40, and Int can only read them back
                // with those exact keys.
                AddInt($"StorageRack{n}Price", s.Item2, $"Industrial Storage Rack ({n}) price");
                // Slot counts are keyed ints, so nothing floors them: a 0 in the file comes back
                // from Int as 0.
                AddInt($"StorageRack{n}Slots", s.Item3, $"Industrial Storage Rack ({n}) slots");
            }
            // A single rank and tier pair covers all four rack sizes.
            AddStr("StorageRackRank", "Shot_Caller", "Industrial Storage Rack rank");
            AddInt("StorageRackRankTier", 1, "Industrial Storage Rack rank tier");
            AddInt("LargeTrashBinPrice", 250, "Large Trash Bin price");
            AddStr("LargeTrashBinRank", "Peddler", "Large Trash Bin rank");
            AddInt("LargeTrashBinRankTier", 1, "Large Trash Bin rank tier");
            // Keyed floats such as this capacity get no clamp, so a 0 or negative value in the
            // file reaches Float callers as written.
            AddFloat("LargeTrashBinCapacity", 2.5f, "Large Trash Bin capacity", "Trash it holds compared to the regular trash can.");
            AddInt("TrashCompactorPrice", 1000, "Industrial Trash Compactor price");
            AddStr("TrashCompactorRank", "Bagman", "Industrial Trash Compactor rank");
            AddInt("TrashCompactorRankTier", 4, "Industrial Trash Compactor rank tier");
            AddFloat("TrashCompactorCapacity", 5f, "Industrial Trash Compactor capacity", "Trash it holds compared to the regular trash can.");

            // -------- Trash Grabber MkII, MkIII --------
            AddInt("TrashGrabberMk2Price", 350, "Trash Grabber MkII price");
            AddStr("TrashGrabberMk2Rank", "Peddler", "Trash Grabber MkII rank");
            AddInt("TrashGrabberMk2RankTier", 1, "Trash Grabber MkII rank tier");
            AddFloat("TrashGrabberMk2Capacity", 2f, "Trash Grabber MkII capacity", "Trash it holds compared to the regular trash grabber.");
            AddInt("TrashGrabberMk3Price", 900, "Trash Grabber MkIII price");
            AddStr("TrashGrabberMk3Rank", "Bagman", "Trash Grabber MkIII rank");
            AddInt("TrashGrabberMk3RankTier", 2, "Trash Grabber MkIII rank tier");
            AddFloat("TrashGrabberMk3Capacity", 5f, "Trash Grabber MkIII capacity",
                "Trash it holds compared to the regular trash grabber.");
            // The range in metres is stored unclamped, so Float("TrashGrabberMk3Range") returns
            // exactly what the file holds.
            AddFloat("TrashGrabberMk3Range", 7f, "Trash Grabber MkIII vacuum range", "How far (metres) the vacuum reaches.");

            // -------- Bulk mixes and cases --------
            AddInt("CukeCasePrice", 55, "Cuke Case price", "Bulk items cost at least 35% more than the same number of loose items.");
            // The default 0 is stored and returned by Int as 0; this class does not compute the
            // automatic price.
            AddInt("AddyCasePrice", 0, "Addy Pharmacy Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("EnergyDrinkCratePrice", 0, "Energy Drink Crate price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("FluMedicineCasePrice", 0, "Flu Medicine Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("IodineCasePrice", 0, "Iodine Supply Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("ViagraCasePrice", 0, "Viagra Pharmacy Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("BananaCratePrice", 0, "Banana Produce Crate price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("ChiliCratePrice", 0, "Chili Produce Crate price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("DonutBoxPrice", 0, "Donut Party Box price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("BatteryPackPrice", 0, "Industrial Battery Pack price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("ParacetamolCasePrice", 0, "Paracetamol Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("MotorOilCasePrice", 0, "Motor Oil Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("MouthWashCasePrice", 0, "Mouth Wash Case price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("MegaBeanSackPrice", 0, "Mega Bean Sack price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("GasolineDrumPrice", 0, "Gasoline Drum price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            AddInt("BreedingCoolerPrice", 0, "Breeding Sample Cooler price", "0 = automatic (at least 35% over 20 loose, rounded up to $5).");
            // Rank gate for bulk mixes in the delivery app.
            AddStr("BulkUnlockRank", "Hustler", "Bulk mix rank", "Rank needed to see and order bulk mixes in the delivery app (Street_Rat = always available).");
            // Stored as a plain keyed int, so unlike the *RankTier properties nothing clamps it to
            // 1..5.
            AddInt("BulkUnlockRankTier", 5, "Bulk mix rank tier");

            // Runs after every entry has been created, so the write includes all of them.
            _cat.SaveToFile(false);
        }
    }
}
