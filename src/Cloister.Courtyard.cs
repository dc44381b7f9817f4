/*
 * Builds a courtyard scene by adding placed meshes to per-material lists, plus separate
 * GameObjects for props, banners, lights and effects under this transform. Raise is the entry
 * point: it creates the shared materials, then either hands the layout to SplitCourt or lays out
 * the courtyard itself, and in both cases ends with BakeGroups. Box, Round and the Place overloads
 * only append to the groups dictionary, so nothing placed through them shows up until BakeGroups
 * runs. Each Material created here is recorded in finishes and each generated mesh in owned. Every
 * random draw comes from the one random field, so adding or reordering a draw changes all later
 * trees and paving.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class Cloister : MonoBehaviour
    {
        /// <summary>
        /// Assembles a figure that is mirrored left to right on a stack of discs, and below it,
        /// only when fountain is true, a water basin with a falling stream, splashes, droplets and
        /// a light. size scales the Pointed pieces and the gems directly. The other parts go
        /// through At and the tuple overload of Place.
        /// </summary>
        void Hart(int side, Vector3 origin, float size, bool fountain)
        {
            frame = new Frame { origin = origin, size = size, side = side };
            Pointed(Forge.Disc, ash, 0.13f, 1.67f, 0.32f, size);
            Pointed(Forge.Disc, cap, 0.31f, 1.41f, 0.12f, size);
            Pointed(Shaft, cut, 0.74f, 1.22f, 0.88f, size);
            Pointed(Forge.Disc, brass, 1.13f, 1.25f, 0.067f, size);
            Pointed(Forge.Disc, cap, 1.22f, 1.38f, 0.15f, size);

            // Each entry pairs a point with two sizes. Along the list the points rise from y 1.27
            // to 2.41 and drift forward to z 0.22.
            Place(cut, new[] {(At(0f, 1.27f, 0f), 0.58f, 0.46f), (At(0f, 1.46f, 0f), 0.57f, 0.40f),
                              (At(0f, 1.78f, 0.01f), 0.36f, 0.34f), (At(0f, 2.13f, 0.10f), 0.255f, 0.30f),
                              (At(0f, 2.41f, 0.22f), 0.31f, 0.31f)});
            Place(cap, new[] {(At(0f, 2.36f, -0.13f), 0.16f, 0.20f), (At(0f, 2.39f, 0.16f), 0.36f, 0.385f),
                              (At(0f, 2.35f, 0.42f), 0.325f, 0.31f), (At(0f, 2.25f, 0.66f), 0.21f, 0.21f),
                              (At(0f, 2.12f, 0.94f), 0.172f, 0.14f), (At(0f, 2.13f, 1.04f), 0.135f, 0.093f)});
            Place(ash, new[] {(At(0f, 2.16f, 0.95f), 0.16f, 0.10f), (At(0f, 2.15f, 1.065f), 0.13f, 0.076f)});
            Place(shadow, new[] {(At(0f, 2.03f, 0.85f), 0.133f, 0.055f), (At(0f, 2.035f, 1.025f), 0.120f, 0.040f)});
            var lay = Forge.Metal("594131", 0.47f, 0f);
            Place(lay, new[] {(At(0f, 2.16f, 1.012f), 0.153f, 0.087f), (At(0f, 2.15f, 1.083f), 0.131f, 0.061f)});
            Place(brass, new[] {(At(0f, 2.73f, 0.295f), 0.038f, 0.027f), (At(0f, 2.66f, 0.45f), 0.075f, 0.035f),
                                (At(0f, 2.52f, 0.59f), 0.006f, 0.006f)});

            // mirror takes only the values -1 and 1, so every part placed in this loop appears twice,
            // mirrored across x = 0.
            for (int mirror = -1; mirror <= 1; mirror += 2) {
                Place(cut, new[] {(At(mirror * 0.23f, 2.47f, 0.09f), 0.090f, 0.064f),
                                  (At(mirror * 0.49f, 2.56f, 0f), 0.135f, 0.086f),
                                  (At(mirror * 0.78f, 2.74f, -0.08f), 0.006f, 0.005f)});
                Place(ash, new[] {(At(mirror * 0.31f, 2.50f, 0.152f), 0.025f, 0.021f),
                                  (At(mirror * 0.49f, 2.56f, 0.079f), 0.065f, 0.040f),
                                  (At(mirror * 0.69f, 2.68f, 0.002f), 0.003f, 0.003f)});
                Place(lay, new[] {(At(mirror * 0.342f, 2.51f, 0.415f), 0.018f, 0.012f),
                                  (At(mirror * 0.275f, 2.485f, 0.526f), 0.063f, 0.05f),
                                  (At(mirror * 0.193f, 2.427f, 0.625f), 0.009f, 0.009f)});
                Place(Forge.Gem, brass, At(mirror * 0.272f, 2.526f, 0.548f), V(0.049f, 0.047f, 0.045f) * size, Quaternion.identity);
                Place(cut, new[] {(At(mirror * 0.335f, 2.441f, 0.427f), 0.02f, 0.021f),
                                  (At(mirror * 0.27f, 2.417f, 0.54f), 0.034f, 0.025f),
                                  (At(mirror * 0.201f, 2.385f, 0.622f), 0.006f, 0.006f)});
                Place(cap, new[] {(At(mirror * 0.35f, 2.57f, 0.31f), 0.025f, 0.023f),
                                  (At(mirror * 0.289f, 2.559f, 0.496f), 0.064f, 0.034f),
                                  (At(mirror * 0.195f, 2.468f, 0.64f), 0.008f, 0.005f)});
                Place(shadow, new[] {(At(mirror * 0.093f, 2.17f, 1.054f), 0.027f, 0.014f),
                                     (At(mirror * 0.13f, 2.19f, 1.012f), 0.018f, 0.012f)});
                // Five layers step down and outward. For layer = 0 they give y 2.05 and w 0.21, and
                // for layer = 4 they give y 1.518 and w 0.394. Even layers use cap and odd layers use
                // cut.
                for (int layer = 0; layer < 5; layer++) {
                    float y = 2.05f - layer * 0.133f;
                    float w = 0.21f + layer * 0.046f;
                    Place(layer % 2 == 0 ? cap : cut, new[] {(At(mirror * w * 0.57f, y + 0.1f, 0.30f), 0.11f, 0.093f),
                                                             (At(mirror * w, y, 0.27f), 0.14f, 0.107f),
                                                             (At(mirror * (w + 0.085f), y - 0.26f, 0.18f), 0.005f, 0.006f)});
                }
                // Each strut is given three points. The second one starts at the exact point where
                // the first ends, at (0.83, 3.09, -0.03), so the two read as one continuous limb.
                Strut(At(mirror * 0.18f, 2.60f, 0.18f), At(mirror * 0.25f, 2.97f, 0.15f), At(mirror * 0.83f, 3.09f, -0.03f), 0.107f, 0.068f);
                Strut(At(mirror * 0.83f, 3.09f, -0.03f), At(mirror * 1.36f, 3.29f, -0.16f), At(mirror * 1.13f, 3.99f, -0.36f), 0.069f, 0.004f);
                Strut(At(mirror * 0.34f, 2.87f, 0.11f), At(mirror * 0.15f, 3.06f, 0.49f), At(mirror * 0.33f, 3.36f, 0.53f), 0.059f, 0.004f);
                Strut(At(mirror * 0.63f, 3.04f, 0.03f), At(mirror * 0.51f, 3.33f, 0.04f), At(mirror * 0.64f, 3.73f, 0.15f), 0.057f, 0.004f);
                Strut(At(mirror * 0.97f, 3.17f, -0.07f), At(mirror * 0.83f, 3.52f, -0.06f), At(mirror * 0.96f, 3.83f, 0.05f), 0.052f, 0.004f);
                Strut(At(mirror * 1.15f, 3.44f, -0.18f), At(mirror * 1.43f, 3.57f, -0.23f), At(mirror * 1.49f, 3.84f, -0.31f), 0.042f, 0.004f);
            }
            // Everything below builds the fountain, so a caller passing false gets the figure
            // alone.
            if (!fountain) return;

            Vector3 basin = At(0f, 0f, 1.4f), lens = At(0f, 0.51f, 1.7f);
            var body = new Material(Resources.Load<Shader>("CitadelWater"));
            finishes.Add(body);
            // _Impact is set before stream and crisp are copied from body, so both copies carry
            // the same impact point. Setting it after the copies would leave them without it.
            body.SetVector("_Impact", lens);
            var stream = new Material(body);
            finishes.Add(stream);
            stream.SetFloat("_Stream", 1f);
            Round(Forge.Disc, ash, basin.x, 0.22f, basin.z, 2.48f, 0.49f, 2.48f);
            Round(Forge.Disc, body, basin.x, 0.49f, basin.z, 2.21f, 0.045f, 2.21f);
            // Thirty-two steps of π/16 close the full circle at radius 1.13. Each angle places a
            // thin brass plate at height 0.42 and a taller cap plate at 0.56, both turned to face
            // the centre.
            for (int i = 0; i < 32; i++) {                       // plates encircle the basin
                float a = i * Mathf.PI / 16f;
                foreach (float y in new[] { 0.42f, 0.56f })
                    Place(Forge.Block, y > 0.5f ? cap : brass, basin + V(1.13f * Mathf.Sin(a), y, 1.13f * Mathf.Cos(a)),
                          V(0.235f, y > 0.5f ? 0.16f : 0.04f, 0.17f), Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f));
            }
            // Forty-eight steps of π/24 also close the circle, at the slightly larger radius
            // 1.213. Every third stud is brass, which gives 16 brass and 32 cut.
            for (int i = 0; i < 48; i++) {                       // studs inset into the rim
                float a = i * Mathf.PI / 24f; Vector3 p = basin + V(1.213f * Mathf.Sin(a), 0.52f, 1.213f * Mathf.Cos(a));
                Place(Forge.Gem, i % 3 == 0 ? brass : cut, p, V(0.083f, 0.112f, 0.06f), Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f));
            }
            AccentAt(basin + Vector3.up * 0.92f, "8ED9FF", 2.4f, 2.9f);

            // The slightly tapered stream fills a lofted envelope.
            var envelope = new List<(Vector3, float, float)>();
            // 49 samples run from t = 0 to 1. The radius narrows from 0.091 to 0.052, and the t^24
            // term adds almost nothing until the end: about 0.008 at t = 0.9 and the full 0.105 at
            // t = 1, flaring the foot to 0.157. The centre falls from y 2.035 to 0.475 and moves
            // to z 1.708, finishing near lens.
            for (int i = 0; i <= 48; i++) {
                float t = i / 48f;
                float r = Mathf.Lerp(0.091f, 0.052f, t) + 0.105f * Mathf.Pow(t, 24f);
                envelope.Add((At(0f, 2.035f - 1.56f * t * t, 0.958f + 0.75f * t), r, r));
            }
            Loft(stream, 20, envelope.ToArray());
            // Stepping by 2.4 radians spreads the 12 splashes irregularly around lens instead of
            // in an even ring. Each one rises by 0.054 ± 0.028 at its middle and thins to a point
            // 0.21 out.
            for (int i = 0; i < 12; i++) {
                float a = i * 2.4f; Vector3 d = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                Loft(stream, 8, (lens + d * 0.035f, 0.031f, 0.032f),
                     (lens + d * 0.119f + Vector3.up * (0.054f + 0.028f * Mathf.Sin(i)), 0.019f, 0.017f),
                     (lens + d * 0.210f, 0.003f, 0.003f));
            }
            var crisp = new Material(body);
            finishes.Add(crisp);
            crisp.SetFloat("_Stream", 2f);
            for (int i = 0; i < 28; i++) {
                // 1 + sin(3.7i) ranges over 0 to 2, so the droplets land between 0.05 and 0.19
                // from lens.
                float a = i * 2.4f, d = 0.05f + 0.07f * (1f + Mathf.Sin(i * 3.7f));
                Round(Forge.Gem, crisp, lens.x + d * Mathf.Cos(a), lens.y + 0.014f, lens.z + d * Mathf.Sin(a), 0.018f, 0.028f, 0.018f);
            }
            // The light sits 0.65 above the splash point, with a cyan tint and a short range.
            var marker = Forge.Node("Water bounce", transform);
            marker.position = lens + Vector3.up * 0.65f;
            var light = marker.gameObject.AddComponent<Light>();
            light.color = Forge.Hex("86E5FF"); light.range = 2.7f; light.intensity = 1.75f;
            marker.gameObject.AddComponent<KeepAccent>();
        }

        // ---- geometry instructions -------------------------------------------------
        static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
        /// <summary>
        /// NextDouble returns values in [0, 1), so the result lies between a and b. It consumes one
        /// draw from random per call.
        /// </summary>
        float Between(float a, float b) { return Mathf.Lerp(a, b, (float)random.NextDouble()); }

        /// <summary>
        /// Each call makes a new instance of the Limestone material tinted with the hex colour and
        /// records it in finishes, so the Stone colours never share one material.
        /// </summary>
        Material Stone(string color)
        {
            var stone = new Material(Resources.Load<Material>("Surfaces/Limestone")) { color = Forge.Hex(color) };
            finishes.Add(stone);
            return stone;
        }

        /// <summary>
        /// The first use of a material creates its list. Later uses append to it, so the number of
        /// batches equals the number of distinct materials. The matrix applies scale, then
        /// rotation, then translation.
        /// </summary>
        void Place(Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Quaternion rotation)
        {
            List<CombineInstance> batch;
            if (!groups.TryGetValue(mat, out batch)) { batch = new List<CombineInstance>(); groups.Add(mat, batch); }
            batch.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(pos, rotation, scale) });
        }

        /// <summary>
        /// Box is always an axis-aligned block apart from an optional roll, rz degrees about z,
        /// which the arch stones use.
        /// </summary>
        void Box(Material m, float x, float y, float z, float w, float h, float d, float rz = 0f)
        { Place(Forge.Block, m, V(x, y, z), V(w, h, d), Quaternion.Euler(0f, 0f, rz)); }
        void Round(Mesh shape, Material m, float x, float y, float z, float w, float h, float d)
        { Place(shape, m, V(x, y, z), V(w, h, d), Quaternion.identity); }

        // ---- construction ----------------------------------------------------------
        public void Raise()
        {
            // These materials are assigned before the branch because SplitCourt and every helper
            // below read them from fields.
            ash = Stone("B1A897"); cut = Stone("DDD3B8"); cap = Stone("E6DCC4"); shadow = Stone("6B6D6B");
            blocks = new[] { ash, cut, Stone("C5BCA9"), Stone("C7B9A3"), Stone("ADA998") };
            brass = Forge.Metal("A58448", 0.72f, 0f);
            wood = Forge.Metal("594C3A", 0.1f, 0f); iron = Forge.Metal("373F43", 0.72f, 0f); slate = Forge.Metal("526973", 0.37f, 0f);
            // When Battlefields.Original is false, the whole classic layout below is skipped, but
            // BakeGroups must still run so that whatever SplitCourt placed gets built.
            if (!Battlefields.Original) {
                SplitCourt();
                BakeGroups(); return;
            }

            // A dark slab 40 by 25 sits under the paving, so the gaps between tiles show shadow.
            Box(shadow, 0f, -0.33f, -2f, 40f, 0.55f, 25f, 0f);
            // Tiles are laid in running bond: odd rows shift by half a 1.42 pitch. C# gives row %
            // 2 = -1 for negative odd rows, so those shift by -0.71, which still staggers them.
            // Tiles of 1.407 by 0.772 leave joints of about 0.013 and 0.008.
            for (int row = -9; row < 14; row++) for (int col = -11; col <= 11; col++) {
                float x = col * 1.42f + (row % 2) * 0.71f; float z = row * 0.78f;
                // A tile is placed only when it lies outside the central rectangle |x| < 6.4 and
                // |z| < 3.1. That area is left unpaved.
                if (Mathf.Abs(x) >= 6.4f || Mathf.Abs(z) >= 3.1f)
                    Box(blocks[random.Next(blocks.Length)], x, -0.046f, z, 1.407f, 0.15f, 0.772f, 0f);
            }

            // Four steps alternate cut and ash. Each rises 0.085, sits 0.21 further back and is
            // taller, so the stair climbs toward the platform at z 5.84.
            for (int step = 0; step < 4; step++)
                Box(step % 2 == 0 ? cut : ash, 0f, 0.05f + step * 0.085f, 4.02f + step * 0.21f, 21f, 0.14f + step * 0.17f, 0.43f, 0f);
            Box(cut, 0f, 0.2f, 5.84f, 22f, 0.59f, 2.37f, 0f);
            // c runs from -5 to 5 but skips -1, 0 and 1, leaving room for the gatehouse. That
            // gives eight arches at 1.8 spacing.
            for (int c = -5; c <= 5; c++) {
                if (Mathf.Abs(c) <= 1) continue;
                Arch(c * 1.8f, 5.78f, 1.74f, 1.2f, false);
                // Only c = ±3 and ±5 get a banner and a pair of iron rods. Negative x is team 0
                // and positive x is team 1.
                if (c % 2 != 0) {
                    Pennon(c * 1.8f, 1.88f, 5.48f, c < 0 ? 0 : 1, 0.42f, 0.98f);
                    for (int side = -1; side <= 1; side += 2) Box(iron, c * 1.8f + side * 0.179f, 2.23f, 5.49f, 0.019f, 0.71f, 0.019f);
                }
            }
            Gatehouse(0f, 6.24f);
            // side is -1 or 1, so every item in this loop is mirrored across x = 0 with the team
            // chosen by its sign.
            for (int side = -1; side <= 1; side += 2) {
                Tower(side * 7.75f, 6.45f, 2.07f, 3.32f, true);
                for (int p = 0; p < 3; p++) {
                    float z = -1.65f + p * 2.65f;
                    Box(ash, side * 9.02f, 0.41f, z, 0.75f, 0.87f, 2.69f, 0f);
                    Box(cap, side * 9.02f, 0.89f, z, 0.89f, 0.12f, 2.68f, 0f);
                    Column(side * 8.84f, z - 1.13f, 1.05f, 0.46f, 0.00f);
                }
                // Tree multiplies yaw by 5, so ±22 here becomes a turn of up to ±110 degrees.
                for (int k = 0; k < 4; k++) Tree(side * (9.6f + (k % 2) * 1.9f), -0.02f, -2.4f + k * 3.45f, Between(2.9f, 4.8f), Between(-22f, 22f));
                for (int t = 0; t < 9; t++) Tree(side * (2.0f + t * 1.88f), -0.12f, 10.6f + Between(-1f, 3f), Between(2.4f, 4.5f), Between(-28f, 28f));
                for (int m = 0; m < 3; m++) Tower(side * (3.6f + m * 3.2f), 15f + m * 1.7f, 1.5f, 4.7f + m * 0.54f, true);
                Brazier(side * 7.43f, -2.72f);
                Brazier(side * 7.43f, 3.26f);
                Pennon(side * 7.92f, 2.34f, 1.12f, side < 0 ? 0 : 1, 0.59f, 1.16f);
                Round(Shaft, iron, side * 7.92f, 1.17f, 1.18f, 0.085f, 2.34f, 0.085f); Round(Forge.Spike, brass, side * 7.92f, 2.48f, 1.18f, 0.15f, 0.32f, 0.15f);
            }
            Forge.Node("Autumn woodland", transform).gameObject.AddComponent<CourtWoodland>().Plant(true, true, false);
            // This has to come last, because every Box and Round call above only queued geometry.
            BakeGroups();
        }

        // ---- authored components ---------------------------------------------------
        void Column(float x, float z, float height, float w, float baseY)
        {
            // Reading upward: a dark plinth 1.26w wide, a cut course 1.18w wide, the shaft from
            // baseY + 0.23, three bands at 0.77, 0.818 and 0.866 of the height with brass in the
            // middle, and a capital whose centre sits at baseY + height + 0.27.
            Box(shadow, x, baseY + 0.075f, z, w * 1.26f, 0.15f, w * 1.26f);
            Box(cut, x, baseY + 0.18f, z, w * 1.18f, 0.11f, w * 1.18f);
            Round(Shaft, cut, x, baseY + 0.23f + height * 0.5f, z, w, height, w);
            for (int i = 0; i < 3; i++) Round(Forge.Disc, i == 1 ? brass : cap, x, baseY + 0.23f + height * (0.77f + i * 0.048f), z, w * 0.95f, 0.045f, w * 0.95f);
            Box(cap, x, baseY + height + 0.27f, z, w * 1.25f, 0.14f, w * 1.25f);
        }

        void Arch(float x, float z, float width, float leg, bool central)
        {
            // The columns stand on base 0.5 with height leg - 0.25, which puts their capital
            // centres at leg + 0.52. springing, at leg + 0.53, therefore starts the curve at the
            // capital.
            float r = width * 0.5f, springing = 0.53f + leg;
            Column(x - r, z, leg - 0.25f, 0.36f, 0.5f);
            Column(x + r, z, leg - 0.25f, 0.36f, 0.5f);
            for (int i = 0; i < 17; i++) {
                // Using (i + 0.5) puts each stone at the middle of one of 17 equal slices of the
                // half circle. No stone sits at 0 or π, and i = 8 lands at π/2 as the taller
                // keystone.
                float a = (i + 0.5f) * Mathf.PI / 17f;                     // separate shaped stones
                float rr = r * (central ? 1.17f : 1.02f);
                float px = x + r * Mathf.Cos(a), py = springing + rr * Mathf.Sin(a);
                // (-r sin a, rr cos a) is the tangent of the ellipse, so each stone's long axis
                // follows the curve. For the central arch rr is 1.17r, which raises the crown
                // above a round arch.
                float angle = Mathf.Atan2(rr * Mathf.Cos(a), -r * Mathf.Sin(a)) * Mathf.Rad2Deg;
                // Each stone is the arc length π r / 17 times 1.24, so neighbouring stones overlap
                // and leave no gaps. Every fourth stone, at i = 0, 4, 8, 12 and 16, uses cap.
                Box(i % 4 == 0 ? cap : cut, px, py, z, (Mathf.PI * r / 17f) * 1.24f, i == 8 ? 0.34f : 0.24f, 0.52f, angle);
                Box(ash, x + (r + 0.17f) * Mathf.Cos(a), springing + (rr + 0.17f) * Mathf.Sin(a), z + 0.055f, (Mathf.PI * (r + 0.17f)/17f) * 1.19f, 0.14f, 0.49f, angle); // shadow joint
            }
        }

        void Gatehouse(float x, float z)
        {
            Arch(x, z, 3.14f, 1.18f, true);
            for (int side = -1; side <= 1; side += 2) {
                Tower(x + side * 2.07f, z + 0.14f, 0.95f, 3.4f, false);
                Pennon(x + side * 2.04f, 2.68f, z - 0.39f, side < 0 ? 0 : 1, 0.48f, 1.04f);
            }
            // The door is one flat mesh whose top follows an arched profile.
            var sections = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            for (int s = 0; s <= 28; s++) {
                // The top edge is a half ellipse running from 1.27 at the sides to 3.03 at the
                // centre. The Max guards against rounding at x0 = ±1 pushing the square root input
                // just below zero.
                float u = s / 28f, x0 = u * 2f - 1f, y = 1.27f + 1.76f * Mathf.Sqrt(Mathf.Max(0f, 1f - x0*x0));
                sections.Add(new Vector3(x0 * 1.54f, 0f, 0f)); sections.Add(new Vector3(x0 * 1.54f, y, 0f));
                // Dividing by 3.06 keeps v just under 1 even at the 3.03 crown.
                uvs.Add(new Vector2(u, 0f)); uvs.Add(new Vector2(u, y / 3.06f));
                // Vertices come in bottom and top pairs, so each of the 28 strips between
                // neighbouring pairs becomes two triangles. Under Unity's clockwise front-face
                // rule they face -z.
                if (s < 28) { int b = s * 2; triangles.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 }); }
            }
            var door = new Mesh { name = "Carved double doors" };
            door.SetVertices(sections); door.SetUVs(0, uvs); door.SetTriangles(triangles, 0);
            door.RecalculateNormals(); door.RecalculateTangents();
            owned.Add(door);
            Place(door, Resources.Load<Material>("Surfaces/Gate"), V(x, 0.46f, z + 0.12f), Vector3.one, Quaternion.identity);
            for (int i = 0; i < 5; i++) {
                // Angles 0 to π in quarter steps place five gems along a half ellipse with a
                // horizontal radius of 1.7 and a vertical radius of 2, centred at height 1.69.
                float a = i * Mathf.PI / 4f; float ux = x + Mathf.Cos(a) * 1.7f, uy = 1.69f + Mathf.Sin(a) * 2f;
                Round(Forge.Gem, brass, ux, uy, z - 0.27f, 0.105f, 0.15f, 0.07f);
            }
        }

        void Tower(float x, float z, float w, float h, bool roof)
        {
            // Courses are at most 0.3 tall and divide h exactly. For example, h = 3.32 gives 12
            // levels of 0.277.
            int levels = Mathf.CeilToInt(h / 0.3f); float lh = h / levels;
            Box(ash, x, h * 0.5f, z, w, h, w * 0.87f);
            // Courses alternate between 3 and 4 blocks across the front face, so the vertical
            // joints stagger. The material cycles through blocks by (i + level).
            for (int level = 0; level < levels; level++) for (int i = 0; i < (level % 2 == 0 ? 3 : 4); i++) {
                float d = w / (level % 2 == 0 ? 3 : 4), bz = z - w * 0.43f;
                Box(blocks[(i + level) % blocks.Length], x - w * 0.5f + d * (i + 0.5f), lh * (level + 0.5f), bz, d * 0.99f, lh * 0.965f, 0.095f);
            }
            for (int side = -1; side <= 1; side += 2) {
                Box(cut, x + side * w * 0.48f, h * 0.46f, z - w * 0.43f, 0.16f, h * 0.92f, 0.23f);
                Box(cap, x + side * w * 0.48f, 0.2f, z - w * 0.43f, 0.27f, 0.4f, 0.34f);
            }
            Box(cap, x, h, z, w * 1.14f, 0.19f, w * 0.99f);
            for (int i = -1; i <= 1; i++) {
                Box(cut, x + i * w * 0.36f, h + 0.18f, z - w * 0.42f, w * 0.24f, 0.31f, w * 0.21f);
                // Slits are added only for towers wider than 1.2, so the 0.95 gatehouse towers
                // have none.
                if (w > 1.2f) Box(shadow, x + i * w * 0.26f, h * 0.71f, z - w * 0.49f, 0.082f, 0.53f, 0.054f);
            }
            if (roof) {
                // The roof cone is scaled from w and turned 36 degrees, with a thin brass finial
                // above it.
                Place(Forge.Spike, slate, V(x, h + w * 0.64f, z), V(w * 1.43f, w * 1.55f, w * 1.43f),
                      Quaternion.Euler(0f, 36f, 0f));
                Round(Forge.Spike, brass, x, h + w * 1.47f, z, 0.11f, 0.6f, 0.11f);
            }
        }

        /// <summary>
        /// Loads a prefab from Courtyard and retextures its first child MeshRenderer from Surfaces
        /// by the same name. It then scales the prefab so its world bounds are exactly height tall
        /// and moves it so the bottom centre of those bounds sits on foot.
        /// </summary>
        void PlaceProp(string name, Vector3 foot, float height, float yaw)
        {
            var prop = Object.Instantiate(Resources.Load<GameObject>("Courtyard/" + name), transform);
            prop.name = name;
            prop.transform.SetPositionAndRotation(foot, Quaternion.Euler(0f, yaw, 0f));
            var geometry = prop.GetComponentInChildren<MeshRenderer>();
            geometry.sharedMaterial = Resources.Load<Material>("Surfaces/" + name);
            // Renderer bounds are world-space, so the scale factor is measured after the yaw is
            // applied.
            prop.transform.localScale *= height / geometry.bounds.size.y;
            // Bounds are read again here because scaling changed them. Using the earlier value
            // would misplace the foot.
            var bounds = geometry.bounds;
            prop.transform.position += foot - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            if (name == "Tree") prop.AddComponent<CanopyWind>().Bind(geometry);
        }

        void Tree(float x, float y, float z, float h, float yaw) { PlaceProp("Tree", V(x, y, z), h, yaw * 5f); }

        void Pennon(float x, float y, float z, int team, float width, float length, bool classic = false)
        {
            var flag = Forge.Node("Embroidered standard", transform);
            flag.position = V(x, y, z);
            flag.gameObject.AddComponent<Heraldry>().Hang(team, width, length);
            // Without pool, the banner keeps whatever material Heraldry gave it. With pool it gets
            // its own copy of Heraldry.Silk(team). The base map is chosen in priority order:
            // tidal, then arcane, then the infernal texture only for team 1 when classic is false.
            if (pool) {
                var silk = new Material(Heraldry.Silk(team));
                finishes.Add(silk);
                if (tidal) silk.SetTexture("_BaseMap", seaFlag);
                else if (arcane) silk.SetTexture("_BaseMap", standard);
                else if (team == 1 && !classic) silk.SetTexture("_BaseMap", Resources.Load<Texture2D>("Surfaces/InfernalStandard"));
                silk.SetTexture("_BumpMap", Resources.Load<Texture2D>("Surfaces/WeatheredWeave"));
                silk.EnableKeyword("_NORMALMAP"); silk.SetFloat("_BumpScale", 0.48f); silk.SetFloat("_Smoothness", 0.23f);
                flag.GetComponent<MeshRenderer>().sharedMaterial = silk;
            }
            Box(brass, x, y + 0.015f, z, width * 1.35f, 0.052f, 0.052f);   // top bar
        }

        void Brazier(float x, float z)
        {
            // Mathf.Sign returns 1 at zero and above, so braziers on the right turn +25 degrees
            // and those on the left turn -25. The flame node sits just below the 0.88 top.
            PlaceProp("Brazier", V(x, 0.03f, z), 0.88f, 25f * Mathf.Sign(x));
            var flame = Forge.Node("Brazier fire", transform); flame.position = V(x, 0.822f, z);
            flame.gameObject.AddComponent<BrazierFlame>();
        }
    }
}
