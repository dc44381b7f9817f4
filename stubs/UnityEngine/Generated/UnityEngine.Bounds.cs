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
    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) : this() { }
        public void Encapsulate(Bounds bounds) { }
        public void Encapsulate(Vector3 point) { }
        public void Expand(float amount) { }
        public bool IntersectRay(Ray ray, out float distance) { distance = default; return default; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 max { get; set; }
        public Vector3 min { get; set; }
        public Vector3 size { get; set; }
    }
}
