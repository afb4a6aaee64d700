// Stand-in for the game's Il2CppScheduleOne.Interaction (only what the mod uses).
using UnityEngine;

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid }

        public string message = "";
        public EInteractableState interactionState;

        public void SetMessage(string text) { message = text; }
        public void SetInteractableState(EInteractableState state) { interactionState = state; }
    }
}
