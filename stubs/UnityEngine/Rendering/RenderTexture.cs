// Stand-in of UnityEngine.RenderTexture: a size, format and pixel buffer that only GL.Clear fills (nothing is drawn), the temporary pool and the active target.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        private Color[] pixels;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height;
            this.depth = depth; this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        // Colour targets of a linear-space project are written as sRGB.
        public bool sRGB { get; set; } = true;

        public bool Create() { return true; }
        public void Release() { pixels = null; }

        // A released temporary target of the same size, depth and format is handed out again.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.ARGB32);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var reuse = pool.Find(t => t != null && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (reuse == null) return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            pool.Remove(reuse);
            return reuse;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }

        // GL.Clear fills the whole target; ReadPixels reads it back.
        internal void Fill(Color color)
        {
            pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        }

        internal Color Read(int x, int y) =>
            pixels == null || x < 0 || y < 0 || x >= width || y >= height ? default : pixels[y * width + x];
    }
}
