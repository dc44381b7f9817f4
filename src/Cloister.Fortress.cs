/*
 * Builds the cloister's stone gallery walls and the garden beside them procedurally, placing every
 * piece through calls such as Box, Dress, Round, Place and Leaf instead of keeping references to
 * it. Fortress lays out an 8-bay by 6-storey grid for one wall. Only the first four bays' lowest
 * three storeys get full window bays; these call GateRose or Lancet for tracery, add ChainSwag on
 * hot walls, and add pennons and point lights. Garden feeds ten shared Leaves buckets through its
 * local Bush helper and through direct Leaf calls, then passes them with the colour list to
 * FinishPlantings on both of its exits. The mood flags hot, classic, tidal and arcane choose the
 * materials and decide which members exist at all. Every layout depends on the order in which the
 * shared random is drawn.
 */
using UnityEngine;
namespace Valrerex
{
    // A courtyard seen across the long garden. It is a stage backdrop, viewed
    // through atmosphere, colour, scale and movement rather than reading tools.
    public sealed partial class Cloister : MonoBehaviour
    {
        // One weathered sandstone gallery wall with a clear upper central
        // window. The opposite end wall receives only a tall window. Both the
        // cheap early set and the mature classic set share this structure.
        void Fortress(int side, bool hot, bool classic = false)
        {
            // Hot walls swap both accents: trim becomes edge and piping becomes iron, otherwise
            // cap and brass. Every later trim and piping reference in this wall follows this
            // choice.
            Material trim = hot ? edge : cap, piping = hot ? iron : brass;
            // The order of the ternaries sets priority: tidal beats arcane, which beats hot. A
            // tidal hot wall still gets pearl glass, and the orange hot metal appears only when
            // neither tidal nor arcane is set.
            Material glass = tidal ? pearl : arcane ? glasswork
                : hot ? Forge.Metal("FE4907", 0, 2.6f) : Forge.Metal("FFBF60", 0, 1.35f);
            // The classic positive-side test comes first, so that wall's rose colour overrides
            // tidal, arcane and hot alike. The same condition picks faction 1 for its banners
            // further down.
            Material rose = classic && side > 0 ? Forge.Metal("982B29", 0.1f, 0.5f)
                : tidal ? verdigris : arcane ? Forge.Metal("7044FF", 0.15f, 2f)
                : hot ? ember : Forge.Metal("3972A7", 0.1f, 0.55f);
            // Long side and end walls.
            Box(ash, side * 44, 23f, 9.1f, 88, 52, 5);
            // Eight 7 m bays: alternating voussoirs and a lower clear window,
            // carrying an unbroken stratum course above both.
            for (int b = 0; b < 8; b++)
            {
                // Runs twice per wall, just before bay 2 and just before bay 4 begin. It therefore
                // follows the pieces of bays 0–1 and then those of bays 2–3, and moving it changes
                // which bays fall in each group.
                if (b == 2 || b == 4) BakeGroups();   // hide openings from the nave
                // Bay centres sit 7 m apart starting at 3.5 m, from side × 3.5 for bay 0 to side ×
                // 52.5 for bay 7, so the sign of side mirrors the whole wall.
                float x = side * (3.5f + 7 * b);
                for (int l = 0; l < 6; l++)
                {
                    // Storeys are 5.4 m apart, from 0 at l = 0 to 27 at l = 5.
                    float y = l * 5.4f;
                    // Only bays 0–3 on storeys 0–2, twelve of the 48 cells, get the full window
                    // treatment. The rest get the three-pane pattern and then skip everything
                    // after it through continue, including the piers, banners and lanterns.
                    bool lead = b < 4 && l < 3;
                    if (!lead)
                    {
                        // Interlocking modern skylight traceries, all deliberately
                        // restrained and short of foreground grid-like texture.
                        Box(cut, x, y + 3.9f, 6.38f, 7f, 0.31f, 0.66f);
                        Box(ash, x + side * 3.46f, y + 2, 6f, 0.88f, 5.45f, 1.4f);
                        // Three narrow panes per cell, at −1.45, 0 and +1.45 m from the bay
                        // centre, each with a shadow frame set slightly deeper than its glass.
                        for (int i = -1; i <= 1; i++)
                        {
                            Box(shadow, x + i * 1.45f, y + 1.9f, 6.54f, 0.91f, 2.55f, 0.22f);
                            Box(glass, x + i * 1.45f, y + 1.9f, 6.38f, 0.19f, 1.91f, 0.04f);
                        }
                        continue;
                    }
                    // Bay 0 stands at 6.03 instead of 6.48. Every later depth in the cell is an
                    // offset from win, so the whole bay moves with it.
                    float win = b == 0 ? 6.03f : 6.48f;   // end-wall lancet recesses
                    Box(shadow, x, y + 1.51f, win + 0.22f, 7, 5.42f, 0.4f);   // embrasure
                    // Stone voussoir, byzantine keystones and colour-banded rings.
                    for (int row = 0; row < 12; row++)
                    {
                        // Each of the 12 courses is filled left to right across the 7 m bay. Even
                        // rows open with a 0.7 m half block so that joints stagger. Row 0 lays
                        // 0.7, 1.4, 1.4, 1.4, 1.4 and a clamped 0.7, while odd rows lay five 1.4 m
                        // blocks.
                        float c = -3.5f;
                        // The 3.499 bound absorbs float drift from repeatedly adding 1.4, so the
                        // loop ends at the right edge instead of emitting a sliver. The Min on the
                        // next line also clips the last block to the remaining width.
                        while (c < 3.499f)
                        {
                            // The exact c == -3.5f comparison holds only because it tests the
                            // freshly assigned starting value.
                            float wide = Mathf.Min(3.5f - c, row % 2 == 0 && c == -3.5f ? 0.7f : 1.4f);
                            // Cell b0 l0 gets no blockwork at all. Its corbels below are thinned
                            // and its tracery is skipped.
                            if (b != 0 || l != 0)
                            {
                                // random.Next(5) yields 0–4, so blocks needs at least five
                                // entries.
                                Material b2 = blocks[random.Next(5)];
                                // Depth varies by up to 0.04 per block, so the face is not flat.
                                // The 0.012 width gap and the 0.009 height gap (0.441 blocks on a
                                // 0.45 pitch) leave visible joints.
                                float d = 0.17f + Between(0, 0.04f);
                                // The four lowest cells, bays 0–1 on storeys 0–1, use Dress
                                // instead of Box. The same condition gates GalleryDetail and the
                                // lanterns below.
                                if (b < 2 && l < 2) Dress(b2, x + c + wide / 2, y - 0.96f + 0.45f * row, win, wide - 0.012f, 0.441f, d);
                                else Box(b2, x + c + wide / 2, y - 0.96f + 0.45f * row, win, wide - 0.012f, 0.441f, d);
                            }
                            c += wide;
                        }
                    }
                    // Sits 3.78 m above the storey floor. The sill, grille, coping, chain swag and
                    // lantern are all placed relative to this value.
                    float sill = y + 3.78f;
                    // Lower-level panes: a painted Quraanic panel and a geometric
                    // lead grille each stand beside the aisle, below the colour
                    // windows. They never enter passage, base or crossing spaces.
                    if (b < 2 && l < 2) GalleryDetail(x, sill, win, hot);
                    // Shallow supporting stepped-in stone piers; one simple sill.
                    for (int f = -3; f <= 3; f++)
                    {
                        float px = x + f * 0.85f;
                        // In cell b0 l0 the three central corbels (f = −1, 0, 1) are dropped,
                        // leaving four of seven.
                        if (!(b == 0 && l == 0 && Mathf.Abs(f) < 2))
                        {
                            Dress(cut, px, sill - 0.35f, win - 0.18f, 0.29f, 0.51f, 0.42f);
                            Dress(trim, px, sill - 0.17f, win - 0.33f, 0.39f, 0.21f, 0.7f);
                        }
                    }
                    Dress(cut, x, sill, win - 0.32f, 7, 0.23f, 0.89f);
                    Box(piping, x, sill + 0.09f, win - 0.78f, 7, 0.034f, 0.036f);
                    // One plain rolled coping: a tapered stone lip, no hung bead
                    // course or crown trim.
                    Dress(trim, x, sill + 0.6f, win - 0.65f, 6.98f, 0.089f, 0.18f);

                    // Necessary forged grille, with spark-finials on Fire days.
                    for (int f = -10; f <= 10; f++)
                    {
                        // 21 bars at 0.32 m spacing span ±3.2 m, just inside the 7 m bay.
                        float px = x + f * 0.32f;
                        if (hot)
                        {
                            Box(iron, px, sill + 0.33f, win - 0.65f, 0.055f, 0.49f, 0.07f);
                            Round(Forge.Spike, piping, px, sill + 0.73f, win - 0.65f, 0.14f, 0.28f, 0.14f);
                        }
                        else Round(Shaft, cut, px, sill + 0.33f, win - 0.65f, 0.135f, 0.48f, 0.135f);
                    }

                    // West end: one clear taller-leaning gate rose. Later and
                    // mature walls add the classic three-lancet triad below.
                    if (!(b == 0 && l == 0))
                    {
                        // Cell b0 l1 gets the rose. Every other full cell except b0 l0 gets three
                        // lancets 1.68 m apart, and only the centre one (t = 0) is tall.
                        if (b == 0 && l == 1) GateRose(x, y + 1.34f, win - 0.12f, hot,
                            glass, rose, trim);
                        else for (int t = -1; t <= 1; t++)
                            Lancet(x + t * 1.68f, y + 0.14f, win - 0.12f, hot,
                                glass, rose, trim, t == 0);
                    }

                    // Stone pier between bays with paired shafts and capitals.
                    float px2 = x + side * 3.5f;
                    // px2 lies on the boundary with the next bay, so each full cell contributes
                    // the pier on its outer side.
                    Box(ash, px2, y + 1.55f, 6.06f, 1.48f, 5.4f, 1.52f);
                    // Ten 0.54 m courses. The (r + b) % 5 index shifts the block sequence by one
                    // per bay, so neighbouring piers do not repeat the same stones.
                    for (int r = 0; r < 10; r++)
                        Dress(blocks[(r + b) % 5], px2, y - 0.87f + r * 0.54f, 5.36f, 1.52f, 0.534f, 0.38f);
                    // The two values are used as x offsets either side of the pier centre, giving
                    // the paired shafts.
                    foreach (float fy in new float[] { -0.64f, 0.64f })
                        if (hot) Box(iron, px2 + fy, y + 1.6f, 5.13f, 0.16f, 5.39f, 0.17f);
                        else Round(Shaft, cut, px2 + fy, y + 1.6f, 5.13f, 0.26f, 5.39f, 0.26f);
                    // wide abacus and clear pier capital in place of a lantern cluster
                    foreach (float cy in new float[] { -0.72f, 3.44f, 3.78f })
                    {
                        // Three bands, one near the pier foot and two close together near its
                        // head, each carrying a thin brass strip.
                        Dress(trim, px2, y + cy, 5.85f, 1.83f, 0.19f, 1.77f);
                        Box(brass, px2, y + cy + 0.085f, 4.96f, 1.8f, 0.032f, 0.03f);
                    }
                    // Banners hung from the piers of the first lower bays.
                    if (b < 3 && l < 2)
                    {
                        // armY is a fixed value passed straight to Pennon; it is not offset by y
                        // or win like the other coordinates.
                        float pennonX = px2, pennonY = y + 3.19f, armY = 4.94f;
                        // Faction 1 goes to hot walls or to the classic positive-side wall,
                        // matching the red rose chosen above; every other wall gets 0. This block
                        // runs for bays 0–2 on storeys 0–1, six banners per wall.
                        int faction = hot ? 1 : classic && side > 0 ? 1 : 0;
                        Pennon(pennonX, pennonY, armY, faction, 0.92f, 2.65f, classic);
                        // gilt arm from the pier, close under the wall outside
                        // the bay glow so the banner reads against deep stone.
                        Box(piping, px2, y + 3.23f, 5.06f, 0.11f, 0.14f, 0.42f);
                    }
                    // On hot walls every full cell of storeys 0–1 gets a swag, which makes eight
                    // per wall across bays 0–3.
                    if (hot && l < 2)
                    {
                        ChainSwag(x, sill + 0.23f, win - 0.85f);
                    }

                    // Hanging lantern in the lower bays, lit with coloured glow.
                    if (b < 2 && l < 2)
                    {
                        // Lanterns appear only in bays 0–1 on storeys 0–1, so each wall adds four
                        // point lights.
                        Transform lantern = Forge.Node("Gallery lantern", transform);
                        lantern.position = V(x, sill + 0.8f, win - 1.02f);
                        Light lamp = lantern.gameObject.AddComponent<Light>();
                        lamp.type = LightType.Point;
                        // Colour and intensity test the flags in different orders: arcane wins the
                        // colour, but hot wins the intensity. An arcane hot wall therefore gets a
                        // violet light at 4.8.
                        lamp.color = Forge.Hex(arcane ? "AF78FF" : hot ? "FF550E" : "FFBE72");
                        lamp.range = 4.2f;
                        lamp.intensity = hot ? 4.8f : arcane ? 0.72f : 1.9f;
                        lantern.gameObject.AddComponent<KeepAccent>();
                        Box(iron, x, sill + 0.65f, win - 0.85f, 0.26f, 0.15f, 0.42f);
                        Round(Forge.Disc, glass, x, sill + 0.85f, win - 1f, 0.18f, 0.34f, 0.18f);
                        foreach (float oy in new float[] { 0.69f, 1.02f })
                            Round(Forge.Disc, brass, x, sill + oy, win - 1f, 0.28f, 0.043f, 0.28f);
                        // Six vertical rods at 60° steps (v × 180 / 3 degrees) on a 0.11 m circle
                        // around the lantern glass.
                        for (int v = 0; v < 6; v++)
                            Box(piping, x + 0.11f * Mathf.Cos(v * 180f / 3f * Mathf.Deg2Rad),
                                sill + 0.85f, win - 1f + 0.11f * Mathf.Sin(v * 180f / 3f * Mathf.Deg2Rad), 0.019f, 0.35f, 0.019f);
                        Round(Forge.Gem, brass, x, sill + 1.24f, win - 1f, 0.066f, 0.12f, 0.066f);
                        Round(Forge.Spike, piping, x, sill + 1.13f, win - 1f, 0.32f, 0.21f, 0.32f);
                    }
                }
            }
            // Base course on the negative side only: an iron band with brass
            // strips and a column of diamond bosses.
            if (side < 0)
            {
                // Built only when side is negative, and always at x = 0 whatever the wall's
                // extent.
                Box(iron, 0f, 21f, 5.98f, 0.63f, 35f, 1.12f);
                foreach (float oy in new[] { -0.27f, 0.27f })
                    Box(brass, oy, 21f, 5.4f, 0.045f, 35, 0.07f);
                for (int d = 0; d < 6; d++)
                {
                    // Six boss groups at 3.8 + 5.4·d (3.8, 9.2 … 30.8), one per storey pitch. The
                    // trailing 45 turns the square pieces into diamonds.
                    float oy = 3.8f + d * 5.4f;
                    Box(brass, 0f, oy, 5.78f, 0.84f, 0.13f, 1.36f);
                    Box(iron, 0f, oy + 0.43f, 5.14f, 0.52f, 0.52f, 0.15f, 45);
                    Box(brass, 0f, oy + 0.43f, 5.04f, 0.32f, 0.32f, 0.08f, 45);
                }
            }
        }

