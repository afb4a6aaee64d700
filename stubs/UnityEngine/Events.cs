// Stand-in for UnityEngine.Events (UnityAction, UnityEvent) — only what the mod and other stand-ins use.
namespace UnityEngine.Events
{
    // As in the IL2CPP interop, a delegate wrapper class that a System.Action converts to.
    public class UnityAction : Il2CppSystem.Object
    {
        readonly System.Action _a;
        public UnityAction(System.Action a) { _a = a; }
        public void Invoke() => _a?.Invoke();
        public static implicit operator UnityAction(System.Action a) => a == null ? null : new UnityAction(a);
    }

    public class UnityEventBase : Il2CppSystem.Object
    {
        // Instantiate gives each clone its own event (same listeners, separate list), as Unity's serialization does.
        internal UnityEventBase CloneEvent() { var c = (UnityEventBase)MemberwiseClone(); c.NewPointer(); c.CopyListeners(); return c; }
        internal virtual void CopyListeners() { }
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> _l = new();
        public void AddListener(UnityAction call) { if (call != null) _l.Add(call); }
        public void RemoveAllListeners() => _l.Clear();
        public void Invoke() { foreach (var a in _l.ToList()) a.Invoke(); }
        internal override void CopyListeners() => _l = new(_l);
    }
}
