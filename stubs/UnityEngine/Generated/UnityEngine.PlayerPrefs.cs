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
    public partial class PlayerPrefs
    {
        public static void DeleteKey(string key) { }
        public static int GetInt(string key, int defaultValue) { return default; }
        public static int GetInt(string key) { return default; }
        public static string GetString(string key, string defaultValue) { return default; }
        public static string GetString(string key) { return default; }
        public static bool HasKey(string key) { return default; }
        public static void Save() { }
        public static void SetInt(string key, int value) { }
        public static void SetString(string key, string value) { }
    }
}
