// Stand-in of UnityEngine.ImageConversion: real PNG and JPEG files from a texture's pixels, and PNG files read into a texture.
namespace UnityEngine
{
    public static partial class ImageConversion
    {
        // RGB24 textures give an RGB file; the others keep their alpha.
        public static byte[] EncodeToPNG(this Texture2D tex) =>
            PngCodec.Encode(tex.width, tex.height, tex.format == TextureFormat.RGB24 ? 3 : 4, tex.GetPixel);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) =>
            JpegEncoder.Encode(tex.width, tex.height, quality, tex.GetPixel);

        // The texture takes the image's size, with four 8-bit channels, as Unity loads a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (!PngCodec.TryDecode(data, out int width, out int height, out Color[] pixels)) return false;
            tex.Resize(width, height, TextureFormat.RGBA32);
            tex.SetPixels(pixels);
            tex.Apply();
            return true;
        }
    }
}
