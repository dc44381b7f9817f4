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
    public sealed partial class LineRenderer : Renderer
    {
        public void SetPosition(int index, Vector3 position) { }
        public void SetPositions(Vector3[] positions) { }
        public Color endColor { get; set; }
        public float endWidth { get; set; }
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public int positionCount { get; set; }
        public Color startColor { get; set; }
        public float startWidth { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; }
    }
}
