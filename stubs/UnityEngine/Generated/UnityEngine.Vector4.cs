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
    public partial struct Vector4
    {
        public float w;
        public float x;
        public float y;
        public float z;
        public Vector4(float x, float y, float z, float w) : this() { }
        public Vector4(float x, float y, float z) : this() { }
        public static implicit operator Vector4(Vector3 v) { return default; }
        public static Vector4 zero { get; set; }
    }
}
