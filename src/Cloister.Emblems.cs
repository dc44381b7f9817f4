/*
 * Generates procedural emblem meshes inside two nested helpers. Repousse sweeps a ridged
 * cross-section along quadratic Bézier curves with Quill and sorts each strip's triangles into
 * numbered slots. Finish then turns the accumulated lists into one sub-meshed Mesh. Engraver
 * appends coloured vertices through a single entry point and stitches consecutive rings or grid
 * rows into triangles; Stem, Surface and their wrappers turn that into tubes, rings, domes and
 * leaves. Hart, Tide and Daystar call these primitives in sequence, mirroring details across x.
 * Stitching always indexes back from the current vertex count, so each primitive must append its
 * vertices contiguously.
 */
using UnityEngine;
namespace Valrerex
{
    public sealed partial class Cloister : MonoBehaviour
    {
        private sealed partial class Repousse
        {
            /// <summary>
            /// Cross-section offsets across the curve, as fractions of the local width. They are
            /// symmetric, with the outer pair at ±1 and a narrow centre pair at ±0.056.
            /// </summary>
            static readonly float[] ribs = { -1f, -0.9f, -0.17f, -0.056f, 0.056f, 0.17f, 0.9f, 1 };
            /// <summary>
            /// Depth of each rib, paired index by index with ribs. The two centre ribs share 0.62,
            /// so the strip between them is a flat ridge, and both outer edges return to 0.
            /// </summary>
            static readonly float[] levels = { 0f, 0.27f, 0.49f, 0.62f, 0.62f, 0.5f, 0.32f, 0f };

