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
    public sealed partial class RenderSettings : Object
    {
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogEndDistance { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogStartDistance { get; set; }
        public static float reflectionIntensity { get; set; }
        public static Light sun { get; set; }
    }
}
