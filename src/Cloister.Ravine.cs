/*
 * Builds procedural scenery as meshes, lights and material changes on this object's transform.
 * Portal makes an arched panel from a triangle strip and rims it with brass segments and studs;
 * when hot, it also adds an iron grille and a light through Glow. Ravine sets up five rock
 * materials, scatters spires that Loft turns into jittered, faceted rocks, scatters rubble from a
 * seeded generator, then calls Dragon. Dragon assembles the creature from dozens of Loft tubes,
 * building each flank twice with mirrored x, and adds fire and lights. WaveMark stands apart: it
 * hands Bezier stroke segments to a caller's draw callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class Cloister
    {
        /// <summary>The arched entrance panel with its brass rim and studs. A hot portal
        /// adds an iron grille of spiked bars and studded rails, a seal and a bounce light.</summary>
        private void Portal(float x, bool hot)
        {
            // The panel is a strip of 49 vertex pairs: a bottom vertex at height 0, then a top
            // vertex on the arch curve. Because of this order, index 2i is always a bottom vertex
            // and 2i + 1 a top vertex.
            var positions = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            const int steps = 48;
            for (int i = 0; i <= steps; i++)
            {
                // u runs from −1 to 1 across the panel, and top traces a half-ellipse above a 1.06
                // base: u = 0 gives 1.06 + 1.65 = 2.71, while u = ±1 gives 1.06.
                float t = (float)i / steps, u = t * 2f - 1f;
                float top = 1.06f + 1.65f * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                positions.Add(V(u * 1.39f, 0f, 0f));
                positions.Add(V(u * 1.39f, top, 0f));
                uv.Add(new Vector2(t, 0f));
                // Dividing by 2.71, the crown height, maps the texture's v from 0 at the bottom to
                // exactly 1 at the crown.
                uv.Add(new Vector2(t, top / 2.71f));
                int k = i * 2;
                // Each column except the last joins the next one with two triangles,
                // bottom-top-nexttop and bottom-nexttop-nextbottom, giving 48 quads.
                if (i < steps)
                    tris.AddRange(new[] { k, k + 1, k + 3, k, k + 3, k + 2 });
            }
            var mesh = new Mesh { name = "Vaulted entrance" };
            mesh.SetVertices(positions);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            owned.Add(mesh);
            // The material is chosen in priority order: tidal beats arcane, arcane beats hot, and
            // only a panel with none of the three loads the Gate material from Resources.
            Place(mesh, tidal ? verdigris : arcane ? portalInk : hot ? furnace : Resources.Load<Material>("Surfaces/Gate"),
                  V(x, 0.48f, 5.76f), Vector3.one, Quaternion.identity);
            for (int i = 0; i < 35; i++)
            {
                // The angles (i + .5)π/35 sample the upper half-ellipse from +x to −x. The
                // half-step offset keeps both end segments off the base line.
                float a = (i + .5f) * Mathf.PI / 35f, u = Mathf.Cos(a), v = Mathf.Sin(a);
                // Each segment is turned to follow the rim, using atan2 of the per-axis scaled
                // direction of travel (−sin a, cos a). At the crown, a = π/2, this gives atan2(0,
                // −1.39) = 180°, a horizontal segment.
                float angle = Mathf.Atan2(1.64f * Mathf.Cos(a), -1.39f * Mathf.Sin(a)) * Mathf.Rad2Deg;
                Box(brass, x + 1.51f * u, 1.54f + 1.75f * v, 5.355f, .173f, .035f, .036f, angle);
            }
            for (int i = 0; i < 23; i++)
            {
                float a = (i + .5f) * Mathf.PI / 23f;
                // The studs use slightly smaller radii than the rim segments (1.42 and 1.62
                // against 1.51 and 1.75), so they sit just inside the brass band.
                Round(Forge.Gem, brass, x + 1.42f * Mathf.Cos(a), 1.54f + 1.62f * Mathf.Sin(a),
                      5.365f, .074f, .074f, .055f);
            }
            // The grille, the seal and the light below are all built only for a hot portal.
            if (!hot) return;
            // Thirteen bars run from −1.248 to 1.248, spaced .208 apart, and each bar's height
            // follows the arch: top is 2.62 at cx = 0 and drops to about 1.74 at cx = ±1.248.
            for (int i = -6; i <= 6; i++)
            {
                float cx = i * .208f;
                float top = 1.04f + 1.58f * Mathf.Sqrt(1f - Mathf.Pow(cx / 1.39f, 2f));
                Box(iron, x + cx, .64f + (top - .16f) / 2f, 5.645f, .079f, top - .16f, .085f);
                // The spike is flipped 180° about z and set at .58, just under the .64 where the
                // bar term starts.
                Place(Forge.Spike, iron, V(x + cx, .58f, 5.645f), V(.128f, .23f, .128f),
                      Quaternion.Euler(0f, 0f, 180f));
            }
            for (int r = 0; r < 5; r++)
            {
                // The five rails sit at .91, 1.38, 1.85, 2.32 and 2.79.
                float v = .91f + r * .47f;
                // Rails below 1.54 keep the full half-width of 1.36, and higher rails narrow with
                // the arch. For example, v = 2.79 gives 1.36·√(1 − (1.25/1.62)²) ≈ .87.
                float half = 1.36f * Mathf.Sqrt(1f - Mathf.Pow(Mathf.Max(0f, v - 1.54f) / 1.62f, 2f));
                Box(iron, x, v, 5.57f, half * 2f, .103f, .07f);
                // Studs go on every second bar position, but only where they fit inside the rail.
                // The three lower rails get all seven; the rails at 2.32 and 2.79 get only five,
                // because ±1.248 exceeds their half-widths of about 1.19 and .87.
                for (int i = -6; i <= 6; i += 2)
                    if (Mathf.Abs(i * .208f) < half)
                        Round(Forge.Gem, brass, x + i * .208f, v, 5.516f, .064f, .064f, .05f);
            }
            // The same flag both adds FurnaceSeal and picks intensity 9 over 19 for the light.
            bool cheap = QualitySettings.globalTextureMipmapLimit < 3;
            if (cheap) FurnaceSeal(x);
            Glow(V(x, 1.12f, 4.86f), cheap ? 9 : 19, 5.4f);
        }

        /// <summary>A warm point light without shadows, bound to the atmosphere setting.</summary>
        private void Glow(Vector3 p, float power, float range)
        {
            // Every call creates a new child node and light, so a later call never replaces an
            // earlier one.
            var node = Forge.Node("Furnace bounce", transform);
            node.position = p;
            var torch = node.gameObject.AddComponent<Light>();
            torch.type = LightType.Point; torch.color = Forge.Hex("FF6817");
            torch.range = range; torch.intensity = power; torch.shadows = LightShadows.None;
            // KeepAtmosphere receives the light together with the ember material.
            node.gameObject.AddComponent<KeepAtmosphere>().Bind(torch, ember);
        }

        /// <summary>A closed, capped tube through elliptical rings. Every second vertex of a
        /// ring is pulled slightly inward.</summary>
        private void Loft(Material m, int sides, params (Vector3 c, float rx, float ry)[] rings)
        {
            // Vertices are laid out ring by ring, so vertex k of ring r has index r·sides + k. The
            // triangle and cap indices below rely on this order.
            var v = new List<Vector3>(); var t = new List<int>();
            Vector3 side0 = Vector3.right;
            for (int r = 0; r < rings.Length; r++)
            {
                var (c, rx, ry) = rings[r];
                // The tangent is a central difference between the neighbouring ring centres,
                // falling back to a one-sided difference at the first and last rings.
                Vector3 tangent = (rings[Mathf.Min(r + 1, rings.Length - 1)].c
                    - rings[Mathf.Max(r - 1, 0)].c).normalized;
                // side0 carries over from the previous ring and is only re-projected, which stops
                // the rings from twisting. If side0 is nearly parallel to the tangent, the
                // projection would collapse, so it switches to forward first.
                if (Mathf.Abs(Vector3.Dot(side0, tangent)) > .99f) side0 = Vector3.forward;
                side0 = Vector3.ProjectOnPlane(side0, tangent).normalized;
                Vector3 up = Vector3.Cross(tangent, side0);
                for (int k = 0; k < sides; k++)
                {
                    float angle = k * 2f * Mathf.PI / sides;
                    // Even vertices stay on the ellipse and odd ones sit at 96.5% of it, fluting
                    // the tube lengthwise. With an odd side count, the last and first vertices are
                    // both at full radius, so two full vertices meet at the seam.
                    float layer = k % 2 == 0 ? 1f : .965f;
                    v.Add(c + layer * (side0 * (Mathf.Cos(angle) * rx)
                                   + up * (Mathf.Sin(angle) * ry)));
                    // b wraps around to vertex 0 of the same ring after the last side.
                    int a = r * sides + k, b = r * sides + (k + 1) % sides;
                    if (r > 0) t.AddRange(new[] { a - sides, b - sides, b, b, a, a - sides });
                    // Caps are fans from vertex 0 of the ring, skipping k = 0 and the last k,
                    // whose triangles would be degenerate. The first cap winds 0, b, a and the
                    // last winds r·sides, a, b, so the two caps face opposite ways.
                    if (k > 0 && k < sides - 1)
                    {
                        if (r == 0) t.AddRange(new[] { 0, b, a });
                        if (r == rings.Length - 1) t.AddRange(new[] { r * sides, a, b });
                    }
                }
            }
            // Only nine-sided lofts, which Ravine uses for its spires, get the rock treatment;
            // every other side count stays a smooth tube with shared vertices.
            if (sides == 9)
            {
                // Rocks: jitter the vertices, split every triangle into four with jittered
                // edge midpoints, then unshare the vertices for flat faces.
                for (int k = 0; k < v.Count; k++) v[k] += V(Between(-.13f, .13f),
                    Between(-.13f, .13f), Between(-.13f, .13f));
                var refined = new List<int>();
                var mids = new Dictionary<(int, int), int>();
                // Mid caches one midpoint per undirected edge, keyed with the smaller index first.
                // Both triangles on an edge therefore split at the same jittered point, and no
                // cracks open.
                int Mid(int a, int b)
                {
                    var e = (Mathf.Min(a, b), Mathf.Max(a, b));
                    if (mids.TryGetValue(e, out int id)) return id;
                    id = v.Count; mids.Add(e, id);
                    // The midpoint jitter is capped at 12% of the edge length and never exceeds
                    // .085: a .5 edge gets ±.06, a 1.0 edge ±.085.
                    float cap = Mathf.Min(.085f, Vector3.Distance(v[a], v[b]) * .12f);
                    v.Add((v[a] + v[b]) * .5f + V(Between(-cap, cap), Between(-cap, cap),
                                                  Between(-cap, cap)));
                    return id;
                }
                for (int i = 0; i < t.Count; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    // Each triangle becomes three corner triangles plus the middle one, all
                    // keeping the original winding.
                    refined.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                }
                t = refined;
                var separated = new List<Vector3>(t.Count);
                // Giving every triangle corner its own vertex makes the normal recalculation
                // produce flat faces. A three-ring spire goes from 50 triangles on 27 ring
                // vertices to 200 triangles on 600 vertices.
                for (int i = 0; i < t.Count; i++)
                {
                    separated.Add(v[t[i]]); t[i] = i;
                }
                v = separated;
            }
            var mesh = new Mesh { name = "Sculpt section" };
            mesh.SetVertices(v); mesh.SetTriangles(t, 0); mesh.RecalculateNormals();
            owned.Add(mesh);
            // The vertices already hold their final placement, so the mesh is placed with zero
            // offset, unit scale and no rotation.
            Place(mesh, m, Vector3.zero, Vector3.one, Quaternion.identity);
        }

        /// <summary>The canyon: basalt spires, some with glowing seams, kept low on the
        /// floor where the dragon lies, then scattered rubble and the dragon itself.</summary>
        private void Ravine(int s)
        {
            // Spires and rubble both cycle through these five materials by index modulo 5.
            var rock = new[]
            {
                Basalt("48404B"), Basalt("554E5A"), Basalt("3E3741"),
                Basalt("675B5A"), Basalt("413A49"),
            };
            foreach (int i in new[] { 0, 2, 4 })
            {
                // Materials 0, 2 and 4 get emissive seams, and colour components above 1 push the
                // emission past full intensity.
                rock[i].EnableKeyword("_EMISSION");
                rock[i].SetTexture("_EmissionMap", RockSeams());
                rock[i].SetColor("_EmissionColor", new Color(3.9f, 1.45f, .28f));
            }
            // These are 230 attempts, not 230 spires, because the clearance test below skips some.
            for (int i = 0; i < 230; i++)
            {
                float x = Between(8.65f, 15f), y = Between(-10f, 5.8f);
                // The first branch gives heights of .41 to 2.85; otherwise heights stay between
                // .015 and .35.
                float a = Between(.17f, .91f), tall = (x > 11.35f || y > 6f)
                    ? Between(.41f, 2.85f) : Between(.015f, .35f);
                // Any spire whose base would come within .68 + a of (10.22, 2.45) is skipped, so
                // wider spires keep further away. For example, a = .5 needs a distance of at least
                // 1.18.
                if (Vector2.Distance(new Vector2(x, y), new Vector2(10.22f, 2.45f)) < .68f + a) continue;
                if (x < 10.8f && y > 1.5f && y < 3.6f) tall = .035f; // broad canyon floor
                // x is multiplied by s, as in Dragon, and the base height depends on y through
                // Descent.
                var b = V(s * x, -.24f - Descent(y), y);
                var tilt = V(Between(-.32f, .32f), 0f, Between(-.26f, .26f));
                // A spire has three rings: an a by .76a base; a middle ring of .8a by .53a at .72
                // of the height plus .14; and a tip of .37a at full height plus .24. Tilt is added
                // once and then 1.5 times, so the lean grows towards the top. With a = .5 and tall
                // = 2, the middle sits 1.58 up and the tip 2.24.
                Loft(rock[i % 5], 9, (b, a, a * .76f),
                     (b + Vector3.up * (tall * .72f + .14f) + tilt, a * .8f, a * .53f),
                     (b + Vector3.up * (tall + .24f) + tilt * 1.5f, a * .37f, a * .31f));
            }
            // The fixed seed gives the same rubble every run, independent of Between. Adding or
            // reordering F() calls reshuffles every later stone.
            var debris = new System.Random(313);
            float F() => (float)debris.NextDouble();
            for (int i = 0; i < 480; i++)
            {
                // x spans 9.1 to 13.7, and y runs from 5 down towards −12.
                float x = 9.1f + F() * 4.6f, y = 5f - F() * 17f;
                float size = .07f + .32f * F();
                if (x < 10.95f && y > 1.65f && y < 3.2f) continue; // flat creature floor
                // Each stone is squashed to 1.4 by .78 by 1, times a size of .07 to .39.
                Place(Forge.Gem, rock[i % 5],
                      V(s * x, -.12f - Descent(y), y),
                      V(1.4f, .78f, 1f) * size,
                      Quaternion.Euler(F() * 90f, F() * 360f, F() * 60f));
            }
            Dragon(s);
        }

        /// <summary>The sleeping dragon, lofted from sections and mirrored about its spine,
        /// with mouth fire and warm lights.</summary>
        private void Dragon(int s)
        {
            // P offsets x by s·9.55 only and never multiplies the local x by s, so the mirroring
            // comes from the sx loop below.
            Vector3 P(float x, float y, float z) => V(s * 9.55f + x, y, z);
            Material hide = obsidian, membrane = edge,
                     scale = Basalt("373646"), ridge = Basalt("453E50");
            // _Metallic and _Smoothness are URP Lit properties, and these values give the scale
            // material a polished finish.
            scale.SetFloat("_Metallic", .36f); scale.SetFloat("_Smoothness", .53f);
            Material bone = Stone("C9AB7E");

            // Huge trunk over its own legs, wedge pelvis and one long spine.
            Loft(hide, 24, (P(0, .04f, -.64f), 1.19f, 1.08f),
                 (P(0, 1.53f, -.36f), .98f, .85f), (P(0, 2.47f, .02f), .84f, .83f),
                 (P(0, 2.58f, .55f), .76f, .68f), (P(0, 2.47f, .99f), .55f, .48f),
                 (P(0, 2.29f, 1.43f), .45f, .32f), (P(0, 2.17f, 1.82f), .47f, .28f),
                 (P(0, 2.08f, 1.97f), .32f, .14f));
            // One saddle bridge directly under the spine.
            Loft(hide, 20, (P(0, 2.22f, .48f), .68f, .41f), (P(0, 1.9f, .93f), .55f, .19f),
                 (P(0, 1.57f, 1.41f), .43f, .13f), (P(0, 1.48f, 1.69f), .33f, .12f));
            // sx takes −1 and then 1, so every part in this loop is built twice with its local x
            // negated, mirroring the pair about P's x origin.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                // Four bone spurs along each flank.
                for (int leg = 0; leg < 4; leg++)
                {
                    // Each spur sits .138 further along z and its shin term .064 lower than the
                    // one before, and narrows to a .002 tip.
                    float thigh = 1.2f + .138f * leg;
                    float shin = 1.78f - .064f * leg;
                    Loft(bone, 14, (P(.345f*sx, shin - .08f, thigh), .055f, .054f),
                         (P(.37f*sx, shin + .035f, thigh), .035f, .033f),
                         (P(.36f*sx, shin + .13f, thigh-.03f), .002f, .002f));
                }
                // Scalloped spines down the flank.
                for (int back = 0; back < 7; back++)
                {
                    // Flank spines alternate between the edge and scale materials, each dropping
                    // .14 in y from the one before.
                    float z = back * .14f;
                    Loft(back % 2 == 0 ? edge : scale, 14,
                         (P(.77f*sx, 2.38f-z, .38f), .16f, .1f), (P(.96f*sx, 2.44f-z, .17f), .105f, .079f),
                         (P(1.18f*sx, 2.63f-z, -.18f), .004f, .004f));
                }
                // Major wing girder / lower main plane / chine / fold / trailing lobe.
                var spine = new List<(Vector3 c, float rx, float ry)>();
                // The wing girder is 57 rings along a parametric curve, with a running from 0 to
                // 1.
                for (int j = 0; j <= 56; j++)
                {
                    float a = j / 56f;
                    // The radius tapers as (1 − a)^.83 with a 5.5% ripple of 14 cycles, and the
                    // +.003 keeps the tip ring from being zero: a = 0 gives about .341, a = 1
                    // gives .003.
                    float rad = .32f * Mathf.Pow(1f - a, .83f) * (1f + .055f * Mathf.Cos(a * 28f * Mathf.PI)) + .003f;
                    spine.Add((P(sx * (.46f + .99f * Mathf.Sin(a * 1.97f)), 2.88f + .43f * a + .93f * a * a,
                        .41f - .64f * Mathf.Sin(a * 1.85f)), rad, rad * .93f));
                }
                // The rings stay in spine so the brass bands below can wrap rings 4–5, 11–12 and
                // 18–19 at 5% larger radii, just outside the girder.
                Loft(scale, 24, spine.ToArray());
                // Three brass bands on the wing girder.
                for (int i = 4; i < 19; i += 7)
                    Loft(brass, 24, (spine[i].c, spine[i].rx * 1.05f, spine[i].ry * 1.05f),
                         (spine[i+1].c, spine[i+1].rx * 1.05f, spine[i+1].ry * 1.05f));
                // The two fillets chain end to end through their shared shoulder point.
                Fillet(P(.32f*sx,2.74f,1.38f), P(.69f*sx,2.88f,1.01f), .041f, brass);
                Fillet(P(.69f*sx,2.88f,1.01f), P(1f*sx,3.08f,.32f), .033f, brass);
                for (int i = 0; i < 4; i++) // pale pneumatic struts from the shoulder blade
                {
                    float z = 2.48f - i * .19f;
                    Fillet(P(.76f*sx, z, .84f), P(.95f*sx, z + .1f, .44f), .021f, brass);
                }
                for (int span = 0; span < 6; span++) // folded radial web
                    for (int fold = 0; fold < 4; fold++)
                    {
                        // Here rad is an angle, from .28 to 1.36 radians across the folds, placing
                        // each fold on an arc .86 wide in x and .84 in z. Odd folds are raised
                        // .06, and each span sits .27 lower than the one before.
                        float center = 2.44f - span * .27f + .06f * (fold % 2), rad = .28f + fold * .36f;
                        float a = .86f * Mathf.Sin(rad), z = .84f * Mathf.Cos(rad) - .18f * span / 5f;
                        // A fold uses hide when fold + span is a multiple of 3, and scale
                        // otherwise.
                        Loft((fold + span) % 3 == 0 ? hide : scale, 10,
                             (P(a*.94f*sx, center + .19f, z), .095f, .08f), (P((a + .035f)*sx, center, z + .04f), .21f, .155f),
                             (P((a + .12f)*sx, center - .19f, z - .05f), .136f, .108f), (P((a + .23f)*sx, center - .42f, z - .21f), .003f, .004f));
                    }
                // Tongue.
                Loft(ridge, 16, (P(.27f*sx, 2.57f, 1.29f), .03f, .025f),
                     (P(.52f*sx, 2.68f, 1.05f), .15f, .14f), (P(.7f*sx, 2.8f, .8f), .04f, .03f));
                // Four upswept fins.
                for (int fin = 0; fin < 4; fin++)
                {
                    float @base = .94f - fin * .18f, reach = 2.97f + fin * .09f;
                    Loft(fin % 2 == 0 ? scale : edge, 10, (P(.08f*sx, reach, @base + .22f), .075f, .055f),
                         (P(.28f*sx, reach + .08f, @base), .205f, .095f), (P(.47f*sx, reach + .17f, @base - .14f), .118f, .080f),
                         (P(.63f*sx, reach + .34f, @base - .41f), .004f, .004f));
                }
                // Five lower fins.
                for (int fi = 0; fi < 5; fi++)
                {
                    float finger = 1.14f + fi * .145f, reach = 2.81f - fi * .073f;
                    Loft(fi % 2 == 0 ? scale : hide, 10, (P(.03f*sx, reach, finger + .13f), .055f, .040f),
                         (P(.22f*sx, reach - .04f, finger), .16f, .085f), (P(.40f*sx, reach - .09f, finger - .055f), .10f, .067f),
                         (P(.56f*sx, reach - .12f, finger - .18f), .003f, .003f));
                }
                // Mouth: lip, glowing throat and an iron tooth.
                Loft(ridge, 18, (P(.32f*sx, 2.56f, 1.32f), .020f, .010f), (P(.59f*sx, 2.66f, 1.13f), .147f, .115f),
                     (P(.76f*sx, 2.8f, .83f), .010f, .010f));
                // The throat uses ember, the same material that every Glow light is bound to.
                Loft(ember, 18, (P(.38f*sx, 2.59f, 1.34f), .006f, .006f), (P(.66f*sx, 2.67f, 1.17f), .093f, .041f),
                     (P(.77f*sx, 2.76f, .93f), .003f, .003f));
                // The iron tooth is a small spindle with .002 ends and a .014 middle ring.
                Loft(iron, 10, (P(.731f*sx, 2.61f, 1.197f), .002f, .002f), (P(.737f*sx, 2.67f, 1.197f), .014f, .014f),
                     (P(.731f*sx, 2.72f, 1.197f), .002f, .002f));
                // Tapered horns.
                for (int h = 0; h < 7; h++)
                {
                    // f steps from 0 to 6/7 and never reaches 1, so the last horn stops short of
                    // the formulas' end values.
                    float f = h / 7f, rad = .47f - .15f * f, cz = 1.97f - .42f * f, cy = .96f + .68f * f;
                    Loft(h % 2 == 0 ? scale : hide, 10, (P(rad*sx, cz, cy + .11f), .043f, .038f),
                         (P(rad*sx, cz - .056f, cy), .096f, .072f), (P((rad + .052f)*sx, cz - .21f, cy - .19f), .004f, .004f));
                }
                // Neck and swept plates.
                Loft(edge, 12, (P(.19f*sx, 2.68f, 1.41f), .020f, .020f), (P(.50f*sx, 2.86f, 1.08f), .155f, .091f),
                     (P(.76f*sx, 2.99f, .65f), .19f, .15f), (P(1.04f*sx, 3.07f, .29f), .008f, .008f));
                // The tip x adds .12·sin(2a), so the plate tips wander rather than lining up
                // straight.
                for (int a = 0; a < 5; a++)
                {
                    float cz = 2.62f - a * .190f, cy = .82f - a * .080f;
                    Loft(a % 2 == 0 ? edge : obsidian, 10, (P(.42f*sx, cz, cy + .25f), .090f, .055f),
                         (P(.67f*sx, cz, cy), .22f, .13f), (P(.92f*sx, cz + .09f, cy - .26f), .14f, .085f),
                         (P((1.39f - a*.067f + .12f*Mathf.Sin(a*2f))*sx, cz + .48f - a*.16f, cy - .62f), .005f, .004f));
                }
                // Bone teeth, one of them a longer fang.
                for (int tooth = 0; tooth < 6; tooth++)
                {
                    float tz = 1.06f + tooth * .145f, tx = .38f - .013f * tooth, ty = 2.13f - tooth * .025f;
                    // Tooth index 4 drops .29 instead of .17, which makes it the fang.
                    Loft(bone, 10, (P(tx*sx, ty, tz), .063f, .065f), (P(tx*sx, ty - .09f, tz), .042f, .041f),
                         (P((tx - .02f)*sx, ty - (tooth == 4 ? .29f : .17f), tz - .035f), .003f, .003f));
                }
                // Brow and eye.
                Loft(scale, 16, (P(.23f*sx, 2.29f, 1.69f), .17f, .11f), (P(.28f*sx, 2.39f, 1.8f), .14f, .107f),
                     (P(.28f*sx, 2.36f, 1.92f), .083f, .066f));
                // The eye is a two-ring loft set just above the brow's middle ring.
                Loft(ridge, 12, (P(.28f*sx, 2.46f, 1.81f), .077f, .044f), (P(.28f*sx, 2.43f, 1.9f), .057f, .034f));
            }
            // Crest plates along the spine.
            for (int crest = 0; crest < 6; crest++)
            {
                // The crests are built outside the sx loop at x = 0, so there is only one row.
                // Each crest sits .113 lower than the one before, and its tip is .055 shorter.
                float z = .06f + crest * .25f, y = 3.13f - .113f * crest;
                Loft(membrane, 10, (P(0, y, z), .22f, .19f), (P(0, y + .19f, z - .12f), .14f, .1f),
                     (P(0, y + .55f - crest * .055f, z - .36f), .004f, .004f));
            }

            // Mouth fire and the inner hearth lights.
            Cascade(s, P);
            // Cascade receives P, so the fire shares the dragon's offset. These two lights go
            // through Glow and are bound to ember.
            Glow(P(0, 1.79f, 2.03f), 10f, 3.4f);
            Glow(P(0, .35f, 2.28f), 8f, 3.8f);
            // This light is added directly rather than through Glow, so it gets no KeepAtmosphere
            // binding and leaves its type and shadows at the component defaults.
            var arm = Forge.Node("Reflected lava", transform);
            arm.position = P(-1.6f, 2.36f, 1.72f);
            var lava = arm.gameObject.AddComponent<Light>();
            lava.color = Forge.Hex("FF9F57"); lava.intensity = 8f; lava.range = 4.6f;
            for (int c = 0; c < 3; c++)
            {
                var e = Forge.Node("Channel glow", transform);
                // The channel lights use V with s·9.55 instead of P, sit at z of 1.5, −.9 and
                // −3.3, and take KeepAccent instead of KeepAtmosphere.
                e.position = V(s * 9.55f, .47f, 1.5f - c * 2.4f);
                var l = e.gameObject.AddComponent<Light>();
                l.color = Forge.Hex("FF570E"); l.range = 3.3f; l.intensity = 5f;
                e.gameObject.AddComponent<KeepAccent>();
            }
        }

        /// <summary>Draws the wave emblem as tapered cubic Bezier strokes.</summary>
        private static void WaveMark(Action<Vector2, Vector2, float> draw)
        {
            // Curve samples the cubic Bezier at 24 even steps of t and draws 24 chords starting
            // from a, so each stroke is a polyline whose width lerps from w to end.
            void Curve(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float w, float end)
            {
                Vector2 prev = a;
                for (int n = 1; n <= 24; n++)
                {
                    float t = n / 24f, m = 1f - t;
                    // This is the Bernstein form: at t = .5, the point is (a + 3b + 3c + d)/8 and
                    // the width is halfway between w and end.
                    Vector2 p = m*m*m*a + 3f*m*m*t*b + 3f*m*t*t*c + t*t*t*d;
                    draw(prev, p, Mathf.Lerp(w, end, t));
                    prev = p;
                }
            }
            // The first two curves meet at (.29, .11) with width .054 on both sides, so the crest
            // reads as one continuous stroke.
            Curve(new Vector2(-.39f, -.12f), new Vector2(-.17f, .42f), new Vector2(.23f, .38f),
                  new Vector2(.29f, .11f), .008f, .054f);
            Curve(new Vector2(.29f, .11f), new Vector2(.34f, -.06f), new Vector2(.09f, -.02f),
                  new Vector2(.21f, .09f), .054f, .016f);
            Curve(new Vector2(-.32f, -.13f), new Vector2(-.05f, .26f), new Vector2(.09f, .23f),
                  new Vector2(.21f, .16f), .014f, .038f);
            Curve(new Vector2(.14f, .16f), new Vector2(-.08f, .08f), new Vector2(.12f, -.24f),
                  new Vector2(.39f, -.07f), .051f, .009f);
            // Two swells beneath the crest.
            for (int i = 0; i < 2; i++)
            {
                // The two swells start at y = −.2 and y = −.305.
                float y = -.2f - i * .105f;
                Curve(new Vector2(-.39f, y), new Vector2(-.08f, y + .26f), new Vector2(.04f, y - .21f),
                      new Vector2(.38f, y + .054f), .011f, .025f);
            }
        }
    }
}
