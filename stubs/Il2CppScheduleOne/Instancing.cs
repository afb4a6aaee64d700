// Stand-in for the game's Il2CppScheduleOne.Instancing (only what the mod uses): GPU-instanced scenery data.
using UnityEngine;

namespace Il2CppScheduleOne.Instancing
{
    // One instanced object kind: its instance positions are stored as pixels of a texture.
    public class InstanceObjectData : Il2CppSystem.Object
    {
        public string Id;
        public Mesh Mesh;
        public Material Material;
        public int InstanceCount;
        public int TextureResolution;
        public Vector3 PositionOffset;
        public Vector2 MinMaxLodDistance;
        public Texture2D PositionData;
        public Texture2D RotationData;
    }

    public class InstancingManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<InstanceObjectData> BackedInstanceObjects = new();
        public bool _drawInstancedObjects = true;
    }
}
