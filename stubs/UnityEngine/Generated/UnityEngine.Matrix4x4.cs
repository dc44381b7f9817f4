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
    public partial struct Matrix4x4
    {
        public float m00;
        public Vector3 MultiplyPoint3x4(Vector3 point) { return default; }
        public Vector3 MultiplyVector(Vector3 vector) { return default; }
        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs) { return default; }
        public static Matrix4x4 Rotate(Quaternion q) { return default; }
        public static Matrix4x4 Scale(Vector3 vector) { return default; }
        public static Matrix4x4 Translate(Vector3 vector) { return default; }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return default; }
        public static Matrix4x4 identity { get; set; }
        public Matrix4x4 inverse { get { return default; } set { } }
        public Matrix4x4 transpose { get { return default; } set { } }
    }
}
