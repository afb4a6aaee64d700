using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace MixingStationMkIII.Model;

// The MkII's LED-bar body as its own mesh (= the model's "Custom Light Model" node), whose emissive
// materials glow as one. Reuses the PBR material mapping (MkIIIModel.SetPbr); glow = on-materials,
// off-materials of the "glow" materials are dimmed (tint x 0.6, non-metallic, smooth); all other
// materials share their on-material.
internal sealed class LightModel
{
    public const string ChildName = "Custom Light Model";
    private readonly string _resource, _label;
    private Mesh _mesh;
    private Material[] _on, _off;

    // Material hook: called once per material right after SetPbr - used to dress them up.
    public System.Action<Material, MkIIIModel.MatDef> MaterialHook;

    // The (shared, still-glowing when the mesh is off) on-material for a node, e.g. "LED Red glow".
    public Material OnMaterial(string name)
    {
        // The first match wins on duplicate names. This returns null until EnsureMaterials has
        // run, or when the name isn't in the model.
        int i = _mats.FindIndex(m => m.Name == name);
        if (i < 0 || _on == null || i >= _on.Length) return null;
        return _on[i];
    }
    private readonly System.Collections.Generic.List<MkIIIModel.MatDef> _mats =
        new System.Collections.Generic.List<MkIIIModel.MatDef>();
    private int[] _subMaterial = new int[0];

    public LightModel(string resource, string label) { _resource = resource; _label = label; }

