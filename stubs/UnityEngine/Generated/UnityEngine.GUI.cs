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
    public partial class GUI
    {
        public static void BeginGroup(Rect position) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return default; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return default; }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void EndGroup() { }
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
        public static void FocusControl(string name) { }
        public static string GetNameOfFocusedControl() { return default; }
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) { return default; }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) { return default; }
        public static void ScrollTo(Rect position) { }
        public static void SetNextControlName(string name) { }
        public static string TextArea(Rect position, string text, GUIStyle style) { return default; }
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) { return default; }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return default; }
        public static bool Toggle(Rect position, bool value, string text) { return default; }
        public static Color color { get; set; }
        public static int depth { get; set; }
        public static bool enabled { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static GUISkin skin { get; set; }
    }
}
