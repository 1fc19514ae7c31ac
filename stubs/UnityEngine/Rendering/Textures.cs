// Stand-in for Unity's textures: Texture2D and Texture3D keep real pixels; RenderTextures and the screen are blank (black); nothing is drawn.
using System;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8_SRGB = 6, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, B8G8R8A8_SRGB = 57, B8G8R8A8_UNorm = 59 }
}

namespace UnityEngine
{
    using UnityEngine.Experimental.Rendering;

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public partial class Texture : Object
    {
        TextureWrapMode u, v, w;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get => u; set => u = v = w = value; }
        public TextureWrapMode wrapModeU { get => u; set => u = value; }

        internal static int StandInMips(bool mipChain, int size) => mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, size), 2)) + 1 : 1;

        /// <summary>A colour as a texture of this format keeps it (8-bit channels, no alpha in RGB24).</summary>
        internal static Color StandInStore(Color c, TextureFormat f)
        {
            if (f == TextureFormat.RGBAHalf || f == TextureFormat.RGBAFloat) return c;
            static float Q(float x) => (float)Math.Round(Math.Clamp(x, 0f, 1f) * 255f) / 255f;
            if (f == TextureFormat.Alpha8) return new Color(1f, 1f, 1f, Q(c.a));
            return new Color(Q(c.r), Q(c.g), Q(c.b), f == TextureFormat.RGB24 ? 1f : Q(c.a));
        }
    }

    public sealed partial class Texture2D : Texture
    {
        static Texture2D white;
        Color[] px;
        int mips;

        public TextureFormat format { get; private set; }
        public bool isReadable => true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public override int width { get => base.width; set => throw new NotSupportedException("Texture2D.width is read-only; use Reinitialize"); }
        public override int height { get => base.height; set => throw new NotSupportedException("Texture2D.height is read-only; use Reinitialize"); }

        public static Texture2D whiteTexture => white ??= Filled("UnityWhite", Color.white);

        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t.px, c);
            return t;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            base.width = width;
            base.height = height;
            this.format = format;
            mips = StandInMips(hasMipMap, Math.Max(width, height));
            px = new Color[width * height];
            Array.Fill(px, StandInStore(new Color(0f, 0f, 0f, 0f), format));
            return true;
        }

        public Color[] GetPixels() => (Color[])px.Clone();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: array is too small");
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture2D.SetPixels: block outside the texture");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    px[(y + j) * width + x + i] = StandInStore(colors[j * blockWidth + i], format);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a block of the active RenderTexture (or the screen) into this texture: both are blank, so the block turns black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            int sw = from != null ? from.width : Screen.width, sh = from != null ? from.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + w > sw || y0 + h > sh)
                Debug.LogError("Trying to read pixel out of bounds");
            var blank = StandInStore(Color.black, format);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = destX + i, y = destY + j;
                    if (x >= 0 && y >= 0 && x < width && y < height && x0 + i < sw && y0 + j < sh) px[y * width + x] = blank;
                }
        }

        internal Color[] StandInPixels => px;
    }

    public sealed partial class Texture3D : Texture
    {
        Color[] px;

        public int depth { get; }
        public TextureFormat format { get; }

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
            px = new Color[width * height * depth];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Texture3D.SetPixels: array is too small");
            for (int i = 0; i < px.Length; i++) px[i] = StandInStore(colors[i], format);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>A render target: nothing is drawn, so what it holds is blank.</summary>
    public partial class RenderTexture : Texture
    {
        bool created;

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; graphicsFormat = format;
        }

        public void Release() { created = false; }
    }
}
