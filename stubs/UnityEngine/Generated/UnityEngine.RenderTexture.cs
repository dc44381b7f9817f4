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
    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }
        public RenderTexture(int width, int height, int depth) { }
        public bool Create() { return default; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return default; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return default; }
        public void Release() { }
        public static void ReleaseTemporary(RenderTexture temp) { }
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; }
        public bool sRGB { get; set; }
    }
}
