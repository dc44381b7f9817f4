/*
 * Builds a mirrored serpent sculpture by computing points on parametric curves and passing them to
 * Loft, Place and Round with brass, verdigris, scale-blue, iron, pearl and cap materials. Serpent
 * lofts a tapering body, then covers it with 180 two-layer scale gems and six fins. It then sets
 * the head axes on a shared coil value, so Head and HeadSide can place the head's features twice,
 * once per flank sign. Smaller helpers map local coordinates through a frame or root value before
 * lofting or placing. InlaidMetal clips triangles into unit floor cells and builds a four-submesh
 * mesh, and Leaves appends five-vertex leaves whose winding is flipped upward when needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    public sealed partial class Cloister : MonoBehaviour
    {
        private readonly Dictionary<Material, List<CombineInstance>> groups = new Dictionary<Material, List<CombineInstance>>();
        /// <summary>
        /// Appends to the group without clearing it. The position uses cos(angle)·radius,
        /// sin(angle)·radius and depth, and the shape is rolled about z by the same angle in
        /// degrees. For angle π/2 and radius 2 the coordinates are 0 and 2 with a 90° roll. TRS
        /// applies the size first, then the roll, then the translation.
        /// </summary>
        internal static void Segment(List<CombineInstance> group, Mesh shape, float angle, float radius,
            float depth, Vector3 size)
        {
            group.Add(new CombineInstance
            {
                mesh = shape,
                transform = Matrix4x4.TRS(V(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, depth),
                    Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg), size)
            });
        }

        /// <summary>
        /// The point list rises steadily in its second coordinate from -0.5 to 0.5, while the first
        /// narrows from 0.5 to 0.345 and widens back to 0.49. As a static field it is built once
        /// and shared by every Cloister.
        /// </summary>
        private static readonly Mesh Shaft = Forge.Profile(16, new[]
        {
            new Vector2(0.5f, -0.5f), new Vector2(0.5f, -0.46f),
            new Vector2(0.42f, -0.41f), new Vector2(0.39f, -0.34f),
            new Vector2(0.345f, 0.33f), new Vector2(0.41f, 0.4f),
            new Vector2(0.49f, 0.44f), new Vector2(0.49f, 0.5f)
        });

        private Vector3 FramePoint(float x, float y, float z, ref Frame frame)
        {
            // Mixes x and z with 0.958 and 0.287, whose squared sum is about 1, so lengths are
            // kept. z's sign is flipped, the first result is multiplied by frame.side, and the
            // whole is scaled by frame.size and offset by frame.origin. For example x=1, z=0 gives
            // (0.958·side, y, -0.287) before scaling.
            return frame.origin + frame.size * V(frame.side * (0.958f * x - 0.287f * z), y, -0.287f * x - 0.958f * z);
        }

        private void LoftInFrame(Material m, (Vector3, float, float)[] points, ref Frame frame)
        {
            // Rewrites the caller's array in place: both radii are scaled by frame.size, but
            // positions stay as given, so callers must pass points already mapped into the frame.
            for (int i = 0; i < points.Length; i++) points[i] = (points[i].Item1, points[i].Item2 * frame.size, points[i].Item3 * frame.size);
            Loft(m, 20, points);
        }
        private readonly List<Mesh> owned = new List<Mesh>();

        private readonly List<Material> finishes = new List<Material>();
        private readonly System.Random random = new System.Random(723);
        private readonly Texture2D[] silks = new Texture2D[4];

        private Vector3 AboveRoot(float y, ref Root root)
        {
            // Offsets straight up from root.p by y scaled by root.scale, so scale 2 and y 1.5 give
            // a point 3 units above.
            return root.p + Vector3.up * (root.scale * y);
        }
        private void PlaceAtAnchor(Mesh shape, Material m,
            float y, float w, float h, ref Frame frame)
        {
            // Uses w for both x and z, so the shape is the same width on both horizontal axes.
            // Only the anchor goes through FramePoint; the identity rotation ignores frame.side.
            Place(shape, m, FramePoint(0f, y, 0f, ref frame), V(w, h, w) * frame.size, Quaternion.identity);
        }

        private Vector3 FlankFramePoint(float x, float y, float z, ref Frame frame, ref FrameFlank flank)
        {
            // Flips x by flank.d before the frame mapping, so d = -1 and d = +1 give mirror-image
            // points from one set of numbers.
            return FramePoint(flank.d * x, y, z, ref frame);
        }
        private readonly HashSet<Material> runners = new HashSet<Material>();

        /// <summary>
        /// Samples the quadratic Bézier from, via, to with nested lerps at 16 steps of 1/15. Width
        /// blends r to end with a ±3.6% ripple from sin(43t). At t = 0.5 the point is 0.25·from +
        /// 0.5·via + 0.25·to.
        /// </summary>
        private void BrassBezier(Vector3 from, Vector3 via, Vector3 to, float r, float end, ref Frame frame)
        {
            List<(Vector3, float, float)> rings = new List<(Vector3, float, float)>();
            for (int i = 0; i <= 15; i++)
            {
                float t = i / 15f;
                float width = Mathf.Lerp(r, end, t) * (1f + 0.036f * Mathf.Sin(t * 43f));
                rings.Add((Vector3.Lerp(Vector3.Lerp(from, via, t), Vector3.Lerp(via, to, t), t), width, width * 0.91f));
            }

            // The points here are used as given while LoftInFrame scales r and end by frame.size, so from,
            // via and to must already be in frame space.
            LoftInFrame(this.brass, rings.ToArray(), ref frame);
        }

        /// <summary>
        /// Hart's frame (its origin, size and side), which At, Pointed, the tuple Place and Strut
        /// map through. Pointed's size is the frame's own, which PlaceAtAnchor reads.
        /// </summary>
        private Frame frame;
        private Vector3 At(float x, float y, float z) => FramePoint(x, y, z, ref frame);
        private void Pointed(Mesh shape, Material m, float y, float w, float h, float size) => PlaceAtAnchor(shape, m, y, w, h, ref frame);
        private void Place(Material m, (Vector3, float, float)[] points) => LoftInFrame(m, points, ref frame);
        private void Strut(Vector3 from, Vector3 via, Vector3 to, float r, float end) => BrassBezier(from, via, to, r, end, ref frame);
        private readonly HashSet<Material> wetStone = new HashSet<Material>();

        private Vector3 Mirror(float x, float y, float z, ref Coil coil)
        {
            // Only x is flipped, by coil.s. With s = -1 every point and direction routed through
            // here is reflected across x = 0, which lets one Serpent routine build either side's
            // sculpture.
            return V(coil.s * x, y, z);
        }

        private Vector3 Spine(float t, ref Coil coil)
        {
            // For t in [0, 1], x wobbles around 10.26 and drifts by 0.18t², y climbs from 0.73 to
            // 2.89, and z falls from 3.4 to 3.08. The head anchor at x 10.32, z 3.12 sits near the
            // top of this curve.
            return Mirror(10.26f + 0.39f * Mathf.Sin(Mathf.PI * t * 1.13f) + 0.18f * t * t, 0.73f + 2.16f * t,
                3.4f - 0.32f * t, ref coil);
        }

        private Vector3 Head(float f, float y, float w, ref Coil coil)
        {
            // Starts from the mirrored anchor at height y, then moves f along coil.forward and w
            // along coil.side. Those two axes must be set first: before that they are zero and f
            // and w have no effect.
            return Mirror(10.32f, y, 3.12f, ref coil) + coil.forward * f + coil.side * w;
        }
        private void EyeRing(Material m, float offset, float w,
            float h, ref Coil coil, ref EyeLook look)
        {
            // Pushes the eye point offset units along the gaze, so successive rings can stack in
            // front of one another. The disc is scaled w by 0.042 by h and turned by look.rot.
            Place(Forge.Disc, m, look.eye + look.gaze * offset, V(w, 0.042f, h), look.rot);
        }
        private void Plate(Material m, Vector3 p, float w, float h, float l, ref Coil coil)
        {
            // The 90° turn about x carries the disc's local y axis, scaled by l, onto
            // coil.forward.
            Place(Forge.Disc, m, p, V(w, l, h), coil.facing * Quaternion.Euler(90f, 0f, 0f));
        }
        private sealed partial class Repousse
        {
            private readonly List<Vector3> v = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int>[] tr = new List<int>[]
            {
                new List<int>(), new List<int>(), new List<int>(), new List<int>()
            };
            private readonly int side;

            public Repousse(int side)
            {
                this.side = side;
            }
        }

        private Vector3 HeadSide(float f, float y, float w, ref Coil coil, ref Flank flank)
        {
            // Multiplies w by flank.d, so one table of (f, y, w) values serves both sides. w = 0
            // points land on the centre line for both passes.
            return Head(f, y, flank.d * w, ref coil);
        }
        private void Serpent(int s)
        {
            // coil starts zeroed; forward, side and facing are filled in only after the body and
            // fins, which use only Spine and Mirror.
            Coil coil = default;
            coil.s = s;
            coil.owner = this;
            // 33 rings for index 0 to 32 inclusive, with radius tapering from 0.67 to 0.43. At
            // index 16 (t = 0.5) both radii are 0.55.
            (Vector3, float, float)[] spine = new (Vector3, float, float)[33];
            for (int index = 0; index <= 32; index++)
            {
                float t = index / 32f;
                float radius = 0.67f - 0.24f * t;
                spine[index] = (Spine(t, ref coil), radius, radius);
            }

            Loft(this.verdigris, 32, spine);
            // Ten rows along the body by 18 columns around it. Each scale is a brass backing gem
            // plus a smaller face gem, giving 360 Place calls.
            for (int row = 0; row < 10; row++)
            {
                for (int column = 0; column < 18; column++)
                {
                    // The +0.36 offset keeps rows between t = 0.036 and 0.936, so no scales sit on
                    // the body's ends.
                    float along = (row + 0.36f) / 10f;
                    // Columns step by π/9 (20°) to close the circle in 18 steps. Odd rows shift by
                    // half a step, so row 1, column 0 sits at π/18, staggering the rows.
                    float angle = (column + 0.5f * (row % 2)) * Mathf.PI / 9f;
                    // Slightly inside the body radius: at along 0.5 the reach is 0.5225 against a
                    // ring radius of 0.55, so gems sit partly embedded.
                    float reach = 0.64f - 0.235f * along;
                    Vector3 spot = Spine(along, ref coil) + Mirror(reach * Mathf.Cos(angle), 0f, reach * Mathf.Sin(angle), ref coil);
                    // The yaw by -s·angle turns each gem toward its column. A fixed 18° roll,
                    // mirrored by s, is applied in the gem's own frame first.
                    Quaternion tilt =
                        Quaternion.Euler(0f, -coil.s * angle * Mathf.Rad2Deg, 0f) *
                        Quaternion.Euler(0f, 0f, 18 * coil.s);
                    Place(Forge.Gem, this.brass, spot, V(0.106f, 0.39f, 0.255f), tilt);
                    // The face gem is shifted 0.023 outward and 0.012 up so it shows above its
                    // backing. Every cell where row + column is divisible by 3 is blue (row 0 col
                    // 3, row 1 col 2), giving diagonal stripes.
                    Place(Forge.Gem, (row + column) % 3 == 0 ? this.scaleBlue : this.verdigris,
                        spot + Mirror(0.023f * Mathf.Cos(angle), 0.012f, 0.023f * Mathf.Sin(angle), ref coil),
                        V(0.102f, 0.355f, 0.235f), tilt);
                }
            }

            // Six fins at place = 0.22, 0.37 … 0.97 along the spine. Each gets a 19-sample
            // membrane (fan) and a thin brass rib riding above it.
            for (int fin = 0; fin < 6; fin++)
            {
                float place = 0.22f + fin * 0.15f;
                Vector3 root = Spine(place, ref coil);
                // Fins grow toward the head: fin 0 is 0.66 long and fin 5 is 1.3427.
                float length = 0.46f + place * 0.91f;
                (Vector3, float, float)[] fan = new (Vector3, float, float)[19];
                (Vector3, float, float)[] rib = new (Vector3, float, float)[19];
                for (int step = 0; step <= 18; step++)
                {
                    float fraction = step / 18f;
                    // Tapers by (1 − fraction)^0.63 plus a 0.004 floor, so the tip ring is never
                    // zero-sized. Fin 0's root is 0.2302 thick.
                    float thickness = (0.18f + 0.21f * place) * Mathf.Pow(1f - fraction, 0.63f) + 0.004f;
                    // Starts 0.27 out from the spine and runs outward for length. It rises with a
                    // quadratic term whose weight grows with place, so later fins curl upward
                    // more.
                    Vector3 point = root + Mirror(0.27f + length * fraction, 0.16f * fraction + (0.35f + place * 0.65f) * fraction * fraction,
                        0.27f * fraction, ref coil);
                    fan[step] = (point, thickness * 0.48f, thickness);
                    // The rib rides 0.72·thickness up and 0.38·thickness back from the membrane
                    // centre. Its radii taper from about 0.034 and 0.036 down to 0.009 and 0.005.
                    rib[step] = (point + Mirror(0f, thickness * 0.72f, -thickness * 0.38f, ref coil),
                        0.025f * (1f - fraction) + 0.009f, 0.031f * (1f - fraction) + 0.005f);
                }

                Loft(this.scaleBlue, 16, fan);
                Loft(this.brass, 12, rib);
            }

            // The two axes are unit length (0.425² + 0.90519² ≈ 1) and perpendicular (their dot
            // product is 0), and they stay so after Mirror. facing is derived from forward, so
            // forward must be set first.
            coil.forward = Mirror(-0.425f, 0f, -0.90519f, ref coil);
            coil.side = Mirror(0.90519f, 0f, -0.425f, ref coil);
            coil.facing = Quaternion.LookRotation(coil.forward);
            // The skull is an eight-ring loft along the centre line from f = -0.39 to 1.26. The
            // iron and scale-blue lofts below it follow the same line at lower heights.
            Loft(this.verdigris, 40,
                (Head(-0.39f, 2.79f, 0f, ref coil), 0.29f, 0.36f),
                (Head(-0.12f, 2.99f, 0f, ref coil), 0.59f, 0.55f),
                (Head(0.24f, 3.04f, 0f, ref coil), 0.61f, 0.54f),
                (Head(0.51f, 3.03f, 0f, ref coil), 0.49f, 0.39f),
                (Head(0.82f, 2.95f, 0f, ref coil), 0.34f, 0.25f),
                (Head(1.1f, 2.91f, 0f, ref coil), 0.37f, 0.23f),
                (Head(1.23f, 2.89f, 0f, ref coil), 0.29f, 0.16f),
                (Head(1.26f, 2.89f, 0f, ref coil), 0.19f, 0.1f));
            Loft(this.iron, 24,
                (Head(0.34f, 2.64f, 0f, ref coil), 0.36f, 0.22f),
                (Head(0.84f, 2.62f, 0f, ref coil), 0.29f, 0.19f));
            Loft(this.scaleBlue, 28,
                (Head(0.21f, 2.65f, 0f, ref coil), 0.43f, 0.24f),
                (Head(0.57f, 2.47f, 0f, ref coil), 0.38f, 0.15f),
                (Head(0.98f, 2.34f, 0f, ref coil), 0.29f, 0.094f),
                (Head(1.12f, 2.35f, 0f, ref coil), 0.17f, 0.048f));
            // flank.d takes -1 then +1 (step 2), so the loop body builds the left and right
            // features once each. look is reused and fully reassigned each pass.
            Flank flank;
            flank.d = -1;
            EyeLook look = default;
            for (; flank.d <= 1; flank.d += 2)
            {
                for (int plume = 0; plume < 5; plume += 1)
                {
                    // Five plumes per side, with bases rising from 2.63 to 3.13. Higher plumes
                    // reach farther back and higher at the tip.
                    float height = 2.63f + plume * 0.125f;
                    Vector3 basePoint = HeadSide(0.56f, height, 0.34f, ref coil, ref flank);
                    Vector3 bend = HeadSide(0.07f, height + 0.09f, 0.56f, ref coil, ref flank);
                    Vector3 curl = HeadSide(-0.43f, height + 0.16f + plume * 0.05f, 0.76f, ref coil, ref flank);
                    Vector3 tip = HeadSide(-0.79f, height + 0.29f + plume * 0.09f, 0.89f, ref coil, ref flank);
                    Loft(plume % 2 == 0 ? this.scaleBlue : this.verdigris, 18,
                        (basePoint, 0.065f, 0.055f), (bend, 0.14f, 0.16f),
                        (curl, 0.075f, 0.12f), (tip, 0.004f, 0.006f));
                    // The brass rib shares the plume's end points, but its middle points are
                    // pushed a further 0.13 and 0.07 outward by flank.d so they stay outside the
                    // plume.
                    Loft(this.brass, 12,
                        (basePoint, 0.014f, 0.016f), (bend + (coil.side * (flank.d * 0.13f)), 0.026f, 0.024f),
                        (curl + (coil.side * (flank.d * 0.07f)), 0.015f, 0.015f), (tip, 0.003f, 0.003f));
                }

                Vector3 hornRoot = HeadSide(0.12f, 3.31f, 0.36f, ref coil, ref flank);
                Vector3 hornBend = HeadSide(-0.14f, 3.53f, 0.51f, ref coil, ref flank);
                Vector3 hornCurl = HeadSide(-0.53f, 3.74f, 0.66f, ref coil, ref flank);
                Vector3 hornTip = HeadSide(-0.82f, 4.01f, 0.76f, ref coil, ref flank);
                Loft(this.brass, 20,
                    (hornRoot, 0.144f, 0.14f), (hornBend, 0.108f, 0.11f),
                    (hornCurl, 0.067f, 0.059f), (hornTip, 0.004f, 0.004f));
                // The gaze mixes 0.73 forward, 0.68 outward on this flank and 0.13 up, then
                // normalizes. The roll of 17° flips sign with both s and flank.d. The trailing 90°
                // x turn puts the disc's local y along the gaze.
                look.eye = HeadSide(0.51f, 3.113f, 0.436f, ref coil, ref flank);
                look.gaze = (coil.forward * 0.73f + (coil.side * flank.d * 0.68f) + (Vector3.up * 0.13f)).normalized;
                look.rot = Quaternion.LookRotation(look.gaze) * Quaternion.Euler(0f, 0f, -coil.s * flank.d * 17) *
                        Quaternion.Euler(90f, 0f, 0f);
                // Four discs step forward along the gaze by 0, 0.024, 0.049 and 0.072, so each
                // later layer sits in front of the one before. The last is 0.034 wide by 0.118
                // tall.
                EyeRing(this.brass, 0f, 0.359f, 0.233f, ref coil, ref look);
                EyeRing(this.iron, 0.024f, 0.327f, 0.202f, ref coil, ref look);
                EyeRing(this.pearl, 0.049f, 0.247f, 0.135f, ref coil, ref look);
                EyeRing(this.iron, 0.072f, 0.034f, 0.118f, ref coil, ref look);
                Vector3 browRoot = HeadSide(0.75f, 3.11f, 0.285f, ref coil, ref flank);
                Vector3 browBend = HeadSide(0.51f, 3.23f, 0.48f, ref coil, ref flank);
                Vector3 browCurl = HeadSide(0.19f, 3.38f, 0.55f, ref coil, ref flank);
                Vector3 browTip = HeadSide(-0.37f, 3.68f, 0.71f, ref coil, ref flank);
                Loft(this.brass, 16,
                    (browRoot, 0.018f, 0.02f), (browBend, 0.059f, 0.056f),
                    (browCurl, 0.078f, 0.071f), (browTip, 0.004f, 0.003f));
                Loft(this.scaleBlue, 16,
                    (HeadSide(0.72f, 3.12f, 0.26f, ref coil, ref flank), 0.018f, 0.022f),
                    (HeadSide(0.42f, 3.31f, 0.38f, ref coil, ref flank), 0.105f, 0.098f),
                    (HeadSide(0.16f, 3.43f, 0.41f, ref coil, ref flank), 0.113f, 0.104f),
                    (HeadSide(-0.33f, 3.71f, 0.68f, ref coil, ref flank), 0.006f, 0.005f));
                Loft(this.brass, 16,
                    (HeadSide(0.76f, 3.095f, 0.18f, ref coil, ref flank), 0.009f, 0.009f),
                    (HeadSide(1.01f, 3.112f, 0.24f, ref coil, ref flank), 0.026f, 0.019f),
                    (HeadSide(1.19f, 3.021f, 0.234f, ref coil, ref flank), 0.021f, 0.02f),
                    (HeadSide(1.252f, 2.901f, 0.128f, ref coil, ref flank), 0.013f, 0.014f));
                Loft(this.brass, 12,
                    (HeadSide(0.62f, 2.756f, 0.31f, ref coil, ref flank), 0.023f, 0.019f),
                    (HeadSide(1.09f, 2.762f, 0.29f, ref coil, ref flank), 0.021f, 0.018f),
                    (HeadSide(1.257f, 2.811f, 0.13f, ref coil, ref flank), 0.015f, 0.015f),
                    (HeadSide(1.269f, 2.816f, 0f, ref coil, ref flank), 0.013f, 0.012f));
                Vector3 ear = HeadSide(1.13f, 3.077f, 0.166f, ref coil, ref flank);
                // The second, smaller iron disc is raised 0.029 above the brass one at the same x
                // and z.
                Round(Forge.Disc, this.brass, ear.x, ear.y, ear.z, 0.134f, 0.054f, 0.16f);
                Round(Forge.Disc, this.iron, ear.x, ear.y + 0.029f, ear.z, 0.094f, 0.02f, 0.111f);
                Loft(this.brass, 14,
                    (HeadSide(0.29f, 2.69f, 0.5f, ref coil, ref flank), 0.012f, 0.012f),
                    (HeadSide(0.61f, 2.73f, 0.34f, ref coil, ref flank), 0.033f, 0.032f),
                    (HeadSide(0.97f, 2.78f, 0.32f, ref coil, ref flank), 0.024f, 0.026f),
                    (HeadSide(1.22f, 2.8f, 0.19f, ref coil, ref flank), 0.012f, 0.012f));
                Loft(this.brass, 12,
                    (HeadSide(0.26f, 2.58f, 0.38f, ref coil, ref flank), 0.017f, 0.018f),
                    (HeadSide(0.63f, 2.45f, 0.34f, ref coil, ref flank), 0.023f, 0.023f),
                    (HeadSide(1.11f, 2.34f, 0.14f, ref coil, ref flank), 0.008f, 0.008f));
                // Six teeth per side, stepping 0.105 forward from 0.55. Spread is widest at tooth
                // 0 (0.342) and narrowest at tooth 3 (0.285). Tooth 4's tip drops to 2.48 instead
                // of 2.61.
                for (int tooth = 0; tooth < 6; tooth++)
                {
                    float forward = 0.55f + (tooth * 0.105f);
                    float spread = 0.285f + (0.057f * Mathf.Abs(tooth - 3) / 3f);
                    Loft(this.cap, 14,
                        (HeadSide(forward, 2.79f, spread, ref coil, ref flank), 0.049f, 0.055f),
                        (HeadSide(forward, 2.69f, spread, ref coil, ref flank), 0.036f, 0.039f),
                        (HeadSide(forward - 0.043f, tooth == 4 ? 2.48f : 2.61f, spread - 0.019f, ref coil, ref flank), 0.002f, 0.003f));
                }

                // share runs 0, 0.2 … 1, so the six fronds move back from offset 0.92 to 0.03 and
                // up from 3.176 to 3.582 while flaring wider. Colours alternate, and each frond
                // gets a brass Fillet.
                for (int frond = 0; frond < 6; frond++)
                {
                    float share = frond / 5f;
                    float offset = 0.92f - (share * 0.89f);
                    float rise = 3.176f + (0.406f * share);
                    Loft(frond % 2 == 0 ? this.scaleBlue : this.verdigris, 18,
                        (HeadSide(offset + 0.11f, rise - 0.069f, 0f, ref coil, ref flank), 0.036f, 0.041f),
                        (HeadSide(offset, rise, 0.117f + (share * 0.12f), ref coil, ref flank), 0.086f, 0.058f),
                        (HeadSide(offset - 0.2f, rise + 0.087f, 0.23f + (share * 0.22f), ref coil, ref flank), 0.003f, 0.004f));
                    Fillet(HeadSide(offset, rise + 0.035f, 0.01f, ref coil, ref flank),
                        HeadSide(offset - 0.18f, rise + 0.086f, 0.22f + (share * 0.21f), ref coil, ref flank), 0.018f, this.brass);
                }
            }

            // Built after the flank loop because this crest and the plates lie on the centre line
            // and must appear only once.
            Loft(this.scaleBlue, 24,
                (Head(0.54f, 3.38f, 0f, ref coil), 0.055f, 0.061f), (Head(0.08f, 3.57f, 0f, ref coil), 0.14f, 0.15f),
                (Head(-0.29f, 3.82f, 0f, ref coil), 0.094f, 0.119f), (Head(-0.52f, 4.11f, 0f, ref coil), 0.004f, 0.004f));
            Plate(this.brass, Head(0.58f, 3.36f, 0f, ref coil), 0.15f, 0.2f, 0.08f, ref coil);
            // Sits 0.04 further forward than the brass plate and is smaller on every axis, so it
            // reads as an inset.
            Plate(this.pearl, Head(0.62f, 3.36f, 0f, ref coil), 0.083f, 0.127f, 0.05f, ref coil);
            AccentAt(Head(1.77f, 2.17f, 0f, ref coil), "6BEDE1", 0.42f, 1.54f);
            Pour(Head(0.91f, 2.618f, 0f, ref coil), Head(2.5f, -0.26f, 0f, ref coil), 0.202f);
        }
        /// <summary>
        /// Collects triangles into shared point and normal lists plus four per-material index
        /// lists. With split on, each triangle is cut into the unit cells it overlaps. Finish then
        /// turns the buffers into one mesh.
        /// </summary>
        private sealed class InlaidMetal
        {
            /// <summary>
            /// One clipping pass keeps the part of polygon src where (coord − bound)·sign ≥ 0,
            /// walking edges from the last vertex around. For bound 0, sign 1 and x values -1, 1, 1
            /// it yields 4 vertices: both edge midpoints plus the two kept corners.
            /// </summary>
            private static int Clip(Vector3[] src, int n, Vector3[] dst, int axis, float bound, float sign)
            {
                if (n == 0)
                {
                    return 0;
                }

                int count = 0;
                Vector3 previous = src[n - 1];
                float previousSide = (previous[axis] - bound) * sign;
                for (int i = 0; i < n; i++)
                {
                    Vector3 current = src[i];
                    float side = (current[axis] - bound) * sign;
                    if (previousSide >= 0f != side >= 0f)
                    {
                        // The denominator can't be zero here because the two sides lie on opposite
                        // sides of 0. t is where the linear side value crosses 0.
                        dst[count++] = Vector3.LerpUnclamped(previous, current, previousSide / (previousSide - side));
                    }

                    if (side >= 0f)
                    {
                        dst[count++] = current;
                    }

                    previous = current;
                    previousSide = side;
                }

                return count;
            }

            public void Face(int mat, Vector3 p, Vector3 q, Vector3 r)
            {
                if (this.split)
                {
                    // Scales x and z by 1.21 before cell assignment, leaving y untouched, so the
                    // pattern is enlarged relative to the unit grid.
                    p.x *= 1.21f;
                    p.z *= 1.21f;
                    q.x *= 1.21f;
                    q.z *= 1.21f;
                    r.x *= 1.21f;
                    r.z *= 1.21f;
                }

                Vector3 normal = Vector3.Cross(q - p, r - p);
                // Drops triangles with nearly zero vertical normal, meaning vertical or degenerate
                // ones, including collapsed Quad halves.
                if (Mathf.Abs(normal.y) < 1E-10f)
                {
                    return;
                }

                // Swapping q and r reverses the winding, so every stored triangle's cross-product
                // normal has positive y.
                if (normal.y < 0f)
                {
                    Vector3 swap = q;
                    q = r;
                    r = swap;
                    normal = -normal;
                }

                // Shrinking y before normalizing tilts normals toward horizontal. For example
                // (0.1, 1, 0) becomes about (0.466, 0.885, 0).
                normal.y *= 0.19f;
                normal.Normalize();
                // x cells span [n, n+1). The +0.5 on z makes z cells centred on integers, spanning
                // n ± 0.5.
                int minX = Mathf.FloorToInt(Mathf.Min(p.x, Mathf.Min(q.x, r.x)));
                int maxX = Mathf.FloorToInt(Mathf.Max(p.x, Mathf.Max(q.x, r.x)));
                int minZ = Mathf.FloorToInt(Mathf.Min(p.z, Mathf.Min(q.z, r.z)) + 0.5f);
                int maxZ = Mathf.FloorToInt(Mathf.Max(p.z, Mathf.Max(q.z, r.z)) + 0.5f);
                // Without split the loops run exactly once and the triangle is stored whole,
                // unclipped.
                if (!this.split)
                {
                    maxX = minX;
                    maxZ = minZ;
                }

                for (int cellX = minX; cellX <= maxX; cellX++)
                {
                    for (int cellZ = minZ; cellZ <= maxZ; cellZ++)
                    {
                        // Reloaded per cell because the four passes alternate between the two
                        // buffers and end back in polygon.
                        this.polygon[0] = p;
                        this.polygon[1] = q;
                        this.polygon[2] = r;
                        int count = 3;
                        if (this.split)
                        {
                            // Inset 0.014 from every cell edge, so neighbouring pieces are
                            // separated by a 0.028 groove.
                            count = Clip(this.polygon, count, this.clipped, 0, cellX + 0.014f, 1f);
                            count = Clip(this.clipped, count, this.polygon, 0, cellX + 0.986f, -1f);
                            count = Clip(this.polygon, count, this.clipped, 2, cellZ - 0.486f, 1f);
                            count = Clip(this.clipped, count, this.polygon, 2, cellZ + 0.486f, -1f);
                        }

                        if (count < 3)
                        {
                            continue;
                        }

                        // Every piece gets its own vertices, all carrying the face normal, so
                        // shading stays flat and no vertices are shared.
                        int start = this.points.Count;
                        for (int i = 0; i < count; i++)
                        {
                            this.points.Add(this.polygon[i]);
                            this.normals.Add(normal);
                        }

                        // Fan triangulation from the first vertex is valid because clipping a
                        // triangle by half-planes keeps it convex. A five-vertex piece gives three
                        // triangles.
                        for (int corner = 2; corner < count; corner++)
                        {
                            this.faces[mat].Add(start);
                            this.faces[mat].Add(start + corner - 1);
                            this.faces[mat].Add(start + corner);
                        }
                    }
                }
            }

            /// <summary>
            /// Splits along the p–r diagonal, and each half is reoriented and clipped on its own.
            /// </summary>
            public void Quad(int m, Vector3 p, Vector3 q, Vector3 r, Vector3 s)
            {
                this.Face(m, p, q, r);
                this.Face(m, p, r, s);
            }

            public void Wire(int m, Vector3 p, Vector3 q, float width)
            {
                // The offset is horizontal and perpendicular to p→q with length width/2, so the
                // wire is a shallow ridge with its centre line raised 0.0011. If p and q coincide
                // or are vertically aligned the offset is zero and Face drops the collapsed quads.
                Vector3 half = Vector3.Cross(Vector3.up, q - p).normalized * width * 0.5f;
                Vector3 lift = Vector3.up * 0.0011f;
                this.Quad(m, p - half, q - half, q + lift, p + lift);
                this.Quad(m, p + lift, q + lift, q + half, p + half);
            }

            public void Ring(int m, float radius, float width, float y, int count = 160)
            {
                for (int i = 0; i < count; i++)
                {
                    float from = (i * 2 * Mathf.PI) / count;
                    float to = ((i + 1) * 2 * Mathf.PI) / count;
                    float inner = radius - (width * 0.5f);
                    float outer = radius + (width * 0.5f);
                    // Material 0 rings stay flat; other materials get a 0.0014 ridge at the centre
                    // radius. Radius 1 with width 0.2 spans 0.9 to 1.1.
                    float rise = m == 0 ? 0f : 0.0014f;
                    this.Quad(m, Rad(from, inner, y), Rad(to, inner, y), Rad(to, radius, y + rise), Rad(from, radius, y + rise));
                    this.Quad(m, Rad(from, radius, y + rise), Rad(to, radius, y + rise), Rad(to, outer, y), Rad(from, outer, y));
                }
            }

            public Mesh Finish()
            {
                // 32-bit indices are needed because no vertices are shared, so counts can pass the
                // 16-bit limit.
                Mesh mesh = new Mesh
                {
                    name = "Chased brass and recessed enamel", indexFormat = IndexFormat.UInt32
                };
                mesh.SetVertices(this.points);
                mesh.SetNormals(this.normals);
                // Must be set before SetTriangles so each material list has its own submesh slot.
                mesh.subMeshCount = this.faces.Length;
                List<Vector2> uvs = new List<Vector2>(this.points.Count);
                foreach (Vector3 point in this.points)
                {
                    // A planar projection of x and z through a near-unit rotation (0.973² + 0.23²
                    // ≈ 1), so texture scale follows world units regardless of height.
                    uvs.Add(new Vector2((0.973f * point.x) + (0.23f * point.z), (0.973f * point.z) - (0.23f * point.x)));
                }

                mesh.SetUVs(0, uvs);
                for (int i = 0; i < this.faces.Length; i++)
                {
                    mesh.SetTriangles(this.faces[i], i);
                }

                // Runs after UVs and normals are assigned, since tangents are computed from both.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }

            private readonly List<Vector3> points = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();

            private readonly List<int>[] faces =
                new List<int>[]
                {
                    new List<int>(), new List<int>(), new List<int>(), new List<int>()
                };

            /// <summary>
            /// Twelve slots cover the worst case: a triangle clipped by four half-planes has at
            /// most seven vertices.
            /// </summary>
            private readonly Vector3[] polygon = new Vector3[12];
            private readonly Vector3[] clipped = new Vector3[12];

            public bool split = true;
        }
        private sealed class Leaves
        {
            public void Leaf(Vector3 root, Vector3 tip, Vector3 across, float arch = 0f)
            {
                // The midline point sits 45% of the way from root to tip, lifted by arch.
                Vector3 middle = Vector3.Lerp(root, tip, 0.45f) + (Vector3.up * arch);
                int start = this.v.Count;
                this.v.Add(root);
                this.v.Add(middle - across);
                // The centre vertex is raised by 0.38 of the half-width, creasing the leaf along
                // its midrib.
                this.v.Add(middle + (Vector3.up * (across.magnitude * 0.38f)));
                this.v.Add(middle + across);
                this.v.Add(tip);
                // Four triangles: two fan from root across the crease and two close toward the
                // tip.
                this.t.AddRange(new[]
                {
                    start, start + 1, start + 2,
                    start, start + 2, start + 3, start + 1, start + 4, start + 2, start + 2, start + 4, start + 3
                });
                // Tests the first triangle's normal, and if it points down, swaps the first two
                // indices of each of the four new triangles to flip them all upward. Earlier
                // leaves are untouched.
                if (Vector3.Cross(this.v[start + 1] - root, this.v[start + 2] - root).y >= 0f)
                {
                    return;
                }

                for (int i = this.t.Count - 12; i < this.t.Count; i += 3)
                {
                    int swap = this.t[i];
                    this.t[i] = this.t[i + 1];
                    this.t[i + 1] = swap;
                }
            }

            /// <summary>
            /// Both lists only grow; nothing here clears them between leaves.
            /// </summary>
            public List<Vector3> v = new List<Vector3>();
            public List<int> t = new List<int>();
        }

        private struct Frame { public Vector3 origin; public float size; public int side; }
        private struct Root { public Vector3 p; public float scale; }
        private struct FrameFlank { public int d; }
        private struct Coil { public int s; public Cloister owner; public Vector3 forward, side; public Quaternion facing; }
        private struct Flank { public int d; }
        private struct EyeLook { public Vector3 eye, gaze; public Quaternion rot; }
    }
}
