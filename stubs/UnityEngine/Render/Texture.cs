// Stand-in for the Unity engine: textures, written from the game's calls. A Texture2D really holds its pixels
// (so the game can paint, read and save them); render textures hold only their settings and a clear colour.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        protected int width_, height_;

        public virtual int width { get => width_; set => width_ = value; }
        public virtual int height { get => height_; set => height_ = value; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
    }

    public sealed partial class Texture2D : Texture
    {
        private Color[] pixels;
        private readonly bool mipChain;
        private static Texture2D white, black;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The linear argument is ignored, so no texture here records a colour space; Unity uses it
        /// to mark the texture as linear rather than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            width_ = Mathf.Max(1, width);
            height_ = Mathf.Max(1, height);
            format = textureFormat;
            this.mipChain = mipChain;
            pixels = new Color[width_ * height_];
            Color blank = Stored(new Color(0f, 0f, 0f, 0f));
            for (int i = 0; i < pixels.Length; i++) pixels[i] = blank;
        }

        public override int width { get => width_; set => throw new NotSupportedException("Texture2D size is fixed; use Reinitialize."); }
        public override int height { get => height_; set => throw new NotSupportedException("Texture2D size is fixed; use Reinitialize."); }
        /// <summary>
        /// Every Texture2D here reports readable, even after Apply with makeNoLongerReadable or
        /// LoadImage with markNonReadable set to true; in Unity both leave the texture unreadable
        /// from script.
        /// </summary>
        public override bool isReadable => true;

        public override int mipmapCount
        {
            get
            {
                if (!mipChain) return 1;
                int count = 1, size = Mathf.Max(width_, height_);
                while (size > 1) { size >>= 1; count++; }
                return count;
            }
        }

        public static Texture2D whiteTexture => white != null ? white : white = Solid("UnityWhite", new Color(1f, 1f, 1f, 1f));
        public static Texture2D blackTexture => black != null ? black : black = Solid("UnityBlack", new Color(0f, 0f, 0f, 1f));

        private static Texture2D Solid(string textureName, Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = textureName };
            for (int i = 0; i < texture.pixels.Length; i++) texture.pixels[i] = color;
            return texture;
        }

        private Color Stored(Color color) => format == TextureFormat.RGB24 ? new Color(color.r, color.g, color.b, 1f) : color;

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range coordinates are dropped here, whereas Unity clamps or repeats them by
            // the wrap mode, as GetPixel below does.
            if (x < 0 || y < 0 || x >= width_ || y >= height_) return;
            pixels[y * width_ + x] = Stored(color);
        }

        public Color GetPixel(int x, int y)
        {
            x = Wrap(x, width_);
            y = Wrap(y, height_);
            return pixels[y * width_ + x];
        }

        private int Wrap(int value, int size) =>
            wrapMode == TextureWrapMode.Repeat ? ((value % size) + size) % size : Mathf.Clamp(value, 0, size - 1);

        // u, v in 0..1 over the texture, sampled between the four nearest texel centres.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width_ - 0.5f, y = v * height_ - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width_, height_, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int row = 0; row < blockHeight; row++)
                for (int column = 0; column < blockWidth; column++)
                    SetPixel(x + column, y + row, colors[row * blockWidth + column]);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = ToBytes(pixels[i]);
            return result;
        }

        private static Color32 ToBytes(Color c) =>
            new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));

        /// <summary>
        /// These bodies are empty: pixels set here are already what GetPixel and EncodeToPNG read,
        /// and no mip levels are built. Unity uploads the changes to the GPU and can regenerate the
        /// mipmaps.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipChain);

        public bool Reinitialize(int width, int height, TextureFormat textureFormat, bool hasMipMap)
        {
            width_ = Mathf.Max(1, width);
            height_ = Mathf.Max(1, height);
            format = textureFormat;
            pixels = new Color[width_ * height_];
            return true;
        }

        // Copies from the active render texture, which holds only the colour it was last cleared to.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture this fills opaque black, whereas Unity reads from the
            // screen.
            Color fill = RenderTexture.active != null ? RenderTexture.active.clearColor : new Color(0f, 0f, 0f, 1f);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int row = 0; row < h; row++)
                for (int column = 0; column < w; column++)
                    SetPixel(destX + column, destY + row, fill);
        }

        // An 8-bit RGBA (or RGB for RGB24) PNG, rows from the top as PNG stores them.
        public byte[] EncodeToPNG()
        {
            bool alpha = format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width_ * channels + 1) * height_];
            int o = 0;
            for (int y = height_ - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < width_; x++)
                {
                    Color32 c = ToBytes(pixels[y * width_ + x]);
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            return Png.Encode(width_, height_, alpha ? (byte)6 : (byte)2, raw);
        }

        // Reads an 8-bit, non-interlaced PNG (grey, grey+alpha, RGB or RGBA) into this texture.
        internal bool LoadPng(byte[] data)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] topDown)) return false;
            Reinitialize(w, h, TextureFormat.RGBA32, mipChain);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = topDown[(h - 1 - y) * w + x];
                    pixels[y * w + x] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only PNG data is read here, and only 8-bit, non-interlaced images. JPG and other input
        /// give false before the texture is resized, while Unity also decodes JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture != null && data != null && texture.LoadPng(data);
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable) => LoadImage(texture, data);
    }

    // The minimal PNG chunk format: signature, IHDR, one zlib IDAT, IEND.
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        internal static byte[] Encode(int width, int height, byte colorType, byte[] filteredRows)
        {
            using var output = new MemoryStream();
            output.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = colorType;
            WriteChunk(output, "IHDR", header);
            using (var compressed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true)) zlib.Write(filteredRows, 0, filteredRows.Length);
                WriteChunk(output, "IDAT", compressed.ToArray());
            }
            WriteChunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] topDown)
        {
            width = height = 0;
            topDown = null;
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int colorType = -1, bitDepth = 0, interlace = 0;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int length = (int)ReadBigEndian(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (body + length > data.Length) return false;
                if (type == "IHDR")
                {
                    width = (int)ReadBigEndian(data, body);
                    height = (int)ReadBigEndian(data, body + 4);
                    bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "IDAT") idat.Write(data, body, length);
                else if (type == "IEND") break;
                p = body + length + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || bitDepth != 8 || interlace != 0 || width <= 0 || height <= 0) return false;

            byte[] raw;
            idat.Position = 0;
            using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
            using (var inflated = new MemoryStream())
            {
                zlib.CopyTo(inflated);
                raw = inflated.ToArray();
            }
            int stride = width * channels;
            if (raw.Length < (stride + 1) * height) return false;
            var previous = new byte[stride];
            var row = new byte[stride];
            topDown = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? row[i - channels] : 0, up = previous[i], upLeft = i >= channels ? previous[i - channels] : 0;
                    int predictor = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0,
                    };
                    row[i] = (byte)(row[i] + predictor);
                }
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    topDown[y * width + x] = channels switch
                    {
                        1 => new Color32(row[i], row[i], row[i], 255),
                        2 => new Color32(row[i], row[i], row[i], row[i + 1]),
                        3 => new Color32(row[i], row[i + 1], row[i + 2], 255),
                        _ => new Color32(row[i], row[i + 1], row[i + 2], row[i + 3]),
                    };
                }
                (previous, row) = (row, previous);
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream output, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            output.Write(head, 0, 8);
            output.Write(body, 0, body.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc);
            output.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte[] bytes, int start, int count)
        {
            if (crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            for (int i = start; i < start + count; i++) crc = crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
        }

        private static uint ReadBigEndian(byte[] buffer, int offset) =>
            (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
    }
}
