/*
 * Runs the battle scene for the local player. On load it reads static mode flags and any practice
 * ticket, builds a Battle to match that mode, then creates the Arena, effects, HUD and trait stage
 * in that order. After that it either deals the opening hand, starts online play or replays
 * practice events. Each frame, Update turns mouse input into deploys, shifts and spell targeting,
 * and refreshes the support context. The coroutines and helpers turn BattleAction records into
 * spell and trait visuals, and tile cues queued by the Battle are held back until playback reaches
 * the event that produced them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Valrerex {
    public sealed partial class BattleDirector : MonoBehaviour {
        public Battle Match { get; private set; }
        public Arena Arena { get; private set; }

        public bool Busy { get; private set; }
        /// <summary>
        /// True only on the local side's turn (Side 0) with no winner, no tutorial guide, and no
        /// discard, shift, settings panel, modal, opening choice, loss prompt or Play Card spell in
        /// progress; a missing hud also blocks it.
        /// </summary>
        internal bool CanGuideCourt => !(Busy || Match.Side != 0 || Match.Winner >= 0 || Guide != null || Discarding || Shifting
            || CourtSettings.Visible || !hud || hud.Modal || hud.ChoosingOpening || hud.LossPrompt || UsesPlayCard);
        /// <summary>
        /// A ward choice is pending whenever a guardian tile has been recorded and a hand card is
        /// still selected.
        /// </summary>
        public bool ChoosingWard => guardianTile >= 0 && Selected >= 0;
        internal int VisibleRosterRevision { get; private set; }

        /// <summary>
        /// Returns edition art only when the card has a variant id and matching loaded art, and,
        /// for a promo card, the account owns at least one copy of that edition; in every other
        /// case it falls back to the base art keyed by card name.
        /// </summary>
        public Texture2D Face(Card card) {
            if (card.IsPromo && !(AccountSession.BattleEdition(card)?.Owned > 0) || string.IsNullOrEmpty(card.variantId)
                || !editionArt.TryGetValue(PracticeOpening.EditionArtKey(card), out var edition))
                return Art[card.name];
            return edition;
        }

        public static bool Conquest => conquest;

        public string SpellPrompt {
            get {
                var card = SelectedSpell;
                if (card == null) return "";
                // The discard payment comes before targeting. For example, cost 2 with nothing
                // paid gives "Choose 2 cards to discard.", and with one card paid gives "Choose 1
                // more card to discard."
                int remaining = Battle.DiscardCost(card) - SpellPayments.Count;
                if (remaining > 0) return card.name + " · Choose " + remaining + (SpellPayments.Count > 0 ? " more" : "") + (remaining == 1 ? " card" : " cards") + " to discard.";
                string role = card.spellTarget switch {
                    "enemy" => "Choose an enemy unit",
                    "ally" => "Choose a friendly unit",
                    "damaged" => "Choose a wounded ally",
                    "zero" => "Choose an enemy with zero attack",
                    "global" => "Select Play Card to cast this spell",
                    "unit" => "Choose a unit",
                    "empty" => "Choose an open friendly tile",
                    _ => "Choose the center of the blast"
                };
                // Name-specific prompts override the generic spellTarget wording, and the checks
                // below run later, so they win over these.
                if (card.name == "Cosmic Execution") role = "Choose an enemy with less than 30 attack";
                if (card.name == "Perfect Replica") role = "Choose a non-unique ally";
                if (card.name == "Celestial Sacrifice") role = "Choose the ally to sacrifice";
                // For Cosmic Convergence spells, once a source tile is set the second click
                // targets an enemy or another ally for pair spells, and an open tile for the copy
                // otherwise.
                if (card.setName == "Cosmic Convergence" && spellSource >= 0)
                    role = Battle.PairSpell(card)
                        ? card.name == "Forced Collision" || card.name == "Celestial Sacrifice" ? "Choose an enemy" : "Choose a different ally"
                        : "Choose an open friendly tile for the copy";
                if (card.name == "Event Horizon") role = spellSource < 0 ? "Choose a unit on either team" : "Choose a different unit on either team";
                if (card.name == "Phase Shift" && spellSource >= 0) role = "Choose an open friendly destination";
                if (card.name == "Volcanic Evolution" && spellSource >= 0) role = "Choose a second open friendly tile";
                return card.name + " · " + role + ".";
            }
        }

        /// <summary>
        /// Decides whether hovering a tile should show it as a valid target. A ward choice accepts
        /// only tiles holding a local-side unit. A spell shows nothing until its discard cost is
        /// fully paid, or while it is cast with Play Card. Once a destination spell has a source,
        /// only the tiles Match.Destinations allows are valid.
        /// </summary>
        internal bool CursorTarget(int tile) {
            if (ChoosingWard) return Match.At(tile)?.Side == 0;
            var card = SelectedSpell;
            if (card != null) {
                if (UsesPlayCard || SpellPayments.Count != Battle.DiscardCost(card)) return false;
                if (Battle.NeedsDestination(card) && spellSource >= 0)
                    return Match.Destinations(card, spellSource).Contains(tile);
            }
            return Match.CanPlay(Selected, tile);
        }

        bool CastSelected(int index, int tile) {
            // Tiles run from 0 to 97, so anything outside that range, or a spell whose discards
            // are not fully paid, is rejected before any state changes.
            if (tile < 0 || tile >= Battle.Area || SpellPayments.Count != Battle.DiscardCost(SelectedSpell)) return false;
            // Destination spells take two clicks. The first click only records a source, and only
            // when Match.CanPlay accepts the tile. It then refreshes the prompt and reports no
            // cast, so the next click picks the destination.
            if (Battle.NeedsDestination(SelectedSpell) && spellSource < 0) {
                if (Match.CanPlay(index, tile)) spellSource = tile;
                LastAction = SpellPrompt;
                return false;
            }
            // Global spells are cast through Play Card, so clicking a tile never casts them.
            if (SelectedSpell.spellTarget == "global") return false;
            spellTarget = tile;
            if (ConfirmSpell()) return true;
            // Clearing the target after a failed confirm means a rejected tile does not carry over
            // to the next click.
            spellTarget = -1;
            LastAction = SpellPrompt;
            return false;
        }

        /// <summary>
        /// Spells listed here are shown by centring the card on screen rather than by effects aimed
        /// at the board.
        /// </summary>
        internal static bool UtilitySpell(Card c)
            => c.IsSpell && c.name is "Mana Efficiency" or "Greed" or "Recycling" or "Potion of Clarity"
                or "Renewed Hope" or "Blood Offering" or "Astral Revelation" or "Assembly Protocol" or "Second Chance" or "Temporal Replication";
        /// <summary>
        /// Plays one spell event. The same method handles both the cast record and the impact
        /// record, telling them apart by e.Kind. Branches are tried in order: plain utility casts,
        /// featured-spell impacts (health change only), Cosmic Convergence spells, and finally the
        /// generic path keyed by spellFx. Each earlier branch ends the coroutine.
        /// </summary>
        IEnumerator SpellVisual(BattleAction e, Vector3 from, Vector3 end) {
            var card = e.Actor.Card;
            string color = string.IsNullOrEmpty(card.tint) ? "A388FF" : card.tint;
            bool casting = e.Kind == ActionKind.SpellCast;
            // Enhanced utility casts skip this centred display and continue down the later
            // branches.
            if (casting && UtilitySpell(card) && !e.Enhanced) {
                VisibleRosterRevision++;
                LastAction = "";
                effects.Foley("Spells/" + card.name, 0.82f);
                Magic.Accent("Mana", Middle + Vector3.up * 0.28f, color, card.name);
                yield return hud.CenterSpell(card, Middle, e.Actor.Side, color);
                yield break;
            }
            // Global spells have no tile, so both ends of the cast are pinned to the board centre.
            if (casting && card.spellTarget == "global") from = end = Middle;
            if (!casting && FeaturedSpell(card.name)) {
                // Featured spells handle their own visuals elsewhere. For these listed names even
                // the health popup is suppressed here, so it is not shown twice.
                if (card.name is not ("Celestial Judgement" or "Ascension" or "Arcane Overload" or "Rockets" or "Meteor Barrage")
                    && e.Target != null && Pieces.TryGetValue(e.Target.Id, out var healed))
                    hud.ShowHealthChange(healed, e.Value);
                yield break;
            }
            if (card.setName == "Cosmic Convergence" && card.IsSpell) {
                // The midpoint between tiles 0 and 97 is the centre of the board, used as the cue
                // source for global spells.
                var midpoint = (Arena.Point(0) + Arena.Point(97)) * 0.5f;
                var cueFrom = card.spellTarget == "global" ? midpoint : from;
                // On a cast the cue runs toward the origin tile when there is one, and otherwise
                // collapses onto its start. On an impact it runs to the event's end point.
                var cueEnd = casting ? e.Origin >= 0 ? Arena.Point(e.Origin) : cueFrom : end;
                bool friendly=e.Target!=null&&e.Target.Side==e.Actor.Side;
                // Enhanced casts only refresh the roster and clear the action line; the supported
                // unit's impact record carries the visuals.
                if(casting){LastAction="";VisibleRosterRevision++;if(e.Enhanced)yield break;}
                if(casting&&(card.name=="Perfect Replica"||card.name=="Dimensional Echo"))
                    foreach(var p in Pieces.Values)if(p.Unit.Tile==e.From){Stage.Echo(p,card.name,cueEnd-cueFrom,0.42f,0.17f);break;}
                Stage.SpellCue(card.name,cueFrom,cueEnd,!casting,friendly);
                bool incoming=!casting&&(card.name=="Meteor Barrage"||card.name=="Void Needles"||card.name=="Quantum Spark");
                // Projectile-style impacts wait 0.18 s so the incoming cue is seen before the
                // accent and sound land.
                if(incoming)yield return new WaitForSeconds(0.18f);
                string key=card.name switch{"Meteor Barrage"=>"Burn","Cosmic Infusion"or"Battle Resonance"=>"Surge",
                    "Quantum Spark"or"Omnistrike"=>"StormFork","Hive Curse"or"Celestial Sacrifice"=>"Drain",
                    "Awakening Protocol"=>"Earth","Celestial Judgement"=>friendly?"Restore":"Guardian",
                    "Cosmic Execution"or"Deathmark"=>"Mastermind","Territorial Collapse"or"Forced Collision"=>"Fracture",
                    "Cosmic Fortification"=>"Shelter","Assembly Protocol"=>"Mend","Second Chance"=>"Ascent",
                    "Void Needles"=>"Freeze","Dimensional Echo"or"Perfect Replica"=>"Rift",
                    "Temporal Replication"or"Astral Revelation"=>"Mana",_=>"Astral",};
                // Event Horizon gets no accent. It plays its own delayed impact sound below and
                // exits early.
                if(card.name!="Event Horizon")Magic.Accent(key,cueEnd + Vector3.up*(key=="Fracture"?0.36f:0.46f),friendly&&card.name=="Celestial Judgement"?"83E8BA":TraitStage.SpellInk(card.name),card.name);
                effects.Foley("Spells/"+card.name+(casting?"":" Impact"),casting?0.82f:0.64f);
                if (!casting && e.Target != null && Pieces.TryGetValue(e.Target.Id, out var disrupted)) {
                    hud.ShowHealthChange(disrupted, e.Value);
                    string change=card.name switch{"Cosmic Infusion"=>"+30 ATK this turn","Cosmic Fortification"=>"+50 max HP","Battle Resonance"=>"+10 ATK",_=>null};
                    if(change!=null)AbilityText(e.Target,end,change,TraitStage.SpellInk(card.name));
                    }
                if(card.name=="Event Horizon"){yield return new WaitForSeconds(0.3f);effects.Foley("Spells/Event Horizon Impact",0.72f);yield break;}
                // Holds the cue for 0.3 s on a cast, 0.12 s on an incoming impact that has already
                // waited, and 0.18 s on any other impact.
                yield return new WaitForSeconds(casting?0.3f:incoming?0.12f:0.18f);
                // For spells not in this list, the impact sound also plays at the end of the cast.
                // Impact records play their impact sound on every spell, so the listed ones sound
                // only once.
                if(casting&&card.name!="Meteor Barrage"&&card.name!="Void Needles"&&card.name!="Quantum Spark"
                    &&card.name!="Celestial Judgement"&&card.name!="Celestial Sacrifice"
                    &&card.name!="Cosmic Execution"&&card.name!="Cosmic Fortification"
                    &&card.name!="Cosmic Infusion"&&card.name!="Battle Resonance")effects.Foley("Spells/"+card.name+" Impact",0.52f);
                yield break;
            }
            if (casting) {
                LastAction = "";
                effects.Foley("Spells/" + card.name, 0.82f);
                VisibleRosterRevision++;
            } else if (e.Target != null && Pieces.TryGetValue(e.Target.Id, out var disrupted)) hud.ShowHealthChange(disrupted, e.Value);
            var up = Vector3.up;
            var point = end + up * 0.36f;
            // A default accent is chosen from spellFx, and the name switch below overrides it for
            // specific cards, falling back to that default.
            string fx = card.spellFx switch {
                "bolt" => "StormFork", "blast" => "Burn", "portal" or "drain" => "Mastermind", "rain" => "Water",
                "rise" => "Restore", "wave" => "RuneHeal", _ => "Astral"
            };
            fx = card.name switch { "Unbreakable Earth" or "Titan’s Blessing" => "Earth", "Protective Ward" or "Vanguard Blessing" or "Potion of Fortitude" or "Spell Reflection" => "Shelter",
                "Brawler Blessing" or "Potion of Fury" or "Against All Odds" => "Surge", "Greed" or "Mana Efficiency" => "Mana", "Curse of Weakness" or "Blood Offering" or "Mind Control" => "Drain",
                "Expanding Dominion" or "Shifting Borders" => "Fracture", "Recycling" => "Mend", "Mage Blessing" or "Potion of Clarity" => "RuneHeal", "Healing Rain" => "Rain",
                "Potion of Life" => "Restore", "Resurrection" or "Ascension" or "Renewed Hope" => "Ascent", "Tactical Retreat" => "Rift", "Marksman Blessing" => "Astral", "Crystal Infusion" => "Freeze", _ => fx };
            if (card.name is "Phase Shift" or "Banishment") fx = "Rift";
            // Blast, bolt and strike effects fire their own accents in the switch, so the shared
            // accent is skipped for them.
            if (card.spellFx != "blast" && card.spellFx != "bolt" && card.spellFx != "strike") Magic.Accent(fx, point, color, card.name);
            switch (card.spellFx) {
                case "bolt":
                    Vector3 entry = from - end;
                    // A bolt enters from its source when the source is more than about 0.32 units
                    // from the target (squared distance above 0.1); otherwise it drops from 1.9
                    // units above the impact point.
                    var enter = entry.sqrMagnitude > 0.1f ? from + up * 0.65f : point + up * 1.9f;
                    yield return effects.RoyalTrace(enter, point, false, false, color, "StormFork");
                    if (card.name != "Chain Lightning") Magic.Accent("StormFork", point, color, card.name);
                    effects.Burst(point, color, 18, 1.35f);
                    break;
                case "blast":
                case "strike":
                    // Bomb uses a 1.35 ring and other blasts and strikes use 0.53. The particle
                    // burst spreads one unit wider, so 2.35 or 1.53.
                    float radius = card.name == "Bomb" ? 1.35f : 0.53f;
                    yield return effects.RoyalTrace(point + up * 1.8f + Vector3.left * 0.65f, point, false, false, color, card.spellFx == "blast" ? "Burn" : "Astral");
                    Magic.Accent(card.spellFx == "blast" ? "Fracture" : "Drain", point, color, card.name);
                    effects.Burst(point, color, card.spellFx == "blast" ? 36 : 15, radius + 1f);
                    yield return effects.Ring(end, color, radius);
                    break;
                case "rain":
                    yield return effects.Ring(end, color, 0.49f);
                    break;
                case "drain":
                case "portal":
                    yield return new WaitForSeconds(0.165f);
                    break;
                case "rise":
                    yield return effects.Ring(end, color, 0.51f);
                    break;
                case "spark":
                    effects.Burst(point, color, 24, 1.12f);
                    yield return effects.Ring(end, color, 0.39f);
                    break;
                case "wave":
                    // The inner ring runs at the same time as the awaited outer ring, so the wave
                    // ends when the wider ring finishes.
                    StartCoroutine(effects.Ring(end, color, 0.4f));
                    yield return effects.Ring(end, color, 0.86f);
                    break;
            }
        }

        /// <summary>
        /// Singles out the capture event a Titanforge Titan produces through its own Titanforge
        /// trait.
        /// </summary>
        static bool IsTitanRocket(BattleAction e) => e.Kind == ActionKind.Capture
            && e.Trait == "Titanforge" && e.Actor.Card.name == "Titanforge Titan";
        internal TraitStage Stage { get; private set; }
        /// <summary>
        /// Must run after Match and effects exist, because the stage is initialised with effects
        /// and the Battle's VisualTile callback is set here. Each tile cue is stamped with the
        /// event count at the moment it is raised, so it waits until playback reaches that event.
        /// </summary>
        void BindStage()
        {
            var child=new GameObject("Battlefield traits");
            child.transform.SetParent(transform,false);
            Stage=child.AddComponent<TraitStage>();
            Stage.Init(this,effects);
            Match.VisualTile=(key,u,bonus)=>pendingTiles.Enqueue((Match.Events.Count,key,u,u.Tile,bonus));
        }
        internal void TraitStamp(string key,Vector3 p)=>hud?.Stamp(key,p);
        /// <summary>
        /// Releases queued tile cues up to and including event index through. Cues are enqueued in
        /// raise order, so the loop stops at the first later cue. A bonus of 7 or 50 plays the
        /// emphasised cue. Water only stamps the tile. Other keys show a label, for example Earth
        /// with bonus 20 reads "+20 Max HP", and any other key with bonus 7 reads "Half Attack ·
        /// Rooted".
        /// </summary>
        void TileCues(int through)
        {
            while(pendingTiles.Count>0&&pendingTiles.Peek().Id<=through)
            {
                var cue=pendingTiles.Dequeue();
                var point=Arena.Point(cue.Tile)+Vector3.up*0.39f;
                Stage.CueAt(cue.Key,point,point,cue.Bonus is 7 or 50,false,0.74f);
                if(cue.Key=="Water")hud.Stamp(cue.Key,point,cue.Owner.Side==0);
                else hud.ShowAbility(cue.Owner,point+Vector3.up*0.5f,
                    cue.Key=="Earth" ? "+" + cue.Bonus + " Max HP"
                        : cue.Key=="Fire" ? "+" + cue.Bonus + "% damage"
                        : cue.Bonus==7 ? "Half Attack · Rooted" : "Half Attack",TraitStage.Ink(cue.Key));
            }
        }
        /// <summary>
        /// Adds trait visuals on top of an action. Support cues for enhanced actions come first.
        /// Celestial and Hive Mind effects return right after their health popup, so the Brawler,
        /// Swarm and Titanforge checks below never run for them.
        /// </summary>
        void TraitEvent(BattleAction e,Vector3 start,Vector3 end)
        {
            var unit=e.Actor; var p=start+Vector3.up*0.4f; var tp=end+Vector3.up*0.4f;
            if(e.Enhanced&&e.Target!=null){Stage.CueAt("Support",p,tp,false,false,0.74f);hud.Stamp("Support",tp+Vector3.up*0.44f);}
            if(e.Trait is "Celestial" or "Hive Mind") {
                Vector3 source=p+Vector3.up*0.58f;
                if(e.Trait=="Hive Mind"&&unit.Card.name=="Hive Mender"&&Pieces.TryGetValue(unit.Id,out var mender)&&mender.Character!=null){
                    // The Hive Mender reacts only the first time its id is added to healingHive;
                    // later pulses reuse its Character as the cue source without another reaction.
                    if(healingHive.Add(unit.Id))mender.Character.React();
                    source=mender.Character.Source;
                }
                Stage.CueAt(e.Trait,source,tp,Match.HiveScale(unit.Side)>1&&e.Trait=="Hive Mind",false,0.74f);
                hud.ShowHealthChange(Pieces[e.Target.Id],e.Value); // repeated Hive pulses are each announced
                return;
            }
            if(e.Kind==ActionKind.Heal&&(e.Trait=="Brawler"||Ranked&&unit==e.Target&&unit.HasTrait("Brawler"))){
                // The Brawler heal is drawn from the event's origin tile, or else from the unit's
                // last recorded victim tile, or else from where the unit stood.
                int source=e.Origin;if(source<0&&!lastVictim.TryGetValue(unit.Id,out source))source=e.From;
                Stage.CueAt("Brawler",Arena.Point(source)+Vector3.up*0.37f,tp,false,false,0.74f);
            }
            if(e.Kind==ActionKind.Attack&&e.Target!=null&&unit.HasTrait("Swarm")){
                // A Swarm attack echoes and flashes the attacker's first elemental trait, and
                // falls back to Swarm itself when the unit has none.
                string elemental=Battle.ElementTraits.FirstOrDefault(unit.HasTrait)??"Swarm";
                if(Pieces.TryGetValue(e.Target.Id,out var struck))Stage.Echo(struck,elemental,end-start,0.38f,0.31f);
                Stage.CueAt("Swarm",p,tp,false,false,0.47f);
                Stage.CueAt(elemental,tp,tp,false,false,0.58f,false);
            }
            if(e.Kind==ActionKind.Attack&&unit.Card.name=="Titanforge Titan")Stage.CueAt("Titanforge",tp+Vector3.up*1.4f,tp,true,false,1.1f);
            if(e.Kind==ActionKind.Defeat&&e.Trait=="Titanforge"){
                 var tile=Arena.Point(e.Origin)+Vector3.up*0.28f;
                 Stage.CueAt("Titanforge",p,tile,true,false,0.86f);
                 if(Pieces.TryGetValue(unit.Id,out var titan))Stage.Echo(titan,"Titanforge",tile-p,0.68f,0.36f);
             }
        }
        /// <summary>
        /// Teleports a piece over 0.2 s. With squash = |2t−1|, the piece narrows to zero width and
        /// stretches to 1.32 height at t = 0.5, where it jumps to the end tile, then widens back.
        /// The final assignments pin the exact end position and scale in case the ease stops short
        /// of t = 1.
        /// </summary>
        IEnumerator PhaseShift(Miniature piece,Vector3 start,Vector3 end)
        {
            var tr=piece.transform;var scale=tr.localScale;
            Stage.Echo(piece,"Quantum",Vector3.up*0.12f,0.32f,0);
            Stage.CueAt("Quantum",start+Vector3.up*0.34f,end+Vector3.up*0.34f,false,false,0.36f);
            yield return Ease(0.2f,t=>{tr.position=t<0.5f?start:end;float squash=Mathf.Abs(2*t-1);tr.localScale=Vector3.Scale(scale,new Vector3(squash,1+0.32f*(1-squash),squash));});
            tr.position=end;tr.localScale=scale;
        }
        /// <summary>
        /// Counts an effect as a water restore when it carries the Water trait, or when it is a
        /// self-targeted element pulse that raises a value and deals no damage. Named exceptions
        /// follow: a Rootling change of 10 or a Grove Sentinel change of 5 does not count, and
        /// Coralback and Water Titan pulses never count.
        /// </summary>
        internal static bool WaterRestore(BattleAction e) => e.Trait == "Water"
            || e.Kind == ActionKind.ElementPulse && e.Target == e.Actor && e.Change > 0 && e.Damage == 0
                && e.Actor.Card.name switch {
                    "Rootling" => e.Change != 10,
                    "Grove Sentinel" => e.Change != 5,
                    "Coralback" or "Water Titan" => false,
                    _ => true
                };
        internal FirstBattle Guide { get; private set; }
        /// <summary>
        /// Only sets static flags and reloads the Arena scene; the new instance's Awake reads them.
        /// Practice tickets, decks and the special practice and conquest modes are cleared so Awake
        /// takes the tutorial branch.
        /// </summary>
        internal static void StartTutorial(int chapter = 1)
        {
            requestedChapter = chapter;
            tutorialRequested = true;
            PracticeOpening.PracticeStart = null;PracticeOpening.PracticeDeck = null;PracticeOpening.PlayAgain=false;RangedPractice=TraitPractice=conquest=false;
            SceneManager.LoadScene("Arena");
        }
        /// <summary>
        /// After a review tour only the review flag is cleared. After the first tour the opening
        /// hand is dealt.
        /// </summary>
        internal void FinishTour()
        {
            Guide.tour=false;
            if(Guide.review){Guide.review=false;return;}
            StartCoroutine(OpeningHand());
        }
        void Awake() {
            GameRelease.EnterMatch(RankedRoom.Current);
            var pool = JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards;
            // The ticket is consumed and cleared at once, so a later scene load does not reuse it.
            var ticket = PracticeOpening.PracticeStart;
            PracticeOpening.PracticeStart = null;
            canReportConcession = ticket?.canForfeit ?? false;
            if (ticket != null && !Ranked && !conquest && !RangedPractice && !TraitPractice) challengeReplay = new PracticeSubmission { id = ticket.id };
            var campaign = !Ranked && !tutorialRequested && PracticeOpening.PracticeDeck != null ? PracticeOpening.CurrentRival : null;
            // Cosmic cards join the pool for online play, or when the practice deck holds any, but
            // not when a campaign rival needs a card name that the base roster lacks.
            if (campaign == null || !campaign.names.Any(n => !pool.Any(c => c.name == n)))
                if (Ranked || PracticeOpening.PracticeDeck?.Any(c => c.setName == "Cosmic Convergence") == true)
                    pool = pool.Concat(PracticeOpening.CosmicCards()).ToArray();
            // The guided tutorial starts on request, or when both check arguments are on the
            // command line; the request flag is reset at once.
            if (tutorialRequested || Array.IndexOf(Environment.GetCommandLineArgs(),"-tutorialCheck")>=0&&Array.IndexOf(Environment.GetCommandLineArgs(),"-valrerexCheck")>=0) {
                tutorialRequested = false;
                Guide = new FirstBattle();
            }
            // The first matching mode decides how the Battle is built. Online seating comes from
            // first XOR seat. Practice modes seed from the tick count. The default match uses the
            // ticket's seed when there is one.
            Match = Guide != null ? Battle.Guided(pool)
                : Ranked ? new Battle(pool, 0, false, RankedRoom.Current.first ^ RankedRoom.Current.seat)
                : RangedPractice ? Battle.RangedPractice(pool, Environment.TickCount)
                : TraitPractice ? Battle.Practice(pool, Environment.TickCount)
                : new Battle(pool, ticket?.seed ?? Environment.TickCount, conquest, PracticeOpening.TakeStarter(),
                    PracticeOpening.PracticeDeck, PracticeOpening.PracticeDeck == null ? PracticeDifficulty.Normal : PracticeOpening.Difficulty,
                    campaign?.Expand(pool));
            if (Guide == null && campaign != null) Match.StrategyLevel = PracticeOpening.PracticeLevel;
            if (Guide != null) {
                var args=Environment.GetCommandLineArgs();
                int at=Array.IndexOf(args,"-tutorialChapter");
                // Under the check arguments, a chapter number given after -tutorialChapter
                // overrides the request, clamped to 1–5. The request is reset to 1 after use.
                if(Array.IndexOf(args,"-valrerexCheck")>=0&&at>=0&&at+1<args.Length&&int.TryParse(args[at+1],out int proofChapter))requestedChapter=Mathf.Clamp(proofChapter,1,5);
                Guide.StartAt(Match,requestedChapter);requestedChapter=1;
            }
            // An opening exchange is allowed outside the tutorial unless the ticket forbids
            // mulligans; under -valrerexCheck it also needs -openingProof.
            allowExchange = Guide == null && (ticket == null || ticket.mulligan)
                && (Array.IndexOf(Environment.GetCommandLineArgs(), "-valrerexCheck") < 0
                    || Array.IndexOf(Environment.GetCommandLineArgs(), "-openingProof") >= 0);
            Match.LegacyTerrain = ticket != null && !ticket.clearsTerrain;
            journal.Reset(Match);
            Logo = Resources.Load<Texture2D>("ValrerexLogo");
            BeginReport();
            foreach (var c in pool) Art[c.name] = Resources.Load<Texture2D>("Cards/" + c.name);
            foreach (var art in Resources.LoadAll<Texture2D>("Cards/Editions")) editionArt.Add(art.name, art);
            // Arena is built before the HUD binds and effects exist before BindStage, matching
            // what each later step reads.
            Arena = gameObject.AddComponent<Arena>();
            Arena.Build(Match);
            effects = gameObject.AddComponent<BattleEffects>();
            lightEffects=gameObject.AddComponent<ImpactLight>();
            hud = gameObject.AddComponent<BattleHud>();
            hud.Bind(this);
            BindStage();
            if (Guide != null) {
                // Tutorial pieces are spawned directly from the Battle's units. Input stays locked
                // only at the first guide step, where the opening hand is dealt unless a tour is
                // running.
                Busy = Guide.index == 0;
                foreach (var u in Match.Units) {
                    var model = new GameObject(u.Card.name);
                    model.transform.SetParent(transform); model.transform.position = Arena.Point(u.Tile);
                    var p = model.AddComponent<Miniature>(); p.Sculpt(u); p.DisplayHP = u.HP; Pieces[u.Id] = p;VisibleRosterRevision++;
                }
                if (!Guide.tour && Guide.index == 0) StartCoroutine(OpeningHand());
            } else if (Ranked) StartRanked(pool);
            else if (RangedPractice || TraitPractice) {
                if (TraitPractice) LastAction = "Play Recruit and Street Fighter to activate both traits.";
                StartCoroutine(PlayEvents());
            }
            else {
                Busy = true;StartCoroutine(OpeningHand());
            }
        }
        /// <summary>
        /// Deals the hand and runs the optional exchange. Afterward the journal is reset and the
        /// report timer restarted, so both measure from the post-exchange state. Then the turn
        /// sequence starts if the other side moves first; otherwise the round is announced and
        /// input unlocked.
        /// </summary>
        IEnumerator OpeningHand() {
            yield return hud.DealHand();
            if (allowExchange && Match.CanExchange) {
                yield return hud.LocalOpening(challengeReplay);
                journal.Reset(Match);
                reportStart = Time.realtimeSinceStartup;
            }
            if (Match.Side == 1) yield return TurnSequence(); else { hud.Announce(0, Match.Turn); Busy = false; }
        }
        void Update() {
            // The support context is rebuilt only when the round or last action changes, for
            // example "Practice · round 3 · …", with the action cut to 220 characters.
            if (Match != null && (supportTurn != Match.Turn || supportAction != LastAction)) {
                supportTurn = Match.Turn;
                supportAction = LastAction;
                PracticeOpening.SupportOwner = AccountSession.SupportAccount;
                PracticeOpening.LastSupportContext = (Ranked ? "Online " + RankedRoom.Current?.code : Guide != null ? "Tutorial" : Conquest ? "Conquest" : "Practice") + " · round " + supportTurn + " · " + (LastAction ?? "")[..Math.Min(220, (LastAction ?? "").Length)];
            }
            if (Guide != null) AccountSession.SaveTraining(Guide.Chapter, FinaleComplete);
            if (FinaleComplete) GameRelease.FinishMatch();
            if (GameRelease.Blocked) return;
            // During the opening choice or the loss prompt, only the arena frame runs and hovering
            // is cleared.
            if (hud != null && (hud.ChoosingOpening || hud.LossPrompt)) { Hover=-1;Arena.Frame();return; }
            Arena.Frame();Hover=-1;if(CourtSettings.Visible||hud.Pinned)return;
            if(FinaleActive){if(ReviewOpen)hud.UpdateReview();else Arena.Aim(-1);return;}
            bool ui=hud.OverUI(Input.mousePosition);var view=Arena.Controls.Poll(hud.Modal||Discarding||Match.Winner>=0,ui);
            if (!Busy && Match.Winner < 0 && Match.Side == 0 && !Discarding && !hud.Modal) {
                // While a Titanforge Titan is selected, hovering a unit in the HUD inspector uses
                // that unit's tile as the hover tile.
                if(!ui&&!Arena.Controls.Dragging){Hover=Arena.Pick(Input.mousePosition);if(Forging){if(hud.InspectedUnit(hud.ScreenToHud(Input.mousePosition))is Fighter forgeSight)Hover=forgeSight.Tile;}}
                else if(Forging)Hover=-1;
                // In the tutorial, hovering the inspected unit that the current step points at
                // counts as hovering its tile, so the spell can target it from the inspector.
                if(!ui&&SelectedSpell!=null&&Guide?.Current is{tile:>=0}conditional&&Match.At(conditional.tile) is Fighter tutorialTarget&&hud.InspectedUnit(hud.ScreenToHud(Input.mousePosition))==tutorialTarget)Hover=conditional.tile;
                if(view)CancelSelection();
                if(Input.GetMouseButtonDown(0)&&Shifting)ShiftTo(Hover);
                else if(Input.GetMouseButtonDown(0)&&Selected>=0&&TryDeploy(Selected,Hover))Selected=-1;
            }
            Arena.Aim(Hover >= 0 ? Hover : TargetMarker);
        }
        /// <summary>
        /// The hand-size check keeps a stale selection index from reading past the end of the local
        /// hand.
        /// </summary>
        internal bool Forging=>Selected>=0&&Selected<Match.Hands[0].Count&&Match.Hands[0][Selected].name=="Titanforge Titan";
        internal bool Shifting{get;private set;}
    }
}