        // Multi-celled tracery after the fixed rose-window architecture: a raised
        // rosette, 48 thin lead astils and colour settings radiating outward, a
        // miniature arched centre, petals, beads, stone cusps and small finials.
        // Fire days replace restrictive leading with soft copper-iron storm laces.
        void GateRose(float x, float y, float z, bool hot,
            Material glass, Material jewel, Material rim)
        {
            Material piping = hot ? iron : brass;
            // 48 rays, 7.5° apart. Every fourth ray (12 rays, 30° apart) gets glass, a cap cusp
            // and the extra bar and bead loop. Every twelfth ray (0°, 90°, 180° and 270°) gets a
            // longer 0.37 cusp.
            for (int ray = 0; ray < 48; ray++)
            {
                float angle = ray * 2 * Mathf.PI / 48;
                float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                // along − 90 is passed as the angle of every radial piece, so all members of one
                // ray share the same turn.
                float along = angle * Mathf.Rad2Deg;
                Box(shadow, x + 0.55f * c, y + 0.55f * s, z,
                    0.154f, 1.16f, 0.16f, along - 90);
                // Arcane uses glasswork for every pane. Otherwise every fourth ray is glass and
                // the rest are jewel.
                Box(arcane ? glasswork : ray % 4 == 0 ? glass : jewel,
                    x + 0.62f * c, y + 0.62f * s, z - 0.099f,
                    0.131f, 0.78f, 0.04f, along - 90);
                Box(ray % 4 == 0 ? cap : rim, x + 1.15f * c, y + 1.15f * s,
                    z - 0.16f, 0.151f, ray % 12 == 0 ? 0.37f : 0.24f, 0.39f, along - 90);
                // Three lead rings. The width 0.14·r grows with radius because each ray's share of
                // the circumference is 2πr/48 ≈ 0.131·r, so neighbouring segments overlap slightly
                // and the ring closes.
                foreach (float r in new float[] { 0.28f, 0.92f, 1.035f })
                    Box(piping, x + r * c, y + r * s, z - 0.25f,
                        0.14f * r, 0.036f, 0.058f, along - 90);
                if (ray % 4 == 0)
                {
                    Box(piping, x + 0.65f * c, y + 0.65f * s, z - 0.22f,
                        0.056f, 0.79f, 0.082f, along - 90);
                    if (hot)
                        Box(iron, x + 0.74f * c, y + 0.74f * s, z - 0.24f,
                            0.12f, 0.55f, 0.1f, along - 67);
                    else for (int bead = 0; bead < 14; bead++)
                    {
                        float b = bead * 2 * Mathf.PI / 14;
                        // Fourteen beads trace an ellipse centred 0.62 out along the ray, with a
                        // half-axis of 0.28 along it and 0.145 across it. The next line rotates
                        // each point into the ray's frame using c and s.
                        float r = 0.62f + 0.28f * Mathf.Cos(b);
                        float o = 0.145f * Mathf.Sin(b);
                        // The Atan2 term is the ellipse tangent, taken from the derivative of
                        // (0.28 cos b, 0.145 sin b). At b = 0 it gives 90°, so the bead at the
                        // outer tip (radius 0.9) lies across the ray.
                        Box(brass, x + r * c - o * s, y + r * s + o * c, z - 0.23f,
                            0.135f, 0.028f, 0.04f,
                            along + Mathf.Atan2(0.145f * Mathf.Cos(b),
                                -0.28f * Mathf.Sin(b)) * Mathf.Rad2Deg);
                    }
                }
            }
            Box(piping, x, y, z - 0.26f, 0.43f, 0.43f, 0.12f, 45);     // rose boss
            Box(glass, x, y, z - 0.34f, 0.3f, 0.3f, 0.06f, 45);        // central setting
            // Two short flanking lancets sit 2.12 m to either side of the rose centre and 1.23 m
            // below it.
            foreach (float side in new float[] { -1, 1 })              // small stone lancets beside the upper wheel
                Lancet(x + side * 2.12f, y - 1.23f, z, hot, glass, jewel, rim, false);
        }

