// Stand-in for the game's Il2CppScheduleOne.Lighting (only what the mod uses): light sources of grow lights.
using UnityEngine;

namespace Il2CppScheduleOne.Lighting
{
    // What a grow light gives the plants under it.
    public class UsableLightSource : MonoBehaviour
    {
        public float GrowSpeedMultiplier = 1f;
    }

    // A light that can be switched on and off.
    public class ToggleableLight : MonoBehaviour
    {
        public bool isOn;
        public void TurnOn() => isOn = true;
    }
}
