/*
 * Builds a 32-pixel HDR cubemap once, painting every face of every mip by hand, and installs it as
 * the scene's custom reflection source. Direction turns a face index and face coordinates into a
 * world direction, and Install shades each texel from that direction. Later calls reuse the cube
 * and only reset the render settings.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    /// <summary>
    /// A small generated cubemap used as the scene's reflection source: a warm ground blending into
    /// a blue sky, with a sun highlight and a fainter cool glow that soften down the mip chain.
    /// </summary>
    internal static class CourtReflections
    {
        private static Cubemap court;

        private static Vector3 Direction(int face, float u, float v)
        {
            // The face order matches CubemapFace: +X, −X, +Y, −Y, +Z, −Z; u and v run from −1 to 1
            // across the face.
            switch (face)
            {
                case 0: return new Vector3(1f, -v, -u);
                case 1: return new Vector3(-1f, -v, u);
                case 2: return new Vector3(u, 1f, v);
                case 3: return new Vector3(u, -1f, -v);
                case 4: return new Vector3(u, -v, 1f);
                default: return new Vector3(-u, -v, -1f);
            }
        }

        internal static void Install()
        {
            if (!court)
            {
                // Half-float, so the sun highlight can exceed 1; sizes from 32 down to 1 pixel
                // give six mips.
                court = new Cubemap(32, TextureFormat.RGBAHalf, true) { name = "Court sky and limestone" };
                court.filterMode = FilterMode.Trilinear;
                Vector3 sun = new Vector3(-0.62f, 0.58f, 0.53f).normalized;
                Vector3 crescent = new Vector3(0.74f, 0.26f, -0.61f).normalized;
                for (int mip = 0; mip < court.mipmapCount; mip++)
                {
                    int s = 32 >> mip;
                    // far runs 0, 0.2 … 1 across those mips, widening the highlights from exponent
                    // 48 to 2 and fading them fully out at the 1-pixel mip.
                    float far = mip / (float)(court.mipmapCount - 1);
                    for (int f = 0; f < 6; f++)
                    {
                        Color[] pixels = new Color[s * s];
                        for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
                        {
                            // Pixel centres are sampled: x 0 of 32 maps to −0.96875.
                            Vector3 d = Direction(f, 2f * (x + 0.5f) / s - 1f,
                                2f * (y + 0.5f) / s - 1f).normalized;
                            // Ground colour below d.y −0.16, sky colour above 0.53, blended
                            // smoothly in between.
                            float atmosphere = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.16f, 0.53f, d.y));
                            Color environment = Color.Lerp(new Color(0.19f, 0.135f, 0.085f),
                                new Color(0.40f, 0.49f, 0.61f), atmosphere);
                            float disc = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(d, sun)), Mathf.Lerp(48f, 2f, far));
                            float clouds = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(d, crescent)), Mathf.Lerp(10f, 2f, far));
                            pixels[y * s + x] = environment
                                + (1f - far) * (disc * new Color(2.7f, 2.1f, 1.43f)
                                + clouds * new Color(0.38f, 0.47f, 0.58f));
                        }
                        court.SetPixels(pixels, (CubemapFace)f, mip);
                    }
                }
                // The mips were painted by hand, so they are not regenerated; the pixels are
                // released from CPU memory, which is why they are written only once.
                court.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = court;
            RenderSettings.reflectionIntensity = 0.82f;
        }
    }
}
