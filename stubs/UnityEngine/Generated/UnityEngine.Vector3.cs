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
    public partial struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) : this() { }
        public Vector3(float x, float y) : this() { }
        public static Vector3 Cross(Vector3 lhs, Vector3 rhs) { return default; }
        public static float Distance(Vector3 a, Vector3 b) { return default; }
        public static float Dot(Vector3 lhs, Vector3 rhs) { return default; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return default; }
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) { return default; }
        public void Normalize() { }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return default; }
        public static Vector3 operator /(Vector3 a, float d) { return default; }
        public static bool operator !=(Vector3 lhs, Vector3 rhs) { return default; }
        public static Vector3 operator *(float d, Vector3 a) { return default; }
        public static Vector3 operator *(Vector3 a, float d) { return default; }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return default; }
        public static Vector3 operator -(Vector3 a) { return default; }
        public static Vector3 Project(Vector3 vector, Vector3 onNormal) { return default; }
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) { return default; }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return default; }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) { return default; }
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) { return default; }
        public static Vector3 back { get; set; }
        public static Vector3 down { get; set; }
        public static Vector3 forward { get; set; }
        public static Vector3 left { get; set; }
        public float magnitude { get; set; }
        public Vector3 normalized { get { return default; } set { } }
        public static Vector3 one { get; set; }
        public static Vector3 right { get; set; }
        public float sqrMagnitude { get; set; }
        public float this[int index] { get { return default; } set { } }
        public static Vector3 up { get; set; }
        public static Vector3 zero { get; set; }
        public static bool operator ==(Vector3 lhs, Vector3 rhs) { return default; }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
