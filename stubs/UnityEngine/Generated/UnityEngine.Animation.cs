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
    public sealed partial class Animation : Behaviour, System.Collections.IEnumerable
    {
        public IEnumerator GetEnumerator() { return default; }
        public void Sample() { }
        public void Stop() { }
        public AnimationCullingType cullingType { get; set; }
        public bool playAutomatically { get; set; }
        public AnimationState this[string name] { get { return default; } }
    }
}
