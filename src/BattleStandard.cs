/*
 * Builds a faction banner from a base, staff and tip plus a cloth grid made at runtime, then
 * ripples the cloth every frame. Raise creates the mesh and keeps an untouched rest copy of its
 * vertices. Update rebuilds the moving copy from that rest copy each frame, so offsets never
 * accumulate, and OnDestroy frees the mesh.
 */
using UnityEngine;

namespace Valrerex {
// Silk banner on a bronze staff, billowing in its faction colours.
public sealed class BattleStandard : MonoBehaviour {
	const int Columns = 9, Rows = 5;
	Mesh cloth;
	Vector3[] rest, points;
	int side;

	public void Raise(int faction) {
		side = faction;
		// Faction 0 mirrors the cloth to negative x, so the two sides' banners fly in opposite
		// directions.
		float sign = side == 0 ? -1f : 1f;
		Forge.Part(transform, "Spire base", Forge.Block, Vector3.zero, new Vector3(0.34f, 0.22f, 0.34f), Forge.Metal("3C4851", 0.45f, 0));
		Forge.Part(transform, "Bronze staff", Forge.Disc, Vector3.up * 0.66f, new Vector3(0.047f, 1.4f, 0.047f), Forge.Metal("BE9862", 0.65f, 0));
		Forge.Part(transform, "Spear tip", Forge.Spike, Vector3.up * 1.45f, new Vector3(0.11f, 0.26f, 0.11f), Forge.Metal("E4C790", 0.7f, 0));

		// The grid is 10 by 6, giving 60 vertices and 90 triangles (270 indices).
		var v = new Vector3[(Rows + 1) * (Columns + 1)]; var uv = new Vector2[v.Length];
		var tri = new int[Columns * Rows * 6]; int o = 0;
		for (int row = 0; row <= Rows; row++)
			for (int col = 0; col <= Columns; col++) {
				int i = row * (Columns + 1) + col; float u = col / (float)Columns, t = row / (float)Rows;
				// Curved free hem and sloping top.
				v[i] = new Vector3(sign * u * 0.62f, 0.83f + t * 0.49f + u * 0.045f - Mathf.Sin(t * Mathf.PI) * u * u * 0.12f, 0.02f);
				uv[i] = new Vector2(u, t);
				if (col == Columns || row == Rows) continue;
				// Two triangles per cell; the cell at row 0, column 0 gives 0,10,1 and 1,10,11.
				foreach (int t2 in new[] { i, i + Columns + 1, i + 1, i + 1, i + Columns + 1, i + Columns + 2 }) tri[o++] = t2;
			}
		cloth = new Mesh { name = "Silk pennant" }; cloth.MarkDynamic();
		rest = v; points = (Vector3[])v.Clone();
		cloth.vertices = v; cloth.uv = uv; cloth.triangles = tri; cloth.RecalculateNormals(); cloth.RecalculateBounds();
		gameObject.AddComponent<MeshFilter>().sharedMesh = cloth;
		// A _Cull of 0 turns culling off, so the one-layer cloth shows from both sides.
		var silk = Forge.Metal(side == 0 ? "3876A7" : "A84A34", 0.1f, 0); silk.SetFloat("_Cull", 0);
		gameObject.AddComponent<MeshRenderer>().sharedMaterial = silk;
	}

	void Update() {
		if (cloth == null) return;
		for (int i = 0; i < rest.Length; i++) {
			// This is 0 at the staff and 1 at the hem, so the staff edge stays still and the wave
			// grows outward.
			float free = (i % (Columns + 1)) / (float)Columns;
			points[i] = rest[i];
			// Integer division gives the row, adding a slower wave down the height.
			points[i].z += free * (0.085f * Mathf.Sin(Time.time * 2.7f - free * 6 + side) + 0.045f * Mathf.Sin(i / (Columns + 1) * 0.54f - free * 4 + Time.time));
			points[i].y += free * 0.028f * Mathf.Sin(Time.time * 2f + free * 3);
		}
		cloth.vertices = points; cloth.RecalculateNormals();
	}

	void OnDestroy() { if (cloth) Destroy(cloth); }
}
}
