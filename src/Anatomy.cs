/*
 * Builds smooth meshes with open ends for body parts. Lathe turns a bottom-to-top list of ring
 * radii around the vertical axis into a shape one unit high, centred on the origin. The shared
 * shapes are built once from fixed profiles. Ribbon sweeps rings of given radii along a path of
 * centre points.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex {
internal static class Anatomy {
	public static readonly Mesh Oval = Lathe(new[] { 0.015f, 0.28f, 0.41f, 0.48f, 0.50f, 0.48f, 0.41f, 0.28f, 0.015f });

	public static readonly Mesh Torso = Lathe(new[] { 0.20f, 0.33f, 0.36f, 0.42f, 0.47f, 0.50f, 0.47f, 0.23f, 0.13f });

	public static readonly Mesh Face = Lathe(new[] { 0.15f, 0.29f, 0.37f, 0.45f, 0.49f, 0.50f, 0.47f, 0.36f, 0.15f });

	public static readonly Mesh Plate = Lathe(new[] { 0.28f, 0.42f, 0.49f, 0.50f, 0.46f, 0.38f, 0.25f, 0.05f });

	public static readonly Mesh Skirt = Lathe(new[] { 0.46f, 0.50f, 0.48f, 0.44f, 0.40f, 0.36f, 0.34f });

	public static Mesh Lathe(float[] rings) {
		int n = rings.Length;
		// Each ring has 25 vertices: 24 segments plus a duplicate at the seam, so u reaches
		// exactly 1.
		var v = new Vector3[25 * n]; var nr = new Vector3[v.Length]; var uv = new Vector2[v.Length];
		var tris = new List<int>();
		for (int ring = 0; ring < n; ring++)
			for (int seg = 0; seg <= 24; seg++) {
				// At least two rings are needed, since y divides by n - 1.
				float u = seg / 24f, y = (float)ring / (n - 1), th = u * Mathf.PI * 2f;
				Vector3 dir = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
				int i = ring * 25 + seg;
				v[i] = dir * rings[ring] + Vector3.up * (y - 0.5f);
				// Change in radius per unit height from the neighbouring rings, halved one-sided
				// at the ends; for Oval ring 1 this is (0.41 - 0.015) * 8 * 0.5 = 1.58.
				float slope = (rings[Mathf.Min(n - 1, ring + 1)] - rings[Mathf.Max(0, ring - 1)]) * (n - 1) * 0.5f;
				nr[i] = (dir - Vector3.up * slope).normalized;
				uv[i] = new Vector2(u, y);
				if (seg != 24 && ring != n - 1) {
					// a is the same segment one ring up, so each quad becomes two triangles.
					int a = i + 24 + 1;
					tris.AddRange(new[] { i, i + 1, a + 1, i, a + 1, a });
				}
			}
		var mesh = new Mesh { name = "Anatomical surface", vertices = v, normals = nr, uv = uv, triangles = tris.ToArray() };
		mesh.RecalculateBounds(); mesh.RecalculateTangents();
		return mesh;
	}

	public static Mesh Ribbon(Vector3[] centers, float[] radii) {
		var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
		for (int ring = 0; ring < centers.Length; ring++) {
			// Each ring faces along the path between its neighbours; this needs at least two
			// centres and a radius for each.
			Vector3 dir = (centers[Mathf.Min(ring + 1, centers.Length - 1)] - centers[Mathf.Max(ring - 1, 0)]).normalized;
			Quaternion q = Quaternion.FromToRotation(Vector3.up, dir);
			for (int seg = 0; seg <= 9; seg++) {
				float th = seg * Mathf.PI * 2f / 9f;
				v.Add(centers[ring] + q * new Vector3(Mathf.Sin(th) * radii[ring], 0f, Mathf.Cos(th) * radii[ring]));
				uv.Add(new Vector2(seg / 9f, (float)ring / (centers.Length - 1)));
				if (ring != centers.Length - 1 && seg != 9) {
					int i = ring * 10 + seg, a = i + 9 + 1;
					tris.AddRange(new[] { i, i + 1, a + 1, i, a + 1, a });
				}
			}
		}
		var mesh = new Mesh(); mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
		return mesh;
	}
}
}
