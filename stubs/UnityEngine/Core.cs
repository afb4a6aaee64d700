// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, HideFlags, Space.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World = 0, Self = 1 }

    public class Object : Il2CppSystem.Object
    {
        internal static readonly SortedDictionary<long, Object> Live = new();
        internal bool _destroyed;
        string _name = "";
        public Object() { Register(); }
        internal void Register() { lock (Live) Live[(long)Pointer] = this; }
        internal void Unregister() { lock (Live) Live.Remove((long)Pointer); }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)(long)Pointer;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null ? !Alive(this) : false;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        internal static IEnumerable<Object> AllLive() { lock (Live) return Live.Values.Where(o => !o._destroyed).ToList(); }

        // Destruction: immediate (the object compares equal to null at once).
        public static void Destroy(Object obj) => DestroyNow(obj);
        public static void Destroy(Object obj, float t) { if (t <= 0) DestroyNow(obj); else Engine.Later(Time.time + t, () => DestroyNow(obj)); }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            // A Transform is left as it is in this stub, without the error Unity logs when asked
            // to destroy a Transform component.
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Transform tr) { }
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }
        internal void MarkDestroyed() { _destroyed = true; Unregister(); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // This stub marks the root of the target's hierarchy, even when the target is a child;
            // Unity warns that DontDestroyOnLoad only works for root GameObjects and does not
            // apply it to a child.
            go.transform.root.gameObject._sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        // Instantiate: clones the whole hierarchy of a GameObject (or of a component's GameObject), or a plain object.
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, false, (position, rotation));

        static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseCloneObject();
                copy.OnCloned(original);
                RemapFields(copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = srcGo.CloneTree(map);
            foreach (var kv in map) if (kv.Value is Component c && c is not Transform) RemapFields(c, map);
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform; var st = srcGo.transform;
            if (pose is { } ps)
            {
                if (parent != null) rt.SetParent(parent, false);
                rt.SetPositionAndRotation(ps.p, ps.r);
            }
            else if (parent != null)
            {
                if (worldStays) { rt.SetParent(parent, false); rt.SetPositionAndRotation(st.position, st.rotation); }
                else rt.SetParent(parent, false);
            }
            else { rt.localPosition = st.position; rt.localRotation = st.rotation; }
            root.ActivateTree();
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        internal virtual void OnCloned(Object from) { NewPointer(); _destroyed = false; Register(); }

        static readonly Dictionary<System.Type, FieldInfo[]> _fields = new();
        internal static FieldInfo[] FieldsOf(System.Type t)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(Component) && b != typeof(Object); b = b.BaseType)
                    list.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => !x.FieldType.IsValueType && x.FieldType != typeof(string) && !typeof(Delegate).IsAssignableFrom(x.FieldType)));
                return _fields[t] = list.ToArray();
            }
        }

        // Per clone, as Unity's serialization does: references into the cloned hierarchy go to the clones; arrays,
        // lists, UnityEvents and plain [Serializable] classes are copied (elements remapped); other references stay shared.
        static void RemapFields(object target, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(target.GetType()))
            {
                var v = f.GetValue(target);
                if (v == null) continue;
                var nv = CopyValue(v, map);
                if (!ReferenceEquals(nv, v)) f.SetValue(target, nv);
            }
        }
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            object R(object e) => e is Object && map.TryGetValue(e, out var m) ? m : e;
            switch (v)
            {
                case Object: return R(v);
                case Events.UnityEventBase ev: return ev.CloneEvent();
                case Il2CppSystem.Object o when o.GetType().IsSerializable:
                    var own = (Il2CppSystem.Object)o.MemberwiseCloneObject();
                    own.NewPointer();
                    RemapFields(own, map);
                    return own;
                case Array arr:
                    var copy = (Array)arr.Clone();
                    if (!arr.GetType().GetElementType().IsValueType) for (int i = 0; i < copy.Length; i++) copy.SetValue(R(copy.GetValue(i)), i);
                    return copy;
            }
            var t = v.GetType();
            if (IsGeneric(t, typeof(List<>)) || IsGeneric(t, typeof(Il2CppSystem.Collections.Generic.List<>)))
            {
                var nl = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (var e in (System.Collections.IEnumerable)v) nl.Add(R(e));
                return nl;
            }
            if (IsGeneric(t, typeof(Il2CppArrayBase<>)))
            {
                var inner = (Array)t.GetField("_a", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v);
                return Activator.CreateInstance(t, CopyValue(inner, map));
            }
            return v;
        }
        static bool IsGeneric(System.Type t, System.Type def)
        {
            for (var b = t; b != null; b = b.BaseType) if (b.IsGenericType && b.GetGenericTypeDefinition() == def) return true;
            return false;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
            => new(AllLive().OfType<T>().Where(o => IsFindable(o, includeInactive)).ToArray());
        internal static bool IsFindable(Object o, bool includeInactive)
        {
            if (o is GameObject g) return includeInactive || g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && (includeInactive || c.gameObject.activeInHierarchy);
            return true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only runs the parameterless constructor, so no Awake or OnEnable is called on
        /// the new instance, unlike Unity's CreateInstance. It also needs a public parameterless
        /// constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        internal int _sceneHandle;
        public Transform transform { get; private set; }
        /// <summary>
        /// Any layer number is stored as given in this stub, unlike Unity, which accepts only
        /// layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, unlike Unity, which throws for a tag not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params System.Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }
        GameObject(string name, bool bare)
        {
            this.name = name;
            _sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            if (!bare) AttachTransform(new Transform());
        }
        internal void AttachTransform(Transform t) { t.gameObject = this; transform = t; _components.Insert(0, t); }
        internal void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.CopyFrom(old);
            t.gameObject = this; transform = t; _components[_components.IndexOf(old)] = t;
            old.MarkDestroyed();
        }

        public SceneManagement.Scene scene => new(transform.root.gameObject._sceneHandle);
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_destroyed || _activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) ActivateTree();
            else if (was && !now) DeactivateTree();
        }
        // Awake/OnEnable on every behaviour now active in the subtree.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToList()) if (c is Behaviour b && !b._destroyed) b.Activated();
            foreach (var ch in transform._children.ToList()) ch.gameObject.ActivateTree();
        }
        internal void DeactivateTreeFromParent() => DeactivateTree();
        void DeactivateTree()
        {
            foreach (var c in _components.ToList()) if (c is Behaviour b) b.Deactivated();
            foreach (var ch in transform._children.ToList()) if (ch.gameObject._activeSelf) ch.gameObject.DeactivateTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(System.Type type)
        {
            if (_destroyed) return null;
            // Only m_Type0 of each RequireComponent is added in this stub; Unity also adds the
            // second and third required types.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t) { ReplaceTransform(t); return t; }
            c.gameObject = this;
            _components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Activated();
            return c;
        }

        public T GetComponent<T>() where T : class { foreach (var c in _components) if (c is T t && !c._destroyed) return t; return null; }
        public Component GetComponent(System.Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => new(_components.Where(c => !c._destroyed).OfType<T>().ToArray());
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => Walk(includeInactive).SelectMany(g => g._components).Where(c => !c._destroyed).OfType<T>().FirstOrDefault();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : class
            => new(Walk(includeInactive).SelectMany(g => g._components).Where(c => !c._destroyed).OfType<T>().ToArray());
        public T GetComponentInParent<T>() where T : class => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        // Depth-first, this object first; inactive subtrees skipped unless asked.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform._children.ToList())
                foreach (var g in ch.gameObject.Walk(includeInactive)) yield return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshOf(type);
            g.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            // Capsule and Cylinder get a MeshCollider in this stub; Unity gives both of them a
            // CapsuleCollider.
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else g.AddComponent<MeshCollider>().sharedMesh = Primitives.MeshOf(type);
            return g;
        }
        // Active objects only; a path "a/b/c" starts at an object named "a" (a root one if the path starts with '/').
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            var parts = name.TrimStart('/').Split('/', 2);
            foreach (var o in AllLive())
                if (o is GameObject g && g.name == parts[0] && g.activeInHierarchy && (!rooted || g.transform.parent == null))
                {
                    if (parts.Length == 1) return g;
                    var t = g.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            return null;
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var g = (GameObject)MemberwiseClone();
            g.OnCloned(this);
            map[this] = g;
            typeof(GameObject).GetField("_components", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(g, new List<Component>());
            g._sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            foreach (var c in _components)
            {
                if (c._destroyed) continue;
                var cc = (Component)c.MemberwiseCloneObject();
                cc.OnCloned(c);
                cc.gameObject = g;
                g._components.Add(cc);
                map[c] = cc;
                if (c is Transform t) { var ct = (Transform)cc; g.transform = ct; ct._parent = null; ct._children = new List<Transform>(); }
            }
            foreach (var ch in transform._children)
            {
                if (ch._destroyed || ch.gameObject._destroyed) continue;
                var cg = ch.gameObject.CloneTree(map);
                cg.transform._parent = g.transform; g.transform._children.Add(cg.transform);
            }
            foreach (var c in g._components) if (c is Behaviour b) b.ResetLifecycle();
            return g;
        }

        internal void DestroyTree(bool detach)
        {
            if (_destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (var ch in transform._children.ToList()) ch.gameObject.DestroyTree(false);
            foreach (var c in _components.ToList())
            {
                if (c is Behaviour b) { if (wasActive) b.Deactivated(); b.Destroyed(); }
                c.MarkDestroyed();
            }
            if (detach && transform._parent != null) { transform._parent._children.Remove(transform); }
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>(false);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) where T : class => gameObject.GetComponentInParent<T>(includeInactive);
        internal void DestroyComponent()
        {
            if (this is Behaviour b) { if (b.isActiveAndEnabled) b.Deactivated(); b.Destroyed(); }
            gameObject?._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true, _awoken, _started, _onEnabled;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Activated(); else if (_onEnabled) { _onEnabled = false; Engine.Invoke(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
        internal void ResetLifecycle() { _awoken = false; _started = false; _onEnabled = false; }
        internal void Activated()
        {
            if (_destroyed) return;
            if (!_awoken) { _awoken = true; if (this is MonoBehaviour m) Engine.Track(m); Engine.Invoke(this, "Awake"); }
            if (_destroyed || !isActiveAndEnabled || _onEnabled) return;
            _onEnabled = true; Engine.Invoke(this, "OnEnable");
        }
        internal void Deactivated() { if (_onEnabled) { _onEnabled = false; Engine.Invoke(this, "OnDisable"); } }
        internal void Destroyed() { if (_awoken) Engine.Invoke(this, "OnDestroy"); }
    }

    public class MonoBehaviour : Behaviour { }
}
