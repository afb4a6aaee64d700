using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>The Krystal Ship: a repainted clone of the game's RV with curtains on its windows
    /// and a framed window on its door. Every behaviour on the clone is destroyed, so it is a
    /// purely visual copy of the source model.</summary>
    internal static class KrystalShip
    {
        /// <summary>
        /// FindSource returns null whenever nothing at this path exists in the loaded scene, and
        /// Build then gives up.
        /// </summary>
        private const string SourcePath = "@Properties/RV/RV/rv";

        /// <summary>Whether the door panel was found and its position recorded.</summary>
        public static bool HasDoor;

        /// <summary>The door panel's outer centre and outward normal (world).</summary>
        public static Vector3 DoorCentre;

        public static Vector3 DoorOutward;
        /// <summary>
        /// These defaults stand until AddDetails finds a door panel and overwrites them with its
        /// measured size.
        /// </summary>
        public static float DoorWidth = 0.8f;
        public static float DoorHeight = 1.9f;

        /// <summary>Shared curtain material, built once from the RV's interior material.</summary>
        private static Material _curtain;

        private static Material _doorFrame;
        private static Mesh _quad;

        public static Transform FindSource()
        {
            var go = GameObject.Find(SourcePath);
            return go != null ? go.transform : null;
        }

        /// <summary>Textures that replace the RV's materials, keyed by the material name prefix
        /// they repaint.</summary>
        private static readonly (string, string)[] Repaints =
        {
            ("rv_Main",         "krystal_main.png"),
            ("rv_Fascia",       "krystal_fascia.png"),
            ("rv_Door",         "krystal_door.png"),
            ("rv_StorageHatch", "krystal_storagehatch.png"),
            ("rv_Panel",        "krystal_panel.png"),
            ("rv_Mudguard",     "krystal_mudguard.png"),
        };

        /// <summary>
        /// Returns null when the source RV is missing. A failure while adding door details is
        /// logged, and the clone is still returned.
        /// </summary>
        public static GameObject Build(Vector3 pos, Quaternion rot)
        {
            var src = FindSource();
            if (src == null)
            {
                Mod.Log.Warning("Krystal Ship: the game's RV model wasn't found.");
                return null;
            }

            var rv = Object.Instantiate(src.gameObject);
            rv.name = "SM Krystal Ship";
            rv.transform.SetPositionAndRotation(pos, rot);

            // drop every behaviour the copy carries, so only the model remains
            foreach (var b in rv.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null)
                    Object.Destroy(b);

            // Keyed by material name, so every renderer sharing a material gets one shared copy. A
            // name also maps to itself when nothing repaints it.
            var made = new Dictionary<string, Material>();

            // one repainted copy per source material name; unmatched materials map to themselves
            Material Repaint(Material m)
            {
                if (m == null)
                    return null;
                if (made.TryGetValue(m.name, out var done))
                    return done;
                Material o = m;
                // Only the first matching prefix is used. A missing texture leaves the original
                // material, and that result is cached, so the name isn't retried.
                foreach (var (prefix, file) in Repaints)
                {
                    if (!m.name.StartsWith(prefix))
                        continue;
                    var tex = ModIcons.LoadTexture(file);
                    if (tex == null)
                        break;
                    o = new Material(m);
                    o.name = m.name + " (Krystal)";
                    foreach (var prop in new[] { "_BaseMap", "_MainTex" })
                        if (o.HasProperty(prop))
                            o.SetTexture(prop, tex);
                    break;
                }
                made[m.name] = o;
                return o;
            }

            // repaint every renderer, collect the glass and measure the body from its rv_Main parts
            var body = new Bounds(rv.transform.position, Vector3.zero);
            var glass = new List<MeshRenderer>();
            foreach (var r in rv.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Set when any slot changed. Writes to the saved array reach the renderer only
                // through the reassignment below.
                bool changed = false;
                var saved = r.sharedMaterials;
                for (int i = 0; i < saved.Length; i++)
                {
                    var m = Repaint(saved[i]);
                    if (m != saved[i])
                    {
                        saved[i] = m;
                        changed = true;
                    }
                    // Glass isn't repainted, so its name still matches. The Contains check keeps a
                    // renderer with several glass slots to one entry.
                    if (saved[i] != null && saved[i].name.StartsWith("Rv glass") && !glass.Contains(r))
                        glass.Add(r);
                }

                if (changed)
                    r.sharedMaterials = saved;

                if (saved.Any(m => m != null && m.name.StartsWith("rv_Main")))
                    body.Encapsulate(r.bounds);
            }

            // Counts repainted material names, not renderers.
            Mod.Log.Msg($"Krystal Ship: {made.Count(kv => kv.Value != null && kv.Value.name.EndsWith("(Krystal)"))} materials repainted, " +
                        $"{glass.Count} windows: {string.Join(", ", glass.Select(g => (g.transform.parent != null ? g.transform.parent.name + "/" : "") + g.name + (g.enabled && g.gameObject.activeInHierarchy ? "" : " (hidden)")))}");

            AddCurtains(rv, glass, body);
            try { AddDetails(rv); } catch (System.Exception e) { Mod.Log.Warning("Krystal Ship details: " + e.Message); }
            return rv;
        }

        /// <summary>Hangs a curtain just inside each window except the front and cabin windows.
        /// Statically batched glass is measured in the source's frame; when the clone doesn't sit
        /// where the source does, that glass is hidden and redrawn as a quad on the clone.</summary>
        private static void AddCurtains(GameObject rv, List<MeshRenderer> glass, Bounds body)
        {
            // Built once and reused by every later clone. Without an rv_Interior material it falls
            // back to a plain URP Lit material.
            if (_curtain == null)
            {
                var baseMat = rv.GetComponentsInChildren<MeshRenderer>(true)
                                .SelectMany(r => r.sharedMaterials)
                                .FirstOrDefault(m => m != null && m.name.StartsWith("rv_Interior"));
                _curtain = baseMat != null
                    ? new Material(baseMat)
                    : new Material(Shader.Find("Universal Render Pipeline/Lit"));
                _curtain.name = "Krystal Curtain";
                var curtainTex = ModIcons.LoadTexture("krystal_curtain.png");
                foreach (var prop in new[] { "_BaseMap", "_MainTex" })
                    if (_curtain.HasProperty(prop))
                    {
                        _curtain.SetTexture(prop, curtainTex);
                        // The copy inherits the interior material's tiling; a scale of one
                        // stretches the curtain texture once across each quad.
                        _curtain.SetTextureScale(prop, Vector2.one);
                    }

                if (_curtain.HasProperty("_BaseColor"))
                    _curtain.SetColor("_BaseColor", Color.white);
                // Cleared so the interior's normal map doesn't show through the curtain texture.
                if (_curtain.HasProperty("_BumpMap"))
                    _curtain.SetTexture("_BumpMap", null);
                _curtain.hideFlags = HideFlags.DontUnloadUnusedAsset;   // kept loaded across scene changes
            }

            // statically batched renderers are measured in the source's frame
            var src = FindSource();
            foreach (var g in glass)
            {
                var frame = g.transform.parent != null ? g.transform.parent.name : g.name;
                var parent = g.isPartOfStaticBatch && src != null ? src : rv.transform;
                var b = g.bounds;
                // Measured in the parent's local frame and then used as a local position on the
                // clone. This relies on clone and source sharing the same layout.
                var c = parent.InverseTransformPoint(b.center);
                var s = parent.InverseTransformVector(b.size);
                // Rotated axes can give negative components; only the magnitudes are wanted as
                // sizes.
                s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));   // along the RV's own axes
                var bodyC = parent.InverseTransformPoint(parent == src ? SourceBodyCentre(src) : body.center);
                // The clone counts as in place when it is within 5 cm of the source.
                bool inPlace = src != null && Vector3.Distance(rv.transform.position, src.position) < 0.05f;
                if (g.isPartOfStaticBatch && !inPlace)
                    g.enabled = false;
                // A window wider along X than Z lies across the RV, so its normal is ±Z. For
                // example, s = (1.2, 0.8, 0.05) gives w = 1.2, h = 0.8 and a ±Z normal. Mathf.Sign
                // returns 1 at zero, so a window level with the body centre faces +.
                bool landscape = s.x >= s.z;                          // normal along the thin axis
                float w = landscape ? s.x : s.z, h = s.y;
                var normal = landscape
                    ? new Vector3(0, 0, Mathf.Sign(c.z - bodyC.z))
                    : new Vector3(Mathf.Sign(c.x - bodyC.x), 0, 0);
                // True only for front and cab windows, judged by the parent's name.
                bool frontOrCab = frame.Contains("FrontWindow") || frame.Contains("CabinWindow");
                // away from the source the glass is redrawn on the clone, just outside the window
                if (!inPlace)
                    Quad(rv.transform, g.name + " SM Glass", c + normal * 0.005f, normal, w, h, g.sharedMaterial);
                // the curtain hangs just inside the glass; front and cabin windows stay open
                if (!frontOrCab)
                {
                    // Sits 4 cm inside the glass, while redrawn glass sits 5 mm outside. The 98%
                    // size keeps the curtain within the window outline.
                    Quad(rv.transform, g.name + " SM Curtain", c - normal * 0.04f, normal, w * 0.98f, h * 0.98f, _curtain);
                }
            }
        }

        /// <summary>Adds a framed window to the door panel, records the door's position and size,
        /// and hangs a curtain behind the cab.</summary>
        private static void AddDetails(GameObject rv)
        {
            var src = FindSource();
            if (src == null)
                return;

            var curtain = _curtain;   // the curtain fabric, tinted into the frame

            // D maps directions and L maps points from world into the source's local frame. The
            // results are used as local values on the clone.
            Vector3 D(Vector3 dir) => src.InverseTransformDirection(dir);

            Material Flat(string name, Color c, float smooth)
            {
                var m = new Material(curtain);
                m.name = name;
                foreach (var tex in new[] { "_BaseMap", "_MainTex" })
                    if (m.HasProperty(tex))
                        m.SetTexture(tex, null);
                if (m.HasProperty("_BaseColor"))
                    m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", c);
                if (m.HasProperty("_Smoothness"))
                    m.SetFloat("_Smoothness", smooth);
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }

            Vector3 L(Vector3 world) => src.InverseTransformPoint(world);

            // the door window: a dark frame with a curtain pane, on the tallest rv_Door panel
            _doorFrame ??= Flat("Krystal Door Window Frame", new Color(0.035f, 0.035f, 0.04f), 0.30f);
            // The tallest rv_Door renderer wins; on a tie the first one found is kept.
            MeshRenderer doorPanel = null;
            foreach (var r in rv.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterials.Any(m => m != null && m.name.StartsWith("rv_Door"))
                    && (doorPanel == null || r.bounds.size.y > doorPanel.bounds.size.y))
                    doorPanel = r;
            if (doorPanel != null)
            {
                // As with the glass, a statically batched panel is measured in the source's frame
                // and any other in the clone's.
                var frame = doorPanel.isPartOfStaticBatch ? src : rv.transform;
                var b = doorPanel.bounds;
                var c = frame.InverseTransformPoint(b.center);
                var e = frame.InverseTransformVector(b.size);
                // When the X extent is at least the Z extent, the panel lies across the RV and
                // faces ±Z.
                bool facesZ = Mathf.Abs(e.x) >= Mathf.Abs(e.z);      // long edge along the RV's X
                var bc = frame.InverseTransformPoint(SourceBodyCentre(frame));
                var normal = facesZ
                    ? new Vector3(0f, 0f, Mathf.Sign(c.z - bc.z))
                    : new Vector3(Mathf.Sign(c.x - bc.x), 0f, 0f);   // painted panel's own outward normal
                float pw = facesZ ? Mathf.Abs(e.x) : Mathf.Abs(e.z);
                // Depth is half the panel's thin extent, so the window sits 4 mm beyond its outer
                // face.
                float ph = Mathf.Abs(e.y), depth = (facesZ ? Mathf.Abs(e.z) : Mathf.Abs(e.x)) / 2f;
                var winC = c + normal * (depth + 0.004f);
                // Raised by 0.24 of the panel height. For ph = 1.9 that puts it 0.456 m above the
                // panel centre.
                var winPos = winC + Vector3.up * (ph * 0.5f - ph * 0.26f);
                HasDoor = true;
                // Taken to world through the clone's transform, where the window quads sit.
                DoorCentre = rv.transform.TransformPoint(winC);
                DoorOutward = rv.transform.TransformDirection(normal).normalized;
                DoorWidth = pw; DoorHeight = ph;
                // The frame is 56%×30% of the panel and the pane 44%×24%. The pane sits 3 mm
                // further out, so it draws in front. For pw = 0.8 this leaves a 0.048 m frame
                // border on each side.
                Quad(rv.transform, "SM Door Window Frame", winPos, normal, pw * 0.56f, ph * 0.3f, _doorFrame);
                Quad(rv.transform, "SM Door Window", winPos + normal * 0.003f, normal, pw * 0.44f, ph * 0.24f, _curtain);
            }

            // a curtain behind the cab
            Quad(rv.transform, "SM Cab Curtain", L(new Vector3(9.95f, 2.25f, -83.9f)), D(Vector3.left), 3.05f, 2.30f, curtain);
        }

        /// <summary>The world centre of the rv_Main bounds of the given RV, the source or its clone.</summary>
        private static Vector3 SourceBodyCentre(Transform src)
        {
            var b = new Bounds(src.position, Vector3.zero);
            foreach (var r in src.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterials.Any(m => m != null && m.name.StartsWith("rv_Main")))
                    b.Encapsulate(r.bounds);

            return b.center;
        }

        // unit XY quad whose +Z is the outward normal, with both faces; the back's U mirrors so
        // the picture reads the right way from either side
        private static void Quad(Transform parent, string name, Vector3 local, Vector3 normal, float w, float h, Material mat)
        {
            // A null material creates no object.
            if (mat == null)
                return;

            // One mesh is built once and shared by every quad on every clone.
            if (_quad == null)
            {
                var m = new Mesh { name = "SM Quad" };
                var v = new UnityEngine.Vector3[]
                {
                    new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
                };
                var uv = new UnityEngine.Vector2[]
                {
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)
                };

                // Eight vertices: 0–3 form the front and 4–7 the back. They are duplicated so each
                // face carries its own normal.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3> triVertices = new(v.Length * 2);
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector2> triUVs = new(v.Length * 2);
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3> triNormals = new(v.Length * 2);
                for (int i = 0; i < 4; i++)
                {
                    triVertices[i] = v[i];
                    triVertices[i + 4] = v[i];
                    triUVs[i] = uv[i];
                    triUVs[i + 4] = new Vector2(1f - uv[i].x, uv[i].y);
                    triNormals[i] = -Vector3.forward;    // toward -Z
                    triNormals[i + 4] = Vector3.forward; // toward +Z
                }

                // The two triangle pairs are wound in opposite directions, so each face is visible
                // from its own side.
                var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(
                    new int[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 });
                m.vertices = triVertices; m.uv = triUVs; m.normals = triNormals; m.triangles = tris;

                m.RecalculateBounds();
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _quad = m;
            }

            // The layer is copied so the quads render and cull with the RV.
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            // Local +Z points along -normal, so the face with -Z normals looks outward along
            // normal.
            go.transform.localRotation = Quaternion.LookRotation(-normal, Vector3.up);
            // The unit quad is scaled to w by h.
            go.transform.localScale = new Vector3(w, h, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }
}
