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
    public partial class Input
    {
        public static bool GetKeyDown(KeyCode key) { return default; }
        public static bool GetMouseButton(int button) { return default; }
        public static bool GetMouseButtonDown(int button) { return default; }
        public static bool GetMouseButtonUp(int button) { return default; }
        public static bool anyKeyDown { get; set; }
        public static string compositionString { get; set; }
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static int touchCount { get; set; }
    }
}
