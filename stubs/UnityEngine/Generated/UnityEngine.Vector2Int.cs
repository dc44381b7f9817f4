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
    public partial struct Vector2Int
    {
        public Vector2Int(int x, int y) : this() { }
        public static bool operator !=(Vector2Int lhs, Vector2Int rhs) { return default; }
        public int x { get; set; }
        public int y { get; set; }
        public static bool operator ==(Vector2Int lhs, Vector2Int rhs) { return default; }
        public override bool Equals(object o) { return base.Equals(o); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
