// Stand-in for UnityEngine's maths and value types (plain, not Unity's code).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Quaternion keeps only w, and Matrix4x4 stores its translation, rotation and scale as given
    /// instead of Unity's sixteen matrix entries.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Matrix4x4
    {
        public Vector3 translation, scale;
        public Quaternion rotation;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4 { translation = pos, rotation = q, scale = s };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        // Unity rounds halves to even, as .NET does by default.
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Ceil(float v) => (float)Math.Ceiling(v);
        public static float Floor(float v) => (float)Math.Floor(v);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        /// <summary>
        /// Format and mip chain are ignored, and no pixel storage exists.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Nothing is drawn here, so the pixels are only checked against the size.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("SetPixels: wrong number of pixels");
        }

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are dropped, and only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image's size from its PNG header; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity's LoadImage also reads JPG data, which gives false here.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }
}
