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
    public sealed partial class Screen
    {
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { }
        public static Resolution currentResolution { get; set; }
        public static FullScreenMode fullScreenMode { get; set; }
        public static int height { get; set; }
        public static DisplayInfo mainWindowDisplayInfo { get; set; }
        public static Resolution[] resolutions { get; set; }
        public static int width { get; set; }
    }
}
