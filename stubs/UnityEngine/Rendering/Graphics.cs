// Stand-in of UnityEngine.Graphics: draw calls are accepted and checked as Unity checks them; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Graphics
    {
        /// <summary>
        /// Empty here, so dest keeps its pixels, unlike Unity's Blit, which renders source into
        /// dest through mat.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged
        {
            if (rparams.material == null || !rparams.material.enableInstancing)
                throw new InvalidOperationException("Material needs to enable instancing for use with RenderMeshInstanced.");
        }
    }
}
