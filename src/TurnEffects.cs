/*
 * Builds visual effects for turn-based play. CaptureTrails draws pooled, arcing line trails from a
 * piece to a tile and calls an impact callback once per send. OpeningStudio builds an offscreen
 * scene on layer 29 that its own camera renders into Image each LateUpdate: two decks posed by
 * Shuffle(time), then a coin posed by Toss(time, side). RecruitMotion blends five animation clips
 * by weight and can fade its skinned mesh to transparent. Build must run before Shuffle, Toss or
 * Render, and Initialize must run before Pose or Fade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex {
	internal sealed class CaptureTrails : MonoBehaviour {
		/// <summary>
		/// Finished lines return here for reuse, and allocated caps how many are ever created at
		/// 24. Once that cap is reached with the stack empty, line stays null, so no trail is drawn
		/// but impact still fires.
		/// </summary>
		readonly Stack<LineRenderer> free = new Stack<LineRenderer>();
		int allocated;
		/// <summary>
		/// Waits 0.175s, then draws for about 0.31s. impact fires exactly once: when the head
		/// reaches the target during flight, or at the end if the source was destroyed during the
		/// wait.
		/// </summary>
		public IEnumerator Send(Miniature source, Vector3 tile, Action impact) {
			LineRenderer line = null;
			if (free.Count > 0) line = free.Pop();
			else if (allocated < 24) {
				var lane = new GameObject("Spore filament");
				lane.transform.SetParent(transform, false);
				line = lane.AddComponent<LineRenderer>();
				allocated++;
				line.positionCount = 12; line.numCapVertices = 3; line.useWorldSpace = true;
				line.shadowCastingMode = ShadowCastingMode.Off;
				line.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(.78f, 1f), new Keyframe(1f, .22f));
			}
			// Null when the pool is exhausted, so every later use of line is guarded.
			if (line) line.sharedMaterial = EnergySurface.Get(source.Character.Swimming ? "90CFFF" : "CCFA43", false);
			if (line) line.enabled = false;
			var target = tile + Vector3.up * .065f;
			bool landed = false;
			yield return new WaitForSeconds(0.175f);
			if (source) {
				var start = source.Character.Source;
				// A horizontal sideways offset perpendicular to the flight, so the trail curves as
				// well as rising. It is zero if the target lies straight above or below the start.
				var bend = Vector3.Cross(Vector3.up, target - start).normalized * .17f;
				if (line) line.enabled = true;
				for (float t = 0f; t < 1f; t += Time.deltaTime / .31f) {
					// t * 1.34 reaches 1 at t ≈ 0.746, about 0.23s into the flight.
					if (!landed && t * 1.34f >= 1f) { landed = true; impact(); }
					if (!line) { yield return null; continue; }
					// Full width while t ≤ 5/6, then it thins linearly to zero at t = 1.
					line.widthMultiplier = .083f * Mathf.Clamp01((1f - t) * 6f);
					for (int i = 0; i < 12; i++) {
						// Each point lags the head, with the tail trailing by .34. Example: at t =
						// 0.5 the head (i = 11) is at p = 0.67 and the tail at p = 0.33. The tail
						// reaches the target only at t = 1.
						float p = Mathf.Clamp01(t * 1.34f - .34f * (1f - i / 11f));
						// sin(πp) is zero at both ends, so every point starts and lands on the
						// line between them, peaking .39 up plus the bend at midway.
						line.SetPosition(i, Vector3.Lerp(start, target, p) + (Vector3.up * .39f + bend) * Mathf.Sin(Mathf.PI * p));
					}
					yield return null;
				}
			}
			if (!landed) impact();
			if (line) { line.enabled = false; free.Push(line); }
		}
	}

	internal sealed class OpeningStudio : MonoBehaviour {
		const int Count = 20;
		readonly Transform[,] cards = new Transform[2, Count];
		readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
		Transform packs, coin;
		Camera lens;
		public RenderTexture Image { get; private set; }

		public void Build(Texture2D back) {
			// Fixed size; the camera aspect below is derived from it.
			Image = new RenderTexture(1000, 520, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
			Image.Create(); assets.Add(Image);
			lens = new GameObject("Opening studio camera").AddComponent<Camera>();
			lens.transform.SetParent(transform, false); lens.transform.localPosition = Vector3.back * 9f;
			lens.clearFlags = CameraClearFlags.SolidColor; lens.backgroundColor = Color.clear;
			lens.orthographic = true; lens.orthographicSize = 1.6f; lens.nearClipPlane = 0.1f; lens.farClipPlane = 20f;
			lens.allowHDR = false;
			// Disabled so it renders only through explicit Render calls.
			lens.enabled = false;
			lens.targetTexture = Image; lens.aspect = (float)Image.width / Image.height;
			// Matches the layer 29 that Child gives every object here.
			lens.cullingMask = 1 << 29;
			var front = Finish(back, Color.white, .12f);
			var rear = Finish(null, new Color(.75f, .53f, .24f), .7f);
			// Half-width follows the texture's aspect against a fixed half-height of .705.
			float half = .705f * back.width / back.height;
			var ring = new List<Vector2>();
			// Rounded-rectangle outline traced counterclockwise. Each corner adds six points at
			// 18° steps with radius .055. Corner centers sit one radius inside the edges, for
			// example y = .705 − .055 = .65.
			for (int quarter = 0; quarter < 4; quarter++) {
				float angle = quarter * 90;
				int sign = quarter is 0 or 3 ? 1 : -1;
				var center = new Vector2(sign * (half - .055f), quarter < 2 ? .65f : -.65f);
				for (int i = 0; i <= 5; i++) {
					float a = (angle + 18 * i) * Mathf.Deg2Rad;
					ring.Add(center + .055f * new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
				}
			}
			var deck = Solid(ring, .017f, new Vector2(half, .705f)); assets.Add(deck);
			packs = Child("Shuffling decks", transform);
			// All 40 cards share one mesh: the card face on both flat sides and the tinted
			// material on the rim.
			for (int side = 0; side < 2; side++) for (int i = 0; i < Count; i++) cards[side, i] = Prop("Card", packs, deck, front, front, rear);
			var coinRing = new List<Vector2>();
			// The radius alternates every two degrees between .94 and .929, giving a ridged rim.
			for (int i = 0; i < 360; i++) { float a = i * Mathf.PI / 180f, r = i % 4 < 2 ? .94f : .929f; coinRing.Add(r * new Vector2(Mathf.Cos(a), Mathf.Sin(a))); }
			var medal = Solid(coinRing, .107f, Vector2.one * .94f); assets.Add(medal);
			// Heads goes on the −z face, which faces the camera at z = −9, and tails on the +z
			// face.
			coin = Prop("Initiative coin", transform, medal,
				Finish(Resources.Load<Texture2D>("Opening/Heads"), Color.white, .38f),
				Finish(Resources.Load<Texture2D>("Opening/Tails"), Color.white, .38f), rear);
			coin.gameObject.SetActive(false);
			// Puts the decks in their starting pose.
			Shuffle(0f);
		}
		Material Finish(Texture image, Color tint, float polish) {
			var material = new Material(Resources.Load<Shader>("Opening/OpeningMetal"));
			if (image) material.mainTexture = image;
			material.color = tint; material.SetFloat("_Polish", polish);
			// Every material is recorded so OnDestroy can destroy it.
			assets.Add(material); return material;
		}
		static Transform Child(string label, Transform parent) { var t = new GameObject(label).transform; t.SetParent(parent, false); t.gameObject.layer = 29; return t; }
		static Transform Prop(string name, Transform parent, Mesh mesh, params Material[] mats) {
			var t = Child(name, parent); t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			t.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mats; return t;
		}
		/// <summary>
		/// Extrudes a closed outline into a slab centred on z = 0. Submesh 0 is the −z cap, 1 the
		/// +z cap and 2 the rim. Caps are fans from the origin, so the outline must be visible
		/// whole from there.
		/// </summary>
		internal static Mesh Solid(List<Vector2> ring, float thickness, Vector2 half) {
			var p = new List<Vector3>(); var uv = new List<Vector2>(); var normals = new List<Vector3>();
			const int Side = 2; var tris = new List<int>[3] { new List<int>(), new List<int>(), new List<int>() };
			void V(Vector2 v, float z, Vector3 n, Vector2 tex) { p.Add(new Vector3(v.x, v.y, z)); normals.Add(n); uv.Add(tex); }
			for (int sign = 0; sign < 2; sign++) {
				float side = sign == 0 ? -1 : 1; float z = side * thickness / 2f; var n = Vector3.forward * side;
				int c = p.Count; V(Vector2.zero, z, n, Vector2.one * .5f);
				// Maps the outline bounds given by half onto 0..1, so v.x = half.x gives u = 1. v
				// is flipped on the −z side so images read the right way on both faces.
				foreach (var v in ring) V(v, z, n, new Vector2(.5f + .5f * v.x / half.x, .5f - side * .5f * v.y / half.y));
				// Winding flips per side so that both caps face outward.
				for (int i = 0; i < ring.Count; i++) { int a = c + 1 + i, b = c + 1 + (i + 1) % ring.Count; tris[sign].AddRange(new[] { c, sign == 0 ? b : a, sign == 0 ? a : b }); }
			}
			for (int i = 0; i < ring.Count; i++) {
				// For a counterclockwise outline, (edge.y, −edge.x) points outward.
				var a = ring[i]; var b = ring[(i + 1) % ring.Count]; var edge = b - a; var n = new Vector3(edge.y, -edge.x, 0f).normalized;
				int q = p.Count;
				V(a, -thickness / 2, n, Vector2.zero); V(b, -thickness / 2, n, Vector2.right); V(b, thickness / 2, n, Vector2.one); V(a, thickness / 2, n, Vector2.up);
				tris[Side].AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
			}
			var mesh = new Mesh(); mesh.SetVertices(p); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.subMeshCount = 3;
			for (int i = 0; i < 3; i++) mesh.SetTriangles(tris[i], i);
			return mesh;
		}
		static float Ease(float t) { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t)); }
		public void Shuffle(float time) {
			for (int side = 0; side < 2; side++) for (int i = 0; i < Count; i++) {
					// The second deck runs .34s behind the first, and each deck takes 3.1s. Cards
					// 0–9 form one pile and 10–19 the other.
					float t = Mathf.Clamp01((time - side * .34f) / 3.1f); bool pile = i >= 10;
					int rank = i % 10; float direction = pile ? 1f : -1f;
					// The piles split apart during the first 20% of the time. Each card then falls
					// in its own .13 window, offset by rank and by pile so the two piles
					// alternate.
					float hold = Ease(t / .2f), fan = Ease((t - .23f - rank * .014f - (pile ? .014f : 0f)) / .13f);
					// gather removes the leftover roll between .79 and .97 of the time.
					float arc = Mathf.Sin(fan * Mathf.PI), gather = Ease((t - .79f) / .18f);
					float packet = hold * (1f - fan);
					// Depth moves from i to an interleaved slot. Example: card 12 (rank 2, second
					// pile) ends at 5, and card 2 ends at 4.
					float order = Mathf.Lerp(i, rank * 2 + (pile ? 1 : 0), fan);
					var start = Quaternion.Euler(24, side == 0 ? 9 : -9, side == 0 ? -8 : 8);
					var local = new Vector3(direction * (.53f * packet + .07f * arc), .08f * packet, .024f * -order - .34f * arc);
					var anchor = new Vector3(side == 0 ? -1.3f : 1.3f, -.11f, 0f);
					var card = cards[side, i]; card.localPosition = anchor + start * local;
					card.localRotation = start * Quaternion.Euler(-18f * arc, direction * 22f * arc, direction * (13f * packet + 4f * arc) * (1f - gather));
				}
		}
		public void Toss(float time, int side) {
			// The first call swaps the decks for the coin.
			if (!coin.gameObject.activeSelf) { packs.gameObject.SetActive(false); coin.gameObject.SetActive(true); }
			// The flight lasts 1.95s. arc is a parabola peaking at 1 when u = .5, and spin eases
			// out.
			float u = Mathf.Clamp01(time / 1.95f), arc = 4f * u * (1f - u), spin = 1f - Mathf.Pow(1f - u, 1.38f);
			// A damped wobble once the coin has landed.
			float settle = Mathf.Max(0f, time - 1.95f);
			// Decays quickly: after one second the amplitude is below .002.
			float ring = Mathf.Exp(-6.5f * settle) * Mathf.Sin(18f * settle);
			coin.localPosition = new Vector3(.1f * Mathf.Sin(u * Mathf.PI * 2f), -.23f + .72f * arc + .05f * Mathf.Abs(ring), 0f);
			// Side 0 makes four full turns and ends showing the face it started with. Side 1 adds
			// a half turn to show the other face.
			coin.localRotation = Quaternion.Euler((1440 + 180 * side) * spin + 10f * ring, 18f * Mathf.Sin(u * Mathf.PI * 3f) + 5f * ring, 9f * arc);
			coin.localScale = Vector3.one * (.88f + .18f * arc);
		}
		public void Render() { if (lens) lens.Render(); }
		void LateUpdate() { Render(); }
		void OnDestroy() {
			// The texture is detached from the camera before it is released.
			if (lens) lens.targetTexture = null;
			if (Image) Image.Release();
			foreach (var asset in assets) if (asset) Destroy(asset);
		}
	}

	public sealed class PerformanceSkin : ScriptableObject {
		public Mesh geometry;
		public int count, originalVertices;
		public string[] labels;
		public int[] parents;
		public Vector3[] restPoints;
	}

	[Serializable] internal sealed class BulletinFeed { public Item[] articles; public string message; [Serializable] public sealed class Item { public string id, title, body; public int revision; } }
	[Serializable] internal sealed class SupportReport { public string key, category, body, context; }

	/// <summary>
	/// Clips never advance on their own. Pose sets their times and weights each call, then samples
	/// them.
	/// </summary>
	public sealed class RecruitMotion : MonoBehaviour {
		Animation player;
		AnimationState idle, walk, brace, drive, stagger;
		Material fading; SkinnedMeshRenderer skin;
		public void Initialize() {
			player = GetComponent<Animation>(); skin = GetComponentInChildren<SkinnedMeshRenderer>();
			idle = State("Carry"); walk = State("Carry walk"); brace = State("Brace");
			drive = State("Shoulder drive"); stagger = State("Stagger");
		}

		/// <summary>
		/// Speed 0 and weight 0 leave the clip idle until Pose drives it.
		/// </summary>
		AnimationState State(string clip) { var state = player[clip]; state.enabled = true; state.speed = 0f; state.weight = 0f; return state; }
		public void Pose(float clock, float stride, float swing, float recoil) {
			// A backward swing counts double, and recoil overrides both. Example: recoil .25 and
			// swing −.3 give guard = .6 × .75 = .45.
			float r = Mathf.Clamp01(recoil), guard = Mathf.Clamp01(Mathf.Abs(swing) * (swing < 0f ? 2f : 1f)) * (1f - r);
			// Walking counts only while stride is strictly between 0 and 1. In the example, move
			// is .3 and idle ends at 0. Since guard ≤ 1 − r, the weights always sum to 1.
			float move = (stride > 0f && stride < 1f ? 1f : 0f) * (1f - r - guard);
			idle.time = Mathf.Repeat(clock, idle.length);
			idle.weight = Mathf.Max(0f, 1f - r - guard - move);
			walk.normalizedTime = stride; walk.weight = move;
			// Brace, drive and stagger are held at their final frame; only weight changes them.
			brace.normalizedTime = 1f; brace.weight = swing < 0f ? guard : 0f;
			drive.normalizedTime = 1f; drive.weight = swing >= 0f ? guard : 0f;
			stagger.normalizedTime = 1f; stagger.weight = r;
			player.Sample();
		}
		/// <summary>
		/// The first call takes the renderer's own material instance and switches it to
		/// alpha-blended transparency. OnDestroy destroys that instance.
		/// </summary>
		public void Fade(float amount) {
			if (!fading) {
				fading = skin.material;
				fading.SetFloat("_Surface", 1f); fading.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
				fading.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha); fading.SetFloat("_ZWrite", 0f);
				fading.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); fading.renderQueue = (int)RenderQueue.Transparent;
			}
			var tint = fading.GetColor("_BaseColor"); tint.a = amount; fading.SetColor("_BaseColor", tint);
			// Shadows stay on only while the figure is more than half opaque.
			skin.shadowCastingMode = amount > .5f ? ShadowCastingMode.On : ShadowCastingMode.Off;
		}
		void OnDestroy() { if (fading) Destroy(fading); }
	}
}
