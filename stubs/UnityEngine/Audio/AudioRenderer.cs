// Stand-in of UnityEngine.AudioRenderer: capture in the frame's share of samples; nothing is mixed, so what it renders is silence.
using Unity.Collections;

namespace UnityEngine
{
    public partial class AudioRenderer
    {
        private static bool recording;

        public static bool Start() { recording = true; return true; }
        public static bool Stop() { recording = false; return true; }

        // At a fixed capture rate each frame takes rate / fps samples: 48 kHz at 30 fps gives 1600.
        public static int GetSampleCountForCaptureFrame() =>
            Time.captureFramerate > 0 ? AudioSettings.outputSampleRate / Time.captureFramerate : (int)(AudioSettings.outputSampleRate * Time.unscaledDeltaTime);

        public static bool Render(NativeArray<float> buffer)
        {
            if (!recording) return false;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0;
            return true;
        }
    }
}
