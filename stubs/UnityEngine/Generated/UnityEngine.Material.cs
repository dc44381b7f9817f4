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
    public partial class Material : Object
    {
        public Material(Material source) { }
        public Material(Shader shader) { }
        public void DisableKeyword(string keyword) { }
        public void EnableKeyword(string keyword) { }
        public Color GetColor(int nameID) { return default; }
        public Color GetColor(string name) { return default; }
        public bool HasProperty(int nameID) { return default; }
        public bool HasProperty(string name) { return default; }
        public void SetColor(string name, Color value) { }
        public void SetFloat(int nameID, float value) { }
        public void SetFloat(string name, float value) { }
        public void SetShaderPassEnabled(string passName, bool enabled) { }
        public void SetTexture(string name, Texture value) { }
        public void SetTextureScale(string name, Vector2 value) { }
        public void SetVector(int nameID, Vector4 value) { }
        public void SetVector(string name, Vector4 value) { }
        public Color color { get; set; }
        public bool enableInstancing { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Shader shader { get; set; }
    }
}
