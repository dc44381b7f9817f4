/*
 * Hang builds a 13 by 17 vertex grid and its rest shape. Update, which depends on those arrays,
 * rebuilds every vertex from the rest shape each frame. Two travelling ripple layers deepen with
 * distance from the top, Unfurl folds the rows below it, and a sideways sway grows with the square
 * of that distance.
 */
using UnityEngine;

namespace Valrerex
{
    // A gonfalon rendered as cloth: ripples grow toward the free end and, while unfurling,
    // the stretch below the unfurled part is pulled up and folded.
    public sealed class Heraldry : MonoBehaviour
    {
        private const int Across = 12, Down = 16;
        internal float Unfurl = 1;   // the stretch of the banner, from the top, already hanging free

        private UnityEngine.Mesh cloth;
        private Vector3[] vertices, rest;
        private float phase;

        public static Material Silk(int side)
        {
            var material = Forge.Metal(side == 0 ? "F0F3F7" : "FFF2E8", .13f);
            material.SetTexture("_BaseMap", Resources.Load<Texture2D>(side == 0 ? "Surfaces/Azure" : "Surfaces/Crimson"));
            material.SetFloat("_Cull", 0);   // the banner is seen from both sides
            material.SetFloat("_Smoothness", .32f);
            return material;
        }

        public void Hang(int side, float w, float h)
        {
            rest = new Vector3[(Across + 1) * (Down + 1)];
            vertices = new Vector3[rest.Length];
            var uvs = new Vector2[rest.Length];
            var triangles = new int[Across * Down * 6];
            int t = 0;
            for (int y = 0; y <= Down; y++)
                for (int x = 0; x <= Across; x++)
                {
                    // At u 0 or 1 and v 1, a corner is lifted to -.8h, while the middle of the
                    // bottom edge stays at -h.
                    float u = x / (float)Across, v = y / (float)Down;
                    int i = x + y * (Across + 1);
                    // the lower corners are drawn slightly upward
                    rest[i] = new((u - .5f) * w, -h * v * (1 - .2f * Mathf.Abs(u * 2 - 1) * Mathf.Pow(v, 4)), -.03f);
                    uvs[i] = new(u, 1 - v);
                    if (x == Across || y == Down) continue;
                    int right = i + Across + 1;
                    foreach (int corner in new[] { i, i + 1, right, i + 1, right + 1, right })
                        triangles[t++] = corner;
                }
            cloth = new() { name = "Woven gonfalon" };
            // MarkDynamic suits a mesh whose vertices are rewritten every frame.
            cloth.MarkDynamic();
            cloth.vertices = rest;
            cloth.uv = uvs;
            cloth.triangles = triangles;
            cloth.RecalculateNormals();
            cloth.RecalculateTangents();
            cloth.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = cloth;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = Silk(side);
        }

        private void Update()
        {
            for (int i = 0; i < rest.Length; i++)
            {
                // fromSuspension is the row as a fraction of the height, 0 at the top and 1 at the
                // free end; across is the column from 0 to 1.
                float fromSuspension = (i / (Across + 1)) / (float)Down;
                float across = (i % (Across + 1)) / (float)Across;
                vertices[i] = rest[i];
                // secondary folds grow toward the free ends
                vertices[i].z += Mathf.Sin(across * 11 + fromSuspension * 3 - Time.time * 2 + phase) * (.014f + .064f * fromSuspension);
                vertices[i].z += fromSuspension * (.032f * Mathf.Sin(across * 24 + fromSuspension * 3) + .019f * Mathf.Cos(across * 39 - fromSuspension * 2 + Time.time));
                // below the unfurled stretch the cloth is pulled up and folded
                if (Unfurl < 1 && fromSuspension > Unfurl)
                {
                    float past = fromSuspension - Unfurl;
                    // Rows below Unfurl are squeezed toward its height. With Unfurl .5, a row at
                    // .75 moves from about -.75h to -.5h; the fold then adds -.095 sin(3.5) ≈ +.03
                    // to y and .12(1 - cos 3.5) ≈ .23 to z.
                    vertices[i].y = rest[i].y * Unfurl / fromSuspension - .095f * Mathf.Sin(past * 14);
                    vertices[i].z += .12f * (1 - Mathf.Cos(past * 14));
                }
                vertices[i].x += .061f * fromSuspension * fromSuspension * Mathf.Sin(Time.time * 1.56f - fromSuspension * 2 + phase);
            }
            cloth.vertices = vertices;
            cloth.RecalculateNormals();
        }

        private void OnDestroy()
        {
            // The mesh was created in Hang and belongs to this object alone.
            if (cloth) Destroy(cloth);
        }
    }
}
