// Stand-in for the game's Volumetric Light Beam interop assembly, Il2CppVLB (only what the mod uses). Beams store their settings; no mesh is built or drawn.
using UnityEngine;

namespace Il2CppVLB
{
    public class VolumetricLightBeamSD : MonoBehaviour
    {
        public bool spotAngleFromLight, intensityFromLight, fallOffEndFromLight, fadeEndFromLight;
        public float spotAngle, fallOffEnd, fadeEnd, intensityGlobal, glareFrontal;
        public Color color = Color.white;
        public void GenerateGeometry() { }
        public void UpdateAfterManualPropertyChange() { }
    }
}
