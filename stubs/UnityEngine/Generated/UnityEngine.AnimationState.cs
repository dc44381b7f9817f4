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
    public sealed partial class AnimationState : TrackedReference
    {
        public AnimationClip clip { get; set; }
        public bool enabled { get; set; }
        public float length { get; set; }
        public string name { get; set; }
        public float normalizedTime { get; set; }
        public float speed { get; set; }
        public float time { get; set; }
        public float weight { get; set; }
        public WrapMode wrapMode { get; set; }
    }
}
