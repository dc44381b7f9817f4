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
    public partial class Application
    {
        public static Application.LogCallback logMessageReceived;
        public static Func<bool> wantsToQuit;
        public static void OpenURL(string url) { }
        public static void Quit() { }
        public static void Quit(int exitCode) { }
        public static string dataPath { get; set; }
        public static bool isBatchMode { get; set; }
        public static bool isEditor { get; set; }
        public static bool isFocused { get; set; }
        public static bool isPlaying { get; set; }
        public static RuntimePlatform platform { get; set; }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; }
        public static string version { get; set; }
    }
}
