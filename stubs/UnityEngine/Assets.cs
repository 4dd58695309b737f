// Stand-in for Unity: textures, sprites and audio clips. Art and sound are blank placeholders that
// keep the values set on them.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;


        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }
        static Texture2D s_White;
        public static Texture2D whiteTexture => s_White ??= Filled(Color.white);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(FillArray(c, 16)); return t; }
        static Color[] FillArray(Color c, int n) { var a = new Color[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }

        /// <summary>
        /// An array of any other length, or null, is silently ignored in this stub; Unity throws
        /// when the array is shorter than the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { if (colors != null && colors.Length == m_Pixels.Length) Array.Copy(colors, m_Pixels, colors.Length); }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>
        /// Holds the normalized pivot passed to Create, while Unity's Sprite.pivot is measured in
        /// pixels within the sprite's rect.
        /// </summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((0.5f - pivot.x) * rect.width / pixelsPerUnit, (0.5f - pivot.y) * rect.height / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = lengthSamples / (float)frequency };
    }
}
