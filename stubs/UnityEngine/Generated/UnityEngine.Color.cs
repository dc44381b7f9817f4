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
    public partial struct Color
    {
        public float a;
        public float b;
        public float g;
        public float r;
        public Color(float r, float g, float b, float a) : this() { }
        public Color(float r, float g, float b) : this() { }
        public static Color HSVToRGB(float H, float S, float V) { return default; }
        public static Color Lerp(Color a, Color b, float t) { return default; }
        public static Color operator +(Color a, Color b) { return default; }
        public static bool operator ==(Color lhs, Color rhs) { return default; }
        public static Color operator *(Color a, Color b) { return default; }
        public static Color operator *(Color a, float b) { return default; }
        public static Color operator *(float b, Color a) { return default; }
        public static Color black { get; set; }
        public static Color clear { get; set; }
        public static Color cyan { get; set; }
        public static Color gray { get; set; }
        public static Color green { get; set; }
        public Color linear { get { return default; } set { } }
        public static Color white { get; set; }
        public static bool operator !=(Color lhs, Color rhs) { return default; }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