            /// <summary>
            /// Adds one unshared triangle to the given slot, with its own three vertices. Each
            /// corner's position is reused as its UV.
            /// </summary>
            void Face(int slot, Vector3 a, Vector3 b, Vector3 c)
            {
                // Forces every triangle to a non-positive z cross product. Quill mirrors x before
                // calling here, and mirroring reverses winding, so both mirrored halves end up
                // facing the same way.
                if (Vector3.Cross(b - a, c - a).z > 0) { Vector3 t = c; c = b; b = t; }
                int i = v.Count;
                // Drops triangles with any edge shorter than 1e-5. The fresh index is read first,
                // but nothing is appended on return, so the vertex count stays consistent.
                if ((a - b).sqrMagnitude < 1e-10f || (b - c).sqrMagnitude < 1e-10f
                    || (c - a).sqrMagnitude < 1e-10f) return;
                tr[slot].Add(i); tr[slot].Add(i + 1); tr[slot].Add(i + 2);
                v.Add(a); v.Add(b); v.Add(c);
                uv.Add(a); uv.Add(b); uv.Add(c);
            }
            /// <summary>
            /// Sweeps the ribs/levels profile along the Bézier a–bend–tip in 16 cross-sections,
            /// giving 15 segments × 7 strips × 2 triangles. Slots 0, 1, 3 and m must all exist in
            /// the slot array that Finish reads.
            /// </summary>
            public void Quill(Vector3 a, Vector3 bend, Vector3 tip, float thick, int m, bool glowing=false)
            {
                // Quadratic Bézier written as nested lerps: it equals a at t=0, tip at t=1, and is
                // pulled toward bend in between.
                Vector3 P(float t) => Vector3.Lerp(Vector3.Lerp(a, bend, t), Vector3.Lerp(bend, tip, t), t);
                Vector3[] p0 = new Vector3[ribs.Length], p1 = new Vector3[ribs.Length];
                for (int j = 0; j <= 15; j++)
                {
                    float t = j / 15f;
                    Vector3 c = P(t);
                    // Proportional to the curve's derivative, so n below is the in-plane normal
                    // used to offset the ribs. If bend equals a and t is 0, d is zero and the
                    // normal degenerates.
                    Vector3 d = Vector3.Lerp(bend - a, tip - bend, t);
                    Vector3 n = new Vector3(-d.y, d.x).normalized;
                    // Width profile. At t=0 it is 0.023+0.26=0.283·thick, near t=0.5 about
                    // 0.023+0.86+0.13=1.013·thick, and at t=1 only 0.023·thick, so the shape ends
                    // in a point.
                    float w = thick * (0.023f + 0.86f * Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.PI)), 0.625f)
                        + 0.26f * (1 - t));
                    for (int k = 0; k < p1.Length; k++)
                    {
                        // The rib's point is pushed sideways by w·ribs[k] and toward −z by
                        // w·levels[k], so the ridge height scales with the width.
                        Vector3 o = c + n * (w * ribs[k]) + Vector3.back * (w * levels[k]);
                        o.x *= side; p1[k] = o;
                        // The first rib and the first cross-section have no neighbour yet, so
                        // faces start from k=1, j=1. Each quad joins the previous section (p0) to
                        // the current one (p1).
                        if (k != 0 && j != 0)
                        {
                            // Slot choice per strip: the outer edges (k=1, 7) use slot 1, and the
                            // centre ridge (k=4) uses 3 when glowing or 1 otherwise. Strips 2–3
                            // use the caller's m, and strips 5–6 use 0.
                            int F = k == 1 || k == 7 ? 1 : k == 4 ? (glowing ? 3 : 1) : k < 4 ? m : 0;
                            Face(F, p0[k - 1], p1[k - 1], p0[k]);
                            Face(F, p0[k], p1[k - 1], p1[k]);
                        }
                    }
                    (p1, p0) = (p0, p1);
                }
            }
            /// <summary>
            /// Call this once, after all Quill calls. UploadMeshData(true) releases the CPU-side
            /// copy, so the returned mesh's vertex data can no longer be read or edited from
            /// script.
            /// </summary>
            public Mesh Finish()
            {
                var m = new Mesh { name = "Favoured of the flame" };
                // There is one sub-mesh per slot list, so empty slots still produce empty
                // sub-meshes in their index positions.
                m.SetVertices(v); m.SetUVs(0, uv); m.subMeshCount = tr.Length;
                for (int i = 0; i < tr.Length; i++) m.SetTriangles(tr[i], i);
                m.RecalculateNormals(); m.RecalculateTangents(); m.UploadMeshData(true);
                return m;
            }
        }
        private sealed partial class Engraver
        {
            const float turn = Mathf.PI * 2;
            /// <summary>
            /// Appends a vertex and its coat values to three parallel lists and returns its index.
            /// Negating z means Rise(0.085) is stored at z=−0.085, so larger rises sit further
            /// toward −z.
            /// </summary>
            int Vertex(Vector3 v, Coat c)
            {
                int i = points.Count;
                v.z = -v.z;
                points.Add(v); ink.Add(c.tint); finish.Add(c.polish);
                return i;
            }
            void Tri(int a, int b, int c) { faces.Add(a); faces.Add(b); faces.Add(c); }
            /// <summary>
            /// Joins the ring of n vertices starting at prev to the next n vertices. With close,
            /// the last quad wraps to index prev; without it, n−1 quads are built. For n=8 closed,
            /// that is 16 triangles. invert flips the winding of both triangles in each quad.
            /// </summary>
            void Band(int prev, int n, bool close = true, bool invert = false)
            {
                for (int k = close ? n : n - 1, c = 0; c < k; c++)
                {
                    int a = prev + c, b = prev + (c + 1) % n;
                    if (invert) { Tri(a, b, a + n); Tri(a + n, b, b + n); }
                    else { Tri(a, a + n, b); Tri(a + n, b + n, b); }
                }
            }
            /// <summary>
            /// Builds a grid of ny+1 rows. For example, nx=8, ny=12 and not looped gives 9 vertices
            /// per row, 117 vertices and 192 triangles. When looped, u=1 is omitted because Band
            /// wraps back to u=0.
            /// </summary>
            void Surface(int nx, int ny, System.Func<float, float, Vector3> form,
                System.Func<float, float, Coat> color, bool loop = false, bool flip = false)
            {
                int row = loop ? nx : nx + 1;
                for (int r = 0; r <= ny; r++)
                {
                    float t = r / (float)ny;
                    for (int k = 0; k < row; k++)
                    {
                        float u = k / (float)nx;
                        Vertex(form(u, t), color(u, t));
                    }
                    // points.Count − 2·row is the start of the previous row. This only holds
                    // because form and color append nothing themselves.
                    if (r > 0) Band(points.Count - 2 * row, row, loop, flip);
                }
            }
            /// <summary>
            /// Sweeps a tube of sides vertices per ring through length+1 samples of path. With the
            /// defaults, that is 14 rings, 112 vertices and 208 triangles. The first and last rings
            /// are left open.
            /// </summary>
            void Stem(System.Func<float, Vector3> path, System.Func<float, float> width,
                Coat alloy, int length = 13, int sides = 8, float score = 0f)
            {
                // carry starts as forward and then holds the previous ring's y axis, so the frame
                // turns gradually along the path instead of spinning.
                Vector3 carry = Vector3.forward;
                for (int s = 0; s <= length; s++)
                {
                    float t = s / (float)length;
                    Vector3 c = path(t);
                    // Central-difference tangent with a 0.002 step, clamped to [0,1] so the ends
                    // use a one-sided difference.
                    Vector3 d = (path(Mathf.Min(1, t + .002f)) - path(Mathf.Max(0, t - .002f))).normalized;
                    // If the tangent is almost parallel to carry (|dot|>0.997), the cross product
                    // would be near zero. Switching to right keeps x and y well defined.
                    if (Mathf.Abs(Vector3.Dot(d, carry)) > .997f) carry = Vector3.right;
                    Vector3 x = Vector3.Cross(d, carry).normalized, y = Vector3.Cross(x, d).normalized;
                    carry = y;
                    // The radius floor of 0.0006 keeps thin ends such as Twig's 0.001 taper from
                    // collapsing to a point.
                    float w = Mathf.Max(.0006f, width(t));
                    for (int k = 0; k < sides; k++)
                    {
                        float a = turn * k / sides;
                        // Five ripples around the ring, slowly phased along t. They scale the
                        // radius by up to ±8.1%·score and the shade by up to ±0.13·score; with
                        // score 0 the tube is plain.
                        float ripple = score * Mathf.Sin(5 * a + 2 * t);
                        Vertex(c + (y * Mathf.Cos(a) + x * Mathf.Sin(a)) * (w * (1 + ripple * .081f)),
                            alloy.Shade(.99f + ripple * .13f));
                    }
                    if (s > 0) Band(points.Count - 2 * sides, sides);
                }
            }
            /// <summary>
            /// Tube along a quadratic Bézier whose radius goes linearly from thick at a to thin at
            /// c.
            /// </summary>
            void Twig(Vector3 a, Vector3 b, Vector3 c, float thick, float thin,
                Coat alloy, int n = 10, int sides = 8, float score = 0)
            => Stem(t => Bezier(a, b, c, t), t => Mathf.Lerp(thick, thin, t), alloy, n, sides, score);
            /// <summary>
            /// Constant-radius 8-sided tube around an arc of angle, starting at start. With the
            /// full turn, the first and last rings land at the same point as separate vertices.
            /// </summary>
            void Ring(Vector3 p, float rx, float ry, float r, Coat metal, int n = 64,
                float start = 0, float angle = turn)
            => Stem(t => p + Vector3.Scale(DiscPt(start + angle * t), V(rx, ry, 0)), _ => r,
                metal, n, 8, 0);
            /// <summary>
            /// Looped, flipped Surface over longitude u and latitude t, scaled per axis by r and
            /// rotated pitch degrees about z. Shading runs from 0.69 at the bottom row to 1.0 at
            /// the top.
            /// </summary>
            void Boss(Vector3 p, Vector3 r, Coat c, int slices = 16, int height = 10,
                float pitch = 0)
            {
                Quaternion rot = Quaternion.Euler(0, 0, pitch);
                Surface(slices, height, (u, t) =>
                {
                    // The factor 0.997 stops the latitude just short of ±90°. The pole rows
                    // therefore stay as tiny rings rather than coinciding points.
                    float a = turn * u, b = Mathf.PI * (t - .5f) * .997f;
                    return p + rot * Vector3.Scale(V(Mathf.Cos(a) * Mathf.Cos(b), Mathf.Sin(b),
                        Mathf.Sin(a) * Mathf.Cos(b)), r);
                }, (u, t) => c.Shade(.69f + .31f * t), true, true);
            }
            void Leaf(Vector3 foot, Vector3 bend, Vector3 tip, float half, Coat metal,
                bool line = false)
            {
                // An 8×12 open strip along the Bézier foot–bend–tip. Its half-width half·|sin
                // πt|^0.72 is zero at both ends and is spread across the direction perpendicular
                // to tip−foot in the x–y plane.
                Surface(8, 12, (u, t) =>
                {
                    float w = half * Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.PI)), .72f);
                    return Bezier(foot, bend, tip, t) + Vector3.Cross(tip - foot, Vector3.forward)
                        .normalized * (w * (2 * u - 1) * (.99f + .1f * Mathf.Sin(t * 9)));
                }, (u, t) => metal.Shade(.7f + .32f * (.5f + .5f * Mathf.Cos((2 * u - 1) * Mathf.PI * t))),
                false, true);
                // line adds a 5-sided midrib in edge along the same curve, swelling to a radius of
                // 0.0063 at mid-length.
                if (line)
                    Stem(t => Bezier(foot, bend, tip, t), t => .0063f * Mathf.Sin(t * Mathf.PI),
                        edge, 11, 5);
            }
            /// <summary>
            /// Composes the Hart design as stacked layers. A back dome and three rings sit at
            /// rising depths, followed by a stud circle, spokes, mirrored feathers and scrolls, a
            /// central body surface and the mirrored details around it.
            /// </summary>
            internal void Hart()
            {
                Boss(V(0, .015f, .021f), V(.67f, .73f, .108f), navy, 42, 16);
                Ring(V(0, .015f, .039f), .682f, .745f, .026f, aged, 64, 0, turn);
                Ring(V(0, .015f, .06f), .672f, .739f, .016f, brass, 64, 0, turn);
                Ring(V(0, .015f, .085f), .617f, .68f, .011f, gold, 64, 0, turn);
                // The (k+0.5) offset places the 28 studs half a step off the spoke angles used
                // below.
                for (int k = 0; k < 28; k++)
                {
                    float v = turn * (k + .5f) / 28;
                    Vector3 c = V(Mathf.Cos(v) * .644f, .015f + Mathf.Sin(v) * .707f, .081f);
                    Boss(c, V(.015f, .015f, .016f), amber, 7, 5);
                }
                for (int k = 0; k < 34; k++)
                {
                    Vector3 e = DiscPt(turn * k / 34);
                    // Each of the 34 spokes runs outward from radius 0.38 to 0.592 and tapers from
                    // 0.012 to 0.003.
                    Twig(e * .38f + Rise(.115f), e * .49f + Rise(.112f), e * .592f + Rise(.098f),
                        .012f, .003f, bronze, 3, 5);
                }
                Leaf(V(0, .268f, .14f), V(.06f, -.43f, .164f), V(0, -.992f, .171f), .238f,
                    bronze, true);
                foreach (int side in new[] { -1, 1 })
                {
                    // Local helper that mirrors x by side, so every point in this block is written
                    // once for the +x half.
                    Vector3 mirror(float along, float up, float turn) => V(side * along, up, turn);
                    Vector3 wing(float t) => Wing(side, t);
                    Vector3 helm(float t) => Helm(side, t);
                    // t=k/7 spreads eight outer leaves from 0 to 1, with colours alternating per
                    // k. Only the first six also get a smaller inner leaf.
                    for (int k = 0; k < 8; k++)
                    {
                        float t = k / 7f;
                        Leaf(mirror(.085f, .27f - .18f * t, .18f + .073f * t),
                            mirror(.445f - .21f * t, -.066f - .31f * t, .206f + .074f * t),
                            mirror(.488f - .425f * t, -.18f - .732f * t, .154f + .064f * t),
                            .091f - .025f * t, k % 2 == 1 ? brass : amber, true);
                        if (k < 6)
                            Leaf(mirror(.077f, .183f, .286f),
                                mirror(.311f - .15f * t, -.051f - .31f * t, .293f),
                                mirror(.348f - .26f * t, -.093f - .656f * t, .278f),
                                .062f, k % 2 == 1 ? bronze : amber, false);
                    }
                    Leaf(wing(0), mirror(.35f, .391f, .286f), wing(1), .133f, brass);
                    Leaf(wing(0) + Rise(.049f), mirror(.344f, .388f, .37f), wing(1) + Rise(.018f),
                        .074f, aged, true);
                    Stem(t => mirror(.027f * (1 - t) + .005f, .002f + .225f * t, -.015f - .223f * t),
                        t => .027f * (1 - t) + .005f, gold, 18, 7);
                    Stem(t => mirror(.033f * (1 - t) + .009f, .387f * t, .285f - .536f * t),
                        t => .033f * (1 - t) + .009f, amber, 18, 7);
                    Vector3 root = mirror(.167f, .392f, .287f);
                    Vector3 middle = mirror(.798f, .727f, .174f);
                    Vector3 flow(float t) => Flow(side, root, middle, t);
                    Vector3 sweep(float t) => Sweep(side, root, middle, t);
                    Vector3 tipPoint = mirror(.759f, 1.22f, .071f);
                    Stem(flow, t => .09f - .031f * t, brass, 20, 12, .84f);
                    Stem(sweep, t => .026f - .015f * t, edge, 18, 7, 0f);
                    Twig(middle, mirror(.887f, .922f, .116f), tipPoint,
                        .059f, .002f, gold, 15, 10, .83f);
                    Twig(flow(.16f), mirror(.186f, .68f, .305f), mirror(.288f, .88f, .253f), .056f, .001f,
                        brass, 16, 10, 1f);
                    Twig(flow(.35f), mirror(.53f, .641f, .2f), mirror(.422f, 1.059f, .152f), .057f, .001f,
                        gold, 14, 10, .73f);
                    Twig(flow(.54f), mirror(.681f, .698f, .19f), mirror(.65f, 1.119f, .151f), .051f, .001f,
                        brass, 15, 10, .8f);
                    Twig(flow(.76f), mirror(1.006f, .576f, .172f), mirror(1.184f, .389f, .12f), .054f, .001f,
                        amber, 15, 10, 1f);
                    Twig(flow(.87f), mirror(1.009f, .638f, .124f), mirror(1.069f, .933f, .114f), .048f, .001f,
                        brass, 16, 10, .8f);
                    Twig(mirror(.802f, .754f, .166f), mirror(.97f, .847f, .159f), mirror(.958f, 1.078f, .131f),
                        .037f, .001f, gold, 13, 9, .7f);
                    // Four bosses sit along flow at t=0.014…0.173. Their pitch of −19·side degrees
                    // mirrors the tilt between the two halves.
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 s = flow(.014f + .053f * k);
                        Boss(s, V(.037f, .093f - .005f * k, .094f), k % 2 == 1 ? gold : bronze,
                            12, 8, -19 * side);
                    }
                    Stem(helm, t => .017f - .008f * t, brass, 24, 7, 0f);
                    for (int k = 0; k < 10; k++)
                    {
                        // t reaches 0.801 at k=9, so the deepest sample, t+0.12, stays at 0.921,
                        // inside the curve's 0–1 range.
                        float t = k * .089f;
                        Vector3 joint = helm(t);
                        Vector3 along = (helm(t + .02f) - joint).normalized;
                        // Through mirror this becomes (side·along.y, −side·along.x, 0), perpendicular
                        // to along in x–y. Its sign flips with side, so the leaf pairs fan the
                        // same way on both halves.
                        Vector3 across = mirror(along.y, -side * along.x, 0f);
                        Leaf(joint, joint + along * .09f + across * .16f, helm(t + .111f) + across * .19f,
                            .042f, k % 2 == 0 ? brass : amber, k % 2 == 0);
                        Leaf(joint, joint + along * .14f - across * .072f, helm(t + .12f) - across * .087f,
                            .034f, k % 2 == 0 ? gold : brass);
                    }
                }
                // Eleven samples each of half-width and front depth for the body, read by SampleTable at
                // the row parameter t.
                float[] width = { .051f, .131f, .135f, .118f, .13f, .169f,
                    .227f, .247f, .252f, .198f, .021f };
                float[] depth = { .468f, .561f, .57f, .549f, .522f, .467f, .425f,
                    .385f, .378f, .311f, .22f };
                // Looped 44×42 body surface over angle a and height t. y spans −0.463 to 0.521,
                // and x blends from 0.169 at the back (cos a=−1) to SampleTable(depth,t) at the front (cos
                // a=1).
                Surface(44, 42, (u, t) =>
                {
                    float a = u * turn, z = SampleTable(width, t) * Mathf.Sin(a);
                    float y = -.463f + .984f * t;
                    float x = Mathf.Lerp(.169f, SampleTable(depth, t), .5f + .5f * Mathf.Cos(a));
                    // The power of 14 confines the rise to a narrow front ridge. The sin(πt) term
                    // fades it out at the top and bottom rows.
                    float rise = .029f * Mathf.Pow(Mathf.Max(0, Mathf.Cos(a)), 14f)
                        * Mathf.Sin(Mathf.PI * t);
                    // A Gaussian dent of up to 0.073, centred at t=0.641 and |z|=0.156, applied
                    // only on the front half. Its exponent weights are large, so it stays local.
                    float hollow = .073f * Mathf.Exp(-105 * Mathf.Pow(t - .641f, 2f)
                        - 108 * Mathf.Pow(Mathf.Abs(z) - .156f, 2f)) * Mathf.Max(0, Mathf.Cos(a));
                    return V(z, y, x + rise - hollow);
                }, (u, t) => amber.Shade(.69f + .66f * Mathf.Pow(Mathf.Max(0, Mathf.Cos(u * turn)), 2f)
                    + .078f * Mathf.Sin(t * 51)), true);
                Boss(V(0, -.362f, .533f), V(.127f, .075f, .079f), aged, 25, 12);
                Twig(V(0, -.397f, .588f), V(0, -.412f, .575f), V(0, -.445f, .513f),
                    .009f, .004f, black, 10, 8);
                // s takes only −1 and 1, mirroring the head and side ornaments.
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 mirror(float ct, float y, float z) => V(s * ct, y, z);
                    Boss(mirror(.065f, -.369f, .59f), V(.042f, .018f, .017f), black, 15, 9, 27 * s);
                    Twig(mirror(.029f, -.352f, .604f), mirror(.07f, -.326f, .62f), mirror(.107f, -.363f, .581f),
                        .006f, .004f, bronze, 10, 8);
                    Twig(mirror(.004f, -.44f, .512f), mirror(.088f, -.444f, .5f), mirror(.127f, -.37f, .411f),
                        .008f, .004f, black, 10, 8);
                    Leaf(mirror(.066f, -.282f, .543f), mirror(.073f, .096f, .509f), mirror(.207f, .25f, .397f),
                        .029f, brass);
                    Twig(mirror(.115f, -.26f, .43f), mirror(.124f, 0, .424f), mirror(.232f, .207f, .333f),
                        .011f, .021f, bronze, 10, 8);
                    Vector3 c = mirror(.175f, .144f, .367f);
                    Boss(c, V(.084f, .052f, .049f), black, 20, 10, 22 * s);
                    Boss(c + Rise(.038f), V(.053f, .032f, .024f), jewel, 15, 9, 19 * s);
                    Boss(c + Rise(.058f), V(.027f, .015f, .009f), navy, 14, 8, 12 * s);
                    Boss(c + mirror(.01f, .014f, .063f), Vector3.one * .009f, gold, 8, 5);
                    Twig(mirror(.108f, .132f, .427f), mirror(.155f, .235f, .452f), mirror(.274f, .211f, .282f),
                        .017f, .031f, brass, 10, 8);
                    Twig(mirror(.123f, .121f, .405f), mirror(.196f, .084f, .421f), mirror(.244f, .18f, .346f),
                        .008f, .018f, gold, 10, 8);
                    Leaf(mirror(.012f, .122f, .446f), mirror(.083f, .331f, .446f), mirror(.188f, .449f, .327f),
                        .043f, gold, true);
                    Twig(mirror(.067f, .145f, .459f), mirror(.109f, .31f, .44f), mirror(.237f, .424f, .349f),
                        .012f, .021f, bronze, 10, 8);
                }
                Boss(V(0, .314f, .396f), V(.068f, .106f, .045f), gold, 14, 10);
                Boss(V(0, .319f, .433f), V(.046f, .079f, .032f), jewel, 8, 6);
            }

            /// <summary>
            /// Composes the Tide design: a wide arched backplate with vertical ribs, a top rim, a
            /// hub with rings and studs, six mirrored wave scrolls per side with spray beads, lower
            /// leaves and a pendant.
            /// </summary>
            internal void Tide()
            {
                // u maps to x-parameters −1.32…1.32 and v to 0.015…1. The open 204×34 grid gives
                // 205 vertices per row.
                Surface(204, 34, (u, v) => TidePlatePoint((u * 2 - 1) * 1.32f, .015f + .985f * v), (u, v) =>
                {
                    // a completes 17 cosine cycles across the width. For example, u=0.5 gives a=1,
                    // so the coat is sea with shade 0.92+0.33v. The top rows above v=0.966 are
                    // always gold.
                    float a = .5f + .5f * Mathf.Cos((u * 2 - 1) * 17 * Mathf.PI);
                    return (v > .966f ? gold : a < .16f ? teal : a < .23f ? brass : sea)
                        .Shade(.55f + a * .37f + .33f * v);
                });
                for (int c = -8; c <= 8; c++)
                {
                    // Seventeen ribs at c·1.32/8.5, so the outermost sits at ±1.242, just inside
                    // the plate's ±1.32 edge. Even c use brass.
                    float a = c * 1.32f / 8.5f;
                    Stem(t => TidePlatePoint(a, .027f + .963f * t) + Rise(.008f), t => .007f + .014f * t,
                        c % 2 == 0 ? brass : edge, 30, 7);
                    Vector3 d = TidePlatePoint(a, .944f);
                    Boss(d + Rise(.026f), Vector3.one * .041f, brass, 9, 6);
                    Boss(d + Rise(.058f), Vector3.one * .024f, pearl, 8, 6);
                    // The outermost ribs (c=±8) get no bead cluster.
                    if (Mathf.Abs(c) < 8)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            Vector3 f = TidePlatePoint(a + .076f, .766f + .053f * k);
                            Boss(f + Rise(.014f), Vector3.one * (.007f + .004f * k), surf, 7, 5);
                        }
                    }
                }
                // 153 segments follow the full ±1.32 span of the top edge.
                Stem(t => TidePlatePoint((t * 2 - 1) * 1.32f, .996f) + Rise(.006f), _ => .018f, brass, 153, 6);
                Vector3 hub = V(0, .084f, .36f);
                Ring(hub, .393f, .393f, .042f, teal, 64, 0, turn);
                Ring(hub + Rise(.018f), .407f, .407f, .018f, edge, 64, 0, turn);
                Ring(hub + Rise(.04f), .342f, .342f, .022f, surf, 64, 0, turn);
                Boss(hub + Rise(.058f), Vector3.one * .313f, pearl, 42, 26);
                for (int k = 0; k < 20; k++)
                {
                    float h = turn * k / 20;
                    Vector3 p = hub + DiscPt(h) * .38f + Rise(.063f);
                    // Every fifth stud (k=0, 5, 10, 15) uses jewel.
                    Boss(p, Vector3.one * .018f, k % 5 == 0 ? jewel : brass, 7, 6);
                }
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 mirror(float x, float y, float z) => V(s * x, y, z);
                    for (int k = 0; k < 6; k++)
                    {
                        float m = k / 5f;
                        Vector3 a = mirror(.023f, -.69f + .04f * k, .138f + .03f * k);
                        Vector3 bend = mirror(.801f, -.813f + .023f * k, .206f + .032f * k);
                        Vector3 crest = mirror(.724f + .079f * k, -.136f + .062f * k, .26f);
                        Vector3 tip = mirror(.442f + .004f * k, -.229f + .041f * k, .315f);
                        // The last, outermost wave uses surf; the others alternate teal and sea.
                        Coat wave = k == 5 ? surf : k % 2 == 0 ? teal : sea;
                        // The width peaks where 2.419t=π/2, near t=0.65. It ends at about
                        // 0.016+0.064·0.661≈0.058, so the wave is thickest past the bend.
                        Stem(t => Bezier(a, bend, crest, t), t => .016f + .064f * Mathf.Sin(2.4190264f * t),
                            wave, 24, 10);
                        Stem(t => Bezier(a, bend, crest, t) + Rise(.051f), t => .012f + .014f * t,
                            k == 5 ? surf : brass, 19, 7);
                        Twig(crest, mirror(.718f + .087f * k, .1f + .091f * k, .282f), tip,
                            .051f, .004f, k % 2 == 0 ? brass : surf, 21, 8);
                        Boss(crest + Rise(.037f), Vector3.one * (.027f + .019f * m), pearl, 12, 7);
                    }
                    for (int k = 0; k < 7; k++)
                    {
                        float q = k / 6f;
                        // Seven beads climb from y 0.181 to 0.596, bowing outward by up to 0.21
                        // and shrinking from radius 0.04 to 0.011.
                        Vector3 r = mirror(.84f + .21f * Mathf.Sin(q * 2.4f), .181f + .415f * q, .291f);
                        Boss(r, Vector3.one * (.011f + .029f * (1 - q)), k % 2 == 0 ? surf : pearl, 9, 7);
                    }
                    for (int k = 0; k < 5; k++)
                    {
                        float l = k / 4f;
                        // Five leaves share one foot and fan their tips from x 0.046 to 0.502,
                        // alternating teal and brass.
                        Leaf(mirror(.064f, -.47f, .18f), mirror(.186f + .226f * l, -.76f, .211f),
                            mirror(.046f + .456f * l, -.956f + .2f * l, .161f), .066f,
                            k % 2 == 0 ? teal : brass, true);
                    }
                }
                Boss(V(0, -.517f, .263f), V(.144f, .105f, .069f), gold, 16, 10);
                Boss(V(0, -.516f, .312f), V(.081f, .075f, .068f), jewel, 16, 10);
                Twig(V(0, -.571f, .296f), V(0, -.731f, .27f), V(0, -.924f, .265f),
                    .038f, .012f, edge, 10, 8);
            }

            /// <summary>
            /// Builds a round star medallion. red swaps only two coats, the second dome and the top
            /// gem, for fixed colour values; everything else is shared.
            /// </summary>
            internal void Daystar(bool red)
            {
                Coat midnight = red ? new Coat("821F2A", .52f, .46f, 0) : navy;
                Boss(V(0, 0, .041f), V(.378f, .378f, .044f), aged, 42, 14);
                Boss(V(0, 0, .079f), V(.352f, .352f, .052f),
                    midnight, 38, 12);
                Ring(Rise(.085f), .352f, .352f, .019f, brass, 64, 0, turn);
                Ring(Rise(.106f), .301f, .301f, .008f, gold, 64, 0, turn);
                for (int k = 0; k < 16; k++)
                {
                    float v = turn * k / 16;
                    Vector3 p = DiscPt(v);
                    // Sixteen rays with three lengths: every fourth 0.454, other even rays 0.354,
                    // and odd rays 0.263. Even rays are also wider and gold, and every fourth gets
                    // a midrib.
                    float t = k % 4 == 0 ? .454f : k % 2 == 0 ? .354f : .263f;
                    Leaf(p * .036f + Rise(.151f), p * (t * .293f) + Rise(.154f), p * t + Rise(.121f),
                        k % 2 == 0 ? .044f : .024f, k % 2 == 0 ? gold : amber, k % 4 == 0);
                    // Offsets each stud 0.197 rad from its ray, so studs sit between rays at
                    // radius 0.326.
                    Vector3 s = DiscPt(v + .197f) * .326f + Rise(.113f);
                    Boss(s, Vector3.one * .012f, gold, 8, 5);
                }
                foreach (int side in new[] { -1, 1 })
                {
                    for (int k = 0; k < 4; k++)
                    {
                        float t = k / 3f;
                        // Four leaves per side step outward, and t=k/3 lowers the tips from y 0.33
                        // to −0.196.
                        Leaf(V(side * (.28f + .037f * k), -.014f * k, .070f),
                            V(side * (.531f + .069f * k), .084f - .080f * k, .094f),
                            V(side * (.559f + .296f * t), .330f - .526f * t, .049f), .054f, brass, true);
                    }
                }
                // A central stack of rising boss, ring and gem. The order of rises keeps each
                // layer in front of the previous one.
                Boss(Rise(.176f), Vector3.one * .089f, bronze, 17, 9);
                Ring(Rise(.209f), .084f, .084f, .012f, edge, 64, 0, turn);
                Boss(Rise(.220f), Vector3.one * .069f, red ? new Coat("F34622", .36f, .89f, 2) : jewel, 10, 7);
            }
            /// <summary>
            /// Unit circle point in the x–y plane, z=0.
            /// </summary>
            static Vector3 DiscPt(float a) => new Vector3(Mathf.Cos(a), Mathf.Sin(a));
            /// <summary>
            /// A depth offset along +z. Engraver's Vertex negates it on storage.
            /// </summary>
            static Vector3 Rise(float d) => Vector3.forward * d;
            static float Ease(float t) => t * t * (3 - 2 * t);
            /// <summary>
            /// Reads an evenly spaced table at t in 0–1, blending linearly between neighbours; an
            /// 11-entry table has its samples at t = 0, 0.1 … 1.
            /// </summary>
            static float SampleTable(float[] samples, float t)
            {
                float f = Mathf.Clamp01(t) * (samples.Length - 1);
                int i = Mathf.Min((int)f, samples.Length - 2);
                return Mathf.Lerp(samples[i], samples[i + 1], f - i);
            }
            /// <summary>
            /// Point on the Tide back plate: x across (±1.32), v from the straight foot at −0.82
            /// to the arched top, 1.05 at the centre and 0.62 at the edges. The plate bows 0.035
            /// toward the front at its centre line.
            /// </summary>
            static Vector3 TidePlatePoint(float x, float v)
            {
                float across = Mathf.Max(0, 1 - (x / 1.32f) * (x / 1.32f));
                return V(x, Mathf.Lerp(-.82f, .62f + .43f * Mathf.Sqrt(across), v), .035f * across);
            }
            /// <summary>
            /// The Hart wing's edge on one side: from beside the crown at t=0 out to its tip at t=1.
            /// </summary>
            static Vector3 Wing(int side, float t)
                => Bezier(V(side * .12f, .33f, .27f), V(side * .36f, .47f, .29f), V(side * .62f, .36f, .25f), t);
            /// <summary>
            /// The leafy scroll on one side of the Hart, rising from below the body and curling
            /// outward and up around the spokes.
            /// </summary>
            static Vector3 Helm(int side, float t)
                => Bezier(V(side * .2f, -.64f, .25f), V(side * .8f, -.5f, .22f), V(side * .56f, .2f, .19f), t);
            /// <summary>
            /// The antler's beam: leaves root at t=0, passes through middle at t=0.6 and ends 0.24
            /// further out and 0.16 lower at t=1, where the outer tines branch off.
            /// </summary>
            static Vector3 Flow(int side, Vector3 root, Vector3 middle, float t)
            {
                Vector3 end = middle + V(side * .24f, -.16f, -.03f);
                // The control point that makes the curve pass through middle at t=0.6
                // (weights .16, .48 and .36).
                return Bezier(root, (middle - .16f * root - .36f * end) / .48f, end, t);
            }
            /// <summary>
            /// A line riding on the front of the beam, on its surface where the beam's radius
            /// falls from 0.09 to 0.059.
            /// </summary>
            static Vector3 Sweep(int side, Vector3 root, Vector3 middle, float t)
                => Flow(side, root, middle, t) + Rise(.09f - .031f * t);
            /// <summary>
            /// Explicit quadratic Bézier, the same curve as Quill's nested lerps.
            /// </summary>
            static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
            => a * ((1 - t) * (1 - t)) + b * (2 * t * (1 - t)) + c * (t * t);
        }
    }
}
