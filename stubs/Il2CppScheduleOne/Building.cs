// Stand-in for the game's Il2CppScheduleOne.Building (only what the mod uses): placement ghosts.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Building
{
    public class BuildManager : MonoBehaviour
    {
        // Every renderer under obj draws with mat (the placement ghost's look).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyMaterial(GameObject obj, Material mat)
        {
            if (obj == null || mat == null) return;
            foreach (var r in obj.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
            }
        }
    }

    public class BuildStart_Grid : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GridItem CreateGhostModel(BuildableItemDefinition itemDefinition)
        {
            if (itemDefinition?.BuiltItem == null) return null;
            var ghost = UnityEngine.Object.Instantiate(itemDefinition.BuiltItem.gameObject);
            return ghost.GetComponent<GridItem>();
        }
    }

    public class BuildStart_ProceduralGrid : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProceduralGridItem CreateGhostModel(BuildableItemDefinition itemDefinition)
        {
            if (itemDefinition?.BuiltItem == null) return null;
            var ghost = UnityEngine.Object.Instantiate(itemDefinition.BuiltItem.gameObject);
            return ghost.GetComponent<ProceduralGridItem>();
        }
    }
}
