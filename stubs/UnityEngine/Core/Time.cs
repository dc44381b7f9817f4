// Stand-in of UnityEngine.Time: frame times kept by EngineLoop; scaled time follows timeScale, capped per frame at a third of a second; captureFramerate fixes the step.
using System.Diagnostics;

namespace UnityEngine
{
    public partial class Time
    {
        const double MaximumDeltaTime = 1 / 3.0;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double clockOffset;     // added to the real clock, so that it continues a manual one
        static bool manualClock;
        static double manualNow;
        static double scaledTime, unscaledTimeValue;

        public static float time => (float)scaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)unscaledTimeValue;
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static int captureFramerate { get; set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => manualClock ? manualNow : clock.Elapsed.TotalSeconds + clockOffset;

        internal static double timeAsDouble => scaledTime;

        /// <summary>
        /// Starts a frame: with a delta the clock is a manual one that moves by exactly that much
        /// per frame (tests); without one the real clock measures the time since the last frame.
        /// </summary>
        internal static void BeginFrame(double? delta)
        {
            double now = realtimeSinceStartupAsDouble;
            double step;
            if (delta.HasValue)
            {
                step = delta.Value;
                manualClock = true;
                manualNow = now + step;
            }
            else
            {
                if (manualClock)
                {
                    clockOffset = manualNow - clock.Elapsed.TotalSeconds;
                    manualClock = false;
                }
                step = frameCount == 0 ? 0 : now - lastFrameStart;
                now = realtimeSinceStartupAsDouble;
            }
            lastFrameStart = manualClock ? manualNow : now;
            if (captureFramerate > 0) step = 1.0 / captureFramerate;
            frameCount++;
            unscaledDeltaTime = (float)step;
            unscaledTimeValue += step;
            double scaled = System.Math.Min(step, MaximumDeltaTime) * timeScale;
            deltaTime = (float)scaled;
            scaledTime += scaled;
        }

        static double lastFrameStart;

        internal static void Reset()
        {
            manualClock = true;
            manualNow = 0;
            lastFrameStart = 0;
            scaledTime = unscaledTimeValue = 0;
            deltaTime = unscaledDeltaTime = 0;
            frameCount = 0;
            timeScale = 1;
            captureFramerate = 0;
        }
    }
}
