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
    public partial class SkinnedMeshRenderer : Renderer
    {
        public void BakeMesh(Mesh mesh) { }
        public void SetBlendShapeWeight(int index, float value) { }
        public Transform[] bones { get; set; }
        public SkinQuality quality { get; set; }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
}
