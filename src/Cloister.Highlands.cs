/*
 * Builds the geometry for the keep's approach. Two height functions shape a noisy volcanic terrain
 * cut by lava channels and sinking with the stair. Highlands tiles that terrain into meshes for
 * one side, mirrored by a sign. Other helpers lay out gate trim, relief arcs, a fifty-step stair
 * with runner, pillars and lights, and a seamlessly repeating ember texture. Every mesh made here
 * goes into the shared owned list, and Dress reuses a lazily built pool of ashlar variants driven
 * by the same random generator as Ashlar. At runtime Answer sends a signed focus value to one
 * side's shutter and relief.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    // The keep's ceremonial approach: two enormous barred doors within a reinforced gateway,
    // graded stone stairs, and a basalt causeway above slow volcanic channels.
    public sealed partial class Cloister : MonoBehaviour
    {
        /// <summary>
        /// For each of ten foliage groups that has vertices, builds one mesh with 32-bit indices,
        /// so a group may pass 65535 vertices, and places it at the origin unscaled. Empty groups
        /// are skipped, so no empty mesh is made; both arrays need at least ten entries.
        /// </summary>
        void FinishPlantings(Leaves[] foliage, string[] colours)
        {
            for (int group = 0; group < 10; ++group)
                if (foliage[group].v.Count > 0)
                {
                    var mesh = new Mesh { name = "Citadel plantings", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    mesh.SetVertices(foliage[group].v);
                    mesh.SetTriangles(foliage[group].t, 0);
                    mesh.RecalculateNormals();
                    owned.Add(mesh);
                    var mat = Stone(colours[group]);
                    // In URP Lit a _Cull of 0 turns culling off, so thin leaf triangles show from
                    // both sides.
                    mat.SetFloat("_Cull", 0f);
                    mat.SetFloat("_Smoothness", 0.22f);
                    Place(mesh, mat, Vector3.zero, Vector3.one, Quaternion.identity);
                }
        }

        float Highland(float x, float z)
        {
            // Signed distance to the rim rectangle x < 8.6, -6.86 < z < 8.5: negative inside,
            // positive outside. For example, x = 10, z = 0 gives max(1.4, max(-6.86, -8.5)) = 1.4.
            float edge = Mathf.Max(x - 8.6f, Mathf.Max(-6.86f - z, z - 8.5f));
            float warp = Mathf.PerlinNoise(x * .137f + 44f, z * .137f + 87f);
            float fine = Mathf.PerlinNoise(x * .71f + 11f, z * .71f + 33f);
            // Two noise octaves and a sine of z bend x, so the ridge lines below wander instead of
            // running straight.
            float flow = x + 2.8f * warp + .46f * fine + 1.2f * Mathf.Sin(z * .48f);
            // Because this is an absolute sine, it falls to zero along curved lines, and those
            // lines become channel floors.
            float ridge = Mathf.Abs(Mathf.Sin(.38f * flow + .23f * z + 2.1f * Mathf.Sin(z * .16f + x * .09f)));
            // The smaller of two terms: a wobbling band about 1.38 out from the rim, negative
            // within .64 of it, and the ridge valleys, negative where ridge is below about .087.
            // Wherever channel is at or below -.13, the next line leaves the height at the -.42
            // floor.
            float channel = Mathf.Min(Mathf.Abs(edge - 1.38f + .51f * Mathf.Sin(z * 1.3f + x) + .43f * (fine - .5f)) - .64f, ridge * 3.9f - .34f);
            // Ramps smoothly from 0 at edge 2.5 to 1 at edge 12.5, so terrain gets taller and
            // rougher farther from the rim.
            float along = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 2.5f) / 10f));
            // Worked case: channel .87 or more, fine .5 and along 0 give -.42 + (.55 + .23) = .36.
            float height = -.42f + Mathf.Clamp01(channel + .13f) * (.55f + .46f * fine + along * (1.1f + 4f * warp * warp));
            height += along * Mathf.Clamp01(channel) * (.42f * fine + .14f * Mathf.PerlinNoise(x * 3f, z * 3f));
            // Near and inside the rim the height is pulled toward -.16: exactly -.16 at edge -.35,
            // rising to the full noise height by edge .18.
            if (edge < .18f) height = Mathf.Lerp(-.16f, height, Mathf.Clamp01((edge + .35f) / .53f));
            // A pocket beside the rim is sunk toward -.38. The weight is the larger of an x ramp,
            // full at x = 13, and a z ramp, full at |z| = 6.7.
            if (x > 8.5f && x < 13f && Mathf.Abs(z) < 6.7f)
                height = Mathf.Lerp(-.38f, height, Mathf.Max(Mathf.Clamp01((x - 10.7f) / 2.3f), Mathf.Clamp01((Mathf.Abs(z) - 5.5f) / 1.2f)));
            // The causeway is a deliberate level platform on which the keep rests. Its outline refuses to
            // follow the random highland channels, so it becomes the drained basalt field beyond the rim.
            return Mathf.Lerp(CourtWoodland.Height(0f, z), height, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x / 1.4f)));
        }

        /// <summary>
        /// Builds one side's terrain, with sign ±1 flipping only the x of each vertex. There are 9
        /// × 10 tiles of 16 units each, covering x 0 to 144 and z from -144 upward. Strip 0 uses
        /// quarter-spaced rows, so it covers only z 0 to 8.
        /// </summary>
        void Highlands(int sign)
        {
            var rock = Basalt("594A47");
            var ash = Basalt("40394A");
            // Minimum distance that boulders keep outside the rim rectangle.
            const float pad = .4f;
            // Stitch each exactly overlapping strip with its neighbours, so lava channels run unbroken.
            for (int quarter = 0; quarter < 9; ++quarter) for (int strip = -9; strip < 1; ++strip)
            {
                // Each tile is a 33 × 33 vertex grid at .5 spacing.
                const int n = 32;
                var v = new List<Vector3>();
                var uv = new List<Vector2>();
                var t = new List<int>();
                var emission = new List<int>();
                // The seed depends only on quarter and strip, so both signs get the same jitter
                // and boulders and the two sides mirror each other.
                var rng = new System.Random(671 + quarter * 7919 + strip * 31);
                for (int row = 0; row <= n; ++row) for (int col = 0; col <= n; ++col)
                {
                    // Heights are always sampled at unmirrored coordinates.
                    float ax = quarter * 16 + (col * .5f);
                    float az = strip * 16 + row * (strip == 0 ? .25f : .5f);
                    // Only interior vertices are jittered, by up to ±.13. Border vertices stay on
                    // the exact grid so neighbouring tiles meet without gaps.
                    if (col > 0 && col < n && row > 0 && row < n)
                    {
                        ax += ((float)rng.NextDouble() - .5f) * .26f;
                        az += ((float)rng.NextDouble() - .5f) * .26f;
                    }
                    float y = Highland(ax, az);
                    int i = v.Count;
                    // Bed lowers the terrain with the descending stair so it stays under the
                    // steps.
                    v.Add(V(sign * ax, y - Bed(ax, az), az));
                    uv.Add(new Vector2(ax * .36f, az * .36f));
                    if (col != n && row != n)
                    {
                        // Index of the vertex directly in the next row.
                        int step = i + n + 1;
                        // Quads where a low-frequency noise exceeds .59 go to the second submesh
                        // and draw with the second material.
                        var route = Mathf.PerlinNoise(ax * .24f, az * .24f + 51f) > .59f ? emission : t;
                        // Flipping x reverses winding, so the negative side lists the same two
                        // triangles in the opposite order to keep faces pointing the same way.
                        if (sign > 0)
                            route.AddRange(new[] { i, step, i + 1, i + 1, step, step + 1 });
                        else
                            route.AddRange(new[] { i, i + 1, step, i + 1, step + 1, step });
                    }
                }
                var mesh = new Mesh { name = "Volcanic foothills" };
                owned.Add(mesh);
                mesh.SetVertices(v);
                mesh.SetUVs(0, uv);
                mesh.subMeshCount = 2;
                mesh.SetTriangles(t, 0);
                mesh.SetTriangles(emission, 1);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                // Every tile becomes its own child object with the two materials in submesh order.
                var land = Forge.Node("Ash and fractured basalt", transform).gameObject;
                land.AddComponent<MeshFilter>().sharedMesh = mesh;
                land.AddComponent<MeshRenderer>().sharedMaterials = new[] { rock, ash };
                // Loose boulders stay off the rim's level apron. They are large, many-sided silhouettes and
                // otherwise read like hazards, chests, traps, or coins.
                if (quarter <= 3 && Mathf.Abs(strip) <= 4)
                {
                    var pebbles = new List<CombineInstance>();
                    // 110 candidates per tile, drawn from the same generator after the grid
                    // jitter, so placement stays deterministic.
                    for (int i = 0; i < 110; ++i)
                    {
                        float ax = quarter * 16 + 16 * (float)rng.NextDouble();
                        float az = strip * 16 + 16 * (float)rng.NextDouble();
                        // Candidates are rejected past z 6, in the corner x < 9.6 with z < -4, at
                        // x < 1, within pad of the rim, and in the block x < 14 with |z| < 6.
                        if (az > 6) continue;
                        if (ax < 9.6f && az < -4) continue;
                        if (ax < 1 || Mathf.Max(ax - 8.6f, Mathf.Max(-6.86f - az, az - 8.5f)) < pad) continue;
                        if (ax < 14 && Mathf.Abs(az) < 6) continue;
                        float y = Highland(ax, az);
                        // Points below -.17 lie in or near the -.42 channel floors and get no
                        // boulder.
                        if (y < -.17f) continue;
                        // Cubing a uniform number makes most boulders small. Scale runs from .12
                        // to 1.37, and the median is .12 + .125 × 1.25 ≈ .28.
                        float scale = .12f + Mathf.Pow((float)rng.NextDouble(), 3) * 1.25f;
                        pebbles.Add(new CombineInstance
                        {
                            mesh = Forge.Gem,
                            transform = Matrix4x4.TRS(V(sign * ax, y - Bed(ax, az), az), Quaternion.Euler(i * 37, i * 49, i * 13),
                                                      V(scale * 1.5f, scale * (.8f + Mathf.Max(0, y)), scale))
                        });
                    }
                    // A tile whose candidates were all rejected makes no boulder mesh.
                    if (pebbles.Count > 0)
                    {
                        var stones = new Mesh { name = "Basalt outcrops", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                        owned.Add(stones);
                        stones.CombineMeshes(pebbles.ToArray());
                        // The combined boulders get new UVs projected from their positions, with
                        // height sheared into both axes. RecalculateTangents needs UVs to work
                        // from.
                        var sv = stones.vertices;
                        var su = new Vector2[sv.Length];
                        for (int k = 0; k < sv.Length; ++k)
                            su[k] = new Vector2(sv[k].x + sv[k].y * .41f, sv[k].z + sv[k].y * .65f) * .49f;
                        stones.uv = su;
                        stones.RecalculateTangents();
                        var rocks = Forge.Node("Loose rock", transform).gameObject;
                        rocks.AddComponent<MeshFilter>().sharedMesh = stones;
                        rocks.AddComponent<MeshRenderer>().sharedMaterial = ash;
                    }
                }
            }
            // Precut rings so lava crosses every source seam without leaving the measured pool plane.
            var channel = new Mesh { name = "Continuous lava channels" };
            // Cross sections at z 9, -4, -28 and -144 each span x 8.62 to 144. Descent puts them
            // at -.07, -.07, -7.27 and -7.27, so the lava drops between z -4 and -28 and then
            // stays level.
            var cv = new List<Vector3>();
            var seam = new List<int>();
            foreach (float z in new[] { 9f, -4f, -28f, -144f })
            {
                // Each section adds two vertices. From the second section on, the quad between it
                // and the previous one is two triangles.
                int i = cv.Count;
                float inset = -.07f - Descent(z);
                cv.Add(V(sign * 8.62f, inset, z));
                cv.Add(V(sign * 144, inset, z));
                if (i > 0)
                    seam.AddRange(sign > 0 ? new[] { i - 2, i - 1, i, i, i - 1, i + 1 }
                                           : new[] { i - 2, i, i - 1, i, i + 1, i - 1 });
            }
            channel.SetVertices(cv);
            channel.SetTriangles(seam, 0);
            channel.RecalculateNormals();
            owned.Add(channel);
            Place(channel, pool, Vector3.zero, Vector3.one, Quaternion.identity);
        }

        /// <summary>
        /// On first use, builds 18 ashlar variants. Each call then picks one at random and scales
        /// it to the given size at the given centre with no rotation. This works because the unit
        /// block spans about -.5 to .5 on each axis.
        /// </summary>
        void Dress(Material m, float x, float y, float z, float width, float height, float depth)
        {
            if (dressed == null)
            {
                dressed = new Mesh[18];
                for (int i = 0; i < dressed.Length; ++i) dressed[i] = Ashlar();
            }
            Place(dressed[random.Next(dressed.Length)], m, V(x, y, z), V(width, height, depth), Quaternion.identity);
        }

        // A four-way ashlar with a generous bevel and a couple of chipped sloping edges.
        Mesh Ashlar()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Every triangle gets its own three vertices, so RecalculateNormals gives flat facets
            // rather than smoothed edges.
            void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }
            var bevel = new List<Vector2>();
            // The outline has 28 points, seven on each of four sides. The middle points sit at
            // -1/3 to 1/3 along the side, and the two end points are drawn in from the corners by
            // Between to form chamfers.
            for (int side = 0; side < 4; ++side)
            {
                float angle = side * Mathf.PI / 2;
                var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var tangent = new Vector2(-outward.y, outward.x);
                for (int step = 0; step < 7; ++step)
                {
                    float across;
                    if (step == 0) across = -.5f + Between(.013f, .044f);
                    else if (step == 6) across = .5f - Between(.012f, .048f);
                    else across = (step - 3) / 6f;
                    bevel.Add(outward * (.5f - Between(0f, .005f)) + tangent * across);
                }
            }
            int n = bevel.Count;
            // Four copies of the outline at heights -.5, -.45, .445 and .5. Shrinking the bottom
            // and top copies to .98 makes the bevel.
            var ring = new Vector3[4, n];
            // Most stones remain ordinary; a few have one slightly set-back upper outside corner.
            float setBackDepth = random.Next(8) == 0 ? Between(.012f, .055f) : 0f;
            int corner = random.Next(4) * 7;
            for (int i = 0; i < n; ++i)
            {
                var p = bevel[i];
                float setBack = i == corner ? setBackDepth : 0f;
                ring[0, i] = V(p.x * .98f, -.5f, p.y * .98f);
                ring[1, i] = V(p.x, -.45f, p.y);
                ring[2, i] = V(p.x, .445f - setBack * 2f, p.y);
                ring[3, i] = V(p.x * (.98f - setBack), .5f, p.y * (.98f - setBack));
            }
            // For each outline segment: three wall bands between the rings, plus one triangle each
            // into the top and bottom centre points.
            for (int i = 0; i < n; ++i)
            {
                int next = (i + 1) % n;
                for (int row = 0; row < 3; ++row)
                {
                    Face(ring[row, i], ring[row + 1, i], ring[row + 1, next]);
                    Face(ring[row, i], ring[row + 1, next], ring[row, next]);
                }
                Face(Vector3.up * .5f, ring[3, next], ring[3, i]);
                Face(Vector3.down * .5f, ring[0, i], ring[0, next]);
            }
            var block = new Mesh { name = "Hand-cut ashlar" };
            block.SetVertices(vertices);
            block.SetTriangles(triangles, 0);
            block.RecalculateNormals();
            owned.Add(block);
            return block;
        }

        // Dark dressed iron or shining brass gate trim under jewelled studs.
        void TrimGate(float x, bool fire, bool arcade = false)
        {
            // Fire gates are trimmed in iron, the others in brass.
            var m = fire ? iron : brass;
            for (int side = -1; side <= 1; side += 2)
            {
                // Each jamb sits 1.39 from the gate centre with four horizontal bars. Arcade gates
                // stop there and get no reveal posts.
                float jamb = x + side * 1.39f;
                foreach (float y in new[] { .61f, .73f, 1.39f, 1.51f })
                    Box(m, jamb, y, 5.63f, .47f, .048f, .53f, 0);
                if (arcade) continue;
                float reveal = x + side * 2.13f;
                foreach (int face in new[] { -1, 1 })
                {
                    // Posts sit on both faces of each reveal at ±.479, each with seven studs from
                    // .74 to 3.02, .38 apart.
                    var postX = reveal + face * .479f;
                    Box(m, postX, 1.84f, 5.54f, .04f, 2.75f, .052f, 0);
                    for (int jewel = 0; jewel < 7; ++jewel)
                        Round(Forge.Gem, brass, postX, .74f + .38f * jewel, 5.498f, .047f, .047f, .041f);
                }
            }
            // Three stacked diamonds make a keystone, each smaller and nearer than the last.
            Box(m, x, 3.31f, 5.34f, .39f, .39f, .13f, 45);
            Box(brass, x, 3.31f, 5.25f, .24f, .24f, .065f, 45);
            Box(iron, x, 3.31f, 5.2f, .14f, .14f, .04f, 45);
            for (int level = 0; level < 4; ++level)
            {
                // Four courses, each .17 higher and .21 farther back than the one below.
                float y = .12f + level * .17f, z = 3.674f + level * .21f;
                for (int dressedSlot = 0; dressedSlot < 7; ++dressedSlot)
                {
                    // Seven 1.21-wide slots run outward from the centre line on the side of x,
                    // trimmed by .003 at each end. Mathf.Sign returns 1 for zero.
                    float left = dressedSlot * 1.21f + .003f, right = (dressedSlot + 1) * 1.21f - .003f;
                    // Arcade courses leave a 1.059 half-width opening around the gate. For x = 3,
                    // slot 1 (1.213 to 2.417) is cut at 1.941, and slot 2 starts at 4.059, past
                    // its own end, so it is dropped.
                    if (arcade)
                    {
                        if ((left + right) * .5f < Mathf.Abs(x))
                            right = Mathf.Min(right, Mathf.Abs(x) - 1.059f);
                        else
                            left = Mathf.Max(left, Mathf.Abs(x) + 1.059f);
                        if (right - left < .03f) continue;
                    }
                    // Courses alternate between the cap and cut materials.
                    Dress(level % 2 == 0 ? cap : cut, Mathf.Sign(x) * (left + right) * .5f, y, z, right - left, .061f, .102f);
                }
            }
        }

        /// <summary>
        /// Zero for z at or above -4, then .3 per unit, reaching the 7.2 cap at z = -28. For
        /// example, z = -14 gives 3.
        /// </summary>
        internal static float Descent(float z) => Mathf.Clamp((-4 - z) * .3f, 0f, 7.2f);

        /// <summary>
        /// Adds up to 5 more under the stair. It is full for z at or below -4.1 and |x| at or below
        /// about 8.61, and zero for z at or above -3.6 or |x| at or above 10. At x = 0, z = -14 it
        /// gives 3 + 5 = 8.
        /// </summary>
        internal static float Bed(float x, float z) =>
            Descent(z) + Mathf.Clamp01((-z - 3.6f) * 2f) * Mathf.Clamp01((10 - Mathf.Abs(x)) * .72f) * 5f;

        // A descending stair with a patterned carpet runner, braided borders and rows of pillars;
        // the outer pillars near the top carry braziers, lamps or pendants.
        void Procession(int s, bool hot, bool redRunner = false)
        {
            // A new runner material is made on every call and kept in runners. Brocade gets index
            // 3 if tidal, 2 if arcane, 1 if hot or red, and 0 otherwise.
            var runner = Stone("FFFFFF");
            runners.Add(runner);
            var braid = arcane ? gilt : Forge.Metal("D6A44F", .41f);
            var footing = arcane ? ash : hot ? iron : cap;
            var secondary = hot ? edge : cut;
            runner.SetTexture("_BaseMap", Brocade(tidal ? 3 : arcane ? 2 : hot || redRunner ? 1 : 0));
            runner.SetTextureScale("_BaseMap", Vector2.one);
            runner.SetTexture("_BumpMap", Resources.Load<Texture2D>("Surfaces/WeatheredWeave"));
            runner.EnableKeyword("_NORMALMAP");
            runner.SetFloat("_Smoothness", .13f);
            runner.SetFloat("_BumpScale", .25f);
            // The head slab spans from the centre line to 8.62 on side s.
            Box(ash, s * 4.31f, -.2f, -4.44f, 8.62f, .421f, .13f, 0);

            for (int step = 0; step < 50; ++step)
            {
                // Each step is .5 deep and .15 lower than the last. Step 0 is centred at z -4.705
                // with its top at y -.121, and step 49 at z -29.455, y -7.471.
                float z = -4.455f - .5f * (step + .5f), y = .029f - .15f * (step + 1), cx = s * 3.5f;
                // A strip runs the tread's depth at x, width wide and h thick on its top.
                void Strip(Material m, float x, float width, float h) => Box(m, x, y + h * .5f, z, width, h, .5f, 0);
                // One chord of the wave mark, at half size in braid on the runner, mirrored by s.
                void Stroke(Vector2 from, Vector2 to, float width)
                {
                    Vector2 c = (from + to) * .25f, d = (to - from) * .5f;
                    Place(Forge.Block, braid, V(cx + s * c.x, y + .02f, z + c.y), V(width * .5f, .007f, d.magnitude),
                          Quaternion.Euler(0, Mathf.Atan2(s * d.x, d.y) * Mathf.Rad2Deg, 0));
                }
                // A block 3 units tall fills the space beneath each tread.
                Box(shadow, s * 4.31f, y - 1.58f, z, 8.62f, 3, .5f, 0);
                for (int block = 0; block < 6; ++block)
                {
                    // Six blocks 1.437 apart cover the width. The index shifts by one each step
                    // and by one more every third step, so steps 0, 1 and 3 start with materials
                    // 0, 1 and 4. blocks needs at least five entries.
                    float x = s * (.72f + 1.437f * block);
                    var m = blocks[(block * 3 + step + step / 3) % 5];
                    // The top 13 steps use bevelled ashlar variants, and later ones use plain
                    // boxes.
                    if (step < 13)
                        Dress(m, x, y - .098f, z, 1.432f, .196f, .508f);
                    else
                        Box(m, x, y - .098f, z, 1.432f, .196f, .508f, 0);
                    Box(secondary, x, y - .037f, z - .254f, 1.428f, .043f, .038f, 0);
                }
                Strip(runner, cx, 2.22f, .009f);
                // The first 20 steps get a brass nosing, with studs at ±1.14, just outside the
                // 2.22-wide runner.
                if (step < 20)
                {
                    Box(brass, cx, y + .026f, z + .191f, 2.26f, .019f, .021f, 0);
                    foreach (int gem in new[] { -1, 1 })
                        Round(Forge.Gem, brass, cx + gem * 1.14f, y + .029f, z + .191f, .053f, .053f, .053f);
                }
                foreach (int rail in new[] { -1, 1 })
                {
                    Strip(braid, cx + rail * 1.046f, .022f, .018f);
                    Strip(braid, cx + rail * .91f, .016f, .018f);
                    // The first 18 steps get four diamond beads between the braids, .125 apart.
                    if (step < 18) for (int wave = 0; wave < 4; ++wave)
                        Place(Forge.Block, braid, V(cx + rail * .979f, y + .021f, z - .19f + wave * .125f),
                              V(.031f, .008f, .031f), Quaternion.Euler(0, 45, 0));
                }
                // Steps 1, 6, 11 and 16 get a motif: a wave mark if tidal, otherwise eight bars at
                // radius .118, turned 45° apart.
                if (tidal && step % 5 == 1 && step < 20)
                    WaveMark(Stroke);
                else if (step % 5 == 1 && step < 20)
                    for (int bead = 0; bead < 8; ++bead)
                    {
                        float a = bead * Mathf.PI / 4;
                        Place(Forge.Block, braid, V(cx + .118f * Mathf.Sin(a), y + .02f, z + .118f * Mathf.Cos(a)),
                              V(.037f, .007f, .17f), Quaternion.Euler(0, bead * 45, 0));
                    }
                foreach (float reach in new[] { 0f, 8.29f })
                {
                    // The centre column is built once, from the negative side.
                    if (reach == 0 && s > 0) continue;
                    float x = s * reach;
                    var m = reach == 0 ? iron : footing;
                    Box(reach == 0 ? iron : ash, x, y + .06f, z, .49f, .49f, .503f, 0);
                    // Tan of 16.699° is .3, the stair's rise of .15 over its .5 run, so these caps
                    // lie along the slope.
                    var tilt = Quaternion.Euler(-16.699f, 0, 0);
                    Place(Forge.Block, m, V(x, y + .78f, z), V(.26f, .096f, .524f), tilt);
                    Place(Forge.Block, brass, V(x, y + .82f, z), V(.266f, .019f, .524f), tilt);
                    // Centre shafts have radius .15. Outer shafts have .094 on hot stairs and .225
                    // otherwise.
                    float radius = reach == 0 ? .15f : hot ? .094f : .225f;
                    Round(Shaft, m, x, y + .51f, z, radius, .53f, radius);
                    if (step < 22)
                    {
                        Place(Forge.Block, brass, V(x, y + .3f, z), V(.34f, .031f, .524f), tilt);
                        foreach (float ring in new[] { .37f, .67f })
                            Round(Forge.Disc, brass, x, y + ring, z, .178f, .034f, .178f);
                        if (reach == 0)
                            foreach (float side in new[] { -.247f, .247f })
                                Box(brass, x + side, y + .11f, z, .012f, .09f, .09f, 45);
                    }
                    // Everything below is built only on every fifth step, 0, 5 and so on to 45.
                    if (step % 5 != 0) continue;
                    Dress(reach == 0 ? iron : secondary, x, y + .44f, z, .53f, 1.16f, .55f);
                    Dress(m, x, y + .98f, z, .68f, .13f, .69f);
                    Box(brass, x, y + .885f, z, .57f, .038f, .58f, 0);
                    Box(brass, x, y + .55f, z - .284f, .21f, .21f, .034f, 45);
                    Box(reach == 0 ? iron : hot ? obsidian : slate, x, y + .55f, z - .31f, .14f, .14f, .023f, 45);
                    if (step < 22)
                    {
                        Dress(m, x, y + .19f, z, .62f, .15f, .62f);
                        Box(brass, x, y + .28f, z, .575f, .032f, .575f, 0);
                        foreach (float side in new[] { -.267f, .267f })
                        {
                            foreach (float bar in new[] { -.274f, .274f })
                                Round(Shaft, brass, x + side, y + .57f, z + bar, .047f, .59f, .047f);
                            Box(brass, x + side, y + .55f, z, .027f, .18f, .18f, 0);
                            Round(Forge.Gem, slate, x + side * 1.06f, y + .55f, z, .058f, .14f, .14f);
                        }
                    }
                    // Only the outer pillars on steps 0, 5 and 10 get a light. Each brazier gets
                    // its own flame object at .63 scale.
                    if (reach > 0 && step < 12)
                    {
                        if (tidal) SeaLamp(V(x, y + 1.05f, z));
                        else if (arcane) Pendant(V(x, y + 1.05f, z), .63f);
                        else
                        {
                            PlaceProp("Brazier", V(x, y + 1.046f, z), .56f, 25 * s);
                            var fire = Forge.Node("Processional fire", transform);
                            fire.position = V(x, y + 1.55f, z);
                            fire.localScale = Vector3.one * .63f;
                            fire.gameObject.AddComponent<BrazierFlame>();
                            fire.gameObject.AddComponent<KeepAccent>();
                        }
                    }
                    else if (reach == 0)
                        Round(Forge.Gem, brass, x, y + 1.16f, z, .28f, .27f, .28f);
                    else
                        Round(hot ? Forge.Spike : Forge.Gem, hot ? edge : brass, x, y + 1.16f, z, .28f, hot ? .45f : .27f, .28f);
                }
            }
            // The sleeper is built only from the negative side, like the centre column.
            if (s > 0) return;
            // A low brass-shod sleeper on the centre line at the head of the stair.
            Box(iron, 0, .032f, -4, .18f, .024f, .91f, 0);
            Box(brass, 0, .049f, -4, .038f, .012f, .91f, 0);
        }

        // An arc of studded voussoirs over each gate leaf; the cooler side adds jewelled iron bands
        // and a brass rosette.
        void Relief(float x, bool hot)
        {
            // Each leaf gets seven studs on an elliptical arc about (x, 1.53). Bar 0 sits near x
            // ±1.628, y 1.755, and bar 6 near x ±.359, y 3.365.
            foreach (int shutter in new[] { -1, 1 })
            {
                for (int bar = 0; bar < 7; ++bar)
                {
                    float arc = .12f + bar * .205f;
                    float bx = x + shutter * 1.64f * Mathf.Cos(arc), by = 1.53f + 1.88f * Mathf.Sin(arc);
                    Box(hot ? iron : cut, bx, by, 5.34f, .126f, .126f, .071f, 45);
                    Box(brass, bx, by, 5.296f, .061f, .061f, .026f, 45);
                }
                // Hot gates keep only the studded arc.
                if (hot) continue;
                // Iron bands at heights .94 and 2.11, each with five studs and a diamond near the
                // centre.
                foreach (float y in new[] { .94f, 2.11f })
                {
                    Box(iron, x + shutter * .71f, y, 5.714f, 1.02f, .093f, .049f, 0);
                    for (int gem = 0; gem < 5; ++gem)
                        Round(Forge.Gem, brass, x + shutter * (.29f + .2f * gem), y, 5.68f, .043f, .043f, .029f);
                    Box(brass, x + shutter * .22f, y, 5.68f, .109f, .109f, .04f, 45);
                }
                Box(iron, x + shutter * .17f, 1.53f, 5.68f, .19f, .19f, .06f, 45);
                Round(Forge.Gem, brass, x + shutter * .17f, 1.53f, 5.62f, .09f, .09f, .09f);
                // Sixteen petals, 22.5° apart, on a .079 circle around the rosette centre.
                for (int crown = 0; crown < 16; ++crown)
                {
                    float angle = crown * Mathf.PI / 8;
                    Box(brass, x + shutter * .17f + .079f * Mathf.Cos(angle), 1.53f + .079f * Mathf.Sin(angle),
                        5.59f, .037f, .024f, .026f, angle * Mathf.Rad2Deg + 90);
                }
            }
        }

        Texture2D RockSeams()
        {
            // Returns noise that repeats over the unit square. It samples Perlin noise at the
            // point and one period back on each axis, then blends by u and v. At u = 1 the value
            // equals the one at u = 0, so edges match.
            float Field(float u, float v, int period)
            {
                u -= Mathf.Floor(u); v -= Mathf.Floor(v);
                float x = u * period + 19.23f, y = v * period + 43.72f;
                return Mathf.Lerp(Mathf.Lerp(Mathf.PerlinNoise(x, y), Mathf.PerlinNoise(x - period, y), u),
                                  Mathf.Lerp(Mathf.PerlinNoise(x, y - period), Mathf.PerlinNoise(x - period, y - period), u), v);
            }
            // Cached after the first build, so every caller shares one texture.
            if (seams) return seams;
            const int n = 512;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; ++y) for (int x = 0; x < n; ++x)
            {
                float u = x / (float)n, v = y / (float)n;
                float rockA = Field(u, v, 4), rockB = Field(u, v, 11), rockC = Field(u, v, 36), rockD = Field(u, v, 105);
                // Distances of summed octaves from a threshold. They are near zero only where the
                // field crosses .63 or .59, which draws thin seam lines.
                float a = Mathf.Abs(rockA + .24f * rockB + .083f * rockC + .024f * rockD - .63f);
                float b = Mathf.Abs(rockB + .15f * rockC + .045f * rockD - .59f);
                // A coarse transposed field gates where the seams glow.
                float across = Mathf.SmoothStep(0f, 1f, (Field(v, u, 3) - .42f) * 5f);
                // The core is sharp and the halo wide. At a = .01 the core is about .28 and the
                // halo about .80.
                float core = Mathf.Max(Mathf.Exp(-a * 126f), Mathf.Exp(-b * 201f - a * 13f) * .71f) * across;
                float halo = Mathf.Exp(-a * 22f) * across;
                // Red carries both core and halo, while green and blue follow only the squared
                // core, so the glow fades to near black.
                pixels[x + y * n] = new Color(Mathf.Clamp01(core + .23f * halo), .39f * core * core + .012f * halo,
                                              .018f * core * core, 1);
            }
            // The final true marks the data as linear, with no sRGB conversion, and mipmaps are
            // on.
            seams = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "Basalt ember seams" };
            seams.wrapMode = TextureWrapMode.Repeat;
            seams.SetPixels32(pixels);
            // Rebuilds mipmaps and frees the CPU copy, so the pixels cannot be read back later.
            seams.Apply(true, true);
            return seams;
        }

        // Lifts the shutters and pulses the relief on the side the focus falls.
        internal void Answer(float focus)
        {
            // Negative focus goes to the west shutter and port relief, and zero or positive to
            // east and starboard. Each is skipped if its reference is null or destroyed.
            if (focus < 0)
            {
                if (west) west.Lift();
                if (port) port.Pulse();
            }
            else
            {
                if (east) east.Lift();
                if (starboard) starboard.Pulse();
            }
        }
    }
}
