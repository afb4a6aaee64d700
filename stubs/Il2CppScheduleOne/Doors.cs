// Stand-in for the game's Il2CppScheduleOne.Doors (only what the mod uses).
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace Il2CppScheduleOne.Doors
{
    // A building's door: where NPCs walk to (AccessPoint) and what the player hovers and knocks on (IntObj).
    public class StaticDoor : MonoBehaviour
    {
        public NPCEnterableBuilding Building;
        public Transform AccessPoint;
        public InteractableObject IntObj;
        public bool Usable = true;
        public bool CanKnock = true;

        public bool IsKnockValid(ref string message)
        {
            if (!CanKnock) { message = "Can't knock"; return false; }
            return true;
        }

        public void Hovered()
        {
            if (IntObj == null) return;
            string msg = "";
            bool ok = IsKnockValid(ref msg);
            IntObj.SetMessage(ok ? "Knock" : msg);
            IntObj.SetInteractableState(ok ? InteractableObject.EInteractableState.Default : InteractableObject.EInteractableState.Invalid);
        }

        public void Knock() { }
    }
}
