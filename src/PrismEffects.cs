/*
 * Generates and animates extra visuals for grow lights and glowing materials. A rainbow ramp, a
 * glare sprite and a plasma texture are built once and cached, and a particle material found at
 * runtime is cloned into an additive glare material. Attach gives a lamp a volumetric beam and a
 * glare quad, recorded as an Fx entry. The setup methods add glow and sun materials to lists that
 * Update scrolls and pulses on each call. Update also tracks each lamp's on/off state and colour
 * on a 0.12-second tick, and fades the glare every frame. Update prunes collected lamps and
 * materials as it walks each list backwards.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppVLB;
using MelonLoader;
using Shader = UnityEngine.Shader;
using Material = UnityEngine.Material;
using UnityEngine;

namespace MixingStationMkIII;

/// <summary>
/// Helios lamps get a gold, wider, brighter beam plus HeliosEffects heat; Prism lamps cycle their
/// hue.
/// </summary>
internal enum FxStyle { Prism, Helios }

internal static class PrismEffects
{
    public const string GlowMaterial = "PR Rainbow glow";
    public const string SunMaterial = "HG Sun glow";
    /// <summary>
    /// U offset per second for rainbow glow materials; at 0.12 the texture wraps once about every
    /// 8.3 seconds.
    /// </summary>
    const float FlowSpeed = 0.12f;
    /// <summary>
    /// Hue cycles per second for Prism lamps; one full cycle takes about 28.6 seconds.
    /// </summary>
    const float HueSpeed = 0.035f;

    /// <summary>
    /// One record per attached lamp; Attach removes any earlier record with the same pointer first.
    /// </summary>
    static readonly System.Collections.Generic.List<Fx> All = new();
    static readonly System.Collections.Generic.List<UnityEngine.Material> Flowing = new();
    static readonly System.Collections.Generic.List<UnityEngine.Material> Suns = new();

    static readonly UnityEngine.Color Gold = new(1f, 0.78f, 0.36f);
    /// <summary>
    /// Cached textures and material; each getter rebuilds its object when the cached IL2CPP object
    /// has been collected.
    /// </summary>
    static UnityEngine.Texture2D _rainbow;
    /// <summary>Additive material for the glare quad.</summary>
    static UnityEngine.Material _flareMat;
    /// <summary>
    /// Set on the first search, so the scan of all loaded materials runs at most once.
    /// </summary>
    static bool _flareMatTried;
    static UnityEngine.Texture2D _plasma;
    /// <summary>
    /// One block reused for every glare renderer; it is refilled from each renderer before being
    /// written back.
    /// </summary>
    static UnityEngine.MaterialPropertyBlock _mpb;
    /// <summary>
    /// Countdown in seconds to the next slow tick in Update.
    /// </summary>
    static float _slow;

    /// <summary>
    /// A 256-by-2 hue ramp at saturation 0.85. Its Repeat wrap lets the U scroll in Update loop
    /// without a seam.
    /// </summary>
    static UnityEngine.Texture2D Rainbow()
    {
        if (_rainbow != null && !_rainbow.WasCollected) return _rainbow;
        var t = new UnityEngine.Texture2D(256, 2, UnityEngine.TextureFormat.RGBA32, false)
        {
            name = "SM Rainbow",
            wrapMode = UnityEngine.TextureWrapMode.Repeat,
            hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset
        };
        for (int i = 0; i < 256; i++)
        {
            // Hue runs from 0 to just under 1 across the row; for example, pixel 128 gets hue 0.5.
            var c = UnityEngine.Color.HSVToRGB(i / 256f, 0.85f, 1f);
            t.SetPixel(i, 0, c);
            t.SetPixel(i, 1, c);
        }
        t.Apply();
        return _rainbow = t;
    }

    static UnityEngine.Texture2D _flareTex;

    /// <summary>
    /// Glare sprite, 128×128, straight alpha: a white core, a thin rainbow
    /// halo around it and a horizontal streak.
    /// </summary>
    static UnityEngine.Texture2D FlareTexture()
    {
        if (_flareTex != null && !_flareTex.WasCollected) return _flareTex;
        var t = new UnityEngine.Texture2D(128, 128, UnityEngine.TextureFormat.RGBA32, true)
        {
            name = "SM Prism Glare",
            wrapMode = UnityEngine.TextureWrapMode.Clamp,
            hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset
        };
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Maps pixel centres to the range -1 to 1; for example, x 0 gives u of about
                // -0.992 and x 127 gives about 0.992.
                float u = ((x + 0.5f) / 128f) * 2f - 1f;
                float v = ((y + 0.5f) / 128f) * 2f - 1f;
                float r = UnityEngine.Mathf.Sqrt(u * u + v * v);
                // Central ball.
                float core = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(1f - r / 0.55f), 2.2f);
                // A thin halo ring, coloured by angle around the ball.
                float halo = UnityEngine.Mathf.Exp(-UnityEngine.Mathf.Pow((r - 0.78f) / 0.06f, 2f)) * 0.35f;
                // Horizontal streak.
                float bloom = UnityEngine.Mathf.Exp(-UnityEngine.Mathf.Pow(v / 0.025f, 2f))
                              * UnityEngine.Mathf.Clamp01(1f - UnityEngine.Mathf.Abs(u)) * 0.45f;
                var c = UnityEngine.Color.white * core;
                // Skips the HSV conversion where the ring contributes almost nothing.
                if (halo > 0.001f)
                {
                    // The angle from Atan2 spans -π to π; dividing by 2π and wrapping gives a hue
                    // in 0 to 1, so straight up (u 0, v positive) gets hue 0.25.
                    var hue = UnityEngine.Color.HSVToRGB(
                        UnityEngine.Mathf.Repeat(UnityEngine.Mathf.Atan2(v, u) / (2f * UnityEngine.Mathf.PI), 1f), 0.8f, 1f);
                    c += hue * halo;
                }
                c += UnityEngine.Color.white * bloom;
                // Alpha is the brightest channel, so unlit areas become fully transparent while
                // the colour stays unpremultiplied.
                float a = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Max(c.r, UnityEngine.Mathf.Max(c.g, c.b)));
                t.SetPixel(x, y, new UnityEngine.Color(
                    UnityEngine.Mathf.Clamp01(c.r), UnityEngine.Mathf.Clamp01(c.g),
                    UnityEngine.Mathf.Clamp01(c.b), a));
            }
        }
        // The texture was created with a mip chain, and Apply(true) fills its levels.
        t.Apply(true);
        return _flareTex = t;
    }

    static UnityEngine.Texture2D Plasma()
    {
        if (_plasma != null && !_plasma.WasCollected) return _plasma;
        // A 256-by-128 texture with mipmaps, wrapping in both directions so the sun offset crawl
        // in Update can scroll it freely.
        var t = new UnityEngine.Texture2D(256, 128, UnityEngine.TextureFormat.RGBA32, true)
        {
            name = "SM Helios Plasma",
            wrapMode = UnityEngine.TextureWrapMode.Repeat,
            hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset
        };
        // Four octaves of Perlin noise; blending two samples across U makes the
        // texture wrap seamlessly.
        float Fractal(float x, float y)
        {
            // The amplitudes halve from 0.55 (0.55, 0.275, 0.1375, 0.06875, sum 1.03125) while the
            // frequency grows by 2.1 each octave.
            float n = 0f, amp = 0.55f, freq = 1f;
            for (int o = 0; o < 4; o++)
            {
                // Each octave's sample position is shifted by a different offset, so the octaves
                // do not line up at the origin.
                n += UnityEngine.Mathf.PerlinNoise(x * freq + 13.1f * o, y * freq + 7.7f * o) * amp;
                amp *= 0.5f;
                freq *= 2.1f;
            }
            return n;
        }
        for (int py = 0; py < 128; py++)
        {
            for (int px = 0; px < 256; px++)
            {
                float u = px / 256f;
                // Across U, angle runs from 0 to 9 and radius runs down the rows from 0 to 4.5.
                float angle = u * 9f;
                float radius = py / 128f * 4.5f;
                // The blend weight is u itself. At u 0 only Fractal(0, radius) counts, and near u
                // 1 the second sample's angle approaches 0 again, so both edges match and the
                // texture tiles.
                float heat = UnityEngine.Mathf.Lerp(Fractal(angle, radius), Fractal(angle - 9f, radius), u);
                // Raises contrast: heat 0.35 and below becomes 0, about 0.876 and above becomes 1,
                // and 0.6 becomes 0.475.
                heat = UnityEngine.Mathf.Clamp01((heat - 0.35f) * 1.9f);
                // Two ramps: dark red to orange below 0.5, then amber to pale yellow above it.
                var c = heat < 0.5f
                    ? UnityEngine.Color.Lerp(new UnityEngine.Color(0.5f, 0.10f, 0.01f), new UnityEngine.Color(1f, 0.60f, 0.10f), heat * 2f)
                    : UnityEngine.Color.Lerp(new UnityEngine.Color(1f, 0.72f, 0.18f), new UnityEngine.Color(1f, 0.97f, 0.78f), (heat - 0.5f) * 2f);
                t.SetPixel(px, py, c);
            }
        }
        t.Apply(true);
        return _plasma = t;
    }

    /// <summary>
    /// Gives the sun material the plasma texture and an emissive drive and
    /// registers it for drift. Amber materials are handed to HeliosEffects.
    /// </summary>
    public static void SetupSun(UnityEngine.Material m, Model.MkIIIModel.MatDef d)
    {
        // Amber materials go to HeliosEffects and return before the sun-name check; every other
        // non-sun material is left untouched.
        if (d.Name == "HG Amber glow") { HeliosEffects.RegisterAmber(m); return; }
        if (d.Name != SunMaterial) return;
        var plasma = Plasma();
        // The texture goes into whichever of these slots the shader has, since shaders name their
        // base map differently.
        foreach (var p in new[] { "_BaseMap", "_MainTex", "_EmissionMap" })
            if (m.HasProperty(p)) m.SetTexture(p, plasma);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", UnityEngine.Color.white);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            // Starting emission; Update overwrites it with the pulse on every call.
            m.SetColor("_EmissionColor", UnityEngine.Color.white * 2.2f);
        }
        Suns.Add(m);
    }

    /// <summary>Shared plasma texture.</summary>
    public static UnityEngine.Texture2D PlasmaTexture() => Plasma();

    /// <summary>
    /// Clones the glare material with another texture and returns a new material on each call, or
    /// null when no glare material could be built.
    /// </summary>
    public static UnityEngine.Material Additive(string name, UnityEngine.Texture tex)
    {
        var m = FlareMaterial();
        if (m == null) return null;
        var mat = new UnityEngine.Material(m) { name = name, hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset };
        foreach (var p in new[] { "_BaseMap", "_MainTex" })
            if (mat.HasProperty(p)) mat.SetTexture(p, tex);
        return mat;
    }

    /// <summary>Gives the rainbow glow material its texture and emission and registers it for flow.</summary>
    public static void SetupGlow(UnityEngine.Material m, Model.MkIIIModel.MatDef d)
    {
        // Only the rainbow glow material is set up; any other name returns without change.
        if (d.Name != GlowMaterial) return;
        var tex = Rainbow();
        foreach (var p in new[] { "_BaseMap", "_MainTex", "_EmissionMap" })
            if (m.HasProperty(p)) m.SetTexture(p, tex);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", UnityEngine.Color.white);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", UnityEngine.Color.white * 1.6f);
        }
        Flowing.Add(m);
    }

    static UnityEngine.Material FlareMaterial()
    {
        if (_flareMat != null && !_flareMat.WasCollected) return _flareMat;
        if (_flareMatTried) return null;
        _flareMatTried = true;
        // Scans every loaded material, so the cost depends on how many assets are in memory.
        var mats = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>();
        UnityEngine.Material add = null, any = null;
        foreach (var c in mats)
        {
            // Only materials whose shader name contains "Particles" are considered.
            if (c?.shader == null || !c.shader.name.Contains("Particles")) continue;
            // The first particle material that is additive by shader name, or whose DstBlend is 1,
            // is chosen at once. Otherwise the first particle material seen becomes the fallback.
            if (c.shader.name.Contains("Additive") || (c.HasProperty("_DstBlend") && UnityEngine.Mathf.Approximately(c.GetFloat("_DstBlend"), 1f)))
            { add = c; break; }
            any ??= c;
        }
        add ??= any;
        if (add == null)
        {
            Mod.Log.Warning("Prismatic glare: no particle material found; glare disabled.");
            return null;
        }
        var flare = new UnityEngine.Material(add)
        {
            name = "SM Prism Glare",
            hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset
        };
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
        {
            if (!flare.HasProperty(prop)) continue;
            flare.SetTexture(prop, FlareTexture());
            // Resets any tiling and offset copied from the source material, so the sprite fills
            // the quad once.
            flare.SetTextureScale(prop, UnityEngine.Vector2.one);
            flare.SetTextureOffset(prop, UnityEngine.Vector2.zero);
        }
        // Shader Graph blend settings are float-encoded: Surface 1 = Transparent,
        // Blend 2 = Additive. Force Transparent and set SrcBlend=SrcAlpha(5) /
        // DstBlend=One(1), without depth writes.
        if (flare.HasProperty("_Surface")) flare.SetFloat("_Surface", 1f);
        if (flare.HasProperty("_Blend")) flare.SetFloat("_Blend", 2f);
        if (flare.HasProperty("_SrcBlend")) flare.SetFloat("_SrcBlend", 5f);
        if (flare.HasProperty("_DstBlend")) flare.SetFloat("_DstBlend", 1f);
        if (flare.HasProperty("_ZWrite")) flare.SetFloat("_ZWrite", 0f);
        // Enables the transparent surface keyword alongside the float settings above.
        flare.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Transparent queue, after geometry.
        flare.renderQueue = 3100;
        // Logs which source material the glare came from.
        Mod.Log.Msg($"Prismatic glare material from '{add.name}' ({add.shader.name}).");
        return _flareMat = flare;
    }

    public static void Attach(Il2CppScheduleOne.ObjectScripts.GrowLight light, FxStyle style = FxStyle.Prism)
    {
        try
        {
            // Drop records for lights that no longer exist, and any earlier record
            // for this light.
            All.RemoveAll(x => x.Light == null || x.Light.WasCollected || x.Light.Pointer == light.Pointer);

            bool helios = style == FxStyle.Helios;
            // The random phase gives each lamp its own hue offset. On starts true, so a lamp that
            // is off hides its beam and glare on the first slow tick.
            var f = new Fx { Style = style, Light = light, Phase = UnityEngine.Random.value, On = true };
            // The light may have no child named "Spot Light"; then Spot is null and spot tinting
            // is skipped.
            var spot = light.transform.Find("Spot Light");
            f.Spot = spot != null ? spot.GetComponent<UnityEngine.Light>() : null;
            // Build non-fatally: a failed beam must not cost the lamp its glare.
            try
            {
                var beamGo = new UnityEngine.GameObject("SM Prism Beam");
                beamGo.transform.SetParent(light.transform, false);
                beamGo.transform.localPosition = new UnityEngine.Vector3(0f, helios ? -0.13f : -0.07f, 0f);
                // A 90-degree turn about X points the beam's forward axis straight down from the
                // lamp.
                beamGo.transform.localRotation = UnityEngine.Quaternion.Euler(90f, 0f, 0f);
                var beam = beamGo.AddComponent<VolumetricLightBeamSD>();
                // With these flags off, the beam uses the angle, intensity and ranges set below
                // instead of copying them from a light.
                beam.spotAngleFromLight = false;
                beam.intensityFromLight = false;
                beam.fallOffEndFromLight = false;
                beam.fadeEndFromLight = false;
                // The Helios beam is wider, longer and brighter than the Prism's.
                beam.spotAngle = helios ? 90f : 75f;
                beam.fallOffEnd = helios ? 1.9f : 1.7f;
                // Fading ends at the same distance as falloff.
                beam.fadeEnd = beam.fallOffEnd;
                beam.intensityGlobal = helios ? 0.30f : 0.22f;
                beam.glareFrontal = 0.15f;
                // The starting Prism colour uses the lamp's phase at saturation 0.55, the same
                // formula the slow tick uses later.
                beam.color = helios ? Gold : UnityEngine.Color.HSVToRGB(f.Phase, 0.55f, 1f);
                // Builds the beam mesh from the values just set.
                beam.GenerateGeometry();
                f.Beam = beam;
            }
            catch (Exception be) { Mod.Log.Warning("Prismatic beam unavailable: " + be.Message); }
            var flareMat = FlareMaterial();
            // Without a glare material, the lamp keeps only its beam.
            if (flareMat != null)
            {
                var flareGo = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Quad);
                flareGo.name = "SM Prism Glare";
                // Removes the collider that CreatePrimitive adds, so the quad is purely visual.
                UnityEngine.Object.Destroy(flareGo.GetComponent<UnityEngine.Collider>());
                flareGo.transform.SetParent(light.transform, false);
                flareGo.transform.localPosition = new UnityEngine.Vector3(0f, helios ? -0.13f : -0.075f, 0f);
                f.Flare = flareGo.transform;
                f.FlareRenderer = flareGo.GetComponent<UnityEngine.MeshRenderer>();
                // All glare quads share this one material; per-lamp colour and alpha go through
                // the property block in Update.
                f.FlareRenderer.sharedMaterial = flareMat;
                f.FlareRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                f.FlareRenderer.receiveShadows = false;
            }
            // The record is added even when the beam or glare could not be built; Update checks
            // each part for null.
            All.Add(f);
            // Helios lamps also register with HeliosEffects, passing the spot light that may be
            // null.
            if (helios) HeliosEffects.Attach(light, f.Spot);
        }
        catch (Exception e) { Mod.Log.Error("Prismatic effects failed: " + e); }
    }

    /// <summary>
    /// Called with the frame's delta time. Material animation runs every call, while lamp state and
    /// colour only change on the slow tick.
    /// </summary>
    public static void Update(float dt)
    {
        float t = UnityEngine.Time.time;
        // Negative time scrolls the ramp the other way; for example, t 10 gives -1.2, which wraps
        // to 0.8.
        var drift = new UnityEngine.Vector2(UnityEngine.Mathf.Repeat(-t * FlowSpeed, 1f), 0f);
        // Rainbow glow materials scroll along U.
        for (int i = Flowing.Count - 1; i >= 0; i--)
        {
            var m = Flowing[i];
            if (m == null || m.WasCollected) { Flowing.RemoveAt(i); continue; }
            // Only the _BaseMap offset is moved.
            m.SetTextureOffset("_BaseMap", drift);
        }
        // Sun materials: a slow luminance pulse and a slow texture crawl.
        float pulse = 1.45f + 0.30f * UnityEngine.Mathf.Sin(t * 1.3f) + 0.12f * UnityEngine.Mathf.Sin(t * 3.1f);
        // The crawl moves about three times faster in U than in V.
        var sunDrift = new UnityEngine.Vector2(UnityEngine.Mathf.Repeat(t * 0.035f, 1f), UnityEngine.Mathf.Repeat(t * 0.012f, 1f));
        for (int i = Suns.Count - 1; i >= 0; i--)
        {
            var m = Suns[i];
            if (m == null || m.WasCollected) { Suns.RemoveAt(i); continue; }
            m.SetTextureOffset("_BaseMap", sunDrift);
            // Emission follows the pulse of 1.45 plus two sines, which stays between 1.03 and
            // 1.87.
            m.SetColor("_EmissionColor", UnityEngine.Color.white * pulse);
        }
        // Helios effects update even when no lamp records remain.
        HeliosEffects.Update(dt);
        if (All.Count == 0) return;

        // With no main camera, tick work still runs but all glare is skipped.
        var cam = UnityEngine.Camera.main;
        // On/off and colour tracking runs on a slower tick; the glare follows
        // the camera every frame.
        _slow -= dt;
        // A single tick runs however far dt overshoots, and the counter then restarts at 0.12, so
        // tick work runs at most about eight times a second.
        bool tick = _slow <= 0f;
        if (tick) _slow = 0.12f;
        // Created on first use, after the engine is running.
        _mpb ??= new UnityEngine.MaterialPropertyBlock();
        for (int i = All.Count - 1; i >= 0; i--)
        {
            var f = All[i];
            // Lamps whose light has been destroyed are pruned here.
            if (f.Light == null || f.Light.WasCollected) { All.RemoveAt(i); continue; }
            bool on = f.Light.Light != null && f.Light.Light.isOn;
            // For example, at t 10 with phase 0.2 the hue is 0.55.
            float hue = UnityEngine.Mathf.Repeat(t * HueSpeed + f.Phase, 1f);
            if (tick)
            {
                // Objects are activated or deactivated only when the light's state changes.
                if (on != f.On)
                {
                    f.On = on;
                    if (f.Beam != null) f.Beam.gameObject.SetActive(on);
                    if (f.Flare != null) f.Flare.gameObject.SetActive(on);
                }
                bool helios = f.Style == FxStyle.Helios;
                if (on && f.Beam != null && helios)
                {
                    float heat = HeliosEffects.FlareOf(f.Light);
                    // Heat raises intensity steeply. With the sine at 0 and heat 0.5, the result
                    // is 0.30 × 1.3 = 0.39.
                    f.Beam.intensityGlobal = 0.30f * (1f + 0.15f * UnityEngine.Mathf.Sin(t * 1.3f) + 1.2f * heat * heat);
                    // Manually changed beam properties take effect only after this call.
                    f.Beam.UpdateAfterManualPropertyChange();
                }
                if (on && f.Spot != null)
                    // Helios keeps a warm gold tint; Prism cycles the hue.
                    f.Spot.color = helios
                        ? UnityEngine.Color.Lerp(UnityEngine.Color.white, Gold, 0.55f + 0.08f * UnityEngine.Mathf.Sin(t * 1.3f))
                        : UnityEngine.Color.HSVToRGB(hue, 0.35f, 1f);
                // Prism beams take the cycling hue at saturation 0.55.
                if (on && f.Beam != null && !helios)
                {
                    f.Beam.color = UnityEngine.Color.HSVToRGB(hue, 0.55f, 1f);
                    f.Beam.UpdateAfterManualPropertyChange();
                }
            }
            // Glare is skipped for lamps that are off, have no quad, or have no camera to face.
            if (!on || f.Flare == null || cam == null)
                continue;
            // Brightest when the camera looks towards the lamp, fading with
            // distance and as the view turns away.
            var toLamp = f.Flare.position - cam.transform.position;
            // Distance from the camera to the quad, used by both the fade and the scale.
            float dist = toLamp.magnitude;
            // Full strength up to 6 units away and gone at 14; for example, 10 units gives 0.5.
            float range = UnityEngine.Mathf.Clamp01((14f - dist) / 8f);
            // Facing is 0 until the dot product of view and lamp direction passes 0.55 (about 57
            // degrees off-axis) and 1 when looking straight at the lamp; for example, a dot of
            // 0.775 gives 0.5.
            float facing = UnityEngine.Mathf.Clamp01((UnityEngine.Vector3.Dot(cam.transform.forward, toLamp / UnityEngine.Mathf.Max(dist, 0.01f)) - 0.55f) / 0.45f);
            // At most 0.5, and still a quarter of the range term when the view faces away; range
            // 0.5 with facing 0.5 gives about 0.156.
            float alpha = 0.5f * range * (0.25f + 0.75f * facing);
            float flareHeat = f.Style == FxStyle.Helios ? HeliosEffects.FlareOf(f.Light) : 0f;
            // Helios heat can boost alpha up to 2.2 times, capped at 1.
            alpha = UnityEngine.Mathf.Min(1f, alpha * (1f + 1.2f * flareHeat));
            // Nearly invisible glare is not rendered.
            f.FlareRenderer.enabled = alpha > 0.01f;
            if (f.FlareRenderer.enabled)
            {
                // The quad takes the camera's orientation, so it always faces the view.
                f.Flare.rotation = UnityEngine.Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
                bool helios = f.Style == FxStyle.Helios;
                // The quad grows with distance; a Prism quad at 10 units gets scale 0.65.
                f.Flare.localScale = UnityEngine.Vector3.one * ((helios ? 0.9f + 0.6f * flareHeat
                    : 0.5f) + dist * 0.015f);
                // Helios glare is gold; Prism keeps the per-lamp hue tint.
                var col = helios
                    ? Gold * (0.9f + 0.1f * UnityEngine.Mathf.Sin(t * 1.3f))
                    : UnityEngine.Color.Lerp(UnityEngine.Color.white, UnityEngine.Color.HSVToRGB(hue, 1f, 1f), 0.45f);
                // The alpha computed above travels in the colour's alpha channel.
                col.a = alpha;
                // Property block, not material: the glare quads share one material.
                f.FlareRenderer.GetPropertyBlock(_mpb);
                // The colour is written under all three names, since shaders use different tint
                // properties; the tint colour gets half strength.
                _mpb.SetColor("_BaseColor", col);
                _mpb.SetColor("_Color", col);
                _mpb.SetColor("_TintColor", col * 0.5f);
                f.FlareRenderer.SetPropertyBlock(_mpb);
            }
        }
    }

    /// <summary>Forget all lamps (scene teardown).</summary>
    public static void Clear()
    {
        // Only lamp records and Helios state are dropped; glow and sun materials stay listed until
        // Update prunes them as collected.
        All.Clear();
        HeliosEffects.Clear();
    }

    /// <summary>
    /// State for one lamp. Spot, Beam, Flare and FlareRenderer stay null for parts that were not
    /// found or built, and On holds the last state applied to the beam and glare.
    /// </summary>
    public sealed class Fx
    {
        public FxStyle Style;
        public Il2CppScheduleOne.ObjectScripts.GrowLight Light;
        public UnityEngine.Light Spot;
        public Il2CppVLB.VolumetricLightBeamSD Beam;
        public UnityEngine.Transform Flare;
        public UnityEngine.MeshRenderer FlareRenderer;
        public float Phase;
        public bool On;
    }
}