        // Clear gothic lancet with hiding verticals, lead cames, fitted glass
        // ribs, an inner arch, carved tips and a small capping gem. Every
        // foreground member has a mullion/baton/cusp/petal motivation.
        void Lancet(float x, float y, float z, bool hot,
            Material glass, Material jewel, Material rim, bool tall)
        {
            float height = tall ? 2.16f : 1.77f;
            Box(shadow, x, y + height / 2, z, 0.99f, height, 0.14f);
            Dress(rim, x, y, z - 0.15f, 1.43f, 0.16f, 0.43f);
            // fitted stained panes between lead verticals
            for (int i = -2; i <= 2; i++)
            {
                // The pane heads form a pointed profile. The extra height 0.39·√(1 − (0.36i)²)
                // gives +0.39 at i = 0, about +0.364 at ±1 and about +0.271 at ±2. Because 0.36 ×
                // 2 < 1, the root stays real.
                float px = x + i * 0.161f, h = height + 0.39f *
                    Mathf.Sqrt(1 - Mathf.Pow(i * 0.36f, 2));
                // In C#, −1 % 2 is −1, so i = −2, 0 and 2 are glass and ±1 are jewel.
                Box(arcane ? glasswork : i % 2 == 0 ? glass : jewel, px,
                    y + h / 2, z - 0.084f, 0.134f, h - 0.16f, 0.025f);
                // Hot lancets get an iron upright on each pane. Others get six brass diamonds at
                // 0.27 m pitch, and arcane lancets that are not hot get neither.
                if (hot) Box(iron, px, y + height / 2, z - 0.15f, 0.048f, height, 0.06f);
                else if (!arcane) for (int r = 0; r < 6; r++)
                    Box(brass, px, y + 0.25f + r * 0.27f, z - 0.107f, 0.105f, 0.105f, 0.017f, 45);
            }
            // The fourth came lies exactly at height, the springing line of the arch.
            for (int h = 1; h <= 4; h++)                              // Perpendicular Gothic cames
                Box(iron, x, y + h * height / 4, z - 0.16f, 0.99f, 0.042f, 0.053f);
            foreach (float side in new float[] { -1, 1 })             // hiding verticals
            {
                Round(Shaft, rim, x + side * 0.56f, y + height / 2, z - 0.17f, 0.22f, height, 0.29f);
                Dress(rim, x + side * 0.56f, y + height, z - 0.16f, 0.34f, 0.14f, 0.39f);
            }
            for (int i = 0; i < 19; i++)   // inner thin stone depth-arch
            {
                // 19 voussoirs over a half circle, with centres at (i + 0.5)·π/19. For i = 9 the
                // angle is π/2, the crown, which is why that piece gets cap and the longer 0.34
                // size.
                float angle = (i + 0.5f) * Mathf.PI / 19, c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                Box(shadow, x + 0.24f * c, y + height + 0.24f * s, z, 0.094f, 0.53f, 0.14f, angle * Mathf.Rad2Deg - 90);
                Box(i == 9 ? cap : rim, x + 0.573f * c, y + height + 0.573f * s, z - 0.13f, 0.096f,
                    i == 9 ? 0.34f : 0.23f, 0.33f, angle * Mathf.Rad2Deg - 90);
                Box(brass, x + 0.465f * c, y + height + 0.465f * s, z - 0.306f, 0.078f, 0.021f, 0.028f, angle * Mathf.Rad2Deg - 90);
            }
            // The finial sits 0.67 above the springing, clear of the 0.573 arch radius.
            Box(rim, x, y + height + 0.67f, z - 0.28f, 0.17f, 0.17f, 0.13f, 45);
            Box(jewel, x, y + height + 0.67f, z - 0.36f, 0.087f, 0.087f, 0.033f, 45);
        }

