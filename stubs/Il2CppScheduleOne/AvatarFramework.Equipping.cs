// Stand-in for the game's Il2CppScheduleOne.AvatarFramework.Equipping (only what the mod uses).
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    // The third-person model of a held item; AssetPath names the asset it is loaded from, Hand the hand that holds it,
    // AlignmentPoint the point of the model placed in that hand.
    public class AvatarEquippable : MonoBehaviour
    {
        public string AssetPath = "";
        public string Hand = "";
        public Transform AlignmentPoint;
    }
}
