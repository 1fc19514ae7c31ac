// Stand-in for Unity's ImageConversion: a real PNG encoder and decoder (8-bit RGB/RGBA) and a baseline JPEG encoder, written for the stand-in.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        /// <summary>The texture as a PNG: RGB for RGB24, RGBA otherwise, rows from the top as PNG stores them.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int ch = tex.format == TextureFormat.RGB24 ? 3 : 4, w = tex.width, h = tex.height;
            var px = tex.StandInPixels;
            var raw = new byte[w * h * ch];
            static byte B(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x];
                    int o = (y * w + x) * ch;
                    raw[o] = B(c.r); raw[o + 1] = B(c.g); raw[o + 2] = B(c.b);
                    if (ch == 4) raw[o + 3] = B(c.a);
                }
            return StandInPng(raw, w, h, ch);
        }

        /// <summary>A PNG of top-down 8-bit pixel rows with 3 (RGB) or 4 (RGBA) channels.</summary>
        internal static byte[] StandInPng(byte[] raw, int w, int h, int channels)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = (byte)(channels == 4 ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                int stride = w * channels;
                for (int y = 0; y < h; y++)
                {
                    zs.WriteByte(0);
                    zs.Write(raw, y * stride, stride);
                }
            }
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BE(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static uint[] crcTable;

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            BE(len, 0, data.Length);
            s.Write(len);
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            data.CopyTo(body, 4);
            s.Write(body);
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in body) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BE(tail, 0, (int)(crc ^ 0xFFFFFFFFu));
            s.Write(tail);
        }

        /// <summary>A baseline JPEG (4:4:4) of 8-bit pixels given bottom row first, as Unity's textures lay them out.</summary>
        public static byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            var bytes = array as byte[] ?? throw new ArgumentException("EncodeArrayToJPG takes a byte array");
            int w = (int)width, h = (int)height;
            int bpp = format == GraphicsFormat.R8G8B8_SRGB ? 3 : 4;
            bool bgr = format == GraphicsFormat.B8G8R8A8_SRGB || format == GraphicsFormat.B8G8R8A8_UNorm;
            int stride = rowBytes == 0 ? w * bpp : (int)rowBytes;
            return new Jpeg().Encode(bytes, w, h, bpp, stride, bgr, Math.Clamp(quality, 1, 100));
        }

        sealed class Jpeg
        {
            static readonly int[] LumaQ = {
                16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56,
                14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
                49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
            static readonly int[] ChromaTop = { 17, 18, 24, 47, 18, 21, 26, 66, 24, 26, 56, 99, 47, 66, 99, 99 };

            readonly MemoryStream o = new MemoryStream();
            readonly int[] zz = new int[64];
            readonly int[][] q = { new int[64], new int[64] };
            readonly int[] acSymbols = new int[162];
            readonly int[] acCode = new int[256];
            int bitBuf, bitCount;

            // Huffman tables of the stand-in's own: DC categories 0..11 as 4-bit codes, the 162 AC symbols as 8-bit codes.
            public byte[] Encode(byte[] px, int w, int h, int bpp, int stride, bool bgr, int quality)
            {
                for (int k = 0, s = 0; s < 15; s++)
                    for (int i = 0; i <= s; i++)
                    {
                        int r = s % 2 == 0 ? s - i : i, c = s - r;
                        if (r < 8 && c < 8) zz[k++] = r * 8 + c;
                    }
                int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
                for (int i = 0; i < 64; i++)
                {
                    int r = i / 8, c = i % 8;
                    int chroma = r < 4 && c < 4 ? ChromaTop[r * 4 + c] : 99;
                    q[0][i] = Math.Clamp((LumaQ[i] * scale + 50) / 100, 1, 255);
                    q[1][i] = Math.Clamp((chroma * scale + 50) / 100, 1, 255);
                }
                acSymbols[0] = 0x00; acSymbols[1] = 0xF0;
                for (int r = 0, n = 2; r < 16; r++)
                    for (int s = 1; s <= 10; s++) acSymbols[n++] = (r << 4) | s;
                for (int i = 0; i < 162; i++) acCode[acSymbols[i]] = i;

                Marker(0xD8);
                Segment(0xE0, new byte[] { 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
                for (int t = 0; t < 2; t++)
                {
                    var d = new byte[65];
                    d[0] = (byte)t;
                    for (int k = 0; k < 64; k++) d[1 + k] = (byte)q[t][zz[k]];
                    Segment(0xDB, d);
                }
                Segment(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
                for (int t = 0; t < 2; t++)
                {
                    var dc = new byte[1 + 16 + 12];
                    dc[0] = (byte)t; dc[1 + 3] = 12;
                    for (int i = 0; i < 12; i++) dc[17 + i] = (byte)i;
                    Segment(0xC4, dc);
                    var ac = new byte[1 + 16 + 162];
                    ac[0] = (byte)(0x10 | t); ac[1 + 7] = 162;
                    for (int i = 0; i < 162; i++) ac[17 + i] = (byte)acSymbols[i];
                    Segment(0xC4, ac);
                }
                Segment(0xDA, new byte[] { 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });

                var block = new float[3][];
                for (int i = 0; i < 3; i++) block[i] = new float[64];
                var prevDc = new int[3];
                for (int by = 0; by < h; by += 8)
                    for (int bx = 0; bx < w; bx += 8)
                    {
                        for (int y = 0; y < 8; y++)
                            for (int x = 0; x < 8; x++)
                            {
                                int sx = Math.Min(bx + x, w - 1), sy = h - 1 - Math.Min(by + y, h - 1);
                                int at = sy * stride + sx * bpp;
                                float R = px[bgr ? at + 2 : at], G = px[at + 1], B = px[bgr ? at : at + 2];
                                block[0][y * 8 + x] = 0.299f * R + 0.587f * G + 0.114f * B - 128f;
                                block[1][y * 8 + x] = -0.168736f * R - 0.331264f * G + 0.5f * B;
                                block[2][y * 8 + x] = 0.5f * R - 0.418688f * G - 0.081312f * B;
                            }
                        for (int c = 0; c < 3; c++) Block(block[c], q[c == 0 ? 0 : 1], ref prevDc[c]);
                    }
                while (bitCount % 8 != 0) Bits(1, 1);
                Marker(0xD9);
                return o.ToArray();
            }

            static readonly double[] Cos = MakeCos();

            static double[] MakeCos()
            {
                var c = new double[64];
                for (int u = 0; u < 8; u++)
                    for (int x = 0; x < 8; x++)
                        c[u * 8 + x] = (u == 0 ? Math.Sqrt(0.125) : 0.5) * Math.Cos((2 * x + 1) * u * Math.PI / 16);
                return c;
            }

            void Block(float[] f, int[] quant, ref int prevDc)
            {
                var coef = new int[64];
                if (Array.TrueForAll(f, x => x == f[0]))   // a plain block (a blank frame is all of them) has only its DC term
                    coef[0] = (int)Math.Round(8.0 * f[0] / quant[0]);
                else
                {
                    var rows = new double[64];
                    for (int y = 0; y < 8; y++)
                        for (int u = 0; u < 8; u++)
                        {
                            double sum = 0;
                            for (int x = 0; x < 8; x++) sum += f[y * 8 + x] * Cos[u * 8 + x];
                            rows[y * 8 + u] = sum;
                        }
                    for (int v = 0; v < 8; v++)
                        for (int u = 0; u < 8; u++)
                        {
                            double sum = 0;
                            for (int y = 0; y < 8; y++) sum += rows[y * 8 + u] * Cos[v * 8 + y];
                            coef[v * 8 + u] = (int)Math.Round(sum / quant[v * 8 + u]);
                        }
                }
                int diff = coef[0] - prevDc;
                prevDc = coef[0];
                int cat = Category(diff);
                Bits(cat, 4);
                if (cat > 0) Bits(Amplitude(diff, cat), cat);
                int run = 0;
                for (int k = 1; k < 64; k++)
                {
                    int a = coef[zz[k]];
                    if (a == 0) { run++; continue; }
                    while (run > 15) { Bits(acCode[0xF0], 8); run -= 16; }
                    int s = Category(a);
                    Bits(acCode[(run << 4) | s], 8);
                    Bits(Amplitude(a, s), s);
                    run = 0;
                }
                if (run > 0) Bits(acCode[0x00], 8);
            }

            static int Category(int v) { v = Math.Abs(v); int n = 0; while (v > 0) { n++; v >>= 1; } return n; }
            static int Amplitude(int v, int cat) => v >= 0 ? v : v + (1 << cat) - 1;

            void Bits(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    bitBuf = (bitBuf << 1) | ((value >> i) & 1);
                    if (++bitCount % 8 == 0)
                    {
                        o.WriteByte((byte)bitBuf);
                        if ((byte)bitBuf == 0xFF) o.WriteByte(0);
                        bitBuf = 0;
                    }
                }
            }

            void Marker(int m) { o.WriteByte(0xFF); o.WriteByte((byte)m); }

            void Segment(int m, byte[] data)
            {
                Marker(m);
                o.WriteByte((byte)((data.Length + 2) >> 8)); o.WriteByte((byte)(data.Length + 2));
                o.Write(data);
            }
        }
    }
}
