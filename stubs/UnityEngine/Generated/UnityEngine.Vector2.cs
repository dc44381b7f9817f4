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
    public partial struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) : this() { }
        public static float Distance(Vector2 a, Vector2 b) { return default; }
        public static float Dot(Vector2 lhs, Vector2 rhs) { return default; }
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { return default; }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return default; }
        public static bool operator ==(Vector2 lhs, Vector2 rhs) { return default; }
        public static implicit operator Vector2(Vector3 v) { return default; }
        public static implicit operator Vector3(Vector2 v) { return default; }
        public static bool operator !=(Vector2 lhs, Vector2 rhs) { return default; }
        public static Vector2 operator *(float d, Vector2 a) { return default; }
        public static Vector2 operator *(Vector2 a, float d) { return default; }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return default; }
        public static Vector2 operator -(Vector2 a) { return default; }
        public static Vector2 down { get; set; }
        public static Vector2 left { get; set; }
        public float magnitude { get; set; }
        public static Vector2 one { get; set; }
        public static Vector2 right { get; set; }
        public float sqrMagnitude { get; set; }
        public static Vector2 up { get; set; }
        public static Vector2 zero { get; set; }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
