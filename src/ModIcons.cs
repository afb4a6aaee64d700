/*
 * Turns PNG files embedded in the assembly into Unity textures and icon sprites, keeping one cache
 * for each kind. Both loaders read the resource stream into memory, decode it with
 * ImageConversion.LoadImage and flag the result DontUnloadUnusedAsset so scene unloads keep it. A
 * missing resource or a failed decode returns null, and so does an exception, which also logs a
 * warning. Those nulls are not cached, so the next call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MixingStationMkIII
{
    /// <summary>Icon loading shared by the data-only mods.</summary>
    internal static class ModIcons
    {
        /// <summary>
        /// Keyed by resource only, so a later call with the same resource but a different name gets
        /// the first sprite, still carrying its first name.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache =
            new Dictionary<string, Sprite>();

        /// <summary>
        /// Kept apart from the sprite cache, so a PNG loaded both as a texture and as an icon is
        /// decoded twice.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures =
            new Dictionary<string, Texture2D>();

        /// <summary>Loads a raw <see cref="Texture2D"/> from an embedded png resource.
        /// Cached; decoded with mipmaps, trilinear and anisotropic filtering.</summary>
        public static Texture2D LoadTexture(string resource)
        {
            // A cached entry is reused only while its Il2Cpp object is still alive; otherwise the
            // reload below overwrites the entry.
            if (Textures.TryGetValue(resource, out var cached) && cached != null && !cached.WasCollected) return cached;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // LoadImage resizes the 2x2 texture to the PNG's size; mipmaps are
                        // requested so trilinear filtering has levels to blend.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                        {
                            name = resource,
                            hideFlags = HideFlags.DontUnloadUnusedAsset
                        };
                        if (!ImageConversion.LoadImage(tex, ms.ToArray()))
                        {
                            // Destroyed explicitly because DontUnloadUnusedAsset would otherwise
                            // keep the failed texture alive.
                            UnityEngine.Object.Destroy(tex);
                            return null;
                        }
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.filterMode = FilterMode.Trilinear;
                        tex.anisoLevel = 4;
                        Textures[resource] = tex;
                        return tex;
                    }
                }
            }
            catch (Exception ex)
            {
                Mod.Log.Warning($"Could not load texture {resource}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Icon-style <see cref="Sprite"/> (100 ppu, centred pivot) from an embedded png resource. Cached.
        /// </summary>
        public static Sprite Load(string resource, string name)
        {
            if (Cache.TryGetValue(resource, out var cached)
                && cached != null && !cached.WasCollected)
                return cached;

            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                if (stream == null)
                    return null;

                using var ms = new MemoryStream();
                stream.CopyTo(ms);

                // No mipmaps here, unlike LoadTexture.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = name,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };

                if (!ImageConversion.LoadImage(tex, ms.ToArray()))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                // The rect spans the whole image, so a 256x256 PNG at 100 pixels per unit is 2.56
                // units wide.
                var sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    100f);

                sprite.name = name;
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Cache[resource] = sprite;
                return sprite;
            }
            catch (Exception ex)
            {
                Mod.Log.Warning($"Could not load icon {resource}: {ex.Message}");
                return null;
            }
        }
    }
}
