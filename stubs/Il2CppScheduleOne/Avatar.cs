// Stand-in for the game's Il2CppScheduleOne.Avatar (only what the mod uses).
using UnityEngine;
using Il2CppScheduleOne.Core.Avatar;

namespace Il2CppScheduleOne.Avatar
{
    // How a character looks: its body settings and the objects it has on. Applying records them (nothing is drawn).
    public class AvatarAppearance : MonoBehaviour
    {
        public NakedAppearance AppliedNakedAppearance;
        public Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> _nakedObjects = new Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>();
        public Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> _wornObjects = new Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>();
        public EGender Gender => AppliedNakedAppearance != null && AppliedNakedAppearance.Gender >= 0.5f ? EGender.Female : EGender.Male;

        public void ApplyNakedAppearance(NakedAppearance appearance)
        {
            AppliedNakedAppearance = appearance;
            _nakedObjects = appearance?.AvatarObjects ?? new Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>();
        }

        public void ApplyOutfit(Il2CppSystem.Collections.Generic.List<SerializedAvatarObject> outfit)
            => _wornObjects = outfit ?? new Il2CppSystem.Collections.Generic.List<SerializedAvatarObject>();
    }
}
