// Stand-in for the engine's textures, sprites, fonts, camera and log: Texture2D, Sprite, Font, Camera, Debug.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    // Pixels are kept bottom-up, index y * width + x.
    public class Texture2D : Object
    {
        readonly Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, and wrapMode is ignored;
        /// the engine repeats them when the mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        /// <summary>
        /// Does nothing in this stub; the engine uploads the changed pixels to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        // pivot is normalized (0..1) as given; the sprite reports it in pixels, like the engine.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size) };
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    // A perspective camera looking along its transform's forward axis.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        float Focal => Screen.height * 0.5f / MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = Focal / (p.z == 0f ? 1e-6f : p.z);
            return new Vector3(Screen.width * 0.5f + p.x * f, Screen.height * 0.5f + p.y * f, p.z);
        }

        internal Vector3 ScreenDirection(Vector2 screen) =>
            transform.rotation * new Vector3(screen.x - Screen.width * 0.5f, screen.y - Screen.height * 0.5f, Focal);
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("[Ausnahme] " + exception);
    }
}
