/*
 * Borrows textures from vanilla game objects. It reduces each source to a grid of brightness
 * values divided by their average and caches that grid per prefab. Get multiplies the grid by a
 * tint to make a new cached texture. Overlay multiplies it, tiled and blended by a strength, into
 * a texture that already exists. Because the grid's average is 1, colour comes from the tint or
 * from the existing texture, and the source adds only light and dark detail.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MysticalWeapons
{
    internal static class VanillaTextures
    {
        public const string Iron = "Iron";
        public const string Leather = "LeatherScraps";
        public const string Wood = "Wood";
        public const string FineWood = "FineWood";
        public const string Bark = "ElderBark";
        public const string Stone = "Stone";
        public const string Flametal = "FlametalNew";

        private const int MaxSize = 512;
        /// <summary>
        /// Keyed by prefab name. A failed load is stored as null, so a missing source is looked up
        /// and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, Grey> Greys = new Dictionary<string, Grey>();
        /// <summary>
        /// Keyed by prefab and the tint's RGB hex, so alpha does not affect reuse. An entry is
        /// reused only while its texture object still exists.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Tinted = new Dictionary<string, Texture2D>();

        private class Grey
        {
            public int Width, Height;
            public float[] Values;
        }

        /// <summary>Takes the colour layout from a vanilla weapon's texture, baked to its average so a mesh's tint alone decides the material's colour.</summary>
        public static Texture2D Get(string prefab, Color tint, Func<string, GameObject> findVanilla)
        {
            string key = prefab + "|" + ColorUtility.ToHtmlStringRGB(tint);
            if (Tinted.TryGetValue(key, out Texture2D cached) && cached) return cached;
            if (!Greys.TryGetValue(prefab, out Grey grey)) Greys[prefab] = grey = Load(prefab, findVanilla);
            if (grey == null) return null;
            Color[] pixels = new Color[grey.Values.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                float v = grey.Values[i];
                // For example, with a tint channel of 0.6, a value of 1.5 gives 0.9, while a value
                // of 2 would give 1.2 and is clamped to 1.
                pixels[i] = new Color(Mathf.Clamp01(tint.r * v), Mathf.Clamp01(tint.g * v), Mathf.Clamp01(tint.b * v), 1f);
            }
            Texture2D texture = new Texture2D(grey.Width, grey.Height, TextureFormat.RGBA32, true) { name = "MysticalWeapons_" + prefab };
            // Repeat wrapping lets the caller tile the texture by scaling UVs.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels(pixels);
            texture.Apply(true);
            Tinted[key] = texture;
            return texture;
        }

        /// <summary>Bakes a vanilla weapon's clean highlights and shadows over a texture already on the model, scaled to that texture's own resolution.</summary>
        public static bool Overlay(Texture2D target, string prefab, float repeats, float strength, Func<string, GameObject> findVanilla)
        {
            if (!Greys.TryGetValue(prefab, out Grey grey)) Greys[prefab] = grey = Load(prefab, findVanilla);
            if (grey == null) return false;
            int w = target.width, h = target.height;
            Color[] pixels = target.GetPixels();
            for (int y = 0; y < h; y++)
            {
                // Nearest-pixel sampling, tiled repeats times across the target. With a 256-wide
                // target, a 512-wide grid and repeats of 2, target x = 128 reads grid column
                // (128·2·512/256) % 512 = 0.
                int sy = (int)(y * repeats * grey.Height / h) % grey.Height;
                for (int x = 0; x < w; x++)
                {
                    int sx = (int)(x * repeats * grey.Width / w) % grey.Width;
                    // Mathf.Lerp clamps its factor, so a strength of 0 leaves the pixel unchanged
                    // and any strength of 1 or more applies the full grain.
                    float v = Mathf.Lerp(1f, grey.Values[sy * grey.Width + sx], strength);
                    Color c = pixels[y * w + x];
                    // The target's alpha is kept, so only the colour channels pick up the grain.
                    pixels[y * w + x] = new Color(Mathf.Clamp01(c.r * v), Mathf.Clamp01(c.g * v), Mathf.Clamp01(c.b * v), c.a);
                }
            }
            // This writes into the existing texture, so every part that shares this texture object
            // gets the grain.
            target.SetPixels(pixels);
            target.Apply(true);
            return true;
        }

        private static Grey Load(string prefab, Func<string, GameObject> findVanilla)
        {
            GameObject prefabObj = findVanilla != null ? findVanilla(prefab) : null;
            if (!prefabObj) { Plugin.Log.LogWarning($"Texture source '{prefab}' not found"); return null; }
            Texture source = null;
            // Inactive children are searched too, and the first mesh or skinned renderer that has
            // a main texture is used.
            foreach (Renderer r in prefabObj.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                Material m = r.sharedMaterial;
                if (m && m.HasProperty("_MainTex") && m.mainTexture) { source = m.mainTexture; break; }
            }
            if (!source) { Plugin.Log.LogWarning($"Texture source '{prefab}' has no texture"); return null; }
            try
            {
                // scaled down so the longer side fits within MaxSize
                float scale = Mathf.Max(1f, Mathf.Max(source.width, source.height) / (float)MaxSize);
                // A 2048×1024 source gives a scale of 4 and a 512×256 copy. A 256×256 source keeps
                // a scale of 1 and is never enlarged.
                int w = Mathf.RoundToInt(source.width / scale), h = Mathf.RoundToInt(source.height / scale);
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                RenderTexture previous = RenderTexture.active;
                // The copy goes through a render texture and ReadPixels, so the source texture
                // does not need to be CPU-readable.
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // The previously active render texture is restored before the temporary one is
                // released, so the rest of rendering is not affected.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                Color[] pixels = copy.GetPixels();
                UnityEngine.Object.Destroy(copy);
                float[] values = new float[pixels.Length];
                float sum = 0f;
                for (int i = 0; i < pixels.Length; i++) sum += values[i] = pixels[i].grayscale;
                // dividing by the average leaves highlights brighter and shadows darker without shifting the overall colour
                float mean = Mathf.Max(sum / pixels.Length, 0.01f);
                for (int i = 0; i < values.Length; i++) values[i] /= mean;
                Plugin.Log.LogInfo($"Borrowed texture '{source.name}' ({source.width}x{source.height}) from {prefab}, " + $"average brightness {mean:0.00}");
                return new Grey { Width = w, Height = h, Values = values };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not copy texture '{source.name}' from {prefab}: {e.Message}");
                return null;
            }
        }
    }
}
