// Stand-in for the game's Il2CppScheduleOne.AvatarFramework (only what the mod uses).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework.Equipping;

namespace Il2CppScheduleOne.AvatarFramework
{
    // A character's body. It holds at most one equipped object, made from the loaded AvatarEquippable whose AssetPath
    // matches.
    public class Avatar : MonoBehaviour
    {
        public AvatarEquippable CurrentEquippable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AvatarEquippable SetEquippable(string assetPath)
        {
            if (CurrentEquippable != null) Destroy(CurrentEquippable.gameObject);
            CurrentEquippable = null;
            if (string.IsNullOrEmpty(assetPath)) return null;
            var asset = Resources.FindObjectsOfTypeAll<AvatarEquippable>().FirstOrDefault(e => e != null && e.AssetPath == assetPath);
            if (asset == null) return null;
            var go = Instantiate(asset.gameObject, transform);
            go.SetActive(true);
            return CurrentEquippable = go.GetComponent<AvatarEquippable>();
        }
    }
}
