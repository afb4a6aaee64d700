// Stand-in for S1API.Interaction (interaction prompts on a GameObject) - only what the mod uses.
using UnityEngine;

namespace S1API.Interaction
{
    public enum InteractionPromptState { Inactive, Active }

    public sealed class InteractionPrompt
    {
        public GameObject Target { get; }
        public string Message { get; private set; }
        public float Range { get; }
        public int Priority { get; }
        public InteractionPromptState State { get; private set; } = InteractionPromptState.Active;
        readonly Action _onStarted;

        static readonly List<InteractionPrompt> _built = new List<InteractionPrompt>();

        internal InteractionPrompt(GameObject target, string message, float range, int priority, Action onStarted)
        { Target = target; Message = message; Range = range; Priority = priority; _onStarted = onStarted; _built.RemoveAll(p => p.Target == null); _built.Add(this); }

        // The prompt last built on target, or null (stand-in only: how the host and tests find what the player looks at).
        public static InteractionPrompt On(GameObject target) => target == null ? null : _built.LastOrDefault(p => p.Target == target);

        public static InteractionPromptBuilder CreateBuilder(GameObject target) => new InteractionPromptBuilder(target);
        public void SetMessage(string message) => Message = message;
        public void SetState(InteractionPromptState state) => State = state;

        // What the player's interact key does on an active prompt (used by the stand-in host and tests).
        public void Interact()
        {
            if (State == InteractionPromptState.Active && Target != null) _onStarted?.Invoke();
        }
    }

    public sealed class InteractionPromptBuilder
    {
        readonly GameObject _target;
        string _message;
        float _range;
        int _priority;
        Action _onStarted;
        internal InteractionPromptBuilder(GameObject target) { _target = target; }
        public InteractionPromptBuilder WithMessage(string message) { _message = message; return this; }
        public InteractionPromptBuilder WithRange(float range) { _range = range; return this; }
        public InteractionPromptBuilder WithPriority(int priority) { _priority = priority; return this; }
        public InteractionPromptBuilder OnInteractionStarted(Action action) { _onStarted = action; return this; }
        public InteractionPrompt Build() => new InteractionPrompt(_target, _message, _range, _priority, _onStarted);
    }
}
