// Stand-in for S1API.Entities (the NPC base class that mods subclass, and its prefab builder) - only what the mod uses.
using UnityEngine;

namespace S1API.Entities
{
    public abstract class NPC
    {
        public virtual bool IsPhysical => false;
        public virtual bool IsDealer => false;

        protected internal virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        protected internal virtual void OnCreated() { }
        protected internal virtual void OnDestroyed() { }

        string _firstName, _lastName;
        public GameObject gameObject { get; private set; }
        internal global::Il2CppScheduleOne.NPCs.NPC Native { get; private set; }
        /// <summary>
        /// Appearance values are only collected here. Build copies them into Values, and nothing is
        /// applied to the spawned object, though S1API applies them to the NPC's avatar.
        /// </summary>
        public S1API.Entities.Appearances.NPCAppearance Appearance { get; } = new S1API.Entities.Appearances.NPCAppearance();
        public S1API.Entities.Schedule.NPCSchedule Schedule { get; } = new S1API.Entities.Schedule.NPCSchedule();
        public S1API.Entities.Dealer.NPCDealer Dealer { get; private set; }

        public string FirstName
        {
            get => Native != null ? Native.FirstName : _firstName;
            set { _firstName = value; if (Native != null) Native.FirstName = value; }
        }

        public string LastName
        {
            get => Native != null ? Native.LastName : _lastName;
            set { _lastName = value; if (Native != null) Native.LastName = value; }
        }

        // Builds the game object from the prefab builder (inactive while its fields are set, so the game's Awake sees them).
        internal void Spawn()
        {
            var b = new NPCPrefabBuilder();
            ConfigurePrefab(b);
            _firstName = b.FirstName; _lastName = b.LastName;
            // Only the plan is stored. Enable just sets a flag, and no WalkTo or DealSignal action
            // is ever run in this stub.
            Schedule.Plan = b.Schedule;
            var go = new GameObject(string.Join(" ", new[] { b.FirstName, b.LastName }.Where(s => !string.IsNullOrEmpty(s))));
            go.SetActive(false);
            go.transform.position = b.SpawnPosition;
            global::Il2CppScheduleOne.NPCs.NPC native = IsDealer
                ? go.AddComponent<global::Il2CppScheduleOne.Economy.Dealer>()
                : go.AddComponent<global::Il2CppScheduleOne.NPCs.NPC>();
            global::Il2CppScheduleOne.StandIn.Npcs.Body(go);
            native.ID = b.Id;
            native.FirstName = b.FirstName;
            native.LastName = b.LastName;
            if (IsDealer && b.DealerDefaults.Home != null)
                ((global::Il2CppScheduleOne.Economy.Dealer)native).Home = b.DealerDefaults.Home.Native;
            gameObject = go;
            Native = native;
            if (IsDealer) Dealer = new S1API.Entities.Dealer.NPCDealer((global::Il2CppScheduleOne.Economy.Dealer)native, b.DealerDefaults);
            if (IsPhysical) go.SetActive(true);
            if (native.RelationData != null) native.RelationData.Unlocked = b.Relationship.Unlocked;
        }
    }

    public sealed class NPCPrefabBuilder
    {
        public string Id { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public Vector3 SpawnPosition { get; private set; }
        public string Voice { get; private set; }
        public float VoicePitch { get; private set; } = 1f;
        public S1API.Entities.Dealer.DealerDefaultsBuilder DealerDefaults { get; } = new S1API.Entities.Dealer.DealerDefaultsBuilder();
        public S1API.Entities.Relation.RelationshipDefaultsBuilder Relationship { get; } = new S1API.Entities.Relation.RelationshipDefaultsBuilder();
        public S1API.Entities.Schedule.ScheduleBuilder Schedule { get; } = new S1API.Entities.Schedule.ScheduleBuilder();

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName) { Id = id; FirstName = firstName; LastName = lastName; return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 position) { SpawnPosition = position; return this; }
        /// <summary>
        /// The voice and pitch are recorded but Spawn never reads them. The same goes for the
        /// dealer's fee, cut and type and the relationship's delta and unlock type; of these
        /// defaults only Home and Unlocked reach the game objects.
        /// </summary>
        public NPCPrefabBuilder WithVoice(string voice, float pitch) { Voice = voice; VoicePitch = pitch; return this; }
        public NPCPrefabBuilder WithDealerDefaults(Action<S1API.Entities.Dealer.DealerDefaultsBuilder> configure) { configure?.Invoke(DealerDefaults); return this; }
        public NPCPrefabBuilder WithRelationshipDefaults(Action<S1API.Entities.Relation.RelationshipDefaultsBuilder> configure) { configure?.Invoke(Relationship); return this; }
        public NPCPrefabBuilder WithSchedule(Action<S1API.Entities.Schedule.ScheduleBuilder> configure) { configure?.Invoke(Schedule); return this; }
    }
}

