// Stand-in for UnityEngine rendering types (Shader, Material, Texture2D, RenderTexture, Sprite, Mesh, renderers, Light, Camera, particles, Graphics, ImageConversion, ScreenCapture, Resources). Rendering itself does nothing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep their values in a dictionary keyed by property name, and textures keep their
    /// pixels as one Color array whose rows start at the bottom. ReadPixels, Graphics.Blit and
    /// ImageConversion copy pixels between these arrays. Mesh.WorldBounds turns a local box into a
    /// world box by transforming its eight corners, and mesh renderers and the physics colliders
    /// both get their bounds this way. Primitives builds each primitive mesh once and reuses it
    /// afterwards.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public System.Type m_Type0; public RequireComponent(System.Type t) { m_Type0 = t; } }

    public class Shader : Object
    {
        internal readonly HashSet<string> _props = new();
        internal Shader(string name, IEnumerable<string> properties) { this.name = name; foreach (var p in properties) _props.Add(p); }
        /// <summary>
        /// Only Shader objects already created and still alive are searched, so a shader name that
        /// Unity would load from the build gives null here.
        /// </summary>
        public static Shader Find(string name) => AllLive().OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        internal Dictionary<string, object> _values = new();
        internal HashSet<string> _keywords = new();
        Shader _shader;
        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); _shader = source._shader; name = source.name; renderQueue = source.renderQueue; globalIlluminationFlags = source.globalIlluminationFlags; }
        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => _shader != null && _shader._props.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        /// <summary>
        /// A property that was never set gives default(Color) here and 0 from GetFloat, not the
        /// default value the shader declares, as Unity gives.
        /// </summary>
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTextureScale(string name, Vector2 value) => _values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => _values[name + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void CopyPropertiesFromMaterial(Material mat) { _values = new(mat._values); _keywords = new(mat._keywords); }
        internal override void OnCloned(Object from) { base.OnCloned(from); _values = new(_values); _keywords = new(_keywords); }
    }

    public class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal Dictionary<string, object> _values = new();
        public void SetColor(string name, Color value) => _values[name] = value;
        public void Clear() => _values.Clear();
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
        /// <summary>
        /// Pixels are kept as float Colors whatever the TextureFormat, so RGB24 keeps alpha and
        /// values are not rounded to 8 bits as in Unity.
        /// </summary>
        internal Color[] _pixels;
        internal Color[] Pixels => _pixels ??= new Color[Math.Max(0, width * height)];
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color[width * height];
        }
        public override bool isReadable => true;
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color; }
        public Il2CppStructArray<Color> GetPixels() => new((Color[])Pixels.Clone());
        public void SetPixels(Il2CppStructArray<Color> colors) { var a = (Color[])colors; Array.Copy(a, Pixels, Math.Min(a.Length, Pixels.Length)); }
        public Il2CppStructArray<Color32> GetPixels32() => new(Pixels.Select(c => (Color32)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// The texture stays readable here, unlike Unity, where passing makeNoLongerReadable as
        /// true makes later GetPixels calls fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Copies from RenderTexture.active (whatever was drawn into it: here only Graphics.Blit copies).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height) continue;
                    SetPixel(destX + x, destY + y, rt.Pixels[sy * rt.width + sx]);
                }
        }
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
        public void Release() { _pixels = null; }
    }

    public static class Graphics
    {
        // A plain copy (nearest sample) of the source texture into the destination; no shading.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null || source.width <= 0 || source.height <= 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.width * scale.x, v = offset.y + (y + 0.5f) / dest.height * scale.y;
                    int sx = Math.Clamp((int)(u * source.width), 0, source.width - 1), sy = Math.Clamp((int)(v * source.height), 0, source.height - 1);
                    dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
                }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        // Decodes a PNG into the texture (resizing it); false if the bytes are not a PNG.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        /// <summary>
        /// Unity also decodes JPEG data here, but this stub rejects anything BigGustave cannot open
        /// as a PNG. The markNonReadable argument is ignored.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            BigGustave.Png png;
            try { png = BigGustave.Png.Open((byte[])data); } catch { return false; }
            tex.Resize(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, png.Height - 1 - y);
                    tex.Pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            var b = BigGustave.PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.Pixels[y * tex.width + x];
                    b.SetPixel(new BigGustave.Pixel(c.r, c.g, c.b, c.a, false), x, tex.height - 1 - y);
                }
            return new(b.Save(new BigGustave.PngBuilder.SaveOptions()));
        }
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Unity also accepts colour names without a leading '#', such as "red", but here such
            // a string returns false.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            var h = htmlString.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; }
    }

    // Primitive meshes and their default material, as GameObject.CreatePrimitive gives them.
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> _meshes = new();
        static Material _default;
        internal static Material DefaultMaterial { get { if (_default == null) _default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" }; return _default; } }
        internal static Mesh MeshOf(PrimitiveType t)
        {
            if (_meshes.TryGetValue(t, out var m) && m != null) return m;
            m = new Mesh { name = t.ToString() };
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            if (t == PrimitiveType.Sphere)
            {
                const int lat = 8, lon = 12;
                for (int i = 0; i <= lat; i++)
                    for (int j = 0; j <= lon; j++)
                    {
                        float th = Mathf.PI * i / lat, ph = 2 * Mathf.PI * j / lon;
                        var p = new Vector3(MathF.Sin(th) * MathF.Cos(ph), MathF.Cos(th), MathF.Sin(th) * MathF.Sin(ph));
                        v.Add(p * 0.5f); n.Add(p); uv.Add(new Vector2((float)j / lon, 1 - (float)i / lat));
                    }
                for (int i = 0; i < lat; i++)
                    for (int j = 0; j < lon; j++)
                    {
                        int a = i * (lon + 1) + j, b = a + lon + 1;
                        tri.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    }
            }
            else if (t == PrimitiveType.Quad)
            {
                v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
                n.AddRange(Enumerable.Repeat(Vector3.back, 4)); uv.AddRange(new[] { Vector2.zero, new Vector2(1, 0), new Vector2(0, 1), Vector2.one });
                tri.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
            }
            else
            {
                for (int f = 0; f < 6; f++)
                {
                    var nn = f switch { 0 => Vector3.right, 1 => Vector3.left, 2 => Vector3.up, 3 => Vector3.down, 4 => Vector3.forward, _ => Vector3.back };
                    var a1 = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.up; var a2 = Vector3.Cross(nn, a1);
                    int b = v.Count;
                    foreach (var (s1, s2) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }) { v.Add((nn + a1 * s1 + a2 * s2) * 0.5f); n.Add(nn); uv.Add(new Vector2((s1 + 1) / 2, (s2 + 1) / 2)); }
                    tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
            }
            m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = tri.ToArray();
            return _meshes[t] = m;
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered, so no screenshot is written.
        public static void CaptureScreenshot(string filename) { }
        public static void CaptureScreenshot(string filename, int superSize) { }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.AllLive().OfType<T>().ToArray());
    }

    public class Mesh : Object
    {
        Vector3[] _v = Array.Empty<Vector3>(), _n = Array.Empty<Vector3>();
        Vector2[] _uv = Array.Empty<Vector2>();
        readonly List<int[]> _subs = new() { Array.Empty<int>() };
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Il2CppStructArray<Vector3> vertices { get => new((Vector3[])_v.Clone()); set { _v = ((Vector3[])value ?? Array.Empty<Vector3>()).ToArray(); RecalculateBounds(); } }
        public Il2CppStructArray<Vector3> normals { get => new((Vector3[])_n.Clone()); set => _n = ((Vector3[])value ?? Array.Empty<Vector3>()).ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => new((Vector2[])_uv.Clone()); set => _uv = ((Vector2[])value ?? Array.Empty<Vector2>()).ToArray(); }
        public Il2CppStructArray<int> triangles { get => new(_subs.SelectMany(s => s).ToArray()); set { _subs.Clear(); _subs.Add(((int[])value ?? Array.Empty<int>()).ToArray()); } }
        public int vertexCount => _v.Length;
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(Array.Empty<int>()); while (_subs.Count > Math.Max(1, value)) _subs.RemoveAt(_subs.Count - 1); }
        }
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _subs.Count) throw new IndexOutOfRangeException("submesh");
            _subs[submesh] = ((int[])triangles).ToArray();
        }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateTangents() { }
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var mn = local.min; var mx = local.max; Bounds? r = null;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z));
                if (r is { } b) { b.Encapsulate(p); r = b; } else r = new Bounds(p, Vector3.zero);
            }
            return r.Value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter hands out a copy of the mesh for this filter only. Here it returns
        /// the shared mesh itself, so editing it changes every user of that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _mats = Array.Empty<Material>();
        internal MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Unity reports true while any camera sees the renderer, but here it is always false.
        /// </summary>
        public bool isVisible => false;
        public bool isPartOfStaticBatch => false;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; else _mats = (Material[])_mats.Clone(); _mats[0] = value; } }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new((Material[])_mats.Clone()); set => _mats = ((Material[])value ?? Array.Empty<Material>()).ToArray(); }
        public Material material
        {
            get { var m = sharedMaterial; if (m != null && !_instanced.Contains(0)) { m = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = m; _instanced.Add(0); } return m; }
            set => sharedMaterial = value;
        }
        public Il2CppReferenceArray<Material> materials
        {
            get { for (int i = 0; i < _mats.Length; i++) if (_mats[i] != null && _instanced.Add(i)) { _mats = (Material[])_mats.Clone(); _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" }; } return new((Material[])_mats.Clone()); }
            set => sharedMaterials = value;
        }
        HashSet<int> _instanced = new();
        internal override void OnCloned(Object from) { base.OnCloned(from); _instanced = new(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? null : new MaterialPropertyBlock { _values = new(properties._values) };
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest._values = _block == null ? new() : new(_block._values); }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m == null ? base.bounds : Mesh.WorldBounds(transform, m.bounds); } }
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : Mesh.WorldBounds(transform, sharedMesh.bounds);
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _p = Array.Empty<Vector3>();
        public int positionCount { get => _p.Length; set => Array.Resize(ref _p, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _p[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct EmissionModule
        {
            internal ParticleSystem _ps;
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rate; set => _ps._rate = value; }
        }
        internal bool _emissionEnabled = true, _playing = true;
        internal MinMaxCurve _rate = new(10);
        public EmissionModule emission => new() { _ps = this };
        public void Play() => _playing = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _playing = false;
        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool useOcclusionCulling { get; set; } = true;
        public void Render() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
