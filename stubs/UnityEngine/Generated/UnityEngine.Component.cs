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
    public partial class Component : Object
    {
        public T GetComponent<T>() { return default; }
        public T GetComponentInChildren<T>() { return default; }
        public T GetComponentInParent<T>() { return default; }
        public T[] GetComponentsInChildren<T>() { return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return default; }
        public bool TryGetComponent<T>(out T component) { component = default; return default; }
        public GameObject gameObject { get; set; }
        public string tag { get; set; }
        public Transform transform { get; set; }
    }
}
