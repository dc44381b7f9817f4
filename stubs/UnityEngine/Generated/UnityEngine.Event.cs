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
    public sealed partial class Event
    {
        public void Use() { }
        public bool alt { get; set; }
        public int button { get; set; }
        public bool command { get; set; }
        public bool control { get; set; }
        public static Event current { get; set; }
        public Vector2 delta { get; set; }
        public bool isKey { get; set; }
        public bool isMouse { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public EventType rawType { get; set; }
        public bool shift { get; set; }
        public EventType type { get; set; }
    }
}
