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
    public partial class Renderer : Component
    {
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public bool HasPropertyBlock() { return default; }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public Bounds bounds { get; set; }
        public bool enabled { get; set; }
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public Bounds localBounds { get; set; }
        public Matrix4x4 localToWorldMatrix { get; set; }
        public Material material { get; set; }
        public Material[] materials { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool receiveShadows { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public uint renderingLayerMask { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; }
    }
}
