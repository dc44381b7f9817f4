/*
 * Shared helpers for building scenery in code. Profile turns (radius, height) rings into a faceted
 * lathe mesh, Metal hands out cached lit materials, and Node and Part create child transforms
 * carrying a mesh and a material. The static meshes are built once, when the class is first used.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    public static class Forge
    {
        private static readonly Dictionary<string, Material> materials = new();

        public static readonly Mesh
            Gem = Profile(7, new(.001f, -.5f), new(.43f, -.24f), new(.5f, .08f), new(.34f, .35f), new(.001f, .5f)),
            Spike = Profile(5, new(0.001f, -.5f), new(.5f, -.42f), new(.34f, .08f), new(.001f, .5f)),
            Disc = Profile(16, new(0, -.5f), new(.46f, -.5f), new(.5f, -.34f), new(.5f, .34f), new(.46f, .5f), new(0, .5f)),
            Block = Profile(4, new(0, -.5f), new(.67f, -.5f), new(.707f, -.36f), new(.707f, .32f), new(.66f, .5f), new(0, .5f));

        public static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString("#" + hex, out var colour);
            return colour;
        }

        public static Material Metal(string hex, float metal = .45f, float glow = 0)
        {
            // Materials are cached per hex, metal and glow, so equal arguments return the same
            // instance, and any change made to it reaches every user. Smoothness follows metal:
            // the default .45 gives a SmoothStep of .425 and a smoothness of about .43.
            string key = hex + "/" + metal + "/" + glow;
            if (materials.TryGetValue(key, out var shared)) return shared;
            var material = new Material(Resources.Load<Material>(glow > 0 ? "MetalGlow" : "Metal")) { name = hex, enableInstancing = true };
            material.color = Hex(hex);
            material.SetFloat("_Metallic", metal);
            material.SetFloat("_Smoothness", Mathf.Lerp(.23f, .71f, Mathf.SmoothStep(0, 1, metal)));
            if (glow > 0)
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", material.color.linear * glow);
            }
            materials.Add(key, material);
            return material;
        }

        public static UnityEngine.Mesh Profile(int sides, params Vector2[] rings)
        {
            // Every facet gets its own four vertices, so RecalculateNormals shades it flat.
            // Corners sit half a step off the axes: Block's 4 sides at radius .707 land at ±.5, a
            // unit square. Bands between rings of equal height get planar UVs from x and z, while
            // sloped bands wrap u around the sides and take v from height.
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var uvs = new List<Vector2>();
            for (int ring = 0; ring < rings.Length - 1; ring++)
                for (int edge = 0; edge < sides; edge++)
                {
                    int start = vertices.Count;
                    float a = (edge + .5f) * Mathf.PI * 2 / sides, b = (edge + 1.5f) * Mathf.PI * 2 / sides;
                    for (int i = 0; i < 4; i++)
                    {
                        float an = i < 2 ? a : b; var r = rings[ring + (i == 1 || i == 2 ? 1 : 0)];
                        var point = new Vector3(Mathf.Sin(an) * r.x, r.y, Mathf.Cos(an) * r.x);
                        vertices.Add(point);
                        uvs.Add(Mathf.Abs(rings[ring + 1].y - rings[ring].y) < .001f ? new Vector2(point.x + .5f, point.z + .5f) : new Vector2((edge + (i < 2 ? 0 : 1)) / (float)sides, point.y + .5f));
                    }
                    triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                }
            UnityEngine.Mesh mesh = new() { name = "Faceted profile" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Transform Node(string name, Transform parent)
        {
            var node = new GameObject(name).transform;
            // worldPositionStays is false, so the node starts at the parent's origin with identity
            // local rotation and scale.
            node.SetParent(parent, false);
            return node;
        }

        public static Transform Part(Transform parent, string name, Mesh mesh, Vector3 position, Vector3 size, Material mat)
        {
            var node = Node(name, parent);
            node.localPosition = position; node.localScale = size;
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return node;
        }
    }
}
