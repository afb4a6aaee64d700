// Stand-in for UnityEngine physics, audio, terrain, layers and UnityEngine.AI (navmesh). Physics answers from the world
// bounds of the colliders and moves bodies by their velocity (no gravity, force or collision response); audio and navmesh
// do nothing: no sound, no path.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Collider and Rigidbody add themselves to a Tracked list when constructed or cloned, and each
    /// Live call drops destroyed entries before copying the list. Raycasts, linecasts and overlaps
    /// filter the live colliders by enabled state, active object, layer mask and trigger setting,
    /// then test each collider's world box. Ray hits come from a slab test that gives the entry
    /// distance and the face normal. Step moves only the tracked bodies.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        static readonly string[] _builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Unity returns the names set in the project's tag and layer settings, but here layers
        /// past 5 give an empty string even where the project has named them.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < _builtIn.Length ? _builtIn[layer] : "";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        // Unity's defaults: every layer but "Ignore Raycast", triggers included.
        const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Nearest(Cast(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal), out hitInfo);
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => new(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray());
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction), out hitInfo);
        // The colliders whose world bounds reach into the sphere.
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => new(Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds is var b && (Vector3.Max(b.min, Vector3.Min(b.max, position)) - position).sqrMagnitude <= radius * radius).ToArray());
        // The colliders whose world bounds meet the world bounds of the turned box.
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return new(Colliders(~0, QueryTriggerInteraction.UseGlobal).Where(c => c.bounds is var b && Enumerable.Range(0, 3).All(i => box.min[i] <= b.max[i] && b.min[i] <= box.max[i])).ToArray());
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }

        // The enabled colliders on active objects whose layer is in the mask (triggers left out when asked).
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
            => Tracked<Collider>.Live().Where(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, triggers))
                if (Enter(c.bounds, origin, dir, maxDistance, out var d, out var n))
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        // Where a ray enters a box within maxDistance (slab test); a ray that starts inside the box does not hit it.
        static bool Enter(Bounds b, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity; normal = Vector3.zero; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(di) < 1e-8f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = Vector3.zero; normal[i] = di > 0 ? -1f : 1f; }
                far = Math.Min(far, t2);
            }
            if (near < 0f || near > far || near > max) return false;
            t = near;
            return true;
        }

        // The engine's physics step: every non-kinematic body on an active object moves by its velocity, once.
        internal static void Step(float dt)
        {
            foreach (var rb in Tracked<Rigidbody>.Live())
                if (!rb.isKinematic && rb.gameObject != null && rb.gameObject.activeInHierarchy) rb.position += rb.velocity * dt;
        }
    }

    // The live objects of one kind, made or cloned, so that the physics need not search all objects.
    internal static class Tracked<T> where T : Object
    {
        static readonly List<T> _all = new();
        internal static void Add(T o) { lock (_all) _all.Add(o); }
        internal static List<T> Live() { lock (_all) { _all.RemoveAll(o => o._destroyed); return _all.ToList(); } }
    }

    public class Collider : Component
    {
        public Collider() => Tracked<Collider>.Add(this);
        internal override void OnCloned(Object from) { base.OnCloned(from); Tracked<Collider>.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Mesh.WorldBounds(transform, new Bounds(center, size));
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => Mesh.WorldBounds(transform, new Bounds(center, Vector3.one * (2 * radius)));
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : Mesh.WorldBounds(transform, sharedMesh.bounds);
    }
    /// <summary>
    /// The bounds of this collider are a zero-size box at the transform, unlike Unity's, which
    /// cover the terrain. A ray therefore hits it only where it passes through that exact point.
    /// </summary>
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component
    {
        public Rigidbody() => Tracked<Rigidbody>.Add(this);
        internal override void OnCloned(Object from) { base.OnCloned(from); Tracked<Rigidbody>.Add(this); }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity changes the body's velocity by the force according to the mode, but here velocity
        /// is left as it is, so Step moves the body no differently.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { }
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void WakeUp() { }
    }

    public class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            var a = (float[])data; int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(a, 0, _data, start, Math.Min(a.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called, even when a clip that does not loop would
        /// have ended. In Unity it turns false when playback finishes.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public struct TreeInstance
    {
        public Vector3 position;
    }
    public class TreePrototype : Il2CppSystem.Object
    {
        public GameObject prefab { get; set; }
    }
    public class TerrainData : Object
    {
        public Vector3 size { get; set; }
        public Il2CppStructArray<TreeInstance> treeInstances { get => new(_trees.ToArray()); set => _trees = ((TreeInstance[])value ?? Array.Empty<TreeInstance>()).ToArray(); }
        TreeInstance[] _trees = Array.Empty<TreeInstance>();
        public int treeInstanceCount => _trees.Length;
        public Il2CppReferenceArray<TreePrototype> treePrototypes { get; set; } = new(0);
    }
    public class Terrain : Behaviour
    {
        public static Il2CppReferenceArray<Terrain> activeTerrains => new(FindObjectsOfType<Terrain>().Where(t => t.enabled).ToArray());
        public TerrainData terrainData { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public float treeDistance { get; set; } = 5000;
        public float treeBillboardDistance { get; set; } = 50;
        // No heightmap is kept: the terrain is flat at its own height.
        public float SampleHeight(Vector3 worldPosition) => 0f;
        public void Flush() { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }
    public class NavMeshPath : Il2CppSystem.Object
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Il2CppStructArray<Vector3> corners => new(0);
    }
    public static class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = default; return false; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { if (path != null) path.status = NavMeshPathStatus.PathInvalid; return false; }
    }
    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
