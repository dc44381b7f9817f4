/*
 * Draws the battle overlay's timed pieces: animated dealing of the player's hand from the deck
 * stack, card faces with a GPU-masked foil shimmer, the end-of-battle tally that fades into the XP
 * and season report, the forfeit flag and its confirmation, and the keyboard and right-click
 * handling that routes input by overlay state. Dealing runs as coroutines that advance Dealt and
 * travel, which DrawDeal and ShownHandCount read each GUI pass. Report animations are timed from
 * ReportClock with sentinel starts (below zero means not yet started). BattleKeys checks states in
 * a fixed order so that the innermost open layer consumes a key before play shortcuts see it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
	public sealed partial class BattleHud : MonoBehaviour
	{
		void DrawSeasonProgress(Report m)
		{
			CommanderAward grant=m.xp;
			// A negative xpStart means the animation has not begun; the first call stamps it so
			// the bars fill over the next 1.1 seconds.
			if(xpStart<0)xpStart=ReportClock;
			float shown=Mathf.SmoothStep(0,1,(ReportClock-xpStart)/1.1f);
			// Level and bar come from the eased total, so a level-up appears mid-fill: before 1200
			// and amount 300 at shown 0.5 gives CommanderProgress.At(1350).
			CommanderProgress after=CommanderProgress.At(grant.before+Mathf.RoundToInt(shown*grant.amount));
			SeasonGrant season=grant.season;
			int reward=Mathf.RoundToInt(Mathf.Lerp(season.before,season.xp,shown));
			Frame(R(201,199,798,365));
			Caption(R(200,128,800,55),"+"+grant.amount+" XP"+(m.gold==null?"":"      +"+m.gold+" Gold")+(m.delta==null?"":"      "+m.delta.Value.ToString("+0;-0;0")+" Honor"),29,Gold,false,TextAnchor.MiddleCenter);
			void LineXP(float y,string label,string detail,float fraction,Color color)
			{
				Caption(R(239,y,435,38),label,23,color,true,TextAnchor.MiddleLeft);
				Caption(R(675,y,286,38),detail,20,Pale,false,TextAnchor.MiddleRight);
				PaintReport(R(239,y+43,722,11),Color.black);PaintReport(R(239,y+43,722*Mathf.Clamp01(fraction),11),color);
			}
			LineXP(226,"Commander Level "+after.level,after.current.ToString("N0")+" / "+after.needed.ToString("N0")+" XP",(float)after.current/after.needed,Gold);
			// The unlock text is shown only when the eased level is above the level at
			// grant.before; otherwise the line counts XP left to the next level.
			string unlock=after.level>CommanderProgress.At(grant.before).level?CommanderPanel.Extra(after.level):"";
			Caption(R(239,282,722,28),unlock.Length>0?"Unlocked  ·  "+unlock:(after.needed-after.current)+" XP to Level "+(after.level+1),16,Pale,false,TextAnchor.MiddleLeft);
			// One reward per 400 XP, capped at 50, which is the same 20,000 the bar divides by:
			// reward 8,600 shows 21 / 50 earned and a 0.43 bar.
			LineXP(326,"Season Rewards",Mathf.Min(50,reward/400)+" / 50 earned",reward/20000f,sky);
			Caption(R(239,382,722,28),season.name+"   ·   "+Mathf.Min(20000,reward).ToString("N0")+" / 20,000 XP",16,Pale,false,TextAnchor.MiddleLeft);
			if(season.unlocked!=null&&season.unlocked.Length>0)
			{
				// Only the last entry of season.unlocked is shown, however many were unlocked.
				SeasonItem item=season.unlocked[season.unlocked.Length-1];
				Trim(R(239,421,722,113),Gold);
				item.Draw(R(257,430,156,94));
				Caption(R(430,434,515,36),item.Type+" unlocked",20,mint,false,TextAnchor.MiddleLeft);
				Caption(R(430,471,515,44),item.DisplayName,27,Gold,true,TextAnchor.MiddleLeft);
			}
			else Caption(R(240,433,720,68),reward>=20000?"All season rewards earned":(400-season.xp%400)+" XP to the next season reward",23,Pale,false,TextAnchor.MiddleCenter);
			// A challenge name takes precedence over the notice; with neither present the caption
			// is empty.
			Caption(R(125,566,950,36),string.IsNullOrEmpty(m.challenge)?m.notice??"":"Challenge complete  ·  "+m.challenge,17,Pale,false,TextAnchor.MiddleCenter);
		}

		/// <summary>
		/// Returns false, drawing nothing, when there is no after-progress or the amount is zero or
		/// negative, so callers can skip the strip.
		/// </summary>
		bool DrawXP(CommanderAward grant,float age)
		{
			CommanderProgress progress=grant?.after;
			if(progress==null||grant.amount<=0)return false;
			Trim(R(105,542,990,71),Gold);
			Caption(R(120,548,960,30),"+"+grant.amount+" XP    ·    Commander Level "+progress.level,21,Gold,true,TextAnchor.MiddleCenter);
			Caption(R(120,579,960,25),progress.current+" / "+progress.needed+" XP",17,Pale,false,TextAnchor.MiddleCenter);
			return true;
		}

		/// <summary>
		/// True while a deal coroutine runs; Modal and BattleKeys read it to hold input until the
		/// cards land.
		/// </summary>
		internal bool Dealing{get;private set;}
		/// <summary>
		/// Count of hand cards that have finished their flight; it is also the index of the next
		/// card to animate.
		/// </summary>
		internal int Dealt{get;private set;}

		/// <summary>
		/// Keeps the card-back aspect at height 82, and each lower layer shifts one unit right and
		/// down, so the stack fans out from the top layer.
		/// </summary>
		Rect DeckRect(float top,int layer,int layers)
		{
			float width=82f*cardBack.width/cardBack.height;
			return R(54.5f-width/2+(layers-1)*.5f-layer,top+11-layer,width,82);
		}
		/// <summary>
		/// While dealing or with a draw pending, the hand shows only landed cards, so an incoming
		/// card is not drawn in its slot before it arrives.
		/// </summary>
		int ShownHandCount=>Dealing||pendingDraw?Dealt:d.Match.Hands[0].Count;

		internal void PrepareTurnDraw(int count=1)
		{
			pendingDraw=true;
			// Marks the last count cards as undealt: a hand of 6 after drawing 1 sets Dealt to 5.
			// Max keeps Dealt at 0 when count exceeds the hand.
			Dealt=Mathf.Max(0,d.Match.Hands[0].Count-count);
		}

		internal IEnumerator DealTurnDraw()
		{
			// Animates one card only; pendingDraw stays true if more cards remain undealt after
			// it.
			Dealing=true;yield return DealOne();pendingDraw=Dealt<d.Match.Hands[0].Count;Dealing=false;
		}

		internal IEnumerator DealHand()
		{
			Dealing=true;
			// The arena entrance starts only for unguided, unranked practice with that setting on,
			// while FinishEntrance below runs for every deal.
			if(!d.Ranked&&d.Guide==null&&d.ReportMode=="Practice"&&CourtSettings.SweepIntoPractice)d.Arena.Controls.BeginEntrance();
			yield return new WaitForSecondsRealtime(.24f);
			// Each card takes 0.42 s of flight plus a 0.06 s gap, all in realtime so a changed
			// timeScale does not slow the deal.
			while(Dealt<d.Match.Hands[0].Count){yield return DealOne();yield return new WaitForSecondsRealtime(.06f);}
			d.Arena.Controls.FinishEntrance();Dealing=false;
		}

		IEnumerator DealOne()
		{
			// The audio source and clip are created on the first deal and reused afterwards.
			if(!dealAudio)
			{
				dealAudio=gameObject.AddComponent<AudioSource>();dealAudio.playOnAwake=false;
				cardSlip=Resources.Load<AudioClip>("Opening/Deal");
			}
			float launch=Time.unscaledTime;
			travel=0;airborne=true;
			// Pitch cycles through five steps from 0.96: the fourth card (Dealt 3) plays at 1.029.
			dealAudio.pitch=.96f+.023f*(Dealt%5);dealAudio.PlayOneShot(cardSlip,.32f);
			// The do-while yields at least one frame and stops once 0.42 s of unscaled time have
			// passed and travel reaches 1.
			do{travel=Mathf.Clamp01((Time.unscaledTime-launch)/.42f);yield return null;}while(travel<1);
			airborne=false;Dealt++;
		}

		void DrawDeal(float top)
		{
			List<Card> hand=d.Match.Hands[0];
			// One stack layer per 8 cards still to be dealt or drawn: deck 20, hand 5 with 2 dealt
			// gives ceil(23/8) = 3, and the card leaves from the top layer.
			int layers=Mathf.CeilToInt((d.Match.DeckCount(0)+hand.Count-Dealt)/8f);
			Rect source=DeckRect(top,layers-1,layers);
			// Requires Dealt below the hand count, since it indexes both handRects and the hand.
			Rect destination=handRects[Dealt];
			float measure=Mathf.SmoothStep(0,1,travel),arc=Mathf.Sin(travel*Mathf.PI);
			// The sine arc lifts the card 48 units and enlarges it 9 units at the midpoint, and
			// both return to zero on landing.
			Vector2 center=Vector2.Lerp(source.center,destination.center,measure)-Vector2.up*48*arc;
			float height=Mathf.Lerp(source.height,destination.height,measure)+9*arc;
			// The face replaces the back at halfway, exactly where the cosine squeeze below
			// reaches zero width, which reads as a flip; the 0.023 floor keeps a sliver visible.
			Texture2D skin=measure<.5f?cardBack:d.Face(hand[Dealt]);
			float width=height*skin.width/skin.height;
			// The saved matrix is restored after drawing so the rotation and squeeze do not leak
			// into later GUI calls.
			Matrix4x4 matrix=GUI.matrix;
			GUIUtility.RotateAroundPivot(-8*arc,center);
			GUIUtility.ScaleAroundPivot(new Vector2(Mathf.Max(.023f,Mathf.Abs(Mathf.Cos(measure*Mathf.PI))),1),center);
			Rect cardRect=R(center.x-width/2,center.y-height/2,width,height);
			if(measure<.5f)CardBack.Draw(cardRect,ownBack,false);else DrawFace(cardRect,hand[Dealt]);
			GUI.matrix=matrix;
		}

		/// <summary>
		/// Draws a textured primary button or an outlined secondary one, then lays an invisible
		/// GridKeys button over the same rect to report the click.
		/// </summary>
		bool ResultLink(Rect r,string label,bool primary=false)
		{
			bool hover=Hover(r);
			if(primary)
			{
				if(!resultButton)resultButton=Resources.Load<Texture2D>("MainMenu/continueStory");
				if(!resultHover)resultHover=Resources.Load<Texture2D>("MainMenu/continueHover");
				MacInterface.DrawTexture(r,hover?resultHover:resultButton,ScaleMode.ScaleToFit);
			}
			else Trim(r,hover?Pale:Gold);
			GUIStyle style=new GUIStyle(GUI.skin.label){font=display,fontSize=20,alignment=TextAnchor.MiddleCenter};style.normal.textColor=primary?Ink:hover?Color.white:Pale;
			GUI.Label(r,label,style);
			return GridKeys.Button(r,GUIContent.none,GUIStyle.none);
		}
		/// <summary>
		/// Shows a sudden-death banner during a tie, otherwise the tally; once the finale
		/// completes, the tally fades over 0.28 s and then gives way to the report.
		/// </summary>
		void DrawFinale()
		{
			if(d.TieIntro)
			{
				PaintReport(R(0,H*.72f,W,84),new Color(.025f,.043f,.058f,.9f));
				Heading(R(0,H*.72f+4,W,45),"Sudden death",34,Gold,TextAnchor.MiddleCenter);
				Label(R(0,H*.72f+48,W,25),"Territory is evenly split   •   The battle continues",16,Pale,false,TextAnchor.MiddleCenter);
				return;
			}
			if(d.FinaleComplete&&reportAt<0)reportAt=ReportClock;
			float fade=reportAt<0?0:ReportClock-reportAt;
			if(d.FinaleComplete&&fade>=.28f){DrawReport(fade);return;}
			Color outer=GUI.color;
			// The finally block restores the faded GUI.color even if drawing fails.
			try
			{GUI.color=outer*new Color(1,1,1,1-Mathf.SmoothStep(0,1,fade/.28f));DrawTally();}
			finally{GUI.color=outer;}
		}
		void DrawTally()
		{
			Battle battle=d.Match;
			// The top and bottom bars grow over 0.42 s, and text waits until 0.12 s so it does not
			// appear over empty bars.
			float age=d.FinaleTime;float reveal=Mathf.SmoothStep(0,1,age/.42f);
			PaintReport(R(0,0,W,36*reveal),Ink);PaintReport(R(0,H-118*reveal,W,118*reveal),new Color(.031f,.052f,.072f,.94f));
			if(age<.12f)return;
			float bar=H-118*reveal;
			// The chain is ordered: forfeit wins over deck exhaustion, which wins over the other
			// finish kinds.
			string title=d.Finish==Ending.Forfeit?(d.Ranked&&RankedRoom.Current.reason=="inactivity"?"Inactivity forfeit":"Forfeit"):battle.DeckExhausted?"Deck exhausted":d.Finish==Ending.Mastermind?"Malachar’s dominion":d.Finish==Ending.Overtime?"Sudden death":d.Finish==Ending.Reckoning?"Final territory count":"Total conquest";
			string mode=d.ReportMode;
			Label(R(0,36*reveal-34,W,32),mode.ToUpperInvariant()+"     /     TURN "+battle.Turn,14,Gold,true,TextAnchor.MiddleCenter);
			string outcome=title;
			Heading(R(26,bar+8,W-52,51),outcome,38,Pale,TextAnchor.MiddleCenter);
			if(battle.DeckExhausted)
			{
				// The flipping card-back fades out between ages 1 and 1.55; its width swings on a
				// cosine and freezes after 1.55.
				float fade=1-Mathf.Clamp01((age-1)/.55f);
				if(fade>0)
				{
					Color keep=GUI.color;GUI.color=new Color(1,1,1,fade);
					float flip=72*Mathf.Abs(Mathf.Cos(Mathf.Min(age,1.55f)*2.4f));
					CardBack.Draw(R(W*.5f-flip*.5f,H*.46f-age*24,flip,101),ownBack,true);GUI.color=keep;
				}
			}
			// Counts are scaled against 98 and rounded: BlueCount 49 gives 50% blue.
			string line=battle.DeckExhausted?(battle.Winner==0?"Red":"Blue")+" drew from an empty deck":d.Finish==Ending.Mastermind?"Five active traits claim the battlefield":d.Finish==Ending.Conquest?"The final territory falls":Mathf.RoundToInt(100*d.BlueCount/98f)+"% blue     /     "+Mathf.RoundToInt(100*d.RedCount/98f)+"% red";
			// For forfeits the line is replaced by FinalPercent, with red as its remainder.
			if(d.Finish==Ending.Forfeit)line=d.FinalPercent+"% blue     /     "+(100-d.FinalPercent)+"% red";Label(R(0,bar+56,W,23),line,16,Pale,false,TextAnchor.MiddleCenter);
			float span=Mathf.Min(330,W*.35f),left=(W-span)*.5f;
			// Blue fills from the left and red is anchored to the right edge: span 330 at 40% blue
			// gives a 132-wide blue bar.
			PaintReport(R(left,bar+90,span,4),Panel);PaintReport(R(left,bar+90,span*(d.Finish==Ending.Forfeit?d.FinalPercent/100f:d.BlueCount/98f),4),Blue);
			PaintReport(R(left+span-span*(d.Finish==Ending.Forfeit?1-d.FinalPercent/100f:d.RedCount/98f),bar+90,span*(d.Finish==Ending.Forfeit?1-d.FinalPercent/100f:d.RedCount/98f),4),Red);
		}
		void DrawFace(Rect bounds,Card card)
		{
			DrawEditionFace(bounds,card,d.Face(card),ref foilRibbon);
		}

		/// <summary>
		/// Static so other screens can draw foil faces, each caller keeping its own ribbon cache
		/// through the ref parameter.
		/// </summary>
		internal static void DrawEditionFace(Rect bounds,Card card,Texture2D image,ref Texture2D foilRibbon)
		{
			MacInterface.DrawTexture(bounds,image,ScaleMode.ScaleToFit);DrawFoil(bounds,card,image,ref foilRibbon);
		}
		static void DrawFoil(Rect bounds,Card card,Texture2D image,ref Texture2D foilRibbon)
		{
			// Only on Repaint, because it blits to a render texture; non-foil cards keep just the
			// plain image.
			if(!card.HasFoil||Event.current.type!=EventType.Repaint)return;
			if(!foilRibbon)foilRibbon=MakeFoilRibbon();
			// Recomputes the ScaleToFit rect so the mask lines up with the drawn image: bounds
			// 100x200 with a 500x700 image gives scale 0.2 and a centred 100x140.
			float displayScale=Mathf.Min(bounds.width/image.width,bounds.height/image.height);
			float displayWidth=image.width*displayScale,displayHeight=image.height*displayScale;
			Rect display=new Rect(bounds.center.x-displayWidth*.5f,bounds.center.y-displayHeight*.5f,displayWidth,displayHeight);
			bool prismatic=card.IsSecret||card.IsPromo;
			Color color=GUI.color;GUI.color=new Color(color.r,color.g,color.b,color.a*(prismatic?.36f:.33f));
			// Phase advances 0.15 per second and is offset by card cost, so cards of different
			// cost shimmer out of step.
			float phase=Time.unscaledTime*.15f+card.cost*.137f;
			// The shader material is created once and shared by every call.
			if(!foilMask){foilMask=new Material(Resources.Load<Shader>("CardFoil")){hideFlags=HideFlags.HideAndDontSave};}
			foilMask.SetFloat("_Prismatic",prismatic?1:0);
			foilMask.SetTexture("_Ribbon",foilRibbon);
			foilMask.SetFloat("_Phase",Mathf.Repeat(phase,1));
			// Mask at native card detail so IMGUI bilinear scaling cannot soften the light.
			int height=Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(displayHeight*GUI.matrix.MultiplyVector(Vector3.up).magnitude)),128,2048);
			RenderTexture mask=RenderTexture.GetTemporary(height*5/7,height,0,RenderTextureFormat.ARGB32);
			// The active target and sRGB write are restored right after the blit, before drawing,
			// and again in finally in case the blit fails.
			RenderTexture previous=RenderTexture.active;bool sRGB=GL.sRGBWrite;
			try
			{
				GL.sRGBWrite=mask.sRGB;
				Graphics.Blit(image,mask,foilMask);RenderTexture.active=previous;GL.sRGBWrite=sRGB;
				MacInterface.DrawTexture(display,mask,ScaleMode.StretchToFill);
			}
			finally{RenderTexture.active=previous;GL.sRGBWrite=sRGB;GUI.color=color;RenderTexture.ReleaseTemporary(mask);}
		}
		/// <summary>
		/// Builds a 256x96 ribbon of slanted hue bands with narrow bright peaks; columns step by
		/// 1/256 so the band wraps seamlessly under Repeat along U.
		/// </summary>
		static Texture2D MakeFoilRibbon()
		{
			Texture2D ribbon=new Texture2D(256,96,TextureFormat.RGBA32,false){name="Prismatic foil",wrapModeU=TextureWrapMode.Repeat,wrapModeV=TextureWrapMode.Clamp};
			Color32[] pixels=new Color32[256*96];
			for(int row=0;row<96;row++)for(int column=0;column<256;column++)
			{
				// Each row shifts the bands by up to 0.43 across the height, slanting them
				// diagonally.
				float cross=row/95f,along=column/256f+.43f*cross;
				Color speckle=Color.HSVToRGB(Mathf.Repeat(along+.18f*cross,1),.74f,1);
				float raindrop=.5f+.5f*Mathf.Cos(along*Mathf.PI*2);
				// The fourth power narrows the peaks: along 0.25 gives raindrop 0.5 and alpha 0.04
				// + 0.96 × 0.0625 = 0.1.
				speckle.a=.04f+.96f*Mathf.Pow(raindrop,4);pixels[row*256+column]=speckle;
			}
			// Apply with makeNoLongerReadable drops the CPU pixel copy once it is uploaded.
			ribbon.SetPixels32(pixels);ribbon.Apply(false,true);return ribbon;
		}

		internal bool LossPrompt=>confirmLoss||d.Forfeiting;

		void Flag()
		{
			Rect r=R(W-52,15,37,36);bool hover=Hover(r);
			Trim(r,hover?new Color(1f,.39f,.34f):new Color(.6f,.29f,.28f));
			Fill(R(r.x+11,r.y+9,2,19),Pale);
			// Fourteen one-unit columns offset by a sine draw the waving cloth beside the pole.
			for(int i=0;i<14;i++)Fill(R(r.x+13+i,r.y+9+Mathf.Round(Mathf.Sin(i*.47f)*1.4f),1,10),Color.white);
			if(hover)
			{
				Rect tip=R(W-150,53,135,29);Fill(tip,Panel);HudText(tip,"Forfeit Match",15,Pale,TextAnchor.MiddleCenter);
			}
			if(GridKeys.Button(r,GUIContent.none,GUIStyle.none))confirmLoss=true;
		}
		void ConfirmLoss()
		{
			GUI.enabled=true;
			// Escape cancels the prompt only before the forfeit is requested; afterwards the
			// prompt stays until it resolves.
			if(!d.Forfeiting&&Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape){confirmLoss=false;Event.current.Use();return;}
			// The confirmation is the whole screen: clicks reach nothing beneath it
			if(Event.current.type==EventType.Repaint)
			{
				// The HUD beneath is repainted only on Repaint and never receives input events.
				GUI.BeginGroup(R(0,0,W,H));DrawHudContents();GUI.EndGroup();
			}
			GUI.enabled=true;Fill(R(0,0,W,H),new Color(0,0,0,.72f));
			float left=W/2-245,top=H/2-115;Rect box=R(left,top,490,230);Fill(box,Panel);Edge(box,Gold);
			Heading(R(left,top+19,490,43),d.Forfeiting?"Forfeiting…":"Forfeit Match?",29,Pale,TextAnchor.MiddleCenter);
			// Once forfeiting, only the heading shows, with no buttons.
			if(d.Forfeiting)return;
			Label(R(left,top+70,490,30),"Forfeiting will end this match and count as a loss.",16,Pale,false,TextAnchor.MiddleCenter);
			if(d.Ranked&&!RankedRoom.Current.friendly&&!RankedRoom.Current.IsCampaign)Label(R(left,top+103,490,25),"Ranked losses can cost you Honor.",15,Gold,false,TextAnchor.MiddleCenter);
			if(Button(R(left+32,top+155,202,45),"Keep Playing",Gold,true))confirmLoss=false;
			// Also closes the menu so it does not reappear behind the ending.
			if(Button(R(left+256,top+155,202,45),"Forfeit",new Color(.97f,.42f,.37f),true)){confirmLoss=menu=false;d.RequestForfeit();}
		}

		internal bool Pinned=>pinCard!=null||pinUnit!=null;

		bool CanHistory=>!d.ReviewOpen&&!menu&&!chapterPicker&&!Pinned&&d.choices==null&&d.Guide?.tour!=true;

		static bool Key(KeyCode key)=>GridKeys.Down(key);static bool Handled(){GridKeys.Consume();return true;}

		/// <summary>
		/// Scale that fits a 1010x574 inspector: W 1200, ceiling 66, top 700 gives min(1.152,
		/// 1.063) = 1.063 and a margin of about 63.
		/// </summary>
		float InspectorFit(float ceiling,float top)=>Mathf.Min((W-36)/1010,(top-ceiling-24)/574);
		float InspectorMargin=>(W-1010*InspectorFit(d.Guide==null?66:145,TrayTop))/2;
		/// <summary>
		/// While the pointer is inside the panel the bounds snap back to its edges; it returns true
		/// once the pointer leaves the current band.
		/// </summary>
		bool LeaveInspector(float x)
		{
			float margin=InspectorMargin;
			if(x>=margin&&x<=W-margin){quickLeft=margin;quickRight=W-margin;}
			return x<quickLeft||x>quickRight;
		}

		/// <summary>
		/// A right press and release on the same unit, with under 5 pixels of movement, pins that
		/// unit for quick inspection.
		/// </summary>
		bool QuickClick(EventType type,int button,Vector2 screen)
		{
			Vector2 mouse=ScreenToHud(screen);
			// This runs before the button filter, so moving 5 pixels or more during any event
			// drops the pending right-click.
			if(rightCandidate!=null&&(screen-rightPress).sqrMagnitude>=25)rightCandidate=null;
			if(button!=1||Pinned||Modal||chapterPicker||d.FinaleActive||(d.Guide?.tour??false))return false;
			if(type==EventType.MouseDown){rightPress=screen;rightCandidate=InspectedUnit(mouse);}
			if(type!=EventType.MouseUp||rightCandidate==null)return false;
			Fighter memento=rightCandidate;rightCandidate=null;if(!ReferenceEquals(InspectedUnit(mouse),memento))return false;
			d.Arena.Controls.ConsumeInspectionClick();
			pinUnit=memento;quickInspect=true;
			// The band is widened to include the click point ±5 so a click near the edge does not
			// count as leaving at once.
			quickLeft=Mathf.Min(InspectorMargin,mouse.x-5);quickRight=Mathf.Max(W-InspectorMargin,mouse.x+5);
			return true;
		}

		/// <summary>
		/// Returns true when the event is consumed; states are tested from innermost to outermost,
		/// so one key acts on one layer only.
		/// </summary>
		bool BattleKeys()
		{
			if(d.ReviewOpen)
			{
				if(GridKeys.Begin("battle.review",true,false,false))return true;
				return ReviewShortcuts();
			}
			Event e=Event.current;
			// The mode string selects the GridKeys context and follows the same priority as the
			// checks below.
			string mode=Pinned?"pin":historyOpen?"history":chapterPicker?"chapters":menu?"menu":d.FinaleActive?"result":d.choices!=null?"choice":GuideReading||Coaching?"lesson":"play";
			bool lessonMode=mode!="play"&&!historyOpen;
			bool harder=false;
			if(GridKeys.Begin("battle."+mode,lessonMode,!harder,CanHistory))return true;
			bool escape=Key(KeyCode.Escape);
			if(receiptOpen){if(escape)receiptOpen=false;return escape;}
			if(escape&&selectedStar!=null){selectedStar=null;return true;}
			Measure();
			if(QuickClick(e.rawType,e.button,Input.mousePosition)){e.Use();return true;}
			if(Pinned)
			{
				// The pin closes on leaving, Escape, I, any click, the finale, a reveal, or when
				// the pinned unit is no longer on the board.
				if((quickInspect&&LeaveInspector(ScreenToHud(Input.mousePosition).x))||escape||Key(KeyCode.I)||e.type==EventType.MouseDown||d.FinaleActive||HasReveal||pinUnit!=null&&!d.Match.Units.Contains(pinUnit))
				{
					quickInspect=false;
					rightCandidate=null;hoverFrame=-100;pinCard=hoverCard=null;pinUnit=hoverUnit=null;inspectFrame=-100;
					if(e.isMouse||e.isKey)GridKeys.Consume();
					return true;
				}
				return false;
			}
			if(historyOpen)
			{
				if(escape||Key(KeyCode.Tab)){historyOpen=false;return Handled();}
				// Scrolls 48 units per press and is clamped at the top only.
				if(Key(KeyCode.UpArrow)||Key(KeyCode.DownArrow)){historyScroll.y=Mathf.Max(0,historyScroll.y+(Key(KeyCode.UpArrow)?-48:48));return Handled();}
				return false;
			}
			if(Key(KeyCode.Tab)&&(!d.FinaleComplete||showStats)&&CanHistory&&!GridKeys.Typing){OpenHistory();return Handled();}
			if(HasReveal)
			{
				if(!BriefReveal)
				{
					if(escape||GridKeys.Enter||Key(KeyCode.Space)){DismissReveal();return Handled();}
				}
				return false;
			}
			if(e.type!=EventType.KeyDown)return false;
			if(!GridKeys.Typing&&!e.alt&&!e.control&&!e.command&&!menu&&!chapterPicker&&!HasReveal&&!d.FinaleActive&&(!lessonMode||mode=="lesson"))
			{
				if(Key(KeyCode.Home)){d.Arena.Controls.ResetView(false);return Handled();}
				if(Key(KeyCode.I)&&Time.frameCount-inspectFrame<=2&&(hoverUnit==null||d.Selected<0)){pinCard=hoverCard;pinUnit=hoverUnit;return Handled();}
			}
			// While cards are being dealt, later keys are ignored unless a coach lesson is active.
			if(Dealing&&!Coaching)return false;
			if(escape)
			{
				if(editions)editions=false;
				else if(chapterPicker)chapterPicker=false;
				else if(menu&&battleReport)battleReport=false;
				else if(menu&&leaveBattle!=0)leaveBattle=0;//Esc backs out of the choice before the menu
				else if(menu)menu=false;
				else if(d.FinaleActive)return false;//the result holds until you read it
				else if(d.choices!=null)d.ChooseSpecial(-1);
				else if(d.Discarding)d.CancelDiscard();
				else if(!d.Busy&&(d.Selected>=0||d.Shifting))d.CancelSelection();
				else menu=true;
				return Handled();
			}
			if(menu||chapterPicker||d.choices!=null||GridKeys.Typing||e.alt||e.control||e.command)return false;
			if(d.FinaleActive||GuideReading||Coaching||d.Busy||d.Match.Side!=0||d.Match.Winner>=0)return false;
			// Alpha1..Alpha8, or failing that Keypad1..Keypad8, map to 0..7: Alpha3 picks card 2.
			int hand=d.Match.Hands[0].Count,digit=(int)e.keyCode-(int)KeyCode.Alpha1;if(digit<0||digit>=8)digit=(int)e.keyCode-(int)KeyCode.Keypad1;
			// Jumps to the page holding the picked card before selecting it.
			if(digit>=0&&digit<8&&digit<hand){page=digit/handCapacity;d.PickCard(digit);return Handled();}
			// Last page is (hand-1)/handCapacity: 9 cards at capacity 5 allow pages 0 and 1.
			if(Key(KeyCode.LeftArrow)||Key(KeyCode.RightArrow)){page=Mathf.Clamp(page+(Key(KeyCode.LeftArrow)?-1:1),0,Mathf.Max(0,(hand-1)/handCapacity));return Handled();}
			if(Key(KeyCode.Q)&&!d.Discarding&&d.Match.CanShift){d.ToggleShift();return Handled();}
			if(Key(KeyCode.Space))
			{
				// While discarding, Space ends the turn only once the discards bring the hand to
				// 8: a hand of 10 needs 2.
				if(d.Discarding){if(d.Discards.Count==hand-8)d.RequestEnd();}
				else if(d.UsesPlayCard){if(d.CanConfirmSpell)d.ConfirmSpell();}
				else if(d.Guide==null||d.Guide.CanEnd)d.RequestEnd();
				return Handled();
			}
			return false;
		}

		/// <summary>
		/// Consumes Space or Enter to advance a lesson unless the menu or chapter picker is open.
		/// </summary>
		bool LessonAdvance()
		{
			if(menu||chapterPicker||!(Key(KeyCode.Space)||GridKeys.Enter))return false;
			GridKeys.Consume();return true;
		}

		public bool Modal=>Pinned||d?.choices!=null||GuideReading||Coaching||historyOpen||Dealing||menu||revealCard!=null;

		public void Announce(int side,int number)
		{
			// Stamped with scaled Time.time, unlike the realtime clocks used for dealing and foil.
			turnSide=side;turnNumber=number;turnTime=Time.time;
		}
	}
}
