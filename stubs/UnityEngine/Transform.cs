// Stand-in for UnityEngine.Transform: a real hierarchy with local/world TRS math.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Transform : Component, System.Collections.IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new();
        internal Vector3 _lp = Vector3.zero, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;

        internal virtual void CopyFrom(Transform o) { _parent = o._parent; _children = o._children; _lp = o._lp; _lr = o._lr; _ls = o._ls; foreach (var c in _children) c._parent = this; if (_parent != null) _parent._children[_parent._children.IndexOf(o)] = this; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public System.Collections.IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = Quaternion.Normalize(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p) { var q = _lr * Vector3.Scale(_ls, p) + _lp; return _parent == null ? q : _parent.TransformPoint(q); }
        public Vector3 InverseTransformPoint(Vector3 p) { var q = _parent == null ? p : _parent.InverseTransformPoint(p); return Div(Quaternion.Inverse(_lr) * (q - _lp), _ls); }
        public Vector3 InverseTransformVector(Vector3 v) { var q = _parent == null ? v : _parent.InverseTransformVector(v); return Div(Quaternion.Inverse(_lr) * q, _ls); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Div(Vector3 a, Vector3 s) => new(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p._destroyed) p = null;
            if (ReferenceEquals(p, _parent) || _destroyed) return;
            for (var a = p; a != null; a = a._parent) if (ReferenceEquals(a, this)) return;
            var go = gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            int scene = root.gameObject._sceneHandle;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (p == null) go._sceneHandle = scene;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _ls = Div(ws, ps);
            }
            bool nowActive = go.activeInHierarchy;
            if (!wasActive && nowActive) go.ActivateTree();
            else if (wasActive && !nowActive) go.DeactivateTreeFromParent();
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t._children.FirstOrDefault(c => !c._destroyed && c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true; return false; }
        /// <summary>
        /// A root transform gives 0 in this stub, unlike Unity, which gives its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // For a root transform this stub does nothing, unlike Unity, which reorders the
            // scene's root objects.
            if (_parent == null) return;
            var l = _parent._children; l.Remove(this); l.Insert(Math.Clamp(index, 0, l.Count), this);
        }
    }
}

namespace UnityEngine
{
    // Stand-in for UnityEngine.RectTransform: anchors, pivot and sizeDelta give the rect; localPosition stays authoritative.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; }
        }
        Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorRef
        {
            get
            {
                var pr = ParentRect;
                float ax = pr.x + Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x) * pr.width;
                float ay = pr.y + Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y) * pr.height;
                return new Vector2(ax, ay);
            }
        }
        public Vector2 anchoredPosition
        {
            get { var a = AnchorRef; return new Vector2(_lp.x - a.x, _lp.y - a.y); }
            set { var a = AnchorRef; _lp = new Vector3(a.x + value.x, a.y + value.y, _lp.z); }
        }
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = (anchorMax.x - anchorMin.x) * pr.width + sizeDelta.x, h = (anchorMax.y - anchorMin.y) * pr.height + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public void GetWorldCorners(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }
}