namespace S1API.Entities.Dealer
{
    public sealed class DealerDefaultsBuilder
    {
        public float SigningFee { get; private set; }
        public float Cut { get; private set; }
        public S1API.Economy.DealerType DealerType { get; private set; }
        public bool InsufficientQualityAllowed { get; private set; }
        public bool ExcessQualityAllowed { get; private set; }
        public S1API.Map.Building Home { get; private set; }

        public DealerDefaultsBuilder WithSigningFee(float fee) { SigningFee = fee; return this; }
        public DealerDefaultsBuilder WithCut(float cut) { Cut = cut; return this; }
        public DealerDefaultsBuilder WithDealerType(S1API.Economy.DealerType type) { DealerType = type; return this; }
        public DealerDefaultsBuilder AllowInsufficientQuality(bool allow) { InsufficientQualityAllowed = allow; return this; }
        public DealerDefaultsBuilder AllowExcessQuality(bool allow) { ExcessQualityAllowed = allow; return this; }
        public DealerDefaultsBuilder WithHome(S1API.Map.Building home) { Home = home; return this; }
    }

    // The dealer side of an S1API NPC, wrapping the game's Dealer component.
    public sealed class NPCDealer
    {
        public global::Il2CppScheduleOne.Economy.Dealer Native { get; }
        public DealerDefaultsBuilder Defaults { get; }
        internal NPCDealer(global::Il2CppScheduleOne.Economy.Dealer native, DealerDefaultsBuilder defaults) { Native = native; Defaults = defaults; }
        public void RecruitDealer() => Native.SetIsRecruited(null);
    }
}

namespace S1API.Economy
{
    public enum DealerType { PlayerDealer }
}

namespace S1API.Entities.Relation
{
    public static class NPCRelationship
    {
        public enum UnlockType { DirectApproach }
    }

    public sealed class RelationshipDefaultsBuilder
    {
        public float Delta { get; private set; }
        public bool Unlocked { get; private set; }
        public NPCRelationship.UnlockType UnlockType { get; private set; }

        public RelationshipDefaultsBuilder WithDelta(float delta) { Delta = delta; return this; }
        public RelationshipDefaultsBuilder SetUnlocked(bool unlocked) { Unlocked = unlocked; return this; }
        public RelationshipDefaultsBuilder SetUnlockType(NPCRelationship.UnlockType type) { UnlockType = type; return this; }
    }
}

namespace S1API.Entities.Schedule
{
    public sealed class ScheduleAction
    {
        public string Kind { get; }
        public Vector3 Destination { get; }
        public int StartTime { get; }
        public bool Walk { get; }
        public ScheduleAction(string kind, Vector3 destination, int startTime, bool walk) { Kind = kind; Destination = destination; StartTime = startTime; Walk = walk; }
    }

    public sealed class ScheduleBuilder
    {
        readonly List<ScheduleAction> _actions = new List<ScheduleAction>();
        public IReadOnlyList<ScheduleAction> Actions => _actions;

        public ScheduleBuilder EnsureDealSignal()
        {
            if (!_actions.Any(a => a.Kind == "DealSignal")) _actions.Add(new ScheduleAction("DealSignal", default, 0, false));
            return this;
        }

        public ScheduleBuilder WalkTo(Vector3 destination, int startTime, bool walk = false)
        {
            _actions.Add(new ScheduleAction("WalkTo", destination, startTime, walk));
            return this;
        }
    }

    public sealed class NPCSchedule
    {
        public ScheduleBuilder Plan { get; internal set; }
        public bool Enabled { get; private set; }
        public void Enable() => Enabled = true;
    }
}

namespace S1API.Entities.Appearances
{
    public sealed class NPCAppearance
    {
        readonly Dictionary<Type, object> _pending = new Dictionary<Type, object>();
        readonly Dictionary<Type, object> _built = new Dictionary<Type, object>();
        public IReadOnlyDictionary<Type, object> Values => _built;

        public NPCAppearance Set<T>(object value) where T : S1API.Entities.Appearances.CustomizationFields.CustomizationField
        {
            _pending[typeof(T)] = value;
            return this;
        }

        public NPCAppearance Build()
        {
            foreach (var kv in _pending) _built[kv.Key] = kv.Value;
            _pending.Clear();
            return this;
        }
    }
}

namespace S1API.Entities.Appearances.CustomizationFields
{
    public abstract class CustomizationField { }
    public sealed class Gender : CustomizationField { }
    public sealed class Height : CustomizationField { }
    public sealed class Weight : CustomizationField { }
    public sealed class SkinColor : CustomizationField { }
    public sealed class HairColor : CustomizationField { }
    public sealed class EyebrowThickness : CustomizationField { }
    public sealed class EyebrowRestingAngle : CustomizationField { }
    public sealed class EyeLidRestingStateLeft : CustomizationField { }
    public sealed class EyeLidRestingStateRight : CustomizationField { }
}
