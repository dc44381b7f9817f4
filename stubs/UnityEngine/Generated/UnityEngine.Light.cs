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
    public sealed partial class Light : Behaviour
    {
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public float shadowNormalBias { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; }
        public LightType type { get; set; }
    }
}
