// Stand-in for the game's Il2CppScheduleOne.Quests (only what the mod uses).
using UnityEngine;

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed }

    // A quest of the game's own story; every live quest is listed in Quests.
    public class Quest : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Quest> Quests = new Il2CppSystem.Collections.Generic.List<Quest>();
        public string title = "";
        public EQuestState State { get; set; }

        protected virtual void Awake() { if (!Quests.Contains(this)) Quests.Add(this); }
        protected virtual void OnDestroy() => Quests.Remove(this);
    }

    // A deal a customer has placed with a dealer.
    public class Contract : Quest { }
}
