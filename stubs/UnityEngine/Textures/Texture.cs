// Stand-in for UnityEngine.Texture, Texture2D (a real CPU pixel buffer) and the texture enums.
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        YUY2 = 21,
        RGB9e5Float = 22,
        BC4 = 26,
        BC5 = 27,
        BC6H = 24,
        BC7 = 25,
        DXT1Crunched = 28,
        DXT5Crunched = 29,
        ETC_RGB4 = 34,
        EAC_R = 41,
        ETC2_RGB = 45,
        ETC2_RGBA8 = 47,
        ASTC_4x4 = 48,
        RG16 = 62,
        R8 = 63,
        RG32 = 72,
        RGB48 = 73,
        RGBA64 = 74,
    }

    public class Texture : Object
    {
        private FilterMode m_FilterMode = FilterMode.Bilinear;
        private TextureWrapMode m_WrapModeU = TextureWrapMode.Repeat;
        private TextureWrapMode m_WrapModeV = TextureWrapMode.Repeat;

        private protected int m_Width;
        private protected int m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }

        public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }

        public TextureWrapMode wrapMode
        {
            get => m_WrapModeU;
            set { m_WrapModeU = value; m_WrapModeV = value; wrapModeW = value; }
        }

        internal TextureWrapMode wrapModeU { get => m_WrapModeU; set => m_WrapModeU = value; }
        internal TextureWrapMode wrapModeV { get => m_WrapModeV; set => m_WrapModeV = value; }
        internal TextureWrapMode wrapModeW { get; set; } = TextureWrapMode.Repeat;
        public virtual bool isReadable => false;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;
        private TextureFormat m_Format;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        /// <summary>
        /// mipChain is accepted but ignored, so only the top level is kept; Unity allocates a mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            m_Format = textureFormat;
            this.linear = linear;
            Allocate(width, height);
        }

        private void Allocate(int w, int h)
        {
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color[w * h];
        }

        public override int width { get => m_Width; set => throw new NotSupportedException("Texture2D.width is read-only; use Reinitialize."); }
        public override int height { get => m_Height; set => throw new NotSupportedException("Texture2D.height is read-only; use Reinitialize."); }

        internal TextureFormat format => m_Format;
        internal bool linear { get; }
        public override bool isReadable => m_Readable;

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        // Stores a colour the way the texture's format keeps it (8-bit channels are quantised; RGB formats have no alpha).
        private Color Store(Color c)
        {
            // The half formats keep full float precision here, and formats with no case, such as
            // R16 or RGBA64, are cut to 8 bits per channel; Unity stores each format at its own
            // precision.
            switch (m_Format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    return Quantize(c);
                case TextureFormat.RGB24:
                    c = Quantize(c);
                    c.a = 1f;
                    return c;
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, Color32.ToByte(c.a) / 255f);
                case TextureFormat.R8:
                    return new Color(Color32.ToByte(c.r) / 255f, 0f, 0f, 1f);
                case TextureFormat.RG16:
                    return new Color(Color32.ToByte(c.r) / 255f, Color32.ToByte(c.g) / 255f, 0f, 1f);
                case TextureFormat.RFloat:
                case TextureFormat.RHalf:
                    return new Color(c.r, 0f, 0f, 1f);
                case TextureFormat.RGFloat:
                case TextureFormat.RGHalf:
                    return new Color(c.r, c.g, 0f, 1f);
                case TextureFormat.RGBAFloat:
                case TextureFormat.RGBAHalf:
                    return c;
                default:
                    return Quantize(c);
            }
        }

        private static Color Quantize(Color c) => (Color)(Color32)c;

        private static int WrapIndex(int i, int size, TextureWrapMode mode)
        {
            if (size <= 0) return 0;
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    i %= size;
                    return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    i %= period;
                    if (i < 0) i += period;
                    return i < size ? i : period - 1 - i;
                }
                case TextureWrapMode.MirrorOnce:
                    if (i < 0) i = -i - 1;
                    return Math.Min(i, size - 1);
                default:
                    return i < 0 ? 0 : i >= size ? size - 1 : i;
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            x = WrapIndex(x, m_Width, wrapModeU);
            y = WrapIndex(y, m_Height, wrapModeV);
            return m_Pixels[y * m_Width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (m_Width == 0 || m_Height == 0) return;
            x = WrapIndex(x, m_Width, wrapModeU);
            y = WrapIndex(y, m_Height, wrapModeV);
            m_Pixels[y * m_Width + x] = Store(color);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(m_Pixels, (y + row) * m_Width + x, result, row * blockWidth, blockWidth);
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);

        internal void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height.", nameof(colors));
            for (int row = 0; row < blockHeight; row++)
            {
                int dst = (y + row) * m_Width + x, src = row * blockWidth;
                for (int col = 0; col < blockWidth; col++) m_Pixels[dst + col] = Store(colors[src + col]);
            }
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        /// <summary>
        /// miplevel is ignored and the top level is always returned; Unity returns the pixels of
        /// the requested mip level.
        /// </summary>
        internal Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);

        internal void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            SetPixels(x, y, blockWidth, blockHeight, Array.ConvertAll(colors, c => (Color)c));
        }

        private void CheckBlock(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
                throw new UnityException($"Texture rectangle is out of bounds ({x}, {y}, {blockWidth}, {blockHeight} in {m_Width}x{m_Height}).");
        }

        /// <summary>Uploads to the GPU in Unity; here the CPU buffer is the texture, so only readability changes.</summary>
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_Readable = false;
        }
        /// <summary>
        /// Does nothing here, so the texture keeps its pixels; Unity copies the source rectangle of
        /// the active render target into the texture at destX, destY.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        // Direct buffer access for ImageConversion (rows from the bottom, as Unity stores them).
        internal Color[] Buffer => m_Pixels;
    }
}
