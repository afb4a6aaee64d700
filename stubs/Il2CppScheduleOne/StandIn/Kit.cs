// Stand-in for the game's asset data (stand-in only): the helpers that build its assets (prefab holder, meshes, materials,
// footprint tiles, item definitions). Prefabs live under one inactive holder kept across scenes, as Unity keeps assets.
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Il2CppScheduleOne.StandIn
{
    public static class Kit
    {
        public const string Lit = "Universal Render Pipeline/Lit";
        public const string Particles = "Universal Render Pipeline/Particles/Unlit";

        // A UI rect under parent, at pos, of size.
        public static RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }
        static readonly string[] LitProps = { "_BaseColor", "_BaseMap", "_MainTex", "_Metallic", "_Smoothness", "_MetallicGlossMap", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite" };
        static readonly string[] ParticleProps = { "_BaseColor", "_BaseMap", "_MainTex", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite" };

        static GameObject _holder;
        static readonly Dictionary<string, Material> _mats = new();
        static Mesh _cube;

        // The inactive root every prefab hangs under.
        public static Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("Stand-in game assets");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                    _mats.Clear();
                    _cube = null;
                }
                return _holder.transform;
            }
        }

        public static GameObject Prefab(string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(Holder, false);
            return g;
        }

        // The child at path under root, made (as empty objects) where missing.
        public static Transform Node(Transform root, string path, Vector3 localPosition = default)
        {
            var t = root;
            foreach (var part in path.Split('/'))
            {
                var next = t.Find(part);
                if (next == null) { next = new GameObject(part).transform; next.SetParent(t, false); }
                t = next;
            }
            if (localPosition != default) t.localPosition = localPosition;
            return t;
        }

        public static T Add<T>(Transform root, string path) where T : Component => Node(root, path).gameObject.AddComponent<T>();

        // A box of the given size drawn with mats (mesh filter + renderer) at path.
        public static MeshRenderer Mesh(Transform root, string path, Vector3 size, params Material[] mats)
        {
            var t = Node(root, path);
            t.localScale = size;
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = Cube();
            var r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            return r;
        }

        public static BoxCollider Box(Transform root, string path, Vector3 size)
        {
            var c = Add<BoxCollider>(root, path);
            c.size = size;
            return c;
        }

        static Mesh Cube()
        {
            if (_cube != null) return _cube;
            _ = Holder;
            var v = new List<Vector3>();
            var tris = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                for (int s = -1; s <= 1; s += 2)
                {
                    var n = new Vector3(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0) * 0.5f;
                    var u = axis == 0 ? new Vector3(0, 0.5f, 0) : new Vector3(0.5f, 0, 0);
                    var w = Vector3.Cross(n * 2, u);
                    int b = v.Count;
                    v.Add(n - u - w); v.Add(n + u - w); v.Add(n + u + w); v.Add(n - u + w);
                    tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
            // This mesh has only vertices and triangles, with no normals or UVs, unlike the cube
            // that Unity's own primitive gives.
            _cube = new Mesh { name = "Cube", vertices = v.ToArray(), triangles = tris.ToArray() };
            return _cube;
        }

        public static Shader LitShader => Shader.Find(Lit) ?? Engine.AddShader(Lit, LitProps);
        public static Shader ParticleShader => Shader.Find(Particles) ?? Engine.AddShader(Particles, ParticleProps);

        // A game material by name: opaque URP Lit in the given colour, made once.
        public static Material Mat(string name, Color color, Texture texture = null)
        {
            _ = Holder;
            // The cache is keyed by name alone, so a name already made returns the first material
            // and ignores this call's colour and texture. In Seed, for example, the second "plant
            // leaves" call gets the green material the first call made, unless that name was
            // cached earlier.
            if (_mats.TryGetValue(name, out var m) && m != null) return m;
            m = new Material(LitShader) { name = name };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Surface", 0f);
            if (texture != null) { m.SetTexture("_BaseMap", texture); m.SetTexture("_MainTex", texture); }
            return _mats[name] = m;
        }

        public static Material Mat(string name) => Mat(name, Color.white);

        public static Material TransparentMat(string name)
        {
            var m = Mat(name, new Color(1f, 1f, 1f, 0.3f));
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.renderQueue = 3000;
            return m;
        }

        public static Material AdditiveParticleMat(string name)
        {
            _ = Holder;
            if (_mats.TryGetValue(name, out var m) && m != null) return m;
            m = new Material(ParticleShader) { name = name, renderQueue = 3000 };
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 2f);
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 1f);
            return _mats[name] = m;
        }

        public static Texture2D Texture(string name) => new Texture2D(4, 4) { name = name };

        public static Sprite Icon(string name)
        {
            var tex = Texture(name + " Icon");
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // A footprint of w x h tiles (0.5 m apart) under "FootprintTiles", named "[x,y]"; a grid item gets its pairs and size.
        public static void Footprint(GameObject root, int w, int h)
        {
            var holder = Node(root.transform, "FootprintTiles");
            var grid = root.GetComponent<GridItem>();
            if (grid != null) { grid.FootprintX = w; grid.FootprintY = h; }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var t = Add<FootprintTile>(holder, $"[{x},{y}]");
                    t.X = x; t.Y = y;
                    t.transform.localPosition = new Vector3((x - (w - 1) / 2f) * 0.5f, 0f, (y - (h - 1) / 2f) * 0.5f);
                    grid?.CoordinateFootprintTilePairs.Add(new CoordinateFootprintTilePair { coord = new Coordinate(x, y), tile = t });
                }
        }

        // The model an item shows on a shelf: w x h storage footprint tiles (0.25 m apart) and a box to look at.
        public static StoredItem Stored(string name, int w, int h, Material mat)
        {
            var root = Prefab(name + "_Stored");
            var stored = root.AddComponent<StoredItem>();
            stored._footprintX = w; stored._footprintY = h;
            var holder = Node(root.transform, "Footprint");
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var t = Add<FootprintTile>(holder, $"[{x},{y}]");
                    t.X = x; t.Y = y;
                    t.transform.localPosition = new Vector3((x - (w - 1) / 2f) * 0.25f, 0f, (y - (h - 1) / 2f) * 0.25f);
                    stored._coordinateFootprintTilePairs.Add(new CoordinateStorageFootprintTilePair { coord = new Coordinate(x, y), tile = t });
                }
            Mesh(root.transform, "Model", new Vector3(w * 0.2f, 0.2f, h * 0.2f), mat).transform.localPosition = new Vector3(0, 0.1f, 0);
            return stored;
        }

        // A shelf grid of cols x rows storage tiles (StorageGrid.gridSize apart) at path.
        public static StorageGrid Grid(Transform root, string path, int cols, int rows)
        {
            var grid = Add<StorageGrid>(root, path);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                {
                    var t = Add<StorageTile>(grid.transform, $"Grid [{x},{y}]");
                    t.x = x; t.y = y; t.ownerGrid = grid;
                    t.transform.localPosition = new Vector3(x * StorageGrid.gridSize, 0f, y * StorageGrid.gridSize);
                    grid.RegisterTile(t);
                }
            return grid;
        }

        // Shows the slots' items on the given grids, under an item container.
        public static StorageVisualizer Visualizer(Transform root, params StorageGrid[] grids)
        {
            var v = root.gameObject.AddComponent<StorageVisualizer>();
            v.StorageGrids = grids;
            v.totalFootprintCapacity = grids.Sum(g => g.GetTotalFootprintSize());
            v.ItemContainer = Node(root, "Items");
            return v;
        }

        public static T Def<T>(string id, string name, float price, string description = "") where T : StorableItemDefinition, new()
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = name.Replace(" ", "");
            d.ID = id;
            d.Name = name;
            d.Description = description;
            d.BasePurchasePrice = price;
            d.Icon = Icon(name);
            return d;
        }
    }
}
