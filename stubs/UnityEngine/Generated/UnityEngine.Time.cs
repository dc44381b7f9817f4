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
    public partial class Time
    {
        public static int captureFramerate { get; set; }
        public static float deltaTime { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static double realtimeSinceStartupAsDouble { get; set; }
        public static float time { get; set; }
        public static float timeScale { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float unscaledTime { get; set; }
    }
}
