// Stand-in of UnityEngine.ScreenCapture: nothing is drawn, so a screenshot is a black PNG the size of the screen.
using System.IO;

namespace UnityEngine
{
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            var black = new Color(0, 0, 0, 1);
            File.WriteAllBytes(filename, PngCodec.Encode(Screen.width, Screen.height, 3, (x, y) => black));
        }
    }
}
