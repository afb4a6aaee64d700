/*
 * A quest with three steps, meet, bring meth and pay, each added with Heisenberg.SpotPosition as
 * its place, and the newest object kept in a static property for other code to reach.
 */
using MelonLoader;
using UnityEngine;
using S1API.Quests;
using S1API.Quests.Constants;

namespace MixingStationMkIII
{
    public sealed class SayHisNameQuest : Quest
    {
        public static SayHisNameQuest Instance { get; private set; }

        /// <summary>The quest's three steps, in order.</summary>
        public readonly QuestEntry Meet;
        public readonly QuestEntry Meth;
        public readonly QuestEntry Hire;

        protected override string Title => "Say His Name";

        protected override string Description =>
            "An unknown number says your meth could be better. Meet him behind Les Ordures Puantes.";

        /// <summary>
        /// Gives other classes read access to the inherited QuestState.
        /// </summary>
        public QuestState State => QuestState;

        protected override bool AutoBegin => false;

        public SayHisNameQuest()
        {
            // Set on every construction, so a later quest object replaces an earlier one here.
            Instance = this;
            // AddEntry calls run in step order.
            Meet = AddEntry("Meet the stranger behind Les Ordures Puantes", Heisenberg.SpotPosition);
            Meth = AddEntry("Bring him 20 units of your own Premium meth", Heisenberg.SpotPosition);
            Hire = AddEntry("Pay his $10,000 sign-on fee", Heisenberg.SpotPosition);
        }
    }
}
