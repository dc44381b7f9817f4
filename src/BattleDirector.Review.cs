/*
 * Records board snapshots during plain practice games and lets the player step back through them
 * in a review mode that rebuilds the board with temporary pieces. It also animates siege shots and
 * the large area spells, and checks and confirms spell casts paid for with discarded cards.
 * Recording depends on StartRecord adding an opening scene: StoreTurn only adds to a list that
 * already has one, and FinishRecord closes it with the last activity. OpenReview saves the live
 * camera, tile states and visible objects, ReviewTurn redraws the chosen scene, and CloseReview
 * puts back everything OpenReview saved. The spell animations are coroutines that run their
 * effects over time and remove their temporary objects when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Rendering = UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using URP = UnityEngine.Rendering.Universal;
using Rnd = UnityEngine.Random;

namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        /// <summary>
        /// Needs at least two scenes, because the opening formation alone gives nothing to step
        /// through.
        /// </summary>
        internal bool CanReview => FinaleComplete && this.scenes.Count > 1 && !Ranked;

        /// <summary>
        /// Clears old scenes first. The opening scene is added only in plain practice, so in every
        /// other mode the list stays empty and StoreTurn and FinishRecord never record anything.
        /// </summary>
        private void StartRecord()
        {
            scenes.Clear();
            if (Guide == null && !Ranked && !RangedPractice && !TraitPractice && !conquest && ReportMode == "Practice")
                scenes.Add(new TurnScene(Match, 0, -1, 0, "Opening formation"));
        }

        private void StoreTurn(int turn, int side)
        {
            // A scene's revision is the TurnHistory count at the moment it was stored, so an equal
            // count means nothing new has happened since the last snapshot.
            if (scenes.Count == 0 || scenes[^1].revision == TurnHistory.Count)
                return;
            var cards = new List<string>();
            // Walks only the entries added since the last snapshot. For example, with a revision
            // of 3 and a count of 5 it reads ids 4 and 5, and skips any id that is missing.
            for (int id = scenes[^1].revision + 1; id <= TurnHistory.Count; id++)
            {
                if (!TurnHistory.TryGetValue(id, out var activity))
                    continue;
                // A named card wins. An entry with no card only counts when its variant is
                // "shift", and any other entry without a card adds no label.
                if (!string.IsNullOrEmpty(activity.card))
                    cards.Add(activity.card);
                else if (activity.variant == "shift")
                    cards.Add("Quantum move");
            }
            // Keeps at most 128 scenes by dropping the oldest, and once the cap is reached that
            // includes the opening formation.
            if (scenes.Count >= 128)
                scenes.RemoveAt(0);
            scenes.Add(new TurnScene(Match, turn, side, TurnHistory.Count,
                cards.Count == 0 ? "No cards played" : string.Join("   ·   ", cards)));
        }

        void FinishRecord()
        {
            // With no opening scene or no history there is nothing to close.
            if (scenes.Count == 0 || TurnHistory.Count == 0)
                return;
            // Uses the newest history entry, keyed by the current count, for the turn and side
            // labels of the final snapshot.
            if (TurnHistory.TryGetValue(TurnHistory.Count, out var activity))
                StoreTurn(activity.turn, activity.side);
        }

        /// <summary>
        /// Only objects that are active now are recorded, so CloseReview re-enables exactly what
        /// review hid and leaves objects that were already hidden alone.
        /// </summary>
        private void HideForReview(GameObject obj)
        {
            if (obj && obj.activeSelf)
            {
                hiddenAtReview.Add(obj);
                obj.SetActive(false);
            }
        }

        internal void OpenReview()
        {
            // Guards against opening twice, which would overwrite the saved camera and tile states
            // with review ones.
            if (!CanReview || ReviewOpen) return;
            ReviewOpen = true;
            var view = Arena.View.transform;
            reportCamera = view.position;
            reportRotation = view.rotation;
            // Saves the displayed owner and element of tiles 0 through 97 so CloseReview can
            // repaint the live board.
            for (int i = 0; i < Battle.Area; i++)
            {
                savedOwners[i] = Arena.DisplayedOwner(i);
                savedTerrain[i] = Arena.DisplayedElement(i);
            }
            HideForReview(victoryFlag);
            HideForReview(victoryLight);
            foreach (var piece in Pieces.Values)
                if (piece) HideForReview(piece.gameObject);
            reviewRoot = new GameObject("Practice review").transform;
            reviewRoot.SetParent(transform, false);
            Arena.Controls.ResetView(true);
            // Resetting to -1 stops ReviewTurn's same-index guard from skipping the first draw,
            // and the newest scene is shown first.
            ReviewIndex = -1;
            ReviewTurn(scenes.Count - 1);
        }

        internal void ReviewTurn(int index)
        {
            // Ignores out-of-range indexes and the scene already on screen, so stepping past
            // either end does nothing.
            if (!ReviewOpen || index < 0 || index >= scenes.Count || index == ReviewIndex)
                return;
            ReviewIndex = index;
            var scene = CurrentScene;
            Arena.ReviewSurface(scene.tiles, scene.terrain);
            visiblePieces.Clear();
            var state = Rnd.state;
            try
            {
                foreach (var seen in scene.units)
                {
                    visiblePieces.Add(seen.id);
                    if (standIns.TryGetValue(seen.id, out var stand) && (stand.Unit.Side != seen.side ||
                        stand.Unit.Card.name != seen.card.name || stand.Unit.WallPartner?.Tile != (seen.wall >= 0 ? seen.wall : (int?)null)))
                    {
                        // Destroy only takes effect later in the frame, so deactivating first
                        // hides the old model right away.
                        stand.gameObject.SetActive(false);
                        Destroy(stand.gameObject);
                        stand = null;
                    }
                    if (!stand)
                    {
                        var unit = new Fighter(seen.card.Copy(), seen.side, seen.facing > 0 ? 0 : 13, seen.id)
                        {
                            Tile = seen.tile,
                            HP = seen.hp
                        };
                        if (seen.wall >= 0)
                            unit.WallPartner = new Fighter(seen.card.Copy(), seen.side, seen.wall, -1);
                        var piece = new GameObject(seen.card.name);
                        piece.transform.SetParent(reviewRoot, false);
                        piece.transform.position = Arena.Point(seen.tile);
                        stand = piece.AddComponent<Miniature>();
                        stand.Sculpt(unit, false);
                        standIns[seen.id] = stand;
                    }
                    stand.Unit.Tile = seen.tile; stand.Unit.HP = stand.DisplayHP = seen.hp;
                    stand.transform.position = Arena.Point(seen.tile);
                    stand.AlignStructure();
                }
            }
            finally { Rnd.state = state; }
            expired.Clear();
            foreach (var entry in standIns)
                if (!visiblePieces.Contains(entry.Key))
                {
                    entry.Value.gameObject.SetActive(false);
                    Destroy(entry.Value.gameObject);
                    expired.Add(entry.Key);
                }
            foreach (int id in expired) standIns.Remove(id);
            // If the camera was framing a unit, it is framed again. When that unit is absent from
            // this scene, FrameReviewUnit resets the view instead.
            if (Arena.Controls.Reviewing >= 0)
                FrameReviewUnit(Arena.Controls.Reviewing);
        }

        internal float ReviewHeight(int id)
        {
            return standIns.TryGetValue(id, out var stand)
                ? Mathf.Clamp(stand.InspectionBounds.size.y, 0.42f, 1.67f)
                : 0.85f;
        }

        internal void FrameReviewUnit(int id)
        {
            if (!ReviewOpen)
                return;
            if (id < 0 || !standIns.TryGetValue(id, out var stand))
            {
                Arena.Controls.ResetView(false);
                return;
            }
            Arena.Controls.FramePiece(id, stand.transform.position,
                ReviewHeight(id), stand.Unit.FacingX);
        }

        internal void CloseReview()
        {
            if (!ReviewOpen) return;
            ReviewOpen = false;
            standIns.Clear();
            if (reviewRoot) { reviewRoot.gameObject.SetActive(false); Destroy(reviewRoot.gameObject); }
            // Repaints the live tile states saved by OpenReview over the review surface.
            Arena.ReviewSurface(savedOwners, savedTerrain);
            foreach (var obj in hiddenAtReview)
                if (obj) obj.SetActive(true);
            hiddenAtReview.Clear();
            Arena.Controls.ResetView(true);
            // The view reset runs before the saved camera transform is applied, so the camera ends
            // exactly where it was when review opened.
            Arena.View.transform.SetPositionAndRotation(reportCamera, reportRotation);
            Arena.Aim(-1);
        }

        /// <summary>
        /// Returns the hand card only when the index is in range for the first hand and that card
        /// is a spell, otherwise null.
        /// </summary>
        public Card SelectedSpell =>
            Selected >= 0 && Selected < Match.Hands[0].Count && Match.Hands[0][Selected].IsSpell
                ? Match.Hands[0][Selected] : null;

        /// <summary>
        /// Global spells are always cast on tile 49. Spells needing a destination are cast from
        /// spellSource, and all others on spellTarget.
        /// </summary>
        int CastTile => SelectedSpell?.spellTarget == "global" ? 49 :
            Battle.NeedsDestination(SelectedSpell) ? spellSource : spellTarget;
        public bool UsesPlayCard => SelectedSpell?.spellTarget == "global";
        /// <summary>
        /// Every condition must hold: it is side 0's turn, nothing is busy or discarding, the
        /// number of payments equals the spell's discard cost, the match accepts the cast tile, and
        /// for destination spells spellTarget is one of the legal destinations from spellSource.
        /// </summary>
        public bool CanConfirmSpell => SelectedSpell != null && !Busy && !Discarding && Match.Side == 0 &&
            SpellPayments.Count == Battle.DiscardCost(SelectedSpell) && Match.CanPlay(Selected, CastTile) &&
            (!Battle.NeedsDestination(SelectedSpell) || Match.Destinations(SelectedSpell, spellSource).Contains(spellTarget));
        /// <summary>
        /// Marks spellTarget, or spellSource while no target is picked yet, and returns -1 when no
        /// spell is selected.
        /// </summary>
        public int TargetMarker => SelectedSpell != null ? spellTarget < 0 ? spellSource : spellTarget : -1;

        static bool IsAttackEvent(ActionKind kind) =>
            kind == ActionKind.Amplify || kind == ActionKind.RuneRestore || kind == ActionKind.CannonShot ||
            kind == ActionKind.Attack || kind == ActionKind.Impact;

        /// <summary>
        /// Picks the animation by card: Healers and units with the Repair ability get a court pose
        /// over 0.4 seconds, and everyone else gets a short two-step swing of the same total
        /// length. Swing is set back to 0 at the end of each branch.
        /// </summary>
        private IEnumerator RepairPose(Miniature engineer)
        {
            if (engineer.Unit.Card.name == "Healer")
            {
                yield return Ease(0.4f, t =>
                {
                    // Passes -1 instead of t once t reaches 1.
                    engineer.CourtPose(t < 1f ? t : -1f);
                    engineer.Swing = Mathf.Sin(Mathf.PI * t);
                });
                engineer.Swing = 0;
            }
            else if (engineer.Unit.Card.ability == "Repair")
            {
                yield return Ease(0.4f, t =>
                {
                    engineer.CourtPose(t < 1f ? t : -1f);
                    // Swings back to -0.55 during the first 40% of the time, then jumps to 1 and
                    // falls back to 0. For example, t = 0.2 gives -0.275 and t = 0.7 gives 0.5.
                    engineer.Swing = t < 0.4f ? -0.55f * t / 0.4f
                        : 1 - (t - 0.4f) / 0.6f;
                });
                engineer.Swing = 0;
            }
            else
            {
                yield return Ease(0.16f, t => { engineer.Swing = -0.55f * t; });
                yield return Ease(0.24f, t => { engineer.Swing = 1 - t; });
            }
        }

        /// <summary>
        /// Returns the index of the event that claims territory for a capturing shot with no
        /// victim, or -1. The scan forward stops at the first spell cast or move, and also at the
        /// first later event on the shot's destination tile with a non-negative TerritorySide. That
        /// event counts only if it is a capture by the same actor, in place, with no trait.
        /// </summary>
        internal static int CannonClaim(BattleAction[] events, int shot)
        {
            var payload = events[shot];
            if (payload.Flight == null || !payload.Flight.Captures || payload.Flight.Victim != null) return -1;
            for (int later = shot + 1; later < events.Length; later++)
            {
                var item = events[later];
                if (item.Kind == ActionKind.SpellCast || item.Kind == ActionKind.Move) return -1;
                if (item.To != payload.To || item.TerritorySide < 0) continue;
                return item.Kind == ActionKind.Capture && item.Actor.Id == payload.Actor.Id &&
                    item.From == item.To && string.IsNullOrEmpty(item.Trait) ? later : -1;
            }
            return -1;
        }

        private IEnumerator ShowCannonShot(BattleAction e, BattleAction? claim = null)
        {
            var flight = e.Flight;
            bool radial = e.Actor.Card.ability == "RadialBarrage";
            string color = radial ? "339BFF" : "F2A444";
            // The shot starts from the actor's piece, so the actor's id must be a key in Pieces.
            var origin = Pieces[e.Actor.Id];
            // Converts flight points to world space at a fixed height of 0.53.
            Vector3[] nodes = flight.Points.Select(p => new Vector3(p.Item1 - 6.5f, 0.53f, p.Item2 - 3f)).ToArray();
            var direction = (nodes[1] - nodes[0]).normalized;
            // Moves the first node 0.37 forward, along the shot direction for radial barrages and
            // along the piece's facing otherwise, so the shot leaves in front of the model.
            nodes[0] += (radial ? direction : origin.transform.forward) * 0.37f;
            // The firing pose and launch sound play only when the event's Value is zero.
            if (e.Value == 0)
            {
                StartCoroutine(RepairPose(origin));
                effects.Foley(radial ? "ArcDischarge" : "SiegeBoom", 0.9f);
            }
            effects.Burst(nodes[0], color, radial ? 7 : 11, 0.67f);
            StartCoroutine(effects.PowderSmoke(nodes[0], direction));
            var ball = Forge.Part(transform, "Siege shot", Forge.Gem, nodes[0], Vector3.one * 0.112f,
                Forge.Metal(color, 0.22f, 2f));
            var trail = ball.gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.065f; trail.startWidth = 0.052f; trail.endWidth = 0.002f;
            trail.minVertexDistance = 0.012f; trail.sharedMaterial = Forge.Metal(radial ? "7FDBFF" : "FFCF74", 0.2f, 1.5f);
            float distance = 0;
            for (int i = 1; i < nodes.Length; i++) distance += Vector3.Distance(nodes[i - 1], nodes[i]);
            // The total flight time grows with path length and is kept between 0.26 and 0.78
            // seconds. A path of 5 units gives 0.21 + 0.23 = 0.44, a path of 1 unit gives 0.256
            // and is raised to 0.26, and a path of 20 units is capped at 0.78.
            float duration = Mathf.Clamp(0.21f + 0.046f * distance, 0.26f, 0.78f);
            for (int index = 1; index < nodes.Length; index++)
            {
                Vector3 start = nodes[index - 1], end = nodes[index];
                float span = Vector3.Distance(start, end);
                // Each segment gets a share of the total time in proportion to its length, so the
                // shot moves at an even speed. The 0.05 floor stops a division by zero on a
                // zero-length path.
                yield return Ease(duration * span / Mathf.Max(0.05f, distance), t => ball.position = Vector3.Lerp(start, end, t));
                // The first Bounces segment ends are treated as ricochets.
                if (index <= flight.Bounces)
                {
                    effects.Burst(end, "F8BB6A", 8, 0.72f);
                    effects.Foley("BrassClack", 0.33f, position: end);
                }
            }
            Destroy(ball.gameObject);
            // When a claim event is passed, territory is painted the moment the ball lands, using
            // the claim's side and spreading from the shooter's tile.
            if (claim.HasValue)
            {
                Arena.PaintCapture(e.To, claim.Value.TerritorySide, Arena.Point(e.From));
                effects.Sound(ActionKind.Capture, Arena.Point(e.To));
            }

            if (flight.Captures || flight.Victim != null)
            {
                if (radial || flight.Victim != null)
                    Arena.Controls.DeadeyeImpact();
                effects.Burst(nodes[^1], color, 11, 0.85f);
                effects.Foley("SteelImpact", 0.32f, position: nodes[^1]);
                if (flight.Captures)
                    StartCoroutine(effects.Ring(Arena.Point(e.To), color, 0.51f));
            }
        }

        /// <summary>
        /// Decides which result events belong to a large spell animation. With earth set, only
        /// captures and spell impacts from Unbreakable Earth count. Otherwise it takes Nuke spell
        /// impacts, Ash Phoenix element pulses, and all defeats, rescues and captures whatever
        /// their source.
        /// </summary>
        static bool PartOfSpectacle(BattleAction e, bool earth)
        {
            if (earth) return (e.Kind == ActionKind.Capture || e.Kind == ActionKind.SpellImpact) &&
                e.Actor.Card.name == "Unbreakable Earth";
            return (e.Kind == ActionKind.SpellImpact && e.Actor.Card.name == "Nuke") ||
                e.Kind == ActionKind.Defeat || e.Kind == ActionKind.Rescue || e.Kind == ActionKind.Capture ||
                (e.Kind == ActionKind.ElementPulse && e.Actor.Card.name == "Ash Phoenix");
        }

        /// <summary>
        /// Builds the shared shell mesh once, from 25 points tracing a half circle of radius 0.5
        /// from bottom to top with a resolution of 32, and caches it in a static field.
        /// </summary>
        private static Mesh orb => cachedOrb
            ? cachedOrb
            : cachedOrb = Forge.Profile(32, Enumerable.Range(0, 25)
                .Select(i => new Vector2(0.5f * Mathf.Sin(Mathf.PI * i / 24f),
                    -0.5f * Mathf.Cos(Mathf.PI * i / 24f))).ToArray());

        private Transform FallingOrb()
        {
            var group = Forge.Node("Nuke", transform);
            var brass = Forge.Metal("DB9854", 0.71f, 0);
            var fire = Forge.Metal("FF7619", 0.21f, 2.8f);
            Forge.Part(group, "Obsidian shell", orb, Vector3.zero, Vector3.one, Forge.Metal("272437", 0.64f, 0));
            foreach (int side in new[] { -1, 1 })
            {
                Forge.Part(group, "Gilded hoop", Forge.Disc, Vector3.up * (side * 0.19f), new Vector3(0.968f, 0.072f, 0.968f), brass);
                Forge.Part(group, "Molten seam", Forge.Disc, Vector3.up * (side * 0.14f), new Vector3(0.978f, 0.023f, 0.978f), fire);
            }
            // Places ten embers at 36 degree steps around the shell, each one rotated to face
            // outward.
            for (int i = 0; i < 10; i++)
            {
                var rotation = Quaternion.Euler(0, 36 * i, 0);
                Forge.Part(group, "Ember", Forge.Gem, rotation * Vector3.forward * 0.494f,
                    new Vector3(0.101f, 0.17f, 0.054f), fire).localRotation = rotation;
            }
            Forge.Part(group, "Crown", Forge.Disc, Vector3.up * 0.48f, new Vector3(0.34f, 0.19f, 0.34f), brass);
            Forge.Part(group, "Burning crest", Forge.Gem, Vector3.up * 0.62f, new Vector3(0.19f, 0.33f, 0.19f), fire);
            return group;
        }

        private IEnumerator NukeArrival(ArraySegment<BattleAction> results)
        {
            // The impact point is halfway between tile 0 and tile 97.
            var center = (Arena.Point(0) + Arena.Point(97)) * 0.5f;
            var bomb = FallingOrb();
            var trail = bomb.gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = EnergySurface.Get("FF761C"); trail.time = 0.19f;
            // The trail starts switched off so that it draws no streak from where the orb is
            // spawned. It is turned on inside the fall.
            trail.startWidth = 0.38f; trail.endWidth = 0; trail.emitting = false;
            var warning = Magic.Begin("Burn", center + Vector3.up, center, "FF741A");
            effects.Foley("Spells/Nuke Descent", 0.96f);
            yield return Ease(1.06f, t =>
            {
                // The fall value goes from 1 to 0 and speeds up near the end. At t = 0 the orb is
                // 5.1 above the center and 0.95 to the side, and at t = 1 it is 0.4 above the
                // center.
                float fall = 1 - Mathf.Pow(t, 2.45f);
                bomb.position = center + Vector3.up * (0.4f + 4.7f * fall) + Vector3.left * (0.95f * fall);
                bomb.rotation = Quaternion.Euler(0, 290 * t, 12 * fall);
                bomb.localScale = Vector3.one * Mathf.Lerp(1.34f, 0.86f, t * t);
                trail.emitting = true;
                warning.Gate(center, 0.96f - 0.35f * t, t * 2, true);
            });
            warning.Stop();
            Destroy(bomb.gameObject);
            effects.Foley("Spells/Nuke Impact", 1f);
            Arena.Controls.DeadeyeImpact();
            StartCoroutine(BlastCloud(center));
            StartCoroutine(effects.Ring(center, "FFB65C", 7.9f));
            effects.Burst(center + Vector3.up * 0.22f, "FFBB48", 46, 4.5f);
            var playing = new List<Coroutine>();
            // Spell impacts only show health changes on pieces that still exist. Every other
            // result is rendered at the same time as the rest.
            foreach (var e in results)
                if (e.Kind == ActionKind.SpellImpact)
                {
                    if (Pieces.TryGetValue(e.Target.Id, out var piece)) hud.ShowHealthChange(piece, e.Value);
                }
                else playing.Add(StartCoroutine(RenderAction(e, true, false, false)));
            // Waits for every started action. If none were started, a fixed 0.48 second pause
            // stands in so the blast stays on screen.
            foreach (var routine in playing) if (routine != null) yield return routine;
            if (playing.Count == 0) yield return new WaitForSeconds(0.48f);
        }

        private IEnumerator BlastCloud(Vector3 center)
        {
            // The smoke material is created on first use and then reused.
            if (!smokeMaterial) smokeMaterial = new Material(Resources.Load<Shader>("SpellSmoke"));
            Transform root = Forge.Node("Rolling ash", transform);
            var flash = Magic.Begin("Burn", center + Vector3.up, center, "FF7817");
            var clouds = new List<Transform>();
            // Uses 32 puffs when LeafRate is above 0.4, and 16 otherwise.
            int count = CourtSettings.LeafRate > 0.4f ? 32 : 16;
            for (int i = 0; i < count; i++)
            {
                Transform cloud = Forge.Part(root, "Ash", SpellBillboard(), center, Vector3.zero, smokeMaterial);
                cloud.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                clouds.Add(cloud);
            }
            var properties = new MaterialPropertyBlock();
            yield return Ease(1.75f, t =>
            {
                // Two ease-out curves with exponents 3 and 6: traveling reaches its end sooner
                // than opening.
                float opening = 1 - Mathf.Pow(1 - t, 3), traveling = 1 - Mathf.Pow(1 - t, 6);
                flash.Blast(center, t);
                for (int i = 0; i < count; i++)
                {
                    float angle = i * 2.39996f + 0.28f * t, speed = Mathf.Repeat(i * 0.618f, 1);
                    // Every fourth puff starting at 0 is a flattened core that spreads wide near
                    // the ground. The next one is a low puff with little spread. All others rise
                    // into a wobbling column.
                    bool core = i % 4 == 0;
                    bool low = i % 4 == 1;
                    float spread = core ? traveling * (2.1f + speed)
                        : low ? 0.25f * opening
                        : traveling * (0.54f + 0.55f * speed);
                    float height = core ? 0.12f
                        : low ? opening * (0.25f + 1.75f * speed)
                        : opening * (1.82f + 0.37f * Mathf.Sin(i * 4.1f + t * 3));
                    Transform cloud = clouds[i];
                    cloud.position = center + new Vector3(Mathf.Cos(angle) * spread, height, Mathf.Sin(angle) * spread);
                    // Puffs face the camera's rotation, and even and odd indexes spin in opposite
                    // directions.
                    cloud.rotation = Arena.View.transform.rotation * Quaternion.Euler(0, 0, i * 47 + t * (i % 2 == 0 ? 42 : -42));
                    float radius = (0.24f + traveling * (0.74f + speed * 0.52f) + t * 0.42f) * (low ? 0.72f : 1);
                    cloud.localScale = new Vector3(radius, core ? radius * 0.51f : radius, 1);
                    // The last component fades from 1 to 0 between a start time and 0.91 plus up
                    // to 0.09. Core puffs start fading at 0.12 and the others at 0.32.
                    properties.SetVector("_Ash", new Vector4(t, speed,
                        core ? 0 : 1,
                        1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(core ? 0.12f : 0.32f, 0.91f + 0.09f * speed, t))));
                    cloud.GetComponent<Renderer>().SetPropertyBlock(properties);
                }
            });
            flash.Stop();
            Destroy(root.gameObject);
        }

        /// <summary>
        /// Builds a one-unit quad made of two triangles, centered on its origin with full UVs,
        /// once, and caches it.
        /// </summary>
        private static Mesh SpellBillboard()
        {
            if (smokeQuad) return smokeQuad;
            smokeQuad = new Mesh { name = "Ash billboard" };
            smokeQuad.vertices = new[] {
                new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f),
                new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f) };
            smokeQuad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            smokeQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            return smokeQuad;
        }

        private IEnumerator EarthArrival(BattleAction cast, ArraySegment<BattleAction> results)
        {
            var center = (Arena.Point(0) + Arena.Point(97)) * 0.5f;
            var gate = Magic.Begin("Earth", center + Vector3.up, center, "72FF63");
            var apparition = Forge.Node("Earth Titan apparition", transform);
            // The apparition faces 150 degrees for side 0 and 210 degrees for any other side.
            apparition.rotation = Quaternion.Euler(0, cast.Actor.Side == 0 ? 150 : 210, 0);
            var titan = new CosmicRig(apparition, 0, "Earth Titan");
            titan.Begin("Root", 0.72f);
            effects.Foley("Spells/Earth Rising", 0.91f);
            var targets = results.Where(e => e.Kind == ActionKind.Capture).ToArray();
            // The hold time grows by 0.065 seconds for each capture after the first. With 3
            // captures it is 1.61, and the loop runs until 2.16 seconds.
            float last = 1.48f + 0.065f * Mathf.Max(0, targets.Length - 1);
            int sent = 0;
            bool raised = false;
            // The loop advances by frame time instead of using Ease, because the captures start at
            // different points inside one animation.
            for (float t = 0; t < last + 0.55f; t += Time.deltaTime)
            {
                // The gate opens over 0.32 seconds and closes during the last 0.27 seconds. The
                // titan rises from 0.14 seconds and sinks back after the hold time, moving from
                // 2.7 below the center to just above it.
                float opening = Mathf.SmoothStep(0, 1, t / 0.32f) *
                    (1 - Mathf.SmoothStep(0, 1, (t - last - 0.28f) / 0.27f));
                float rise = Mathf.SmoothStep(0, 1, (t - 0.14f) / 0.5f) *
                    (1 - Mathf.SmoothStep(0, 1, (t - last) / 0.4f));
                gate.Gate(center, 1.19f * opening, t, false);
                apparition.localScale = Vector3.one * 1.86f;
                apparition.position = center + Vector3.up * Mathf.Lerp(-2.7f, 0.04f, rise);
                // The pulse animation and its sound start exactly once, on the first frame after
                // 0.59 seconds.
                if (!raised && t > 0.59f)
                {
                    raised = true;
                    titan.Begin("Pulse", 1.1f);
                    effects.Foley("Spells/Earth Pulse", 0.72f);
                }
                titan.Sample(Time.time);
                // Starts capture i at 0.89 + 0.065·i seconds, so with 3 captures they start at
                // 0.89, 0.955 and 1.02. Several can start on one frame when a frame is long.
                while (sent < targets.Length && t >= 0.89f + 0.065f * sent)
                    StartCoroutine(EarthLight(targets[sent++], titan.Source, center));
                yield return null;
            }
            gate.Stop();
            Destroy(apparition.gameObject);
        }

        private IEnumerator EarthLight(BattleAction e, Vector3 start, Vector3 center)
        {
            var point = Arena.Point(e.To);
            var light = Magic.Begin("Transfer", start, point + Vector3.up * 0.09f, "59FF51");
            // Territory is painted only after the light has landed on the tile.
            yield return Ease(0.46f, light.Fly);
            light.Land(false);
            Arena.PaintCapture(e.To, e.TerritorySide, center, "Earth");
            Magic.Accent("Earth", point + Vector3.up * 0.12f, "69FF64");
            effects.Burst(point + Vector3.up * 0.13f, "97FF54", 22, 0.86f);
            effects.Foley("Spells/Earth Seal", 0.51f);
            StartCoroutine(effects.Ring(point, "82FF57", 0.5f));
        }

        public int PrintedCost(Card card) => Match.PrintedCost(card);

        /// <summary>
        /// Returns false without changing anything when the spell cannot be confirmed yet.
        /// </summary>
        internal bool ConfirmSpell()
        {
            if (!CanConfirmSpell) return false;
            if (Guide != null)
            {
                // Under a guide, the spell must be the one the guide expects. Global spells must
                // also be paid with a Shieldbearer, and all other spells must be cast on the
                // guide's current tile.
                if (!Guide.Wants(SelectedSpell.name) ||
                    (UsesPlayCard ? !SpellPayments.Any(i => Match.Hands[0][i].name == "Shieldbearer")
                        : Guide.Current.tile != CastTile)) return false;
            }
            if (Guide != null && SelectedSpell.name == "Expanding Dominion")
                Guide.tilesBeforeSpell = Match.BlueTiles;
            // The name and tiles are read now because Selected and the spell fields are cleared
            // below.
            string played = SelectedSpell.name;
            int tile = CastTile, destination = spellTarget;
            // Ranked plays are sent without a local check, while practice plays stop here if the
            // match rejects the cast.
            if (Ranked)
                SendRankedPlay(Selected, tile, destination, -1, SpellPayments.ToArray());
            else if (!Match.Cast(Selected, tile, destination, SpellPayments.ToArray())) return false;
            if (Guide != null) Guide.index++;
            // The turn and practice action are recorded before Selected and SpellPayments are
            // reset, since the practice action reads both.
            if (!Ranked) RememberTurn(Match.Turn, 0, played, false);
            if (!Ranked) RecordPractice(new PracticeAction {
                kind = "play", choice = choiceIndex, index = Selected, tile = tile,
                destination = destination, discard = SpellPayments.ToArray()
            });
            CancelSpecial();
            Selected = spellTarget = spellSource = -1;
            SpellPayments.Clear();
            // Events are played here only outside ranked games.
            if (!Ranked) StartCoroutine(PlayEvents());
            return true;
        }
    }
}
