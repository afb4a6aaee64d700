using System;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>One grow light, as a spec: display name, model and icon resources, cost, tier,
    /// rank and grow-speed bonus. GrowSpeed is one plus the bonus, never below one.</summary>
    sealed class LightSpec
    {
        public string Id;
        public string DisplayName;
        public string Description;
        public string ModelResource;   // embedded resource name
        public string IconResource;
        public Func<int> Price;
        public Func<int> Tier;
        public Func<string> Rank;
        public Func<float> Bonus;      // additive grow-speed
        public Model.LightModel Model;
        /// <summary>
        /// Stays null until registration assigns it.
        /// </summary>
        public BuildableItemDefinition Def;   // assigned at registration

        /// <summary>
        /// Bonus is read on every access. Negative values clamp, so -0.1 gives 1 and 0.25 gives
        /// 1.25.
        /// </summary>
        public float GrowSpeed => 1f + Math.Max(0f, Bonus());
    }
}
