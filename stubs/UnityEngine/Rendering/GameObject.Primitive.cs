// Stand-in of UnityEngine.GameObject.CreatePrimitive: a unit cube or quad with its mesh, URP's Lit material and a collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        private static Material lit;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var result = new GameObject(type.ToString());
            result.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            if (lit == null) lit = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            result.AddComponent<MeshRenderer>().sharedMaterial = lit;
            result.AddComponent<Collider>();
            return result;
        }

        // The meshes are shared by every primitive of a kind, as Unity's built-in ones are.
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh) && mesh != null) return mesh;
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            // One face of side 1 around centre, spanned by u and v and facing along normal (v x u),
            // wound clockwise as seen from the front, as Unity draws.
            void Face(Vector3 centre, Vector3 u, Vector3 v, Vector3 normal)
            {
                int start = vertices.Count;
                for (int i = 0; i < 4; i++)
                {
                    float a = i == 1 || i == 2 ? .5f : -.5f, b = i >= 2 ? .5f : -.5f;
                    vertices.Add(new Vector3(centre.x + u.x * a + v.x * b, centre.y + u.y * a + v.y * b, centre.z + u.z * a + v.z * b));
                    normals.Add(normal);
                    uvs.Add(new Vector2(a + .5f, b + .5f));
                }
                triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            if (type == PrimitiveType.Quad)
                // Unity's quad lies in the XY plane and faces -Z.
                Face(new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, -1));
            else
            {
                Face(new Vector3(0, 0, -.5f), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, -1));
                Face(new Vector3(0, 0, .5f), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));
                Face(new Vector3(.5f, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0), new Vector3(1, 0, 0));
                Face(new Vector3(-.5f, 0, 0), new Vector3(0, 0, -1), new Vector3(0, 1, 0), new Vector3(-1, 0, 0));
                Face(new Vector3(0, .5f, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0));
                Face(new Vector3(0, -.5f, 0), new Vector3(1, 0, 0), new Vector3(0, 0, -1), new Vector3(0, -1, 0));
            }
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            primitives[type] = mesh;
            return mesh;
        }
    }
}
