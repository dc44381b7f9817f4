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
    public sealed partial class Camera : Behaviour
    {
        public void Render() { }
        public Ray ScreenPointToRay(Vector3 pos) { return default; }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return default; }
        public Vector3 ViewportToWorldPoint(Vector3 position) { return default; }
        public Vector3 WorldToScreenPoint(Vector3 position) { return default; }
        public Vector3 WorldToViewportPoint(Vector3 position) { return default; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public float aspect { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; }
        public float farClipPlane { get; set; }
        public float fieldOfView { get; set; }
        public static Camera main { get; set; }
        public float nearClipPlane { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public RenderTexture targetTexture { get; set; }
    }
}
