/*
 * Coroutines that stage board animation for a captured tile and for the end of a match, both
 * inside one partial BattleDirector. CaptureAction picks one staging branch for a capture, and
 * every branch ends by calling the local Land, which is what actually recolours the tile.
 * ShowFinale runs a timed sequence with a camera sweep, orbiting runes, a recolour wave and a
 * rising banner. It drives that sequence with FinaleTime and reports progress through
 * FinaleActive, FinaleComplete, BlueCount and RedCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        Guard Guard => new(Match);
        IEnumerator CaptureAction(BattleAction e, Vector3 start, Vector3 end, string team)
        {
            // Commits the capture. When From equals To, the owner comes from Guard.Owner with the
            // match Mastermind instead of the Controller. Capturing the QuickeningTile also hands
            // both anchors, 0 and 1, to the controller.
            void Land()
            {
                Arena.Paint(e.To, e.From == e.To ? Guard.Owner(e.To, Match.Mastermind) : e.Controller);
                if (Match.QuickeningTile == e.To)
                {
                    Arena.Anchor(0, e.Controller);
                    Arena.Anchor(1, e.Controller);
                }
            }

            // Branches are tested in order and each ends the coroutine, so a card matching an
            // earlier branch never reaches the later ones.
            if (e.Actor.Card.name == "Territorial Collapse" || e.Trait == "Deathmark")
            {
                yield return Claim(e, start, end);
                yield break;
            }

            // A siege needs a valid Origin that differs from the target tile. Otherwise it falls
            // through to the generic branches.
            if (e.Trait == "Siege" && e.Origin >= 0 && e.Origin != e.To)
            {
                Vector3 source = Arena.Point(e.Origin);
                float siegeAt = Time.time;
                Stage.CueAt("Siege", source, end, false, false, 0.74f, true);
                // Polls each frame with the elapsed seconds since the cue until TraitStage reports
                // the hit. The stamp and the claim wait for that moment.
                while (!TraitStage.SiegeLanded(Time.time - siegeAt))
                    yield return null;
                hud.Stamp("Siege", end, false);
                LandClaim(e, source, end, team, 0.51f);
                yield break;
            }

            // The trail starts only if the piece moved and has a Character. Otherwise the tile is
            // painted at once.
            if (CosmicRig.Captures(e.Actor.Card.name))
            {
                if (e.From != e.To && Pieces.TryGetValue(e.Actor.Id, out Miniature piece) && piece.Character != null)
                {
                    // The trail component is added on first use and reused on later captures.
                    CaptureTrails trails = GetComponent<CaptureTrails>();
                    if (trails == null) trails = gameObject.AddComponent<CaptureTrails>();
                    yield return trails.Send(piece, end, Land);
                }
                else
                    Land();
                yield break;
            }

            if (e.Actor.Card.name == "Shifting Borders")
            {
                // Staggers simultaneous border shifts by tile index. For example, To = 10 gives 10
                // % 7 = 3, so the wait is 0.165 s.
                yield return new WaitForSeconds(0.055f * (e.To % 7));
                yield return effects.RoyalTrace(start + Vector3.up * 0.65f, end + Vector3.up * 0.12f,
                    false, tint: team, impact: Land);
                yield return effects.Ring(end, team, 0.58f);
                yield break;
            }
            // This check comes after the cosmic and border branches, so those still animate a
            // capture where From equals To.
            if (e.From == e.To) { Land(); yield break; }
            if (e.Actor.Card.ability == "Rally" && Pieces.TryGetValue(e.Actor.Id, out Miniature rallier))
            {
                yield return effects.RoyalTrace(rallier.WardOrigin, end + Vector3.up * 0.08f,
                    false, tint: "E9C982", impact: Land);
                yield break;
            }
            bool dispatch = e.Actor.Card.ability == "Dispatch";
            if (dispatch) effects.Foley("Conquest/Pip the Messenger/ability", 0.55f);
            // Dispatch launches from a higher offset, 0.42 instead of 0.17, and uses a fixed
            // colour instead of the team default.
            yield return effects.RoyalTrace(start + Vector3.up * (dispatch ? 0.42f : 0.17f),
                end + Vector3.up * 0.045f, false, tint: dispatch ? "ECC88A" : null, impact: Land);
        }

        internal IEnumerator ShowFinale()
        {
            // Returns at once while a finale is already running, so a second call doesn't restart
            // it.
            if (FinaleActive) yield break;
            FreezeReport();
            FinishPractice();
            Battle b = Match;
            int winner = b.Winner;
            // Forfeits and inactivity skip the show. The board is painted with the current owners,
            // the counts are set, and the coroutine waits 0.6 s of unscaled time.
            if (localForfeit || Ranked &&
                (RankedRoom.Current.reason == "inactivity" || RankedRoom.Current.reason == "forfeit"))
            {
                Finish = Ending.Forfeit;
                FinaleActive = true;
                FinaleComplete = false;
                FinaleTime = 0f;
                BlueCount = b.BlueTiles;
                RedCount = Battle.Area - BlueCount;
                effects.Handoff(winner);
                for (int i = 0; i < Battle.Area; i++)
                    Arena.Paint(i, b.Owner[i]);
                while (FinaleTime < 0.6f)
                {
                    FinaleTime += Time.unscaledDeltaTime;
                    yield return null;
                }
                FinaleComplete = true;
                yield break;
            }

            // Ending precedence: a Mastermind tile wins first. Otherwise a Turn past ScoreTurn
            // gives Overtime, a Turn equal to ScoreTurn gives Reckoning, and an earlier Turn gives
            // Exhaustion.
            Finish = b.MastermindTile >= 0 ? Ending.Mastermind
                   : b.Turn > b.ScoreTurn   ? Ending.Overtime
                   : b.Turn == b.ScoreTurn  ? Ending.Reckoning : Ending.Exhaustion;
            FinaleActive = true; FinaleComplete = false; FinaleTime = 0f;
            RedCount = BlueCount = 0;

            bool magic = Finish == Ending.Mastermind;
            bool tally = Finish == Ending.Reckoning;
            int focusTile = magic ? b.MastermindTile : b.LastClaim;
            // Falls back to a fixed tile when nothing was claimed or the deck ran out: 51 for
            // winner 0 and 46 otherwise.
            if (focusTile < 0 || b.DeckExhausted) focusTile = 42 + (winner == 0 ? 9 : 4);
            Vector3 focus = Arena.Point(focusTile);
            int direction = winner == 0 ? 1 : -1;
            string team = Valrerex.Arena.Team(winner);
            Transform camera = Arena.View.transform;
            Vector3 cameraStart = camera.position;
            Quaternion cameraStartAngle = camera.rotation;
            Quaternion cameraMagicAngle = Quaternion.Euler(magic ? 30 : 39, direction * (magic ? 16 : 9), 0);
            Quaternion cameraTallyAngle = Quaternion.Euler(tally ? 55 : 43, direction * 5, 0);
            // Pulls the camera back on screens narrower than 1.5:1. An aspect of 1.0 gives a
            // factor of 1.5, while wider screens keep 1.
            float cameraFit = Mathf.Max(1, 1.5f / Arena.View.aspect);
            Vector3 cameraMagic = (tally ? Vector3.zero : focus) + Vector3.up * 0.45f -
                                  cameraMagicAngle * Vector3.forward * ((tally ? 18 : 11.8f) * cameraFit);
            Vector3 cameraTally = new Vector3(0, .45f, 0) - cameraTallyAngle * Vector3.forward * (19.6f * cameraFit);
            Transform victoryFlag = RaiseStandard(winner,
                tally ? new Vector3(direction * .65f, .13f, 1) : focus + Vector3.forward * .38f, cameraTallyAngle);
            Transform[] rune = new Transform[magic ? 5 : 0];
            // The recolour wave spreads outward from the focus. Tiles at equal distance are
            // ordered by tile / 14.
            int[] order = Enumerable.Range(0, Battle.Area).OrderBy(tile => (Valrerex.Arena.Point(tile) - focus).sqrMagnitude)
                                                       .ThenBy(tile => tile / Battle.Width).ToArray();
            FinaleLighting sky = Forge.Node("Finale lighting", transform).gameObject.AddComponent<FinaleLighting>();
            this.victoryFlag = victoryFlag.gameObject;
            victoryLight = sky.gameObject;
            sky.Prepare(Arena, b, Finish, focus, order);
            for (int i = 0; i < rune.Length; i++)
            {
                rune[i] = sky.Seal(i);
                rune[i].localScale = Vector3.zero;
            }
            Heraldry banner = victoryFlag.GetComponentInChildren<Heraldry>();
            banner.Unfurl = 0;
            int painted = 0;
            int made = 0;
            int lastColumn = -1;
            bool burst = false;
            bool banked = false;
            // Timeline for Reckoning with cards left: the burst is at 1 s and the wave ends at
            // 3.35 s. Overtime then runs from 3.73 s to 5.08 s, and the banner starts at 5.16 s,
            // so the loop ends at 6.46 s.
            float conquestAt = magic ? 1.88f : 1f;
            float finaleAt = conquestAt + (tally ? 2.35f : 1.45f);
            bool overtime = (tally || Finish == Ending.Overtime) && !b.DeckExhausted;
            int overtimePainted = 0;
            float overtimeAt = finaleAt + .38f;
            float overtimeDuration = tally ? 1.35f : 1.1f;
            float bannerAt = (overtime ? overtimeAt + overtimeDuration : finaleAt) + .08f;
            effects.Foley(magic ? "Conquest/Malachar the Mastermind/ability" :
                          tally ? "GearIdle" : "AirRush", .69f);
            if (Finish == Ending.Overtime && !b.DeckExhausted) StartCoroutine(OvertimeBreak(focus, winner));
            while (FinaleTime < bannerAt + 1.3f)
            {
                float passed = FinaleTime;
                // The second argument is the wave's progress and is negative before conquestAt.
                sky.Expose(passed, (passed - conquestAt) / (finaleAt - conquestAt), bannerAt, victoryFlag.position);
                // Two blended moves: the camera eases to the close pose over 0.96 s, then tilts to
                // the wide tally pose between conquestAt and bannerAt.
                float move = Mathf.SmoothStep(0, 1, passed / .96f);
                float cueTilt = Mathf.SmoothStep(0, 1, (passed - conquestAt) / (bannerAt - conquestAt));

                camera.SetPositionAndRotation(
                    Vector3.Lerp(Vector3.Lerp(cameraStart, cameraMagic, move), cameraTally, cueTilt),
                    Quaternion.Slerp(Quaternion.Slerp(cameraStartAngle, cameraMagicAngle, move), cameraTallyAngle, cueTilt));

                for (int i = 0; i < rune.Length; i++)
                {
                    // Five runes spaced 72 degrees apart fade in 0.22 s after each other, each
                    // over 0.4 s. All of them shrink away between 1.4 s and 1.88 s.
                    float appear = Mathf.Clamp01((passed - i * .22f) / .4f);
                    float vanish = Mathf.SmoothStep(0, 1, (passed - 1.4f) / .48f);
                    float angle = (i * 72 + passed * 75) * Mathf.Deg2Rad;
                    rune[i].position = focus + Vector3.up * (1.3f + appear * .55f) +
                                       new Vector3(Mathf.Cos(angle), .38f * Mathf.Sin(angle), Mathf.Sin(angle)) * ((1 - vanish) * 1.18f);
                    rune[i].localScale = new Vector3(.48f, .93f, .48f) * appear * (1 - vanish);
                    rune[i].Rotate(Vector3.up, 110 * Time.deltaTime);
                    // The runes appear in index order, so made plays one clack per rune.
                    if (appear > 0 && made == i) { effects.Foley("BrassClack", .32f); made++; }
                }
                if (passed >= conquestAt && !burst)
                {
                    burst = true;
                    effects.Foley(magic ? "AetherImpact" : tally ? "BrassClack" : "SiegeBoom", .76f);
                    StartCoroutine(effects.Ring(focus, magic ? "BE86FF" : team, magic ? 2.1f : 2.1f));
                    effects.Burst(focus + Vector3.up * .25f, magic ? "BE86FF" : team, magic ? 48 : 48, 3);
                }

                // Linear tile quota for the wave. With Reckoning at 2.175 s, 1.175 / 2.35 = 0.5,
                // which gives 49 tiles.
                int target = Mathf.FloorToInt(Battle.Area * Mathf.Clamp01((passed - conquestAt) / (finaleAt - conquestAt)));
                while (painted < target)
                {
                    int tile = order[painted++];
                    int old = b.Owner[tile];
                    // The counters tally each tile's current owner as the wave reaches it, with
                    // owner 0 counted as blue. Only the Mastermind ending repaints tiles during
                    // this pass.
                    if (old == 0) BlueCount++; else RedCount++;
                    if (magic) Arena.Paint(tile, winner);
                    Vector3 claimed = Valrerex.Arena.Point(tile);
                    effects.Burst(claimed + Vector3.up * .04f, magic ? "B584E5" : Valrerex.Arena.Team(old), 4, 1.3f);
                    // Extra rings go on every tile in the fourth group of 14, and under Mastermind
                    // also on every tile index divisible by 4.
                    if (tile / Battle.Width == 3 || (magic && tile % 4 == 0)) StartCoroutine(effects.Ring(claimed, Valrerex.Arena.Team(old), .64f));
                    // In a Reckoning, one clack plays each time the wave moves into a different
                    // column.
                    if (tally && tile % Battle.Width != lastColumn)
                    {
                        lastColumn = tile % Battle.Width;
                        effects.Foley("BrassClack", .26f);
                    }
                }
                if (overtime && passed >= overtimeAt)
                {
                    float progress = Mathf.Clamp01((passed - overtimeAt) / overtimeDuration);
                    sky.VictoryWave(progress);
                    // The overtime wave repaints tiles to the winner in the same distance order,
                    // spread over overtimeDuration.
                    int waveTarget = Mathf.FloorToInt(progress * Battle.Area);
                    while (overtimePainted < waveTarget) Arena.Paint(order[overtimePainted++], winner);
                }
                if (passed >= bannerAt)
                {
                    // The one-time fanfare fires on the first frame at or past bannerAt.
                    if (!banked)
                    {
                        banked = true;
                        StartCoroutine(FactionSalute(winner, victoryFlag.position, cameraTallyAngle));
                        effects.Foley("HeavyImpact", .73f);
                        effects.Handoff(winner);
                        StartCoroutine(effects.Ring(victoryFlag.position, team, 1.7f));
                        effects.Burst(victoryFlag.position, "F1C880", magic ? 32 : 32, 2.5f);
                    }
                    float unfurl = Mathf.Clamp01((passed - bannerAt) / .67f);
                    victoryFlag.localScale = Vector3.one;
                    // The flag starts 3.18 below its spot and finishes rising after about 0.4 s.
                    // The cloth unfurls from 0.22 s to 0.88 s after bannerAt.
                    float rise = Mathf.SmoothStep(0, 1, Mathf.Clamp01(unfurl * 1.65f));
                    victoryFlag.position = (tally ? new Vector3(direction * .65f, .13f, 1) : focus + Vector3.forward * .38f) - Vector3.up * (1 - rise) * 3.18f;
                    banner.Unfurl = Mathf.SmoothStep(0, 1, (passed - bannerAt - .22f) / .66f);
                }
                yield return null;
                // FinaleTime advances after the yield, so the first frame is evaluated at zero.
                FinaleTime += Time.deltaTime;
            }
            foreach (Transform ward in rune) Destroy(ward.gameObject);
            // Finishes any overtime tiles that a final frame skipped. The counts are then reset
            // from the board so they match exactly.
            if (overtime) while (overtimePainted < Battle.Area) Arena.Paint(order[overtimePainted++], winner);
            victoryFlag.localScale = Vector3.one;
            banner.Unfurl = 1;
            BlueCount = b.BlueTiles;
            RedCount = Battle.Area - BlueCount;
            FinaleComplete = true;
        }
    }
}
