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
    public partial struct Quaternion
    {
        public float w;
        public float x;
        public float y;
        public float z;
        public Quaternion(float x, float y, float z, float w) : this() { }
        public static float Angle(Quaternion a, Quaternion b) { return default; }
        public static Quaternion AngleAxis(float angle, Vector3 axis) { return default; }
        public static Quaternion Euler(float x, float y, float z) { return default; }
        public static Quaternion Euler(Vector3 euler) { return default; }
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) { return default; }
        public static Quaternion Inverse(Quaternion rotation) { return default; }
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) { return default; }
        public static Quaternion LookRotation(Vector3 forward) { return default; }
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) { return default; }
        public static Vector3 operator *(Quaternion rotation, Vector3 point) { return default; }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return default; }
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t) { return default; }
        public Vector3 eulerAngles { get; set; }
        public static Quaternion identity { get; set; }
        public Quaternion normalized { get { return default; } set { } }
    }
}
