// Stand-in of UnityEngine.Cubemap: six square faces with a full mip chain, pixels kept per face and level.
using System;

namespace UnityEngine
{
    public sealed partial class Cubemap : Texture
    {
        private readonly Color[,][] pixels;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = width;
            format = textureFormat;
            mipmapCount = mipChain ? FullChain(width, width) : 1;
            pixels = new Color[6, mipmapCount][];
        }

        public TextureFormat format { get; }

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (miplevel < 0 || miplevel >= mipmapCount) throw new ArgumentException("Cubemap.SetPixels: mip level " + miplevel + " is out of range.");
            int size = Math.Max(1, width >> miplevel);
            if (colors.Length != size * size) throw new ArgumentException("Cubemap.SetPixels: " + colors.Length + " colours for a " + size + "x" + size + " face.");
            pixels[(int)face, miplevel] = (Color[])colors.Clone();
        }

        /// <summary>
        /// Empty in this stub, unlike Unity's Apply, which uploads the faces, rebuilds lower mips
        /// when asked and can drop the readable copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
