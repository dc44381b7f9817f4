/*
 * Coroutine that turns one resolved BattleAction into on-screen playback. It first resolves the
 * world start and end points and a team colour, and runs TraitEvent for every action. It then
 * handles a few kinds or traits with early exits, applies the shared leave-board, foley and
 * character-cue steps, and finally runs a per-kind branch in the switch. The Pieces dictionary,
 * keyed by piece id, is the live roster. Every branch that takes a piece off the board removes its
 * entry, bumps VisibleRosterRevision and then destroys the GameObject. Some effects are launched
 * with StartCoroutine and are not awaited, so they can outlast this coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valrerex;

namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        /// <summary>
        /// Only the Impact branch reads feedback. ramVolley and rangedVolley feed BattlePace
        /// timings and are passed on to Strike. Callers must run this as a coroutine; it ends when
        /// the awaited part of the branch ends.
        /// </summary>
        IEnumerator RenderAction(BattleAction e, bool feedback, bool ramVolley, bool rangedVolley)
        {
            Vector3 end = Arena.Point(e.To);
            Vector3 start = Arena.Point(e.From);
            // TerritorySide picks the team colour when it is zero or more; a negative value falls
            // back to the actor's side. For example, -1 with an actor on side 0 gives
            // Arena.Team(0).
            string team = Arena.Team(e.TerritorySide >= 0 ? e.TerritorySide : e.Actor.Side);
            // TraitEvent runs before every early exit, so Celestial and Hive Mind actions still
            // get their trait hook even though nothing else is shown for them.
            TraitEvent(e, start, end);
            if (e.Trait == "Celestial" || e.Trait == "Hive Mind") yield break;
            // && binds tighter than ||, so this branch runs for the Water trait, or for a ranked
            // game where WaterRestore accepts the action. The cue travels down from 0.32 above the
            // flare to the flare, which sits 0.39 above the end tile.
            if (e.Trait == "Water" || Ranked && WaterRestore(e))
            {
                var flare = end + Vector3.up * 0.39f;
                Stage.CueAt("Water", flare + Vector3.up * 0.32f, flare, false, false, 0.74f, true);
                hud.Stamp("Water", flare, false);
                // TryGetValue means a target that is already off the board simply gets no HUD
                // update.
                if (Pieces.TryGetValue(e.Target.Id, out var target)) hud.ShowHealthChange(target, e.Value);
                yield break;
            }
            if (e.Kind == ActionKind.SpellCast || e.Kind == ActionKind.SpellImpact)
            {
                yield return SpellVisual(e, start, end);
                yield break;
            }
            // Hatch is awaited before removal, so the piece stays visible during it. If the id is
            // no longer in Pieces, for example after a repeated Withdraw, the roster is left
            // untouched.
            if (e.Kind == ActionKind.Withdraw)
            {
                if (e.Trait == "Volcanic Evolution") yield return Hatch(end, true);
                if (Pieces.TryGetValue(e.Actor.Id, out var departed))
                {
                    Pieces.Remove(e.Actor.Id);
                    Destroy(departed.gameObject);
                    VisibleRosterRevision++;
                }
                yield break;
            }
            if (e.Kind == ActionKind.Allegiance)
            {
                // Territory is painted only for a real side; the revision is bumped either way, so
                // roster watchers refresh even when no piece was removed.
                if (e.TerritorySide >= 0) Arena.PaintCapture(e.To, e.TerritorySide, start);
                VisibleRosterRevision++;
                yield return effects.Ring(end, team, 0.51f);
                yield break;
            }
            if (e.Kind == ActionKind.Capture)
            {
                yield return CaptureAction(e, start, end, team);
                yield break;
            }
            // departure is true for every kind except Deploy and Move, so attacks, heals and
            // status kinds also reach the leave-board check below.
            bool departure = e.Kind != ActionKind.Deploy && e.Kind != ActionKind.Move;
            // Reads as departure && (no actor || rig unsupported || kind is neither Defeat nor
            // Eject). So a CosmicRig-supported actor skips LeaveBoard only when it is defeated or
            // ejected.
            if (departure && (e.Actor == null || !CosmicRig.Supports(e.Actor.Card.name) || e.Kind != ActionKind.Defeat && e.Kind != ActionKind.Eject))
            {
                // Defeated timber pieces skip LeaveBoard, because their Defeat branch plays its
                // own timber and body-fall sounds. Eject measures from start because the piece is
                // thrown out of its starting square.
                if (e.Kind != ActionKind.Defeat || !Pieces[e.Actor.Id].UsesTimber)
                {
                    // When LeaveBoard returns false, the generic sound for this kind plays at the
                    // end point instead.
                    if (!LeaveBoard(e, e.Kind == ActionKind.Eject ? start : end)) effects.Sound(e.Kind, end);
                }
            }
            // Only Move, Deploy, Defeat/Eject and Attack get a pose name; every other kind yields
            // null and gets no actor character cue on the next lines.
            string poseAction = e.Kind == ActionKind.Move ? "move" : e.Kind == ActionKind.Deploy ? "deploy" : e.Kind == ActionKind.Defeat || e.Kind == ActionKind.Eject ? "death" : e.Kind == ActionKind.Attack ? "attack" : null;
            // Foley plays only for elemental cards without a WildBank entry, on attacks or on
            // ElementPulse from cards other than Rootling and Grove Sentinel. Traits are tested in
            // order, so a card with both Earth and Fire gets HeavyImpact.
            if (e.Actor.Card.elemental && CosmicRig.WildBank(e.Actor.Card.name) == null && (poseAction == "attack" || e.Kind == ActionKind.ElementPulse && e.Actor.Card.name != "Rootling" && e.Actor.Card.name != "Grove Sentinel"))
                effects.Foley(e.Actor.Card.HasTrait("Earth") ? "HeavyImpact" : e.Actor.Card.HasTrait("Fire") ? "FuseCrackle" : e.Actor.Card.HasTrait("Electric") ? "ArcDischarge" : e.Actor.Card.HasTrait("Water") ? "AirRush" : "AetherImpact", 0.45f);
            // Conquest models map the pose to their own clip names: deploy to Root, death to
            // Rupture, move to Step and attack to Strike, all cued at the end point.
            if (poseAction != null && ConquestCard(e.Actor.Card)) effects.CharacterCue(ConquestModel.Bank(e.Actor.Card), poseAction == "deploy" ? "Root" : poseAction == "death" ? "Rupture" : poseAction == "move" ? "Step" : "Strike", end);
            if ((e.Kind == ActionKind.Attack || e.Kind == ActionKind.Impact) && e.Target != null && ConquestCard(e.Target.Card)) effects.CharacterCue(ConquestModel.Bank(e.Target.Card), "Flinch", end);
            switch (e.Kind)
            {
                case ActionKind.ElementPulse: yield return ElementalAbility(e); break;
                case ActionKind.TraitLink:
                    string rite = "Trait link lost";
                    // Change is read as a bit mask over Battle.LinkTraits, and the lowest set bit
                    // wins. For example, Change 6 (bits 1 and 2) shows "Linked " plus
                    // LinkTraits[1]. Zero, or bits past the array length, leave "Trait link lost".
                    for (int i = 0; i < Battle.LinkTraits.Length; i++) if ((e.Change & 1 << i) != 0) { rite = "Linked " + Battle.LinkTraits[i]; break; }
                    AbilityText(e.Actor, start, rite, "CFB2F6");
                    yield return effects.Ring(start, "AE87DF", 0.48f);
                    break;
                case ActionKind.ArmorBlock:
                    Magic.Accent("Shelter", end + Vector3.up * 0.36f, "E3CC88", e.Actor.Card.name);
                    // Change here is the blocked amount, shown as a number.
                    AbilityText(e.Actor, end, "Blocked " + e.Change, "D0DAA4");
                    effects.Burst(end + Vector3.up * 0.36f, "BCCCA0", 14, 0.9f);
                    yield return effects.Ring(end, "B8D399", 0.34f);
                    break;
                case ActionKind.ManaScale:
                    Magic.Accent(e.Change < 0 ? "Drain" : "Mana", end + Vector3.up * 0.36f, "56CDFF", null);
                    // Positive values get an explicit "+", and negatives carry their own minus.
                    // Zero shows as "0 ATK / HP" and is also treated as a drain for the accent and
                    // the trace direction.
                    AbilityText(e.Actor, end, (e.Change > 0 ? "+" : "") + e.Change + " ATK / HP", "7EDBFF");
                    if (Pieces.TryGetValue(e.Actor.Id, out var scaled)) hud.ShowHealthChange(scaled, e.Value);
                    // The trace rises from 0.08 to 0.88 for a gain and falls from 0.88 to 0.08
                    // otherwise, and it is awaited.
                    yield return effects.RoyalTrace(end + Vector3.up * (e.Change > 0 ? 0.08f : 0.88f), end + Vector3.up * (e.Change > 0 ? 0.88f : 0.08f), true, false, "56CDFF");
                    break;
                case ActionKind.Income:
                    Magic.Accent("Mana", end + Vector3.up * 0.36f, "78DFFF", e.Actor.Card.name);
                    // Water Elemental adds a Pulse clip and a water stamp; the stamp's flag is
                    // true only for side 0.
                    if (e.Actor.Card.name == "Water Elemental" && Pieces.TryGetValue(e.Actor.Id, out var tides)) { tides.Character?.Begin("Pulse"); hud.Stamp("Water", end + Vector3.up * 0.45f, e.Actor.Side == 0); }
                    AbilityText(e.Actor, end, "+1 Mana", "78DFFF"); if (Pieces.TryGetValue(e.Actor.Id, out var source)) source.CourtPulse();
                    if (ConquestCard(e.Actor.Card)) effects.CharacterCue(ConquestModel.Bank(e.Actor.Card), "Pulse", start);
                    effects.Burst(start + Vector3.up * 0.54f, "66DFFF", 20, 1.1f);
                    yield return new WaitForSeconds(0.36f); break;
                case ActionKind.Amplify:
                    Magic.Accent("Rift", end + Vector3.up * 0.36f, "BC8BFF");
                    // Only this 0.25 s wait is awaited. The two traces, offset ±0.12 along
                    // forward, and the ring are started without waiting, so the next action can
                    // begin while they still play.
                    yield return new WaitForSeconds(0.25f);
                    effects.CharacterCue("CourtMultiplier", "Pulse", start);
                    if (Pieces.TryGetValue(e.Actor.Id, out var amplifier)) amplifier.CourtPulse();
                    for (int side = -1; side <= 1; side += 2) StartCoroutine(effects.RoyalTrace(start + Vector3.up * 0.45f + Vector3.forward * side * 0.12f, end + Vector3.up * 0.43f, false, false, "BC8BFF"));
                    StartCoroutine(effects.Ring(start, "9D72FF", 0.51f)); break;
                // Dominion changes only the LastAction text and plays no animation.
                case ActionKind.Dominion: LastAction = "Malachar united five traits and claimed the battlefield."; break;
                case ActionKind.Fork:
                    var fork = Magic.Begin("StormFork", start + Vector3.up * 0.45f, end + Vector3.up * 0.42f, null, null);
                    bool arrived = false;
                    // The bolt flies over the first 46% of the eased progress, then lands once.
                    // The arrived flag stops later frames from calling Fly or Land again after
                    // landing.
                    yield return Ease(0.36f, t =>
                    {
                        if (arrived) return;
                        if (t < 0.46f) fork.Fly(t / 0.46f); else { fork.Land(false); arrived = true; }
                    });
                    break;
                case ActionKind.Ignite:
                    if (Pieces.TryGetValue(e.Target.Id, out var mark))
                    {
                        // When From equals To, any existing status is cleared with Set(false,
                        // false) before the burn lands. Pieces without ElementalStatus are skipped
                        // by the null check.
                        if (e.From == e.To) mark.GetComponent<ElementalStatus>()?.Set(false, false);
                        effects.Foley("MageBurn", 0.69f);
                        Magic.Begin("Burn", start, end + Vector3.up * 0.35f, null, null).Land(false);
                        hud.ShowHealthChange(mark, e.Value);
                        yield return new WaitForSeconds(0.2f);
                    }
                    break;
                case ActionKind.Freeze: case ActionKind.Burn: case ActionKind.Thaw:
                    if (Pieces.TryGetValue(e.Actor.Id, out var state))
                    {
                        var status = state.GetComponent<ElementalStatus>();
                        if (status == null) status = state.gameObject.AddComponent<ElementalStatus>();
                        status.Set(e.Kind != ActionKind.Burn, e.Kind != ActionKind.Thaw);
                    }
                    break;
                case ActionKind.CannonShot:
                    yield return ShowCannonShot(e,null); break;
                case ActionKind.Deploy:
                    // The shared-HP link shows only when the deploy has distinct From and To
                    // squares.
                    if (e.Actor.Card.ability == "LinkedWall" && e.From != e.To)
                    { AbilityText(e.Actor, end, "Shared HP", "D8C698"); StartCoroutine(effects.RoyalTrace(start + Vector3.up * 0.45f, end + Vector3.up * 0.45f, true, false, "D8C698")); }
                    // The Swarm copy label is placed on e.Target at the start square, and the
                    // trace runs from there to the new piece.
                    if (e.Target != null && e.Actor.Card.HasTrait("Swarm")) { AbilityText(e.Target, start, "Swarm copy", "CFDA91"); StartCoroutine(effects.RoyalTrace(start + Vector3.up * 0.4f, end + Vector3.up * 0.2f, true, false, "CEE196")); }
                    yield return Deploy(e, end, team); break;
                case ActionKind.Push:
                    var pushed = Pieces[e.Actor.Id];
                    if (e.Trait == "Event Horizon")
                    {
                        var scale = pushed.transform.localScale;
                        // squeeze = |2t-1| runs 1 to 0 to 1. The piece shrinks to nothing at t =
                        // 0.5, jumps from start to end while invisible, and regrows. Its height
                        // peaks at 0.48 at the midpoint.
                        yield return Ease(0.48f, t => { float squeeze = Mathf.Abs(2f*t-1f); pushed.transform.localScale = scale*Mathf.SmoothStep(0f,1f,squeeze); pushed.transform.position = (t<0.5f?start:end)+Vector3.up*(0.48f*(1f-squeeze));});
                        // Restoring the exact scale and end position removes any residue left by
                        // the last eased frame.
                        pushed.transform.localScale = scale; pushed.transform.position = end;
                    }
                    else if (e.Trait == "Quantum") yield return PhaseShift(pushed, start,end);
                    else yield return Displace(pushed,start,end); break;
                case ActionKind.Eject:
                    var ejected=Pieces[e.Actor.Id]; ejected.Character?.Begin("Rupture",0.36f);
                    // A Value of exactly ±14 sends the piece along forward, and any other value
                    // along right, with Value's sign. For example, -14 goes back and 3 goes right.
                    // Zero gives Sign 0, so the piece only sinks in place.
                    Vector3 outward=Math.Abs(e.Value)==14?Vector3.forward*Math.Sign(e.Value):Vector3.right*Math.Sign(e.Value);
                    // The path arcs up by up to 0.22 (sine), drifts 0.93 outward and sinks 0.17 by
                    // the end. It fades out over the second half, from t 0.48.
                    yield return Ease(0.36f,t=>{ejected.transform.position=start+outward*t*0.93f+Vector3.up*(0.22f*Mathf.Sin(t*Mathf.PI)-0.17f*t);ejected.StormFall=t;if(t>0.48f)ejected.SetOpacity(1f-Mathf.InverseLerp(0.48f,1f,t));});
                    Pieces.Remove(e.Actor.Id); VisibleRosterRevision++; Destroy(ejected.gameObject); break;
                case ActionKind.Impact:
                    // An Impact with neither feedback nor an intercepting ally plays nothing here.
                    if (feedback || e.ProtectedAlly != null)
                    {
                        // Waiting for windup plus travel makes the hit react when the attacker's
                        // blow or shot arrives.
                        yield return new WaitForSeconds(BattlePace.Windup(ramVolley, rangedVolley) + BattlePace.Travel(ramVolley, rangedVolley));
                        var impacted = Pieces[e.Target.Id];
                        if (e.ProtectedAlly != null) { AbilityText(e.Target,end,"Intercept","EAC47A"); var shielded=Pieces[e.ProtectedAlly.Id]; StartCoroutine(effects.RoyalTrace(impacted.WardOrigin,shielded.transform.position+Vector3.up*0.46f,true,false)); effects.ShieldPlant(impacted.WardOrigin); }
                        if (feedback)
                        {
                            // AnswerBlow runs only when Damage is positive, pushed along the
                            // attack direction end - start.
                            if (e.Damage > 0) AnswerBlow(impacted,end-start,end);
                            hud.ShowHealthChange(impacted,e.Value);
                            // Charge attackers get FlankResponse only when nobody intercepted and
                            // CourtSettings.LeafRate is at least 0.48; otherwise a plain burst
                            // plays.
                            if (e.ProtectedAlly==null&&e.Actor.Card.ability=="Charge"&&CourtSettings.LeafRate>=0.48f) FlankResponse(e,start,end);
                            else effects.Burst(end+Vector3.up*0.34f,team,12,1f);
                            // Recoil follows sin((0.2 + 0.8t)π). It starts near 0.59, peaks at t =
                            // 0.375 and returns to zero; the explicit reset clears any leftover.
                            yield return Ease(0.32f,t=>impacted.Recoil=Mathf.Sin((0.2f+0.8f*t)*Mathf.PI));impacted.Recoil=0;
                        }
                    }
                    break;
                case ActionKind.Move:
                    Miniature restless=Pieces[e.Actor.Id];
                    Quaternion rotation=Quaternion.LookRotation(end-start),from=restless.transform.rotation;
                    // Timber pieces turn in place for 0.09 s before walking; other pieces turn
                    // while they move.
                    if(restless.UsesTimber)yield return Ease(0.09f,t=>restless.transform.rotation=Quaternion.Slerp(from,rotation,t));
                    bool steering=restless.Performer&&restless.Performer.Enhanced;
                    if(steering)restless.Performer.PlanHeading(from,rotation);
                    restless.ChargePose(e.Charging);
                    if(restless.Character?.Mobile==true)restless.Character.Begin("Swim",e.Charging?0.32f:0.5f);
                    float previousStep=0;
                    // Duration is 0.32 s when charging, 0.58 s for timber and 0.5 s otherwise.
                    yield return Ease(e.Charging?0.32f:restless.UsesTimber?0.58f:0.5f,t=>{
                        float stepPhase=Mathf.SmoothStep(0f,1f,t);
                        restless.transform.position=Vector3.Lerp(start,end,stepPhase);
                        // Steered turns finish by t ≈ 0.466 on a smoothstep; plain turns finish
                        // linearly by t ≈ 0.33 (t*3 capped at 1).
                        if(!restless.UsesTimber)restless.transform.rotation=Quaternion.Slerp(from,rotation,steering?Mathf.SmoothStep(0f,1f,t/0.466f):Mathf.Min(1f,t*3f));
                        if(restless.UsesTimber){
                            // Comparing previousStep with stepPhase catches each threshold
                            // crossing, so each sound plays once per move, even when a frame skips
                            // past the exact value.
                            if(previousStep<0.31f&&stepPhase>=0.31f){effects.Foley("MudStep",0.52f);effects.Foley("RopeStrain",0.15f);}
                            if(previousStep<0.72f&&stepPhase>=0.72f)effects.Foley("MudStep",0.59f);
                            previousStep=stepPhase;
                        }
                        // Timber pieces stride on the smoothed phase and others on raw t.
                        restless.Stride=restless.UsesTimber?stepPhase:t;
                        // Enhanced performers place their own steps. Only plain models with no
                        // Character get footfalls, at 24% and 72% of the stride.
                        if(restless.Performer&&restless.Performer.Enhanced){PlantStep(restless,previousStep,stepPhase);previousStep=stepPhase;}
                        else if(!restless.UsesTimber&&restless.Character==null)
                        {
                            // The first footfall adds an armour step for Soldier and Bastion, and
                            // debris when charging or for the Battering Ram. The ram skips the
                            // second footfall.
                            if(previousStep<0.24f&&stepPhase>=0.24f){effects.Footfall(e.Actor.Card,restless.transform.position);if(e.Actor.Card.name=="Soldier"||e.Actor.Card.name=="Bastion")effects.ArmorStep(restless.transform.position);if(e.Charging||e.Actor.Card.name=="Battering Ram")StartCoroutine(effects.Debris(restless.transform.position));}
                            if(previousStep<0.72f&&stepPhase>=0.72f&&e.Actor.Card.name!="Battering Ram")effects.Footfall(e.Actor.Card,restless.transform.position);
                            previousStep=stepPhase;
                        }
                    });
                    // Only ClearHeading depends on steering; the Stride and charge-pose resets
                    // always run.
                    if(steering)restless.Performer.ClearHeading();restless.Stride=0;restless.ChargePose(false);break;
                case ActionKind.Conquest:
                    // Value staggers the claims: the delay before each trace is a fixed multiple
                    // of Value, for example 0.045 × 3 = 0.135 s for an elemental with Value 3.
                    // LandClaim runs in the trace's arrival callback, so territory paints when the
                    // trace lands.
                    if(e.Actor.Card.elemental)
                    {
                        string earth=e.Actor.Card.name=="Earth Titan"?"A7CF67":"BD84EF";
                        // The label is shown once, on the Value 0 claim.
                        if(e.Value==0)AbilityText(e.Actor,start,"Territory capture",earth);
                        yield return new WaitForSeconds(0.045f*e.Value);
                        yield return effects.RoyalTrace(start+Vector3.up*0.55f,end+Vector3.up*0.08f,false,false,earth,null,()=>LandClaim(e,start,end,earth));
                    }
                    else if(e.Actor.Card.HasTrait("Mage"))
                    {
                        string tint=e.Actor.Card.ability=="Astral"?"F3D785":"A38DFF";
                        if(e.Value>0)yield return new WaitForSeconds(0.04f*e.Value);
                        yield return effects.RoyalTrace(start+Vector3.up*0.28f,end+Vector3.up*0.06f,false,false,tint,null,()=>LandClaim(e,start,end,tint));
                    }
                    else
                    {
                        // BrawlerConquest pieces brand from 0.76 above their current position;
                        // others brand from 0.19 above the start square.
                        Miniature conqueror=Pieces[e.Actor.Id];bool royal=e.Actor.Card.ability=="BrawlerConquest";
                        if(e.Value==0)
                        {
                            conqueror.SignalBrawler();
                            if(royal)effects.Foley("AirRush",0.55f);
                        }
                        if(e.Value>0)yield return new WaitForSeconds(0.047f*e.Value);
                        Vector3 brandFrom=royal?conqueror.transform.position+Vector3.up*0.76f:start+Vector3.up*0.19f;
                        yield return effects.RoyalTrace(brandFrom,end+Vector3.up*0.05f,false,true,null,null,()=>{LandClaim(e,start,end,"E99248");effects.ConquestImpact(end);},false);
                    }
                    break;
                case ActionKind.Attack: yield return Strike(e,start,end,feedback,ramVolley,rangedVolley); break;
                case ActionKind.Reload:
                    // The recoil peaks at 0.36 halfway through the 0.42 s ease and is then zeroed.
                    AbilityText(e.Actor,start,"Reload","D6CAB3");var reloader=Pieces[e.Actor.Id];effects.Foley("BrassClack",0.55f);yield return Ease(0.42f,t=>reloader.Recoil=0.36f*Mathf.Sin(Mathf.PI*t));reloader.Recoil=0;break;
                case ActionKind.Growth:
                    Magic.Accent("Surge",end+Vector3.up*0.36f,"FF6638");AbilityText(e.Actor,end,"+10 ATK / +20 Max HP","FFC385");
                    // DisplayHP takes Value directly rather than a difference.
                    var berserker=Pieces[e.Actor.Id];berserker.DisplayHP=e.Value;berserker.SignalBrawler();
                    if(e.From!=e.To)StartCoroutine(effects.RoyalTrace(start+Vector3.up*0.35f,end+Vector3.up*0.64f,false,true,null,null,null));
                    effects.Burst(end+Vector3.up*0.57f,"DF5134",21,1.0f);effects.Foley("FuryRoar",0.55f);
                    float size=berserker.transform.GetChild(0).localScale.x;
                    // Child 0 grows by 0.04, capped at 1.19, and is set to a uniform scale. For
                    // example, 1.10 becomes 1.14 and 1.17 becomes 1.19.
                    yield return Ease(0.29f,t=>berserker.transform.GetChild(0).localScale=Vector3.one*Mathf.Lerp(size,Mathf.Min(1.19f,size+.04f),t));break;
                case ActionKind.Stats:
                    // Stats only sets the displayed HP, on both tiles of a wall, with no animation or wait.
                    hud.ShowHealth(Pieces[e.Actor.Id],e.Value); break;
                case ActionKind.RuneRestore:
                    // The windup wait lines the restore up with the same pacing as other volleys.
                    yield return new WaitForSeconds(BattlePace.Windup(ramVolley,rangedVolley));
                    Magic.Begin("Restore",Pieces[e.Actor.Id].CastOrigin(start+Vector3.up*0.83f),end+Vector3.up*0.4f,null,"Runic restoration").Send();
                    effects.Foley("Pollen",0.48f);AbilityText(e.Target,end,"Runic heal","FFE5A6");hud.ShowHealthChange(Pieces[e.Target.Id],e.Value);break;
                case ActionKind.Bond:
                    Magic.Accent("Shelter",end+Vector3.up*0.36f,"FFE297");
                    // GuardianLink and the ring run unawaited, so this case finishes immediately.
                    StartCoroutine(GuardianLink(e));
                    effects.Foley("Seal",0.48f);StartCoroutine(effects.Ring(end,"FFE297",0.51f));break;
                case ActionKind.Rescue:
                    effects.Foley("FeatherBurst",0.86f);
                    foreach(var place in new[]{start,end})
                    {
                        effects.Burst(place+Vector3.up*0.53f,"FFF4CB",12,1.2f);Magic.Accent("Ascent",place+Vector3.up*0.36f,"FFD479");
                    }
                    hud.ShowHealthChange(Pieces[e.Target.Id],e.Value);yield return new WaitForSeconds(0.05f);break;
                case ActionKind.Heal:
                    // Healers that are not Repair send a Mist or Triage bolt; Charging adds the
                    // pose, the sound and, for Mist, a ring of radius 2. Repair instead draws a
                    // trace, accent and valve sound and waits 0.19 s. Both paths then share the
                    // health update, burst and LastAction text.
                    if(e.Actor.Card.healingInsteadOfAttack&&e.Actor.Card.ability!="Repair")
                    {
                        bool mistVolley=e.Actor.Card.ability=="Mist";
                        if(e.Charging)
                        {
                            StartCoroutine(RepairPose(Pieces[e.Actor.Id]));
                            effects.Foley(mistVolley?"MistWash":"Pollen",0.62f);
                            if(mistVolley)StartCoroutine(effects.Ring(start,"68EDDA",2.0f));
                        }
                        Magic.Begin(mistVolley?"Mist":"Triage",Pieces[e.Actor.Id].CastOrigin(start+Vector3.up*0.58f),end+Vector3.up*0.36f,null,mistVolley?"Mist":"Triage").Send();
                    }
                    if(e.Actor.Card.ability=="Repair")
                    {
                        StartCoroutine(effects.RoyalTrace(start+Vector3.up*0.56f,end+Vector3.up*0.4f,true,false,null,null,null));
                        Magic.Accent("Mend",end+Vector3.up*0.36f,"70DCDE");effects.Foley("ValveRelease",0.58f);
                        if(e.Charging)StartCoroutine(RepairPose(Pieces[e.Actor.Id]));
                        yield return new WaitForSeconds(0.19f);
                    }
                    hud.ShowHealthChange(Pieces[e.Target.Id],e.Value);effects.Burst(end+Vector3.up*0.36f,"69F2C2",18,1.2f);LastAction=$"{e.Actor.Card.name} healed {e.Target.Card.name}.";break;
                case ActionKind.Defeat:
                    // stance is captured before any branch so the fallback tilt is applied
                    // relative to the piece's facing at death.
                    var fallen=Pieces[e.Actor.Id];Quaternion stance=fallen.transform.rotation;
                    // Branches are tried in order: Titanforge trait, Character model, conquest
                    // card, timber, hunter, stormhorn or company rigs, then a generic topple.
                    if(e.Trait=="Titanforge")
                    {
                        var scale=fallen.transform.localScale;
                        // The piece shrinks to 22% of its scale while fading over 0.68 s.
                        yield return Ease(0.68f,t=>{fallen.transform.localScale=scale*(1f-0.78f*t);fallen.SetOpacity(1f-t);});
                    }
                    else if(fallen.Character!=null)
                    {
                        fallen.Character.Begin("Rupture",0.9f);
                        // The Rupture clip plays, and the piece fades only over the final third of
                        // the 0.9 s.
                        yield return Ease(0.9f,t=>{if(t>0.67f)fallen.SetOpacity(1f-Mathf.InverseLerp(0.67f,1f,t));});
                    }
                    else if(ConquestCard(e.Actor.Card))
                    {
                        yield return Ease(0.56f,t=>{fallen.StormFall=t;if(t>0.62f)fallen.SetOpacity(1f-Mathf.InverseLerp(0.62f,1f,t));});
                    }
                    else if(fallen.UsesTimber)
                    {
                        // grounded and knee make the log drop (from t 0.36) and the body fall
                        // (from t 0.72) fire once each; the fade starts at t 0.71.
                        bool grounded=false,knee=false;
                        yield return Ease(1.08f,t=>{
                            fallen.DropTimber(t);
                            // Debris sits under the log's centre but at the end square's height.
                            if(!grounded&&t>=0.36f){grounded=true;effects.Foley("DroppedTimber",0.79f);Vector3 groundedLog=fallen.LogCenter;groundedLog.y=end.y;StartCoroutine(effects.Debris(groundedLog));}
                            if(!knee&&t>=0.72f){knee=true;effects.Foley("BodyFall",0.49f);StartCoroutine(effects.Debris(end));}
                            if(t>0.71f)fallen.SetOpacity(1f-Mathf.InverseLerp(0.71f,1f,t));
                        });
                    }
                    else if(fallen.UsesHunter||fallen.UsesStormhorn||fallen.UsesCompany)
                    {
                        // settled allows at most one class flourish, so only one fires per fall.
                        // Checks run in code order each frame. For example, a Stationary Mage at t
                        // = 0.46 gets the Stationary flourish, while a frame jumping from 0.44 to
                        // 0.52 lets the Mage check, which comes first, win.
                        bool settled=false,farewell=false;
                        yield return Ease(0.9f,t=>{
                            if(!settled&&t>0.48f&&(e.Actor.Card.ability=="Triage"||e.Actor.Card.ability=="Mist"||e.Actor.Card.ability=="Guardian"||e.Actor.Card.ability=="RuneHeal"))
                            {
                                settled=true;string ally=e.Actor.Card.ability;effects.Foley(ally=="Mist"?"MistWash":ally=="Guardian"?"FeatherBurst":ally=="RuneHeal"?"Seal":"Flutter",0.52f);effects.Burst(end+Vector3.up*0.42f,ally=="Mist"?"72DDD3":ally=="RuneHeal"?"8CBFFF":"F6DD91",26,1.22f);
                            }
                            if(!farewell&&t>0.49f&&fallen.Performer&&fallen.Performer.Enhanced)
                            {
                                // LastLight runs once for enhanced performers. For Mage cards it
                                // also counts as the flourish and plays a Step performance
                                // instead.
                                farewell=true;LastLight(fallen,end);
                                if(e.Actor.Card.HasTrait("Mage")){settled=true;effects.Performance(e.Actor.Card.ability,"Step",end);}
                            }
                            if(!settled&&t>0.50f&&e.Actor.Card.HasTrait("Mage"))
                            {
                                settled=true;string spell=e.Actor.Card.ability;effects.Foley("Mage"+spell,0.32f);effects.Burst(end+Vector3.up*0.48f,SpellTint(spell),24,1.06f);
                                if(spell=="Astral"||spell=="StormFork")StartCoroutine(effects.RoyalTrace(end+Vector3.up*0.35f,end+Vector3.up*1.60f,false,false,SpellTint(spell)));
                                if(spell=="Burn")StartCoroutine(effects.PowderSmoke(end+Vector3.up*0.34f,Vector3.up));
                            }
                            if(!settled&&t>0.45f&&(e.Actor.Card.HasTrait("Stationary")||e.Actor.Card.ability=="Repair"))
                            {settled=true;effects.Foley("ValveRelease",0.48f);effects.Foley("DroppedTimber",0.55f);StartCoroutine(effects.PowderSmoke(end+Vector3.up*0.26f,Vector3.up));StartCoroutine(effects.Debris(end));}
                            if(!settled&&t>0.55f&&e.Actor.Card.HasTrait("Marksman"))
                            {settled=true;effects.Foley("BodyFall",0.33f);effects.Foley(e.Actor.Card.name=="Archer"?"RopeStrain":"BrassClack",0.29f);effects.Burst(end+Vector3.up*0.19f,e.Actor.Card.ability=="Deadeye"?"D15C46":e.Actor.Card.name=="Musketeer"?"CCA661":"819B65",9,0.63f);}
                            if(!settled&&t>0.53f&&e.Actor.Card.HasTrait("Brawler"))
                            {settled=true;effects.Foley("BodyFall",0.56f);StartCoroutine(effects.Debris(end));effects.Burst(end+Vector3.up*0.18f,"AD5638",10,0.74f);}
                            if(!settled&&t>0.56f&&e.Actor.Card.HasTrait("Vanguard"))
                            {settled=true;StartCoroutine(effects.Debris(end));if(e.Actor.Card.name=="Battering Ram"){effects.Foley("DroppedTimber",0.68f);StartCoroutine(effects.Debris(end,false));}else if(e.Actor.Card.ability=="Charge")effects.Footfall(e.Actor.Card,end);else effects.ShieldPlant(end);}
                            // Hunter rigs drive HunterFall; stormhorn and company rigs drive
                            // StormFall. The fade covers t 0.64 to 1.
                            if(fallen.UsesHunter)fallen.HunterFall=t;else fallen.StormFall=t;
                            if(t>0.64f)fallen.SetOpacity(1f-Mathf.InverseLerp(0.64f,1f,t));
                        });
                    }
                    else yield return Ease(0.5f,t=>{fallen.SetOpacity(1-t);fallen.transform.rotation=stance*Quaternion.Euler(-40f*t*t,0,20f*t);fallen.transform.position=end-Vector3.up*0.12f*t*t;});
                    // Every defeat branch reaches this removal, so the piece leaves Pieces and the
                    // revision bumps only after its fall has finished.
                    Pieces.Remove(e.Actor.Id);VisibleRosterRevision++;Destroy(fallen.gameObject);break;
            }
        }
    }
}
