// Stand-in of UnityEngine.AudioClip: interleaved samples kept in memory.
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        private float[] data = new float[0];

        // Placeholders for Resources.Load are empty clips; a WAV file's is sized by Create.
        private AudioClip() { frequency = 44100; channels = 1; }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // offsetSamples counts sample frames; data past the clip's end wraps to its start, as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0 || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0 || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
    }
}
