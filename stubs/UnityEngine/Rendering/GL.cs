// Stand-in of UnityEngine.GL: Clear fills the active render texture; nothing is drawn, so the matrix calls change nothing.
namespace UnityEngine
{
    public sealed partial class GL
    {
        public static bool sRGBWrite { get; set; }

        // Only colour is kept, so clearing depth alone changes nothing; with no active target
        // the screen, which is never drawn, is cleared.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
    }
}
