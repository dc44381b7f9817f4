/*
 * Draws parts of a battle heads-up display with immediate-mode GUI calls, repeated for every GUI
 * event: the bug-report dialog, the practice pause menu and its leave prompt, a delayed card and
 * unit inspector, the mana forecast column, the turn status line and a centred caption strip.
 * Fields on the class carry state between frames, such as hover timing, the bug text, leaveBattle
 * and the receipt flags, so each draw method reads what earlier frames or other methods set.
 * Inspection goes through InspectAfterHover, which times the hover and then calls
 * DrawBattleInspector. ReadXP runs asynchronously and keeps its result only if the same room is
 * still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Valrerex {
public sealed partial class BattleHud : MonoBehaviour {
	private void DrawBugReport() {
		float cx=W/2, y=H/2-192;
		// IMGUI draws in call order, so this full-area dim is painted first and lies under the
		// panel and every control after it.
		Fill(R(0,0,W,H), new Color(0,0,0,.72f));
		Fill(R(cx-251,y,502,384), Panel);
		Caption(R(cx-251,y+12,502,36), "Report a Bug", 24, Gold, false, TextAnchor.MiddleCenter);
		Caption(R(cx-251,y+51,502,26), d.Ranked ? "The match timer continues. Leave out private information." : "What happened? Leave out private information.", 16, Pale, false, TextAnchor.MiddleCenter);
		// The previous GUI.enabled is saved and the text area, toggle and send button are disabled
		// while a submission runs. The saved value is restored before Back is drawn, so Back stays
		// clickable during a send.
		bool e=UnityEngine.GUI.enabled; UnityEngine.GUI.enabled=e&&!submitting;
		bugText=UnityEngine.GUI.TextArea(R(cx-220,y+85,440,111),bugText,2000,new GUIStyle(UnityEngine.GUI.skin.textArea){fontSize=17,wordWrap=true});
		// The context toggle and its text appear only when PracticeOpening's support owner matches
		// AccountSession.SupportAccount and there is context text. Otherwise includeContext keeps
		// whatever value it last had.
		if(PracticeOpening.SupportOwner==AccountSession.SupportAccount && !string.IsNullOrEmpty(PracticeOpening.LastSupportContext)) {
			includeContext=UnityEngine.GUI.Toggle(R(cx-220,y+209,440,26),includeContext,"Include recent match details");
			Caption(R(cx-220,y+235,440,25),PracticeOpening.LastSupportContext,14,Muted,false,TextAnchor.MiddleCenter);
		}
		Caption(R(cx-231,y+265,462,28),bugMessage,16,Pale,false,TextAnchor.MiddleCenter);
		// Send is enabled only when the trimmed text has at least five characters and nothing is
		// being submitted. For example, "  bug  " trims to three characters and leaves the button
		// disabled.
		if(this.BattleAction(R(cx+14,y+307,208,44),"Send Report",bugText.Trim().Length>=5 && !submitting, true))
			SubmitBug();
		UnityEngine.GUI.enabled=e;
		if(Button(R(cx-220,y+307,208,44),"Back",Pale)) battleReport=false;
	}
	/// <summary>
	/// The outline and label swap Gold and Pale on hover. The click itself goes through
	/// GridKeys.Button with no content and no style, so only the trim and caption are visible.
	/// </summary>
	private bool MenuOption(Rect r, string label) {
		Trim(r, Hover(r)?Pale:Gold);
		Caption(r,label,17,Hover(r)?Gold:Pale,false,TextAnchor.MiddleCenter);
		return GridKeys.Button(r, GUIContent.none, GUIStyle.none);
	}
	/// <summary>
	/// leaveBattle 0 means no prompt is open. The method returns true while the prompt shows so the
	/// caller can skip its own buttons.
	/// </summary>
	private bool LeavePrompt(float x, float y) {
		if(leaveBattle==0) return false;
		Label(R(x-197,y,394,38),d.Ranked?"Leave the match? The timer continues.":"Leave this battle and lose progress?",16,Pale,false,TextAnchor.MiddleCenter);
		if(Button(R(x-189,y+46,180,43),"Stay",Gold)) leaveBattle=0;
		// leaveBattle is 2 when opened from "Back to Practice" and 1 from "Main Menu", so only the
		// first passes true to d.MainMenu. The flag is cleared before the call so the prompt does
		// not reappear.
		if(Button(R(x+9,y+46,180,43),"Leave Battle",Muted)) { bool review=leaveBattle==2; leaveBattle=0; d.MainMenu(review); }
		return true;
	}
	private void DrawPracticeMenu() {
		Fill(R(0,0,W,H),new Color(.01f,.025f,.05f,.72f));
		// A Unity object converts to false when it is null or destroyed, so the frame texture is
		// loaded on first use and loaded again if it is lost.
		if(!practiceFrame) practiceFrame=UnityEngine.Resources.Load<Texture2D>("MainMenu/dailyFrame");
		float cx=W*.5f, y=H*.5f-197;
		MacInterface.DrawTexture(R(cx-226,y,452,394),practiceFrame,ScaleMode.StretchToFill,true);
		Heading(R(cx-190,y+26,380,42),"Practice",30,Gold,TextAnchor.MiddleCenter);
		GUIStyle info=new GUIStyle(UnityEngine.GUI.skin.label){font=territoryFont,fontSize=17,alignment=TextAnchor.MiddleCenter}; info.normal.textColor=Pale;
		UnityEngine.GUI.Label(R(cx-188,y+73,376,30),PracticeOpening.PracticeOpponent,info);
		info.fontSize=14; UnityEngine.GUI.Label(R(cx-205,y+100,410,25),"Claim every tile or lead after turn 40.",info);
		UnityEngine.GUI.Label(R(cx-212,y+127,424,24),"Right-drag to orbit · Scroll to zoom",info);
		UnityEngine.GUI.Label(R(cx-212,y+147,424,24),"Home · Reset view     Right-click / I · Inspect     Tab · Log",info);
		// Moves the button block 64 units below the frame top so it clears the info lines above.
		y+=64;
		// While the leave prompt is open, the method returns early so Resume and the option
		// buttons are neither drawn nor clickable.
		if(LeavePrompt(cx,y+117)) return;
		if(ResultLink(R(cx-116,y+114,232,54),"Resume  ›",true)) menu=false;
		if(MenuOption(R(cx-194,y+178,188,42),"Back to Practice")) leaveBattle=2;
		if(MenuOption(R(cx+6,y+178,188,42),"Main Menu")) leaveBattle=1;
		if(MenuOption(R(cx-194,y+232,188,40),"Settings / Help")) CourtSettings.Open();
		if(MenuOption(R(cx+6,y+232,188,40),"Report a Bug")) battleReport=true;
		if(ResultLink(R(cx-95,y+275,190,30),"Exit Game",false)) CourtSettings.ConfirmExit("Your current battle will end.");
	}
	// The unit under a screen point: the nearest one whose nameplate or body the
	// cursor hits, else the unit on the hovered tile.
	internal Fighter InspectedUnit(Vector2 cursor) {
		// No unit is reported while dragging, while a modal is open, while discarding, after a
		// winner exists, when the cursor is above 68 or within 158 of H, or when it is over the
		// traits area.
		if(d.Arena.Controls.Dragging || Modal || d.Discarding || d.Match.Winner>=0 || cursor.y<68 || cursor.y>H-158 || OverTraits(cursor)) return null;
		UnityEngine.Camera view=d.Arena.View;
		// GUI coordinates are multiplied by scale and y is flipped, because screen space starts at
		// the bottom-left while GUI space starts at the top-left.
		Ray ray=view.ScreenPointToRay(new Vector2(cursor.x*scale,Screen.height-cursor.y*scale));
		Fighter best=null; float depth=float.MaxValue;
		foreach(Miniature s in d.Pieces.Values) {
			if(!s.gameObject.activeSelf || s.DisplayHP<=0) continue;
			// The point PlateHeight above the unit is projected to place its nameplate. The
			// projected z, the distance along the camera's view, is the default depth for a plate
			// hit.
			Vector3 sp=view.WorldToScreenPoint(s.transform.position+Vector3.up*s.PlateHeight);
			Rect plate=PlateRect(s,sp.x/scale,H-sp.y/scale);
			float d=sp.z;
			// A body hit replaces the depth with the ray distance returned through out. The
			// smallest depth wins: a plate hit at 12 loses to another unit's body hit at 9.
			if(plate.Contains(cursor)||s.HitBody(ray,out d))
				if(d<depth) { depth=d; best=s.Unit; }
		}
		// With no piece hit, the unit on the hovered tile is used, or null when no tile is
		// hovered.
		return best??(d.Hover<0?null:d.Match.At(d.Hover));
	}
	// The right-hand column reporting the next fixed turn income and the bank.
	private void ManaPreview(Battle battle, int next, int bank) {
		var bonusParts=battle.ForecastBonuses(0);
		int baseIncome=Battle.BaseIncome(next);
		// The fixed income is the bank, the base income for the next turn and the three forecast
		// bonuses for side 0.
		int local=bank+baseIncome+bonusParts.Item1+bonusParts.Item2+bonusParts.Item3;
		bool unlimited=battle.TraitCount(0,"Water")>=3;
		// The total is capped at 10 unless side 0 counts at least three "Water" traits. For
		// example, bank 4, base 5 and bonuses 2, 0 and 1 give 12, shown as 10, or as 12 with three
		// Water traits.
		int incoming=unlimited?local:Mathf.Min(10,local);
		int detailRows=(bonusParts.Item1>0?1:0)+(bonusParts.Item2>0?1:0)+(bonusParts.Item3>0?1:0);
		// The panel grows by 25 for each non-zero bonus, matching the rows Line skips at zero. It
		// is placed 9 units above TrayTop.
		float boardH=289+detailRows*25, boardW=W-323, top=TrayTop-boardH-9;
		Rect board=R(boardW,top,304,boardH);
		FieldPanel(board); Trim(board,Gold);
		Heading(R(boardW,top+12,304,29),"Mana Forecast",21,Gold,TextAnchor.MiddleCenter);
		Center(R(boardW,top+41,304,22),"Turn "+next,15,Pale);
		if(!incomingDrop) incomingDrop=MakeManaDrop(true,true);
		for(int i=0;i<10;i++)
			MacInterface.DrawTexture(R(boardW+152+(i-4.5f)*23+(i<5?-2:2)-15,top+67,30,30),i<bank?chargedDrop:i<incoming?incomingDrop:spentDrop,ScaleMode.StretchToFill,true);
		Center(R(boardW,top+99,304,34),incoming+" / "+(unlimited?"∞":"10"),26,ForecastCyan);
		Rule(R(boardW+20,top+133,264,14));
		// line is the row cursor. The local Line function captures it and moves it down 25 for
		// every row it draws.
		float line=top+151;
		Line("Remaining Mana",bank,true);
		Line("Base Income",baseIncome,false);
		Line("Mana Generator",bonusParts.Item1,false);
		Line("Water Elemental",bonusParts.Item2,false);
		Line("Water Tiles",bonusParts.Item3,false);
		Rule(R(boardW+20,line+4,264,14));
		// Look ahead two turns at a time for the next rise in base income.
		int raise=next+2;
		while(raise<=40 && Battle.BaseIncome(raise)==baseIncome) raise+=2;
		// For example, if next is 7 and base income is unchanged at turn 9 but higher at 11, raise
		// ends at 11. If no rise appears by turn 40, a maximum notice is shown instead.
		if(raise>40) { Center(R(boardW,line+27,304,29),"Maximum base income reached",16,Gold); return; }
		Center(R(boardW,line+21,304,25),"Next Income Increase",17,Gold);
		Center(R(boardW,line+47,304,25),"Turn "+raise+"  ·  Base income rises to "+Battle.BaseIncome(raise),15,Pale);
		// The remaining-mana row is always drawn. Other rows are skipped when their amount is
		// zero, and only they get a "+" prefix.
		void Line(string label,int amount,bool remaining=false) {
			if(!remaining && amount==0) return;
			HudText(R(boardW+22,line,207,25),label,16,Pale,TextAnchor.MiddleLeft);
			HudText(R(boardW+230,line,52,25),(remaining?"":"+")+amount,17,remaining?Blue:ForecastCyan,TextAnchor.MiddleRight);
			line+=25;
		}
	}
	/// <summary>
	/// Greedy word wrap measured with MixedWidth in MenuSerif at size 14. A word is never split, so
	/// a word wider than available gets a line of its own. An input with no spaces returns a single
	/// line.
	/// </summary>
	internal static string[] WrapLines(string copy,float available) {
		List<string> lines=new List<string>();
		string current="";
		foreach(string word in copy.Split(' ')) {
			string joined=current.Length==0?word:current+" "+word;
			// The current.Length check keeps the first word on a line even if it alone is too
			// wide. Without it, an empty line would be emitted.
			if(current.Length>0 && PracticeOpening.MixedWidth(joined,PracticeOpening.MenuSerif,14)>available) { lines.Add(current); current=word; }
			else current=joined;
		}
		lines.Add(current);
		return lines.ToArray();
	}
	private readonly System.Collections.Generic.List<ValueTuple<string,bool,int,float,int>> historyLines=
		new System.Collections.Generic.List<ValueTuple<string,bool,int,float,int>>();
	private ValueTuple<int,int,string,float> historyLayoutKey=new ValueTuple<int,int,string,float>(-1,0,null,0);
	private readonly System.Collections.Generic.HashSet<int> expandedHistory=new System.Collections.Generic.HashSet<int>();
	/// <summary>
	/// Holds seat 0 with the players "You" and "Practice AI".
	/// </summary>
	private readonly RankedRoom localHistory=new RankedRoom{seat=0,players=new []{"You","Practice AI"}};
	private float xpStart=-1;
	private int inspectFrame=-100;
	private int handCapacity=8;
	private readonly GUIStyle[] nameStyles=new GUIStyle[2];
	private readonly GUIContent[] nameLabels={new GUIContent(),new GUIContent()};
	private readonly string[] fullNames=new string[2];
	private readonly float[] nameWidths=new float[2];
	private Rect[] handRects=new Rect[0];
	private float turnTime=-10;
	private float revealAt=-1;
	private int overOpening=-1;
	private float reportAt=-1;
	private float rankAt=-1;
	private int pointedTile=-1;
	private readonly TrailRenderer[] tracers=new TrailRenderer[2];
	private int heldIndex=-1;
	private readonly float[,] lit=new float[2,16];
	private readonly bool[,] faded=new bool[2,16];
	private readonly int[] spellHistory=new int[2];
	private readonly int[] hivePower=new int[2];
	private readonly List<ValueTuple<string,Vector3,float,bool>> stamps=new List<ValueTuple<string,Vector3,float,bool>>();
	private readonly List<ValueTuple<int,int,int,float,bool>> notices=new List<ValueTuple<int,int,int,float,bool>>();
	private int seenRules=-1;
	/// <summary>
	/// Sized by traitNames.Length. Static fields are initialised before any instance field, so the
	/// length is already known here.
	/// </summary>
	private readonly int[,] fielded=new int[2,traitNames.Length];
	private int traitRevision=-1;
	private readonly int[] rowCount=new int[2];
	private readonly int[][] orderedTraits={new int[5],new int[5]};
	private readonly HashSet<string> seenMoments=new HashSet<string>();
	private readonly List<HealthChange> numbers=new List<HealthChange>();
	private readonly List<AbilityNotice> abilityNotices=new List<AbilityNotice>();
	private readonly Dictionary<string,GUIStyle> styles=new Dictionary<string,GUIStyle>();
	private readonly Dictionary<int,ValueTuple<Card,int,int,int,float,string>> handHints=new Dictionary<int,ValueTuple<Card,int,int,int,float,string>>();
	/// <summary>
	/// cardRise and riseFrame have eight entries, the same as handCapacity's starting value.
	/// </summary>
	private readonly float[] cardRise=new float[8];
	private readonly int[] riseFrame=new int[8];
	private string bugText="";
	private string bugMessage="";
	/// <summary>
	/// hoverFrame and inspectFrame start at -100, so the first frame-gap test in InspectAfterHover
	/// is always more than one and the hover timer starts fresh.
	/// </summary>
	private int hoverFrame=-100;
	private int hoverSlot=-1;
	private static readonly Color StrikeGold=new Color(1,.84f,.56f);
	private static readonly Color ImpactColor=new Color(1,.56f,.38f);
	private static readonly Color MendColor=new Color(.55f,1,.76f);
	private static readonly Vector2[] impactOutline={Vector2.left,Vector2.right,Vector2.up,Vector2.down*1.7f};
	private static readonly Color sky=new Color(.67f,.91f,1);
	private static readonly Color rose=new Color(1,.64f,.57f);
	private static readonly Color mint=new Color(.48f,.91f,.57f);
	private static readonly Color navy=new Color(.025f,.06f,.105f,.98f);
	/// <summary>
	/// The trait names and level thresholds are shared with CombatJournal rather than copied.
	/// </summary>
	private static readonly string[] traitNames=CombatJournal.Names;
	private static readonly int[][] thresholds=CombatJournal.Levels;
	private static readonly string[][] demoNames={
		new[]{"Recruit","Soldier","Shieldbearer","Bastion","Battering Ram","Aurelius the Warden"},
		new[]{"Street Fighter","Pit Fighter","Kaelen the Conqueror","Valen the Bezerker","Primal Warrior"},
		new[]{"Bastion","Field Engineer","Healer","Mist Jelly","Runekeeper","Seraphine, Guardian Angel"},
		new[]{"Shieldbearer","Field Engineer","Control Cannon","360° Control Cannon"},
		new[]{"Archer","Musketeer","Rowan the Sniper","Vespera the Deadeye"},
		new[]{"Apprentice","Pyromancer","Frostweaver","Runekeeper","Elara the Stormcaller","Aldous the Archmage"},
		new[]{"Pebble Pup","Crystal Stag","Earth Elemental","Earth Titan","Granite Guard","Grove Sentinel","Rootling"},
		new[]{"Tidal Ray","Tide Otter","Coralback","The Abyssal Leviathan","Water Elemental","Water Titan"},
		new[]{"Spark Hare","Thunder Ram","Electric Elemental","Electric Titan","Storm Golem","Storm Prowler"},
		new[]{"Ash Phoenix","Cinder Fox","Evolved Lizard","Fire Elemental","Fire Titan","Magma Lizard"},
		new[]{"Muddle","Earth Elemental","Electric Elemental","Fire Elemental","Water Elemental"},
		new[]{"Astral Oracle","Astral Sovereign","Astral Warden","Astral Weaver"},
		new[]{"Celestial Acolyte","Celestial Archon","Celestial Guardian","Celestial Luminary","Solara, the Ascendant"},
		new[]{"Hive Drone","Hive Mender","Hive Mind Nexus","Hive Overmind","Hive Ravager","Hive Seer","Hive Sentinel","Hive Stalker"},
		new[]{"Quantum Blade","Quantum Phantom","Quantum Reaper","Quantum Wraith"},
		new[]{"Titanforge Bulwark","Titanforge Conduit","Titanforge Striker","Titanforge Titan"}};
	private static readonly Color Amber=new Color32(255,195,79,255);
	private static readonly Color Veil=new Color(.01f,.02f,.04f,.78f);
	/// <summary>
	/// Each page holds a title, a card name, a Rect and body text. Pages without a region use
	/// default(Rect).
	/// </summary>
	private static readonly ValueTuple<string,string,Rect,string>[] tourPages={
		("Welcome, Commander","Recruit",default(Rect),"This is the battlefield. You’re always blue. We’ll take turns playing cards to claim tiles. Take them all to win, or hold more than your opponent when the battle ends."),
		("What is a card?","Recruit",default(Rect),"You’ll play two kinds of cards. Units like Recruit join your army on the battlefield. Spells usually have a one-time effect, like healing a unit or claiming tiles."),
		("Mana pays for cards","Recruit",new Rect(192,6,55,64),"You spend mana to play cards. Each glowing drop is worth 1 mana. The blue jewel shows how much a card costs. Recruit costs 2 mana."),
		("Teams and traits","Recruit",new Rect(13,207,224,37),"This strip tells you what kind of card you’re looking at and which traits it has. Recruit is a Vanguard. So is Soldier. Play them together to unlock a bonus."),
		("Attack and health","Recruit",new Rect(1,279,248,61),"The yellow jewel shows how much damage a unit deals. The red jewel shows its health. When a unit reaches 0 health, it’s defeated and leaves the battlefield."),
		("Movement","Recruit",new Rect(78,300,95,23),"Once you play a unit, it moves and attacks on its own. Movement tells you how many tiles it can move each turn. Units can’t move diagonally."),
		("Attack range","Archer",new Rect(82,282,86,21),"Range tells you how far a unit can attack. See Archer on the left? He has a range of 3, so he can hit an enemy up to 3 tiles away."),
		("Story or ability?","Recruit",new Rect(15,245,220,43),"The quote in italics tells you a little about Recruit. It doesn’t change how he plays. Compare that with Healer’s ability above. She restores HP, which stands for health points."),
		("Playing a spell","Expanding Dominion",new Rect(14,208,222,92),"Most spells take effect as soon as you play them. This one turns nearby tiles blue. See how the enemy keeps the tile they’re standing on?"),
		("Find the jewels","Soldier",default(Rect),"")};
	/// <summary>
	/// Each rect lines up by index with jewelNames. The first rect equals the region on the "Mana
	/// pays for cards" page.
	/// </summary>
	private static readonly Rect[] jewels={new Rect(192,6,55,64),new Rect(0,280,59,60),new Rect(191,280,59,60)};
	private static readonly string[] jewelNames={"mana cost","attack","health"};
	private static readonly Color Ink=Forge.Hex("101B25");
	private static readonly Color Panel=Forge.Hex("182632");
	private static readonly Color Gold=Forge.Hex("D8B77A");
	private static readonly Color Pale=Forge.Hex("F1E9D6");
	private static readonly Color Muted=Forge.Hex("A4B4C2");
	private static readonly Color Blue=Forge.Hex("6EC8FC");
	private static readonly Color Red=Forge.Hex("F0947C");
	private static readonly Color ForecastCyan=new Color32(111,239,255,255);
	/// <summary>
	/// Runs only on Repaint events, so the timing and frame bookkeeping update once per frame
	/// rather than once per GUI event.
	/// </summary>
	private void InspectAfterHover(Card card,Fighter unit,int slot,float top) {
		if(UnityEngine.Event.current.type!=EventType.Repaint) return;
		float now=UnityEngine.Time.unscaledTime;
		// The hover start resets when the previous hover was more than one frame ago, or when the
		// slot, card or unit changed. A hover on frames 100 and 101 keeps its timer, while a gap
		// from 98 to 101 restarts it.
		if(UnityEngine.Time.frameCount-hoverFrame>1 || slot!=hoverSlot || card!=hoverCard || unit!=hoverUnit) hoverSince=now;
		hoverFrame=inspectFrame=UnityEngine.Time.frameCount;
		hoverSlot=slot; hoverCard=card; hoverUnit=unit;
		// The inspector opens after InspectionDelay seconds of unbroken hover. It uses unscaled
		// time, so the time scale does not stretch the delay.
		if(now-hoverSince>=InspectionDelay) DrawBattleInspector(card,unit,top);
	}
	private void DrawBattleInspector(Card handCard,Fighter unit,float handTop) {
		if(UnityEngine.Event.current.type!=EventType.Repaint) return;
		hoverCard=handCard; hoverUnit=unit; inspectFrame=UnityEngine.Time.frameCount;
		// The hand card takes priority. Otherwise the unit's own card is shown, so callers must
		// pass at least one of them.
		Card card=handCard??unit.Card;
		float guide=d.Guide==null?66:145, top=handTop-guide, fit=InspectorFit(guide,handTop);
		Fill(R(0,66,W,handTop-66),new Color(.005f,.011f,.025f,.84f));
		// inset is each side margin left by the 1010-wide layout at scale fit. With W at 1600 and
		// fit at 1, inset is 295, so the hint goes beside the layout. Below 135, a close hint
		// appears under the layout only when Pinned.
		float inset=(W-1010*fit)/2;
		if(inset>=135){
			HudText(R(W-inset,guide+10,inset,35),quickInspect?"Move aside to close":Pinned?"I / Esc · Close":"I · Pin",15,Gold,TextAnchor.MiddleCenter);
		} else if(Pinned) {
			Rect close=R(W/2-82,handTop+3,164,25); FieldPanel(close);
			HudText(close,quickInspect?"Move aside to close":"I / Esc · Close",15,Gold,TextAnchor.MiddleCenter);
		}
		Matrix4x4 old=UnityEngine.GUI.matrix;
		try {
			Vector3 at=new Vector3((W-1010*fit)/2,guide+(top-574*fit)/2,0);
			// The face and details are laid out in a fixed 1010 by 574 space and scaled by fit
			// through GUI.matrix. The finally block restores the matrix so a failure cannot leave
			// later drawing scaled.
			UnityEngine.GUI.matrix=old*Matrix4x4.TRS(at,Quaternion.identity,new Vector3(fit,fit,1));
			DrawFace(R(0,0,410,574),card);
			// Hand cards show HandCost for side 0. Cards behind an inspected unit show
			// PrintedCost.
			PracticeOpening.BattleDetails(R(436,0,574,574),card,display,unit,unit==null?d.Match.HandCost(0,card):d.PrintedCost(card),d.Match);
		} finally { UnityEngine.GUI.matrix=old; }
	}
	// The line that names whose move it is.
	private static string TurnTitle(bool local) { return local?"Your Turn":"Opponent's Turn"; }
	private void DrawTurnStatus(RankedRoom room) {
		// The battle counts as complete only once a winner exists and no actions are still being
		// shown or resolved.
		bool done=d.Match.Winner>=0 && !d.ShowingActions && !d.ResolvingTurn;
		bool local=d.PresentedSide==0;
		bool paused=room!=null && room.paused, timed=room!=null && !paused && !done;
		string status; Color color=Pale;
		// The checks run in priority order: completion, combat resolution, pause, dealing, a
		// pending own-side reveal, then whose turn it is.
		if(done) status="Battle Complete";
		else if(d.ShowingActions || d.ResolvingTurn) status="Resolving Combat";
		else if(paused) status=room.reader?"Clock Paused":"Waiting for Opponent";
		else if(Dealing) status=pendingDraw?"Drawing a Card":"Opening Hand";
		else if(revealCard!=null && !opponentReveal) status="Drawing a Card";
		else { status=TurnTitle(local); color=local?Blue:Red; }
		// When a timer is shown, the status rect shrinks and moves up to leave room for the
		// seconds line.
		HudText(R(W-365,timed?8:14,154,timed?27:38),status,17,color,TextAnchor.MiddleRight);
		if(timed) HudText(R(W-365,34,154,21),room.Seconds+"s",15,Pale,TextAnchor.MiddleRight);
	}
	private void Caption(string text,float top) {
		if(string.IsNullOrWhiteSpace(text) || UnityEngine.Event.current.type!=EventType.Repaint) return;
		// The width is the measured text plus 42 of padding, clamped between 180 and W-308. The
		// backing sits 42 units above top.
		float estimated=Mathf.Clamp(PracticeOpening.MixedWidth(text,PracticeOpening.MenuSerif,15)+42,180,W-308);
		Rect backing=R((W-estimated)/2,top-42,estimated,34);
		FieldPanel(backing); Edge(backing,new Color(.64f,.48f,.24f,.85f));
		HudText(R(backing.x+14,backing.y,estimated-28,backing.height),text,15,Pale,TextAnchor.MiddleCenter);
	}
	// Fetches the server's receipt for the current room and records its honour change.
	private async void ReadXP() {
		// receiptOpen is set even when the fetch is skipped below.
		receiptOpen=true;
		AccountSession session=AccountSession.ResultSession;
		RankedRoom room=RankedRoom.Current;
		// readingReceipt stops overlapping requests. A missing session or room skips the fetch.
		if(readingReceipt || !session || room==null) return;
		readingReceipt=true;
		try { PlayerAccount.Played played=await session.MatchReceipt(room);
			// After the await, this component or d may have been destroyed, or a different room
			// may be current. The result is kept only if the room code still matches.
			if(this && d && RankedRoom.Current?.code==room.code) {
				receipt=played;
				// d.historyHonor is changed only when the receipt carries a Delta. Otherwise it
				// keeps its previous value.
				if(played!=null && played.Delta.HasValue) d.historyHonor=played.Delta;
			} }
		catch(Exception) { receipt=null; }
		finally { readingReceipt=false; }
	}
	/// <summary>
	/// Plain data with defaults: labels "You" and "Opponent", and ready set to true.
	/// </summary>
	internal sealed class Report {
		internal string mode;
		internal string rank;
		internal string next;
		internal string notice;
		internal string challenge;
		internal string action;
		internal string previous;
		internal bool won;
		internal int percent;
		internal int turn;
		internal int seconds;
		internal int honor;
		internal int target;
		internal int? delta;
		internal int? gold;
		internal MatchTotals a;
		internal MatchTotals b;
		internal CommanderAward xp;
		internal string left="You";
		internal string right="Opponent";
		internal bool ready=true;
	}
	/// <summary>
	/// One entry in abilityNotices: a world anchor, text, tint, time and unit number.
	/// </summary>
	private struct AbilityNotice {
		public Vector3 anchor;
		public string text;
		public Color tint;
		public float time;
		public int unit;
	}
	/// <summary>
	/// One entry in numbers: a health change from before to after at a world anchor, with a heal
	/// flag, lane and start time.
	/// </summary>
	private struct HealthChange {
		public Vector3 anchor;
		public string text;
		public bool heal;
		public int unit;
		public int before;
		public int after;
		public int lane;
		public float start;
	}
}
}