    // Parse the embedded asset once; returns false if the mesh can't be built.
    private bool Load()
    {
        // WasCollected means the native mesh was destroyed while the managed wrapper lived on, so
        // the file is parsed again.
        if (_mesh != null && !_mesh.WasCollected) return true;
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(_resource);
            if (stream == null) { Mod.Log.Error($"{_resource} resource missing from the DLL."); return false; }
            using var r = new BinaryReader(stream);
            if (new string(r.ReadChars(4)) != "MK3M" || r.ReadInt32() != 1)
                throw new InvalidDataException("bad header");
            // Cleared so a reparse doesn't append a second copy and shift the indices that
            // _subMaterial refers to.
            _mats.Clear();
            int nm = r.ReadInt32();
            for (int i = 0; i < nm; i++)
                _mats.Add(new MkIIIModel.MatDef
                {
                    Name = Str(r), IsGame = r.ReadByte() == 1, GameSlot = r.ReadInt32(),
                    Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    Metallic = r.ReadSingle(), Smoothness = r.ReadSingle(),
                    Emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f),
                    EmissionStrength = r.ReadSingle()
                });
            int na = r.ReadInt32();
            // Each anchor is a name plus a 4x4 float matrix, which is 16 x 4 = 64 bytes.
            for (int i = 0; i < na; i++) { Str(r); r.ReadBytes(64); }   // anchors aren't used here
            // These skips must match the writer byte for byte, or every later read drifts.
            r.ReadInt32(); Str(r); r.ReadInt32(); r.ReadBytes(12);       // canvas node + size
            int nv = r.ReadInt32();
            // Attributes are stored as planar blocks, not interleaved. For 100 vertices that is
            // 300 position floats, then 300 normal floats, then 200 UV floats, 3200 bytes in all.
            float[] pos = Floats(r, nv * 3), nrm = Floats(r, nv * 3), uv = Floats(r, nv * 2);
            var P = new Il2CppStructArray<Vector3>(nv);
            var N = new Il2CppStructArray<Vector3>(nv);
            var U = new Il2CppStructArray<Vector2>(nv);
            for (int i = 0; i < nv; i++)
            {
                P[i] = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                N[i] = new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
                U[i] = new Vector2(uv[i * 2], uv[i * 2 + 1]);
            }
            int nsub = r.ReadInt32();
            // UInt32 indices allow more than 65535 vertices. The hide flag keeps the shared mesh
            // through unused-asset cleanup.
            var mesh = new Mesh { name = _label, indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.vertices = P; mesh.normals = N; mesh.uv = U;
            mesh.subMeshCount = nsub;
            // Maps a submesh index to an index into _mats, and so into _on and _off.
            _subMaterial = new int[nsub];
            for (int s = 0; s < nsub; s++)
            {
                _subMaterial[s] = r.ReadInt32();
                int count = r.ReadInt32();
                var tris = new int[count];
                // count is a number of ints and BlockCopy works in bytes, hence count * 4.
                System.Buffer.BlockCopy(r.ReadBytes(count * 4), 0, tris, 0, count * 4);
                mesh.SetTriangles(new Il2CppStructArray<int>(tris), s);
            }
            mesh.RecalculateBounds();
            // Assigned only after a full parse, so a failure leaves _mesh null and the next Build
            // tries again.
            _mesh = mesh;
            Mod.Log.Msg($"{_label} model loaded: {nv} vertices, {nsub} materials.");
            return true;
        }
        catch (System.Exception e) { Mod.Log.Error($"Failed to load the {_label} model: {e}"); return false; }
    }

    /// <summary>
    /// The length prefix is a 4-byte int counting UTF-8 bytes, not BinaryReader's 7-bit encoded
    /// length.
    /// </summary>
    private static string Str(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
    private static float[] Floats(BinaryReader r, int n)
    {
        var a = new float[n];
        // A truncated stream yields fewer bytes and BlockCopy throws; Load catches it.
        System.Buffer.BlockCopy(r.ReadBytes(n * 4), 0, a, 0, n * 4);
        return a;
    }

    // Build the material pairs lazily from the game's opaque Lit material.
    private static bool IsGlow(MkIIIModel.MatDef d) =>
        d.Name.EndsWith("glow", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds one on/off pair per model material, all cloned from the same opaque Lit base.
    /// </summary>
    private void EnsureMaterials()
    {
        // Any collected material rebuilds the whole set. Renderers keep the old instances until
        // SetGlow runs again.
        if (_on != null && _on.All(m => m != null && !m.WasCollected)) return;
        Material baseLit = MkIIIModel.FindOpaqueLit(MkIIIModel.FindTransparentLit());
        _on = new Material[_mats.Count]; _off = new Material[_mats.Count];
        for (int i = 0; i < _mats.Count; i++)
        {
            MkIIIModel.MatDef d = _mats[i];
            _on[i] = new Material(baseLit) { name = _label + " " + d.Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            MkIIIModel.SetPbr(_on[i], d);
            // The hook sees only on-materials. A throwing hook is logged and the remaining
            // materials are still built.
            try { MaterialHook?.Invoke(_on[i], d); }
            catch (System.Exception e) { Mod.Log.Warning(_label + ": material hook failed: " + e.Message); }
            if (!IsGlow(d))
            {
                // Non-glow materials use one instance for both states, so hook changes show either
                // way.
                _off[i] = _on[i];
                continue;
            }
            // Dim pair: a muted tint, non-metallic, no glow.
            var off = new MkIIIModel.MatDef
            {
                Name = d.Name + " off",
                Color = Color.Lerp(new Color(0.55f, 0.55f, 0.57f, 1f), d.Color, 0.25f) * 0.6f,
                Metallic = 0f, Smoothness = 0.7f
            };
            // Lerp keeps 25% of the source tint, then x0.6 also scales alpha, hence this reset.
            // For example, red (1,0,0) gives (0.6625, 0.4125, 0.4275) x 0.6 = (0.40, 0.25, 0.26).
            // EmissionStrength stays 0, so SetPbr turns emission off.
            off.Color.a = 1f;
            _off[i] = new Material(baseLit) { name = _label + " " + off.Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            MkIIIModel.SetPbr(_off[i], off);
        }
    }

    // Spawn the mesh as a child of root. `on` picks the starting brightness.
    public MeshRenderer Build(Transform root, bool on = true)
    {
        if (!Load()) return null;
        // An existing child is returned as is; `on` is ignored and its current glow state kept.
        var existing = root.Find(ChildName);
        if (existing != null) return existing.GetComponent<MeshRenderer>();
        EnsureMaterials();
        // Same layer as root, so cameras and culling masks treat it like the station.
        var go = new GameObject(ChildName) { layer = root.gameObject.layer };
        // false keeps the mesh's coordinates local to root.
        go.transform.SetParent(root, false);
        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var mr = go.AddComponent<MeshRenderer>();
        SetGlow(mr, on);
        return mr;
    }

    /// <summary>
    /// Swaps every submesh to its on or off material. Each call allocates a fresh array.
    /// </summary>
    public void SetGlow(MeshRenderer mr, bool on)
    {
        if (mr == null) return;
        EnsureMaterials();
        Material[] set = on ? _on : _off;
        var mats = new Il2CppReferenceArray<Material>(_subMaterial.Length);
        for (int i = 0; i < _subMaterial.Length; i++) mats[i] = set[_subMaterial[i]];
        mr.sharedMaterials = mats;   // sets a copy; the source arrays are untouched
    }

    // The model's own strip meshes sit under root/ledlight; all renderers there are hidden
    // except the cable.
    public static void HideVanilla(Transform root)
    {
        // Find without a path searches only the direct children of root.
        var ll = root.Find("ledlight");
        if (ll == null) return;
        // true includes inactive children. Only renderers are disabled, so their GameObjects stay
        // active.
        foreach (var mr in ll.GetComponentsInChildren<MeshRenderer>(true))
            if (!mr.gameObject.name.StartsWith("Cable")) mr.enabled = false;
    }
}
