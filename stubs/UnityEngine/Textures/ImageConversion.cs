// Stand-in for UnityEngine.ImageConversion: Texture2D to and from PNG (a real encoder and decoder over System.IO.Compression.ZLibStream).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!tex.isReadable) throw new ArgumentException($"Texture '{tex.name}' is not readable.");
            int w = tex.width, h = tex.height;
            bool rgb = tex.format == TextureFormat.RGB24;
            int channels = rgb ? 3 : 4;
            Color[] pixels = tex.Buffer;

            // Scanlines top row first (Unity keeps the bottom row first), each with filter type 0.
            var raw = new byte[(w * channels + 1) * h];
            int o = 0;
            for (int row = h - 1; row >= 0; row--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[row * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (!rgb) raw[o++] = c.a;
                }
            }

            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }

            using var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8;
            ihdr[9] = (byte)(rgb ? 2 : 6);
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", compressed);
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint ReadBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            var crc = new byte[4];
            WriteBE(crc, 0, Crc32(body));
            s.Write(crc, 0, 4);
        }

        private static uint[] s_CrcTable;

        private static uint Crc32(byte[] data)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        private static bool DecodePng(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;

            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadBE(data, body);
                        height = (int)ReadBE(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Buffer.BlockCopy(data, body, palette, 0, len);
                        break;
                    case "tRNS":
                        trns = new byte[len];
                        Buffer.BlockCopy(data, body, trns, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(data, body, len);
                        break;
                }
                if (type == "IEND") break;
                p = body + len + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0) return false;

            int samples = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (samples == 0 || (colorType == 3 && palette == null)) return false;
            int bitsPerPixel = samples * bitDepth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            int stride = (width * bitsPerPixel + 7) / 8;

            byte[] raw;
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                z.CopyTo(outMs);
                raw = outMs.ToArray();
            }
            if (raw.Length < (stride + 1) * height) return false;

            var cur = new byte[stride];
            var prev = new byte[stride];
            pixels = new Color[width * height];
            int maxSample = (1 << Math.Min(bitDepth, 8)) - 1;
            for (int row = 0; row < height; row++)
            {
                int at = row * (stride + 1);
                byte filter = raw[at];
                Buffer.BlockCopy(raw, at + 1, cur, 0, stride);
                Unfilter(filter, cur, prev, bpp);
                int dstRow = height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    float Sample(int index)
                    {
                        if (bitDepth == 16) return ((cur[index * 2] << 8) | cur[index * 2 + 1]) / 65535f;
                        if (bitDepth == 8) return cur[index] / 255f;
                        int bit = index * bitDepth;
                        int v = (cur[bit >> 3] >> (8 - bitDepth - (bit & 7))) & maxSample;
                        return v / (float)maxSample;
                    }
                    int RawIndex(int index)
                    {
                        if (bitDepth == 8) return cur[index];
                        int bit = index * bitDepth;
                        return (cur[bit >> 3] >> (8 - bitDepth - (bit & 7))) & maxSample;
                    }

                    Color c;
                    int s0 = x * samples;
                    switch (colorType)
                    {
                        case 0:
                        {
                            float g = Sample(s0);
                            c = new Color(g, g, g, 1f);
                            break;
                        }
                        case 2:
                            c = new Color(Sample(s0), Sample(s0 + 1), Sample(s0 + 2), 1f);
                            break;
                        case 3:
                        {
                            int idx = RawIndex(x);
                            if (idx * 3 + 2 >= palette.Length) return false;
                            float a = trns != null && idx < trns.Length ? trns[idx] / 255f : 1f;
                            c = new Color(palette[idx * 3] / 255f, palette[idx * 3 + 1] / 255f, palette[idx * 3 + 2] / 255f, a);
                            break;
                        }
                        case 4:
                        {
                            float g = Sample(s0);
                            c = new Color(g, g, g, Sample(s0 + 1));
                            break;
                        }
                        default:
                            c = new Color(Sample(s0), Sample(s0 + 1), Sample(s0 + 2), Sample(s0 + 3));
                            break;
                    }
                    pixels[dstRow * width + x] = (Color)(Color32)c;
                }
                (cur, prev) = (prev, cur);
            }
            return true;
        }

        private static void Unfilter(byte filter, byte[] cur, byte[] prev, int bpp)
        {
            int n = cur.Length;
            switch (filter)
            {
                case 0:
                    break;
                case 1:
                    for (int i = bpp; i < n; i++) cur[i] = (byte)(cur[i] + cur[i - bpp]);
                    break;
                case 2:
                    for (int i = 0; i < n; i++) cur[i] = (byte)(cur[i] + prev[i]);
                    break;
                case 3:
                    for (int i = 0; i < n; i++) cur[i] = (byte)(cur[i] + (((i >= bpp ? cur[i - bpp] : 0) + prev[i]) >> 1));
                    break;
                case 4:
                    for (int i = 0; i < n; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        int pred = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                        cur[i] = (byte)(cur[i] + pred);
                    }
                    break;
                default:
                    throw new InvalidDataException("Unknown PNG filter type " + filter + ".");
            }
        }
    }
}
