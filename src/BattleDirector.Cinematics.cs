/*
 * Stages the board's cinematic beats as coroutines that the class starts on itself: spell
 * signatures, a ghostly multi-target strike, tile claims, a defensive shell, the overtime sweep,
 * and the victor's standard and salute. Most routines build temporary objects or effect handles,
 * then drive them through an Ease callback. As progress t passes flag thresholds, sounds and hits
 * fire exactly once, and the objects are then destroyed or stopped. Spell damage reaches the board
 * through SpellHit at those thresholds, so the timing of a hit lives inside each routine.
 * OnlineOpening works differently: it keeps sending requests to the ranked room server and applies
 * each returned room until the opening phase clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Valrerex.Collection;
using Valrerex.Narration;

namespace Valrerex
{
    /// <summary>
    /// Plays authoritative combat presentation.
    /// </summary>
    public sealed partial class BattleDirector : MonoBehaviour
    {
        /// <summary>True while the cosmetic overtime announcement has the board.</summary>
        internal bool FinaleActive { get; private set; }
        internal bool FinaleComplete { get; private set; }
        /// <summary>
        /// TieIntro is raised together with FinaleActive for the whole of SuddenDeathIntro and
        /// lowered only at its end.
        /// </summary>
        internal bool TieIntro { get; private set; }
        internal Ending Finish { get; private set; }
        internal float FinaleTime { get; private set; }
        internal IEnumerator SuddenDeathIntro()
        {
            // Runs at most once per match through announcedTie, and only on the turn right after
            // ScoreTurn while no winner exists; any other call returns without effect.
            if (announcedTie || Match.Turn != Match.ScoreTurn + 1 || Match.Winner >= 0) yield break;
            announcedTie = true; TieIntro = true; FinaleActive = true;
            effects.Foley("SteelImpact", 0.54f);
            // A slow Byzantine breath travels in over the two facing ranks before the
            // board resumes: Sudden Death is graceful drama, not a warning alarm.
            for (int row = 0; row < Battle.Height; row++)
            {
                foreach (int col in new[] { 6, 7 })
                {
                    // Tile ids are row * 14 + col, so row 2 touches tiles 34 and 35; each ring
                    // takes the tint of the team that owns the tile in Match.Owner.
                    int id = row * Battle.Width + col;
                    StartCoroutine(effects.Ring(Arena.Point(id), Arena.Team(Match.Owner[id]), 0.68f));
                }
                // Seven rows at a 0.065 s stagger spread the sweep over about 0.46 s, then 0.85 s
                // more hold the board before both flags drop.
                yield return new WaitForSeconds(0.065f);
            }
            yield return new WaitForSeconds(0.85f);
            TieIntro = false;
            FinaleActive = false;
        }
        internal bool Ranked { get { return RankedRoom.Current != null; } }
        /// <summary>
        /// True in a ranked room whose revision differs from the one last applied, meaning the
        /// server holds state not yet played back.
        /// </summary>
        internal bool PendingPlayback { get { return Ranked && RankedRoom.Current != null && RankedRoom.Current.revision != appliedRevision; } }

        IEnumerator Sentence(Vector3 p)
        {
            Transform root = Forge.Node("Spectral executioner", transform);
            // Every figure in this production faces its caster, whose eyes are on the
            // enemy ranks — the executioner is seen from behind, not stabbing into the
            // villain's own chest.
            root.rotation = Quaternion.Euler(0f, 180f, 0f);
            var judge = new CosmicRig(root, 0f, "Quantum Reaper");
            judge.Begin("Root", 0.38f);
            // The death's own floor glyph appears under the feet for the whole dance.
            StartCoroutine(Portal(p + Vector3.forward * 0.74f, "A243FF", 0.83f, 1.17f));
            bool swing = false, cut = false;
            yield return Ease(1.08f, delegate (float t)
            {
                // a rises to 1 over the first quarter of t and falls back over the last quarter;
                // at a = 0 the figure sits 0.55 below p at zero scale, and at a = 1 it stands 0.12
                // above at scale 1.55.
                float a = Mathf.SmoothStep(0f, 1f, t * 4f) * Mathf.SmoothStep(0f, 1f, (1f - t) * 4f);
                root.position = p + Vector3.forward * 0.83f + Vector3.up * (0.12f - 0.67f * (1f - a));
                root.localScale = Vector3.one * (1.55f * a);
                // The swing and cut flags make the strike pose start once after t passes 0.28 and
                // the impact fire once after 0.61, however many frames cross those points.
                if (!swing && t > 0.28f) { swing = true; judge.Begin("Strike", 0.66f); }
                judge.Sample(Time.time);
                if (!cut && t > 0.61f)   // an iron smear lands on the hidden target
                {
                    cut = true; effects.Foley("SteelImpact", 0.66f);
                    StartCoroutine(effects.RoyalTrace(p + Vector3.left * 0.7f + Vector3.up * 1.48f,
                        p + Vector3.right * 0.61f, false, false, "E687FF", "Astral", null, true));
                    Magic.Accent("Drain", p + Vector3.up * 0.46f, "A340CF");
                    StartCoroutine(Vapor(p + Vector3.up * 0.61f));
                }
            });
            // The figure exists only for the ease; the Vapor it started keeps running on its own
            // root.
            Object.Destroy(root.gameObject);
        }
        IEnumerator Vapor(Vector3 p)
        {
            // The smoke material is built once and kept in smokeMaterial for every later Vapor.
            if (!smokeMaterial) smokeMaterial = new Material(Resources.Load<Shader>("SpellSmoke"));
            Transform root = Forge.Node("Fading shade", transform);
            var props = new MaterialPropertyBlock();
            var wisps = new Renderer[10];
            for (int i = 0; i < wisps.Length; i++)
                wisps[i] = Forge.Part(root, "Wisp", SpellBillboard(), Vector3.zero, Vector3.zero, smokeMaterial).GetComponent<Renderer>();
            yield return Ease(0.83f, delegate (float t)
            {
                for (int i = 0; i < wisps.Length; i++)
                {
                    var r = wisps[i];
                    // Each wisp copies the camera's rotation every frame so its billboard keeps
                    // facing the view.
                    r.transform.rotation = Arena.View.transform.rotation;
                    // Sideways spread widens from 0.18 to 0.62 and height climbs with t, while the
                    // Cos(i) terms give each of the ten wisps its own fixed depth and rise rate.
                    r.transform.position = p + new Vector3(
                        Mathf.Sin(i * 4f + t) * (0.18f + t * 0.44f),
                        t * (0.82f + 0.4f * Mathf.Cos(i)), Mathf.Cos(i) * 0.26f);
                    r.transform.localScale = Vector3.one * (0.77f + t);
                    // One property block is reused for every wisp; only the per-wisp second
                    // component (i * 0.317) differs between them, and the fourth component runs
                    // from 1 down to 0 as t advances.
                    props.SetVector("_Ash", new Vector4(t, i * 0.317f, 0f, 1f - t));
                    r.SetPropertyBlock(props);
                }
            });
            Object.Destroy(root.gameObject);
        }
        // Defensive volley: a crystal shell rises between the ranks. A breaking shell
        // shatters and releases the volley onward to its targets; any other shell
        // simply retreats into the battlefield.
        IEnumerator Mirror(BattleAction cast, BattleAction[] hits)
        {
            // Change == 1 selects the breaking variant; every other value plays the retreating
            // shell.
            bool breaks = cast.Change == 1;
            Vector3 p = Middle + Vector3.up * 1.18f;
            var mirror = new Window(this, 2);
            var glow = Magic.Begin("Shelter", p + Vector3.up, p, "8DEBFF");
            // The breaking dash comes in from 4 units right of the shell for side 0 and 4 units
            // left for side 1.
            if (breaks)
                StartCoroutine(Dash(p + Vector3.right * (cast.Actor.Side == 0 ? 4f : -4f) + Vector3.up,
                    p, "F195FF", 0.43f));
            yield return Ease(breaks ? 0.49f : 0.75f, delegate (float t)
            {
                // Conspicuous arrival and exit: the shell rises from the battlefield and
                // retreats into it instead of merely popping in or out of sight.
                float arrive = Mathf.SmoothStep(0f, 1f, t * 4f), a =
                    arrive * (breaks ? 1f : Mathf.SmoothStep(0f, 1f, (1f - t) * 3f));
                // arrive reaches 1 a quarter of the way through; a breaking shell then stays at
                // full size until it shatters, while a retreating one shrinks over the last third,
                // e.g. at t = 0.9, a = SmoothStep(0.3) ≈ 0.22.
                mirror.Set(p, 1.68f * a, 2.08f * a, t, a);
                glow.Facets(p, t, a, false);
            });
            // The window closes before the shatter phase, so the burst plays out through the glow
            // facets alone.
            mirror.Close();
            if (breaks)
            {
                effects.Foley("Spells/Mirror Break", 0.87f); // chemical glass bursting
                // One dash leaves the shell for each hit's tile; the hits themselves are not
                // applied here.
                foreach (var h in hits)
                    StartCoroutine(Dash(p, Arena.Point(h.To) + Vector3.up * 0.4f, "9EFFFF", 0.38f));
                yield return Ease(0.48f, delegate (float t) { glow.Facets(p, t, 1f - t, true); });
            }
            glow.Stop();
        }
        IEnumerator Hatch(Vector3 p, bool evolved)
        {
            // Evolved hatchings get a larger portal and fissure (1.12 against 0.67) and a louder
            // pulse.
            float size = evolved ? 1.12f : 0.67f;
            StartCoroutine(Portal(p, "FF501B", size, 0.93f));
            var lava = Magic.Begin("Burn", p + Vector3.up, p, "FF5714");
            yield return Ease(0.42f, delegate (float t) { lava.Fissure(p, t, size); });
            lava.Stop();
            effects.Foley("Spells/Earth Pulse", evolved ? 0.67f : 0.38f);
            effects.Burst(p + Vector3.up * 0.21f, "FF8522", 42, 2.0f);
            Magic.Accent("Fracture", p, "FF6129");
            // Vapor is started, not awaited, so Hatch returns while the smoke still rises.
            StartCoroutine(Vapor(p));
        }
        Transform RaiseStandard(int side, Vector3 point, Quaternion facing)
        {
            Transform standard = Forge.Node("Victor's field standard", transform);
            standard.position = point;
            // Only the yaw of facing is used, so a tilted facing still plants the standard
            // upright.
            standard.rotation = Quaternion.Euler(0f, facing.eulerAngles.y, 0f);
            Material bronze = Forge.Metal("D4AA62", 0.78f, 0f);
            Forge.Part(standard, "Bronze shaft", Forge.Disc, Vector3.up * 1.42f, new Vector3(0.072f, 2.84f, 0.072f), bronze);
            Forge.Part(standard, "Crossbar", Forge.Block, Vector3.up * 2.74f, new Vector3(1.62f, 0.065f, 0.085f), bronze);
            Forge.Part(standard, "Finial", Forge.Spike, Vector3.up * 2.98f, new Vector3(0.22f, 0.46f, 0.22f), bronze);
            Transform colours = Forge.Node("Faction colours", standard);
            colours.localPosition = new Vector3(0f, 2.71f, -0.07f);
            colours.gameObject.AddComponent<Heraldry>().Hang(side, 1.45f, 2.05f);
            // It is returned at zero scale, so the caller must grow it into view.
            standard.localScale = Vector3.zero;
            return standard;
        }
        IEnumerator FactionSalute(int side, Vector3 basePoint, Quaternion facing)
        {
            Vector3 crest = basePoint + Vector3.up * 2.9f;
            Vector3 cross = facing * Vector3.right;
            string tint = side == 0 ? "8EDCFF" : "FF8051";
            for (int i = -2; i <= 2; i++)
            {
                // Five sparks spread 0.76 apart along facing's right and form an arch: the centre
                // sits 1.25 above the crest and the outer pair 0.93 above it.
                Vector3 spark = crest + cross * i * 0.76f + Vector3.up * (1.25f - 0.16f * Mathf.Abs(i));
                // Side 0 traces run inward from each spark to the crest; side 1 traces run outward
                // from the crest.
                StartCoroutine(effects.RoyalTrace(side == 0 ? spark : crest, side == 0 ? crest : spark,
                    false, false, tint, null, null, true));
                yield return new WaitForSeconds(0.075f);
            }
            // The closing burst follows about 0.375 s of staggered traces.
            effects.Burst(crest, side == 0 ? "C4F3FF" : "FFC378", 36, 1.85f);
        }
        IEnumerator OvertimeBreak(Vector3 decidingTile, int side)
        {
            for (int col = 0; col < 7; col++)
            {
                for (int team = 0; team < 2; team++)
                {
                    // 42 is the first tile of row 3; team 0 walks columns 0 to 6 and team 1 walks
                    // 13 down to 7, so col 0 lights tiles 42 and 55 and col 6 meets at 48 and 49.
                    Vector3 point = Arena.Point(42 + (team == 0 ? col : 13 - col));
                    effects.Burst(point, Arena.Team(team), 10, 1.4f);
                    // Only the final pair, the centre tiles, sends a trace to the deciding tile,
                    // in the winning side's tint.
                    if (col == 6)
                        StartCoroutine(effects.RoyalTrace(point, decidingTile + Vector3.up * 0.18f,
                            false, false, Arena.Team(side), null, null, true));
                }
                yield return new WaitForSeconds(0.085f);
            }
        }
        /// <summary>
        /// Lists the card names that have a signature sequence in Legends; names without an
        /// explicit case there fall to its default branch.
        /// </summary>
        static bool Legend(string n)
        {
            return n == "Ascension" || n == "Awakening Protocol" || n == "Territorial Collapse" || n == "Omnistrike"
                || n == "Event Horizon" || n == "Celestial Judgement" || n == "Arcane Overload"
                || n == "Deathmark" || n == "Mind Control" || n == "Curse of Weakness";
        }
        IEnumerator Legends(BattleAction cast, BattleAction[] hits)
        {
            string n = cast.Actor.Card.name; var p = Arena.Point(cast.To);
            // The sound path is built from the card name, one signature clip per legend.
            effects.Foley("Spells/Signature " + n, 0.80f);
            switch (n)
            {
                case "Event Horizon":
                    // Event Horizon opens one gate at the target and another at the cast's origin,
                    // both running at once.
                    StartCoroutine(VoidGate(p)); StartCoroutine(VoidGate(Arena.Point(cast.Origin)));
                    yield return new WaitForSeconds(0.31f); break;
                case "Awakening Protocol":
                    StartCoroutine(Portal(p, "89FF49", 0.88f, 1.34f)); StartCoroutine(Roots(p));
                    yield return new WaitForSeconds(0.38f); break;
                case "Territorial Collapse":
                    StartCoroutine(effects.Ring(Middle, "FF9060", 4f)); yield return new WaitForSeconds(0.15f); break;
                case "Omnistrike":
                    // Omnistrike starts its portal and returns immediately, with no wait.
                    StartCoroutine(Portal(p, "67EFFF", 0.61f, 0.91f)); break;
                case "Arcane Overload":
                    // Arcane Overload and the two heavenly spells are awaited in full, and they
                    // apply the hits themselves.
                    yield return Overcharge(cast, p + Vector3.up * 0.44f, hits); break;
                case "Celestial Judgement": case "Ascension":
                    yield return Heaven(n == "Ascension", p, cast, hits); break;
                default:
                    // Deathmark, Mind Control and any other name reaching here share this binding
                    // sequence and differ only in tint.
                    string tint = n == "Deathmark" ? "D35AFF" : n == "Mind Control" ? "995AFF" : "8132BA";
                    StartCoroutine(Portal(p, tint, 0.56f, 0.75f));
                    var binding = Magic.Begin("Astral", p + Vector3.up, p, tint);
                    yield return Ease(0.46f, delegate (float t) { binding.BindSign(p, n, t); });
                    binding.Stop(); effects.Burst(p + Vector3.up * 0.45f, tint, 22, 0.8f);
                    yield return new WaitForSeconds(0.16f); break;
            }
        }
        IEnumerator VoidGate(Vector3 p)
        {
            var w = new Window(this, 4);
            yield return Ease(1.14f, delegate (float t)
            {
                // The gate opens over the first 29% of t and closes over the last 27%, holding
                // full size in between; at t = 0.5 both ratios exceed 1, so a = 1.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Min(t / 0.29f, (1f - t) / 0.27f));
                w.Set(p + Vector3.up * 0.48f, 1.84f * a, 1.84f * a, t, a);
            });
            w.Close();
        }
        IEnumerator Roots(Vector3 p)
        {
            var forest = Magic.Begin("Astral", p + Vector3.up, p, "91FF43");
            yield return Ease(1.45f, delegate (float t) { forest.Vines(p, t); });
            forest.Stop();
        }
        IEnumerator Heaven(bool ascend, Vector3 p, BattleAction cast, BattleAction[] hits)
        {
            Transform body = null; CosmicRig angel = null;
            // The piece nearest p, from either side, is taken as the ally; with no pieces it is
            // null and origin falls back to p.
            var ally = Pieces.Values.OrderBy(x => (x.transform.position - p).sqrMagnitude).FirstOrDefault();
            Vector3 origin = ally ? ally.transform.position : p;
            // Ascension centres on the target itself; Celestial Judgement uses a point 1.25
            // forward of the board's middle.
            Vector3 sky = ascend ? p : Middle + Vector3.forward * 1.25f;
            if (!ascend)
            {
                body = Forge.Node("Celestial envoy", transform); body.localScale = Vector3.one * 1.65f;
                body.rotation = Quaternion.LookRotation(Vector3.back);   // toward the enemy ranks
                angel = new CosmicRig(body, 0f, "Solara, the Ascendant"); angel.Begin("Root", 0.42f);
            }
            StartCoroutine(Portal(sky, "FFE397", 1.00f, 1.43f));
            var halo = Magic.Begin("Astral", sky + Vector3.up, sky, "FFBD41");
            bool heal = false, fire = false, land = false;
            yield return Ease(1.54f, delegate (float t)
            {
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Min(t / 0.34f, (1f - t) / 0.26f));
                // Ascension lifts the halo 0.64 at full strength; the envoy descends from 2.86
                // above the sky point down to 0.56 as a rises.
                Vector3 o = sky + Vector3.up * (ascend ? 0.64f * a : 0.56f + 2.30f * (1f - a));
                // For Ascension the ally itself is raised with the halo and is put back at origin
                // once the ease ends.
                if (ascend && ally) ally.transform.position = origin + Vector3.up * 0.64f * a;
                if (body) { body.position = o; body.localScale = Vector3.one * 1.65f * a; angel.Sample(Time.time); }
                Vector3 wingCentre = o + Vector3.up * (ascend ? 0.54f : 0.86f);
                halo.Pinions(wingCentre, sky, a, t, Arena.View.transform.right);
                if (!heal && t > 0.30f) { heal = true; if (!ascend) StartCoroutine(Dash(wingCentre, p + Vector3.up * 0.44f, "90FFE3", 0.22f)); }
                // Hits resolve in two waves. At t > 0.48, SpellHit strikes the caster's own side
                // and dashes fly to enemy tiles. At t > 0.69, the enemy hits land with a ring.
                // Hits with no Target are never applied.
                if (!fire && t > 0.48f)
                {
                    fire = true; angel?.Begin("Strike", 0.61f); Magic.Accent("Restore", p, "FFE699");
                    foreach (var h in hits) if (h.Target != null && h.Target.Side == cast.Actor.Side) SpellHit(h);
                    foreach (var h in hits) if (h.Target != null && h.Target.Side != cast.Actor.Side)
                        StartCoroutine(Dash(wingCentre, Arena.Point(h.To) + Vector3.up * 0.48f, "FFE479", 0.31f));
                }
                if (!land && t > 0.69f)
                {
                    land = true; StartCoroutine(effects.Ring(p, "FFE279", 1.64f));
                    foreach (var h in hits) if (h.Target != null && h.Target.Side != cast.Actor.Side)
                    { SpellHit(h); Magic.Accent("Burn", Arena.Point(h.To), "FFBF43"); }
                }
            });
            if (ascend && ally) ally.transform.position = origin;
            halo.Stop();
            if (body) Object.Destroy(body.gameObject);
        }
        IEnumerator Overcharge(BattleAction cast, Vector3 target, BattleAction[] hits)
        {
            var cam = Arena.View;
            // The orb hangs one unit left of the middle for side 0 and one unit right for side 1.
            var orb = Middle + Vector3.up * 1.65f + Vector3.right * (cast.Actor.Side == 0 ? -1f : 1f);
            // The charge starts from a fixed viewport point per side, placed at the orb's own
            // camera depth so both points lie at the same distance from the view.
            var start = cam.ViewportToWorldPoint(new Vector3(cast.Actor.Side == 0 ? 0.89f : 0.62f,
                cast.Actor.Side == 0 ? 0.13f : 0.91f, cam.WorldToViewportPoint(orb).z));
            var shock = Magic.Begin("Astral", orb, target, "538AFF");
            yield return Ease(1.04f, delegate (float t)
            {
                // Charge sees Value clamped to 0..10; the burst and ring below use it as given, so
                // Value 4 yields 34 particles and a ring of 0.99.
                shock.Charge(start, orb, target, Mathf.Clamp(cast.Value, 0, 10), t);
            });
            shock.Stop();
            // Every hit resolves at once, after the charge completes.
            foreach (var h in hits) SpellHit(h);
            Magic.Accent("Fracture", target, "76BFFF");
            effects.Burst(target, "AADCFF", 22 + cast.Value * 3, 1.1f);
            StartCoroutine(effects.Ring(target, "669DFF", 0.55f + 0.11f * cast.Value));
        }
        // One board, two vocabularies. Ordinary claims dip the tile along a fault;
        // a Deathmark claim sends a soul wisp to it instead.
        IEnumerator Claim(BattleAction e, Vector3 a, Vector3 b)
        {
            bool spirit = e.Trait == "Deathmark";
            // Claims are staggered by tile: To = 13 waits 0.023 * 5 ≈ 0.115 s, and ids with equal
            // remainders mod 8 start together.
            yield return new WaitForSeconds(0.023f * (e.To % 8));
            if (spirit)
            {
                var soul = Magic.Begin("Astral", a, b, "D44BFF");
                yield return Ease(0.57f, delegate (float t) { soul.Wisp(a, b, t, e.To); });
                soul.Stop();
                effects.Foley("Spells/Deathmark Impact", 0.23f);
                // The Deathmark tile is painted only after the wisp arrives.
                Arena.Paint(e.To, e.TerritorySide);
                effects.Sound(e.Kind, b);
            }
            else
            {
                var slab = Arena.MovingSlab(e.To); Vector3 origin = slab.localPosition;
                var fault = Magic.Begin("Astral", b + Vector3.up, b, "FF6D34");
                bool painted = false;
                yield return Ease(0.73f, delegate (float t)
                {
                    // The dip is deepest (0.26) at t = 0.5, which is when the tile is painted and
                    // the claim sound plays; painted keeps that to a single frame.
                    float dip = Mathf.Sin(Mathf.PI * t);
                    slab.localPosition = origin + Vector3.down * (0.26f * dip);
                    fault.Rift(b, t, e.To);
                    if (!painted && t >= 0.5f)
                    {
                        painted = true; Arena.Paint(e.To, e.TerritorySide); effects.Sound(e.Kind, b);
                    }
                });
                // The slab returns to its exact start position so repeated claims do not drift.
                slab.localPosition = origin; fault.Stop();
            }
            effects.Burst(b + Vector3.up * 0.09f, spirit ? "D384FF" : "FFBC77", 9, 0.45f);
        }
        IEnumerator SpectralVolley(BattleAction[] group)
        {
            // The whole group shares group[0]'s actor; if that piece is not on the board, nothing
            // plays.
            if (!Pieces.TryGetValue(group[0].Actor.Id, out var actor)) yield break;
            var ghosts = new List<(Renderer renderer, Mesh mesh, bool skinned)>();
            foreach (var r in actor.GetComponentsInChildren<Renderer>())
            {
                // Foil overlays, matched by name or by shader, are left out of the echo.
                if (!r.enabled || r.name.Contains("Edition foil")) continue;
                if (r.sharedMaterial && r.sharedMaterial.shader.name == "Valrerex/Unit Foil")
                    continue;
                // Skinned renderers get a fresh mesh, baked each frame to follow the pose; plain
                // meshes reuse their shared mesh, so only the baked ones are destroyed at the end.
                if (r is SkinnedMeshRenderer skinned && skinned.sharedMesh) ghosts.Add((r, new Mesh(), true));
                else if (r is MeshRenderer && r.TryGetComponent(out MeshFilter filter) && filter.sharedMesh)
                    ghosts.Add((r, filter.sharedMesh, false));
            }
            // The echo material is created per volley and destroyed when it ends.
            var mat = new Material(Resources.Load<Shader>("TraitEcho"));
            actor.Character?.Begin("Strike", 0.94f);
            bool landed = false;
            yield return Ease(0.94f, delegate (float t)
            {
                actor.Character?.StrikePose(t);
                // CourtPose receives -1 on the final frame instead of t.
                actor.CourtPose(t >= 1f ? -1f : t);
                // The echo fades in over the first 22% of t and out over the last 29%.
                float haze = Mathf.SmoothStep(0f, 1f, Mathf.Min(t / 0.22f, (1f - t) / 0.29f));
                mat.SetColor("_Ink", new Color(0.18f, 1.5f, 2.6f, haze * 0.79f));
                foreach (var ghost in ghosts) if (ghost.skinned)
                    ((SkinnedMeshRenderer)ghost.renderer).BakeMesh(ghost.mesh);
                foreach (var a in group)
                {
                    var target = Arena.Point(a.To);
                    var start = actor.transform.position;
                    var dir = (target - start).normalized;
                    // A target at the actor's own position would give a zero direction, so right
                    // is used instead.
                    if (dir.sqrMagnitude < 0.1f) dir = Vector3.right;
                    // travel is the gap kept short of the target: about 0.91 most of the time,
                    // dropping to 0.33 at t = 0.58 for the lunge; reach completes by t = 0.41
                    // while the ghost arcs up to 0.32.
                    float travel = 0.91f - 0.58f * Mathf.Exp(-70f * (t - 0.58f) * (t - 0.58f)), reach = Mathf.Clamp01(t / 0.41f);
                    // The matrix moves the actor's mesh to its own origin, swaps the actor's
                    // facing for one toward the target, then places it along the path.
                    Matrix4x4 drift = Matrix4x4.TRS(
                        Vector3.Lerp(start, target - dir * travel, Mathf.SmoothStep(0f, 1f, reach))
                        + Vector3.up * 0.32f * Mathf.Sin(Mathf.PI * reach),
                        Quaternion.LookRotation(dir) * Quaternion.Inverse(actor.transform.rotation), Vector3.one)
                        * Matrix4x4.Translate(-start);
                    foreach (var ghost in ghosts)
                        for (int i = 0; i < ghost.mesh.subMeshCount; i++)
                            Graphics.DrawMesh(ghost.mesh, drift * ghost.renderer.localToWorldMatrix,
                                mat, actor.gameObject.layer, Arena.View, i,
                                null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
                    // landed is only set after the loop, so every action in the group lands in the
                    // same frame once t reaches 0.57.
                    if (!landed && t >= 0.57f)
                    {
                        if (a.Target != null && Pieces.TryGetValue(a.Target.Id, out var hit)) hit.Recoil = 0.52f;
                        // lastVictim records the tile each actor last struck.
                        lastVictim[a.Actor.Id] = a.To;
                        SpellHit(a); effects.Burst(target + Vector3.up * 0.50f, "86F8FF", 20, 0.79f);
                        Magic.Accent("Fracture", target, "60EBFF");
                    }
                }
                landed |= t >= 0.57f;
            });
            foreach (var ghost in ghosts)
                if (ghost.skinned) Object.Destroy(ghost.mesh);
            Object.Destroy(mat);
        }
        // A light heartbeat/read poll drives the online opening pick until the room leaves it.
        IEnumerator OnlineOpening()
        {
            // Starts from the cached room, copying its mask and lock into the HUD so a rejoin
            // shows the pick already made.
            var room = RankedRoom.Current; hud.ShowOpening();
            hud.pickMask = room.openingMask; hud.pickLocked = room.openingLocked;
            // Entering while the room is already in reveal marks a rejoin, and the reveal then
            // shows an empty mask rather than the stored one.
            bool shown = false, rejoinedReveal = room.openingPhase == "reveal";
            // serial is sent as the move's ward, one higher per request, and is raised to the
            // server's openingSerial after every reply so it only grows.
            int serial = room.openingSerial;
            yield return new WaitForSecondsRealtime(0.26f);
            while (Ranked && !rankedToken.IsCancellationRequested)
            {
                // An empty phase means the opening is over: the room is applied, the journal reset
                // and the report timer started before the loop is left.
                if (string.IsNullOrEmpty(room.openingPhase))
                {
                    ApplyRoom(room); journal.Reset(Match); reportStart = Time.realtimeSinceStartup; break;
                }
                // kind defaults to a plain poll; each phase below may replace it.
                string kind = "openingPoll";
                if (room.openingPhase == "loading") { hud.pickStatus = "Waiting for both players…"; kind = "openingReady"; }
                else if (room.openingPhase == "pick")
                {
                    hud.pickDuration = Mathf.Max(1, room.openingSeconds);
                    // The deadline takes the server's remaining ms minus the time since the reply
                    // arrived, floored at zero; 8000 ms with 1.5 s elapsed leaves 6.5 s of
                    // unscaled time.
                    hud.pickUntil = Time.unscaledTime + Mathf.Max(0f, room.openingMs / 1000f
                        - (Time.realtimeSinceStartup - room.received));
                    // A lock reported by the server overrides the local choice.
                    if (room.openingLocked) { hud.pickLocked = true; hud.pickMask = room.openingMask; }
                    hud.pickStatus = "";
                    // A pick is sent only while the server is unlocked and either the local mask
                    // differs or the player has locked locally.
                    if (!room.openingLocked && (hud.pickMask != room.openingMask || hud.pickLocked)) kind = "openingPick";
                }
                else if (room.openingPhase == "reveal")
                {
                    if (!shown)
                    {
                        // The reveal is applied and played once; later passes only acknowledge it
                        // with openingSeen.
                        ApplyRoom(room); hud.pickMask = rejoinedReveal ? 0 : room.openingMask;
                        yield return hud.RevealOpening(); shown = true;
                    }
                    kind = "openingSeen";
                }
                // choice is 1 for a locked pick and 0 otherwise.
                var move = new RankedMove { kind = kind, index = hud.pickMask, choice = hud.pickLocked ? 1 : 0, ward = ++serial };
                var request = rankedAccount.RankedRequest("rooms/" + room.code + "/action",
                    JsonUtility.ToJson(new RankedCommand { revision = room.revision, move = move }), rankedToken);
                while (!request.IsCompleted) yield return null;
                // The request is awaited by yielding each frame; a cancellation during the wait
                // leaves the loop without applying the reply.
                if (rankedToken.IsCancellationRequested) break;
                bool offline = false;
                // Parse builds on the previous room; any failure keeps the old room, shows the
                // reconnecting text and retries after 0.55 s.
                try { room = RankedRoom.Parse(request.GetAwaiter().GetResult(), room); RankedRoom.Current = room; serial = Math.Max(serial, room.openingSerial); }
                catch (Exception) { offline = true; hud.pickStatus = room.Reconnecting; }
                if (offline) yield return new WaitForSecondsRealtime(0.55f);
                else if ((room.openingPhase == "pick" && room.openingMask == hud.pickMask && room.openingLocked == hud.pickLocked)
                    || room.openingPhase == "loading" || (shown && room.openingPhase == "reveal"))
                {
                    // When nothing is pending (the server echoes the local pick, players are still
                    // loading, or the reveal was shown), the next poll waits up to 0.22 s, cut
                    // short in the pick phase as soon as the local pick changes; otherwise the
                    // loop sends again at once.
                    float soon = Time.unscaledTime + 0.22f;
                    while (Time.unscaledTime < soon && (room.openingPhase != "pick"
                        || room.openingMask == hud.pickMask && room.openingLocked == hud.pickLocked))
                        yield return null;
                }
            }
            // Every exit, including cancellation or leaving ranked, hides the opening HUD.
            hud.HideOpening();
        }
    }
}
