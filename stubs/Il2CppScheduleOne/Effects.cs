// Stand-in for the game's Il2CppScheduleOne.Effects (only what the mod uses): product properties and how a mixer adds one.
using UnityEngine;

namespace Il2CppScheduleOne.Effects
{
    public class Effect : Il2CppSystem.Object
    {
        public string ID;
        public string Name;
        public Color LabelColor = Color.white;
    }

    public static class EffectMixCalculator
    {
        // The product keeps its properties and gains the mixer's one, if it does not have it yet.
        public static Il2CppSystem.Collections.Generic.List<Effect> MixProperties(
            Il2CppSystem.Collections.Generic.List<Effect> existingProperties, Effect newProperty, Il2CppScheduleOne.Product.EDrugType drugType)
        {
            var result = new Il2CppSystem.Collections.Generic.List<Effect>();
            if (existingProperties != null) foreach (var e in existingProperties) result.Add(e);
            if (newProperty != null && !result.Contains(newProperty)) result.Add(newProperty);
            return result;
        }
    }
}
