/*
 * Generates a mirrored sanctum procedurally. PrepareSanctum paints the veined marble and celestial
 * silk textures pixel by pixel, then creates the finishes and the crystal shard mesh. Sanctum(s)
 * then lays out one side at a time, multiplying every x coordinate by s = ±1. It calls
 * CrystalBank, builds towers, AstrolabeBase and the orrery, and the orrery's engraved rings come
 * from Band. Seal, Pendant and Lantern use the same fields, so PrepareSanctum must run before any
 * builder. Each builder seeds a fresh System.Random with a fixed value, so the scattered scree is
 * identical on every run and on both sides.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex {
    /// <summary>
    /// A cloister sanctum: veined marble, crystal banks flanking its descending approach,
    /// gilt-banded towers and a celestial orrery at its heart.
    /// </summary>
    public sealed partial class Cloister : MonoBehaviour {
        /// <summary>
        /// marble receives the veined texture from VeinedStone during PrepareSanctum.
        /// </summary>
        Texture2D marble; Material silver;
        Material heartGlass, bankGem, gilt, glasswork, riftSlate;
        bool arcane;
        Material lilac, amethyst;
        Material portalInk, riftFloor;
        /// <summary>
        /// standard holds the celestial silk texture painted in PrepareSanctum.
        /// </summary>
        Texture2D standard;
        /// <summary>
        /// shard is the crystal profile mesh built in PrepareSanctum and shared by pendants,
        /// lanterns, crystal banks and orbiting satellites.
        /// </summary>
        Mesh shard;
        Material ash, cut, cap, shadow, brass, wood, iron, slate;
        Material[] blocks;
        Mesh[] dressed;
        Texture2D seams;
        FurnaceShutters west, east;
        GuildRelief port, starboard;
        Material lapis, starFire, threshold;
        Material pool, fall;
        Material furnace, obsidian, edge, ember;

        #region Tidal cloister
        bool tidal;
        Texture2D seaFlag;
        Material verdigris;
        Material pearl;
        Material lagoon;
        Material torrent;
        #endregion

        Material surf, scaleBlue;
        Material reflectedLight;

        /// <summary>A tileable grey marble whose veins wander along warped diagonal bands.</summary>
        Texture2D VeinedStone() {
            // Makes Perlin noise tile over the unit square. Four samples one period (scale) apart
            // are blended with smoothstep weights, so at u = 1 the result is exactly the u = 0
            // sample: nx − scale = 13.7, and the u weight is 0 at u = 0. The same holds for v, so
            // the three octaves below wrap without seams.
            float Field(float u, float v, float scale) {
                float nx = u * scale + 13.7f;
                float ny = v * scale + 8.1f;
                float su = Mathf.SmoothStep(0f, 1f, u);
                float near = Mathf.Lerp(Mathf.PerlinNoise(nx, ny), Mathf.PerlinNoise(nx - scale, ny), su);
                float far = Mathf.Lerp(Mathf.PerlinNoise(nx, ny - scale), Mathf.PerlinNoise(nx - scale, ny - scale), su);
                return Mathf.Lerp(near, far, Mathf.SmoothStep(0f, 1f, v));
            }
            var texture = new Texture2D(512, 512, TextureFormat.RGBA32, true) { name = "Veined midnight marble", anisoLevel = 4 };
            var pixels = new Color32[512 * 512];
            for (int row = 0; row < 512; row++) {
                for (int col = 0; col < 512; col++) {
                    float u = col / 512f;
                    float v = row / 512f;
                    float broad = Field(u, v, 6f);
                    float mid = Field(u, v, 21f);
                    float fine = Field(u, v, 87f);
                    // |sin(π·t)| has period 1 in t, and u + 2v changes by whole numbers across the
                    // tile, so the diagonal bands meet their own edges. The noise octaves only
                    // warp where the bands fall.
                    float band = Mathf.Abs(Mathf.Sin(Mathf.PI * (u + 2f * v + 0.48f * broad + 0.14f * mid + 0.037f * fine)));
                    // Each band zero gives a sharp vein with a soft halo; for example band = 0
                    // adds 1.32, while band = 0.1 adds only about 0.20. A second vein family
                    // traces where mid + 0.12·fine crosses 0.56.
                    float vein = Mathf.Exp(-36f * band) + 0.32f * Mathf.Exp(-6f * band) + 0.32f * Mathf.Exp(-105f * Mathf.Abs(mid + 0.12f * fine - 0.56f));
                    // A mid-grey base is brightened by the broad noise and the veins, then
                    // clamped, so the three colour channels stay equal.
                    float lightness = Mathf.Clamp01(0.29f + 0.45f * broad + 0.13f * mid + 0.09f * fine + vein * 0.65f);
                    pixels[row * 512 + col] = new Color(lightness, lightness, lightness, 1f);
                }
            }
            texture.SetPixels32(pixels);
            // Generates mipmaps and marks the texture no longer readable, so its pixels are final
            // after this call.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>A thin rod of metal from a to b.</summary>
        void Fillet(Vector3 a, Vector3 b, float width, Material metal) {
            Vector3 span = b - a;
            // The rod's length is the span plus 17% of its width, so consecutive rods overlap at
            // their joints. FromToRotation turns the disc's up axis onto the span.
            Place(Forge.Disc, metal, (a + b) * 0.5f, V(width, span.magnitude + width * 0.17f, width), Quaternion.FromToRotation(Vector3.up, span));
        }

        /// <summary>A gilt crook whose spiral head holds a spinning amethyst, curling toward the centre line.</summary>
        void Pendant(Vector3 p, float h) {
            // The crook curls toward x = 0. Mathf.Sign returns 1 for zero, so a pendant placed
            // exactly at x = 0 curls toward −x.
            float sign = -Mathf.Sign(p.x);
            // Offsets are in units of h, with the across axis mirrored by sign and z left
            // unchanged.
            Vector3 At(float across, float up) {
                return p + V(sign * across * h, up * h, 0f);
            }
            Round(Forge.Disc, gilt, p.x, p.y + 0.06f * h, p.z, 0.56f * h, 0.13f * h, 0.56f * h);
            Fillet(At(0f, 0.08f), At(0f, 1.57f), 0.09f * h, gilt);
            foreach (float level in new[] { 0.2f, 0.32f, 1.24f, 1.44f }) {
                Round(Forge.Disc, gilt, p.x, p.y + level * h, p.z, 0.19f * h, 0.076f * h, 0.19f * h);
            }
            Vector3 last = At(0f, 1.57f);
            // Spiral head around the centre (0.39, 1.57). At angle π and radius 0.39 it starts
            // exactly at the stem top, since 0.39 + 0.39·cos π = 0. It sweeps 1.61π over 24 rods,
            // and from i = 16 to 24 the radius shrinks from 0.39 to 0.08, closing the curl.
            for (int i = 1; i <= 24; i++) {
                float angle = Mathf.PI - i * 1.61f * Mathf.PI / 24f;
                float radius = i < 16 ? 0.39f : Mathf.Lerp(0.39f, 0.08f, (i - 16) / 8f);
                Vector3 next = At(0.39f + radius * Mathf.Cos(angle), 1.57f + radius * Mathf.Sin(angle));
                Fillet(last, next, 0.064f * h, gilt);
                last = next;
            }
            Fillet(At(0.71f, 1.8f), At(0.71f, 1.37f), 0.037f * h, gilt);
            // The bulb cage is two gilt knobs 0.46h above and below the crystal centre, plus two
            // discs at ±0.31h.
            Vector3 bulb = At(0.71f, 0.91f);
            foreach (float side in new[] { -1f, 1f }) {
                Vector3 knob = bulb + Vector3.up * (side * 0.46f * h);
                Round(Forge.Gem, gilt, knob.x, knob.y, knob.z, 0.19f * h, 0.21f * h, 0.19f * h);
                Round(Forge.Disc, gilt, bulb.x, bulb.y + side * 0.31f * h, bulb.z, 0.4f * h, 0.042f * h, 0.4f * h);
            }
            Forge.Part(transform, "Pendant crystal", shard, bulb, V(0.59f, 0.97f, 0.59f) * h, amethyst).gameObject.AddComponent<SanctumMotion>().Spin(Vector3.up, 17f, 0f);
            VioletLight(bulb, 5f, 2.12f);
        }

        /// <summary>Scree and crystal fans along one side (s = ±1) of the descending approach.</summary>
        void CrystalBank(int s) {
            // A new generator with a fixed seed on every call gives both sides the same draw
            // sequence, mirrored only by s.
            var rng = new System.Random(911);
            float R(float lo, float hi) {
                return Mathf.Lerp(lo, hi, (float)rng.NextDouble());
            }
            // 960 scree pieces spread over x 9.08–17 and z −19–5.45, each sitting on the descent
            // at its z.
            for (int i = 0; i < 960; i++) {
                float x = R(9.08f, 17f);
                float z = R(-19f, 5.45f);
                float y = -Descent(z);
                // Keeps a clearing around the astrolabe base at z 2.89. Skipped pieces have still
                // consumed their random draws.
                if (x < 11.8f && Mathf.Abs(z - 2.89f) < 1.6f) continue;
                // Size grows away from the centre line: x = 9.08 clamps the factor to 0.54, and x
                // ≥ 11.91 reaches the 1.8 cap.
                float size = R(0.38f, 1.17f) * Mathf.Clamp((x - 8f) * 0.46f, 0.54f, 1.8f);
                Place(Forge.Gem, i % 4 == 0 ? ash : riftSlate, V(s * x, y + 0.05f, z), V(R(1f, 1.86f), size, R(0.92f, 1.74f)), Quaternion.Euler(R(-33f, 33f), R(0f, 360f), R(-26f, 26f)));
            }
            // Fifteen crystal fans step back 1.38 apart in z, from 0.6 to −18.72, with x wobbling
            // about 9.63.
            for (int cluster = 0; cluster < 15; cluster++) {
                float x = 9.63f + 0.43f * Mathf.Sin(cluster * 4);
                float z = 0.6f - cluster * 1.38f;
                float y = -Descent(z);
                float height = 1.37f + 0.42f * Mathf.Cos(cluster * 2.1f);
                for (int k = -3; k <= 3; k++) {
                    // Seven crystals per fan shrink 19% per step from the middle, so k = ±3 is 43%
                    // tall. The first fan is cut to 36% height.
                    float m = (cluster == 0 ? 0.36f : 1f) * height * (1f - 0.19f * Mathf.Abs(k)) * R(0.76f, 1.18f);
                    // The z tilt of −s·k·13 degrees splays the fan outward and mirrors it on the
                    // other side.
                    Place(shard, bankGem, V(s * (x + k * 0.115f), y + 0.19f + m * 0.36f, z + R(-0.32f, 0.32f)), V(0.34f, 1f, 0.37f) * m, Quaternion.Euler(R(-19f, 19f), 0f, -s * k * 13));
                }
                // Only the first seven fans, z 0.6 down to −7.68, get lights.
                if (cluster < 7) {
                    VioletLight(V(s * x, y + 0.68f, z), 3.4f, 2.55f);
                }
            }
        }

        /// <summary>Gilt tiers, studs and graduation ticks under the orrery.</summary>
        void AstrolabeBase(Vector3 c) {
            // The tiers use absolute heights, so c supplies only x and z here. Radii step from
            // 2.94 for the two lowest tiers to 2.51 and then 2.16.
            foreach (float level in new[] { 0.096f, 0.35f, 0.51f, 0.68f }) {
                float radius = level < 0.4f ? 2.94f : level < 0.6f ? 2.51f : 2.16f;
                Round(Forge.Disc, gilt, c.x, level, c.z, radius, 0.035f, radius);
            }
            // 48 positions, 7.5° apart.
            for (int g = 0; g < 48; g++) {
                float a = g * Mathf.PI / 24f;
                Vector3 At(float r, float y) {
                    return V(c.x + r * Mathf.Cos(a), y, c.z + r * Mathf.Sin(a));
                }
                Place(Forge.Gem, gilt, At(1.236f, 0.475f), V(0.068f, 0.11f, 0.068f), Quaternion.identity);
                // Ticks are yawed by −a so they lie radially. Every fourth tick, each 30°, is
                // longer (0.13 instead of 0.062).
                Place(Forge.Block, gilt, At(0.57f, 0.862f), V(g % 4 == 0 ? 0.13f : 0.062f, 0.012f, 0.013f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
                // Lilac jewels mark every 30°, just outside the studs.
                if (g % 4 == 0) {
                    Place(Forge.Gem, lilac, At(1.248f, 0.476f), Vector3.one * 0.047f, Quaternion.identity);
                }
            }
            VioletLight(c - Vector3.up * 1.16f, 6f, 2.6f);
        }

        /// <summary>Creates the sanctum's finishes, the crystal shard mesh and the celestial silk texture.</summary>
        void PrepareSanctum() {
            // Every Sanctum-shader finish differs only by its _Mode value and is recorded in
            // finishes.
            Material Surface(int mode) {
                var surface = new Material(Resources.Load<Shader>("Sanctum"));
                surface.SetFloat("_Mode", mode);
                finishes.Add(surface);
                return surface;
            }
            silver = Forge.Metal("858BA9", 0.64f, 0f);
            lilac = Forge.Metal("D393FF", 0.08f, 2.1f);
            gilt = CourtMetal("E6A44A", 0.73f, 0.66f);
            riftSlate = Stone("272138");
            marble = VeinedStone();
            glasswork = Surface(3);
            threshold = Surface(4);
            lapis = Surface(-3);
            starFire = Forge.Metal("76CFFF", 0.15f, 1.2f);
            heartGlass = Surface(-2);
            // Queue 3000 is Unity's Transparent queue, so the heart draws after opaque geometry.
            // Only heartGlass enables the refraction keyword.
            heartGlass.renderQueue = 3000;
            heartGlass.EnableKeyword("SANCTUM_REFRACT");
            bankGem = Surface(-1);
            amethyst = Surface(0);
            riftFloor = Surface(1);
            portalInk = Surface(2);
            // The lathe profile runs from a point at y −0.5 to a tip at +0.5 and is widest (0.5)
            // at y 0.21, giving a unit-height crystal.
            shard = Forge.Profile(6, new[] { new Vector2(0f, -0.5f), new Vector2(0.47f, -0.19f), new Vector2(0.5f, 0.21f), new Vector2(0.29f, 0.34f), new Vector2(0f, 0.5f) });
            owned.Add(shard);

            standard = new Texture2D(512, 512, TextureFormat.RGBA32, true) { name = "Celestial silk", anisoLevel = 4 };
            var pixels = new Color32[512 * 512];
            Color indigo = Forge.Hex("1B1244");
            Color cream = Forge.Hex("FFF4C9");
            Color gold = Forge.Hex("F2B753");
            Color night = Forge.Hex("110B33");
            Color violet = Forge.Hex("472778");
            for (int row = 0; row < 512; row++) {
                for (int col = 0; col < 512; col++) {
                    // dx is the distance of the pixel centre from the vertical midline (0–0.5), so
                    // the pattern mirrors left to right.
                    float dx = Mathf.Abs((col + 0.5f) / 512f - 0.5f);
                    float v = (row + 0.5f) / 512f;
                    // The motif is centred at v = 0.53 and stretched by 1.84 vertically. Because
                    // dx and dy are both non-negative, angle stays in 0–π/2 and every feature is
                    // mirrored into four quadrants.
                    float dy = Mathf.Abs(v - 0.53f) * 1.84f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx);
                    float diamond = dx + dy;
                    // Distance to the nearest edge, with vertical distance scaled by 1.8, drives
                    // the frame and scallop lines.
                    float border = Mathf.Min(0.5f - dx, Mathf.Min(1f - v, v) * 1.8f);
                    // A cosine stripe gives the woven ground, and the high-frequency sine term
                    // adds per-pixel grain.
                    float weave = 0.56f + 0.26f * Mathf.Cos(19f * dx + 1.1f * Mathf.Cos(6f * v)) + 0.13f * Mathf.Sin(col * 2.7f + row * 3.4f);
                    float halo = Mathf.Exp(-6f * Mathf.Abs(radius - 0.29f));
                    Color ground = Color.Lerp(Color.Lerp(night, indigo, weave), violet, halo * 0.77f);
                    // The rosette radius is 0.047 plus up to 0.223 along lobes where |cos 4θ| = 1,
                    // at 0°, 45° and 90°. The tenth power keeps those lobes narrow.
                    bool rosette = radius < 0.047f + 0.223f * Mathf.Pow(Mathf.Abs(Mathf.Cos(4f * angle)), 10f);
                    bool frame = Mathf.Abs(border - 0.039f) < 0.008f || Mathf.Abs(border - 0.084f) < 0.0033f;
                    bool scallop = Mathf.Abs(border - 0.062f - 0.015f * Mathf.Cos(diamond * 43f)) < 0.0037f;
                    bool rings = Mathf.Abs(radius - 0.291f) < 0.005f || Mathf.Abs(radius - 0.324f) < 0.0028f || Mathf.Abs(diamond - 0.382f) < 0.0045f;
                    bool ticks = Mathf.Abs(radius - 0.306f) < 0.009f && Mathf.Cos(angle * 48f) > 0.68f;
                    float lozenge = dx + Mathf.Abs(dy - 0.544f);
                    bool jewel = Mathf.Abs(lozenge - 0.084f) < 0.005f || lozenge < 0.03f;
                    bool spine = dx < 0.0034f && dy > 0.337f && dy < 0.742f;
                    bool petals = Mathf.Abs(radius - 0.16f - 0.073f * Mathf.Cos(8f * angle)) < 0.0034f;
                    // An arc of radius 0.141 centred at (0.349, 0.666), clipped to the part nearer
                    // the centre.
                    bool arc = Mathf.Abs(Mathf.Sqrt(Mathf.Pow(0.349f - dx, 2f) + Mathf.Pow(0.666f - dy, 2f)) - 0.141f) < 0.0035f && dx < 0.35f && dy < 0.667f;
                    // Cream lines win over gold lines, and gold wins over the woven ground.
                    pixels[row * 512 + col] = ticks || scallop || jewel || petals ? cream : rosette || frame || rings || spine || arc ? gold : ground;
                }
            }
            standard.SetPixels32(pixels);
            standard.Apply(true, true);
        }

        /// <summary>A violet point light kept as a scene accent.</summary>
        void VioletLight(Vector3 at, float strength, float reach) {
            // Each call adds a separate child node with its own Light, which is a point light by
            // Unity default.
            Transform node = Forge.Node("Amethyst spill", transform);
            node.position = at;
            Light light = node.gameObject.AddComponent<Light>();
            light.color = Forge.Hex("AC65FF");
            light.range = reach;
            light.intensity = strength;
            node.gameObject.AddComponent<KeepAccent>();
        }

        /// <summary>A silver cradle of four spikes holding a slowly turning amethyst.</summary>
        void Lantern(Vector3 p, float h) {
            Round(Forge.Disc, silver, p.x, p.y, p.z, h * 0.81f, h * 0.17f, h * 0.81f);
            Round(Forge.Disc, lilac, p.x, p.y + h * 0.086f, p.z, h * 0.57f, h * 0.025f, h * 0.57f);
            for (int i = 0; i < 4; i++) {
                // Adding 0.78 rad places the four spikes at roughly 45°, 135°, 225° and 315°,
                // radius 0.32h.
                float angle = i * Mathf.PI / 2f + 0.78f;
                Round(Forge.Spike, silver, p.x + h * 0.32f * Mathf.Cos(angle), p.y + h * 0.29f, p.z + h * 0.32f * Mathf.Sin(angle), h * 0.13f, h * 0.64f, h * 0.13f);
            }
            Forge.Part(transform, "Suspended lantern", shard, p + Vector3.up * h * 0.72f, V(0.48f, 1f, 0.48f) * h, amethyst).gameObject.AddComponent<SanctumMotion>().Spin(Vector3.up, 23f, 0.044f);
            VioletLight(p + Vector3.up * h * 0.6f, 3.2f, 2.9f);
        }

        /// <summary>An engraved ring of radius r, batched into one mesh per finish under a new pivot.</summary>
        Transform Band(Transform parent, float r, float width, Material metal, int divisions) {
            Transform pivot = Forge.Node("Engraved celestial band", parent);
            // Everything in one list is combined into a single mesh per finish. The 32-bit index
            // format allows more than 65535 vertices, and each mesh is recorded in owned.
            void Batch(List<CombineInstance> parts, Material finish) {
                var mesh = new Mesh { name = "Astrolabe" };
                owned.Add(mesh);
                mesh.indexFormat = IndexFormat.UInt32;
                mesh.CombineMeshes(parts.ToArray());
                Forge.Part(pivot, "Inlaid ring", mesh, Vector3.zero, Vector3.one, finish);
            }
            var rim = new List<CombineInstance>();
            var inlay = new List<CombineInstance>();
            // 96 rim blocks 3.75° apart. Each is 0.068r long, while the arc per step is 2πr/96 ≈
            // 0.0654r, so neighbours overlap slightly.
            for (int i = 0; i < 96; i++) {
                Segment(rim, Forge.Block, i * Mathf.PI / 48f, r, 0f, V(width, r * 0.068f, width * 0.67f));
            }
            // Engraving ticks sit on both faces, and every fourth tick is longer (0.84 of width
            // instead of 0.38).
            for (int i = 0; i < divisions; i++) {
                float angle = i * 2 * Mathf.PI / divisions;
                foreach (float side in new[] { -1f, 1f }) {
                    Segment(inlay, Forge.Block, angle, r, side * width * 0.348f, V(width * (i % 4 == 0 ? 0.84f : 0.38f), width * 0.12f, width * 0.06f));
                }
                // Every sixth division gets a rim gem, and every twelfth gets an inlay gem offset
                // to one side.
                if (i % 6 == 0) {
                    Segment(rim, Forge.Gem, angle, r, 0f, V(width * 1.62f, width * 1.12f, width * 1.42f));
                }
                if (i % 12 == 0) {
                    Segment(inlay, Forge.Gem, angle, r, -width * 0.54f, V(width * 0.83f, width * 0.69f, width * 0.62f));
                }
            }
            // Only bands wider than 0.1 get grooves and beads. The orrery rings (0.146, 0.16)
            // qualify, and the seal bands do not.
            if (width > 0.1f) {
                var grooves = new List<CombineInstance>();
                for (int i = 0; i < 96; i++) {
                    foreach (float side in new[] { -1f, 1f }) {
                        float angle = i * Mathf.PI / 48f;
                        Segment(grooves, Forge.Block, angle, r, side * width * 0.338f, V(width * 0.72f, r * 0.068f, width * 0.016f));
                        // The bead radius ripples by ±0.018 with a period of six segments.
                        Segment(inlay, Forge.Gem, angle, r + 0.018f * Mathf.Sin(i * Mathf.PI / 3f), side * width * 0.361f, Vector3.one * 0.032f);
                    }
                }
                Batch(grooves, riftSlate);
            }
            Batch(rim, metal);
            Batch(inlay, gilt);
            // The pivot is returned so the caller can offset, tilt or spin the whole band.
            return pivot;
        }

        /// <summary>The threshold seal at x: a star vault behind three counter-turning bands and eight rays.</summary>
        void Seal(float x) {
            Transform seal = Forge.Node("Sanctum threshold", transform);
            seal.position = V(x, 1.76f, 5.66f);
            StarVault(x, seal);
            // The bands sit at different local z depths so they layer in front of the vault.
            Transform outer = Band(seal, 0.991f, 0.057f, gilt, 48);
            outer.localPosition = V(0f, 0f, -0.092f);
            outer.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.forward, 8f, 0f);
            Band(seal, 0.8f, 0.021f, gilt, 64).localPosition = V(0f, 0f, -0.099f);
            Transform inner = Band(seal, 0.56f, 0.025f, gilt, 24);
            inner.localPosition = V(0f, 0f, -0.183f);
            // The rays are parented to the inner band so they turn with it. Rotating by angle −
            // 90° points each spike's up axis outward, and lengths alternate between 0.53 and
            // 0.332.
            for (int i = 0; i < 8; i++) {
                float angle = i * Mathf.PI / 4f;
                Forge.Part(inner, "Spell ray", Forge.Spike, V(0.422f * Mathf.Cos(angle), 0.422f * Mathf.Sin(angle), 0f), V(0.08f, i % 2 == 0 ? 0.53f : 0.332f, 0.087f), gilt).localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg - 90f);
            }
            // The inner band turns opposite to the outer one.
            inner.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.forward, -14f, 0f);
            VioletLight(V(x, 1.46f, 4.91f), 6f, 4.4f);
        }

        /// <summary>One side (s = ±1) of the sanctum: floor, scree, towers, astrolabe and orrery.</summary>
        void Sanctum(int s) {
            CrystalBank(s);
            // Three slabs tile z 9 → −4 → −28 → −144. Each is pitched by −atan2(drop, run) and
            // sized to the hypotenuse so it follows the descent between its ends. A width of 136
            // centred at 76.28 spans x 8.28 to 144.28 on each side.
            foreach (var (near, far) in new[] { (9f, -4f), (-4f, -28f), (-28f, -144f) }) {
                float drop = Descent(far) - Descent(near);
                float length = Mathf.Sqrt((near - far) * (near - far) + drop * drop);
                float pitch = -Mathf.Atan2(drop, near - far);
                // Centred 0.29 below the descent midpoint with thickness 0.44, the slab top lies
                // 0.07 below it.
                Place(Forge.Block, riftFloor, V(s * 76.28f, -0.29f - (Descent(near) + Descent(far)) * 0.5f, (near + far) * 0.5f), V(136f, 0.44f, length + 0.12f), Quaternion.Euler(pitch * Mathf.Rad2Deg, 0f, 0f));
            }

            // A fixed seed again makes both sides' boulders mirror images.
            var rand = new System.Random(6382);
            float Range(float lo, float hi) {
                return Mathf.Lerp(lo, hi, (float)rand.NextDouble());
            }
            for (int r = 0; r < 320; r++) {
                float x = Range(8.92f, 36f);
                float z = Range(-25f, 5.6f);
                float y = -Descent(z);
                // Clearing around the astrolabe and orrery.
                if (x < 12.1f && z > -0.6f && z < 4.91f) continue;
                // The scale factor grows with distance: x = 9 gives 0.48, and x ≥ 16.8 hits the
                // 2.35 cap.
                float w = Range(0.32f, 1.83f) * Mathf.Clamp((x - 7f) * 0.24f, 0.42f, 2.35f);
                // blocks is indexed by r % 5, so it needs at least five finishes.
                Round(Forge.Gem, blocks[r % 5], s * x, y - 0.07f, z, w * 1.36f, w * 0.74f, w * 1.14f);
                // Every third boulder stays bare.
                if (r % 3 == 0) continue;
                for (int k = -2; k <= 2; k++) {
                    float size = w * Range(0.63f, 1.38f) * (1f - 0.21f * Mathf.Abs(k));
                    Place(shard, bankGem, V(s * (x + 0.12f * k), y + size * 0.39f, z + 0.095f * k), V(size * 0.31f, size, size * 0.34f), Quaternion.Euler(Range(-16f, 16f), r * 47, k * 14));
                }
            }

            // Twelve towers step back from z 4.6 to −21.69, with heights 2.3 ± 0.61.
            for (int t = 0; t < 12; t++) {
                float tx = s * (12.73f + 0.51f * Mathf.Sin(t * 4));
                float tz = 4.6f - t * 2.39f;
                float ground = -Descent(tz);
                float height = 2.3f + 0.61f * Mathf.Cos(t * 3);
                Dress(ash, tx, ground + 0.22f, tz, 1.04f, 0.56f, 1.04f);
                Dress(cut, tx, ground + height * 0.5f, tz, 0.66f, height, 0.66f);
                // Silver bands sit at 19% and 87% of the height and at the top.
                foreach (float band in new[] { 0.19f, 0.87f, 1f }) {
                    Dress(silver, tx, ground + height * band, tz, 0.79f, 0.083f, 0.79f);
                }
                foreach (float side in new[] { -1f, 1f }) {
                    Box(gilt, tx + side * 0.256f, ground + height * 0.53f, tz - 0.34f, 0.016f, height * 0.66f, 0.025f, 0f);
                    for (int n = 0; n < 3; n++) {
                        // Three knots at 32%, 51% and 70% of the height, just in front of the
                        // tower face.
                        Vector3 knot = V(tx, ground + height * (0.32f + n * 0.19f), tz - 0.359f);
                        Vector3 tip = knot + Vector3.right * side * 0.14f;
                        foreach (float dir in new[] { -1f, 1f }) {
                            // Two lilac rods from the side tip to points above and below the knot
                            // form a chevron.
                            Fillet(tip, knot + Vector3.up * (dir * height * 0.095f), 0.019f, lilac);
                        }
                        // The side loop visits each knot twice, so the gem is placed only on the
                        // +1 pass.
                        if (side > 0f) {
                            Place(Forge.Gem, gilt, knot, Vector3.one * 0.073f, Quaternion.identity);
                        }
                    }
                }
                Round(Forge.Spike, cap, tx, ground + height + 0.34f, tz, 0.72f, 0.7f, 0.72f);
            }

            Vector3 centre = V(s * 10.19f, 2.58f, 2.89f);
            AstrolabeBase(centre);
            // Four stone tiers, each with a gilt lip 0.03 wider and an ash inlay 0.075 narrower at
            // y + half its thickness.
            foreach (var (y, radius, thickness) in new[] { (0.17f, 2.91f, 0.45f), (0.47f, 2.48f, 0.17f), (0.63f, 2.13f, 0.19f), (0.76f, 1.92f, 0.11f) }) {
                Round(Forge.Disc, cut, centre.x, y, centre.z, radius, thickness, radius);
                float rim = y + thickness * 0.5f;
                Round(Forge.Disc, gilt, centre.x, rim, centre.z, radius + 0.03f, 0.025f, radius + 0.03f);
                Round(Forge.Disc, ash, centre.x, rim + 0.015f, centre.z, radius - 0.075f, 0.018f, radius - 0.075f);
            }
            Round(Forge.Disc, lilac, centre.x, 0.827f, centre.z, 1.43f, 0.032f, 1.43f);
            Round(Forge.Disc, cut, centre.x, 0.845f, centre.z, 1.32f, 0.023f, 1.32f);
            Round(Forge.Disc, gilt, centre.x, 0.86f, centre.z, 0.83f, 0.021f, 0.83f);
            Round(Forge.Disc, bankGem, centre.x, 0.872f, centre.z, 0.75f, 0.02f, 0.75f);

            // Orrery children are positioned relative to centre, so spinning nodes rotate around
            // it.
            Transform orrery = Forge.Node("Celestial orrery", transform);
            orrery.position = centre;
            Mesh heartMesh = Forge.Profile(8, new[] { new Vector2(0f, -0.5f), new Vector2(0.46f, -0.16f), new Vector2(0.5f, 0.14f), new Vector2(0f, 0.5f) });
            owned.Add(heartMesh);
            Transform heart = Forge.Part(orrery, "Heart of the Sanctum", heartMesh, Vector3.zero, V(1.42f, 3.03f, 1.42f), heartGlass);
            heart.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.up, 17f, 0.096f);
            for (int i = 0; i < 2; i++) {
                // Radii 1.4 and 1.62 with widths 0.146 and 0.16, so both rings get grooves and
                // beads.
                Transform ring = Band(orrery, 1.4f + i * 0.22f, 0.146f + i * 0.014f, gilt, 72);
                // The yaw is multiplied by s so the tilt mirrors between sides.
                ring.localRotation = Quaternion.Euler(77 - i * 46, s * (9 + 13 * i), i * 41);
                // The second ring counter-rotates and uses a different tilted axis from the first.
                ring.gameObject.AddComponent<SanctumMotion>().Spin(V(0.21f + i * 0.23f, 1f, 0.34f).normalized, (i == 1 ? -1 : 1) * (9 + i * 4), 0f);
            }
            Transform fragments = Forge.Node("Orbiting fragments", orrery);
            fragments.gameObject.AddComponent<SanctumMotion>().Spin(Vector3.up, 19f, 0f);
            // Nine satellites 40° apart at radius 1.52. Their height 0.69·sin 2θ rises and falls
            // twice per orbit, and they turn with the fragments node.
            for (int i = 0; i < 9; i++) {
                float angle = i * 2 * Mathf.PI / 9f;
                // i % 3 == 1 gives gilt gems; the rest are lapis shards.
                Transform satellite = Forge.Part(fragments, "Satellite", i % 3 == 1 ? Forge.Gem : shard, V(1.52f * Mathf.Cos(angle), 0.69f * Mathf.Sin(2f * angle), 1.52f * Mathf.Sin(angle)), V(0.14f, 0.33f, 0.14f), i % 3 == 1 ? gilt : lapis);
                satellite.gameObject.AddComponent<SanctumMotion>().Spin(V(0.3f, 1f, 0.1f), 37 + i, 0.09f);
                // Satellites 0, 3 and 6 are bound to the heart with a lilac arc.
                if (i % 3 == 0) {
                    satellite.gameObject.AddComponent<SanctumArc>().Bind(heart, lilac, i);
                }
            }
            VioletLight(centre + V(0f, 0f, -0.58f), 9f, 5f);
            VioletLight(V(s * 9.6f, 1f, -1.74f), 5f, 3.8f);

            ParticleSystem dust = Forge.Node("Astral dust", orrery).gameObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before configuration, and the Play call below
            // starts it with these settings and prewarm.
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = dust.main;
            main.maxParticles = 56;
            main.prewarm = true;
            main.startLifetime = 3f;
            main.startSpeed = 0.23f;
            main.startSize = 0.024f;
            ParticleSystem.ShapeModule shape = dust.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.52f;
            ParticleSystem.SizeOverLifetimeModule growth = dust.sizeOverLifetime;
            growth.enabled = true;
            // Each particle grows from nothing to full size at 42% of its life, then shrinks back
            // to nothing.
            growth.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.42f, 1f), new Keyframe(1f, 0f)));
            ParticleSystemRenderer dustRenderer = dust.GetComponent<ParticleSystemRenderer>();
            dustRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            dustRenderer.mesh = Forge.Gem;
            dustRenderer.sharedMaterial = lilac;
            dust.Play();
            dust.gameObject.AddComponent<SanctumDust>();
        }
    }
}
