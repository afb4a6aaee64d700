/*
 * Loads a binary model from an embedded resource into a material palette, named anchor matrices
 * and per-part meshes, and turns them into scene objects. Load parses the stream once and
 * re-parses it only when a part's mesh has been collected. GetMesh, Build and TryAnchor each call
 * Load first. Build asks Shared for one material per palette slot and gives each part renderer the
 * slots its submeshes list. Replace later swaps slots on those renderers by palette name, and the
 * static GameMats cache is shared by every ModelFile instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace MixingStationMkIII.Model
{
    /// <summary>
    /// A model file embedded as a resource. Loading it builds the part hierarchy under a dedicated
    /// child named "SM Model" and its materials: "GAME:" entries re-use a live game material found
    /// by name (<see cref="GameMats"/>), optionally tinted with a "#rrggbb" suffix; all others get a
    /// fresh lit material. Everything else on the root is left untouched. <see cref="Anchors"/> are
    /// named points stored in the file.
    /// </summary>
    internal sealed class ModelFile
    {
        public const string ChildName = "SM Model";
        public const string GamePrefix = "GAME:";
        /// <summary>Material name prefix: a texture loaded by name and applied to the base map
        /// (and to the emission map when the material is emissive).</summary>
        public const string TexPrefix = "TEX:";

        /// <summary>
        /// Palette read from the file, in file order; submeshes refer to entries by index into this
        /// list.
        /// </summary>
        public readonly List<MkIIIModel.MatDef> Materials = new();
        /// <summary>
        /// Anchor name to 4x4 matrix, as read; a duplicate name keeps the last matrix read.
        /// </summary>
        public readonly Dictionary<string, Matrix4x4> Anchors = new();

        private readonly string _resource;
        private readonly string _label;
        /// <summary>
        /// MeshMaterials holds one palette index per submesh, in submesh order.
        /// </summary>
        private readonly List<(string Name, Mesh Mesh, int[] MeshMaterials)> _parts = new();
        private bool _loaded;
        /// <summary>
        /// Cached result of Shared, indexed like Materials.
        /// </summary>
        private Material[] _shared;
        // Game materials found by name, cached.
        private static readonly Dictionary<string, Material> GameMats = new();

        public ModelFile(string resource, string label) { _resource = resource; _label = label; }

        private bool Load()
        {
            // Skips parsing only while every cached mesh is still alive, so a collected mesh
            // triggers a full reload of all parts.
            if (_loaded && _parts.All(p => p.Mesh != null && !p.Mesh.WasCollected)) return true;
            try
            {
                using Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(_resource);
                if (s == null) { Mod.Log.Error(_resource + " resource missing from the DLL."); return false; }
                using var r = new BinaryReader(s);
                // The header is the four characters "MK3M" followed by format version 1; anything
                // else fails the load.
                if (new string(r.ReadChars(4)) != "MK3M" || r.ReadInt32() != 1) throw new InvalidDataException("bad header");

                // Cleared before reading so a reload replaces the previous contents instead of
                // appending to them.
                Materials.Clear(); Anchors.Clear(); _parts.Clear();
                int nMats = r.ReadInt32();
                for (int i = 0; i < nMats; i++)
                    Materials.Add(new MkIIIModel.MatDef
                    {
                        Name = Str(r), IsGame = r.ReadByte() == 1, GameSlot = r.ReadInt32(),
                        Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        Metallic = r.ReadSingle(), Smoothness = r.ReadSingle(),
                        Emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f),
                        EmissionStrength = r.ReadSingle(),
                    });
                int nAnchors = r.ReadInt32();
                for (int i = 0; i < nAnchors; i++)
                {
                    var name = Str(r);
                    var m = new Matrix4x4();
                    // Sixteen floats stored row by row; TryAnchor reads the translation from the
                    // last column.
                    for (int row = 0; row < 4; row++) for (int c = 0; c < 4; c++) m[row, c] = r.ReadSingle();
                    Anchors[name] = m;
                }
                int nParts = r.ReadInt32();
                for (int i = 0; i < nParts; i++)
                {
                    var name = Str(r);
                    // This int and the following 12 bytes are read only to advance the stream.
                    r.ReadInt32();
                    r.ReadBytes(12);
                    int nv = r.ReadInt32();
                    // Each block is read as raw little-endian floats: with nv = 2, positions take
                    // 6 floats (24 bytes), normals 6 and UVs 4.
                    var pos = Floats(r, nv * 3); var nrm = Floats(r, nv * 3); var uv = Floats(r, nv * 2);
                    var verts = new Il2CppStructArray<Vector3>(nv); var normals = new Il2CppStructArray<Vector3>(nv); var uvs = new Il2CppStructArray<Vector2>(nv);
                    for (int v = 0; v < nv; v++)
                    {
                        verts[v] = new Vector3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
                        normals[v] = new Vector3(nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]);
                        uvs[v] = new Vector2(uv[v * 2], uv[v * 2 + 1]);
                    }
                    int nSub = r.ReadInt32();
                    // 32-bit indices let a part exceed 65535 vertices; the hide flag keeps the
                    // mesh from being freed by an unused-asset unload.
                    var mesh = new Mesh
                    {
                        name = _label + " " + name, indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset,
                        vertices = verts, normals = normals, uv = uvs, subMeshCount = nSub,
                    };
                    var matIndices = new int[nSub];
                    for (int sub = 0; sub < nSub; sub++)
                    {
                        matIndices[sub] = r.ReadInt32();
                        int nt = r.ReadInt32();
                        var tris = new int[nt];
                        // Triangle indices are copied straight from nt * 4 raw bytes.
                        Buffer.BlockCopy(r.ReadBytes(nt * 4), 0, tris, 0, nt * 4);
                        mesh.SetTriangles(new Il2CppStructArray<int>(tris), sub);
                    }
                    mesh.RecalculateBounds();
                    // A tangent failure is ignored so the part still loads.
                    try { mesh.RecalculateTangents(); } catch { }
                    _parts.Add((name, mesh, matIndices));
                }
                _loaded = true;
                Mod.Log.Msg($"{_label} model loaded: {_parts.Sum(p => p.Mesh.vertexCount)} vertices in {_parts.Count} parts, {Materials.Count} materials.");
                return true;
            }
            catch (Exception ex) { Mod.Log.Error($"Failed to load the {_label} model: {ex}"); return false; }
        }

        /// <summary>
        /// A length-prefixed UTF-8 string: an int byte count, then that many bytes.
        /// </summary>
        private static string Str(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        private static float[] Floats(BinaryReader r, int n) { var a = new float[n]; Buffer.BlockCopy(r.ReadBytes(n * 4), 0, a, 0, n * 4); return a; }

        /// <summary>Index of a material in the palette, or -1.</summary>
        public int MaterialIndex(string name) => Materials.FindIndex(m => m.Name == name);
        /// <summary>The mesh of a named part (loading the resource if needed), or null.</summary>
        public Mesh GetMesh(string partName) { if (!Load()) return null; return _parts.FirstOrDefault(p => p.Name == partName).Mesh; }

        /// <summary>One shared material per palette slot, so every part using a slot shares it.
        /// A game material is found and re-used as is, or copied and tinted when its name carries a colour.</summary>
        private Material[] Shared()
        {
            // Reuses the cached array only while every entry is non-null and not collected;
            // otherwise every slot is rebuilt.
            if (_shared != null && _shared.All(m => m != null && !m.WasCollected)) return _shared;
            var shader = MkIIIModel.FindOpaqueLit(MkIIIModel.FindTransparentLit());
            _shared = new Material[Materials.Count];
            for (int i = 0; i < Materials.Count; i++)
            {
                // For "GAME:Metal#ff0000", the lookup name is "Metal", with text after the first
                // '#' dropped.
                Material gameMat = Materials[i].Name.StartsWith(GamePrefix) ? FindGameMaterial(Materials[i].Name[GamePrefix.Length..].Split('#')[0]) : null;
                // Only the text between the first and second '#' is parsed, so "GAME:Metal#ff0000"
                // yields the tint #ff0000; a bad colour falls back to the unmodified game
                // material.
                if (gameMat != null && Materials[i].Name.Contains('#') && ColorUtility.TryParseHtmlString("#" + Materials[i].Name.Split('#')[1], out Color tint))
                {
                    // Copies the game material so the tint does not change the game's own
                    // instance.
                    var m = new Material(gameMat) { name = _label + " " + Materials[i].Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
                    _shared[i] = m;
                }
                else if (gameMat != null) _shared[i] = gameMat;
                else
                {
                    // Fresh materials are used for ordinary entries and for GAME entries whose
                    // game material was not found.
                    _shared[i] = new Material(shader) { name = _label + " " + Materials[i].Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    MkIIIModel.SetPbr(_shared[i], Materials[i]);
                    if (Materials[i].Name.StartsWith(TexPrefix))
                    {
                        // The texture name ends at the first '|', so "TEX:panel|x" loads "panel".
                        var tex = ModIcons.LoadTexture(Materials[i].Name[TexPrefix.Length..].Split('|')[0]);
                        if (tex != null)
                        {
                            // Clamp wrap and unit scale with zero offset map the texture exactly
                            // once across the UV range.
                            tex.wrapMode = TextureWrapMode.Clamp;
                            foreach (var pName in new[] { "_BaseMap", "_MainTex" })
                                if (_shared[i].HasProperty(pName)) { _shared[i].SetTexture(pName, tex); _shared[i].SetTextureScale(pName, Vector2.one); _shared[i].SetTextureOffset(pName, Vector2.zero); }
                            if (Materials[i].EmissionStrength > 0.001f && _shared[i].HasProperty("_EmissionMap"))
                                _shared[i].SetTexture("_EmissionMap", tex);
                        }
                    }
                }
            }
            return _shared;
        }

        public static Material FindGameMaterial(string name)
        {
            // A cached entry is used only if it is still alive; otherwise the scene is searched
            // again.
            if (GameMats.TryGetValue(name, out var cached) && cached != null && !cached.WasCollected) return cached;
            // Searches every loaded Material, including inactive ones, and takes the first exact
            // name match.
            cached = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m != null && m.name == name);
            // Misses are not cached, so every call for a missing name repeats the search and the
            // warning.
            if (cached == null) Mod.Log.Warning($"Game material '{name}' not found; using a plain colour.");
            else GameMats[name] = cached;
            return cached;
        }

        /// <summary>
        /// Build the model under <c>root/</c> child "SM Model", create any missing part renderers and return the
        /// part-to-renderer map. Parts that already exist are re-used; the materials are shared.
        /// </summary>
        public Dictionary<string, MeshRenderer> Build(Transform root)
        {
            var renderers = new Dictionary<string, MeshRenderer>();
            // A failed load returns an empty map and creates nothing.
            if (!Load()) return renderers;
            var existing = root.Find(ChildName);
            // The container takes the root's layer and keeps its local transform (SetParent with
            // worldPositionStays false).
            if (existing == null) { var g = new GameObject(ChildName) { layer = root.gameObject.layer }; g.transform.SetParent(root, false); existing = g.transform; }
            var mats = Shared();
            foreach (var (name, mesh, matIndices) in _parts)
            {
                // Parts are matched by name among the container's direct children.
                var t = existing.Find(name);
                MeshRenderer mr;
                if (t == null)
                {
                    // Only new parts get a mesh and materials; an existing part keeps whatever
                    // materials it already has.
                    var go = new GameObject(name) { layer = root.gameObject.layer };
                    go.transform.SetParent(existing, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    mr = go.AddComponent<MeshRenderer>();
                    var rendMats = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(matIndices.Length);
                    // Renderer slot i gets the shared material for the palette index of submesh i.
                    for (int i = 0; i < matIndices.Length; i++) rendMats[i] = mats[matIndices[i]];
                    mr.sharedMaterials = rendMats;
                }
                else mr = t.GetComponent<MeshRenderer>();
                renderers[name] = mr;
            }
            return renderers;
        }
        /// <summary>
        /// Replace one material slot on a model renderer once it exists.
        /// </summary>
        public void Replace(MeshRenderer mr, string partName, string materialName, Material with)
        {
            if (mr == null || with == null) return;
            // An unknown material name or part name (the default tuple has null MeshMaterials)
            // makes the call a no-op.
            int target = MaterialIndex(materialName);
            var part = _parts.FirstOrDefault(p => p.Name == partName);
            if (target < 0 || part.MeshMaterials == null) return;
            var rendMats = mr.sharedMaterials;                   // a copy; assigned back when changed
            bool changed = false;
            // Walks only slots present both in the part data and on the renderer.
            for (int i = 0; i < part.MeshMaterials.Length && i < rendMats!.Length; i++)
                if (part.MeshMaterials[i] == target && rendMats[i] != with) { rendMats[i] = with; changed = true; }
            if (changed) mr.sharedMaterials = rendMats;
        }

        public bool TryAnchor(string name, out Vector3 pos, out Quaternion rot)
        {
            // On failure pos is zero and rot is identity.
            pos = default; rot = Quaternion.identity;
            if (!Load() || !Anchors.TryGetValue(name, out var m)) return false;
            // Translation comes from the last column of the stored matrix.
            pos = new Vector3(m.m03, m.m13, m.m23);
            rot = m.rotation;
            return true;
        }
    }
}
