// Stand-in of UnityEngine.AudioSource: nothing is heard, but playback runs on the audio clock: isPlaying and timeSamples follow the clip, pitch and loop.
using System;

namespace UnityEngine
{
    public class AudioBehaviour : Behaviour { }

    public sealed partial class AudioSource : AudioBehaviour
    {
        // started is the audio time of the last Play, or NaN while stopped; from is the sample
        // playback began at.
        private double started = double.NaN;
        private int from;
        private double oneShotsEnd;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public bool ignoreListenerVolume { get; set; }

        // Playing the clip, or any one-shot still sounding.
        public bool isPlaying => Position(out _) || AudioSettings.dspTime < oneShotsEnd;

        public int timeSamples
        {
            get => Position(out int sample) ? sample : double.IsNaN(started) ? from : 0;
            set { from = value; if (!double.IsNaN(started)) started = AudioSettings.dspTime; }
        }

        // Starts from the beginning, or from a position set while stopped.
        public void Play()
        {
            if (!double.IsNaN(started)) from = 0;
            started = AudioSettings.dspTime;
        }

        public void Stop()
        {
            started = double.NaN;
            from = 0;
            oneShotsEnd = 0;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || pitch == 0) return;
            oneShotsEnd = Math.Max(oneShotsEnd, AudioSettings.dspTime + clip.length / Math.Abs(pitch));
        }

        // The sample the clip has reached; false once a clip that does not loop has ended.
        private bool Position(out int sample)
        {
            sample = 0;
            if (double.IsNaN(started) || clip == null || clip.samples == 0) return false;
            double at = from + (AudioSettings.dspTime - started) * clip.frequency * pitch;
            if (loop) { sample = (int)(((long)at % clip.samples + clip.samples) % clip.samples); return true; }
            if (at < 0 || at >= clip.samples) return false;
            sample = (int)at;
            return true;
        }
    }
}