        // A forged chain swag: alternating open links, gently bitten.
        // Hung only on hot days.
        void ChainSwag(float x, float y, float z)
        {
            // 41 points at t = i/20 from −1 to 1, spanning ±2.81 m. The curve hangs 0.65 below y
            // at the centre and rises to 0.07 below it at the ends.
            for (int i = -20; i <= 20; i++)
            {
                float t = i / 20f, px = x + t * 2.81f;
                float py = y - 0.65f + 0.58f * t * t;
                // The parabola's slope is 2·0.58·t / 2.81 ≈ 0.413·t, so ang is the chain's tangent
                // angle at each point.
                float ang = Mathf.Atan(0.413f * t);
                // In C#, i % 2 is −1 for negative odd i, so the test holds on both halves. Odd i
                // become straight bars and even i, including the centre and both ends, become oval
                // rings: 20 bars and 21 rings.
                if (i % 2 != 0) Box(iron, px, py, z, 0.224f, 0.045f, 0.1f, ang * Mathf.Rad2Deg);
                else for (int k = 0; k < 8; k++)
                {
                    // Each ring is eight segments on a 0.099 × 0.054 ellipse, rotated by ang. The
                    // Atan2 term turns each segment along the ellipse before the chain's tilt is
                    // added.
                    float a = k * Mathf.PI / 4, rx = 0.099f * Mathf.Cos(a), ry = 0.054f * Mathf.Sin(a);
                    Box(iron, px + rx * Mathf.Cos(ang) - ry * Mathf.Sin(ang),
                        py + rx * Mathf.Sin(ang) + ry * Mathf.Cos(ang), z,
                        0.086f, 0.029f, 0.03f, (ang + Mathf.Atan2(
                            0.054f * Mathf.Cos(a), -0.099f * Mathf.Sin(a))) * Mathf.Rad2Deg);
                }
            }
        }

