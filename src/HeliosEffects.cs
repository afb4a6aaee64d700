/*
 * Builds and animates a procedural sun-like effect on each grow light. Attach creates a hierarchy
 * under the lamp and records it in a State in the shared All list. That hierarchy holds two
 * camera-facing corona quads, a plasma shell sphere, five flare arcs, three orbiting motes with
 * trails, two shockwave rings, an ember particle system and a point light. Update, given a frame
 * delta, pulses registered amber materials, drops states whose lamp or root is gone, and calls
 * Tick, which sleeps or wakes each effect by lamp power and camera distance, schedules random
 * flares, and drives every part from a flare strength that decays after each flare. Textures and
 * materials are built lazily and shared by every lamp, while per-renderer colours go through one
 * shared MaterialPropertyBlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>
    /// Stylised flower-core rendition of the helios growth light: a hot disc with a corona texture,
    /// flare arcs sweeping a sphere around it, motes orbiting, embers rising, and a slow shockwave on flares.
    /// </summary>
    internal static class HeliosEffects
    {
        /// <summary>
        /// Local centre of the lamp disc relative to the light's transform; quads, rings, the point
        /// light and every computed point are offset from it.
        /// </summary>
        private static readonly Vector3 C = new Vector3(0f, -0.13f, 0f);
        /// <summary>
        /// Gold is the resting point-light colour, Hot the flare and inner corona colour, Orange
        /// the outer corona and ember colour.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.74f, 0.30f), Orange = new Color(1f, 0.45f, 0.08f), Hot = new Color(1f, 0.93f, 0.70f);

        /// <summary>
        /// Built once on demand, marked DontUnloadUnusedAsset, and shared by every lamp.
        /// </summary>
        private static Texture2D _corona1, _corona2, _dot, _streak;
        /// <summary>
        /// Rebuilt together by Materials whenever _dotMat is missing or collected.
        /// </summary>
        private static Material _coronaMat1, _coronaMat2, _dotMat, _streakMat, _shellMat;
        /// <summary>
        /// One block reused for every Tint call; Update creates it before the first Tick, so Tint
        /// depends on Update having run.
        /// </summary>
        private static MaterialPropertyBlock _mpb;
        /// <summary>
        /// Materials whose emission is pulsed each Update; entries whose native object is gone are
        /// pruned there.
        /// </summary>
        private static readonly List<Material> Ambers = new List<Material>();
        /// <summary>
        /// One State per attached lamp; Attach replaces any existing entry for the same lamp,
        /// matched by native pointer.
        /// </summary>
        private static readonly List<State> All = new List<State>();

        /// <summary>
        /// When true, Tick ignores SleepDistance and keeps lit lamps active at any camera distance.
        /// </summary>
        public static bool NeverSleep;

        /// <summary>
        /// One flare arc, a line of ArcPoints points swept from DirA to DirB over the lamp surface,
        /// aged toward Life and then rerolled by NewArc.
        /// </summary>
        private sealed class Arc
        {
            public LineRenderer Line;
            /// <summary>
            /// Scratch buffer filled each Tick before being copied into the LineRenderer.
            /// </summary>
            public readonly Vector3[] Pts = new Vector3[ArcPoints];
            /// <summary>
            /// DirA and DirB are unit directions from C for the two roots; Bulge is a sideways lean
            /// scaled by the arch height.
            /// </summary>
            public Vector3 DirA, DirB, Bulge;
            /// <summary>
            /// Age advances at dt*(1+f); Seed offsets this arc's noise and sine phases.
            /// </summary>
            public float Height, Age, Life, Seed, Width;
        }

        /// <summary>
        /// A glowing billboard orbiting C on a tilted circle and leaving a streak trail.
        /// </summary>
        private sealed class Mote
        {
            public Transform T;
            public MeshRenderer Glow;
            public TrailRenderer Trail;
            /// <summary>
            /// Orbit radius, angular speed in radians per second (negative reverses direction) and
            /// starting angle.
            /// </summary>
            public float Radius, Speed, Phase;
            /// <summary>
            /// Tilts the mote's XZ orbit circle.
            /// </summary>
            public Quaternion Plane;
        }

        /// <summary>
        /// All runtime objects and animation values for one lamp's effect.
        /// </summary>
        private sealed class State
        {
            public GrowLight Light;
            public GameObject Root;
            public Transform Corona1, Corona2, Shell;
            public MeshRenderer C1R, C2R, ShellR;
            public readonly List<Arc> Arcs = new List<Arc>();
            public readonly List<Mote> Motes = new List<Mote>();
            public ParticleSystem Embers;
            /// <summary>
            /// Fractional ember count carried between frames, so low rates still emit whole
            /// particles over time.
            /// </summary>
            public float EmberAcc;
            public Light Point;
            public Light Spot;
            /// <summary>
            /// Intensities the lights are modulated from each frame; SpotBase is also what the spot
            /// is reset to on sleep.
            /// </summary>
            public float PointBase, SpotBase;
            /// <summary>
            /// NextFlare is the Time.time of the next flare; Flare is 1 just after a flare and
            /// decays to 0; Seed offsets noise and phases per lamp.
            /// </summary>
            public float NextFlare, Flare, Seed;
            /// <summary>
            /// Mirrors whether Root is active, so Tick only toggles it on a change.
            /// </summary>
            public bool Active;
            /// <summary>
            /// Per-lamp generator used for arcs, flare timing and embers.
            /// </summary>
            public System.Random Rng;
            public LineRenderer[] Waves = new LineRenderer[2];
            /// <summary>
            /// Seconds since the current shockwave began, or -1 when none is running.
            /// </summary>
            public float WaveAge = -1f;
        }

        /// <summary>
        /// A NextFlare of 0 is always past Time.time, so each awake lamp flares on its next Tick
        /// and a sleeping one flares once it wakes.
        /// </summary>
        public static void TriggerFlares() { foreach (var s in All) s.NextFlare = 0f; }

        /// <summary>
        /// Turns each corona and mote toward the line from camPos to the disc centre, spinning the
        /// coronas at Tick's rates but without the per-lamp seed offset.
        /// </summary>
        public static void FaceFrom(Vector3 camPos)
        {
            foreach (var s in All)
            {
                // Dead states are skipped here and removed later by Update.
                if (s.Root == null || s.Root.WasCollected) continue;
                Quaternion look = Quaternion.LookRotation(s.Root.transform.TransformPoint(C) - camPos);
                s.Corona1.rotation = look * Quaternion.Euler(0, 0, Time.time * 9f);
                s.Corona2.rotation = look * Quaternion.Euler(0, 0, -Time.time * 6f);
                foreach (var m in s.Motes) m.T.rotation = look;
            }
        }

        /// <summary>
        /// Radius of the lamp sphere in world units; shell, arc, ember and wave radii are multiples
        /// of it.
        /// </summary>
        private const float Radius = 0.115f;
        private const int ArcPoints = 18;
        /// <summary>
        /// Beyond this camera distance Tick deactivates the effect unless NeverSleep is set.
        /// </summary>
        private const float SleepDistance = 30f;

        // --- textures -----------------------------------------------------

        private static Texture2D CoronaTexture(int seed, int rays)
        {
            // Builds a 256x256 mipmapped ring with ray streaks; seed fixes the ray phases and rays
            // sets the base angular frequency.
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            {
                name = "SM Helios Corona " + seed,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var r = new System.Random(seed);
            // Six random phases, of which the first four are used, one per sine term below.
            float[] ang = Enumerable.Range(0, 6).Select(_ => (float)r.NextDouble() * 6.283f).ToArray();
            for (int py = 0; py < 256; py++)
            {
                for (int px = 0; px < 256; px++)
                {
                    // Maps pixel centres to -1..1, so rad is 0 at the centre and 1 at the edge
                    // midpoints.
                    float x = ((px + 0.5f) / 256f) * 2f - 1f, y = ((py + 0.5f) / 256f) * 2f - 1f;
                    float rad = Mathf.Sqrt(x * x + y * y), ang0 = Mathf.Atan2(y, x);
                    // Four angular harmonics around a base of 0.5; with rays = 11 the frequencies
                    // are 11, 25, 6 and 32 (integer division gives 11/2+1 = 6), and whole-number
                    // frequencies keep the pattern seamless where the angle wraps.
                    float ray = 0.5f
                        + 0.22f * Mathf.Sin(rays * ang0 + ang[0])
                        + 0.16f * Mathf.Sin((rays * 2 + 3) * ang0 + ang[1])
                        + 0.12f * Mathf.Sin((rays / 2 + 1) * ang0 + ang[2])
                        + 0.10f * Mathf.Sin((rays * 3 - 1) * ang0 + ang[3]);
                    // Clamping and raising to 2.2 sharpens the rays into bright peaks over a
                    // darker background.
                    ray = Mathf.Pow(Mathf.Clamp01(ray), 2.2f);
                    // How far past radius 0.37 the pixel lies; zero inside it.
                    float outD = Mathf.Max(0f, rad - 0.37f);
                    // Fades alpha in between rad 0.3256 and 0.3774, leaving the centre transparent
                    // so the disc shows through; rad 0.35 gives InverseLerp about 0.47 and
                    // SmoothStep about 0.45.
                    float falloff = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3256f, 0.3774f, rad));
                    // A tight glow ring (falloff 0.07) plus ray streaks that fade more slowly
                    // (falloff 0.26) outside 0.37.
                    float alpha = (Mathf.Exp(-outD / 0.07f) * 0.9f + ray * Mathf.Exp(-outD / 0.26f) * 0.95f) * falloff;
                    // Drives alpha to zero over the outer 0.18 up to rad 1, so rays never hit the
                    // square's edge.
                    alpha *= Mathf.Clamp01((1f - rad) / 0.18f);
                    alpha = Mathf.Clamp01(alpha);
                    // Shifts from Hot at the rim to Orange 0.45 further out.
                    Color c = Color.Lerp(Hot, Orange, Mathf.Clamp01(outD / 0.45f));
                    t.SetPixel(px, py, new Color(c.r, c.g, c.b, alpha));
                }
            }
            // Uploads the pixels and regenerates the mip chain.
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Returns the cached soft round sprite, rebuilding it when the native texture was
        /// collected.
        /// </summary>
        internal static Texture2D Dot()
        {
            if (_dot != null && !_dot.WasCollected) return _dot;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                name = "SM Helios Dot",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            for (int py = 0; py < 64; py++)
            {
                for (int px = 0; px < 64; px++)
                {
                    float x = ((px + 0.5f) / 64f) * 2f - 1f, y = ((py + 0.5f) / 64f) * 2f - 1f;
                    float d = Mathf.Sqrt(x * x + y * y);
                    // A Gaussian core plus a wider faint halo, faded out between d 0.8 and 1 so
                    // corners are transparent; d = 0 gives 1, d = 0.5 gives about 0.0067 +
                    // 0.35*0.435 ≈ 0.16.
                    float a = Mathf.Clamp01(Mathf.Exp(-(d * d) / 0.05f) + 0.35f * Mathf.Exp(-(d * d) / 0.30f))
                            * Mathf.Clamp01((1f - d) / 0.20f);
                    t.SetPixel(px, py, new Color(1f, 1f, 1f, a));
                }
            }
            t.Apply(true);
            return _dot = t;
        }

        /// <summary>
        /// Cached 8x32 strip without mipmaps whose alpha varies only along its height.
        /// </summary>
        internal static Texture2D Streak()
        {
            if (_streak != null && !_streak.WasCollected) return _streak;
            const int w = 8, h = 32;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "SM Helios Streak",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            for (int py = 0; py < h; py++)
            {
                // x runs -1..1 over the 32 rows and every column in a row shares one alpha, giving
                // a bright band along the middle of the strip.
                float x = ((py + 0.5f) / h) * 2f - 1f;
                // At the outermost rows (x ≈ ±0.97) alpha is about 0.3*exp(-2.35) ≈ 0.029.
                float a = Mathf.Clamp01(Mathf.Exp(-(x * x) / 0.08f) + 0.3f * Mathf.Exp(-(x * x) / 0.40f));
                for (int px = 0; px < w; px++)
                    t.SetPixel(px, py, new Color(1f, 1f, 1f, a));
            }
            t.Apply();
            return _streak = t;
        }

        // --- materials ----------------------------------------------------

        private static bool Materials()
        {
            // A live _dotMat marks the whole set as built; otherwise all five materials are
            // recreated.
            if (_dotMat != null && !_dotMat.WasCollected) return true;
            // Corona textures are kept once built and reused on rebuilds; different seeds and ray
            // counts make the two layers differ.
            if (_corona1 == null) _corona1 = CoronaTexture(7, 11);
            if (_corona2 == null) _corona2 = CoronaTexture(23, 17);
            _coronaMat1 = PrismEffects.Additive("SM Helios Corona A", _corona1);
            _coronaMat2 = PrismEffects.Additive("SM Helios Corona B", _corona2);
            _dotMat = PrismEffects.Additive("SM Helios Dot", Dot());
            _streakMat = PrismEffects.Additive("SM Helios Streak", Streak());
            _shellMat = PrismEffects.Additive("SM Helios Shell", PrismEffects.PlasmaTexture());
            // Tiles the plasma texture twice horizontally around the sphere.
            if (_shellMat != null)
                _shellMat.SetTextureScale("_MainTex", new Vector2(2f, 1f));
            // Gives shaders that expose _TintColor a base tint, stronger for the streak material;
            // Tint later overrides it per renderer through the property block.
            foreach (var m in new[] { _dotMat, _streakMat, _shellMat, _coronaMat1, _coronaMat2 })
                if (m != null && m.HasProperty("_TintColor"))
                    m.SetColor("_TintColor", m == _streakMat ? new Color(0.9f, 0.9f, 0.9f, 0.9f) : new Color(0.5f, 0.5f, 0.5f, 0.5f));
            // Reports only whether the dot material exists: Attach needs it, while a missing shell
            // material just skips the shell.
            return _dotMat != null;
        }

        /// <summary>
        /// No duplicate check; a material added twice is set twice per frame.
        /// </summary>
        public static void RegisterAmber(Material m) => Ambers.Add(m);

        // --- placement ----------------------------------------------------

        public static void Attach(GrowLight light, Light spot)
        {
            try
            {
                // Looked up before the removal below so its SpotBase survives a re-attach instead
                // of being read from the spot after modulation.
                var prev = All.Find(s => s.Light != null && !s.Light.WasCollected && s.Light.Pointer == light.Pointer);
                // Also purges states whose lamp is gone, so each attach cleans the list.
                All.RemoveAll(s => s.Light == null || s.Light.WasCollected || s.Light.Pointer == light.Pointer);
                // Removes an earlier hierarchy by name; the new root below uses the same name.
                var old = light.transform.Find("SM Helios FX");
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                // Without materials nothing is attached, although the old state and hierarchy are
                // already removed.
                if (!Materials()) return;

                // Seed lies in [0,100); the generator seed is Seed*1000 truncated, e.g. 42.37
                // gives 42370.
                var s = new State { Light = light, Spot = spot, Seed = UnityEngine.Random.value * 100f };
                s.Rng = new System.Random((int)(s.Seed * 1000f));
                // The spot's intensity is captured before any modulation, or kept from an earlier
                // attach of this lamp. Tick scales from this value, and the spot is restored to it
                // on sleep.
                s.SpotBase = prev != null ? prev.SpotBase : spot != null ? spot.intensity : 1f;
                // First flare comes 4 to 12 seconds after attaching.
                s.NextFlare = Time.time + 4f + (float)s.Rng.NextDouble() * 8f;

                var root = new GameObject("SM Helios FX");
                // Keeping local coordinates makes C relative to the lamp.
                root.transform.SetParent(light.transform, false);
                s.Root = root;

                // corona stack
                (s.Corona1, s.C1R) = Quad(root.transform, "Corona A", _coronaMat1);
                (s.Corona2, s.C2R) = Quad(root.transform, "Corona B", _coronaMat2);

                // plasma shell over the disc
                if (_shellMat != null)
                {
                    var shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    shell.name = "Plasma Shell";
                    // CreatePrimitive adds a collider; removing it keeps the effect out of physics
                    // and raycasts.
                    UnityEngine.Object.Destroy(shell.GetComponent<Collider>());
                    shell.transform.SetParent(root.transform, false);
                    shell.transform.localPosition = C;
                    // The diameter is Radius * 2.12, giving a radius of 0.1219, just over Radius, so the
                    // shell covers the disc.
                    shell.transform.localScale = Vector3.one * (Radius * 2.12f);
                    s.Shell = shell.transform;
                    s.ShellR = shell.GetComponent<MeshRenderer>();
                    s.ShellR.sharedMaterial = _shellMat;
                    NoShadows(s.ShellR);
                }

                // Flare arcs — not prominences rising off the limb, but sweeping arcs over the
                // disc between two points on the lamp surface.
                s.Arcs.Clear();
                // Each arc starts small and gets a random Age within its Life so the five do not
                // fade in and out together.
                for (int i = 0; i < 5; i++)
                {
                    var ln = Line(root.transform, "Prominence " + i, ArcPoints, false);
                    var arc = new Arc { Line = ln };
                    NewArc(s, arc, false);
                    arc.Age = (float)s.Rng.NextDouble() * arc.Life;   // stagger them
                    s.Arcs.Add(arc);
                }

                // motes
                float[] spread = { 0.16f, 0.172f, 0.150f };
                float[] tilt = { 18f, -14f, 22f };
                float[] speed = { 1.9f, -1.45f, 2.4f };
                for (int i = 0; i < 3; i++)
                {
                    var (t, mr) = Quad(root.transform, "Mote " + i, _dotMat);
                    // Quad places it at C; Tick moves it onto its orbit.
                    t.localScale = Vector3.one * 0.085f;
                    var tr = t.gameObject.AddComponent<TrailRenderer>();
                    tr.sharedMaterial = _streakMat;
                    tr.time = 0.6f;
                    tr.minVertexDistance = 0.008f;
                    tr.startWidth = 0.030f;
                    // The trail tapers to nothing over 0.6 seconds while fading from pale gold to
                    // transparent orange.
                    tr.endWidth = 0.0f;
                    tr.startColor = new Color(1f, 0.85f, 0.5f, 0.9f);
                    tr.endColor = new Color(1f, 0.4f, 0.05f, 0f);
                    tr.numCapVertices = 2;
                    NoShadows(tr);
                    // Phases 0, 2.1 and 4.2 radians and yaws of 0, 60 and 120 degrees spread the
                    // three motes apart.
                    s.Motes.Add(new Mote { T = t, Glow = mr, Trail = tr, Radius = spread[i], Speed = speed[i], Phase = i * 2.1f,
                        Plane = Quaternion.Euler(tilt[i], i * 60f, 0f) });
                }

                // shockwave rings shown on flares
                for (int i = 0; i < 2; i++)
                {
                    // Closed 56-point loops hidden until a flare; the first lies flat, the second
                    // is tilted.
                    var w = Line(root.transform, "Shockwave " + i, 56, true);
                    w.gameObject.SetActive(false);
                    w.transform.localPosition = C;
                    w.transform.localRotation = i == 0 ? Quaternion.identity : Quaternion.Euler(28f, 40f, 0f);
                    s.Waves[i] = w;
                }

                // embers rising off the surface
                try
                {
                    var emb = new GameObject("Embers");
                    emb.transform.SetParent(root.transform, false);
                    var ps = emb.AddComponent<ParticleSystem>();
                    // A zero emission rate means particles come only from EmitEmbers.
                    try { var em0 = ps.emission; em0.rateOverTime = new ParticleSystem.MinMaxCurve(0f); }
                    catch { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                    var pr = emb.GetComponent<ParticleSystemRenderer>();
                    pr.sharedMaterial = _dotMat;
                    NoShadows(pr);
                    s.Embers = ps;
                    ps.Play();
                }
                catch (Exception ex) { Mod.Log.Warning("Helios embers unavailable: " + ex.Message); }

                // point light from the lamp's core
                var pl = new GameObject("Sun Light");
                pl.transform.SetParent(root.transform, false);
                pl.transform.localPosition = C;
                s.Point = pl.AddComponent<Light>();
                s.Point.type = LightType.Point;
                s.Point.range = 1.9f;
                s.Point.color = Gold;
                s.Point.shadows = LightShadows.None;
                // 45% of the spot base, kept within 0.6 to 3; a spot of 4 gives 1.8, a spot of 10
                // gives 3.
                s.PointBase = Mathf.Clamp(s.SpotBase * 0.45f, 0.6f, 3f);
                s.Point.intensity = s.PointBase;

                // Starts true to match the new root; the first Tick deactivates it if the lamp is
                // off or far away.
                s.Active = true;
                All.Add(s);
            }
            catch (Exception e) { Mod.Log.Error("Helios effects failed: " + e); }
        }

        /// <summary>
        /// Builds a collider-free quad at C under parent with the given material; used for both
        /// coronas and motes.
        /// </summary>
        private static (Transform, MeshRenderer) Quad(Transform parent, string name, Material mat)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = name;
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(parent, false);
            q.transform.localPosition = C;
            var mr = q.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            NoShadows(mr);
            return (q.transform, mr);
        }

        /// <summary>
        /// Local-space line, so positions set in Tick follow the lamp; open lines get rounded caps,
        /// loops none.
        /// </summary>
        private static LineRenderer Line(Transform parent, string name, int points, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ln = go.AddComponent<LineRenderer>();
            ln.sharedMaterial = _streakMat;
            ln.useWorldSpace = false;
            ln.loop = loop;
            ln.positionCount = points;
            ln.numCapVertices = loop ? 0 : 3;
            ln.numCornerVertices = 2;
            ln.textureMode = LineTextureMode.Stretch;
            NoShadows(ln);
            return ln;
        }

        private static void NoShadows(Renderer r) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }

        /// <summary>
        /// Rerolls an arc's shape and restarts its age; big arcs, used on flares, sweep further,
        /// stand taller, are wider and live slightly shorter.
        /// </summary>
        private static void NewArc(State s, Arc a, bool big)
        {
            var rng = s.Rng;
            float R() => (float)rng.NextDouble();
            // A random centre point anywhere on the lamp; the two roots are swept either side of it.
            Vector3 from;
            // Rejection sampling keeps points inside the unit ball but away from its centre, so
            // the normalised direction is roughly uniform.
            do { from = new Vector3(R() * 2 - 1, R() * 2 - 1, R() * 2 - 1); } while (from.sqrMagnitude < 0.05f || from.sqrMagnitude > 1f);
            from.Normalize();
            from.y = Mathf.Clamp(from.y, -0.55f, 0.30f);   // limit how far up or down the roots sit
            // Renormalising after the clamp returns the point to the unit sphere, so y ends only
            // approximately within the clamp range.
            from.Normalize();
            // An axis perpendicular to from; rotating from about it moves along a great circle.
            Vector3 toward = Vector3.Cross(from, new Vector3(R() - .5f, R() - .5f, R() - .5f)).normalized;
            float sweep = (big ? 0.7f : 0.35f) + R() * 0.35f;     // radians of travel across the face
            // Half the sweep each way keeps the roots symmetric about from; a sweep of 0.5 rad
            // puts them about 14.3 degrees either side.
            a.DirA = Quaternion.AngleAxis(-sweep * Mathf.Rad2Deg * 0.5f, toward) * from;
            a.DirB = Quaternion.AngleAxis(sweep * Mathf.Rad2Deg * 0.5f, toward) * from;
            a.Bulge = Vector3.Cross(toward, from).normalized * (R() - .5f) * 0.6f;   // a gentle off-axis lean
            // Arch height above the surface: 0.05 to 0.09 for small arcs, 0.085 to 0.125 for big
            // ones.
            a.Height = (big ? 0.085f : 0.050f) + R() * 0.040f;
            // Life of 2.6 to 5.4 seconds for small arcs, 2.2 to 5.0 for big ones.
            a.Life = (big ? 2.2f : 2.6f) + R() * 2.8f;
            a.Width = (big ? 0.032f : 0.020f) + R() * 0.008f;
            a.Seed = R() * 50f;
            a.Age = 0f;
        }

        /// <summary>How hard a given growlight is flaring right now, for the star that reflects it.</summary>
        public static float FlareOf(GrowLight light)
        {
            // Matches by native pointer, as Attach does, and returns the first live match; a lamp
            // with no state reads 0.
            foreach (var s in All)
                if (s.Light != null && !s.Light.WasCollected && s.Light.Pointer == light.Pointer)
                    return s.Flare;
            return 0f;
        }

        // --- frame update ---------------------------------------------------

        public static void Update(float dt)
        {
            float t = Time.time;
            // Swings 0..1 with a period of about 4.8 seconds (2π/1.3).
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.3f);
            // Walking backwards lets RemoveAt run without skipping entries.
            for (int i = Ambers.Count - 1; i >= 0; i--)
            {
                var m = Ambers[i];
                if (m == null || m.WasCollected) { Ambers.RemoveAt(i); continue; }
                // Emission ranges from 1.25 to 1.85 times the amber colour.
                m.SetColor("_EmissionColor", new Color(1f, 0.62f, 0.15f) * (1.25f + 0.6f * pulse));
            }
            // Ambers keep pulsing even when no lamp is attached.
            if (All.Count == 0) return;
            // With no main camera, Tick treats the distance as 0 and skips billboarding.
            var cam = Camera.main;
            _mpb ??= new MaterialPropertyBlock();
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var s = All[i];
                if (s.Light == null || s.Light.WasCollected || s.Root == null || s.Root.WasCollected) { All.RemoveAt(i); continue; }
                // A state that throws is dropped; its objects stay as last set and are no longer
                // animated.
                try { Tick(s, cam, t, dt); }
                catch (Exception e) { Mod.Log.Warning("Helios effects stopped on one light: " + e.Message); All.RemoveAt(i); }
            }
        }

        private static void Tick(State s, Camera cam, float t, float dt)
        {
            // The lamp counts as on only when its Light reference exists and reports isOn.
            bool on = s.Light.Light != null && s.Light.Light.isOn;
            Vector3 worldPos = s.Root.transform.TransformPoint(C);
            float dist = cam != null ? Vector3.Distance(cam.transform.position, worldPos) : 0f;

            bool want = on && (dist < SleepDistance || NeverSleep);
            // Only transitions touch the hierarchy: sleeping restores the spot, and waking clears
            // mote trails so they do not streak from where the motes were hidden.
            if (want != s.Active)
            {
                s.Active = want;
                s.Root.SetActive(want);
                if (!want && s.Spot != null) s.Spot.intensity = s.SpotBase;
                if (want) foreach (var m in s.Motes) m.Trail.Clear();
            }
            if (!want) return;

            // flare
            if (t >= s.NextFlare)
            {
                // Next flare in 6 to 15 seconds.
                s.NextFlare = t + 6f + (float)s.Rng.NextDouble() * 9f;
                s.Flare = 1f; s.WaveAge = 0f;
                foreach (var wv in s.Waves) wv.gameObject.SetActive(true);
                // The arc furthest through its life becomes the big flare arc; ties go to the
                // earlier arc in the list.
                var a = s.Arcs.OrderByDescending(arc => arc.Age / arc.Life).First();
                NewArc(s, a, true);
                EmitEmbers(s, 26, true);
            }
            // Decays at 0.9 per second, reaching 0 about 1.1 seconds after a flare; f, its square,
            // falls faster, e.g. 0.25 at half strength.
            s.Flare = Mathf.Max(0f, s.Flare - dt * 0.9f);
            float f = s.Flare * s.Flare;
            // Noise in roughly 0..1 sampled along time, with the lamp's seed as the second
            // coordinate so each lamp flickers differently.
            float flick = Mathf.PerlinNoise(t * 2.3f, s.Seed);

            // lights
            s.Point.intensity = s.PointBase * (0.85f + 0.30f * flick + 1.6f * f);
            s.Point.color = Color.Lerp(Gold, Hot, f * 0.6f);
            // The spot varies about ±4% with flicker and gains up to 45% in a flare.
            if (s.Spot != null) s.Spot.intensity = s.SpotBase * (1f + 0.08f * (flick - 0.5f) + 0.45f * f);

            if (cam != null)
            {
                var camTransform = cam.transform;
                // Copies the camera's orientation rather than aiming at it, so the quads stay
                // parallel to the screen.
                Quaternion look = Quaternion.LookRotation(camTransform.forward, camTransform.up);
                // two corona layers breathing and counter-rotating → flower-like kinetic shimmer
                float breathe = 1f + 0.05f * Mathf.Sin(t * 1.3f + s.Seed) + 0.04f * Mathf.Sin(t * 3.7f + s.Seed);
                s.Corona1.rotation = look * Quaternion.Euler(0, 0, t * 9f + s.Seed * 10f);
                s.Corona1.localScale = Vector3.one * 0.72f * breathe * (1f + 0.45f * f);
                s.Corona2.rotation = look * Quaternion.Euler(0, 0, -t * 6f + s.Seed * 20f);
                s.Corona2.localScale = Vector3.one * 0.95f * (2f - breathe) * (1f + 0.6f * f);
                // Alpha starts at 0.5 and can exceed 1 once scaled; Tint clamps it.
                Color ca = new Color(1f, 0.82f, 0.5f, 0.5f) * (1f + 0.2f * flick + 0.6f * f);
                Color cb = new Color(1f, 0.60f, 0.25f, 0.5f) * (0.75f + 0.15f * (1f - flick) + 0.6f * f);
                Tint(s.C1R, ca);
                Tint(s.C2R, cb);
                foreach (var m in s.Motes) m.T.rotation = look;
            }

            // plasma shell — asymmetric spin
            if (s.Shell != null)
            {
                // Different rates on each axis keep the shell's texture from settling into a
                // regular repeat.
                s.Shell.localRotation = Quaternion.Euler(t * 7f, -t * 11f + s.Seed, t * 4f);
                Color sh = new Color(0.6f, 0.26f, 0.05f, 0.5f) * (0.85f + 0.25f * flick + 0.6f * f);
                Tint(s.ShellR, sh);
            }

            // arcs
            foreach (var a in s.Arcs)
            {
                // A flare speeds every arc's ageing, up to double.
                a.Age += dt * (1f + f);
                // A rerolled arc restarts at Age 0, so it is invisible this frame.
                if (a.Age >= a.Life) NewArc(s, a, false);
                float p = a.Age / a.Life;
                // life rises from 0 to 1 at mid-life and back to 0, driving height, width and
                // alpha.
                float life = Mathf.Sin(Mathf.PI * Mathf.Clamp01(p));
                // The 0.6 power makes the arc reach most of its height early; life 0.5 gives 0.66
                // of Height.
                float extra = a.Height * Mathf.Pow(life, 0.6f) * (1f + 0.5f * f);
                for (int i = 0; i < ArcPoints; i++)
                {
                    // q runs 0..1 along the arc while Slerp turns the direction from root A to
                    // root B.
                    float q = i / (float)(ArcPoints - 1);
                    Vector3 inw = Vector3.Slerp(a.DirA, a.DirB, q);
                    float arch = Mathf.Sin(Mathf.PI * q);
                    // Wobble is at most ±0.01 and scaled by arch, so the ends stay fixed.
                    float wob = (Mathf.PerlinNoise(q * 3f + a.Seed, t * 1.7f) - 0.5f) * 0.02f * arch;
                    // 0.11155 is Radius * 0.97, so both ends of an arc sit just inside the lamp surface
                    // and only the middle rises, through the arch term, which is 0 at the ends.
                    Vector3 pt = C + inw * (0.11155f + extra * arch + wob) + a.Bulge * extra * arch * Mathf.Sin(t * 1.1f + a.Seed);
                    // Never let a flare dip too far below the sphere into the base block.
                    if (pt.y < -0.255f) pt.y = -0.255f;
                    a.Pts[i] = pt;
                }
                for (int i = 0; i < ArcPoints; i++) a.Line.SetPosition(i, a.Pts[i]);
                // Alpha follows life with a fast shimmer, plus a flare boost.
                float a0 = life * (0.75f + 0.25f * Mathf.Sin(t * 5f + a.Seed)) + 0.5f * f * life;
                a.Line.widthMultiplier = a.Width * (0.6f + 0.4f * life);
                a.Line.startColor = new Color(1f, 0.55f, 0.12f, Mathf.Clamp01(a0));
                a.Line.endColor = new Color(1f, 0.80f, 0.40f, Mathf.Clamp01(a0));
            }

            // motes
            foreach (var m in s.Motes)
            {
                // During a flare the whole time-driven angle is scaled by up to 1.8.
                float a = m.Phase + m.Speed * t * (1f + 0.8f * f);
                // A circle of m.Radius in the XZ plane, turned by Plane and centred on C.
                m.T.localPosition = C + m.Plane * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * m.Radius;
                Color g = new Color(1f, 0.85f, 0.55f, 0.5f) * (1.3f + 0.3f * Mathf.Sin(t * 6f + m.Phase) + 0.5f * f);
                Tint(m.Glow, g);
            }

            // shockwave ring
            if (s.WaveAge >= 0f)
            {
                s.WaveAge += dt;
                // Each shockwave lasts 1.5 seconds.
                float p = s.WaveAge / 1.5f;
                // Hides both rings and marks no wave running.
                if (p >= 1f) { s.WaveAge = -1f; foreach (var wv in s.Waves) wv.gameObject.SetActive(false); }
                else
                {
                    for (int i = 0; i < s.Waves.Length; i++)
                    {
                        var wv = s.Waves[i];
                        // The second ring runs 15% faster, reaching full size and zero alpha at p
                        // ≈ 0.87 and holding there.
                        float pp = Mathf.Clamp01(p * (i == 0 ? 1f : 1.15f));
                        // The radius eases out from Radius * 1.05 = 0.12075 to 0.42575. At pp = 0.5 it
                        // is 0.12075 + 0.305 * 0.75 = 0.3495, so the ring spreads fast and then
                        // slows.
                        float r = (Radius * 1.05f) + 0.305f * (1f - (1f - pp) * (1f - pp));
                        int n = wv.positionCount;
                        for (int k = 0; k < n; k++)
                        {
                            // Evenly spaced angles; the loop setting joins the last point back to
                            // the first.
                            float ang = k * Mathf.PI * 2f / n;
                            wv.SetPosition(k, new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r));
                        }
                        // Thins from 0.055 to 0.010 as it spreads while alpha falls linearly to 0.
                        wv.widthMultiplier = Mathf.Lerp(0.055f, 0.010f, pp);
                        Color c = new Color(1f, 0.75f, 0.35f, (1f - pp) * (i == 0 ? 0.95f : 0.6f));
                        wv.startColor = c; wv.endColor = c;
                    }
                }
            }

            // embers rising steadily from the surface
            if (s.Embers != null)
            {
                // About 7 embers per second at rest, up to 37 at the peak of a flare.
                s.EmberAcc += dt * (7f + 30f * f);
                int n = (int)s.EmberAcc;
                // Only the whole part is emitted; at rest with dt 0.016 the accumulator gains
                // 0.112, so one ember leaves about every ninth frame.
                if (n > 0) { s.EmberAcc -= n; EmitEmbers(s, n, false); }
            }
        }

        /// <summary>
        /// Emits count particles directly, bypassing the emission module; burst embers fly faster
        /// and can be larger.
        /// </summary>
        private static void EmitEmbers(State s, int count, bool burst)
        {
            if (s.Embers == null) return;
            var rng = s.Rng;
            float R() => (float)rng.NextDouble();
            for (int i = 0; i < count; i++)
            {
                Vector3 n = new Vector3(R() * 2 - 1, -0.3f - R() * 0.9f, R() * 2 - 1).normalized;  // mostly downward
                // 0.1173 is Radius * 1.02, so embers spawn just outside the surface.
                Vector3 spawn = C + n * 0.1173f;                            // out of the lamp's face
                // Adds a downward drift of 0.12 to 0.3 on top of the outward speed.
                Vector3 vel = n * (burst ? 0.35f + R() * 0.4f : 0.08f + R() * 0.1f) + Vector3.down * (0.12f + R() * 0.18f);
                Color c = Color.Lerp(Orange, Hot, R() * 0.7f);
                // Size 0.008 to 0.026 for bursts and 0.008 to 0.019 otherwise, lifetime 1.4 to 3
                // seconds, always fully opaque.
                s.Embers.Emit(spawn, vel,
                    0.008f + R() * (burst ? 0.018f : 0.011f),
                    1.4f + R() * 1.6f,
                    new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255));
            }
        }

        /// <summary>
        /// Writes the colour under three property names so it reaches whichever one the shader
        /// reads, leaving the shared material untouched.
        /// </summary>
        private static void Tint(Renderer r, Color c)
        {
            if (r == null) return;
            c.a = Mathf.Clamp01(c.a);
            // Reading the existing block first keeps any other properties already set on this
            // renderer.
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor("_TintColor", c);
            _mpb.SetColor("_Color", c);
            _mpb.SetColor("_BaseColor", c);
            r.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Forgets every state without destroying its objects; Update then no longer animates them.
        /// </summary>
        public static void Clear() => All.Clear();
    }
}
