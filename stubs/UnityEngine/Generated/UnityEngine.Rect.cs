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
    public partial struct Rect
    {
        public Rect(float x, float y, float width, float height) : this() { }
        public Rect(Vector2 position, Vector2 size) : this() { }
        public bool Contains(Vector2 point) { return default; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) { return default; }
        public static bool operator !=(Rect lhs, Rect rhs) { return default; }
        public Vector2 center { get; set; }
        public float height { get; set; }
        public Vector2 position { get; set; }
        public Vector2 size { get; set; }
        public float width { get; set; }
        public float x { get; set; }
        public float xMax { get; set; }
        public float xMin { get; set; }
        public float y { get; set; }
        public float yMax { get; set; }
        public float yMin { get; set; }
        public static Rect zero { get; set; }
        public static bool operator ==(Rect lhs, Rect rhs) { return default; }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
