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
    public partial class Object
    {
        public static void Destroy(Object obj, float t) { }
        public static void Destroy(Object obj) { }
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindFirstObjectByType<T>() where T : Object { return default; }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return default; }
        public int GetInstanceID() { return default; }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return default; }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return default; }
        public static T Instantiate<T>(T original) where T : Object { return default; }
        public static bool operator ==(Object x, Object y) { return default; }
        public static implicit operator bool(Object exists) { return default; }
        public static bool operator !=(Object x, Object y) { return default; }
        public HideFlags hideFlags { get; set; }
        public string name { get; set; }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
