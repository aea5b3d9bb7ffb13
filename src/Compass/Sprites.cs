/*
 * Builds white sprites in code whose alpha channel carries the shape: a round disc, a
 * right-pointing triangle and a horizontal band with soft ends. Each property creates its sprite
 * on first read and caches it in a static field. Make fills an RGBA texture pixel by pixel from a
 * per-pixel alpha function.
 */
using System;
using UnityEngine;

namespace GC.Client.Compass
{
    /// <summary>White sprites for the compass, drawn in code on first use.</summary>
    internal static class Sprites
    {
        private static Sprite circle;
        private static Sprite triangle;
        private static Sprite band;

        /// <summary>
        /// Alpha is 31 minus the pixel centre's distance from the middle, clamped, so the edge is
        /// one pixel of anti-aliasing: at distance 30.5 the alpha is 0.5, and beyond 31 it is 0.
        /// </summary>
        public static Sprite Circle => circle ?? (circle = Make(64, 64, (x, y) =>
        {
            float dx = x + 0.5f - 32f;
            float dy = y + 0.5f - 32f;
            return Mathf.Clamp01(31f - Mathf.Sqrt(dx * dx + dy * dy));
        }));

        /// <summary>
        /// Half-height shrinks from about 15.75 at column 0 to 0.25 at column 31, so the wide base
        /// sits on the left and the tip on the right; alpha is that half-height minus the row's
        /// distance from centre plus 0.5.
        /// </summary>
        public static Sprite Triangle => triangle ?? (triangle = Make(32, 32, (x, y) =>
            Mathf.Clamp01((1f - (x + 0.5f) / 32f) * 16f - Mathf.Abs(y + 0.5f - 16f) + 0.5f)));

        /// <summary>
        /// Multiplying the two fades ramps the band in over the first quarter and out over the
        /// last, leaving the middle half fully opaque.
        /// </summary>
        public static Sprite Band => band ?? (band = Make(128, 4, (x, y) =>
        {
            float t = x / 127f;
            return Fade(t) * Fade(1f - t);
        }));

        /// <summary>Smooth ramp over the first quarter.</summary>
        private static float Fade(float u)
        {
            // Smoothstep over u from 0 to 0.25: u = 0.125 gives t = 0.5 and a result of 0.5; u of
            // 0.25 or more gives 1.
            float t = Mathf.Clamp01(u / 0.25f);
            return t * t * (3f - 2f * t);
        }

        private static Sprite Make(int width, int height, Func<int, int, float> alpha)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // Pivot at the centre with 100 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
