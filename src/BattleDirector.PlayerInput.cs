/*
 * Drives the human player's side (side 0) of a board battle and stages every resulting event on
 * screen. PickCard, TryDeploy, ShiftTo, ChooseSpecial and ToggleShift share the selection fields
 * (Selected, guardianTile, spellSource, spellTarget, SpellPayments, choices, shiftFrom) until a
 * move is committed. A committed move is either sent to the ranked room or applied to Match
 * locally, then recorded in history and practice logs. Each local commit starts a coroutine that
 * holds Busy, and the input methods refuse input while Busy is set. TurnSequence plays the
 * opponent's turn after the player ends, then hands the turn back. RenderEvents drains
 * Match.Events and plays it phase by phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex {
  public sealed partial class BattleDirector:MonoBehaviour {
    /// <summary>
    /// Returns every pending choice, including spell payments, special choices and shifts, to the
    /// idle prompt; callers use it when a choice is abandoned or turns out to be invalid.
    /// </summary>
    internal void CancelSelection() {
      Selected=guardianTile=spellSource=spellTarget=-1;
      SpellPayments.Clear();
      CancelSpecial();
      LastAction="Choose a card or end your turn.";
    }
    /// <summary>
    /// Stores entries under a 1-based revision of Count+1, so with three entries the next is stored
    /// under 4. Details and losses are read from Match.Events, so this must run before RenderEvents
    /// drains that list. An entry with neither a card nor a shift marks the end of a turn and also
    /// calls StoreTurn.
    /// </summary>
    internal void RememberTurn(int turn,int side,string? card=null,bool shift=false) {
      if(Ranked)return;
      int revision=TurnHistory.Count+1;
      TurnHistory[revision]=new RankedActivity {
        revision=revision,turn=turn,side=side,card=card,ended=card==null&&!shift,
        variant=shift?"shift":null,details=journal.Read(Match,Match.Events),
        losses=Match.Events.Where(e=>e.Kind==ActionKind.Defeat&&e.Actor!=null)
          .Select(e=>new RankedLoss{side=e.Actor!.Side,name=e.Actor.Card.name}).ToArray()
      };
      if(card==null&&!shift)StoreTurn(turn,side);
    }
    /// <summary>
    /// Clears only the special-choice, shift and match-level selection state; Selected and
    /// SpellPayments are left for CancelSelection.
    /// </summary>
    internal void CancelSpecial() {
      choices=null;choiceIndex=shiftFrom=-1;Shifting=false;Match.selection=null;
    }
    /// <summary>
    /// Takes entry i of the list that PickCard opened. A negative i abandons the whole selection,
    /// an index past the end is ignored, and no input is taken while busy or on the opponent's
    /// turn.
    /// </summary>
    internal void ChooseSpecial(int i) {
      if(choices==null||Busy||Match.Side!=0)return;
      if(i<0){CancelSelection();return;}
      if(i>=choices.Length)return;
      choiceIndex=i;Match.selection=choices[i];choices=null;
      // Assembly Protocol resolves as soon as a choice is made; other spells still wait for a
      // target through SpellPrompt.
      if(SelectedSpell?.name=="Assembly Protocol") {
        if(!ConfirmSpell()) {CancelSelection();LastAction="That card is no longer available. Choose again.";}
        return;
      }
      LastAction=SpellPrompt;
    }
    internal void ToggleShift() {
      // The shift only opens when it is currently closed, so a second call closes it; either way
      // the rest of the selection is cleared first.
      bool open=!Shifting&&Match.CanShift&&Match.Side==0&&!Busy;
      Selected=guardianTile=spellSource=spellTarget=-1;CancelSpecial();Shifting=open;
      LastAction=open?"Choose a friendly Quantum unit.":"Choose a card or end your turn.";
    }
    /// <summary>
    /// Works in two clicks. A friendly Quantum unit sets or replaces the source; a later click on
    /// an empty tile without the "Earth" enchantment commits the move.
    /// </summary>
    void ShiftTo(int tile) {
      if(tile<0)return;
      Fighter? f=Match.At(tile);
      if(f!=null&&f.Side==0&&f.HasTrait("Quantum")){shiftFrom=tile;LastAction="Choose an empty, unlocked tile on either side.";return;}
      if(shiftFrom<0||f!=null||Match.Enchantment(tile)=="Earth")return;
      if(Ranked) {
        var room=RankedRoom.Current;
        StartCoroutine(SubmitRanked(new RankedMove{kind="shift",
          tile=room.Tile(shiftFrom),destination=room.Tile(tile)}));
      }
      else {
        // A rejected local shift returns early and keeps the shift open so the player can pick
        // another tile.
        if(!Match.Shift(Match.At(shiftFrom),tile))return;
        RememberTurn(Match.Turn,0,shift:true);
        RecordPractice(new PracticeAction{kind="shift",tile=shiftFrom,destination=tile});
        StartCoroutine(PlayEvents());
      }
      // Shift state is cleared after both ranked and local commits.
      CancelSpecial();
    }
    public bool TryDeploy(int index,int tile) {
      if(Busy||Discarding||Match.Side!=0||index<0||index>=Match.Hands[0].Count)return false;
      // While a guide runs, only the card it wants on its exact tile is accepted; the hint appears
      // only when a real tile was clicked.
      if(Guide!=null&&(!Guide.Wants(Match.Hands[0][index].name)||Guide.Current.tile!=tile||tile<0)){
        if(tile>=0)hud.GuideHint("Choose the tile inside the gold outline.");
        return false;
      }
      var card=Match.Hands[0][index];
      if(card.IsSpell)return CastSelected(index,tile);
      Fighter? ward=null;
      // Guardian takes two calls when a friendly unit exists. The first call validates and stores
      // the deployment tile and returns false. The second call's tile must hold a friendly unit to
      // ward, and the stored tile is used for the deployment. With no friendly unit, Guardian
      // deploys directly.
      if(card.ability=="Guardian"&&Match.Units.Any(u=>u.Side==0)) {
        if(guardianTile<0) {
          if(!Match.CanPlay(index,tile))return false;
          guardianTile=tile;LastAction="Select a friendly unit for Seraphine to protect.";
          return false;
        }
        ward=tile>=0?Match.At(tile):null;
        if(ward==null||ward.Side!=0)return false;
        tile=guardianTile;
      }
      if(Ranked) {
        // Ranked plays reject negative tiles and tiles numbered 98 and above before anything is
        // sent.
        if(tile<0||tile>=Battle.Area||!Match.CanPlay(index,tile))return false;
        hud.LiftCard(index);
        SendRankedPlay(index,tile,-1,ward?.Tile??-1);guardianTile=-1;return true;
      }
      // The ward tile and card name are read before Match.Play, so the history and practice
      // records keep the values from the moment of choosing.
      int oldWard=ward?.Tile??-1;
      string name=card.name;
      if(!Match.CanPlay(index,tile))return false;
      hud.LiftCard(index);
      if(!Match.Play(index,tile,ward))return false;
      RememberTurn(Match.Turn,0,name);
      if(Guide!=null)Guide.index++;
      RecordPractice(new PracticeAction{kind="play",index=index,tile=tile,ward=oldWard});
      guardianTile=-1;
      StartCoroutine(PlayEvents());
      return true;
    }
    public void PickCard(int index) {
      if(Busy||Match.Winner>=0||Match.Side!=0)return;
      if(Guide!=null){
        // Besides the card the guide wants, Shieldbearer is allowed while Recycling is selected,
        // so it can be picked as a payment.
        if(index<0||index>=Match.Hands[0].Count||(!Guide.Wants(Match.Hands[0][index].name)&&
           !(SelectedSpell?.name=="Recycling"&&Match.Hands[0][index].name=="Shieldbearer"))){
          hud.GuideHint(Guide.Wants("Recycling")&&Selected<0?"Look for a spell that costs 0 and gives you mana.":
            "Follow the gold outline for this lesson.");
          return;
        }
      }
      if(Discarding) {
        // Clicking a chosen card removes it; otherwise a card is added only while fewer than
        // Count-8 are chosen. With 11 cards, at most 3 can be marked, leaving 8.
        if(!Discards.Remove(index)&&Discards.Count<Match.Hands[0].Count-8)Discards.Add(index);
        return;
      }
      // While a spell with a discard cost is selected, clicking another card toggles it as
      // payment, up to that cost. Clicking the selected spell itself falls through and deselects
      // it.
      if(Selected!=index&&SelectedSpell!=null&&Battle.DiscardCost(SelectedSpell)>0) {
        if(!SpellPayments.Remove(index)&&SpellPayments.Count<Battle.DiscardCost(SelectedSpell))
          SpellPayments.Add(index);
        LastAction=SpellPrompt;
        return;
      }
      if(Match.UniqueInPlay(0,Match.Hands[0][index])) {
        LastAction="You already control "+Match.Hands[0][index].name+
          ". You can’t deploy another from your hand.";
        return;
      }
      if(Match.HandCost(0,Match.Hands[0][index])>Match.Mana[0]) {
        LastAction="More Mana needed for "+Match.Hands[0][index].name+".";return;
      }
      CancelSpecial();spellSource=spellTarget=guardianTile=-1;SpellPayments.Clear();
      // Clicking the already selected card deselects it.
      Selected=Selected==index?-1:index;
      // These two spells first need a pick from Match.ChoicesFor; an empty list cancels the
      // selection with a reason.
      if(SelectedSpell?.name=="Assembly Protocol"||SelectedSpell?.name=="Temporal Replication") {
        choices=Match.ChoicesFor(index);choicePage=0;
        if(choices.Length==0) {
          LastAction=SelectedSpell.name=="Assembly Protocol"?"No Titanforge cards remain in your deck.":
            "You need another card in hand.";
          Selected=-1;CancelSpecial();
        }
        return;
      }
      // Spells and units with prerequisites are deselected immediately when their condition is not
      // yet met.
      if(SelectedSpell?.name=="Awakening Protocol"&&Match.NamedCards<15) {
        LastAction="Play 15 different cards first ("+Match.NamedCards+"/15).";
        Selected=-1;return;
      }
      if(SelectedSpell?.name=="Second Chance"&&!Match.HasRecentDeaths) {
        LastAction="No units died last turn.";Selected=-1;return;
      }
      if(Selected>=0&&Match.Hands[0][Selected].name=="Titanforge Titan"&&!Match.ReadyToForge) {
        LastAction="Deploy Striker, Bulwark and Conduit first.";Selected=-1;return;
      }
      // Chooses the prompt in order: spell target, idle, forge, Quantum placement (either side),
      // then ordinary placement.
      LastAction=SelectedSpell!=null?SpellPrompt:Selected<0?"Choose a card or end your turn.":
        Forging?ForgePrompt:Match.Hands[0][Selected].trait=="Quantum"?"Choose an empty, unlocked tile on either side.":
        "Choose an open blue tile.";
    }
    public void CancelDiscard(){Discards.Clear();Discarding=false;}
    /// <summary>
    /// Ending takes two presses with more than 8 cards. The first press opens discard mode; the
    /// second press ends the turn with the marked Discards. If EndWithPresentation refuses, discard
    /// mode stays open.
    /// </summary>
    public void RequestEnd() {
      if(Busy||Match.Winner>=0||Match.Side!=0)return;
      if(Guide!=null&&!Guide.CanEnd)return;
      CancelSpecial();Selected=-1;guardianTile=-1;Selected=-1;
      if(Match.Hands[0].Count>8&&!Discarding) {
        Discarding=true;Discards.Clear();return;
      }
      if(Ranked){SendRankedEnd();return;}
      // The turn number is read before ending, so the history entry is filed under the turn being
      // ended even if ending changes Match.Turn.
      int turn=Match.Turn;
      if(!EndWithPresentation(Discards))return;
      RememberTurn(turn,0);
      if(Guide!=null)Guide.index++;
      RecordPractice(new PracticeAction{kind="end",discard=Discards.ToArray()});
      // Discards are cleared only after being copied into the practice record.
      CancelDiscard();StartCoroutine(TurnSequence());
    }
    System.Collections.IEnumerator ShowTurnEnd() {
      // Renders the queued end-of-turn events with territory sync and the handoff pause, then
      // finishes the presentation.
      yield return RenderEvents(true,true);
      FinishPresentation();
    }
    /// <summary>
    /// Reports resolvingTurn while it is positive; otherwise it reports the live turn.
    /// </summary>
    internal int PresentedTurn=>resolvingTurn>0?resolvingTurn:Match.Turn;
    /// <summary>
    /// Holds Busy for the whole opponent turn. Opponent cards are played one at a time, and each is
    /// recorded and rendered before the next is chosen. The loop stops when no play is chosen, a
    /// play fails, or someone wins.
    /// </summary>
    internal System.Collections.IEnumerator TurnSequence() {
      Busy=true;yield return ShowTurnEnd();
      yield return SuddenDeathIntro();
      if(Match.Winner<0) {
        effects.Handoff(1);hud.Announce(1,Match.Turn);LastAction="";
        bool playedAny=false;
        while(Match.Winner<0) {
          int index;int tile;
          if(Guide!=null){
            // Guided lessons use fixed delays: 1.5 s before the first opponent play and 1.0 s
            // before later ones.
            yield return new WaitForSeconds(playedAny?1.0f:1.5f);
            if(!Guide.Opponent(Match))break;
          }else{
            bool play=Tactician.Choose(Match,out index,out tile);
            int castable=Match.Hands[1].Count(c=>Match.HandCost(1,c)<=Match.Mana[1]);
            // The opponent counts as congested with 3 or more affordable cards, or with 2 when 8
            // or more units are on the board; BattlePace uses this and a random draw to set the
            // thinking delay.
            bool congested=castable>=3||(castable>=2&&Match.Units.Count>=8);
            yield return new WaitForSeconds(BattlePace.Decision(playedAny,play,congested,(float)pacingRandom.NextDouble()));
            if(!play||!Match.Play(index,tile))break;
          }
          playedAny=true;
          // Identifies the played card from the first Play or SpellCast event in the queue, which
          // RenderEvents has not drained yet.
          Card played=Match.Events.First(e=>e.Kind==ActionKind.Play||e.Kind==ActionKind.SpellCast).Actor.Card;
          RememberTurn(Match.Turn,1,played.name);
          if(!UtilitySpell(played))yield return hud.Reveal(played,true,0);
          yield return RenderEvents();
        }
        // A win during the opponent's plays skips end-of-turn processing and goes straight to the
        // finale.
        if(Match.Winner>=0){yield return ShowFinale();Busy=false;yield break;}
        int[] overflow=Match.Overflow();int turnBeforeDraw=Match.Turn;
        // The opponent's discards come from Match.Overflow, and history is filed under the turn
        // number read before ending.
        EndWithPresentation(overflow);RememberTurn(turnBeforeDraw,1);
        if(Match.Winner<0&&Match.TurnDraw!=null)hud.PrepareTurnDraw(1);
        yield return ShowTurnEnd();
        yield return SuddenDeathIntro();
      }
      if(Match.Winner>=0) yield return ShowFinale();
      else {
        // Before control returns, the player's turn draw is revealed with the mana gained and then
        // dealt.
        if(Match.TurnDraw!=null){yield return hud.Reveal(Match.TurnDraw,false,Match.ManaGained);
          yield return hud.DealTurnDraw();}
        effects.Handoff(0);hud.Announce(0,Match.Turn);LastAction="Deploy on an open blue tile.";
      }
      Busy=false;
    }
    internal System.Collections.IEnumerator PlayEvents() {
      Busy=true;yield return RenderEvents();
      if(Match.Winner>=0) yield return ShowFinale();
      Busy=false;
    }
    // Events that share one on-screen phase: repeats of a kind, hits together,
    // and pushes/ejections with the moves they cause.
    static bool SamePhase(ActionKind a,ActionKind b) {
      // The relation is not symmetric. Push followed by Move shares a phase, but Move followed by
      // Push does not.
      if(a==b)return true;
      if(IsAttackEvent(a)&&IsAttackEvent(b))return true;
      return(a==ActionKind.Eject||a==ActionKind.Push)&&(b==ActionKind.Eject||b==ActionKind.Push||b==ActionKind.Move);
    }
    internal bool ShowingActions{get;private set;}
    /// <summary>
    /// Each loop pass takes one event and extends i over later events of the same phase and wave.
    /// It then starts all of their animations together and waits for them. gap carries the pause
    /// owed by the previous phase into the next one.
    /// </summary>
    System.Collections.IEnumerator RenderEvents(bool syncTerritory=true,bool handoff=false,bool finished=false) {
      casting.Clear();
      healingHive.Clear();lastVictim.Clear();
      // Swap the events out before any yield.
      var snapshot=Match.Events.ToArray();Match.Events.Clear();
      // Thunderstorm impacts are delayed up front, before any phase plays.
      foreach(var e in snapshot.Where(e=>e.Kind==ActionKind.SpellImpact&&e.Actor.Card.name=="Thunderstorm"))
        Arena.DelayStorm(e.To);
      ShowingActions=snapshot.Length>0||handoff;
      float gap=0;bool moved=false,attacked=false;
      var cannonClaims=new HashSet<int>();
      int omniTile=-1;
      for(int i=0;i<snapshot.Length;) {
        int begin=i;var first=snapshot[i++];
        // Each SpellCast resets omniTile: it becomes the target of an unenhanced Omnistrike, or -1
        // otherwise.
        if(first.Kind==ActionKind.SpellCast)
          omniTile=!first.Enhanced&&first.Actor.Card.name=="Omnistrike"?first.To:-1;
        // Consecutive attacks from that tile by the same actor with the same trait play as one
        // volley.
        if(omniTile>=0&&first.Kind==ActionKind.Attack&&first.From==omniTile) {
          while(i<snapshot.Length&&snapshot[i].Kind==ActionKind.Attack&&
            snapshot[i].Actor.Id==first.Actor.Id&&snapshot[i].Trait==first.Trait)i++;
          for(int r=begin;r<i;r++)TileCues(r);
          yield return SpectralVolley(snapshot.Skip(begin).Take(i-begin).ToArray());attacked=true;continue;
        }
        if(first.Kind==ActionKind.SpellCast&&(first.Enhanced||FeaturedSpell(first.Actor.Card.name))) {
          if(gap>0)yield return new WaitForSeconds(gap);gap=0;
          TileCues(begin);VisibleRosterRevision++;
          // An enhanced cast only shows its tile cues; the events after it are handled by later
          // passes.
          if(first.Enhanced)continue;
          // rays copies the events up to the next SpellCast without advancing i, so the loop still
          // reaches those events later unless they are consumed below.
          LastAction="";var rays=snapshot.Skip(i).TakeWhile(x=>x.Kind!=ActionKind.SpellCast).ToArray();
          // Only Rockets and Meteor Barrage split volley events by target.
          if(first.Actor.Card.name=="Rockets"||first.Actor.Card.name=="Meteor Barrage") {
            // Pairs each impact with a Defeat of the same unit that immediately follows it. An
            // impact on unit 7 followed by unit 7's Defeat stores fates[7]; both events are
            // consumed.
            var cast=first;var fates=new Dictionary<int,BattleAction>();
            while(i<snapshot.Length&&snapshot[i].Kind==ActionKind.SpellImpact&&
              snapshot[i].Actor.Card.name==cast.Actor.Card.name) {
              var hit=snapshot[i++].Target;
              if(i<snapshot.Length&&snapshot[i].Kind==ActionKind.Defeat&&snapshot[i].Actor.Id==hit.Id)fates[hit.Id]=snapshot[i++];
            }
            yield return VolleyCast(cast,rays,fates);
          }
          else yield return FeaturedCast(first,rays);
          continue;
        }
        if(first.Kind==ActionKind.SpellCast&&!first.Enhanced&&
          (first.Actor.Card.name=="Nuke"||first.Actor.Card.name=="Unbreakable Earth")) {
          if(gap>0)yield return new WaitForSeconds(gap);gap=0;
          TileCues(begin);VisibleRosterRevision++;LastAction="";
          bool earth=first.Actor.Card.name=="Unbreakable Earth";
          while(i<snapshot.Length&&PartOfSpectacle(snapshot[i],earth))i++;
          // The segment excludes the cast event itself and covers only the events consumed by
          // PartOfSpectacle.
          var actions=new ArraySegment<BattleAction>(snapshot,begin+1,i-begin-1);
          if(earth)yield return EarthArrival(first,actions);
          else yield return NukeArrival(actions);
          continue;
        }
        bool recapture=false;var paired=first.Kind==ActionKind.Capture||first.Kind==ActionKind.Conquest||first.Kind==ActionKind.Heal?
          new HashSet<int>{first.To}:null;
        // A tile captured or healed twice ends the phase, so the second capture or heal plays
        // separately, and a heal that waits for its trace can't show over a later one.
        while(first.Kind!=ActionKind.SpellCast&&i<snapshot.Length&&
          SamePhase(first.Kind,snapshot[i].Kind)&&snapshot[i].Wave==first.Wave) {
          if(paired!=null&&!paired.Add(snapshot[i].To)) {recapture=true;break;}i++;
        }
        // An attack phase waits at least 0.30 s after a phase containing a move, or 0.20 s after
        // an earlier attack phase.
        if(IsAttackEvent(first.Kind)){gap=Mathf.Max(gap,moved?BattlePace.MoveGap:attacked?BattlePace.WaveGap:0);
          moved=false;attacked=true;}
        if(gap>0)yield return new WaitForSeconds(gap);
        moved|=first.Kind==ActionKind.Move;
        // Defeats, ejections, impacts and pulses leave a 0.45 s pause before the next phase.
        gap=first.Kind==ActionKind.Defeat||first.Kind==ActionKind.Eject||first.Kind==ActionKind.SpellImpact||
          first.Kind==ActionKind.ElementPulse?BattlePace.Significant:0;
        bool haloed=false,rush=false;
        if(IsAttackEvent(first.Kind)) for(int n=begin;n<i;n++) {
          haloed|=Pieces[snapshot[n].Actor.Id].UsesTimber||Pieces[snapshot[n].Actor.Id].UsesStormhorn;
          rush|=snapshot[n].Actor.Range>1;
        }
        var animations=new List<Coroutine>();var targets=new HashSet<int>();
        var earthReactions=new HashSet<int>();var reroutes=new HashSet<int>();
        // The count lets each Titan rocket know its position among the rockets of this phase.
        int totalRockets=snapshot.Skip(begin).Take(i-begin).Count(IsTitanRocket);
        int rocket=0;
        for(int n=begin;n<i;n++) {
          TileCues(n);var action=snapshot[n];
          // Two paired cannon shots play as one animation.
          if(cannonClaims.Contains(n))continue;
          // A cannon shot claims its partner, and the partner's index is skipped when the loop
          // reaches it.
          if(action.Kind==ActionKind.CannonShot){int partner=CannonClaim(snapshot,n);
            if(partner>=0&&cannonClaims.Add(partner)){
              animations.Add(StartCoroutine(ShowCannonShot(action,snapshot[partner])));
              continue;
            }}
          if(IsTitanRocket(action)) {animations.Add(StartCoroutine(TitanRocket(action,rocket++,totalRockets)));continue;}
          Miniature traced;
          // The capture pulse starts only once per actor in a phase, because HashSet.Add fails on
          // repeats.
          if(action.Kind==ActionKind.Capture&&action.Trait!="Deathmark"&&action.From!=action.To&&
            Pieces.TryGetValue(action.Actor.Id,out traced)&&traced.Character!=null&&
            CosmicRig.Captures(action.Actor.Card.name)&&earthReactions.Add(action.Actor.Id))
            traced.Character.Begin("Pulse");
          // hit is true only for the first strike on a target within the phase.
          bool hit=(action.Kind==ActionKind.Attack||action.Kind==ActionKind.Impact)&&
            targets.Add(action.Target.Id);
          if(action.Kind==ActionKind.Capture&&action.From!=action.To&&
            action.Actor.Card.ability=="Rally"&&reroutes.Add(action.Actor.Id)&&Pieces.TryGetValue(action.Actor.Id,out var ward)) {
            AbilityText(action.Actor,Valrerex.Arena.Point(action.From),"Rally","E9C982");
            effects.ShieldPlant(ward.WardOrigin);
            animations.Add(StartCoroutine(Ease(.45f,
              t=>ward.Swing=Mathf.Sin(Mathf.PI*t))));
          }
          animations.Add(StartCoroutine(RenderAction(action,hit,haloed,rush)));
        }
        // Waits for every coroutine of the phase; a null entry is skipped.
        foreach(var a in animations)if(a!=null)yield return a;
        // A short pause separates a tile's second capture or heal from its first.
        if(recapture)yield return new WaitForSeconds(.13f);
        // In guided lessons, each event of the phase is explained and playback waits until
        // coaching ends.
        if(Guide!=null){
          for(int n=begin;n<i;n++)hud.ExplainAction(snapshot[n]);
          while(hud.Coaching)yield return null;
        }
      }
      TileCues(int.MaxValue);
      if(syncTerritory)Arena.SyncTerritory(Match.Owner);
      // A final 1.25 s pause follows a finished match, or a win with territory synced; a handoff
      // that showed events pauses at least 0.85 s.
      if(finished||(syncTerritory&&Match.Winner>=0))gap=BattlePace.Finish;
      else if(handoff&&snapshot.Length>0)gap=Mathf.Max(gap,BattlePace.Handoff);
      if(gap>0)yield return new WaitForSeconds(gap);
      if(Guide?.Current?.illustration=="gain")yield return new WaitForSeconds(1.35f);
      ShowingActions=false;
    }
    static bool ConquestCard(Card card) {
      // True only for the eight listed abilities.
      return card.ability=="Income"||card.ability=="LinkedWall"||card.ability=="Multiply"||
             card.ability=="Mastermind"||card.ability=="Dispatch"||card.ability=="Militia"||
             card.ability=="GuardBlade"||card.ability=="HayFork";
    }
    void LandClaim(BattleAction e,Vector3 source,Vector3 end,string tint,float radius=.51f) {
      Arena.PaintCapture(e.To,e.TerritorySide,source);
      // Only captures by cards without a CosmicRig capture play the capture sound here.
      if(e.Kind==ActionKind.Capture&&!CosmicRig.Captures(e.Actor.Card.name))
        effects.Sound(e.Kind,end);
      // Seal marks appear only when CourtSettings.LeafRate is at least 0.48; otherwise a ring of
      // the given radius is drawn.
      if(e.Kind==ActionKind.Capture&&e.Actor.Card.ability=="Charge"&&CourtSettings.LeafRate>=.48f)
        Magic.Mark("Warden seal",end+Vector3.up*.041f,Vector3.up,tint,e.Actor.Card.name);
      else if(e.Kind==ActionKind.Conquest&&CompanyMotion.Featured(e.Actor.Card.name)&&CourtSettings.LeafRate>=.48f)
        Magic.Mark("Court seal",end+Vector3.up*.037f,Vector3.up,tint,e.Actor.Card.name);
      else StartCoroutine(effects.Ring(end,tint,radius));
    }
  }
}
