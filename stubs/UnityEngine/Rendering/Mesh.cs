// Stand-in of UnityEngine.Mesh: vertex channels, submeshes, normals, bounds and combining, computed on the CPU.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Vector3[] normalData;
        private Color[] colorData;
        // Eight UV channels, each kept as Vector4 with the dimension it was last set with.
        private readonly Vector4[][] uvData = new Vector4[8][];
        private readonly int[] uvDimension = new int[8];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Matrix4x4[] bindposeData = new Matrix4x4[0];
        private BoneWeight[] boneWeightData = new BoneWeight[0];

        public Mesh() { }

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => positions.Length;
        public int bindposeCount => bindposeData.Length;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set => SetPositions(value);
        }

        public Vector3[] normals
        {
            get => normalData == null ? new Vector3[0] : (Vector3[])normalData.Clone();
            set { if (Fits(value, "normals")) normalData = Copy(value); }
        }

        public Color[] colors
        {
            get => colorData == null ? new Color[0] : (Color[])colorData.Clone();
            set { if (Fits(value, "colors")) colorData = Copy(value); }
        }

        public Vector2[] uv
        {
            get
            {
                var data = uvData[0];
                if (data == null) return new Vector2[0];
                var result = new Vector2[data.Length];
                for (int i = 0; i < data.Length; i++) result[i] = new Vector2(data[i].x, data[i].y);
                return result;
            }
            set { if (Fits(value, "uv")) SetChannel(0, value == null || value.Length == 0 ? null : Array.ConvertAll(value, v => new Vector4(v.x, v.y, 0, 0)), 2); }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var indices in subMeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                // Assigning triangles replaces every submesh with one and recomputes the bounds, as in Unity.
                if (!IndicesValid(value, "triangles")) return;
                subMeshes.Clear();
                subMeshes.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])bindposeData.Clone();
            set => bindposeData = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])boneWeightData.Clone();
            set { if (Fits(value, "boneWeights")) boneWeightData = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        }

        public void Clear() { Clear(true); }

        /// <summary>
        /// keepVertexLayout is ignored, since this stub keeps no vertex layout. Unity uses it to
        /// decide whether the mesh's vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            positions = new Vector3[0];
            normalData = null; colorData = null;
            for (int c = 0; c < uvData.Length; c++) { uvData[c] = null; uvDimension[c] = 0; }
            subMeshes.Clear(); subMeshes.Add(new int[0]);
            boneWeightData = new BoneWeight[0];
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) { SetPositions(inVertices?.ToArray()); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray(); }

        public void SetUVs(int channel, List<Vector2> uvs) { SetUVs(channel, uvs?.ToArray()); }
        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (Fits(uvs, "uv" + (channel + 1))) SetChannel(channel, uvs == null || uvs.Length == 0 ? null : Array.ConvertAll(uvs, v => new Vector4(v.x, v.y, 0, 0)), 2);
        }
        public void SetUVs(int channel, List<Vector3> uvs)
        {
            var data = uvs?.ToArray();
            if (Fits(data, "uv" + (channel + 1))) SetChannel(channel, data == null || data.Length == 0 ? null : Array.ConvertAll(data, v => new Vector4(v.x, v.y, v.z, 0)), 3);
        }
        public void SetUVs(int channel, List<Vector4> uvs)
        {
            var data = uvs?.ToArray();
            if (Fits(data, "uv" + (channel + 1))) SetChannel(channel, data == null || data.Length == 0 ? null : data, 4);
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (uvData[channel] != null) uvs.AddRange(uvData[channel]);
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles, submesh, true); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            var indices = triangles.ToArray();
            if (!IndicesValid(indices, "triangles")) return;
            subMeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        /// <summary>
        /// Does nothing in this stub. In Unity it marks the mesh as frequently updated, so the
        /// engine can pick buffers suited to repeated changes.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing here, so the mesh stays readable whatever markNoLongerReadable says. Unity
        /// sends the data to the graphics API and, when markNoLongerReadable is true, frees the CPU
        /// copy, so later reads of the mesh fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        // Nothing reads tangents back, so none are kept.
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            Vector3 min = positions[0], max = positions[0];
            foreach (var p in positions)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = new Bounds(new Vector3((min.x + max.x) * .5f, (min.y + max.y) * .5f, (min.z + max.z) * .5f),
                new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));
        }

        public void RecalculateNormals()
        {
            // Each vertex takes the area-weighted sum of the faces that use it; split vertices
            // stay split, so faceted meshes keep flat shading.
            var sum = new Vector3[positions.Length];
            foreach (var indices in subMeshes)
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    Vector3 face = Cross(Sub(positions[b], positions[a]), Sub(positions[c], positions[a]));
                    sum[a] = Add(sum[a], face); sum[b] = Add(sum[b], face); sum[c] = Add(sum[c], face);
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = Normalize(sum[i]);
            normalData = sum;
        }

        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Every instance brings all of its mesh's vertices and the indices of its submesh;
            // channels that only some sources carry are padded (zero, colours white).
            var parts = new List<CombineInstance>();
            foreach (var instance in combine) if (instance.mesh != null) parts.Add(instance);
            int total = 0;
            bool anyNormals = false, anyColors = false;
            var channelDimension = new int[8];
            foreach (var part in parts)
            {
                total += part.mesh.vertexCount;
                anyNormals |= part.mesh.normalData != null;
                anyColors |= part.mesh.colorData != null;
                for (int c = 0; c < 8; c++)
                    if (part.mesh.uvData[c] != null) channelDimension[c] = Math.Max(channelDimension[c], part.mesh.uvDimension[c]);
            }
            var newPositions = new Vector3[total];
            var newNormals = anyNormals ? new Vector3[total] : null;
            var newColors = anyColors ? new Color[total] : null;
            var newUVs = new Vector4[8][];
            for (int c = 0; c < 8; c++) if (channelDimension[c] > 0) newUVs[c] = new Vector4[total];
            var merged = new List<int>();
            var separate = new List<int[]>();
            int start = 0;
            foreach (var part in parts)
            {
                var source = part.mesh;
                Matrix4x4 matrix = part.transform;
                Matrix4x4 normalMatrix = useMatrices ? matrix.inverse.transpose : default;
                bool mirrored = useMatrices && Dot(Cross(matrix.MultiplyVector(new Vector3(1, 0, 0)), matrix.MultiplyVector(new Vector3(0, 1, 0))), matrix.MultiplyVector(new Vector3(0, 0, 1))) < 0;
                int count = source.vertexCount;
                for (int i = 0; i < count; i++)
                {
                    newPositions[start + i] = useMatrices ? matrix.MultiplyPoint3x4(source.positions[i]) : source.positions[i];
                    if (newNormals != null && source.normalData != null)
                        newNormals[start + i] = useMatrices ? Normalize(normalMatrix.MultiplyVector(source.normalData[i])) : source.normalData[i];
                    if (newColors != null) newColors[start + i] = source.colorData != null ? source.colorData[i] : new Color(1, 1, 1, 1);
                    for (int c = 0; c < 8; c++)
                        if (newUVs[c] != null && source.uvData[c] != null) newUVs[c][start + i] = source.uvData[c][i];
                }
                // Only the first submesh of each source is read here. Unity takes the submesh
                // named by the instance's subMeshIndex.
                var indices = source.subMeshes[0];
                var shifted = new int[indices.Length];
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    // A mirroring matrix turns the faces inside out, so their winding is reversed.
                    shifted[i] = start + indices[i];
                    shifted[i + 1] = start + indices[mirrored ? i + 2 : i + 1];
                    shifted[i + 2] = start + indices[mirrored ? i + 1 : i + 2];
                }
                if (mergeSubMeshes) merged.AddRange(shifted); else separate.Add(shifted);
                start += count;
            }
            Clear();
            positions = newPositions;
            normalData = newNormals;
            colorData = newColors;
            for (int c = 0; c < 8; c++) { uvData[c] = newUVs[c]; uvDimension[c] = channelDimension[c]; }
            subMeshes.Clear();
            if (mergeSubMeshes) subMeshes.Add(merged.ToArray()); else subMeshes.AddRange(separate);
            if (subMeshes.Count == 0) subMeshes.Add(new int[0]);
            foreach (var indices in subMeshes) if (!IndicesValid(indices, "CombineMeshes")) break;
            RecalculateBounds();
        }

        // Copies the skinned form of this mesh into target: bones and bind poses give each
        // vertex's matrix, and space maps the result into the renderer's frame.
        internal void SkinInto(Mesh target, Matrix4x4[] boneMatrices, Matrix4x4 space)
        {
            target.Clear();
            target.indexFormat = indexFormat;
            target.positions = (Vector3[])positions.Clone();
            target.normalData = normalData == null ? null : (Vector3[])normalData.Clone();
            target.colorData = colorData == null ? null : (Color[])colorData.Clone();
            for (int c = 0; c < 8; c++) { target.uvData[c] = uvData[c] == null ? null : (Vector4[])uvData[c].Clone(); target.uvDimension[c] = uvDimension[c]; }
            target.subMeshes.Clear();
            foreach (var indices in subMeshes) target.subMeshes.Add((int[])indices.Clone());
            // Without bones, weights and bind poses the mesh is drawn as it is.
            bool skinned = boneMatrices.Length > 0 && boneWeightData.Length == positions.Length && bindposeData.Length > 0;
            for (int i = 0; skinned && i < positions.Length; i++)
            {
                Vector3 p = positions[i], n = normalData != null ? normalData[i] : default;
                var w = boneWeightData[i];
                Vector3 sp = default, sn = default;
                Blend(ref sp, ref sn, p, n, w.boneIndex0, w.weight0, boneMatrices);
                Blend(ref sp, ref sn, p, n, w.boneIndex1, w.weight1, boneMatrices);
                Blend(ref sp, ref sn, p, n, w.boneIndex2, w.weight2, boneMatrices);
                target.positions[i] = space.MultiplyPoint3x4(sp);
                if (target.normalData != null) target.normalData[i] = Normalize(space.MultiplyVector(sn));
            }
            target.RecalculateBounds();

            void Blend(ref Vector3 point, ref Vector3 normal, Vector3 p, Vector3 n, int bone, float weight, Matrix4x4[] matrices)
            {
                if (weight == 0 || bone < 0 || bone >= matrices.Length || bone >= bindposeData.Length) return;
                Matrix4x4 m = matrices[bone] * bindposeData[bone];
                point = Add(point, Scale(m.MultiplyPoint3x4(p), weight));
                normal = Add(normal, Scale(m.MultiplyVector(n), weight));
            }
        }

        private void SetPositions(Vector3[] value)
        {
            var next = value == null ? new Vector3[0] : (Vector3[])value.Clone();
            if (next.Length != positions.Length)
            {
                // A new vertex count resizes the other channels, keeping what fits.
                if (normalData != null) Array.Resize(ref normalData, next.Length);
                if (colorData != null) Array.Resize(ref colorData, next.Length);
                for (int c = 0; c < uvData.Length; c++) if (uvData[c] != null) Array.Resize(ref uvData[c], next.Length);
                if (boneWeightData.Length > 0) Array.Resize(ref boneWeightData, next.Length);
            }
            positions = next;
        }

        private void SetChannel(int channel, Vector4[] data, int dimension)
        {
            uvData[channel] = data == null ? null : (Vector4[])data.Clone();
            uvDimension[channel] = data == null ? 0 : dimension;
        }

        private bool Fits(Array data, string channel)
        {
            if (data == null || data.Length == 0 || data.Length == positions.Length) return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        private bool IndicesValid(int[] indices, string what)
        {
            if (indices.Length % 3 != 0) { Debug.LogError("Failed setting " + what + ". The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (var index in indices)
                if (index < 0 || index >= positions.Length || indexFormat == IndexFormat.UInt16 && index > 65535)
                {
                    Debug.LogError("Failed setting " + what + ". Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + positions.Length + (indexFormat == IndexFormat.UInt16 && index > 65535 ? ", with a 16 bit index format" : ""));
                    return false;
                }
            return true;
        }

        private static T[] Copy<T>(T[] data) => data == null || data.Length == 0 ? null : (T[])data.Clone();
        private static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        private static Vector3 Sub(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        private static Vector3 Scale(Vector3 a, float s) => new Vector3(a.x * s, a.y * s, a.z * s);
        private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        private static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        internal static Vector3 Normalize(Vector3 v)
        {
            float length = (float)Math.Sqrt(Dot(v, v));
            return length > 1e-5f ? Scale(v, 1 / length) : new Vector3(0, 0, 0);
        }
    }
}
