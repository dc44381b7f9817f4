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
    public sealed partial class MaterialPropertyBlock
    {
        public MaterialPropertyBlock() { }
        public void Clear() { }
        public void SetColor(int nameID, Color value) { }
        public void SetColor(string name, Color value) { }
        public void SetFloat(int nameID, float value) { }
        public void SetFloat(string name, float value) { }
        public void SetMatrix(int nameID, Matrix4x4 value) { }
        public void SetTexture(string name, Texture value) { }
        public void SetVector(int nameID, Vector4 value) { }
        public void SetVector(string name, Vector4 value) { }
    }
}
