// Stand-in for the Unity engine: Texture, Texture2D (pixels kept in memory; LoadImage decodes
// PNG and JPG data through StbImageSharp), RenderTexture and Sprite. Nothing is uploaded to a GPU
// or drawn.
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps one Color per pixel whatever its format. LoadImage and the SetPixel calls
    /// write that array, and Sprite only wraps a texture and a rect.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CursorMode { Auto, ForceSoftware }

    /// <summary>No pointer is drawn, so a cursor image has nowhere to go.</summary>
    public static class Cursor
    {
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        protected int m_Width, m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }

        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_White;
        Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored, so every format keeps full Color precision and
        /// no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            _pixels = new Color[width * height];
        }

        public bool isReadable { get; private set; } = true;

        /// <summary>A 4x4 white texture, as Unity's built-in one.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < s_White._pixels.Length; i++) s_White._pixels[i] = Color.white;
                }
                return s_White;
            }
        }

        // Pixels are stored row by row from the bottom-left corner, as Unity does.
        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped; Unity instead clamps or repeats them
            // according to the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors) => System.Array.Copy(colors, _pixels, Mathf.Min(colors.Length, _pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        /// <summary>
        /// Replaces the texture by the decoded PNG or JPG image and returns true; data it cannot
        /// decode leaves the texture as it was and returns false.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            if (img == null) return false;
            m_Width = img.Width;
            m_Height = img.Height;
            _pixels = new Color[m_Width * m_Height];
            // The image's rows run from the top, the texture's from the bottom.
            for (int y = 0; y < m_Height; y++)
                for (int x = 0; x < m_Width; x++)
                {
                    int i = ((m_Height - 1 - y) * m_Width + x) * 4;
                    _pixels[y * m_Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }

        public void Apply() { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only the flag changes: SetPixel, SetPixels and LoadImage still work afterward, while
            // Unity refuses pixel access on a texture that is no longer readable.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// readWrite is ignored.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(width, height, depth, format) { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // pivot, extrude and meshType are dropped and not kept on the sprite.
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }
}
