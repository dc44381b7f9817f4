// Generated skeleton of the Unity API stand-in (from survey/unity-api-used.md): replace with real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class AudioSource : AudioBehaviour
    {
        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { }
        public AudioClip clip { get; set; }
        public float dopplerLevel { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool isPlaying { get; set; }
        public bool loop { get; set; }
        public float maxDistance { get; set; }
        public float minDistance { get; set; }
        public float panStereo { get; set; }
        public float pitch { get; set; }
        public bool playOnAwake { get; set; }
        public int priority { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float spatialBlend { get; set; }
        public int timeSamples { get; set; }
        public float volume { get; set; }
    }
}
