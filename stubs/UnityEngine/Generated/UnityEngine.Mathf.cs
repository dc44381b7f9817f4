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
    public partial struct Mathf
    {
        public const float Deg2Rad = 0.017453292f;
        public const float PI = 3.1415927f;
        public const float Rad2Deg = 57.29578f;
        public static float Abs(float f) { return default; }
        public static int Abs(int value) { return default; }
        public static bool Approximately(float a, float b) { return default; }
        public static float Atan(float f) { return default; }
        public static float Atan2(float y, float x) { return default; }
        public static float Ceil(float f) { return default; }
        public static int CeilToInt(float f) { return default; }
        public static float Clamp(float value, float min, float max) { return default; }
        public static int Clamp(int value, int min, int max) { return default; }
        public static float Clamp01(float value) { return default; }
        public static float Cos(float f) { return default; }
        public static float Exp(float power) { return default; }
        public static float Floor(float f) { return default; }
        public static int FloorToInt(float f) { return default; }
        public static float InverseLerp(float a, float b, float value) { return default; }
        public static float Lerp(float a, float b, float t) { return default; }
        public static float Max(float a, float b) { return default; }
        public static float Max(params float[] values) { return default; }
        public static int Max(int a, int b) { return default; }
        public static float Min(float a, float b) { return default; }
        public static float Min(params float[] values) { return default; }
        public static int Min(int a, int b) { return default; }
        public static float MoveTowards(float current, float target, float maxDelta) { return default; }
        public static int NextPowerOfTwo(int value) { return default; }
        public static float PerlinNoise(float x, float y) { return default; }
        public static float PingPong(float t, float length) { return default; }
        public static float Pow(float f, float p) { return default; }
        public static float Repeat(float t, float length) { return default; }
        public static float Round(float f) { return default; }
        public static int RoundToInt(float f) { return default; }
        public static float Sign(float f) { return default; }
        public static float Sin(float f) { return default; }
        public static float SmoothStep(float from, float to, float t) { return default; }
        public static float Sqrt(float f) { return default; }
        public static float Tan(float f) { return default; }
    }
}
