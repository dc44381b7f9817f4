// Stand-in of UnityEngine.Screen: one 1280x720 60 Hz display; the window's size and mode are kept values.
using System.Linq;

namespace UnityEngine
{
    public sealed partial class Screen
    {
        const int DisplayWidth = 1280, DisplayHeight = 720;
        static readonly RefreshRate DisplayRate = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width { get; set; } = DisplayWidth;
        public static int height { get; set; } = DisplayHeight;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// The display's own mode; only exclusive fullscreen switches the display to the window's size.
        public static Resolution currentResolution => fullScreenMode == FullScreenMode.ExclusiveFullScreen
            ? new Resolution { width = width, height = height, refreshRateRatio = DisplayRate }
            : new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = DisplayRate };

        /// The modes the display offers, smallest first, up to its own.
        public static Resolution[] resolutions => new[] { (800, 600), (1024, 576), (1024, 768), (DisplayWidth, DisplayHeight) }
            .Select(s => new Resolution { width = s.Item1, height = s.Item2, refreshRateRatio = DisplayRate }).ToArray();

        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo
        {
            name = "Display 1", width = DisplayWidth, height = DisplayHeight, refreshRate = DisplayRate
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