        // The garden beside the cloister: lawn, shrubs, a stepped path, fountains
        // and trees; the woodland variant plants a wooded slope instead.
        void Garden(int s, bool woodland = false)
        {
            // Rad(a + 1.57) is used throughout as the direction a quarter turn from Rad(a), which
            // gives each leaf its width vector.
            Vector3 Rad(float a) { return V(Mathf.Cos(a), 0, Mathf.Sin(a)); }
            // One readable botanical language: flowing atmosphere grass, layered
            // round/fern ground cover, and English laurel-family crowns. The
            // distinct colour families tone-map into lawn, moss, woodland, river,
            // blossom, plum, citron and orange rather than one lime-ochre patch.
            Leaves[] foliage = new Leaves[10];
            // Buckets 0–4 take greens, 5, 7 and 8 take petals, 6 takes flower centres and 9 takes
            // stems. kinds also holds ten colour codes, and both arrays go to FinishPlantings
            // together.
            for (int i = 0; i < 10; i++) foliage[i] = new Leaves();
            void Bush(Vector3 centre, float r, int count, bool bloom)
            {
                // round/fern ground cover, top-weighted: a great low drift of
                // evergreen hemispheres before plain path and fountain.
                for (int i = 0; i < count; i++)
                {
                    // 2.39996 rad is the golden angle (about 137.5°), which spreads successive
                    // leaves evenly around the centre. heightJ sets both how far a leaf reaches
                    // and how high it rises.
                    float a = i * 2.39996f + Between(-0.18f, 0.18f), heightJ = Between(0.12f, 1);
                    Vector3 root = centre + Rad(a) * r * heightJ * 0.32f;
                    // Outer leaves sit low and inner ones high. Without jitter, heightJ = 1 rises
                    // 0.2·r and heightJ = 0.12 rises about 0.87·r, which gives a dome.
                    Vector3 tip = centre + r * (Rad(a) * heightJ
                        + Vector3.up * (0.2f + 0.76f * (1 - heightJ) + Between(-0.14f, 0.23f)));
                    // The bucket comes from the leaf's rise: rise/r × 4, truncated, then shifted
                    // by −1 to +1 and clamped to 0–4. For example, heightJ 0.5 with no jitter
                    // rises 0.58·r, giving 2.32, then 2, then a bucket from 1 to 3.
                    foliage[Mathf.Clamp((int)(((tip.y - centre.y) / r) * 4)
                        + random.Next(-1, 2), 0, 4)]
                        .Leaf(root, tip, Rad(a + 1.57f) * r * Between(0.05f, 0.175f), r * 0.14f);
                }
                if (!bloom) return;
                // Less flower, deliberately: each blooming bush takes one of
                // three petal colours.
                int flowerColour = random.Next(4) == 0 ? 7 : random.Next(5) == 0 ? 8 : 5;
                for (int f = 0; f < 7; f++)
                {
                    float a = f * 2.4f, height = Between(0.12f, 0.77f), petal = Between(0.032f, 0.076f);
                    // Buds further out sit lower: a height of 0.12 puts a bud 1.11·r up, while
                    // 0.77 puts it about 0.70·r up.
                    Vector3 bud = centre + r * (Rad(a) * height + Vector3.up * (1.18f - height * 0.62f));
                    foliage[9].Leaf(centre, bud, Rad(a + 1.57f) * 0.009f, 0);
                    // Six petals at 60° steps around each bud, each tilted upward by 0.44 of its
                    // length.
                    for (int p = 0; p < 6; p++)
                    {
                        float ap = a + p * Mathf.PI / 3;
                        foliage[flowerColour].Leaf(bud, bud + Rad(ap) * petal + Vector3.up * petal * 0.44f,
                            Rad(ap + 1.57f) * petal * 0.4f, -petal * 0.07f);
                    }
                    foliage[6].Leaf(bud, bud + Vector3.up * 0.024f + Vector3.forward * 0.016f,
                        Vector3.right * petal * 0.33f, 0.007f);
                }
            }
            string[] kinds = { "243D22", "37572B", "648037", "92A943", "B4B950",
                "FFEDCD", "FFB622", "6580EB", "DB6745", "45602B" };
            // Up to 95 flowing ground-cover tufts between the two low columnar rows.
            // Clusters are clear of the path, basin and the interior column bases.
            for (int i = 0; i < 95; i++)
            {
                float x = Between(8.68f, 11.36f), z = Between(-3.65f, 5.6f);
                // Outside woodland, tufts falling at z 0.7–4.35 with x below 10.95 are dropped.
                // The indices divisible by three bloom.
                if (!woodland && z > 0.7f && z < 4.35f && x < 10.95f) continue;
                Bush(V(s * x, 0.015f, z), Between(0.19f, 0.64f), 70, i % 3 == 0);
            }
            // 6,250 long readable blades of grass, confined to the clear lawn
            // bays and rising from ground to atmospheric tip.
            for (int i = 0; i < 1250; i++)
            {
                Vector3 root = V(s * Between(8.61f, 11.42f), -0.035f,
                    Between(-3.65f, 5.6f));
                float len = Between(0.09f, 0.38f);
                // Each of the 1250 roots sends five blades in independent directions into green
                // buckets 0–4.
                for (int b = 0; b < 5; b++)
                {
                    float a = Between(0, 6.28f);
                    foliage[random.Next(5)].Leaf(root, root + Rad(a)
                        * len * 0.61f + Vector3.up * len, Rad(a + 1.57f) * 0.018f,
                        len * 0.16f);
                }
            }
            // The same mesh serves the woodland rows and, in the plain garden, the nearer trees of
            // the deep landscape.
            Mesh gardenTree = Resources.Load<GameObject>("Courtyard/GroveTree")
                .GetComponentInChildren<MeshFilter>().sharedMesh;
            if (woodland)
            {
                // Trees stand in loose rows across the sloping ground, with
                // drifts of low scrub between them.
                for (int clump = 0; clump < 21; clump++)
                {
                    // Three columns at 10.1, 12.55 and 15.0 and seven rows from z 4.3 down to
                    // about −11.7, each jittered.
                    float tx = 10.1f + (clump % 3) * 2.45f + Between(-0.4f, 0.4f);
                    float tz = 4.3f - (clump / 3) * 2.67f + Between(-0.5f, 0.5f);
                    float ground = CourtWoodland.GardenHeight(tx, tz);
                    // Height shrinks only for negative z: at tz = −10 the factor is 1 − 0.55 =
                    // 0.45, while any positive z keeps it at 1.
                    Tree(s * tx, ground - 0.13f, tz, Between(3.1f, 5.3f)
                        * Mathf.Clamp01(1 + Mathf.Min(0, tz) * 0.055f),
                        Between(-180f, 180f));
                }
                for (int drift = 0; drift < 320; drift++)
                {
                    float x = Between(9.1f, 16.3f), z = Between(-19f, 5.1f);
                    Bush(V(s * x, CourtWoodland.GardenHeight(x, z), z),
                        Between(0.24f, 1.18f), 64, drift % 5 == 0);
                }
                // The grove tree mesh is instanced through its own copy of the
                // bark material; rotation and scale remain generated.
                Material woodTrunk = new Material(Resources.Load<Material>("Surfaces/Tree"))
                    { enableInstancing = true };
                // Kept in finishes, like the garden material made later in the plain branch.
                finishes.Add(woodTrunk);
                // Bottom-centre of the mesh bounds: the centre lowered by half the height.
                Vector3 woodTrunkRoot = gardenTree.bounds.center
                    - Vector3.up * gardenTree.bounds.extents.y;
                // Eight columns 2.65 m apart from x 16.7 and six rows 3.3 m apart from z 3.6,
                // giving 48 trees. Every sixth tree gets a blooming bush.
                for (int tree = 0; tree < 48; tree++)
                {
                    float tx = 16.7f + (tree % 8) * 2.65f + Between(-0.78f, 0.78f);
                    float tz = 3.6f - (tree / 8) * 3.3f + Between(-1f, 1f);
                    Vector3 p = V(s * tx, CourtWoodland.GardenHeight(tx, tz) - 0.12f, tz);
                    Quaternion q = Quaternion.Euler(0, Between(0, 360), 0);
                    float targetHeight = Between(3.3f, 6.4f)
                        * Mathf.Clamp01(1 + Mathf.Min(0, tz) * 0.043f);
                    // A uniform scale fits the mesh height to targetHeight: a mesh 10 m tall with
                    // a target of 5 gets 0.5.
                    Vector3 treeScale = Vector3.one * (targetHeight
                        / gardenTree.bounds.size.y);
                    // The position is p minus the rotated, scaled root offset, which puts the
                    // mesh's bottom-centre at p only when the instance carries rotation q. The
                    // rotation assigned next must therefore stay the same q.
                    Transform instance = Forge.Part(transform, "Courtyard woodland", gardenTree,
                        p - q * Vector3.Scale(woodTrunkRoot, treeScale),
                        treeScale, woodTrunk);
                    instance.rotation = q;
                    Bush(p, Between(0.7f, 1.6f), 70, tree % 6 == 0);
                }
                // Both exits of Garden end with this call. The woodland branch returns here and
                // skips the steps, fountains and plantings below.
                FinishPlantings(foliage, kinds);
                return;
            }
            Material dark = Stone("345128"), ochre = Stone("59633F");
            // 52 elevated, combed, gently folded sandstone steps — referentially
            // equal to the plain path's flint. Residual airspace is packed dense
            // stone, not a line of separate bricks.
            for (int step = 0; step < 52; step++)
            {
                // 52 steps 0.5 m apart, from z 5.75 to −19.75. by takes the negated Descent so
                // that every tread follows the slope.
                float bz = 5.75f - step * 0.5f;
                // follows the descent
                float by = -Descent(bz);
                // Only steps with bz below −4, from step 20 on, tilt by −16.699° about x; the
                // earlier steps stay level.
                Quaternion stepSlope = Quaternion.Euler(bz < -4f ? -16.699f : 0, 0, 0);
                // a grounded stone-land landing, then the run of overlapping
                // treads in referentially equal flint tones.
                Place(Forge.Block, ash,
                    V(s * 12.68f, by - 0.14f, bz), V(2.18f, .22f, .54f), stepSlope);
                // Six treads 0.347 m apart. (step·7 + j·3) % 5 gives 0, 3, 1, 4, 2, 0 on step 0
                // and shifts by 2 on each step, so neighbouring treads differ in stone.
                for (int j = 0; j < 6; j++)
                    Place(Forge.Block, blocks[(step * 7 + j * 3) % 5],
                        V(s * (11.81f + j * .347f), by - .018f, bz),
                        V(.34f, .09f, .514f), stepSlope);
                // low walls and pedestrian throat band, with dark stone piers.
                foreach (float wx in new float[] { 11.51f, 13.85f })
                {
                    Place(Forge.Block, cap, V(s * wx, by + .012f, bz),
                        V(.15f, .15f, .53f), stepSlope);
                    // Piers appear where step % 12 is 3 to 11, leaving three bare steps in every
                    // twelve. The pedestals at step % 12 == 1 fall inside those gaps.
                    if (step % 12 >= 3)
                    {
                        // Piers stand 0.29 m outside each wall: 11.22 for the inner wall and 14.14
                        // for the outer.
                        float pier = wx + (wx < 12 ? -.29f : .29f);
                        Place(Forge.Block, dark,
                            V(s * pier, by + .18f, bz), V(.48f, .48f, .53f), stepSlope);
                        if (step < 33)   // a flecking of moss at each pier's foot
                            for (int m = 0; m < 4; m++)
                                Bush(V(s * (pier + Between(-0.21f, 0.21f)), by + 0.28f,
                                    bz + Between(-0.24f, 0.24f)), 0.26f, 36, m == 0 && step % 3 == 0);
                    }
                }
                Place(Forge.Block, cut, V(s * 15, by + .22f, bz),
                    V(.37f, .75f, .53f), stepSlope);
                Place(Forge.Block, cap, V(s * 15, by + .61f, bz),
                    V(.49f, .1f, .53f), stepSlope);
                // a low pedestal beside the path with a Hart on top.
                if (step % 12 == 1)
                {
                    // Pedestals stand on steps 1, 13, 25, 37 and 49, giving five Harts along the
                    // path.
                    Dress(ash, s * 15, by + .49f, bz, .82f, 1.16f, .83f);
                    Dress(cap, s * 15, by + 1.08f, bz, .93f, .14f, .93f);
                    Hart(s, V(s * 15, by + 1.14f, bz), 0.41f, false);
                }
                // green path: fragrant bushes along the upper steps.
                if (step < 36) Bush(V(s * 14.49f, by, bz), Between(.32f, .56f), 65, true);
            }
            // Deepest landscape of the room: two tree models, bushes and stone
            // mounds scattered across 15.9–29 m.
            Material garden_tree = new Material(Resources.Load<Material>("Surfaces/Tree")) { enableInstancing = true };
            // Its own instancing copy of the bark material, kept in finishes as in the woodland
            // branch.
            finishes.Add(garden_tree);
            Mesh distantTree = Resources.Load<GameObject>("Courtyard/DistantTree")
                .GetComponentInChildren<MeshFilter>().sharedMesh;
            for (int patch = 0; patch < 100; patch++)
            {
                float x = Between(15.9f, 29f), z = Between(-23f, 5f);
                float ground = CourtWoodland.GardenHeight(x, z);
                // The cap rises with z and with distance from x 16, and never falls below 2. At x
                // 16, z −10 it is 5.4 − 3.5 = 1.9, so the tree is 2 m tall. At x 25, z 0 it is
                // 8.28, so the drawn height usually wins.
                float targetHeight = Mathf.Min(Between(3.8f, 8.4f),
                    Mathf.Max(2.0f, 5.4f + 0.35f * z + 0.32f * (x - 16f)));
                // Near patches, with x below 21 and z above −12, use the grove mesh; all others
                // use the distant mesh.
                Mesh model = x < 21 && z > -12 ? gardenTree : distantTree;
                Bounds modelBounds = model.bounds;
                Quaternion q = Quaternion.Euler(0, Between(-170, 170), 0);
                Vector3 treeScale = Vector3.one * (targetHeight / modelBounds.size.y);
                // Bottom-centre of the bounds, the same anchor as woodTrunkRoot, so each base sits
                // 0.12 below the ground height.
                Vector3 treeRoot = V(modelBounds.center.x, modelBounds.min.y,
                    modelBounds.center.z);
                Forge.Part(transform, "Garden woodland", model,
                    V(s * x, ground - .12f, z) - q * Vector3.Scale(treeRoot,
                        treeScale), treeScale, garden_tree).rotation = q;
                Bush(V(s * x, ground, z), Between(.7f, 1.39f), 85, patch % 4 == 0);
                // Every patch also gets a stone mound, alternating between ochre and ash.
                Round(Forge.Gem, patch % 2 == 0 ? ochre : ash, s * x, ground, z,
                    Between(.6f, 1.8f), Between(.4f, 1.2f), Between(.7f, 1.5f));
            }
            // Foreground-right distance: a row of small trees down the slope, a
            // tapering hedge walk and a low street edging; all away from the path.
            for (int canopy = 0; canopy < 8; canopy++)
            {
                // Eight small trees 1.64 m apart, from z −1.4 to about −12.9. The first two are
                // 3.35 m tall and the rest 2.2 m, each turned 21° more than the last.
                float ex = Between(9.95f, 10.68f), zf = -1.4f - canopy * 1.64f;
                float ground = -Descent(zf);
                Tree(s * ex, ground - .18f, zf, canopy < 2 ? 3.35f : 2.2f, canopy * 21f);
                Bush(V(s * ex, ground, zf), .77f, 115, true);
            }
            for (int hedge = 0; hedge < 19; hedge++)
            {
                // wide is used as a height: −0.121 at hedge 0, falling 0.15 per 0.5 m step to
                // −2.821 at hedge 18, so the hedge steps down the slope.
                float zg = -4.705f - hedge * .5f, wide = .029f - (hedge + 1) * .15f;
                Bush(V(s * 8.53f, wide + .11f, zg), Between(.22f, .45f), 58, hedge % 2 == 0);
                for (int y = 0; y < 9; y++)
                {
                    Vector3 top = V(s * Between(7.86f, 8.12f), wide + .007f, zg + Between(-.21f, .21f));
                    // Nine sprigs per hedge unit, all pointing toward −s in x, drawn into green
                    // buckets 0–2.
                    foliage[random.Next(3)].Leaf(top, top + V(-s * .125f, .018f, .025f), Vector3.forward * .04f, .026f);
                }
            }
            for (int street = 0; street < 180; street++)
            {
                // 180 sprigs on a narrow 0.19 m strip running from z −3.9 to 3.7.
                Vector3 p = V(s * Between(8.02f, 8.21f), .032f, Between(-3.9f, 3.7f));
                foliage[random.Next(3)].Leaf(p, p + V(-s * Between(.02f, .15f), .019f, .056f), Vector3.forward * .041f, .031f);
            }
            foreach (int x1 in new int[] { -1, 1 })
            {
                // The offset x1·2.18 is added in the same direction whatever s is, so the two
                // fountains straddle s·3.49 at z 4.91.
                float x = s * 3.49f + x1 * 2.18f, z = 4.91f;
                Round(Shaft, cut, x, .74f, z, .49f, .51f, .49f);
                Round(Forge.Disc, brass, x, .91f, z, .52f, .055f, .52f);
                Round(Forge.Disc, cap, x, 1, z, .68f, .16f, .68f);
                for (int r = 0; r < 16; r++)
                {
                    // Sixteen small shafts at 22.5° steps on a 0.213 m ring around the basin stem.
                    float angle = r * Mathf.PI / 8;
                    Round(Shaft, cap, x + .213f * Mathf.Cos(angle), .77f, z + .213f * Mathf.Sin(angle), .051f, .27f, .051f);
                }
                Round(Forge.Disc, brass, x, 1.064f, z, .674f, .023f, .674f);
                // Centre planting: one flowering mass with five smaller
                // bushes around it.
                Bush(V(x, 1.07f, z), .41f, 130, true);
                // Five satellite bushes about 72° apart (1.256 rad) on a 0.19 m circle.
                for (int petalite = 0; petalite < 5; petalite++)
                    Bush(V(x, 1.11f, z) + Rad(petalite * 1.256f) * .19f,
                        .22f, 40, true);
            }
            for (int col = 0; col < 36; col++)   // cleared rose columns remain columnar, clear of the bosses
            {
                // Even columns fall in x 6.12–6.51 and odd ones in 7.51–7.86 (times s), all
                // hanging from 3.89 m at z 4.94.
                float x = s * (col % 2 == 0 ? Between(6.12f, 6.51f) : Between(7.51f, 7.86f));
                float z = 4.94f;
                Vector3 y = V(x, 3.89f, z);
                // Each link drops 0.095 m and sways by a sine of e. So 8–33 links hang 0.76–3.14
                // m, and the longest reach down to about 0.75 m above the ground.
                for (int b = random.Next(8, 34), e = 0; e < b; e++)   // 8-33 chained minor arches
                {
                    Vector3 branch = y + V(.046f * Mathf.Sin(e * .48f + col), -.095f, Between(-.014f, .012f));
                    foliage[0].Leaf(y, branch, Vector3.right * .022f, 0);
                    for (int f = -1; f <= 1; f += 2)
                    {
                        Vector3 en = branch + V(f * Between(.05f, .16f), -.045f, -.065f);
                        // Each link grows a stem in bucket 0 and a leaf to each side, f = −1 and
                        // +1, both starting from the previous point and drawn into buckets 0–3.
                        foliage[random.Next(4)].Leaf(y, en, V(.038f, f * .049f, 0), .043f);
                    }
                    y = branch;
                }
            }
            Tree(s * 11.53f, -.1f, 4.14f, 4.85f, 17);
            Tree(s * 11.24f, -.23f, .03f, 4.19f, 35);
            for (int basin = 0; basin < 62; basin++)   // winding planting down the slope
            {
                // 62 bushes 0.19 m apart, from z −0.23 to about −11.8. Sines and cosines of the
                // index swing x between 9.03 and 10.25 and size between 0.24 and 0.66.
                float bz = -.23f - basin * .19f;
                float radius = 9.03f + .61f * (1 + Mathf.Sin(basin * 2.4f));
                // follows the descent like the adjacent steps/walk
                Bush(V(s * radius, -Descent(bz), bz), .45f + .21f * Mathf.Cos(basin * 3.1f),
                    88, basin % 2 == 0);
            }
            for (int day = 0; day < 19; day++)   // flowering shrubs with drooping sprays
            {
                float gz = -3.72f + day * .49f;
                // A day % 5 of 2 to 4 keeps 11 of the 19 positions: 2–4, 7–9, 12–14, 17 and 18.
                if (day % 5 >= 2)
                {
                    Bush(V(s * 8.56f, .84f, gz), .36f + .12f * Mathf.Sin(day * 3), 82, true);
                    for (int light = 0; light < 12; light++)
                    {
                        float t = light / 11f;
                        // Spray leaves move inward 0.19 m over the first quarter of t, then hang
                        // straight while falling 0.31 ± 0.12 m over the full length.
                        Vector3 tip = V(s * (8.28f - .19f * Mathf.Min(1, t * 4)),
                            .98f - t * (.31f + .12f * Mathf.Cos(day)),
                            gz + .048f * Mathf.Sin(light));
                        foliage[light % 4].Leaf(tip, tip + V(-s * .064f, -.096f,
                            (light % 2 == 0 ? 1 : -1) * .12f), Vector3.up * .048f, .022f);
                    }
                }
            }
            // Flower crowns with small brass beads above the two fountain bowls.
            foreach (int side in new int[] { -1, 1 })
            {
                for (int i = 0; i < 26; i++)
                {
                    float angle = i * 2.4f;
                    // The square root keeps the 26 points evenly spread by area. Heights fall 0.56
                    // per metre of radius, which domes the crown.
                    float radius = .38f * Mathf.Sqrt(i / 26f);  // spiral spreading outward from the centre
                    Vector3 p = V(s * 3.49f + side * 2.18f + radius * Mathf.Cos(angle),
                        1.52f - radius * .56f, 4.91f + radius * Mathf.Sin(angle));
                    for (int t = 0; t < 5; t++)
                    {
                        float tAngle = angle + t * 1.257f;
                        // Five petals about 72° apart. Every third point uses bucket 5 and the
                        // rest use bucket 7.
                        foliage[i % 3 == 0 ? 5 : 7].Leaf(p, p + Rad(tAngle) * .078f + Vector3.up * .033f,
                            Rad(tAngle + 1.57f) * .039f, .011f);
                    }
                    Round(Forge.Gem, brass, p.x, p.y + .018f, p.z, .035f, .033f, .035f);
                }
            }
            FinishPlantings(foliage, kinds);
        }
    }
}
