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
    public sealed partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { }
        public float CalcHeight(GUIContent content, float width) { return default; }
        public Vector2 CalcSize(GUIContent content) { return default; }
        public GUIStyleState active { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState focused { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState hover { get; set; }
        public static GUIStyle none { get; set; }
        public GUIStyleState normal { get; set; }
        public RectOffset padding { get; set; }
        public bool richText { get; set; }
        public bool stretchHeight { get; set; }
        public bool wordWrap { get; set; }
    }
}
