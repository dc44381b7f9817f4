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
    public sealed partial class Mesh : Object
    {
        public Mesh() { }
        public void Clear() { }
        public void Clear(bool keepVertexLayout) { }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) { }
        public void CombineMeshes(CombineInstance[] combine) { }
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void SetColors(List<Color> inColors) { }
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { }
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetUVs(int channel, List<Vector3> uvs) { }
        public void SetUVs(int channel, List<Vector4> uvs) { }
        public void SetUVs(int channel, Vector2[] uvs) { }
        public void SetVertices(List<Vector3> inVertices) { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public int bindposeCount { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Bounds bounds { get; set; }
        public Color[] colors { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; }
        public int subMeshCount { get; set; }
        public int[] triangles { get; set; }
        public Vector2[] uv { get; set; }
        public int vertexCount { get; set; }
        public Vector3[] vertices { get; set; }
    }
}
