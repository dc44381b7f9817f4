/*
 * Builds the tidal parts of the cloister scene from code. PrepareTide runs once, guarded by
 * seaFlag, to create the reflected-light, water and court-metal materials and to paint the banner
 * texture; it must run before the builders that read lagoon, torrent, surf, pearl, verdigris or
 * scaleBlue. Dominion builds one side of the court, chosen by the sign of s, with lamps, a sloping
 * water sheet, stone banks and a round basin, and collects flower beds that it hands to
 * CoastFlowers. SeaGate builds a gate at x with a fountain on each side, and each fountain's
 * stream comes from Pour. BounceOnStone merges the combine parts that sit in set regions into one
 * extra mesh drawn with the reflected-light material. Every new mesh is added to owned, and every
 * material made here to finishes.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex {
public sealed partial class Cloister : MonoBehaviour {
    void BounceOnStone (System.Collections.Generic.List<CombineInstance> parts) {
        // The test uses each part's bounds centre taken through its own transform. It keeps low
        // parts in the outer band (|x| > 7.7), or parts beyond z 3.6 whose |x| lies between 0.12
        // and 3.02 from 3.49. For example |x| = 5.06 gives |1.57 - 1.57| = 0, which is inside,
        // while |x| = 3.49 gives 1.57, which is outside. FindAll leaves parts unchanged, so the
        // merged mesh is a second layer over the same geometry.
        var over = parts.FindAll (part => {
            var b = part.mesh.bounds; var w = part.transform.MultiplyPoint3x4 (b.center);
            return Mathf.Abs (w.x) < 14f && w.z > -13f && w.z < 6f && w.y < 2.35f &&
                (Mathf.Abs (w.x) > 7.7f || (w.z > 3.6f && Mathf.Abs (Mathf.Abs (Mathf.Abs (w.x) - 3.49f) - 1.57f) < 1.45f));
        });
        if (over.Count == 0) return;
        // UInt32 indices let the merged mesh go past the 65535-vertex limit of 16-bit indices.
        var rim = new Mesh { name = "Tide light receivers", indexFormat = IndexFormat.UInt32 };
        // Merging sub-meshes and using matrices bakes each part's transform into one
        // single-submesh mesh.
        rim.CombineMeshes (over.ToArray (), true, true); owned.Add (rim);
        var go = Forge.Node (rim.name, transform).gameObject;
        go.AddComponent<MeshFilter>().sharedMesh = rim; var mr = go.AddComponent<MeshRenderer>();
        // Shadows are off both ways, so the duplicate layer adds no second shadow over the
        // geometry it copies.
        mr.sharedMaterial = reflectedLight; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        go.AddComponent<TideLightQuality>();
    }

    void PrepareTide () {
        // seaFlag is assigned below, so later calls return at once and every material stays
        // shared.
        if (seaFlag) return;
        reflectedLight = new Material (Resources.Load<Shader> ("TidalBounce"));
        finishes.Add (reflectedLight);
        lagoon = Open ("StillReflectedWater", "BottomColor", new Color (0.012f, 0.18f, 0.25f), 0.78f, 2f);
        torrent = Open ("FlowingReflectedWater", "BottomColor", new Color (0.012f, 0.16f, 0.22f), 0.78f, 2f);
        surf = Open ("BreakingWave", "WaterColor", new Color (0.004f, 0.075f, 0.135f), 0, 2f);
        pearl = Forge.Metal ("65FFF1", 0.05f, 2.6f);
        verdigris = CourtMetal ("146064", 0.52f, 0.46f); scaleBlue = CourtMetal ("218989", 0.62f, 0.53f);
        // Both court metals share the weathered maps. URP Lit samples _BumpMap only when
        // _NORMALMAP is enabled.
        foreach (Material m in new Material[] {verdigris, scaleBlue}) {
            m.SetTexture ("_BaseMap", Resources.Load<Texture2D> ("Surfaces/WeatheredColor"));
            m.SetTexture ("_BumpMap", Resources.Load<Texture2D> ("Surfaces/WeatheredNormal"));
            m.EnableKeyword ("_NORMALMAP"); m.SetFloat ("_BumpScale", 0.28f);
        }
        seaFlag = new Texture2D (256, 512, TextureFormat.RGBA32, true) { name = "Crest of the tide" };
        var px = new Color32[256 * 512]; Color gold = Forge.Hex ("FFD076"), cyan = Forge.Hex ("006675");
        for (int y = 0; y < 512; ++y) for (int x = 0; x < 256; ++x) {
            // u runs over [-0.5, 0.5) and v over [-1, 1), so edge is the distance to the nearest
            // border. At pixel (0, 0), u = -0.5, so edge is 0.
            float u = (x - 128) / 256f, v = (y - 256) / 256f, edge = Mathf.Min (0.5f - Mathf.Abs (u), 1f - Mathf.Abs (v));
            // Gold marks two frame lines, at edge 0.04 (±0.009) and at edge 0.07 (±0.004), plus
            // two diamonds of L1 radius 0.042 centred at u = 0, v = ±0.67.
            bool crest = Mathf.Abs (edge - 0.040f) < 0.009f || Mathf.Abs (edge - 0.070f) < 0.004f ||
                Mathf.Abs (u) + Mathf.Abs (Mathf.Abs (v) - 0.67f) < 0.042f;
            // Perlin noise scales every pixel to between 0.87 and 1.0 of its colour.
            px[y * 256 + x] = (Color32) ((crest ? gold : cyan) * (0.87f + 0.13f * Mathf.PerlinNoise (x * 0.16f, y * 0.15f)));
        }
        // WaveMark hands over start and end in the banner's u, v space (centred on 0), and the box
        // between them is filled gold.
        WaveMark ((start, end, width) => {
            int sx = (int) Mathf.Round (128 + start.x * 256), sy = (int) Mathf.Round (256 + start.y * 256), ex = (int) Mathf.Round (128 + end.x * 256), ey = (int) Mathf.Round (256 + end.y * 256);
            for (int y = Mathf.Min (sy, ey); y <= Mathf.Max (sy, ey); ++y) for (int x = Mathf.Min (sx, ex); x <= Mathf.Max (sx, ex); ++x)
                px[y * 256 + x] = gold;
        });
        // Apply(true, true) rebuilds the mipmaps and drops the CPU copy, so the pixels can't be
        // written after this.
        seaFlag.SetPixels32 (px); seaFlag.Apply (true, true);
    }

    /// <summary>
    /// A new water material from the named shader, tinted through its colour property, with the
    /// given smoothness and ripple strength. Recorded in finishes like every material here.
    /// </summary>
    Material Open (string shader, string tint, Color color, float smoothness, float ripple) {
        var water = new Material (Resources.Load<Shader> (shader));
        finishes.Add (water);
        water.SetColor ("_" + tint, color); water.SetFloat ("_Smoothness", smoothness); water.SetFloat ("_BumpScale", ripple);
        return water;
    }

    /// <summary>
    /// Stacked rings around p, then six struts at 60° steps that rise to 0.52 and lean in to the
    /// centre top at 0.72.
    /// </summary>
    void SeaLamp (Vector3 p) {
        void Ring (Material m, float y, float w, float h) {
            Round (Forge.Disc, m, p.x, p.y + y, p.z, w, h, w);
        }
        Ring (verdigris, 0.06f, 0.34f, 0.12f);
        Ring (brass, 0.14f, 0.29f, 0.045f);
        Ring (pearl, 0.32f, 0.22f, 0.32f);
        Ring (brass, 0.51f, 0.34f, 0.040f);
        for (int i = 0; i < 6; ++i) {
            float a = i * Mathf.PI / 3f;
            Vector3 d = V (0.142f * Mathf.Cos (a), 0f, 0.142f * Mathf.Sin (a));
            Fillet (p + d + Vector3.up * 0.14f, p + d + Vector3.up * 0.52f, 0.032f, verdigris);
            Fillet (p + d + Vector3.up * 0.52f, p + Vector3.up * 0.72f, 0.026f, brass);
        }
        Round (Forge.Spike, verdigris, p.x, p.y + 0.59f, p.z, 0.36f, 0.20f, 0.36f);
        Round (Forge.Gem, brass, p.x, p.y + 0.74f, p.z, 0.074f, 0.15f, 0.074f);
        // Only lamps with z above -6 get an accent light. Dominion's lamps all sit between -3.65
        // and 4.18, so all of them pass.
        if (p.z > -6f) AccentAt (p + Vector3.up * 0.34f, "49FFEF", 1.45f, 1.9f);
    }

    void Pour (Vector3 origin, Vector3 end, float width) {
        // Drop bends the fall so height drops slowly at first. For example u = 0.5 gives 0.28, and
        // u = 1 gives 1.
        float Drop (float u) { return u * (0.12f + 0.88f * u); }
        // Only wide pours write _Impact, and they write it on the shared lagoon material, so the
        // last wide call wins. SeaGate's 0.175 never writes it.
        if (width > 0.2f) lagoon.SetVector ("_Impact", new Vector4 (Mathf.Abs (end.x), end.z, 0f, 0f));
        var column = new(Vector3, float, float)[41];
        for (int i = 0; i <= 40; ++i) {
            float u = i / 40f; var p = Vector3.Lerp (origin, end, u);
            p.y = Mathf.Lerp (origin.y, end.y, Drop (u));
            // The column narrows mid-fall and flares at the foot. At u = 0.5 the half width is
            // about 0.76 of width, and at u = 1 it is 1.23.
            float half = width * (1f - 0.24f * Mathf.Sin (Mathf.PI * u) + 0.23f * Mathf.Pow (u, 7f));
            column[i] = (p, half, half * 0.74f);
        }
        Loft (torrent, 32, column);
        Round (Forge.Disc, surf, end.x, end.y + 0.07f, end.z, width * 3f, 0.12f, width * 3f);
        // A wide pour gets accent strength 1.8 and a narrow one 0.36.
        AccentAt (end + Vector3.up * 0.24f, "43FFEF", width > 0.2f ? 1.8f : 0.36f, 1.7f);
        var spray = Forge.Node ("Breaking water", transform); spray.position = end + Vector3.up * 0.10f;
        spray.gameObject.AddComponent<TideSpray> ().Bind (pearl, width);
        // Seven strands sit at even angles of 2π/7. Their outward offset grows from 0.62 of width
        // at the top to 1.2 at the foot, with a small x wobble.
        for (int strand = 0; strand < 7; ++strand) {
            float angle = strand * Mathf.PI * 2f / 7f; Vector3 side = V (Mathf.Cos (angle), 0f, Mathf.Sin (angle)) * width;
            var filament = new(Vector3, float, float)[25];
            for (int i = 0; i <= 24; ++i) {
                float u = i / 24f; var p = Vector3.Lerp (origin, end, u); p.y = Mathf.Lerp (origin.y, end.y, Drop (u));
                float radius = 0.013f + 0.012f * u;
                filament[i] = (p + side * (0.62f + 0.58f * u * u) + V (0.022f * Mathf.Sin (u * 14f + angle), 0f, 0f), radius, radius);
            }
            Loft (torrent, 8, filament);
        }
    }

    void SeaGate (float x) {
        // Rim traces an ellipse centred at (x, 1.54) with half axes 1.29 and 1.55. Angles 0..π
        // give its upper arch.
        Vector3 Rim (float a) { return V (x + 1.29f * Mathf.Cos (a), 1.54f + 1.55f * Mathf.Sin (a), 5.55f); }
        for (int i = -8; i <= 8; ++i) {
            // There are 17 bars, 0.15 apart, spanning ±1.2. Height is 2.59 at the centre and about
            // 1.71 at the ends. Each box is centred at 0.48 + y/2, so every bar starts at 0.48.
            float tx = i * 0.15f, y = 1f + 1.59f * Mathf.Sqrt (1f - Mathf.Pow (tx / 1.34f, 2f));
            Box (scaleBlue, x + tx, 0.48f + y / 2f, 5.69f, 0.134f, y, 0.065f);
            Round (Forge.Gem, brass, x + tx, 0.55f + y * 0.79f, 5.635f, 0.05f, 0.05f, 0.04f);
        }
        foreach (float y in new float[] { 0.56f, 1.68f, 2.24f }) Box (brass, x, y, 5.61f, 2.46f, 0.047f, 0.048f);
        for (int i = 0; i < 48; ++i) {
            Fillet (Rim (i * Mathf.PI / 48f), Rim ((i + 1) * Mathf.PI / 48f), 0.043f, brass);
            // Every other arch segment gets a gem at its mid-angle, 24 gems in all, set 0.062
            // below the rim.
            if (i % 2 == 0) Place (Forge.Gem, brass, Rim ((i + 0.5f) * Mathf.PI / 48f) + Vector3.down * 0.062f, V (0.044f, 0.057f, 0.045f), Quaternion.identity);
        }
        Box (brass, x, 1.77f, 5.60f, 0.047f, 2.56f, 0.055f);
        // side is -1 or 1 and mirrors all the fittings about x.
        foreach (int side in new int[] { -1, 1 }) {
            Vector3 Swell (float y) { return V (x + side * (0.09f + 1.06f * y), 0.84f + 0.12f * Mathf.Sin (6.28f * y) + 0.16f * y, 5.505f); }
            Vector3 Handle (float a) { return V (x + side * 0.17f + 0.079f * Mathf.Cos (a), 1.52f + 0.079f * Mathf.Sin (a), 5.49f); }
            Vector3 Curl (float at) { float ct = at * 5.90f, cx = 0.51f * (1f - at * 0.87f); return V (x + side * (0.66f + cx * Mathf.Cos (ct + Mathf.PI)), 1.07f + cx * Mathf.Sin (ct + Mathf.PI), 5.55f); }
            float offX = x + side * 1.57f;
            Box (brass, x + side * 1.24f, 1.04f, 5.55f, 0.044f, 1.04f, 0.035f);
            // Swell runs outward from 0.09 to 1.15 with a sine ripple. Its thickness peaks at
            // 0.074 at i = 15.
            for (int i = 0; i < 30; ++i) Fillet (Swell (i / 30f), Swell ((i + 1) / 30f), 0.021f + 0.053f * Mathf.Sin (Mathf.PI * i / 30f), brass);
            // 20 steps of π/10 close a full circle of radius 0.079.
            for (int i = 0; i < 20; ++i) Fillet (Handle (i * Mathf.PI / 10f), Handle ((i + 1) * Mathf.PI / 10f), 0.027f, brass);
            Round (Forge.Gem, brass, x + side * 0.17f, 1.60f, 5.54f, 0.090f, 0.105f, 0.17f);
            Box (cut, offX, 0.67f, 4.91f, 0.88f, 0.37f, 0.78f);
            Box (surf, offX, 0.854f, 4.91f, 0.73f, 0.025f, 0.65f);
            // Eleven spokes fan out over ±1.175 rad from the hub that Pour starts from.
            for (int i = -5; i <= 5; ++i) { float dx = i * .235f; Fillet (V (offX, 2.04f, 5.10f), V (offX + .41f * Mathf.Sin (dx), 2.04f + .45f * Mathf.Cos (dx), 5.16f), .087f, brass); }
            Round (Forge.Disc, cap, offX, 2.04f, 5.18f, .68f, .13f, .47f);
            // Width 0.175 is under 0.2, so this pour leaves _Impact alone and gets the weak
            // accent.
            Pour (V (offX, 2.04f, 5.04f), V (offX, .78f, 4.80f), .175f);
            // Curl turns through 5.9 rad while its radius shrinks from 0.51 to about 0.066.
            for (int i = 0; i < 32; ++i) Fillet (Curl (i / 32f), Curl ((i + 1) / 32f), 0.048f, brass);
        }
        foreach (Material m in new Material[] { brass, verdigris }) {
            float s = m == brass ? 0.91f : 0.85f;
            // The brass disc is larger and sits behind the verdigris one. A 90° turn about x makes
            // both face along z.
            Place (Forge.Disc, m, V (x, 3.23f, m == brass ? 5.24f : 5.19f), V (s, .08f, s), Quaternion.Euler (90f, 0f, 0f));
        }
        for (int i = -1; i <= 1; ++i) {
            // Three finials at -0.19, 0 and 0.19. The centre one is taller.
            float ox = i * 0.19f, h = i == 0 ? 0.32f : 0.19f;
            Fillet (V (x, 3.09f, 5.12f), V (x + ox, 3.19f, 5.12f), 0.052f, brass);
            Box (brass, x + ox, 3.22f + h / 2f, 5.12f, 0.044f, h + 0.08f, 0.036f);
            Round (Forge.Spike, brass, x + ox, 3.23f + h, 5.12f, 0.115f, 0.16f, 0.08f);
        }
        Box (brass, x, 3.02f, 5.12f, 0.056f, 0.29f, 0.040f);
    }

    void Dominion (int s) {
        foreach (float z in new float[] { -3.65f, -1.04f, 2.44f, 4.18f })
            SeaLamp (V (s * 8.39f, 1.15f, z));
        var water = new Mesh { name = "Continuous tidal channel" };
        // near is always less than far on both sides, so the winding below gives the same upward
        // normals for either sign.
        float near = s < 0f ? -44f : 8.51f, far = s < 0f ? -8.51f : 44f;
        // The sheet is flat at -0.19 from z 7 to -4, then slopes down to -9.19 at z -34.
        water.vertices = new[] {
            V (near, -0.19f, 7f), V (far, -0.19f, 7f), V (near, -0.19f, -4f), V (far, -0.19f, -4f),
            V (near, -9.19f, -34f), V (far, -9.19f, -34f) };
        water.triangles = new[] { 0, 1, 2, 2, 1, 3, 2, 3, 4, 4, 3, 5 };
        water.RecalculateNormals(); owned.Add (water); Place (water, lagoon, Vector3.zero, Vector3.one, Quaternion.identity);
        Box (cut, s * 8.58f, -0.42f, 0f, 0.160f, 0.91f, 8.20f);

        var stones = new[] { Basalt ("677975"), Basalt ("919584"), Basalt ("516866") };
        foreach (var m in stones) wetStone.Add (m);
        var beds = new System.Collections.Generic.List<(Vector3 foot, float knob)> ();
        for (int i = 0; i < 320; ++i) {
            float d = Between (11.7f, 24f), z = Between (-18f, 5f), r = Between (0.36f, 1.70f);
            Vector3 c = V (s * d, -0.42f - Descent (z), z);
            // Beds come only from stones where i % 3 is not 0, nearer than 19 and with z above
            // -12. The bed radius is capped at 0.68.
            if (i % 3 != 0 && d < 19f && z > -12f) beds.Add ((c + Vector3.up * (r * 0.83f - 0.035f), Mathf.Min (0.68f, r * 0.74f)));
            Loft (stones[i % 3], 9, (c - Vector3.up, r, r), (c + Vector3.up * r * 0.41f, r * 0.86f, r * 0.77f), (c + Vector3.up * r * 0.83f, r * 0.43f, r * 0.49f));
        }
        float cutX = s * 10.37f, cutRadius = 1.071f;
        // 64 steps of π/32 close the ring, and sin(8a) gives it eight bumps of height 0.11.
        Vector3 RingAt (float a) { return V (cutX + cutRadius * Mathf.Cos (a), 0.59f + 0.11f * Mathf.Sin (8f * a), 3.36f + cutRadius * Mathf.Sin (a)); }
        Round (Forge.Disc, cut, cutX, 0.04f, 3.36f, 2.28f, 0.92f, 2.28f);
        Round (Forge.Disc, verdigris, cutX, 0.56f, 3.36f, 2.15f, 0.45f, 2.15f);
        foreach (float v in new float[] { 0.39f, 0.78f })
            Round (Forge.Disc, brass, cutX, v, 3.36f, 2.24f, 0.074f, 2.24f);
        for (int i = 0; i < 64; ++i)
            Fillet (RingAt (i * Mathf.PI / 32f), RingAt ((i + 1) * Mathf.PI / 32f), 0.033f, brass);
        for (int i = 0; i < 23; ++i) {
            float z = Between (-9f, 4f), cx = Between (10.96f, 12.3f), r = Between (0.23f, 0.67f);
            Vector3 c = V (s * cx, -0.28f - Descent (z), z);
            Loft (stones[i % 3], 9, (c - Vector3.up * r, r, r), (c, r, r), (c + Vector3.up * r, 0.55f * r, 0.57f * r));
            beds.Add ((c + Vector3.up * (r - 0.04f), r * 0.83f));
        }
        // These 18 beds get flowers only. No stone is placed under them here.
        for (int i = 0; i < 18; ++i) beds.Add ((V (s * Between (0.6f, 12f), 3.85f, 5.32f), Between (0.18f, 0.44f)));
        // The loop value moves x, not z, putting beds at s·3.49 ± 1.57, which is the centre of the
        // near-gate band that BounceOnStone keeps.
        foreach (int z in new int[] { -1, 1 }) beds.Add ((V (s * 3.49f + z * 1.57f, 0.86f, 4.58f), 0.19f));
        var pale = Basalt ("304E43");
        wetStone.Add (pale);
        for (int i = 0; i < 42; ++i) {
            // The edge stones follow a wavy line about x 10.95 with random jitter.
            float z = Between (-10, 4.7f), cx = 10.95f + .34f * Mathf.Sin (z * 1.8f) + Between (-.17f, .52f);
            // Stones in the band around the basin row at z 3.36 move outward by 0.69.
            if (z > 1.75f && z < 4.6f) cx += 0.69f;
            float r = Between (.19f, .48f), h = Between (.08f, .39f); Vector3 c = V (s * cx, -.19f - Descent (z), z);
            Loft (i % 2 == 0 ? pale : stones[i % 3], 12, (c - Vector3.up * .26f, r, r), (c, r, .8f * r), (c + Vector3.up * h, .64f * r, .55f * r));
            beds.Add ((c + Vector3.up * (h - 0.025f), r));
            // Six flattened pebbles are scattered around each edge stone's foot.
            for (int d = 0; d < 6; ++d) { float a = Between (0, 6.28f), e = Between (.05f, .23f); Place (Forge.Gem, pale, c + V (r * Mathf.Cos (a), -.017f, r * Mathf.Sin (a)), V (e * 1.6f, e, e), Quaternion.Euler (9f, a * 57f, 14f)); }
        }
        foreach (float z in new float[] { -3.13f, -1.62f, 0.67f, 2.38f, 3.67f }) {
            Vector3 f = V (s * 8.67f, -0.19f, z);
            Round (Forge.Gem, pale, f.x, f.y, f.z, .54f, .46f, .81f);
            beds.Add ((f + Vector3.up * .16f, .32f));
        }
        // Beds must be complete before CoastFlowers, which builds all the greenery in one pass.
        CoastFlowers (beds);
        Serpent (s);
    }

    void CoastFlowers (System.Collections.Generic.List<(Vector3 foot, float radius)> beds) {
        Vector3 Rad (float z) { return V (Mathf.Cos (z), 0f, Mathf.Sin (z)); }
        string[] tint = { "214637", "507535", "98AC46", "FDF4D7", "84A3DA" };
        // There is one leaf bucket per tint. Blades go to buckets 0–2, stems to 0, and petals to 3
        // or 4.
        var groups = new Leaves[tint.Length];
        for (int q = 0; q < groups.Length; ++q) groups[q] = new Leaves ();
        foreach (var (c, r) in beds) {
            for (int i = 0; i < 58; ++i) {
                // Stepping 2.4 rad, close to the golden angle, spreads the 58 blades around the
                // bed without lining them up.
                float z = i * 2.4f, len = Between (.24f, .86f) * r;
                Vector3 root = c + Rad (z) * Between (0, .32f * r), tip = root + Rad (z) * len + Vector3.up * Between (.03f, .52f * r);
                groups[i % 3].Leaf (root, tip, Rad (z + 1.57f) * r * .085f, len * .38f);
                // Every seventh blade, i = 0, 7 … 56, gets a flower, so nine per bed.
                if (i % 7 == 0) {
                    // A modest six-petal flower, held close to the grass.
                    Vector3 head = Vector3.Lerp (root, tip, .55f) + Vector3.up * len * .40f;
                    float sz = Mathf.Min (.108f, r * .23f);
                    groups[0].Leaf (root, head, Rad (z + 1.57f) * .011f);
                    for (int petal = 0; petal < 6; ++petal) {
                        float a = z + petal * Mathf.PI / 3f;
                        groups[3 + i % 2].Leaf (head, head + Rad (a) * sz + Vector3.up * sz * .36f, Rad (a + 1.57f) * sz * .37f, -sz * .11f);
                    }
                    Round (Forge.Gem, brass, head.x, head.y + .009f, head.z, sz * .44f, sz * .4f, sz * .44f);
                }
            }
            // Beds of radius under 0.2 get no hanging strands. The others get four, spread along
            // x.
            for (int b = 0; b < (r < .2f ? 0 : 4); ++b) {
                float h = Between (.38f, 1.65f) * r;
                for (int i = 0; i < 15; ++i) {
                    float u = i / 14f;
                    // Strands drop by up to h and lean toward -z. The lean reaches full size over
                    // the first fifth of the strand.
                    Vector3 t = c + V ((b - 1.5f) * r * .22f + .028f * Mathf.Sin (i), -u * h, -(.23f + .12f * r) * Mathf.Min (1f, u * 5f));
                    groups[i % 3].Leaf (t,
                        t + V (((i & 1) == 0 ? 1 : -1) * r * .28f, -r * .35f, -.051f), Vector3.up * r * .13f, .02f);
                }
            }
        }
        for (int q = 0; q < groups.Length; ++q) {
            // Each tint becomes its own mesh. UInt32 indices allow for the many beds times 58
            // blades.
            var g = groups[q]; var m = new Mesh { name = "Coastal garden", indexFormat = IndexFormat.UInt32 }; m.SetVertices (g.v); m.SetTriangles (g.t, 0); m.RecalculateNormals (); owned.Add (m);
            // _Cull 0 turns culling off, so single-sided leaves show from both sides.
            var fl = Stone (tint[q]); fl.SetFloat ("_Cull", 0f); fl.SetFloat ("_Smoothness", .28f); Place (m, fl, Vector3.zero, Vector3.one, Quaternion.identity);
        }
    }
}
}
