/*
 * Ground inlays are flat quads that share one material from the CourtInlay shader and differ only
 * by a per-renderer property block carrying _Ink and _Design. Make builds every inlay. Ground
 * makes one that LateUpdate keeps under a miniature, Enchant and SetElement make a fixed tile that
 * then stops updating, and Capture makes one that Begin times so it removes itself. LateUpdate
 * tells the modes apart by duration: zero means follow a miniature, anything else means timed.
 * Showcase separately decides which cards count as rare.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    public sealed class CourtInlay : MonoBehaviour
    {
        private MaterialPropertyBlock block;
        private MeshRenderer surface;
        private Miniature miniature;
        private Color tint;
        /// <summary>
        /// x is 0 when following, 2 for a capture and 3 for an element tile; y is a 0-to-1 timer,
        /// or a position-based offset on tiles; z is the capture angle in radians or the element
        /// index.
        /// </summary>
        private Vector4 design;                            // x mode y progress z aux w state
        private float born, duration;

        internal static bool Showcase(Card c)
        {
            // Names must match exactly and case-sensitively, including the typographic apostrophe
            // and the degree sign in the set.
            return RareCards.Contains(c.name) || (c.cost == 10 && c.unique);
        }

        private static readonly HashSet<string> RareCards = new HashSet<string>
        {
            "Aldous the Archmage", "Ascension", "Aurelius the Warden", "Bastion", "Valen the Bezerker",
            "Brawler Blessing", "Kaelen the Conqueror", "360° Control Cannon", "Vespera the Deadeye",
            "Field Engineer", "Mage Blessing", "Malachar the Mastermind", "Marksman Blessing",
            "Mind Control", "Nuke", "Resurrection", "Seraphine, Guardian Angel", "Elara the Stormcaller",
            "Titan’s Blessing", "Vanguard Blessing", "Aetherion the Arbiter", "Earth Elemental",
            "Earth Titan", "Electric Elemental", "Electric Titan", "Fire Elemental", "Fire Titan",
            "Obsidian Behemoth", "Unbreakable Earth", "Water Elemental", "Water Titan"
        };

        private static Mesh plane;
        private static Material enamel;
        /// <summary>
        /// Indexed by Fighter.Side, so sides must be 0 or 1.
        /// </summary>
        private static readonly Color[] TeamInk =
            { Forge.Hex(Arena.Team(0)), Forge.Hex(Arena.Team(1)) };

        private static CourtInlay Make(Transform parent, Vector3 pos, float diameter)
        {
            // The quad and material are built on first use and shared by every inlay; the
            // triangles face up and the uvs span 0 to 1.
            if (!plane)
            {
                plane = new Mesh { name = "Paving inlay" };
                plane.vertices = new[]
                {
                    new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f),
                    new Vector3(.5f, 0, .5f), new Vector3(-.5f, 0, .5f)
                };
                plane.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                plane.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                plane.RecalculateBounds();
            }
            if (!enamel) enamel = new Material(Resources.Load<Shader>("CourtInlay"));
            enamel.SetFloat("_Contact", 0.78f);
            Transform node = Forge.Node("Paving inlay", parent);
            node.position = pos;
            node.localScale = Vector3.one * diameter;
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = plane;
            CourtInlay inlay = node.gameObject.AddComponent<CourtInlay>();
            inlay.block = new MaterialPropertyBlock();
            inlay.surface = node.gameObject.AddComponent<MeshRenderer>();
            inlay.surface.sharedMaterial = enamel;
            inlay.surface.shadowCastingMode = ShadowCastingMode.Off;
            inlay.surface.receiveShadows = false;
            return inlay;
        }

        /// <summary>An inlay laid under a miniature that follows it until the miniature is gone.</summary>
        internal static void Ground(Miniature model)
        {
            // Placed beside the miniature under the same parent, not under the miniature itself,
            // and 0.88 across; LateUpdate runs at once to place and tint it before the first
            // render.
            CourtInlay inlay = Make(model.transform.parent, model.transform.position, 0.88f);
            inlay.miniature = model;
            inlay.LateUpdate();
        }

        private static Mesh enchanted;

        /// <summary>An enchanted tile: the paving plane with two upright strips, the mesh shared by
        /// every such tile and built once.</summary>
        internal static CourtInlay Enchant(Transform parent, Vector3 at)
        {
            // Make runs first because the strip mesh below copies the plane it creates; the tile
            // is lifted 0.009, below capture inlays at 0.015.
            CourtInlay inlay = Make(parent, at + Vector3.up * 0.009f, 0.98f);
            if (!enchanted)
            {
                // Two upright strips on either side of the tile's centre, their uvs shifted past the plane's.
                var v = new List<Vector3>(plane.vertices);
                var u = new List<Vector2>(plane.uv);
                var t = new List<int>(plane.triangles);
                for (int k = 1; k <= 2; k++)
                {
                    int b = v.Count;
                    float o = k == 1 ? -0.31f : 0.31f;
                    v.AddRange(new[]
                    {
                        new Vector3(-.5f, 0, o), new Vector3(.5f, 0, o),
                        new Vector3(.5f, .32f, o), new Vector3(-.5f, .32f, o)
                    });
                    // The uvs shift by 2, then by 4, so the strips read u in 2 to 3 and 4 to 5
                    // while the plane keeps 0 to 1.
                    foreach (Vector2 f in plane.uv) u.Add(f + Vector2.right * (2 * k));
                    foreach (int i in plane.triangles) t.Add(b + i);
                }
                enchanted = new Mesh { name = "Elemental paving and relief" };
                enchanted.SetVertices(v);
                enchanted.SetUVs(0, u);
                enchanted.SetTriangles(t, 0);
            }
            inlay.GetComponent<MeshFilter>().sharedMesh = enchanted;
            return inlay;
        }

        /// <summary>Sets an enchanted tile's element pattern and ink colour; a Thunderstorm marks the
        /// pattern's state channel.</summary>
        internal void SetElement(string element)
        {
            // Earth is 0, Fire 1, Water 2; any other name, Thunderstorm included, is 3.
            int caster = element == "Earth" ? 0 : element == "Fire" ? 1
                : element == "Water" ? 2 : 3;
            Vector3 p = transform.position;
            // y is a repeatable per-position offset in [0, 19): a tile at x 1, z 2 gives 80.83,
            // which wraps to 4.83.
            design = new Vector4(3f, Mathf.Repeat(p.x * 17.37f + p.z * 31.73f, 19f),
                caster, element == "Thunderstorm" ? 1 : 0);
            tint = Forge.Hex(element == "Earth" ? "D6CB96" : element == "Fire" ? "F4A967"
                : element == "Water" ? "9DD8DE" : "D7C6EA");
            block.SetVector("_Design", design);
            block.SetColor("_Ink", tint);
            surface.SetPropertyBlock(block);
            // With no duration and no miniature, LateUpdate would destroy the tile, so this must
            // run in the same frame Enchant made it.
            enabled = false;             // nothing to track
        }

        internal static void Capture(Transform parent, Vector3 from, Vector3 to, int side)
        {
            CourtInlay inlay = Make(parent, to + Vector3.up * 0.015f, 0.98f);
            // The angle is atan2 of the move in the ground plane: from (0,0) to (1,1) in x and z
            // it gives π/4 ≈ 0.785; the inlay lasts 0.34 s.
            inlay.Begin(2, Mathf.Atan2(to.z - from.z, to.x - from.x), Arena.Team(side), 0.34f);
        }

        /// <summary>A timed inlay of the given kind and shape that runs for <paramref name="seconds"/>
        /// and then removes itself.</summary>
        private void Begin(int kind, float shape, string color, float seconds)
        {
            // seconds must be above 0, because a zero duration switches LateUpdate to follow mode.
            design = new Vector4(kind, 0f, shape, 0f);
            duration = seconds;
            born = Time.time;
            tint = Forge.Hex(color);
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (duration == 0f)
            {
                // follows its miniature until the miniature is gone
                if (!miniature) { Destroy(gameObject); return; }
                // A hidden miniature hides its inlay and skips the update, which keeps the last
                // tint and state.
                surface.enabled = miniature.gameObject.activeInHierarchy;
                if (!surface.enabled) return;
                Fighter f = miniature.Unit;
                Vector3 p = miniature.transform.position;
                // The height is pinned just above the arena's ground point, whatever the
                // miniature's own height.
                p.y = Arena.Point(0).y + 0.01f;
                transform.position = p;
                tint = TeamInk[f.Side];
                tint.a = miniature.SurfaceOpacity * miniature.Fade * miniature.Arrival;
                // Priority: rooted or frozen gives 1, else warded gives 2, else HP shown above
                // maximum gives 3, else 0.
                design.w = f.ElectricRoot || f.FrozenThrough > 0 ? 1
                    : f.Ward != null ? 2 : miniature.DisplayHP > f.MaxHP ? 3 : 0;
            }
            else
            {
                // Progress runs from 0 to 1 over the lifetime; at 0.17 s of 0.34 it is 0.5.
                design.y = (Time.time - born) / duration;
                if (design.y >= 1f) { Destroy(gameObject); return; }
            }
            block.SetColor("_Ink", tint);
            block.SetVector("_Design", design);
            surface.SetPropertyBlock(block);
        }
    }
}
