/*
 * Draws the commander level screen with IMGUI on a fixed 1000 by 460 canvas that is scaled into
 * the given area. Each frame Body picks between the pack-choice view, shown while choice is
 * non-zero, and the reward track, which DrawTrack paints along with equip buttons. The instance
 * keeps view state across frames: the previewed level, the first visible track card, the last seen
 * level and the chosen pack set. Claim and equip requests go to AccountSession, and input is off
 * while it is busy.
 */
using UnityEngine;

namespace Valrerex {
// Combines level progress, the lifetime reward track and older-pack recovery.
internal sealed class CommanderPanel {
	static readonly Color gold = new Color(1, 0.82f, 0.48f), cream = new Color(1, .94f, .8f), blue = new Color(.65f, .87f, 1), dark = new Color(.035f, .075f, .13f);
	static readonly string[] sets = { "age", "element", "cosmic" }, names = { "Age of Conquest", "Elemental Shift", "Cosmic Convergence" };
	/// <summary>
	/// choice is the level whose pack is being picked, or 0 for none; selected is the previewed
	/// level.
	/// </summary>
	int choice, selected;
	/// <summary>
	/// This is the 1-based index of the first visible track card; 0 makes DrawTrack recentre on the
	/// next reward.
	/// </summary>
	int first;
	/// <summary>
	/// This detects a level change between frames, so the preview can jump to the new next reward.
	/// </summary>
	int lastLevel;
	string pick = "";

	static void Fill(Rect r, Color c) { var old = GUI.color; GUI.color *= c; MacInterface.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill); GUI.color = old; }
	/// <summary>
	/// Paints the whole rect, then a dark rect inset by one pixel, leaving a one-pixel outline.
	/// </summary>
	static void Border(Rect r, Color c) { Fill(r, c); Fill(new Rect(r.x+1, r.y+1, r.width-2, r.height-2), dark); }
	static void Text(Rect r, string text, int size, Color c, bool title=false, TextAnchor align=TextAnchor.MiddleCenter) {
		var s = new GUIStyle(GUI.skin.label){ font = title ? Resources.Load<Font>("Typography/Cinzel-Bold") : PracticeOpening.MenuSerif, fontSize=CourtSettings.MenuSize(size,r.height), alignment=align, wordWrap=false };
		// Shrinks the font one point at a time until the text fits the width, stopping at 12.
		s.normal.textColor = c; var content = new GUIContent(text); while (s.fontSize>12 && s.CalcSize(content).x>r.width) s.fontSize--; GUI.Label(r,content,s);
	}
	static bool Button(Rect r,string label,bool enabled=true,bool primary=false) {
		bool hover = enabled && r.Contains(Event.current.mousePosition); Border(r,enabled?gold:Color.gray);
		if(primary && enabled) Fill(new Rect(r.x+3,r.y+3,r.width-6,r.height-6),hover?cream:gold);
		Text(r,label,17,!enabled?new Color(.75f,.8f,.85f):primary?Color.black:hover?cream:gold,true);
		// It always draws, but reports a click only when both the argument and GUI.enabled allow
		// it.
		return enabled && GUI.enabled && GridKeys.Button(r,GUIContent.none,GUIStyle.none);
	}
	static void Art(Rect r,string path) { var t=Resources.Load<Texture2D>(path); if(t) MacInterface.DrawTexture(r,t,ScaleMode.ScaleAndCrop); }
	internal static bool Portrait(Rect r,string id) {
		if(SeasonArt.Draw(r,id)) return true;
		// current-rank uses the session's rank and a rank- prefix uses the text after it; a
		// missing rank loads the unranked image, and a missing texture still counts as drawn.
		if (id=="current-rank"||id?.StartsWith("rank-")==true) { string k=id=="current-rank"?AccountSession.ResultSession?.Rank:id.Substring(5); var t=Resources.Load<Texture2D>("Opening/Ranks/"+(k??"unranked").ToLowerInvariant()); if(t) MacInterface.DrawTexture(r,t,ScaleMode.ScaleAndCrop); return true; }
		if (string.IsNullOrEmpty(id)) return false;
		if (id=="warden"||id=="mastermind") { Art(r,"Avatars/Rewards/"+id); return true; }
		if (!System.Array.Exists(PortraitGift.All,g=>g.id==id)) return false;
		float side=Mathf.Min(r.width,r.height); r=new Rect(r.center.x-side/2,r.center.y-side/2,side,side);
		// The sheet has 64 frames in an 8 by 8 grid, looped at 20 frames a second, with rows
		// counted from the top; frame 10 samples u 0.25, v 0.75. Without the sheet, the still
		// image is drawn instead.
		if (id=="malachar-unbound") { var m=Resources.Load<Texture2D>("Avatars/Rewards/MalacharMotion"); if(m) { int f=Mathf.FloorToInt(Time.unscaledTime*20)%64; MacInterface.DrawTextureWithTexCoords(r,m,new Rect((f%8)/8f,(7-f/8)/8f,.125f,.125f)); return true; } }
		Art(r,"Avatars/Rewards/"+id); return true;
	}
	/// <summary>
	/// Joins the level's label, card back and avatar with " + "; an empty result means the level
	/// grants nothing.
	/// </summary>
	internal static string Extra(int n) { var text=Label(n); var back=CardBack.At(n); if(back!=null) text+=(text==""?"":" + ")+back.name+" card back"; var portrait=PortraitGift.At(n); if(portrait!=null) text+=(text==""?"":" + ")+portrait.name+" avatar"; return text; }
	static string Label(int n) => n == 10 ? "Field Commander" : n == 20 ? "Aurelius avatar" : n == 50 ? "High Commander" : n == 60 ? "Kaelen the Conqueror avatar" : n == 100 ? "Eternal Commander" : "";
	internal int ActiveLevel => selected;
	internal int PendingChoice => choice;
	internal void Preview(int n) { selected=n; first=0; }
	internal void Select(int n) { choice=n; pick=""; }
	/// <summary>
	/// Returns false when no choice is open; otherwise it closes the choice.
	/// </summary>
	internal bool Back() { if(choice==0) return false; Select(0); return true; }
	internal void Reset() { Select(0); selected=first=lastLevel=0; }

