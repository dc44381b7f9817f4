// Stand-in of UnityEngine.AudioSettings: a 48 kHz stereo output whose clock runs in real time from start-up.
using System.Diagnostics;

namespace UnityEngine
{
    public sealed partial class AudioSettings
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static double dspTime => clock.Elapsed.TotalSeconds;
        public static int outputSampleRate { get; set; } = 48000;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
    }

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }
}
