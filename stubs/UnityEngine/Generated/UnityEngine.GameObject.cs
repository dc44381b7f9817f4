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
    public sealed partial class GameObject : Object
    {
        public GameObject(string name, params Type[] components) { }
        public GameObject(string name) { }
        public T AddComponent<T>() where T : Component { return default; }
        public static GameObject Find(string name) { return default; }
        public T GetComponent<T>() { return default; }
        public T GetComponentInChildren<T>() { return default; }
        public T[] GetComponentsInChildren<T>() { return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return default; }
        public void SetActive(bool value) { }
        public bool activeInHierarchy { get; set; }
        public bool activeSelf { get; set; }
        public int layer { get; set; }
        public Transform transform { get; set; }
    }
}
