/*
 * Builds and then keeps up to date the rendered battle board. Build is called once with a Battle
 * and sets up the camera, lights, fog, post-processing, eight stone materials, the slab meshes,
 * the backdrop and the cursor, then paints every tile from the battle's owners. After that, owner
 * and element changes go through Paint, SyncTerritory, PaintCapture and SetSurface. These keep
 * displayed and glyphs in step with the battle and bump edgeRevision and SurfaceRevision. Each
 * LateUpdate redraws the guidance marks into four reusable Etching meshes, rebuilding each one
 * only when its inputs change, and repaves every tile when the battle's trait revision moves.
 * Tiles are indexed column + 14 * row, and Point and Pick convert between that index and world
 * positions on the y = 0.13 plane.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Valrerex
{
    // Battle stage: a 14x7 courtyard of limestone slabs tinted by owner, with guidance
    // marks engraved as flat meshes just above the stone.
    public sealed class Arena : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Build, either the scene's main camera or a newly created one, so Frame and
        /// Pick must not run before Build.
        /// </summary>
        public Camera View { get; private set; }
        internal BattleCamera Controls { get; private set; }
        Material engraving;
        Etching frontier, options, compass, arrivals;
        BattleDirector director;
        /// <summary>
        /// Only bit 1 is set, and Build gives the figure fill light exactly this mask, so only
        /// renderers on that rendering layer receive the fill.
        /// </summary>
        internal const uint FigureLayer = 1u << 1;   // Universal Render Pipeline's rendering-layer bit

        // A storm that lands next turn keeps its tile's paving hidden until revealed.
        internal void DelayStorm(int tile) { pendingStorm[tile] = true; }

        /// <summary>
        /// Clearing the flag before repaving lets UpdatePaving treat the tile as its owner's area
        /// again, so the battle's element is engraved on it.
        /// </summary>
        internal void RevealStorm(int tile)
        {
            pendingStorm[tile] = false;
            UpdatePaving(tile);
        }
        /// <summary>
        /// A ring of the last six summons. nextBurst counts every summon ever made, so the newest
        /// sits at (nextBurst - 1) % 6, and the seventh summon overwrites slot 0.
        /// </summary>
        readonly Arrival[] bursts = new Arrival[6];
        int nextBurst, liveBursts;
        // The expiry time of the earliest arrival, so geometry is rebuilt only when a
        // mark actually fades rather than every calm frame.
        float removeAt;
        int renderedEdge = -1;      // edgeRevision baked into the current frontier
        /// <summary>
        /// The tile that currently carries the compass mark, or -1. GuideCourt compares against it
        /// so the compass mesh is rebuilt only when the target moves.
        /// </summary>
        int hotTile = -1;
        /// <summary>
        /// The result of director.CursorTarget for each tile at the last preview rebuild; hover and
        /// target candidates are accepted only if their entry is true.
        /// </summary>
        readonly bool[] valid = new bool[Battle.Area];
        int accents = -1;           // the Visual accents we last stamped
        /// <summary>
        /// The owner shown on each tile. It indexes the first dimension of stone, so it must be 0
        /// or 1.
        /// </summary>
        readonly int[] displayed = new int[Battle.Area];
        public int BlueTerritory { get; private set; } = Battle.Area;
        /// <summary>
        /// Created lazily per tile by SetSurface, then hidden rather than destroyed when the
        /// element clears, so each inlay is reused.
        /// </summary>
        readonly CourtInlay[] marks = new CourtInlay[Battle.Area];
        /// <summary>
        /// The element name engraved on each tile, or null for none. SetSurface compares against it
        /// to skip redundant work.
        /// </summary>
        readonly string[] glyphs = new string[Battle.Area];
        readonly Renderer[] tiles = new Renderer[Battle.Area];
        /// <summary>
        /// Indexed [owner, shade]. Every slab shares one of these eight materials, so Echo reaches
        /// the whole court by writing to all eight.
        /// </summary>
        readonly Material[,] stone = new Material[2, 4];
        readonly MaterialPropertyBlock pavingUV = new(); // per-slab tiling, no per-frame copy
        /// <summary>
        /// Starts at -1 so the first LateUpdate after Build repaves every tile.
        /// </summary>
        int terrainRevision = -1;
        static readonly int echoA = Shader.PropertyToID("_FirstEcho");
        static readonly int echoB = Shader.PropertyToID("_SecondEcho");
        readonly bool[] pendingStorm = new bool[Battle.Area];   // storm lands next turn; keep its paving hidden
        /// <summary>
        /// Twelve meshes shared across all 98 slabs, one per wear condition, filled on first use by
        /// Slab and destroyed in OnDestroy.
        /// </summary>
        readonly Mesh[] wornSlabs = new Mesh[12];
        Battle battle;
        float framedAspect;
        Cloister walls;
        /// <summary>
        /// Incremented on every echo; its parity alternates the shader slot.
        /// </summary>
        int currentEcho;
        /// <summary>
        /// Decided once in Build from shader support. It selects CutSlab over the honed mesh and
        /// allows Echo to write ripples.
        /// </summary>
        bool carved;
        Transform cursor, backdrop;
        Mesh floorGeometry;

        /// <summary>
        /// Gives callers the slab's transform so they can move the tile; the index must be 0 to 97.
        /// </summary>
        internal Transform MovingSlab(int i) => tiles[i].transform;

        /// <summary>
        /// Owners are synced first because SetSurface blends its element tint with the slab
        /// material's current colour, which Paint sets. In this order the tint lands on the new
        /// owner's stone.
        /// </summary>
        internal void ReviewSurface(int[] owners, string[] terrain)
        {
            SyncTerritory(owners);
            for (int tile = 0; tile < Battle.Area; tile++) if (glyphs[tile] != terrain[tile]) SetSurface(tile, terrain[tile]);
        }

        /// <summary>
        /// Called lazily from GuideCourt or Summon. All four etchings share one material, so the
        /// _Accent switch applies to every kind of mark at once.
        /// </summary>
        void BeginGuidance()
        {
            engraving = new Material(Resources.Load<Shader>("CourtMarks"));
            frontier = new Etching(transform, "Front line", engraving);
            options = new Etching(transform, "Legal placements", engraving);
            compass = new Etching(transform, "Selected destination", engraving);
            arrivals = new Etching(transform, "Summoning circles", engraving);
            director = GetComponent<BattleDirector>();
        }

        void ReleaseGuidance()
        {
            // engraving stays null until BeginGuidance runs, so this guard avoids touching
            // etchings that were never created.
            if (!engraving) return;
            Destroy(frontier.mesh); Destroy(options.mesh); Destroy(compass.mesh);
            Destroy(arrivals.mesh); Destroy(engraving);
        }

        /// <summary>
        /// Emits a strip only where the two tiles show different owners. The quad is centred on the
        /// shared edge, is 0.236 wide (twice 0.118) and runs the full edge length of 1 (twice 0.5),
        /// with kind 0 in the stamp's x.
        /// </summary>
        void Border(int tile, int other, Vector3 across, Vector3 along)
        {
            if (displayed[tile] == displayed[other]) return;
            Vector3 at = Point(tile) + 0.5f * across + Vector3.up * 0.012f;
            // The mark carries the owner of the first tile of the pair.
            frontier.Flat(at, across * 0.118f, along * 0.5f, new Vector4(0, displayed[tile], 0, 0));
        }

        /// <summary>
        /// Does nothing before Build assigns battle. Guidance is redrawn every frame, but the full
        /// repave happens only when TraitRevision differs from the last one seen.
        /// </summary>
        void LateUpdate()
        {
            if (battle == null) return;
            GuideCourt();
            if (terrainRevision == battle.TraitRevision) return;
            terrainRevision = battle.TraitRevision;
            for (int tile = 0; tile < tiles.Length; tile++) UpdatePaving(tile);
        }

        /// Engraves the front line between owners, the legal placements of the selected
        /// card and the hovered or chosen target.
        void GuideCourt()
        {
            if (!engraving) BeginGuidance();
            // accents starts at -1, so the first pass always writes _Accent; after that the
            // material is touched only when the setting changes.
            if (accents != CourtSettings.KeepAccents)
            { accents = CourtSettings.KeepAccents; engraving.SetFloat("_Accent", accents > 0 ? 1 : 0); }

            // Paint bumps edgeRevision whenever an owner changes, so the whole front line is
            // regenerated from displayed in one pass and then published by Close.
            if (renderedEdge != edgeRevision)
            {
                renderedEdge = edgeRevision;
                for (int tile = 0; tile < Battle.Area; tile++)
                {
                    // Skips tiles in the last column: for tile 13, (13 + 1) % 14 is 0, and tile 14
                    // is the first tile of the next row, not a neighbour.
                    if ((tile + 1) % Battle.Width != 0) Border(tile, tile + 1, Vector3.right, Vector3.forward);
                    // Tiles 84 to 97 form the last row and have no forward neighbour.
                    if (tile + Battle.Width < Battle.Area) Border(tile, tile + Battle.Width, Vector3.forward, Vector3.right);
                }
                frontier.Close();
            }

            // Expire fading marks clock-only; this runs across the whole LateUpdate and
            // must not allocate or rewrite a mesh per frame once steady.
            if (liveBursts > 0 && Time.time >= removeAt) SetArrivals();

            // With no director, selected is -1 and the preview is cleared.
            int selected = director ? director.Selected : -1;
            // Because of the previewing flag, the options and compass are hidden once when the
            // selection lapses rather than on every frame.
            if (selected < 0 || selected >= battle.Hands[0].Count || !director.CanGuideCourt)
            { if (previewing) { options.Hide(); compass.Hide(); hotTile = -1; previewing = false; } return; }

            Card card = battle.Hands[0][selected];
            // The tuple compares by value, so a change in any of these fields, including the card
            // itself, causes a rebuild on the next frame.
            var intent = (selected, director.TargetMarker, battle.Mana[0], battle.Turn,
                          battle.TraitRevision, battle.Hands[0].Count, director.SpellPayments.Count,
                          director.ChoosingWard, card);
            // The mesh is a pure function of this intent, so the ~100 occupancy checks
            // and the etch rebuild run once per change rather than every moving frame.
            if (!previewing || intent != selection)
            {
                previewing = true;
                selection = intent;
                hotTile = -1;
                compass.Hide();
                for (int tile = 0; tile < Battle.Area; tile++)
                {
                    valid[tile] = director.CursorTarget(tile);
                    if (!valid[tile]) continue;
                    Fighter body = battle.At(tile);
                    // The stamp x is 1 for an empty legal tile and 2 for an occupied one, with the
                    // occupant's Side in y.
                    options.Sigil(Point(tile), 0.49f, new Vector4(body != null ? 2 : 1, body != null ? body.Side : 0, 0, 0));
                }
                // Publish in one step so the grid never blinks through a half-empty set.
                options.Close();
            }

            // Hover leads; otherwise the chosen target is marked.
            int candidate = director.Hover >= 0 ? director.Hover : director.TargetMarker;
            // Out-of-range or illegal candidates collapse to -1, so hovering off the legal set
            // hides the compass.
            if (candidate < 0 || candidate >= valid.Length || !valid[candidate]) candidate = -1;
            if (candidate == hotTile) return;
            hotTile = candidate;
            if (candidate < 0) { compass.Hide(); return; }
            // Placed 0.004 higher and 0.02 larger than a legal-placement sigil, so it sits over
            // that tile's mark; the stamp x is 3.
            compass.Sigil(Point(candidate) + Vector3.up * 0.004f, 0.51f, new Vector4(3, 0, 0, 0));
            compass.Close();
        }

        /// A summoning circle at a unit's feet, stamped with its side and rarity.
        internal void Summon(Vector3 center, int side, bool rare)
        {
            // Summon can arrive before the first LateUpdate, so the etchings are created here if
            // needed.
            if (!engraving) BeginGuidance();
            bursts[nextBurst++ % bursts.Length] = new Arrival { center = center, time = Time.time, side = side, rare = rare };
            // Capped at six, the ring's size, so older summons beyond that are simply overwritten.
            liveBursts = Mathf.Min(liveBursts + 1, bursts.Length);
            SetArrivals();
        }
        // Rebuilt when a burst is added or the earliest live one expires; each burst
        // gets a circle and, with accents on, a ring of rising blades.
        void SetArrivals()
        {
            // Walks the ring from newest to oldest. removeAt ends as the earliest expiry among the
            // live bursts, or infinity when none remain.
            int live = 0; removeAt = float.PositiveInfinity;
            for (int i = 0; i < liveBursts; i++)
            {
                // For example, with nextBurst = 7, i = 0 reads slot 0 and i = 1 reads slot 5.
                Arrival a = bursts[(nextBurst - 1 - i) % bursts.Length];
                // Each burst lives 0.78 seconds. Because older bursts expired no later, the walk
                // stops at the first expired one and the live count is truncated there.
                if (Time.time >= a.time + 0.78f) break;    // bursts are age-ordered
                live++; removeAt = Mathf.Min(removeAt, a.time + 0.78f);
                // The stamp packs kind 4, side, a rare flag and the spawn time in w. Rare circles
                // use a half-size of 0.8 instead of 0.66.
                Vector3 at = a.center; Vector4 stamp = new Vector4(4, a.side, a.rare ? 1 : 0, a.time);
                arrivals.Sigil(at, a.rare ? 0.8f : 0.66f, stamp);
                if (CourtSettings.KeepAccents == 0 || CourtSettings.LeafRate <= 0) continue;
                stamp.x = 5;
                Vector3 up = Vector3.up * (a.rare ? 1.04f : 0.76f);
                const int blades = 32;
                for (int k = 0; k < blades; k++)
                {
                    // Each of the 32 blades spans 1/32 of a turn. Its u coordinate runs from from
                    // to to, so u sweeps 0 to 1 once around the ring.
                    float from = k / (float)blades, to = (k + 1) / (float)blades;
                    Vector3 d0 = Quaternion.Euler(0f, 360f * from, 0f) * Vector3.forward;
                    Vector3 d1 = Quaternion.Euler(0f, 360f * to, 0f) * Vector3.forward;
                    // The base edge lies at radius 0.414 at the centre's height, and the top edge
                    // at radius 0.34 raised by up, so every blade leans inward.
                    arrivals.Quad(at + 0.414f * d0, at + 0.414f * d1, at + 0.34f * d1 + up, at + 0.34f * d0 + up, stamp, from, to);
                }
            }
            // liveBursts shrinks to the count still live, so expired slots are not walked again.
            liveBursts = live; arrivals.Close();
        }

        // Echoes need accents and a leaf rate. A tribute makes the cloister answer, and
        // only the carved stone shows the ripple, alternating between two echo slots.
        internal void Echo(Vector3 at, float power, bool tribute = false)
        {
            // Without accents or a leaf rate, neither the cloister answer nor the ripple happens.
            if (CourtSettings.KeepAccents <= 0 || CourtSettings.LeafRate <= 0) return;
            if (tribute && walls) walls.Answer(at.x);
            if (!carved) return;
            Vector4 packed = new Vector4(at.x, at.z, Time.time, power);
            // The first echo makes currentEcho 1, which is odd, and uses echoB; the second makes
            // it 2 and uses echoA. Two ripples can therefore overlap before one is overwritten.
            int slot = (++currentEcho & 1) == 0 ? echoA : echoB;
            // Writing the vector to all eight materials reaches every slab regardless of owner or
            // shade.
            for (int side = 0; side < 2; side++)
                for (int shade = 0; shade < 4; shade++)
                    stone[side, shade].SetVector(slot, packed);
        }

        public Arena()
        {
        }

        void OnDestroy()
        {
            ReleaseGuidance();
            foreach (Mesh mesh in wornSlabs) if (mesh) Destroy(mesh);
            if (floorGeometry) Destroy(floorGeometry);
            foreach (Material m in stone) if (m) Destroy(m);
        }

        public void Frame()
        {
            // Returns at once unless the aspect has changed, so Frame can be called every frame.
            if (Mathf.Approximately(framedAspect, View.aspect)) return;
            framedAspect = View.aspect;
            View.fieldOfView = BattleCamera.FramingAngle(View.aspect);
            // 130 is twice the backdrop's distance of 65, so this is the full visible height at
            // the backdrop's depth, which is the scale a unit quad needs to fill it.
            float halfHeight = 130 * Mathf.Tan(View.fieldOfView * Mathf.Deg2Rad * 0.5f);
            // "Cover" it: fit the larger of the screen's width and the backdrop's own
            // width, and let the other axis overshoot.
            Texture source = backdrop.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            float quad = source ? (float)source.width / source.height : 1.6f;
            // For example, at aspect 1.78 with a 1.6 texture, the scale is 1.78 times the height
            // and the y scale is 1.78/1.6, about 1.11 times the height, so the image overshoots
            // vertically and keeps its proportions.
            float scale = Mathf.Max(halfHeight * View.aspect, halfHeight * quad);
            backdrop.localScale = new Vector3(scale, scale / quad, 1);
        }

        public void PaintCapture(int tile, int side, Vector3 source, string impactElement = null)
        {
            // The capture effect is checked before Paint because Paint overwrites displayed, after
            // which the owner change could no longer be detected.
            if (displayed[tile] != side) CourtInlay.Capture(transform, source, Point(tile), side);
            Paint(tile, side);
            // This stone fell to a devastation, and keeps that cut into its slate.
            if (impactElement != null && glyphs[tile] != impactElement) SetSurface(tile, impactElement);
        }

        internal int DisplayedOwner(int tile) => displayed[tile];

        /// <summary>
        /// Anchor 0 is the middle tile of blue's back column (42), anchor 1 that of red's (55); a
        /// side that takes the whole board takes both.
        /// </summary>
        internal void Anchor(int anchor, int side) => Paint(anchor == 0 ? 42 : 55, side);

        internal void SyncTerritory(int[] owners)
        {
            // BlueTerritory is recomputed from owners, so after this call it equals the number of
            // tiles whose owner is 0.
            int blue = 0;
            for (int i = 0; i < Battle.Area; i++)
            {
                if (displayed[i] != owners[i]) Paint(i, owners[i]);
                if (owners[i] == 0) blue++;
            }
            BlueTerritory = blue;
        }

        public void Paint(int i, int side)
        {
            // changedOwner is passed on so UpdatePaving clears the glyph even when the tile no
            // longer counts as its owner's area.
            bool changedOwner = displayed[i] != side;
            if (changedOwner)
            {
                BlueTerritory += side == 0 ? 1 : -1;
                edgeRevision++;
            }
            displayed[i] = side;
            // The shade is scattered by index: tile 1 gives 17 % 4 = 1, and tile 15 gives (255 +
            // 1) % 4 = 0.
            tiles[i].sharedMaterial = stone[side, (i * 17 + i / Battle.Width) % 4];
            UpdatePaving(i, changedOwner);
        }

        internal int SurfaceRevision { get; private set; }
        internal string DisplayedElement(int tile) => glyphs[tile];

        void UpdatePaving(int i, bool changedOwner = false)
        {
            // A tile counts as area only when it is not waiting on a storm and its displayed owner
            // matches the battle's owner.
            bool area = !pendingStorm[i] && displayed[i] == battle.Owner[i];
            // When the tile is not area and its owner has not changed, the current engraving is
            // left alone.
            if (!area && !changedOwner) return;
            SetSurface(i, area ? battle.Enchantment(i) : null);
        }

        // An element engraved across a hidden forecast would tell the foe what is
        // coming. Any temporary area whose owner has not reached it yet remains open.
        void SetSurface(int i, string element)
        {
            if (element != glyphs[i])
            {
                glyphs[i] = element;
                SurfaceRevision++;
                // Clearing the element only hides the inlay, so a later element reuses the same
                // object.
                if (element == null) { if (marks[i]) marks[i].gameObject.SetActive(false); }
                else
                {
                    if (!marks[i]) marks[i] = CourtInlay.Enchant(transform, Point(i));
                    marks[i].gameObject.SetActive(true);
                    marks[i].SetElement(element);
                }
            }
            Renderer t = tiles[i];
            // The existing block is read first, so the per-slab _BaseMap_ST written in Build
            // survives and only _BaseColor is replaced.
            t.GetPropertyBlock(pavingUV);
            Color color = t.sharedMaterial.color;
            if (element != null)
            {
                // The tint is chosen by element name, and any name not listed falls through to the
                // last colour.
                Color inlay = Forge.Hex(element == "Earth" ? "99A366" : element == "Fire" ? "DE864C" :
                    element == "Water" ? "65B8CD" : element == "Thunderstorm" ? "859CD5" : "B69ACB");
                // The stone keeps 89% of its own colour and takes 11% of the element tint.
                color = Color.Lerp(color, inlay, 0.11f);
            }
            // The animated courtyard keeps its own tile colors through this block.
            pavingUV.SetColor("_BaseColor", color);
            t.SetPropertyBlock(pavingUV);
        }

        /// <summary>
        /// For example, tile 15 is column 1, row 1, giving (-5.5, 0.13, -2); tile 0 maps to (-6.5,
        /// 0.13, -3) and tile 97 to (6.5, 0.13, 3).
        /// </summary>
        public static Vector3 Point(int tile) => new(tile % Battle.Width - 6.5f, 0.13f, tile / Battle.Width - 3);
        public static string Team(int side) => side == 0 ? "48BFFF" : "FF7054";

        /// <summary>
        /// Order matters here. battle is set before Paint reads battle.Owner, the stone materials
        /// exist before the tiles are painted, the cursor exists before Aim, the backdrop exists
        /// before Frame, and the "Cold rim" light exists before it is looked up by name.
        /// </summary>
        public void Build(Battle match)
        {
            battle = match;
            // The hand-lit showcase scenes are disabled in play; Build owns the board.
            foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None)) light.enabled = false;
            foreach (Volume volume in FindObjectsByType<Volume>(FindObjectsSortMode.None)) volume.enabled = false;
            // A camera is created only when the scene has no main camera; it is tagged and given a
            // listener so it behaves as the main camera.
            View = Camera.main;
            if (!View)
            {
                View = Forge.Node("Tactical camera", transform).gameObject.AddComponent<Camera>();
                View.tag = "MainCamera"; View.gameObject.AddComponent<AudioListener>();
            }
            View.orthographic = false;
            View.fieldOfView = 34;
            View.allowHDR = true; View.nearClipPlane = .1f; View.farClipPlane = 90;
            Controls = new BattleCamera(View);
            View.clearFlags = CameraClearFlags.SolidColor;
            View.backgroundColor = Forge.Hex("172638");
            UniversalAdditionalCameraData data = View.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true; data.antialiasing = AntialiasingMode.None;
            data.antialiasingQuality = AntialiasingQuality.High;
            // Late afternoon: a warm sun plus a cool rim, under linear fog.
            RenderSettings.fog = true; RenderSettings.fogColor = Forge.Hex("45596B");
            RenderSettings.fogMode = FogMode.Linear; RenderSettings.fogStartDistance = 23; RenderSettings.fogEndDistance = 58;
            // Reflections first, then a three-colour ambient.
            CourtReflections.Install();
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Forge.Hex("BBCBD8");
            RenderSettings.ambientEquatorColor = Forge.Hex("AFADB1");
            RenderSettings.ambientGroundColor = Forge.Hex("483F45");
            // Only the shadowed light becomes RenderSettings.sun, so the retuning further down
            // applies to "Late sunlight" and not to "Cold rim".
            Sun("Late sunlight", new Vector3(34, -52, 0), "FFE9C7", 1.84f, true);
            Sun("Cold rim", new Vector3(18, 153, 0), "C0D7FA", 0.85f, false);
            // Post-processing: light bloom, ACES tonemapping, a vignette and a slight
            // contrast and saturation grade.
            Volume post = gameObject.AddComponent<Volume>(); post.isGlobal = true; post.priority = 20;
            Bloom bloom = post.profile.Add<Bloom>(false); bloom.intensity.Override(0.16f); bloom.threshold.Override(1.22f); bloom.scatter.Override(.43f);
            post.profile.Add<Tonemapping>(false).mode.Override(TonemappingMode.ACES);
            Vignette vignette = post.profile.Add<Vignette>(false);
            vignette.intensity.Override(0.22f);
            ColorAdjustments grade = post.profile.Add<ColorAdjustments>(false);
            grade.contrast.Override(7); grade.saturation.Override(-3);
            vignette.intensity.Override(0.25f);
            // Then retune the sun, fog and ambient for the final look.
            RenderSettings.sun.transform.rotation = Quaternion.Euler(39, -41, 0);
            RenderSettings.sun.intensity = 2.26f; RenderSettings.sun.color = Forge.Hex("FFE1B8");
            RenderSettings.sun.shadowNormalBias = 0.28f;
            RenderSettings.fogStartDistance = 25; RenderSettings.fogEndDistance = 49;
            data.requiresColorTexture = true;
            RenderSettings.sun.shadowStrength = 0.92f;
            RenderSettings.ambientSkyColor = Forge.Hex("BDD4F3");
            RenderSettings.ambientEquatorColor = Forge.Hex("999EB2");
            RenderSettings.ambientGroundColor = Forge.Hex("62504A");
            grade.postExposure.Override(0.17f);
            vignette.intensity.Override(0.13f);
            walls = gameObject.AddComponent<Cloister>(); walls.Raise();
            gameObject.AddComponent<CourtAmbience>();
            // The floor mesh gets planar UVs from x and z, and is kept only so OnDestroy can
            // destroy it.
            Mesh floor = Forge.Profile(4, new Vector2[]
            {
                new Vector2(.707f, -.5f), new Vector2(.707f, .37f), new Vector2(.7f, .5f), new Vector2(0, .5f)
            });
            Vector3[] d = floor.vertices; var uv = new Vector2[d.Length];
            for (int f = 0; f < d.Length; f++) uv[f] = new Vector2(d[f].x + .5f, d[f].z + .5f);
            floor.uv = uv; floor.RecalculateTangents(); floorGeometry = floor;
            // Four shades per owner: blue's first, then red's.
            string[] shades = { "9DBDCB", "A1BECC", "9DB9C7", "A1BDC9", "D4A397", "D0A193", "CCA092", "D4A799" };
            Material paving = Resources.Load<Material>("Surfaces/Pavement");
            // The carved shader is used only when the texture quality and the GPU allow
            // it; otherwise the flat court stays in place.
            Shader ashlar = QualitySettings.globalTextureMipmapLimit < 3 ? Resources.Load<Shader>("CourtAshlar") : null;
            // Both a loaded shader and GPU support are required; a null shader leaves carved
            // false.
            carved = ashlar && ashlar.isSupported;
            for (int owner = 0; owner < 2; owner++)
                for (int shade = 0; shade < 4; shade++)
                {
                    // Each owner and shade gets its own copy of the Pavement material, tinted from
                    // shades[owner * 4 + shade].
                    Material m = new(paving) { color = Forge.Hex(shades[owner * 4 + shade]) };
                    // Keep the tint across the shader swap; the carved shader also
                    // learns which territory the stone belongs to.
                    if (carved)
                    {
                        Color stone = m.color;
                        m.shader = ashlar;
                        m.color = stone;
                        m.SetFloat("_Territory", owner);
                    }
                    m.SetFloat("_BumpScale", 0.29f); m.SetFloat("_Smoothness", 0.57f);
                    // Each owner's stone gets its own tint.
                    m.color *= owner == 0 ? new Color(.577f, .579f, .564f) : new Color(.619f, .586f, .550f);
                    // Keep these two textures as their own sources. Packing them
                    // together makes the shader read the color atlas as a normal map.
                    m.SetTexture("_BaseMap", Resources.Load<Texture2D>("Surfaces/WeatheredColor"));
                    m.SetTexture("_BumpMap", Resources.Load<Texture2D>("Surfaces/WeatheredNormal"));
                    Texture2D mask = Resources.Load<Texture2D>("Surfaces/WeatheredMask");
                    m.SetTexture("_MetallicGlossMap", mask);
                    m.SetTexture("_OcclusionMap", mask); m.EnableKeyword("_OCCLUSIONMAP");
                    m.SetFloat("_BumpScale", 0.48f);
                    // Smoothness steps by shade, from 0.64 at shade 0 to 0.772 at shade 3.
                    m.SetFloat("_Smoothness", 0.64f + 0.044f * shade);
                    stone[owner, shade] = m;
                }
            for (int tile = 0; tile < tiles.Length; tile++)
            {
                Vector3 at = Point(tile);
                Mesh block = Slab(tile);
                // The 0.978 scale leaves a narrow joint between neighbouring slabs.
                tiles[tile] = Forge.Part(transform, "Courtyard " + tile, block,
                    new Vector3(at.x, 0.051f, at.z), new Vector3(.978f, .150f, .978f), paving).GetComponent<Renderer>();
                // Per-tile detail offsets stepped by irrational ratios, so neighbouring
                // slabs do not repeat the same patch of texture.
                Vector4 tiling = new Vector4(.38f, .38f, Mathf.Repeat(tile * 0.618034f, 1), Mathf.Repeat(tile * 0.414214f, 1));
                pavingUV.SetVector("_BaseMap_ST", tiling);
                tiles[tile].SetPropertyBlock(pavingUV);
                // Painting happens after the block is set, so SetSurface reads back a block that
                // already holds this slab's tiling.
                Paint(tile, match.Owner[tile]);
            }
            // Painted valley behind the court, carried by the camera.
            GameObject gorge = GameObject.CreatePrimitive(PrimitiveType.Quad); gorge.name = "Citadel gorge";
            gorge.transform.SetParent(View.transform, false);
            Destroy(gorge.GetComponent<Collider>());
            // Parenting to the camera at 65 units keeps the backdrop fixed in view; Frame scales
            // it for that distance.
            backdrop = gorge.transform; backdrop.localPosition = Vector3.forward * 65;
            // The backdrop neither casts nor receives shadows.
            MeshRenderer gorgeRenderer = gorge.GetComponent<MeshRenderer>();
            gorgeRenderer.sharedMaterial = Resources.Load<Material>("Valley");
            gorgeRenderer.shadowCastingMode = ShadowCastingMode.Off; gorgeRenderer.receiveShadows = false;
            // Gold corner brackets mark the aimed tile.
            cursor = Forge.Node("Tile brackets", transform);
            Material gold = Forge.Metal("FCDA8D", .15f, 1);
            foreach (int side in new[] { -1, 1 })
                foreach (int end in new[] { -1, 1 })
                {
                    // Each corner: a dark shadow strip under a gold bracket.
                    Material shadow = Forge.Metal("17131A", 0, 0);
                    Forge.Part(cursor, "Bracket shadow", Forge.Block, new Vector3(side * .37f, .001f, end * .45f), new Vector3(.216f, .013f, .074f), shadow);
                    Forge.Part(cursor, "Bracket shadow", Forge.Block, new Vector3(side * .45f, .001f, end * .37f), new Vector3(.074f, .013f, .216f), shadow);
                    Forge.Part(cursor, "Bracket", Forge.Block, new Vector3(side * .37f, 0, end * .45f), new Vector3(.180f, .025f, .032f), gold);
                    Forge.Part(cursor, "Bracket", Forge.Block, new Vector3(side * .45f, 0, end * .37f), new Vector3(.032f, .025f, .180f), gold);
                }
            // Figures on the figure rendering layer get an extra, unshadowed fill light.
            if (UniversalRenderPipeline.asset && UniversalRenderPipeline.asset.useRenderingLayers)
            {
                Light fill = Forge.Node("Figure fill", transform).gameObject.AddComponent<Light>();
                fill.type = LightType.Directional; fill.transform.rotation = Quaternion.Euler(39, 23, 0);
                fill.color = Forge.Hex("FFF5E9"); fill.intensity = 1.42f; fill.shadows = LightShadows.None;
                fill.GetUniversalAdditionalLightData().renderingLayers = FigureLayer;
            }
            // Aim(-1) starts with the brackets hidden, and Frame sizes the backdrop for the
            // current aspect.
            Aim(-1); Frame();
            // The rim light is found by the child name that Sun gave it, so renaming that label
            // breaks this lookup.
            CourtSettings.BindArena(View, post, transform.Find("Cold rim").GetComponent<Light>());
        }

        void Sun(string label, Vector3 angle, string color, float power, bool shadows)
        {
            Light light = Forge.Node(label, transform).gameObject.AddComponent<Light>();
            light.type = LightType.Directional; light.transform.rotation = Quaternion.Euler(angle);
            light.color = Forge.Hex(color); light.intensity = power;
            light.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            // Whichever light casts shadows becomes the scene's sun; a later shadowed call would
            // replace it.
            if (shadows) RenderSettings.sun = light;
        }

        public void Aim(int tile)
        {
            // A negative tile hides the brackets; a valid tile lifts them 0.02 above the slab
            // centre.
            cursor.gameObject.SetActive(tile >= 0);
            if (tile >= 0) cursor.position = Point(tile) + Vector3.up * .02f;
        }

        public int Pick(Vector2 mouse)
        {
            Ray ray = View.ScreenPointToRay(mouse);
            // Rays parallel to or pointing away from the plane give -1. The plane height of 0.13
            // matches Point's y.
            if (!new Plane(Vector3.up, Vector3.up * .13f).Raycast(ray, out float hit)) return -1;
            Vector3 p = ray.GetPoint(hit);
            // The offsets 7 and 3.5 move the board's outer edges to 0. For example, p = (-5.5, -2)
            // gives column floor(1.5) = 1 and row floor(1.5) = 1, which is tile 15, the inverse of
            // Point.
            int column = Mathf.FloorToInt(p.x + 7), row = Mathf.FloorToInt(p.z + 3.5f);
            return column >= 0 && column < Battle.Width && row >= 0 && row < Battle.Height ? column + Battle.Width * row : -1;
        }

        // Courtyard limestone, lightly worn: a mostly true rectangle with an
        // occasional small chip, like real pavement. Cut once from a fixed seed,
        // so the variation changes no rules.
        Mesh Slab(int tile)
        {
            // Picks one of twelve shared shapes: tile 15 gives (105 + 3) % 12 = 0, and tile 1
            // gives 7.
            int condition = (tile * 7 + tile / Battle.Width * 3) % wornSlabs.Length;
            if (wornSlabs[condition]) return wornSlabs[condition];
            if (carved) return wornSlabs[condition] = CutSlab(condition);
            // The seed depends only on condition, so every slab with a given condition gets the
            // same shape each run.
            System.Random rng = new(173 + condition);
            var vertices = new List<Vector3>(); var faces = new List<int>();
            void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                int j = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                faces.Add(j); faces.Add(j + 1); faces.Add(j + 2);
            }
            var outer = new List<Vector3>(); var top = new List<Vector3>();
            for (int run = 0; run < 4; run++)
            {
                Quaternion turn = Quaternion.Euler(0, 90 * run, 0);
                // Each side has a one-in-three chance of a single chipped step, from 2 to 10;
                // otherwise -1 matches no step.
                int edge = rng.Next(3) == 0 ? rng.Next(2, 11) : -1;
                for (int step = 0; step < 13; step++)
                {
                    float along = step / 13f - .5f;
                    float wear = .012f + .007f * (float)rng.NextDouble() + (step == edge ? 0.035f : 0);
                    // A chipped step drops its outer rim from 0.39 to 0.23, and its wear gains an
                    // extra 0.035.
                    outer.Add(turn * new Vector3(along, step == edge ? .23f : .39f, .5f));
                    top.Add(turn * new Vector3(along * (1 - 2 * wear), .5f, .5f - wear));
                }
            }
            // For each outline segment: a triangle fanning from the top centre, two triangles for
            // the bevel from the inset top to the rim, and two for the wall down to -0.5.
            for (int i = 0; i < outer.Count; i++)
            {
                int next = (i + 1) % outer.Count;
                Vector3 po = outer[i]; Vector3 pn = outer[next];
                Vector3 bo = new Vector3(po.x, -.5f, po.z); Vector3 bn = new Vector3(pn.x, -.5f, pn.z);
                Triangle(Vector3.up * .5f, top[i], top[next]);
                Triangle(top[i], po, pn); Triangle(top[i], pn, top[next]);
                Triangle(po, bo, bn); Triangle(po, bn, pn);
            }
            var slab = new Mesh { name = "Honed slab " + condition };
            slab.SetVertices(vertices); slab.SetTriangles(faces, 0);
            // UVs are planar in x and z, shifted by 0.5 so the slab spans 0 to 1.
            slab.uv = vertices.ConvertAll(p => new Vector2(p.x + .5f, p.z + .5f)).ToArray();
            slab.RecalculateNormals(); slab.RecalculateTangents(); return wornSlabs[condition] = slab;
        }

        // The carved variant: a flat top ringed by a stepped, chipped bevel, cut from a
        // fixed seed.
        Mesh CutSlab(int seed)
        {
            System.Random rng = new(451 + seed * 113);
            // Seventeen contour points per side, each with its own wear; a chip deepens
            // one point and, a little, its neighbours.
            var contour = new List<Vector3>(68); var wear = new List<float>();
            var vertices = new List<Vector3>(1536); var uv = new List<Vector2>(1536); var triangles = new List<int>(1536);
            float Roll() => (float)rng.NextDouble();
            void Emit(Vector3 p)
            {
                triangles.Add(vertices.Count);
                vertices.Add(p);
                uv.Add(new Vector2(p.x + .5f, p.z + .5f));
            }
            // Ring k of contour point i: each step down the bevel is set in by that
            // point's wear, and the lower rings drop further as the wear grows.
            Vector3 Ring(int i, int k)
            {
                float down = k == 0 ? 2.08f : k == 1 ? 1.09f : k == 2 ? 0.235f : 0f;
                // Unchipped wear is at most 0.0135, below 0.015, so hone is 0 and only chipped
                // points sink their lower rings. At the maximum chip, wear 0.0435 gives hone
                // 0.0285, which lowers ring 3 from 0.337 to about 0.241.
                float hone = Mathf.Max(0, wear[i] - .015f);
                float top = k == 0 ? 0.5f : k == 1 ? 0.488f - hone * 0.72f : k == 2 ? 0.425f - hone * 2.42f :
                    k == 3 ? 0.337f - hone * 3.38f : -0.5f;
                return contour[i] * (1 - 2 * down * wear[i]) + Vector3.up * top;
            }
            for (int side = 0; side < 4; side++)
            {
                Quaternion turn = Quaternion.Euler(0, 90 * side, 0);
                // A chip is chosen with 65% odds. The fallback of -3 keeps both n == edge and |n -
                // edge| == 1 false for every n from 0 to 16.
                int edge = Roll() < .65f ? rng.Next(3, 14) : -3;
                for (int n = 0; n <= 16; n++)
                {
                    // The end points are pulled in to ±0.476, so each corner becomes a short
                    // diagonal joining the next rotated side instead of a sharp point.
                    float along = n == 0 ? -.476f : n == 16 ? .476f : n / 16f - .5f;
                    float chip = n == edge ? 0.012f + 0.018f * Roll() : Mathf.Abs(n - edge) == 1 ? .004f : 0;
                    contour.Add(turn * new Vector3(along, 0, .5f));
                    wear.Add(.0105f + .003f * Roll() + chip);
                }
            }
            // Each contour point emits 3 vertices for the top fan plus 24 for four bevel bands, 27
            // in all, so 68 points give 1836 unshared vertices and therefore faceted normals.
            for (int i = 0; i < contour.Count; i++)
            {
                int next = (i + 1) % contour.Count;
                Emit(Vector3.up * .5f); Emit(Ring(i, 0)); Emit(Ring(next, 0));
                for (int k = 0; k < 4; k++)
                {
                    Vector3 outer = Ring(i, k), outerNext = Ring(next, k);
                    Vector3 inner = Ring(i, k + 1), innerNext = Ring(next, k + 1);
                    Emit(outer); Emit(inner); Emit(innerNext);
                    Emit(outer); Emit(innerNext); Emit(outerNext);
                }
            }
            var slab = new Mesh { name = "Cut limestone " + seed };
            slab.SetVertices(vertices); slab.SetUVs(0, uv); slab.SetTriangles(triangles, 0);
            slab.RecalculateNormals(); slab.RecalculateTangents();
            // Passing true frees the CPU copy, so the mesh's vertex data can no longer be read
            // from script afterwards.
            slab.UploadMeshData(true);      // it is never read back
            return slab;
        }
        /// <summary>
        /// previewing is true while the options mesh reflects selection; false forces a rebuild on
        /// the next selected frame.
        /// </summary>
        bool previewing;
        (int selected, int target, int mana, int turn, int traits, int hand, int spells, bool ward, Card card) selection;
        // One reusable dynamic mesh per kind of mark: quads are gathered, then
        // published in one step by Close.
        sealed class Etching
        {
            /// <summary>
            /// Owned by Arena, which destroys it in ReleaseGuidance.
            /// </summary>
            internal readonly Mesh mesh;
            readonly MeshRenderer renderer;
            readonly List<Vector3> vertices = new(); readonly List<Vector2> coords = new();
            readonly List<Vector4> stamps = new(); readonly List<int> faces = new();
            internal Etching(Transform root, string label, Material surface)
            {
                GameObject go = new(label); go.transform.SetParent(root, false);
                mesh = new Mesh { name = label }; mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = surface;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Starts hidden; only Close turns it on, once it has triangles.
                renderer.enabled = false;
            }
            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 stamp,
                               float from = 0, float to = 1)
            {
                // Vertices a, b, c and d form two triangles, (a, b, c) and (a, c, d), with v
                // rising from 0 on the a–b edge to 1 on the d–c edge.
                int origin = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                coords.Add(new Vector2(from, 0)); coords.Add(new Vector2(to, 0));
                coords.Add(new Vector2(to, 1)); coords.Add(new Vector2(from, 1));
                // The same stamp goes to all four vertices and is uploaded as UV channel 1, so the
                // shader sees a constant per-quad kind, side, flag and time.
                for (int i = 0; i < 4; i++) stamps.Add(stamp);
                faces.Add(origin); faces.Add(origin + 1); faces.Add(origin + 2);
                faces.Add(origin); faces.Add(origin + 2); faces.Add(origin + 3);
            }
            /// <summary>
            /// u and v are half-extents, so the quad measures twice their lengths along each axis.
            /// </summary>
            internal void Flat(Vector3 p, Vector3 u, Vector3 v, Vector4 stamp)
                => Quad(p - u - v, p + u - v, p + u + v, p - u + v, stamp);
            /// <summary>
            /// Lifted 0.017 above the centre and square, with a side of twice size.
            /// </summary>
            internal void Sigil(Vector3 center, float size, Vector4 stamp)
                => Flat(center + Vector3.up * .017f, Vector3.right * size, Vector3.forward * size, stamp);
            // No quads means no triangle-index buffer either, so publishing clears the
            // mesh outright instead of handing the GPU two empty arrays every frame.
            internal void Close()
            {
                mesh.Clear();
                renderer.enabled = faces.Count > 0;
                if (renderer.enabled)
                {
                    mesh.SetVertices(vertices); mesh.SetUVs(0, coords);
                    mesh.SetUVs(1, stamps); mesh.SetTriangles(faces, 0);
                }
                // The buffers are emptied after publishing, so the next round of Quad calls starts
                // a fresh mesh.
                vertices.Clear(); coords.Clear(); stamps.Clear(); faces.Clear();
            }
            /// <summary>
            /// Hiding leaves the mesh contents in place; the next Close replaces them and
            /// re-enables the renderer if it has triangles.
            /// </summary>
            internal void Hide() { renderer.enabled = false; }
        }
        /// <summary>
        /// Bumped by Paint on each owner change and compared against renderedEdge in GuideCourt.
        /// </summary>
        int edgeRevision;

        /// <summary>
        /// center, side and rare feed the circle; time is both the spawn time in the stamp and the
        /// base of the 0.78-second expiry.
        /// </summary>
        struct Arrival { internal Vector3 center; internal float time; internal int side; internal bool rare; }
    }
}
