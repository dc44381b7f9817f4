// Stand-in part of UnityEngine.ImageConversion: a baseline JPEG writer (YCbCr 4:4:4, the standard quantisation and Huffman tables scaled by quality).
using System;
using System.IO;

namespace UnityEngine
{
    internal static class JpegEncoder
    {
        private static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };

        private static readonly int[] LumaQuant =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };

        private static readonly int[] ChromaQuant =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        private static readonly byte[] DcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        private static readonly byte[] AcLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] AcLumaValues =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };
        private static readonly byte[] AcChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        private static readonly byte[] AcChromaValues =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };

        private static readonly double[,] Cosines = MakeCosines();

        // pixel(x, y) gives the texture's colour with y counted from the bottom.
        public static byte[] Encode(int width, int height, int quality, Func<int, int, Color> pixel)
        {
            quality = Math.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            int[] lumaTable = Scaled(LumaQuant, scale), chromaTable = Scaled(ChromaQuant, scale);
            var dcLuma = Codes(DcLumaBits, DcValues); var acLuma = Codes(AcLumaBits, AcLumaValues);
            var dcChroma = Codes(DcChromaBits, DcValues); var acChroma = Codes(AcChromaBits, AcChromaValues);

            var output = new MemoryStream();
            output.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            // Quantisation tables, written in zig-zag order.
            output.Write(new byte[] { 0xFF, 0xDB, 0, 132 });
            output.WriteByte(0); foreach (int k in ZigZag) output.WriteByte((byte)lumaTable[k]);
            output.WriteByte(1); foreach (int k in ZigZag) output.WriteByte((byte)chromaTable[k]);
            output.Write(new byte[] { 0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            int tableLength = 2 + 4 * 17 + DcValues.Length * 2 + AcLumaValues.Length + AcChromaValues.Length;
            output.Write(new byte[] { 0xFF, 0xC4, (byte)(tableLength >> 8), (byte)tableLength });
            Table(output, 0x00, DcLumaBits, DcValues); Table(output, 0x10, AcLumaBits, AcLumaValues);
            Table(output, 0x01, DcChromaBits, DcValues); Table(output, 0x11, AcChromaBits, AcChromaValues);
            output.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });

            var bits = new BitWriter(output);
            var y = new double[64]; var cb = new double[64]; var cr = new double[64];
            int lastY = 0, lastCb = 0, lastCr = 0;
            for (int top = 0; top < height; top += 8)
                for (int left = 0; left < width; left += 8)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        // Blocks past the edge repeat the last row and column; JPEG rows run top-down.
                        int px = Math.Min(left + i % 8, width - 1), py = Math.Min(top + i / 8, height - 1);
                        Color c = pixel(px, height - 1 - py);
                        double r = PngCodec.ToByte(c.r), g = PngCodec.ToByte(c.g), b = PngCodec.ToByte(c.b);
                        y[i] = .299 * r + .587 * g + .114 * b - 128;
                        cb[i] = -.168736 * r - .331264 * g + .5 * b;
                        cr[i] = .5 * r - .418688 * g - .081312 * b;
                    }
                    lastY = Block(bits, y, lumaTable, lastY, dcLuma, acLuma);
                    lastCb = Block(bits, cb, chromaTable, lastCb, dcChroma, acChroma);
                    lastCr = Block(bits, cr, chromaTable, lastCr, dcChroma, acChroma);
                }
            bits.Flush();
            output.Write(new byte[] { 0xFF, 0xD9 });
            return output.ToArray();
        }

        // Transforms, quantises and codes one 8x8 block; gives its DC value for the next block.
        private static int Block(BitWriter bits, double[] samples, int[] table, int lastDc, (int code, int length)[] dc, (int code, int length)[] ac)
        {
            // The 2-D transform runs as two passes of the 1-D one: along rows, then along columns.
            var rows = new double[64];
            for (int yy = 0; yy < 8; yy++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int xx = 0; xx < 8; xx++) sum += samples[yy * 8 + xx] * Cosines[xx, u];
                    rows[yy * 8 + u] = sum;
                }
            var quantised = new int[64];
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int yy = 0; yy < 8; yy++) sum += rows[yy * 8 + u] * Cosines[yy, v];
                    double cu = u == 0 ? Math.Sqrt(.5) : 1, cv = v == 0 ? Math.Sqrt(.5) : 1;
                    quantised[v * 8 + u] = (int)Math.Round(sum * cu * cv / 4 / table[v * 8 + u]);
                }
            int diff = quantised[0] - lastDc;
            int size = Magnitude(diff);
            bits.Write(dc[size]);
            if (size > 0) bits.Write(Amplitude(diff, size), size);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int value = quantised[ZigZag[k]];
                if (value == 0) { run++; continue; }
                for (; run > 15; run -= 16) bits.Write(ac[0xF0]);
                int s = Magnitude(value);
                bits.Write(ac[run << 4 | s]);
                bits.Write(Amplitude(value, s), s);
                run = 0;
            }
            if (run > 0) bits.Write(ac[0x00]);
            return quantised[0];
        }

        private static int Magnitude(int value)
        {
            int size = 0;
            for (int a = Math.Abs(value); a > 0; a >>= 1) size++;
            return size;
        }

        private static int Amplitude(int value, int size) => value >= 0 ? value : value + (1 << size) - 1;

        private static int[] Scaled(int[] table, int scale)
        {
            var result = new int[64];
            for (int i = 0; i < 64; i++) result[i] = Math.Clamp((table[i] * scale + 50) / 100, 1, 255);
            return result;
        }

        // Canonical Huffman codes from the count of codes of each length.
        private static (int, int)[] Codes(byte[] counts, byte[] values)
        {
            var codes = new (int, int)[256];
            int code = 0, at = 0;
            for (int length = 1; length <= 16; length++)
            {
                for (int i = 0; i < counts[length - 1]; i++) codes[values[at++]] = (code++, length);
                code <<= 1;
            }
            return codes;
        }

        private static void Table(Stream output, byte kind, byte[] counts, byte[] values)
        {
            output.WriteByte(kind);
            output.Write(counts, 0, 16);
            output.Write(values, 0, values.Length);
        }

        private static double[,] MakeCosines()
        {
            var table = new double[8, 8];
            for (int x = 0; x < 8; x++)
                for (int u = 0; u < 8; u++) table[x, u] = Math.Cos((2 * x + 1) * u * Math.PI / 16);
            return table;
        }

        // Writes codes most significant bit first, with a zero byte stuffed after every 0xFF.
        private sealed class BitWriter
        {
            private readonly Stream output;
            private int buffer, count;
            public BitWriter(Stream output) { this.output = output; }
            public void Write((int code, int length) entry) { Write(entry.code, entry.length); }
            public void Write(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    buffer = buffer << 1 | (value >> i & 1);
                    if (++count == 8) Emit();
                }
            }
            public void Flush() { while (count != 0) { buffer = buffer << 1 | 1; if (++count == 8) Emit(); } }
            private void Emit()
            {
                output.WriteByte((byte)buffer);
                if ((byte)buffer == 0xFF) output.WriteByte(0);
                buffer = 0; count = 0;
            }
        }
    }
}