	internal void Draw(Rect area,AccountSession a,CommanderState s) {
		var old = GUI.matrix;
		// The smaller ratio keeps the whole canvas visible; a 1500 by 920 area gives scale 1.5,
		// centring a 1500 by 690 canvas.
		float scale = Mathf.Min(area.width / 1000f, area.height / 460f);
		Vector2 origin = area.center - new Vector2(500f, 230f) * scale;
		GUI.matrix = old * Matrix4x4.TRS(origin, Quaternion.identity, new Vector3(scale, scale, 1));
		// finally restores the matrix even if Body throws.
		try { Body(a, s); } finally { GUI.matrix = old; }
	}

	void Body(AccountSession a,CommanderState s) {
		MacInterface.DrawTexture(new Rect(0,0,1000,460),Resources.Load<Texture2D>("MainMenu/dailyFrame"),ScaleMode.StretchToFill);
		bool live = a&&!a.Busy;
		if(s==null||s.level<1) { Text(new Rect(0,140,1000,50),"Commander progress unavailable",24,cream); return; }
		// This is the first level with an unclaimed pack, or 0.
		int pending = s.available>0?s.FirstChoice():0;
		// Once the open choice is claimed, it moves to the next pending choice or back to the
		// track, and re-previews.
		if(choice>0&&s.Taken(choice)) { Select(pending); Preview(pending>0?pending:s.level+1); }
		// Re-previews when nothing is selected or the level changed since the last frame.
		if(selected==0||lastLevel>0&&lastLevel!=s.level) Preview(pending>0?pending:s.level+1);
		lastLevel=s.level;
		if(choice>0) {
			Text(new Rect(0,24,1000,50),"Level "+choice+" Reward",32,gold,true);
			Text(new Rect(0,74,1000,32),Extra(choice)==""?"Choose one pack":"Already unlocked   ·   "+Extra(choice),19,cream);
			for(int i=0;i<3;i++) {
				var card=new Rect(108+i*267,119,249,228);
				Border(card,pick==sets[i]?gold:new Color(.26f,.33f,.41f));
				Art(new Rect(card.x+24,131,201,172),"Shop/"+sets[i]);
				Text(new Rect(card.x,303,249,36),names[i],18,pick==sets[i]?gold:cream);
				if(live&&GridKeys.Button(card,GUIContent.none,GUIStyle.none)) pick=sets[i];
			}
			if(Button(new Rect(247,366,231,46),"Choose Later",live,false)) Select(0);
			// Sends the level and set as JSON, for example {"choice":10,"pack":"age"}.
			if(Button(new Rect(520,366,231,46),"Claim Pack",live&&pick!="",true)) a.CommanderAction("{\"choice\":"+choice+",\"pack\":\""+pick+"\"}",true);
		} else DrawTrack(s,live,a);
		string note=a?a.CommanderNote:"";
		if(!live&&a) note="Updating…";
		if(!string.IsNullOrEmpty(note)) Text(new Rect(42,416,650,24),note,15,cream);
	}

