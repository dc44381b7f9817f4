// Stand-in part of UnityEngine.ImageConversion: PNG writing and reading (8-bit RGB/RGBA out; 8- and 16-bit grey, RGB, palette and alpha in, not interlaced).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class PngCodec
    {
        private static readonly uint[] crcTable = MakeCrcTable();

        // pixel(x, y) gives the texture's colour with y counted from the bottom; channels is 3 (RGB) or 4 (RGBA).
        public static byte[] Encode(int width, int height, int channels, Func<int, int, Color> pixel)
        {
            var raw = new byte[(width * channels + 1) * height];
            int at = 0;
            for (int row = 0; row < height; row++)
            {
                raw[at++] = 0; // filter: none
                for (int x = 0; x < width; x++)
                {
                    // PNG rows run top-down; texture rows run bottom-up.
                    Color c = pixel(x, height - 1 - row);
                    raw[at++] = ToByte(c.r); raw[at++] = ToByte(c.g); raw[at++] = ToByte(c.b);
                    if (channels == 4) raw[at++] = ToByte(c.a);
                }
            }
            byte[] compressed;
            using (var buffer = new MemoryStream())
            {
                using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, true)) zlib.Write(raw, 0, raw.Length);
                compressed = buffer.ToArray();
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            WriteInt(header, 0, width); WriteInt(header, 4, height);
            header[8] = 8; header[9] = (byte)(channels == 4 ? 6 : 2);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", compressed);
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // Gives the pixels bottom row first, or false when data is no PNG this reader handles.
        public static bool TryDecode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0; pixels = null;
            // Only PNG data is recognised here, so anything else gives false, whereas Unity's
            // ImageConversion.LoadImage also reads JPG.
            if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = ReadInt(data, at);
                string kind = Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (length < 0 || body + length > data.Length) return false;
                if (kind == "IHDR")
                {
                    width = ReadInt(data, body); height = ReadInt(data, body + 4);
                    depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12];
                }
                else if (kind == "PLTE") palette = Slice(data, body, length);
                else if (kind == "tRNS") transparency = Slice(data, body, length);
                else if (kind == "IDAT") idat.Write(data, body, length);
                else if (kind == "IEND") break;
                at = body + length + 4;
            }
            int samples = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (width <= 0 || height <= 0 || samples == 0 || interlace != 0) return false;
            if (type == 3 ? depth != 1 && depth != 2 && depth != 4 && depth != 8 : depth != 8 && depth != 16) return false;
            int bitsPerPixel = samples * depth, stride = (width * bitsPerPixel + 7) / 8, step = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * height];
            try
            {
                idat.Position = 0;
                using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0, n;
                while (read < raw.Length && (n = zlib.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }
            catch (InvalidDataException) { return false; }
            var previous = new byte[stride];
            var line = new byte[stride];
            pixels = new Color[width * height];
            for (int row = 0; row < height; row++)
            {
                int filter = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= step ? line[i - step] : 0, up = previous[i], corner = i >= step ? previous[i - step] : 0;
                    int add = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? Paeth(left, up, corner) : 0;
                    line[i] = (byte)(line[i] + add);
                }
                for (int x = 0; x < width; x++)
                    pixels[(height - 1 - row) * width + x] = Pixel(line, x, type, depth, samples, palette, transparency);
                (previous, line) = (line, previous);
            }
            return true;
        }

        private static Color Pixel(byte[] line, int x, int type, int depth, int samples, byte[] palette, byte[] transparency)
        {
            if (type == 3)
            {
                int index = (line[x * depth / 8] >> (8 - depth - x * depth % 8)) & ((1 << depth) - 1);
                float a = transparency != null && index < transparency.Length ? transparency[index] / 255f : 1;
                return palette != null && index * 3 + 2 < palette.Length
                    ? new Color(palette[index * 3] / 255f, palette[index * 3 + 1] / 255f, palette[index * 3 + 2] / 255f, a) : new Color(0, 0, 0, a);
            }
            var raw = new int[samples];
            var v = new float[samples];
            for (int s = 0; s < samples; s++)
            {
                raw[s] = depth == 16 ? line[(x * samples + s) * 2] << 8 | line[(x * samples + s) * 2 + 1] : line[x * samples + s];
                v[s] = raw[s] / (depth == 16 ? 65535f : 255f);
            }
            switch (type)
            {
                case 0: return new Color(v[0], v[0], v[0], Transparent(transparency, raw) ? 0 : 1);
                case 2: return new Color(v[0], v[1], v[2], Transparent(transparency, raw) ? 0 : 1);
                case 4: return new Color(v[0], v[0], v[0], v[1]);
                default: return new Color(v[0], v[1], v[2], v[3]);
            }
        }

        // A tRNS chunk of grey or RGB images names the one colour that is fully transparent.
        private static bool Transparent(byte[] key, int[] raw)
        {
            if (key == null || key.Length < raw.Length * 2) return false;
            for (int s = 0; s < raw.Length; s++)
                if ((key[s * 2] << 8 | key[s * 2 + 1]) != raw[s]) return false;
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void Chunk(Stream output, string kind, byte[] body)
        {
            var head = new byte[8];
            WriteInt(head, 0, body.Length);
            Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            output.Write(head, 0, 8);
            output.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (var b in body) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            WriteInt(tail, 0, (int)(crc ^ 0xFFFFFFFF));
            output.Write(tail, 0, 4);
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        internal static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255);
        private static byte[] Slice(byte[] data, int at, int length) { var part = new byte[length]; Array.Copy(data, at, part, 0, length); return part; }
        private static int ReadInt(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        private static void WriteInt(byte[] data, int at, int value)
        {
            data[at] = (byte)(value >> 24); data[at + 1] = (byte)(value >> 16); data[at + 2] = (byte)(value >> 8); data[at + 3] = (byte)value;
        }
    }
}
