// Stand-in of UnityEngine.Texture2D: CPU pixels stored at the format's precision, sampled, read from the active render texture, and encoded or decoded by ImageConversion.
using System;

namespace UnityEngine
{
    public sealed partial class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;
        private bool mipChain;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.mipChain = mipChain;
            Resize(width, height, textureFormat);
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color(1, 1, 1, 1);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[Address(y, height, wrapModeV) * width + Address(x, width, wrapModeU)] = Store(color);
        }

        public Color GetPixel(int x, int y) => pixels[Address(y, height, wrapModeV) * width + Address(x, width, wrapModeU)];

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: the array has " + colors.Length + " colours for " + pixels.Length + " pixels.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: the array has " + colors.Length + " colours for " + pixels.Length + " pixels.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i]);
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        // Bilinear sampling at pixel centres, wrapped or clamped as the texture's wrap modes say.
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - .5f, fy = v * height - .5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Mix(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), b = Mix(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Mix(a, b, ty);
        }

        // Pixels of the active render texture (blank when none was cleared or drawn) come in at
        // destX, destY; rows count from the bottom, as in Unity.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = Store(from != null ? from.Read((int)source.x + x, (int)source.y + y) : default);
                }
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Used by ImageConversion.LoadImage: the texture takes the image's size and format.
        internal void Resize(int width, int height, TextureFormat textureFormat)
        {
            base.width = width; base.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
            mipmapCount = mipChain ? FullChain(width, height) : 1;
        }

        // Keeps a colour at the precision of the format: 8-bit channels, no alpha in RGB24,
        // half floats in RGBAHalf.
        private Color Store(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBAHalf: return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                case TextureFormat.RGB24: return new Color(Byte(c.r), Byte(c.g), Byte(c.b), 1);
                default: return new Color(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
            }
        }

        private static float Byte(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255) / 255f;
        private static Color Mix(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
}
