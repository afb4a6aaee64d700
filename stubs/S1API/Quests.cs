// Stand-in for S1API.Quests and S1API.Quests.Constants (mod-defined quests, their entries, QuestManager) - only what the mod uses.
using UnityEngine;
using S1API.Quests.Constants;

namespace S1API.Quests.Constants
{
    public enum QuestState { Inactive, Active, Completed }
}

namespace S1API.Quests
{
    public abstract class Quest
    {
        readonly List<QuestEntry> _entries = new List<QuestEntry>();
        protected abstract string Title { get; }
        protected abstract string Description { get; }
        protected internal virtual bool AutoBegin => true;
        protected QuestState QuestState { get; private set; }
        public string GUID { get; internal set; }
        public IReadOnlyList<QuestEntry> QuestEntries => _entries;

        protected QuestEntry AddEntry(string title, Vector3 poiPosition)
        {
            var e = new QuestEntry(title, poiPosition);
            _entries.Add(e);
            return e;
        }

        /// <summary>
        /// Begin and Complete only set the QuestState field in this stub, unlike S1API, whose Quest
        /// starts and completes a quest in the game itself.
        /// </summary>
        public void Begin() => QuestState = QuestState.Active;
        public void Complete() => QuestState = QuestState.Completed;
    }

    public sealed class QuestEntry
    {
        public string Title { get; }
        public Vector3 POIPosition { get; }
        public QuestState State { get; private set; }
        internal QuestEntry(string title, Vector3 poiPosition) { Title = title; POIPosition = poiPosition; }
        public void Begin() => State = QuestState.Active;
        public void Complete() => State = QuestState.Completed;
    }

    public static class QuestManager
    {
        static readonly List<Quest> _quests = new List<Quest>();
        public static IReadOnlyList<Quest> Quests => _quests;

        public static Quest CreateQuest(Type questType, string guid = null)
        {
            if (questType == null || !typeof(Quest).IsAssignableFrom(questType) || questType.IsAbstract)
                throw new ArgumentException($"{questType?.FullName ?? "null"} is not a concrete Quest type");
            var q = (Quest)Activator.CreateInstance(questType, true);
            q.GUID = guid ?? Guid.NewGuid().ToString();
            _quests.Add(q);
            if (q.AutoBegin) q.Begin();
            return q;
        }
    }
}
