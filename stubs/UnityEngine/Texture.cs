// Stand-in for the engine's textures and cameras: textures hold real RGBA pixels (row 0 at the bottom,
// as in the engine) and EncodeToPNG writes a real PNG. Nothing is rendered: whatever stands in for the
// game's renderer writes a RenderTexture's pixels itself.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        protected Color32[] m_pixels;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        protected void Allocate(int w, int h) { width = w; height = h; m_pixels = new Color32[Math.Max(0, w * h)]; }
    }

    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// In this stub the depth argument is ignored; Unity gives the render texture a depth
        /// buffer of that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }

        public static RenderTexture active { get; set; }

        /// <summary>The texture's pixels, written by what stands in for the renderer.</summary>
        public Color32[] pixels => m_pixels;
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here, so every texture holds 32-bit RGBA
        /// pixels and no mip levels, whereas Unity allocates the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Allocate(width, height); }

        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            // This stub throws when no RenderTexture is active, whereas Unity then reads from the
            // screen.
            if (src == null) throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx >= width || dy >= height) continue;
                    m_pixels[dy * width + dx] = src.pixels[sy * src.width + sx];
                }
        }

        /// <summary>
        /// Apply does nothing in this stub; Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
    }

    public static class ImageConversion
    {
        /// <summary>A PNG of the texture: 8-bit RGBA, top row first, zlib-compressed.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        z.WriteByte(c.r); z.WriteByte(c.g); z.WriteByte(c.b); z.WriteByte(c.a);
                    }
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, w); WriteBE(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = Crc(Crc(0xFFFFFFFF, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFF;
            var tail = new byte[4];
            WriteBE(tail, 0, (int)crc);
            s.Write(tail);
        }

        static uint Crc(uint crc, byte[] b, int off, int len)
        {
            for (int i = off; i < off + len; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        static void WriteBE(byte[] b, int off, int v)
        {
            b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16); b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v;
        }
    }

    public partial class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }
}