	void DrawTrack(CommanderState s,bool live,AccountSession a) {
		// Levels 2 to 100 that grant anything.
		int[] rewards=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(2,99),n=>Extra(n)!=""));
		int next=System.Array.FindIndex(rewards,n=>n>s.level);
		int focus=next<0?rewards.Length-1:next;
		// Puts the focused reward second in the row of six where it can; focus index 4 of 20 gives
		// first 4, showing indices 3 to 8. The row needs at least six reward levels.
		if(first==0) { int at=System.Array.IndexOf(rewards,selected); first=Mathf.Clamp((at<0?focus:at)-1,0,rewards.Length-6)+1; if(at<0) selected=rewards[focus]; }
		Text(new Rect(40,22,520,47),"Commander Level "+s.level,30,gold,true,TextAnchor.MiddleLeft);
		Text(new Rect(545,26,415,38),"Lifetime progress  ·  Never resets",20,cream,false,TextAnchor.MiddleRight);
		Fill(new Rect(40,78,920,12),Color.black);
		Fill(new Rect(40,78,920f*s.current/s.needed,12),gold);
		Text(new Rect(40,94,520,29),(s.needed-s.current)+" XP to Level "+(s.level+1),18,cream,false,TextAnchor.MiddleLeft);
		Text(new Rect(550,94,410,29),s.current.ToString("N0")+" / "+s.needed.ToString("N0")+" XP",18,cream,false,TextAnchor.MiddleRight);
		Text(new Rect(40,130,430,33),"Commander Rewards",21,gold,true,TextAnchor.MiddleLeft);
		// The scrollbar takes a 0-based value over all rewards, with six visible, and the result
		// is rounded back to a 1-based first.
		first=1+Mathf.RoundToInt(GUI.HorizontalScrollbar(new Rect(480,139,478,20),first-1,6,0,rewards.Length));
		for(int i=0;i<6;i++) {
			int n=rewards[first-1+i]; float x=40+i*155; var card=new Rect(x,178,145,159);
			Border(card,n==selected?gold:Color.gray);
			Text(new Rect(x,184,145,27),"Level "+n,18,n<=s.level?new Color(.51f,.93f,.75f):cream,true,TextAnchor.MiddleCenter);
			var face=new Rect(x+15,215,115,84);
			// Levels without a card back or gift avatar show warden at 20 and mastermind
			// otherwise.
			var back=CardBack.At(n); var avatar=PortraitGift.At(n); if(back!=null) CardBack.Draw(face,back.id,false); else { string portrait=avatar?.id ?? (n==20?"warden":"mastermind"); Portrait(face,portrait); }
			Text(new Rect(x+3,302,139,29),n<=s.level?"Unlocked":n==rewards[focus]?"Up next":"Locked",16,n<=s.level?blue:cream);
			if(GridKeys.Button(card,GUIContent.none,GUIStyle.none)) selected=n;
		}
		// Here only levels 20 and 60 fall back to an avatar; other levels without a back or gift
		// avatar get no avatar button.
		var activeBack=CardBack.At(selected); string activeAvatar=PortraitGift.At(selected)?.id ?? (selected==20?"warden":selected==60?"mastermind":null); string title=selected==10?"Field Commander":selected==50?"High Commander":selected==100?"Eternal Commander":null;
		var activeFace=new Rect(43,345,84,78);
		if(activeBack!=null) CardBack.Draw(activeFace,activeBack.id,false); else if(activeAvatar!=null) Portrait(activeFace,activeAvatar);
		Text(new Rect(134,345,484,38),"Level "+selected+"   ·   "+Extra(selected),17,gold,false,TextAnchor.MiddleLeft);
		if(selected>s.level) Text(new Rect(695,347,255,38),"Unlocks at Level "+selected,17,cream);
		else {
			// Equip buttons appear only for reached levels and are disabled when the item is
			// already equipped.
			if(activeBack!=null&&Button(new Rect(762,348,194,37),s.cardBack==activeBack.id?"Equipped":"Equip Card Back",live&&s.cardBack!=activeBack.id)) a.SaveBack(activeBack.id,null,()=>{},false);
			if(activeAvatar!=null&&Button(new Rect(762,348,194,37),s.avatar==activeAvatar?"Equipped":"Equip Avatar",live&&s.avatar!=activeAvatar)) a.SetAvatar(activeAvatar,()=>{});
			if(title!=null&&Button(new Rect(622,348,134,37),s.title==title?"Equipped":"Equip Title",live&&s.title!=title)) a.SaveCommanderTitle(title,()=>{});
		}
		// Opens the earliest unclaimed pack choice.
		if(s.available>0&&Button(new Rect(341,387,318,39),"Previously earned packs ("+s.available+")",live,false)) Select(s.FirstChoice());
	}
}
}
