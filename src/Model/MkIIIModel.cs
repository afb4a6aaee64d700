/*
 * Reads the embedded mk3model.bin into static lists: a "MK3M" header with version 1, then material
 * definitions, named 4x4 anchor matrices, and groups holding flat vertex arrays and per-submesh
 * triangle lists. Load must succeed before BuildMeshes, which turns each group into a Unity mesh.
 * SharedMaterials clones one material per definition, either from the MkII renderer's own
 * materials or from URP Lit materials found among loaded assets, and applies SetPbr. Static flags
 * and the _shared array cache every result, so later calls and spawns reuse the same meshes and
 * materials.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MixingStationMkIII.Model;

// Loads the custom mesh + node layout from the embedded mk3model.bin and builds its meshes and
// materials.
internal static class MkIIIModel
{
    // Per material: PBR values from the Blender material; IsGame = use the structural material of
    // the game model's renderer (GameSlot = its sharedMaterials index) plus the game tint.
    internal sealed class MatDef
    {
        public string Name;
        public bool IsGame;
        public int GameSlot;
        public Color Color;
        public float Metallic, Smoothness, EmissionStrength;
        public Color Emission;
    }

    internal sealed class GroupDef
    {
        public string Name;
        public int Parent;                                    // index into Groups, -1 = root
        public Vector3 Pivot;
        public float[] Pos, Nrm, Uv;                          // x,y,z / x,y,z / u,v per vertex
        /// <summary>
        /// Each entry pairs an index into Materials with a flat triangle index list; its position
        /// in this list becomes its submesh index in BuildMeshes.
        /// </summary>
        public List<(int mat, int[] tris)> Submeshes = new();
        public Mesh Mesh;                                     // built by BuildMeshes
    }

    public static readonly List<MatDef> Materials = new();
    public static readonly List<GroupDef> Groups = new();
    public static readonly Dictionary<string, Matrix4x4> Anchors = new();
    /// <summary>
    /// Each holds the index of the last material whose name matches the test in Load, or -1 when no
    /// name matches.
    /// </summary>
    public static int LampMaterial = -1, GlassMaterial = -1, BinMaterial = -1;

    /// <summary>
    /// _loaded is set only after the whole file has parsed; _meshesBuilt is set once BuildMeshes
    /// has run over Groups.
    /// </summary>
    private static bool _loaded, _meshesBuilt;

    public static bool Load()
    {
        if (_loaded) return true;
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("mk3model.bin");
            if (stream == null) { Mod.Log.Error("mk3model.bin resource missing from the DLL."); return false; }
            using var r = new BinaryReader(stream);
            // Any header mismatch throws into the catch below, which logs the error and makes Load
            // return false.
            if (new string(r.ReadChars(4)) != "MK3M") throw new InvalidDataException("bad magic");
            int version = r.ReadInt32();
            if (version != 1) throw new InvalidDataException($"unsupported version {version}");
            int nm = r.ReadInt32();
            for (int i = 0; i < nm; i++)
            {
                var m = new MatDef
                {
                    Name = Str(r), IsGame = r.ReadByte() == 1, GameSlot = r.ReadInt32(),
                    Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    Metallic = r.ReadSingle(), Smoothness = r.ReadSingle(),
                    Emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f),
                    EmissionStrength = r.ReadSingle()
                };
                // Later matches overwrite earlier ones: with "lamp" in the names of materials 3
                // and 7, LampMaterial ends up as 7.
                if (m.Name.Contains("lamp")) LampMaterial = i;
                if (m.Name.EndsWith("Glass")) GlassMaterial = i;
                if (m.Name.Contains("Clear bin")) BinMaterial = i;
                Materials.Add(m);
            }
            int na = r.ReadInt32();
            for (int i = 0; i < na; i++)
            {
                string name = Str(r);
                var m = default(Matrix4x4);
                // Sixteen floats are read in row-major order; an anchor name that appears twice
                // keeps the later matrix.
                for (int row = 0; row < 4; row++)
                    for (int col = 0; col < 4; col++) m[row, col] = r.ReadSingle();
                Anchors[name] = m;
            }
            int ng = r.ReadInt32();
            for (int g = 0; g < ng; g++)
            {
                var grp = new GroupDef { Name = Str(r), Parent = r.ReadInt32(),
                                         Pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                int nv = r.ReadInt32();
                // The counts are in floats, not vertices: nv = 100 reads 300 + 300 + 200 floats,
                // 3200 bytes in all.
                grp.Pos = Floats(r, nv * 3); grp.Nrm = Floats(r, nv * 3); grp.Uv = Floats(r, nv * 2);
                int nsub = r.ReadInt32();
                for (int s = 0; s < nsub; s++)
                {
                    int mat = r.ReadInt32();
                    int count = r.ReadInt32();
                    var tris = new int[count];
                    // Indices are read one at a time as int32 values, each one an offset into this
                    // group's vertices.
                    for (int i = 0; i < count; i++) tris[i] = r.ReadInt32();
                    grp.Submeshes.Add((mat, tris));
                }
                Groups.Add(grp);
            }
            _loaded = true;
            // The vertex total is the sum of Pos.Length / 3 over all groups.
            Mod.Log.Msg($"MkIII model loaded: {Groups.Sum(g => g.Pos.Length / 3)} vertices in {Groups.Count} parts, {Materials.Count} materials.");
            return true;
        }
        catch (System.Exception e) { Mod.Log.Error($"Failed to load the MkIII model: {e}"); return false; }
    }

    /// <summary>
    /// Strings are stored as an int32 byte count followed by that many UTF-8 bytes; a count of 0
    /// gives "".
    /// </summary>
    private static string Str(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
    private static float[] Floats(BinaryReader r, int n)
    {
        var a = new float[n];
        var b = r.ReadBytes(n * 4);
        // Only the bytes actually read are copied, so if the stream ends early the remaining
        // floats stay 0 instead of throwing.
        System.Buffer.BlockCopy(b, 0, a, 0, b.Length);
        return a;
    }

    // Build one mesh per group (lazily, on the first spawn - assets must already be loaded).
    public static void BuildMeshes()
    {
        // Load must have succeeded first: with Groups empty the flag is still set, and every later
        // call returns without building anything.
        if (_meshesBuilt) return;
        foreach (GroupDef g in Groups)
        {
            int nv = g.Pos.Length / 3;
            var v = new Il2CppStructArray<Vector3>(nv);
            var n = new Il2CppStructArray<Vector3>(nv);
            var u = new Il2CppStructArray<Vector2>(nv);
            for (int i = 0; i < nv; i++)
            {
                v[i] = new Vector3(g.Pos[i * 3], g.Pos[i * 3 + 1], g.Pos[i * 3 + 2]);
                n[i] = new Vector3(g.Nrm[i * 3], g.Nrm[i * 3 + 1], g.Nrm[i * 3 + 2]);
                u[i] = new Vector2(g.Uv[i * 2], g.Uv[i * 2 + 1]);
            }
            // UInt32 indices let a single group use more than 65535 vertices.
            var mesh = new Mesh { name = "MkIII " + g.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = v; mesh.normals = n; mesh.uv = u;
            mesh.subMeshCount = g.Submeshes.Count;
            for (int s = 0; s < g.Submeshes.Count; s++)
                mesh.SetTriangles(new Il2CppStructArray<int>(g.Submeshes[s].tris), s);
            // Bounds are recomputed after the vertices are in place so culling uses the full
            // extent of the part.
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;   // shared by every instance - never unloaded
            g.Mesh = mesh;
        }
        _meshesBuilt = true;
    }

    // Shared material instances, one per model material: game materials are tinted clones of the
    // MkII's materials, translucent ones (the lens) clones of the transparent Lit material, the
    // rest clones of the opaque Lit material.
    private static Material[] _shared;

    // The game's own opaque URP/Lit material; builds one if none is loaded.
    internal static Material FindOpaqueLit(Material transparentLit)
    {
        try
        {
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // Picks the first material whose shader is exactly URP Lit and that is opaque,
                // meaning it has no _Surface property or _Surface is 0 rather than 1.
                if (m == null || m.shader == null || m.shader.name != "Universal Render Pipeline/Lit") continue;
                if (!m.HasProperty("_Surface") || m.GetFloat("_Surface") <= 0.5f) return m;  // opaque only
            }
            // Fallback when no such material is loaded: the shader found by name, or else the
            // transparent material's shader.
            Shader s = Shader.Find("Universal Render Pipeline/Lit") ?? transparentLit?.shader;
            if (s != null)   // none found - build an opaque one
            {
                var mm = new Material(s);
                // Only when the shader is the transparent material's own are its properties copied
                // and switched to opaque: _Surface 0, depth writes on, blend One/Zero, and queue
                // 2000.
                if (transparentLit != null && s == transparentLit.shader)
                {
                    mm.CopyPropertiesFromMaterial(transparentLit);   // same shader: copy the maps too
                    mm.SetFloat("_Surface", 0f); mm.SetFloat("_ZWrite", 1f);
                    mm.SetFloat("_SrcBlend", 1f); mm.SetFloat("_DstBlend", 0f);
                    mm.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mm.renderQueue = 2000;
                }
                return mm;
            }
        }
        catch (System.Exception e) { Mod.Log.Warning("Lit material search failed: " + e.Message); }
        // Null when no shader could be found or the search threw.
        return null;
    }

    internal static Material FindTransparentLit()
    {
        try
        {
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // A looser match: any shader whose name contains "Lit", with _Surface above 0.5
                // and a render queue of 2900 or more. The first one found wins.
                if (m == null || m.shader == null || !m.shader.name.Contains("Lit")) continue;
                if (!m.HasProperty("_Surface") || m.GetFloat("_Surface") <= 0.5f) continue;  // transparent surface type
                if (m.renderQueue < 2900) continue;
                return m;
            }
        }
        catch (System.Exception e) { Mod.Log.Warning("Transparent material search failed: " + e.Message); }
        return null;
    }

    // Tint applied to the clones of the game materials.
    private static readonly Color GameTint = new Color(0.72f, 0.79f, 0.88f, 1f);

    public static Material[] SharedMaterials(Renderer mk2Main)
    {
        // The cache stays valid while none of its materials has been collected; null slots, such
        // as a lens with no transparent base, don't invalidate it.
        if (_shared != null && _shared.All(m => m == null || !m.WasCollected)) return _shared;
        var gameMats = mk2Main.sharedMaterials;
        Material transparentBase = FindTransparentLit();
        // If no Lit material is available, the first non-null MkII material serves as the opaque
        // base.
        Material opaqueBase = FindOpaqueLit(transparentBase) ?? gameMats.FirstOrDefault(m => m != null);
        _shared = new Material[Materials.Count];
        for (int i = 0; i < Materials.Count; i++)
        {
            MatDef d = Materials[i];
            Material mat;
            if (d.IsGame)
            {
                // A slot past the end of the MkII array falls back to the opaque base: with 3 game
                // materials, GameSlot 5 clones opaqueBase.
                var src = d.GameSlot < gameMats.Length ? gameMats[d.GameSlot] : opaqueBase;
                mat = new Material(src) { name = "MkIII " + d.Name };
                // Game clones keep their source textures and only receive the tint; SetPbr is not
                // applied to them.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", GameTint); else mat.color = GameTint;
            }
            else if (d.Color.a < 0.99f)   // the lens: the transparent Lit base
            {
                // An alpha below 0.99 marks a translucent material; without a transparent base its
                // slot is left null.
                if (transparentBase == null) { _shared[i] = null; continue; }
                mat = new Material(transparentBase) { name = "MkIII " + d.Name };
                SetPbr(mat, d);
            }
            else
            {
                mat = new Material(opaqueBase) { name = "MkIII " + d.Name };
                SetPbr(mat, d);
            }
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;   // shared by every instance
            _shared[i] = mat;
        }
        Mod.Log.Msg($"MkIII materials ready (shader '{opaqueBase?.shader?.name}', transparent base '{transparentBase?.name ?? "none"}').");
        return _shared;
    }

    // Applies a material definition's PBR values to a material.
    internal static void SetPbr(Material m, MatDef d)
    {
        // clones come along with the source's maps - clear them
        foreach (string p in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_SpecGlossMap" })
            if (m.HasProperty(p)) m.SetTexture(p, null);
        // The map keywords are turned off along with the cleared textures so the shader variant
        // stops sampling them.
        foreach (string kw in new[] { "_NORMALMAP", "_METALLICSPECGLOSSMAP", "_OCCLUSIONMAP", "_SPECGLOSSMAP" })
            m.DisableKeyword(kw);
        // Both the URP (_BaseColor, _Smoothness) and the built-in (_Color, _Glossiness) property
        // names are set, so either shader family picks up the values.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", d.Color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", d.Color);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", d.Metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", d.Smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", d.Smoothness);
        // Emission is used only above a strength of 0.001. The colour is Emission scaled by the
        // strength, so rgb (1, 0.2, 0.2) at strength 4 becomes the HDR value (4, 0.8, 0.8).
        if (d.EmissionStrength > 0.001f && m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            m.SetColor("_EmissionColor", d.Emission * d.EmissionStrength);
        }
        else
        {
            m.DisableKeyword("_EMISSION");
            // Black emission stops a cloned source's emission colour from carrying over into the
            // copy.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        }
    }
}
