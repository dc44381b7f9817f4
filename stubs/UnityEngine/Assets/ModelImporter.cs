// Stand-in of Unity's model importer: a Wavefront OBJ file under Resources/ loads as its Mesh, or as a model whose root carries that mesh.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    internal static class ModelImporter
    {
        /// <summary>
        /// Reads the positions (v) and faces (f, each fanned into triangles) of an OBJ file; other
        /// lines are skipped. Indices are 1-based, negative ones count back from the last
        /// position, as the format says.
        /// </summary>
        internal static Mesh ReadMesh(string file, string name)
        {
            var points = new List<Vector3>();
            var triangles = new List<int>();
            foreach (string line in File.ReadLines(file))
            {
                string[] parts = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v")
                    points.Add(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                else if (parts[0] == "f")
                {
                    var corners = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        int index = int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture);
                        corners[i - 1] = index > 0 ? index - 1 : points.Count + index;
                    }
                    for (int i = 2; i < corners.Length; i++) triangles.AddRange(new[] { corners[0], corners[i - 1], corners[i] });
                }
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(points);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Gives a loaded model its mesh, as Unity imports a one-mesh model: a MeshFilter holding
        /// it and a MeshRenderer on the model's root.
        /// </summary>
        internal static void Fill(GameObject model, string file)
        {
            model.AddComponent<MeshFilter>().sharedMesh = ReadMesh(file, model.name);
            model.AddComponent<MeshRenderer>();
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
