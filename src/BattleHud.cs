/*
 * Draws the battle overlay with Unity IMGUI, one pass per GUI event. Coroutines such as Reveal and
 * CenterSpell only set fields like revealCard or centerSpell and wait, while the Draw methods read
 * those fields on every GUI call, so a coroutine ending clears what is drawn. Match state comes
 * from d throughout. The battle log builds its wrapped lines once per layout key and replays them
 * from that cache until the key changes. Health plates and the impact layer both read the shared
 * numbers list, so a bar's drain stays in step with the floating damage number for the same unit.
 */
using System; using System.Collections; using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Valrerex {
public sealed partial class BattleHud:MonoBehaviour {
    /// <summary>
    /// A non-null revealCard means a reveal is on screen. revealUntil is compared with
    /// Time.unscaledTime, so the countdown keeps running when Time.timeScale is zero.
    /// </summary>
    Card revealCard; bool opponentReveal; int gainedMana; float revealUntil;
    bool historyOpen; Vector2 historyScroll; float historyContentHeight;
    Card centerSpell; float castStarted; Vector3 castAnchor;
    /// <summary>
    /// CastDuration sets both CenterSpell's wait and the age scale in DrawCenterSpell, so the
    /// animation always finishes exactly as centerSpell is cleared.
    /// </summary>
    Color castTint,castTeam; const float CastDuration=1.15f;
    bool showStats,airborne; float travel; AudioClip cardSlip; AudioSource dealAudio; bool pendingDraw;
    Texture2D resultButton,resultHover,foilRibbon; static Material foilMask; bool confirmLoss;
    Card hoverCard,pinCard; Fighter hoverUnit,pinUnit,rightCandidate; Vector2 rightPress;
    bool quickInspect; float quickLeft,quickRight;
    Font display,reading,semibold,strong; Texture2D gradient; static Font territoryFont;
    int turnSide,turnNumber;
    internal const float PickSeconds=10;
    Card[] openingCards;
    internal int pickMask;
    internal bool pickLocked;
    internal string pickStatus;
    internal float pickUntil;
    internal float pickDuration;
    float spreadAt,hoveredAt; bool trainingOptions; Standout selectedStar;
    bool receiptOpen,readingReceipt; PlayerAccount.Played receipt; bool rolling,sliding;
    float nextScene;
    const float ReviewTop=77,ReviewTray=146;
    Transform played;
    Mesh stock; Material front,reverse,gilt; float tossedAt; Vector3 origin,destination;
    int throwingSide;
    string heldName; Vector2 heldPoint;
    static string[] explanations;
    static string[][] descriptions;
    internal const float TraitInset=140;
    Texture2D lessonScene,lessonRule;
    float hintUntil;
    int hintStep;
    string hint; AudioSource voice;
    string cue="";
    int found; bool retry; string moment,explanation; int momentTile,momentNumber; bool chapterPicker;
    internal bool editions; Card[] samples; BattleDirector d;
    Texture2D sword,plateFrame,cardBack; string ownBack,otherBack;
    /// <summary>
    /// Seconds over which DrawImpacts takes a floating number's age from 0 to 1.
    /// </summary>
    const float ImpactDuration=.88f;
    float nextPresence,alertUntil;
    bool checkingPresence;
    string friendAlert="";
    float scale,W,H;
    bool menu; int page=0; Rect settings;
    Texture2D disabledAction;
    static Texture2D chargedDrop,spentDrop;
    internal string HandReviewPath;
    internal RankedRoom reviewRoom;
    Texture2D practiceFrame; bool battleReport,includeContext,submitting; string bugId;
    static Texture2D incomingDrop;
    const float InspectionDelay=1.25f;
    float hoverSince;

    internal bool HasReveal => revealCard!=null; internal bool IsOpponentReveal => opponentReveal;
    internal void DismissReveal() => revealCard=null;
    /// <summary>
    /// Waits 1.8s for a brief reveal and at least 4s otherwise. A full reveal then stays open with
    /// no time limit while a guide exists, or for the player's own draw outside ranked, until
    /// DismissReveal nulls revealCard. An opponent's ranked reveal therefore closes on its own at
    /// 4s.
    /// </summary>
    public IEnumerator Reveal(Card card,bool opponent,int mana) {
        revealCard=card; opponentReveal=opponent; gainedMana=mana;
        revealUntil=Time.unscaledTime+(BriefReveal?1.8f:4f);
        while(revealCard!=null && (Time.unscaledTime<revealUntil || (!BriefReveal && (d.Guide!=null || !opponent && !d.Ranked))))
            yield return null;
        // Clears the card in the timeout case too, so DrawReveal stops showing it.
        DismissReveal();
    }

    /// <summary>
    /// The box is narrower when forfeiting is possible, and the label then drops its " · Tab"
    /// suffix.
    /// </summary>
    Rect HistoryButton => d.CanForfeit ? R(W-207,15,82,36) : R(W-207,15,98,36);
    /// <summary>
    /// Scroll returns to the top, where the newest turns are listed first.
    /// </summary>
    void OpenHistory() { historyOpen=true; historyScroll=Vector2.zero; if(d.Ranked) d.RestoreHistory(); }
    void DrawHistoryButton() {
        Rect b=HistoryButton;
        Trim(b,Hover(b)?Pale:Gold);
        HudText(b,d.CanForfeit?"Battle Log":"Battle Log · Tab",12,Pale,TextAnchor.MiddleCenter);
        if(GridKeys.Button(b,GUIContent.none,GUIStyle.none)) OpenHistory();
    }

    /// <summary>
    /// The base phrase is chosen in order: a "shift" variant, then a played card, then an ended
    /// turn, otherwise combat. Losses are grouped by side and name, so two Archers lost by the
    /// seated side read "Your Archer ×2 fell.". The defeated names are used only when no losses are
    /// recorded.
    /// </summary>
    internal static string HistoryLine(RankedActivity entry,RankedRoom room,bool neutral=false) {
        string line=entry.variant=="shift"?"Moved a Quantum unit":
            !string.IsNullOrEmpty(entry.card)?"Played "+entry.card:entry.ended?"Ended turn":"Combat resolved";
        if(entry.losses!=null && entry.losses.Length>0)
            foreach(var fall in entry.losses.GroupBy(loss=>new{loss.side,loss.name})) {
                // With neutral set, even the seated side is named by its player name instead of
                // "Your".
                string prefix=fall.Key.side==room.seat && !neutral?"Your":room.players[fall.Key.side]+"’s";
                line+="\n"+prefix+" "+fall.Key.name+(fall.Count()>1?" ×"+fall.Count():"")+" fell.";
            }
        else if(entry.defeated!=null && entry.defeated.Length>0) line+="\nFell in combat (owner unrecorded): "+string.Join(", ",entry.defeated);
        return line;
    }

    void DrawHistory() {
        // Non-ranked play uses localHistory. With no room available the log closes itself.
        RankedRoom room=d.Ranked?RankedRoom.Current:localHistory;
        if(room==null) { historyOpen=false; return; }
        bool actionNames=false;
        // The local room is refreshed on every call, so the shared header and layout code reads
        // current state. For example, revision packs 12 entries, turn 3 and winner -1 into
        // 12+30000-1=30011.
        if(!d.Ranked) {
            room.turn=d.PresentedTurn; room.side=d.PresentedSide;
            room.winner=d.ShowingActions?-1:d.Match.Winner;
            room.revision=d.TurnHistory.Count+room.turn*10000+room.winner;
            room.players[1]=d.Guide!=null?"Training Rival":PracticeOpening.PracticeOpponent;
        }
        Fill(R(0,0,W,H),new Color(.02f,.03f,.05f,.78f));
        float panelWidth=Mathf.Min(590,W-52),panelHeight=Mathf.Min(600,H-72);
        var panel=R((W-panelWidth)/2,(H-panelHeight)/2,panelWidth,panelHeight);
        FieldPanel(panel); Edge(panel,Gold);
        Heading(R(panel.x+22,panel.y+12,panelWidth-160,34),"Battle Log",24,Pale,TextAnchor.MiddleLeft);
        // Escape closes the log the same way as the button, returning before anything else is
        // drawn.
        if(Button(R(panel.xMax-92,panel.y+12,72,32),"Close",Muted) || Event.current.type==EventType.KeyDown && Event.current.keyCode==KeyCode.Escape) {
            historyOpen=false; return;
        }
        bool presenting=d.ShowingActions || d.ResolvingTurn || d.PendingPlayback;
        // The winner is hidden while actions are still playing back, so the result line appears
        // only after presentation ends.
        int shownWinner=presenting?-1:room.winner;
        // XOR with the seat flips the presented side for seat 1, so presented side 0 becomes index
        // 1 into players.
        int shownTurn=d.PresentedTurn, side=d.PresentedSide^room.seat;
        if(d.Ranked && shownWinner<0) Label(R(panel.x+172,panel.y+12,panelWidth-288,32),presenting?"Resolving actions":(!room.paused?TurnTitle(room.side==room.seat)+"  ·  "+room.Seconds+"s":"Turn clock paused"),14,Muted,true,TextAnchor.MiddleRight);
        var scroll=R(panel.x+20,panel.y+60,panelWidth-40,panelHeight-78);
        float inner=scroll.width-22;
        var line=new GUIStyle(Style(CourtSettings.MenuSize(15,30),Pale,false,TextAnchor.MiddleLeft,false)){wordWrap=true};
        // The wrapped lines are rebuilt only when one of these inputs changes. Font size and inner
        // width are included because both change the measured wrap heights.
        var key=(room.revision,d.TurnHistory.Count,d.HistoryStatus+"|"+shownTurn+"|"+side+"|"+shownWinner+(presenting?"*":"")+d.HistoryRevision+"|"+line.fontSize,inner);
        if(!historyLayoutKey.Equals(key)) {
            historyLayoutKey=key; historyLines.Clear(); historyContentHeight=0;
            if(!string.IsNullOrEmpty(d.HistoryStatus)) Add(d.HistoryStatus,false);
            if(shownWinner>=0) Add(room.players[shownWinner]+" won"+(room.reason=="inactivity" ?" by inactivity forfeit.":room.reason=="forfeit"?" by forfeit.":"."),true,shownWinner,0);
            // Shows a placeholder header when the current turn has no entries yet.
            if(shownWinner<0 && !d.TurnHistory.Values.Any(e=>e.turn==shownTurn)) { Add("Turn "+shownTurn+"   ·   "+room.players[side],true,side,0); Add(presenting?"Resolving actions…":"No plays yet.",false,side,0); }
            // The reversal lists the newest turn groups first, since GroupBy keeps first-seen
            // order. The inner Reverse restores chronological order within each turn.
            foreach(var turnGroup in d.TurnHistory.Values.Reverse().GroupBy(entry=>new{entry.turn,entry.side})) {
                Add((turnGroup.Key.turn<=0?"Earlier turns":"Turn "+turnGroup.Key.turn)+"   ·   "+room.players[turnGroup.Key.side],true,turnGroup.Key.side,0);
                foreach(var entry in turnGroup.Reverse()) {
                    // In local play, the entry that just ended the turn reads "Resolving combat…"
                    // until resolution finishes.
                    if(!d.Ranked && d.ResolvingTurn && entry.revision==d.TurnHistory.Count && entry.ended) { Add("Resolving combat…",false,entry.side,0); continue; }
                    Add(HistoryLine(entry,room,actionNames),false,entry.side,0);
                    if(entry.details!=null && entry.details.Length>0) {
                        bool expanded=expandedHistory.Contains(entry.revision);
                        // A non-zero entryId turns this line into a toggle. An entry whose
                        // revision is 0 would render as plain text.
                        Add(expanded?"Hide details":"Show details ("+entry.details.Length+")",false,entry.side,entry.revision);
                        if(expanded) foreach(var detail in entry.details) {
                            // A "[0] " or "[1] " prefix is replaced by that player's name.
                            // detail[1]-'0' yields index 0 or 1.
                            string text=detail; if(detail.StartsWith("[0] ") || detail.StartsWith("[1] ")) text=room.players[detail[1]-'0']+"   ·   "+detail.Substring(4);
                            Add("  "+text,false,entry.side,0);
                        }
                    }
                }
            }
        }
        // The content height summed during the build sizes the scroll area.
        historyScroll=GUI.BeginScrollView(scroll,historyScroll,R(0,0,inner,historyContentHeight));
        float y=0;
        foreach((string text,bool heading,int owner,float height,int entryId) in historyLines) {
            // The heading stripe is blue for the seated side's turns and red for the other side.
            if(heading) { Fill(R(0,y,inner,height-2),Ink); Fill(R(0,y,3,height-2),owner==room.seat?Blue:Red); Label(R(10,y,inner-15,height),text,CourtSettings.MenuSize(16,35),Gold,true,TextAnchor.MiddleLeft); }
            else if(entryId!=0) { var r=R(12,y,inner-22,height); Label(r,text,CourtSettings.MenuSize(15,30),Gold,true,TextAnchor.MiddleLeft); if(GridKeys.Button(r,GUIContent.none,GUIStyle.none)) { if(!expandedHistory.Add(entryId)) expandedHistory.Remove(entryId); historyLayoutKey=(-1,0,null,0); } }
            else GUI.Label(R(12,y,inner-22,height),text,line);
            y+=height;
        }
        GUI.EndScrollView();

        // Headings get a fixed 34px height. Other lines are measured at the drawn width (inner-22)
        // plus 4px, and the running total becomes the scroll height.
        void Add(string text,bool heading,int owner=0,int entryId=0) {
            float height=heading?34:line.CalcHeight(new GUIContent(text),inner-22)+4;
            historyLines.Add((text,heading,owner,height,entryId)); historyContentHeight+=height;
        }
    }

    /// <summary>
    /// Scaled Time.time and WaitForSeconds share one clock here, so DrawCenterSpell's age reaches 1
    /// as the wait ends.
    /// </summary>
    internal IEnumerator CenterSpell(Card card,Vector3 anchor,int side,string tint) {
        centerSpell=card; castAnchor=anchor; castTint=Forge.Hex(tint); castTeam=side==0?Blue:Red; castStarted=Time.time;
        try { yield return new WaitForSeconds(CastDuration); } finally { centerSpell=null; }
    }

    void DrawCenterSpell() {
        // Draws only on Repaint, because nothing here takes input.
        if(centerSpell==null || Event.current.type!=EventType.Repaint) return;
        float age=Mathf.Clamp01((Time.time-castStarted)/CastDuration);
        // The card fades in over the first 14% of the cast and out over the last 32%. At age .5
        // both factors are 1.
        float fade=Mathf.SmoothStep(0,1,age/.14f)*Mathf.SmoothStep(0,1,(1-age)/.32f);
        // A z of zero or below means the anchor is behind the camera, so nothing is drawn.
        Vector3 screen=d.Arena.View.WorldToScreenPoint(castAnchor); if(screen.z<=0) return;
        Vector2 point=ScreenToHud(screen);
        // Height is 25% of H clamped to 108–214px and grows from 88% to full size over the first
        // 21% of the cast. With H=600, height reaches 150 and width 107 (5:7).
        float height=Mathf.Clamp(H*.25f,108f,214f)*Mathf.Lerp(.88f,1,Mathf.SmoothStep(0,1,age/.21f)), width=height*5/7;
        var art=R(point.x-width/2,point.y-height/2-10,width,height);
        Color old=GUI.color;
        // Sixteen sparkles sit π/8 apart on an ellipse around the art, rotating slowly and
        // drifting outward as age grows.
        for(int i=0;i<16;i++) {
            float angle=i*Mathf.PI/8+age*.48f, distance=1.04f+.45f*age+.07f*Mathf.Sin(i*2.3f+age*7);
            float x=art.center.x+Mathf.Cos(angle)*width*.7f*distance, y=art.center.y+Mathf.Sin(angle)*height*.6f*distance;
            var c=Color.Lerp(castTint,Color.white,.5f);
            c.a=fade*(.55f+.38f*Mathf.Cos(i+age*8));
            Fill(R(x-1,y-4,2,8),c); Fill(R(x-3,y-1,6,2),c);
        }
        var glowColor=castTint; glowColor.a=fade*.85f; Edge(R(art.x-2,art.y-2,width+4,height+4),glowColor);
        GUI.color=new Color(1,1,1,fade); DrawFace(art,centerSpell);
        var tag=R(point.x-150,art.yMax+5,300,32);
        Fill(tag,new Color(.025f,.045f,.065f,.85f*fade)); var accent=castTeam; accent.a=fade;
        Fill(R(tag.center.x-54,tag.yMax,108,2),accent); GUI.color=new Color(1,1,1,fade); Heading(tag,centerSpell.name,18,Pale);
        GUI.color=old;
    }

    /// <summary>
    /// Guided matches shorten reveals after turn 3.
    /// </summary>
    bool BriefReveal => d.Guide!=null && d.Match.Turn>3;
    void DrawReveal() {
        if(BriefReveal) {
            // The brief banner has no button, so it closes only when Reveal's timer runs out.
            var banner=R(W/2-224,75,448,89); FieldPanel(banner); Edge(banner,Gold);
            DrawFace(R(banner.x+10,banner.y+5,56,79),revealCard);
            Center(R(banner.x+70,banner.y+10,368,29),opponentReveal?"Red played":"You drew     ·     +"+gainedMana+" mana",17,Gold);
            Center(R(banner.x+70,banner.y+40,368,34),revealCard.name,21,Pale);
            return;
        }
        Fill(R(0,0,W,H),new Color(.025f,.04f,.06f,.72f));
        var face=d.Face(revealCard);
        // The art takes 52% of the screen height, and its width keeps the face texture's aspect
        // ratio.
        float height=H*.52f,width=height*face.width/face.height;
        float panelWidth=Mathf.Max(width+48,350);
        var panel=R((W-panelWidth)/2,(H-height-166)/2,panelWidth,height+166);
        FieldPanel(panel); Edge(panel,Gold);
        var team=opponentReveal?Red:Blue;
        Label(R(panel.x,panel.y+12,panel.width,21),opponentReveal?"OPPONENT PLAYED":"YOU DREW",12,team,true,TextAnchor.MiddleCenter);
        Heading(R(panel.x+8,panel.y+37,panel.width-16,37),revealCard.name,23,Pale,TextAnchor.MiddleCenter);
        var art=R((W-width)/2,panel.y+78,width,height);
        DrawFace(art,revealCard);
        if(!opponentReveal && gainedMana>0) Label(R(panel.x,panel.y+81+height,panel.width,28),"+"+gainedMana+" Mana this turn",15,Blue,true,TextAnchor.MiddleCenter);
        // The countdown rounds remaining seconds up and never shows less than 1.
        string action=d.Guide!=null?"Continue":opponentReveal||d.Ranked?"OK  ("+Mathf.Max(1,Mathf.CeilToInt(revealUntil-Time.unscaledTime))+")":"Continue";
        // Dismissing nulls revealCard, which also ends Reveal's wait loop.
        if(d.Guide!=null?this.BattleAction(R(panel.center.x-96,panel.yMax-51,192,42),action,true):Button(R(panel.x+24,panel.yMax-49,panel.width-48,34),action,Gold)) DismissReveal();
    }

    void DrawDiscard() {
        // The hand limit is 8, so 10 cards asks for 2 discards.
        int count=d.Match.Hands[0].Count,over=count-8;
        float w=420; var panel=R((W-w)/2,H-259,w,88);
        FieldPanel(panel); Edge(panel,Gold);
        Heading(R(panel.x+14,panel.y+6,w-28,25),"Hand limit exceeded",18,Gold,TextAnchor.MiddleLeft);
        Label(R(panel.x+14,panel.y+32,w-28,22),"Choose "+over+" from your "+count+" cards to finish with 8.",14,Pale,false,TextAnchor.MiddleLeft);
        Label(R(panel.x+14,panel.y+54,w-28,24),d.Discards.Count+" / "+over+" selected",13,Gold,true,TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Uses the StatPlateWidth stored by the most recent DrawPlate, so a call made before the plate
    /// is drawn uses the previous frame's width.
    /// </summary>
    static Rect PlateRect(Miniature p,float x,float y) => R(x-p.StatPlateWidth/2,y-17,p.StatPlateWidth,15);

    void DrawPlate(Miniature p,float x,float y) {
        bool strikes=p.Unit.Attack>0 && !p.Unit.Card.healingInsteadOfAttack;
        string attack=p.Unit.Attack.ToString(), health=Mathf.Max(0,p.DisplayHP)+"/"+p.Unit.MaxHP;
        var measure=Style(9,StrikeGold,true,TextAnchor.MiddleLeft,false);
        // Units that do not strike reserve 7px for the "+" or "×" symbol instead of a measured
        // number.
        float attackWidth=strikes?Mathf.Ceil(measure.CalcSize(new GUIContent(attack)).x)+1:7;
        float healthWidth=Mathf.Ceil(measure.CalcSize(new GUIContent(health)).x)+1;
        // Width is label widths plus padding, at least 44. Attack 12 (width 12) and "5/8" (width
        // 17) give max(44, 45) = 45.
        p.StatPlateWidth=Mathf.Max(44,10+attackWidth+3+healthWidth+3);
        var plate=PlateRect(p,x,y); var team=p.Unit.Side==0?Blue:Red;
        if(p.Unit.Reloading) Label(R(plate.center.x-28,plate.yMax,56,13),"RELOADING",8,Gold,true,TextAnchor.MiddleCenter);
        MacInterface.DrawTexture(plate,plateFrame,ScaleMode.StretchToFill,true);
        if(strikes) {
            MacInterface.DrawTexture(R(plate.x+2,plate.y+2,7,8),sword,ScaleMode.ScaleToFit,true);
            Label(R(plate.x+10,plate.y,attackWidth,11),attack,9,StrikeGold,true,TextAnchor.MiddleLeft);
        }
        else Label(R(plate.x+2,plate.y,16,11),p.Unit.Card.healingInsteadOfAttack?"+":"×",9,StrikeGold,true,TextAnchor.MiddleCenter);
        float max=p.Unit.MaxHP, fraction=Mathf.Clamp01(p.DisplayHP/max);
        Label(R(plate.xMax-3-healthWidth,plate.y,healthWidth,11),health,9,p.DisplayHP>max?StrikeGold:Color.white,true,TextAnchor.MiddleRight);
        var bar=R(plate.x+4,plate.yMax-4,plate.width-8,2); Fill(bar,Ink);
        // Only the newest non-heal number for this unit is used. It draws an impact-colored
        // segment that shrinks from the old to the new health between .13s and .76s after the hit.
        // The team bar drawn afterwards covers the part that remains.
        for(int i=numbers.Count-1;i>=0;i--) {
            var hit=numbers[i];
            if(hit.unit!=p.Unit.Id || hit.heal) continue;
            float t=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.13f,.76f,Time.time-hit.start));
            Fill(R(bar.x,bar.y,bar.width*Mathf.Lerp(Mathf.Clamp01(hit.before/max),Mathf.Clamp01(hit.after/max),t),bar.height),ImpactColor);
            break;
        }
        Fill(R(bar.x,bar.y,bar.width*fraction,bar.height),team);
        // Health above max shows as a 3px gold overlay sized by the excess as a fraction of max.
        if(p.DisplayHP>max) Fill(R(bar.x,bar.y,bar.width*Mathf.Clamp01((p.DisplayHP-max)/max),3),StrikeGold);
    }

    void DrawImpacts() {
        // A notice with a later notice for the same unit is lifted 18px so the two do not overlap.
        for(int i=0;i<abilityNotices.Count;i++) {
            var notice=abilityNotices[i];
            bool stacked=false;
            for(int j=i+1;j<abilityNotices.Count;j++) if(abilityNotices[j].unit==notice.unit) { stacked=true; break; }
            Vector3 screen=d.Arena.View.WorldToScreenPoint(notice.anchor); if(screen.z<=0) continue;
            Vector2 point=ScreenToHud(screen); Color old=GUI.color;
            float age=Time.time-notice.time, fade=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.04f,1.35f,age));
            float width=Mathf.Max(50,Style(11,Color.white,true,TextAnchor.MiddleCenter,false).CalcSize(new GUIContent(notice.text)).x+12);
            float top=point.y-49-5*Mathf.Min(1,age*4);
            // Keeps the tag at least 80px above the unit's newest floating number.
            for(int j=numbers.Count-1;j>=0;j--)
                if(numbers[j].unit==notice.unit) { top=Mathf.Min(top,ScreenToHud(d.Arena.View.WorldToScreenPoint(numbers[j].anchor)).y-80); break; }
            // Clamps the tag horizontally so it stays fully on screen.
            var tag=R(Mathf.Clamp(point.x-width*.5f,1,W-width-1),top-(stacked?18:0),width,16);
            var tint=notice.tint; tint.a*=fade;
            Fill(tag,new Color(.035f,.06f,.075f,.94f*fade)); Fill(R(tag.x,tag.y+2,2,12),tint);
            Label(tag,notice.text,11,tint,true,TextAnchor.MiddleCenter);
            GUI.color=old;
        }
        // The number rises with ease-out, 19*(1-(1-age)²): 14.25px at age .5. Lanes are spaced
        // 20px apart, heals drift right and damage left, and the text pops from 1.24× to 1× over
        // the first quarter.
        foreach(var hit in numbers) {
            float age=Mathf.Clamp01((Time.time-hit.start)/ImpactDuration);
            Vector2 point=ScreenToHud(d.Arena.View.WorldToScreenPoint(hit.anchor));
            float rise=19*(1-(1-age)*(1-age));
            float x=point.x+20*hit.lane+(hit.heal?6:-6)*age, y=point.y-29-rise;
            float pop=1+.24f*(1-Mathf.SmoothStep(0,1,age/.25f));
            Matrix4x4 oldMatrix=GUI.matrix; Color old=GUI.color;
            GUIUtility.ScaleAroundPivot(new Vector2(pop,pop),new Vector2(x,y));
            GUI.color=new Color(1,1,1,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.56f,1,age)));
            var r=R(x-26,y-14,52,28);
            // Drawing Ink copies at each offset first gives the colored text an outline.
            foreach(var offset in impactOutline) Label(R(r.x+offset.x,r.y+offset.y,r.width,r.height),hit.text,21,Ink,true,TextAnchor.MiddleCenter);
            Label(r,hit.text,21,hit.heal?MendColor:ImpactColor,true,TextAnchor.MiddleCenter);
            // Restores the matrix and color so the pop scale and fade do not affect later GUI
            // calls.
            GUI.matrix=oldMatrix; GUI.color=old;
        }
    }

    /// <summary>
    /// Returns true when it drew a progress page. It returns false once showStats is set or for
    /// modes it does not cover, and season data takes priority. "Next" appears after .75s and sets
    /// showStats, so later calls return false.
    /// </summary>
    bool ProgressReport(Report m,float age) {
        if(showStats) return false;
        if(m.xp?.season!=null) DrawSeasonProgress(m);
        else if(m.mode=="Ranked" || m.mode=="Practice" || m.mode=="Conquest" || m.mode=="Friendly Duel") {
            Frame(R(201,224,798,234));
            Caption(R(235,254,730,52),"Match Progress",32,Gold,true);
            Caption(R(235,319,730,44),string.IsNullOrEmpty(m.notice)?"Final territory  ·  "+m.percent+"%":m.notice,22,Pale,false);
            Caption(R(235,371,730,42),m.xp==null?m.challenge??"":"+"+m.xp.amount+" XP",20,Gold,false);
        } else return false;
        if(age>=.75f && ResultLink(R(476,618,248,62),"Next",true)) showStats=true;
        return true;
    }
}
}
