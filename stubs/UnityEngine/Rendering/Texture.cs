// Stand-in of UnityEngine.Texture: size, mip count and sampling settings kept.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        private static int anisoMin, anisoMax = 16;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeV { get; set; } = TextureWrapMode.Repeat;

        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }

        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { anisoMin = forcedMin; anisoMax = globalMax; }

        // A full chain halves the larger side down to one pixel: 32 gives 6 levels.
        internal static int FullChain(int width, int height)
        {
            int levels = 1;
            for (int size = System.Math.Max(width, height); size > 1; size >>= 1) levels++;
            return levels;
        }

        // Wraps or clamps one coordinate the way the sampler would.
        internal static int Address(int i, int size, TextureWrapMode mode) =>
            mode == TextureWrapMode.Clamp ? System.Math.Clamp(i, 0, size - 1) : ((i % size) + size) % size;
    }
}
