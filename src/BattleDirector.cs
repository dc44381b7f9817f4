/*
 * Plays the board-side visuals for single battle actions as coroutines: ability readouts and
 * element effects, arrival drops, footstep marks, knockback slides, departures and showcase spell
 * sequences. Most routines find a unit's Miniature in Pieces by id and turn tile indices into
 * world points with Arena.Point. Motion runs through Ease, which passes each lambda a time that
 * climbs from 0 to 1. An effect started with yield return holds the caller until it ends, while
 * StartCoroutine lets it run alongside. FeaturedCast sends a spell cast to its own sequence using
 * the actions that follow it, and each sequence closes or destroys the temporary objects and
 * Windows it built once its timing ends.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Valrerex
{
public sealed partial class BattleDirector:MonoBehaviour
{
	static Material windowMaterial;
	/// <summary>
	/// When set, Spirits takes card names from here instead of from the names in Match.Hands[0].
	/// </summary>
	string[] returnedFaces;
	internal int BlueCount,RedCount;
	bool announcedTie;
	Dictionary<string,Card> rankedCatalog;
	AccountSession rankedAccount;
	CancellationToken rankedToken;
	bool rankedRequest,awaitingState;float nextRankedPoll;
	internal int HistoryRevision;
	bool fetchingHistory;
	float reportStart;
	DailyBoard initialDaily;
	internal string ReportPractice;
	internal int FinalPercent,ReportSeconds;
	internal MatchTotals[] localReport;
	internal PlayerAccount.Rankings finalRanks;
	internal string initialRank;
	internal int? historyHonor;
	internal bool honorLookupFinished;
	Transform reviewRoot;
	Vector3 reportCamera;Quaternion reportRotation;
	public bool Discarding;
	public Texture2D Logo;
	BattleEffects effects;ImpactLight lightEffects;BattleHud hud;
	static bool conquest;
	bool allowExchange;
	string supportAction;
	internal const string ForgePrompt="Choose an open friendly tile or one of your three Titanforge parts.";
	internal Card[] choices;
	internal int choicePage;
	GameObject victoryFlag,victoryLight;
	int resolvingTurn;
	static Mesh cachedOrb;
	SpellRadiance radiance;
	static Material smokeMaterial;static Mesh smokeQuad;
	static bool tutorialRequested;
	int resolvingSide,resolvingMana;
	PracticeSubmission challengeReplay;
	internal bool localForfeit,canReportConcession;
	/// <summary>
	/// Lifts the readout to the miniature's label height, or .65 above the tile when the unit has
	/// no piece on the board.
	/// </summary>
	void AbilityText(Fighter unit,Vector3 tile,string text,string tint)
	{
		float height=Pieces.TryGetValue(unit.Id,out var miniature)?miniature.LabelHeight:.65f;
		hud.ShowAbility(unit,tile+Vector3.up*height,text,tint);
	}
	/// <summary>
	/// Picks the effect by the actor's card name. e.Value is the target's resulting HP handed to
	/// the readouts, and e.Change is the amount printed in the ability text.
	/// </summary>
	IEnumerator ElementalAbility(BattleAction e)
	{
		var from=Arena.Point(e.From);var to=Arena.Point(e.To);
		// The target piece is looked up once here, and the bool checks below skip only the HP
		// readouts when it is absent, so the effects still play.
		Pieces.TryGetValue(e.Target.Id,out var impactedEarly);
		if(Pieces.TryGetValue(e.Actor.Id,out var shifting)&&shifting.Character?.Wild==true)shifting.Character.React();
		switch(e.Actor.Card.name)
		{
		// Rootling growth writes DisplayHP directly instead of calling ShowHealthChange, then
		// waits for the whole Sprout animation.
		case "Rootling":case "Grove Sentinel":AbilityText(e.Actor,to,"+"+e.Change+" Max HP","BFF38D");if(impactedEarly)impactedEarly.DisplayHP=e.Value;yield return Sprout(to,impactedEarly,e.PermanentHP,e.Actor.Card.name);break;
		case "Ash Phoenix":AbilityText(e.Actor,to,"Rebirth","FFCA77");if(impactedEarly)hud.ShowHealthChange(impactedEarly,e.Value);StartCoroutine(effects.Ring(to,"FF793C",.59f));Magic.Accent("Burn",to+Vector3.up*.43f,"FF8A32","Phoenix rebirth");effects.Burst(to+Vector3.up*.38f,"FFC16B",34,1.5f);yield return new WaitForSeconds(.65f);break;
		// The travelling trace plays only when source and target tiles differ, and CueAt's last
		// argument is true for a self-target.
		case "Coralback":case "Water Titan":Stage.CueAt("Water",from+Vector3.up*.30f,to+Vector3.up*.30f,false,false,.74f,e.From==e.To);if(e.From!=e.To)yield return effects.RoyalTrace(from+Vector3.up*.55f,to+Vector3.up*.35f,true,false,"79E2F2","Water");AbilityText(e.Target,to,"Restore "+e.Change+" HP","A0EBDD");if(impactedEarly)impactedEarly.DisplayHP=e.Value;StartCoroutine(effects.Ring(to,"65DAEC",.52f));yield return effects.RoyalTrace(to+Vector3.up*.07f,to+Vector3.up*.78f,true,false,"B3F4E1","Restore");break;
		case "Electric Titan":case "Electric Elemental":case "Storm Golem":case "Storm Prowler":
			if(e.Actor.Card.name=="Electric Elemental"&&Pieces.TryGetValue(e.Actor.Id,out var electric))electric.Character?.React();
			// && binds tighter than ||, so Electric Titan always siphons, Electric Elemental
			// siphons only when Change is negative, and the Storm units always discharge. For
			// example, an Electric Elemental with Change -5 draws a violet arc from target to
			// actor.
			var draw=e.Actor.Card.name=="Electric Titan"||e.Actor.Card.name=="Electric Elemental"&&e.Change<0;
			yield return Arc(draw?to:from,draw?from:to,draw?"B78AFF":"78D8FF",draw?"Electric siphon":e.Actor.Card.name+" discharge");
			if(draw)AbilityText(e.Target,to,"−5 ATK","D6B1FF");else if(impactedEarly)hud.ShowHealthChange(impactedEarly,e.Value);
			effects.Burst(to+Vector3.up*.38f,draw?"BC82EA":"9DE3FF",15,1f);break;
		default:yield return effects.RoyalTrace(from+Vector3.up*.56f,to+Vector3.up*.16f,false,false,"FF8D53","Burn");if(impactedEarly)hud.ShowHealthChange(impactedEarly,e.Value);effects.Burst(to+Vector3.up*.22f,"FF692F",22,1.3f);yield return effects.Ring(to,"EE8952",.42f);break;
		}
	}
	/// <summary>
	/// The bolt flies during the first 32% of the .29 s ease, about .093 s, and then lands. The hit
	/// flag makes sure Land runs once even though later frames keep calling the lambda.
	/// </summary>
	IEnumerator Arc(Vector3 source,Vector3 target,string tint,string identity=null)
	{
		var ray=Magic.Begin("StormFork",source+Vector3.up*.56f,target+Vector3.up*.38f,tint,identity);var hit=false;
		yield return Ease(.29f,t=>{if(hit)return;if(t<.32f){ray.Fly(t/.32f);return;}ray.Land(false);hit=true;});
	}
	IEnumerator Sprout(Vector3 tile,Miniature piece,int permanentHP,string species)
	{
		// Builds five shoots, each a 12-point LineRenderer with two leaves, under a temporary root
		// that is destroyed when the growth ends.
		const int shoots=5;var root=new GameObject("Growth shoots").transform;root.position=tile;var stems=new LineRenderer[shoots];var leaves=new Transform[shoots,2];
		var vine=EnergySurface.Get("94CA51",false);var darkLeaf=Forge.Metal("9ADE5D",.07f,.65f);var brightLeaf=Forge.Metal("E3D771",.1f,.8f);
		// Shoot height follows the piece's label height clamped to .48–1.1, or .7 when there is no
		// piece.
		float height=piece?Mathf.Clamp(piece.LabelHeight,.48f,1.1f):.7f;
		for(int i=0;i<shoots;i++)
		{
			var stem=Forge.Node("Shoot",root).gameObject.AddComponent<LineRenderer>();stems[i]=stem;stem.useWorldSpace=false;stem.sharedMaterial=vine;stem.positionCount=12;stem.startWidth=.082f;stem.endWidth=.022f;
			for(int side=0;side<2;side++)
			{
				var leaf=Forge.Part(root,"Leaf",Forge.Gem,Vector3.zero,Vector3.zero,side==0?darkLeaf:brightLeaf);leaf.localRotation=Quaternion.Euler(22f,i*137+side*65,side==0?-42:51);leaves[i,side]=leaf;
			}
		}
		var model=piece?piece.GetComponent<ConquestModel>():null;
		float oldScale=model?model.GrowthScale:1;
		// The persistent growth scale eases toward 1.24 as permanent HP rises. For example, 38 HP
		// gives 1+.24×(1−e⁻¹) ≈ 1.152, and 0 HP leaves it at 1.
		float goal=1+.24f*(1-Mathf.Exp(-permanentHP/38f));
		Magic.Accent("Restore",tile+Vector3.up*.32f,"A5C85E",species=="Rootling"?"Rootling growth":"Grove growth");StartCoroutine(effects.Ring(tile,"A5C85E",.53f));effects.Foley("Pollen",.48f);
		yield return Ease(.98f,t=>{
			// grow reaches 1 at t=.43, and it is smoothstepped again in the scale lerp, so the
			// model finishes resizing in the first 43% of the .98 s.
			float grow=Mathf.Clamp01(t/.43f);
			// wave peaks at mid-animation to open the leaves, and release pulls the stems back
			// down between t=.78 and 1 so they shrink to the base before the root is destroyed.
			float wave=Mathf.Sin(t*Mathf.PI),release=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.78f,1,t));
			if(model)model.GrowthScale=Mathf.Lerp(oldScale,goal,grow*grow*(3-2*grow));
			for(int i=0;i<shoots;i++)
			{
				// The half-step offset spaces the five shoots at 36°, 108°, 180° and so on around
				// the tile.
				float angle=(i+.5f)*Mathf.PI*2/shoots;Vector3 outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle)).normalized;
				for(int p=0;p<stems[i].positionCount;p++)
				{
					// fraction maps the 12 points onto 0–1 along the stem, so sway is zero at the
					// base and largest at the tip.
					float fraction=p/11f;Vector3 sway=Vector3.Cross(Vector3.up,outward)*(Mathf.Sin(angle+t*2.7f+fraction*3f)*.045f*fraction);
					// Points are worked out in world space and converted to root-local because
					// useWorldSpace is off.
					stems[i].SetPosition(p,root.InverseTransformPoint(tile+Vector3.up*(.055f+height*.82f*t*fraction*release)+outward*(.012f+height*.15f*Mathf.Sin(fraction*Mathf.PI)*fraction*t)+sway));
				}
				for(int side=0;side<2;side++)
				{
					float fraction=.38f+side*.24f;
					// Leaves sit 38% and 62% of the way up each shoot.
					leaves[i,side].localPosition=root.InverseTransformPoint(tile+Vector3.up*(.1f+height*.82f*t*fraction*release)+outward*((.077f+.016f*side)*t))+new Vector3(0,-.027f*wave,0);
					leaves[i,side].localScale=Vector3.one*Mathf.SmoothStep(0,1,wave)*(.6f+.16f*side);leaves[i,side].localRotation=Quaternion.Euler(22f,i*137+side*65,side==0?-42:51)*Quaternion.Euler(0,0,(side==0?-19f:21f)*wave);
				}
			}
		});
		// Only the shoots are removed, and the model keeps its new GrowthScale.
		Destroy(root.gameObject);
	}
	/// <summary>
	/// Drops the piece from the performer's DropHeight onto the tile in .4 s. Descent is quadratic
	/// over the first Touchdown fraction of the ease, and the touchdown events fire once.
	/// </summary>
	IEnumerator SettleOnTile(Miniature piece,Vector3 end)
	{
		var actor=piece.Performer;var card=piece.Unit.Card;
		string hue=card.ability=="Astral"?"649EFF":card.ability=="Freeze"?"56D9FF":card.ability=="Burn"?"FF6614":card.ability=="BrawlerConquest"?"EEA24C":"D4BD76";
		bool mounted=card.ability=="Charge";
		// Falls back to the generic deploy sound when the performer has no Arrive performance.
		if(!effects.Performance(card.ability,"Arrive",end))effects.Sound(ActionKind.Deploy,end);
		float first=actor.Touchdown;bool touched=false;
		yield return Ease(.4f,t=>{
			// For example, with DropHeight 1 and Touchdown .5, at t=.25 descent is .5 and the
			// piece is .75 above the tile. Past Touchdown the clamp keeps it exactly on the tile.
			piece.Arrival=t;float descent=Mathf.Clamp01(t/first);piece.transform.position=end+Vector3.up*(actor.DropHeight*(1-descent*descent));
			if(touched||t<first)return;touched=true;piece.PrepareRelease();
			effects.Performance(card.ability,"Step",end);
			// Arrival marks and the board echo appear only when LeafRate is at least .48.
			if(CourtSettings.LeafRate>=.48f)
			{
				Magic.Mark("Arrival",end+Vector3.up*.039f,piece.transform.forward,hue,card.name);
				Arena.Echo(end,mounted?.6f:.32f);
			}
		});
	}
	/// <summary>
	/// Only enhanced performers react to a hit.
	/// </summary>
	void AnswerBlow(Miniature piece,Vector3 delta,Vector3 point)
	{
		if(!piece.Performer||!piece.Performer.Enhanced)return;
		piece.Performer.Struck(delta);effects.Performance(piece.Unit.Card.ability,"Receive",point);
	}
	/// <summary>
	/// Returns true only when an enhanced performer handled the Depart performance. Titanforge
	/// actions, actions other than Defeat or Eject, and units with no piece all return false.
	/// </summary>
	bool LeaveBoard(BattleAction e,Vector3 point)
	{
		if(e.Trait=="Titanforge"||e.Kind!=ActionKind.Defeat&&e.Kind!=ActionKind.Eject||!Pieces.TryGetValue(e.Actor.Id,out var piece)||!piece.Performer||!piece.Performer.Enhanced)return false;
		return effects.Performance(e.Actor.Card.ability,"Depart",point);
	}
	/// <summary>
	/// Plants a foot when the gait phase crosses a foot threshold between before and after. For
	/// example, a non-mounted unit going from .27 to .30 crosses .281 and plants the lead foot.
	/// Mounted units use .305 and .870, and a jump that crosses both thresholds plants both feet.
	/// </summary>
	void PlantStep(Miniature p,float before,float after)
	{
		var body=p.Performer;
		bool mount=p.Unit.Card.ability=="Charge";
		float left=mount?.305f:.281f;float right=mount?.870f:.799f;
		bool rolledLeft=before<left&&after>=left;
		bool rolledRight=before<right&&after>=right;
		if(!rolledLeft&&!rolledRight)return;
		p.PrepareRelease();
		void atFoot(bool lead)
		{
			// The mark goes just above the piece's current height, not at the sole's own height.
			var foot=body.Sole(lead);foot.y=p.transform.position.y+.019f;
			if(!effects.Performance(p.Unit.Card.ability,"Step",foot))effects.Footfall(p.Unit.Card,foot);
			if(mount)Magic.Mark("Stamp",foot,p.transform.forward,"CDA980");
			else Magic.Mark("Sole",foot,p.transform.forward,"CFBB9F");
		}
		if(rolledLeft)atFoot(true);if(rolledRight)atFoot(false);
	}
	/// <summary>
	/// Knocks the piece along the ground in .2 s with a small hop and a wobble about the axis at
	/// right angles to the push. Pieces with a label height over 1.14 hop and tilt about half as
	/// much.
	/// </summary>
	IEnumerator Displace(Miniature piece,Vector3 start,Vector3 end)
	{
		var dir=(end-start).normalized;
		if(piece.Performer&&piece.Performer.Enhanced)piece.Performer.Struck(dir);
		var hinge=Vector3.Cross(Vector3.up,dir);var initial=piece.transform.rotation;float rest=piece.Recoil;
		bool tall=piece.LabelHeight>1.14f;bool spray=CourtSettings.LeafRate>=.48f;
		if(spray)Magic.Mark("Skid",start+Vector3.up*.032f,dir,"B09569");
		yield return Ease(.2f,t=>{
			float glide=Mathf.SmoothStep(0,1,t),arc=Mathf.Sin(t*Mathf.PI),wobble=-Mathf.Sin(t*Mathf.PI*2)*(1-.37f*t);
			piece.transform.position=Vector3.Lerp(start,end,glide)+Vector3.up*((tall?.018f:.036f)*arc);
			piece.transform.rotation=Quaternion.AngleAxis((tall?3.1f:6.5f)*wobble,hinge)*initial;
			// Recoil rises with the hop but never drops below its value before the push.
			piece.Recoil=Mathf.Max(rest,arc*.48f);
		});
		// Restores the saved recoil and rotation and snaps to the end tile so no wobble from the
		// last frame is left behind.
		piece.Recoil=rest;piece.transform.rotation=initial;piece.transform.position=end;
		if(spray)Magic.Mark("Sole",end+Vector3.up*.021f,dir,"D69B58");
	}
	/// <summary>
	/// Aims the flank mark from the tile of the actor's last recorded victim. It falls back to the
	/// start tile when there is no record or when that tile is within .1 of the end, so the
	/// direction never has zero length.
	/// </summary>
	void FlankResponse(BattleAction e,Vector3 start,Vector3 end)
	{
		var came=lastVictim.TryGetValue(e.Actor.Id,out var lastId)?Arena.Point(lastId):start;
		if((end-came).sqrMagnitude<.01f)came=start;
		var flank=(end-came).normalized;
		Magic.Mark("Warden flank",end+Vector3.up*.045f,flank,"E9B55D",e.Actor.Card.name);
		if(e.Damage>0)Arena.Echo(end,.42f);
	}
	void LastLight(Miniature p,Vector3 pos)
	{
		string tint=p.Unit.Card.ability=="Freeze"?"84D8FF":p.Unit.Card.ability=="Burn"?"F44614":p.Unit.Card.ability=="Astral"?"FFD897":"E1A460";
		Magic.Mark("Farewell",pos+Vector3.up*.23f,Vector3.up,tint,p.Unit.Card.name);
	}
	/// <summary>
	/// Names with no case in FeaturedCast's switch play only the Foley sound there.
	/// </summary>
	static bool FeaturedSpell(string name)=>Legend(name)||name=="Thunderstorm"||name=="Inferno Strike"||name=="Healing Rain"||name=="Meteor Barrage"||name=="Rockets"||name=="Cosmic Convergence"||name=="Resurrection"||name=="Death Sentence"||name=="Spell Reflection"||name=="Volcanic Evolution";
	/// <summary>
	/// Midpoint of tiles 0 and 97, used as the staging centre for the large spells.
	/// </summary>
	static Vector3 Middle=>(Arena.Point(0)+Arena.Point(97))*.5f;
	void SpellHit(BattleAction e)
	{
		if(e.Target!=null&&Pieces.TryGetValue(e.Target.Id,out var p))hud.ShowHealthChange(p,e.Value);
	}
	/// <summary>
	/// hits gathers every later SpellImpact from the same card, while spawns keeps only the Deploy
	/// actions before the first SpellImpact. For example, following [Deploy, Deploy, SpellImpact,
	/// Deploy] yields two spawns.
	/// </summary>
	IEnumerator FeaturedCast(BattleAction cast,BattleAction[] following)
	{
		var name=cast.Actor.Card.name;
		var hits=following.Where(x=>x.Kind==ActionKind.SpellImpact&&x.Actor.Card.name==name).ToArray();
		var spawns=following.TakeWhile(x=>x.Kind!=ActionKind.SpellImpact).Where(x=>x.Kind==ActionKind.Deploy).ToArray();
		// Legend spells return before the shared Foley sound plays.
		if(Legend(name)){yield return Legends(cast,hits);yield break;}
		var center=Arena.Point(cast.To);effects.Foley("Spells/"+name,.79f);
		switch(name)
		{
		case "Thunderstorm":case "Inferno Strike":case "Healing Rain":yield return AvatarCast(cast,hits);break;
		case "Cosmic Convergence":yield return Galaxy(spawns);break;
		case "Resurrection":yield return Spirits(cast);break;
		case "Death Sentence":yield return Sentence(center);break;
		case "Spell Reflection":yield return Mirror(cast,hits);break;
		// The first two hatches run at once, and the cast waits only .43 s instead of waiting for
		// them to finish.
		case "Volcanic Evolution":foreach(var x in spawns.Take(2))StartCoroutine(Hatch(Arena.Point(x.To),false));yield return new WaitForSeconds(.43f);break;
		}
	}
	/// <summary>
	/// The radius opens over the first quarter of the duration and closes over the last quarter.
	/// For example, with 1.25 s the gate is fully open from about .31 s to .94 s.
	/// </summary>
	IEnumerator Portal(Vector3 p,string color,float radius,float duration)
	{
		var gate=Magic.Begin("Rift",p+Vector3.up,p,color);
		yield return Ease(duration,t=>gate.Gate(p,radius*Mathf.SmoothStep(0,1,t*4)*Mathf.SmoothStep(0,1,(1-t)*4),t*2,false));
		gate.Stop();
	}
	IEnumerator AvatarCast(BattleAction cast,BattleAction[] hits)
	{
		var name=cast.Actor.Card.name;bool lightning=name=="Thunderstorm",water=name=="Healing Rain";
		string element=lightning?"Electric":water?"Water":"Fire",tint=lightning?"719DFF":water?"40EAC9":"FF5320";
		var p=Middle;var dest=Arena.Point(cast.To)+Vector3.up*.41f;
		// Fire and water apparitions move two units aside when the target is within 1.65 of the
		// centre, left for side 0 and right for the other.
		if(!lightning&&Vector3.Distance(dest,p)<1.65f)p+=Vector3.right*(cast.Actor.Side==0?-2:2);
		var body=Forge.Node(element+" apparition",transform);
		// The lightning apparition faces a fixed yaw for each side, while the others turn toward
		// the destination.
		body.rotation=Quaternion.Euler(0,lightning?(cast.Actor.Side==0?148:212):Mathf.Atan2(dest.x-p.x,dest.z-p.z)*Mathf.Rad2Deg,0);
		var titan=new CosmicRig(body,0,element+" Titan");titan.Begin("Root",.74f);
		var cloud=lightning?new Window(this,1):null;
		// Lightning runs .079 s longer per hit. For example, four hits give 1.436 s, plus the .43
		// s tail the loop adds.
		float end=lightning?1.12f+.079f*hits.Length:1.32f;
		StartCoroutine(Portal(p,tint,1.23f,end+.44f));
		int fired=0;bool raised=false;
		// A manual frame loop is used instead of Ease because bolts and the stream fire at
		// staggered times inside it.
		for(float t=0;t<end+.43f;t+=Time.deltaTime)
		{
			// v raises the apparition from 3 units below over .51 s and sinks it again over the
			// final .42 s.
			float v=Mathf.SmoothStep(0,1,t/.51f)*Mathf.SmoothStep(0,1,(end+.42f-t)/.42f);body.localScale=Vector3.one*1.83f;body.position=p+Vector3.up*Mathf.Lerp(-3,.04f,v);
			if(!raised&&t>.48f){raised=true;titan.Begin(water?"Pulse":"Strike",.91f);}titan.Sample(Time.time);
			if(lightning)
			{
				var sky=p+Vector3.up*2.48f;cloud.Set(sky,7.2f,1.95f,t,v*.93f);
				// Bolt k is due at .72+.079k s, and the while loop fires every bolt that came due
				// during one long frame.
				while(fired<hits.Length&&t>=.72f+fired*.079f)
				{
					// The cloud point follows the target's x, scaled by .36 and clamped to ±2.5.
					var x=hits[fired++];var sheet=sky+Vector3.right*Mathf.Clamp(Arena.Point(x.To).x*.36f,-2.5f,2.5f);
					StartCoroutine(Dash(titan.Source,sheet,tint,.11f));StartCoroutine(StrikeTile(sheet,x.To,cast.Actor.Side));
				}
			}
			else if(fired==0&&t>.69f){fired++;StartCoroutine(ElementStream(titan.Source,dest,water,tint));}
			yield return null;
		}
		// Only the lightning cast creates a cloud, so the others skip the close.
		cloud?.Close();Destroy(body.gameObject);
	}
	IEnumerator StrikeTile(Vector3 sky,int tile,int side)
	{
		// The .11 s wait matches the Dash time, so the ground reveal lands as the bolt arrives.
		// ShowElectric is called only in ranked play.
		yield return new WaitForSeconds(.11f);var p=Arena.Point(tile);if(Ranked)Match.ShowElectric(side,tile);Arena.RevealStorm(tile);effects.Foley("Spells/Storm Crack",.63f);effects.Burst(p,"99CDFF",24,1.17f);
		var fork=Magic.Begin("StormFork",sky,p,"71ACFF");
		yield return Ease(.26f,t=>fork.Discharge(sky,p,t));fork.Stop();
	}
	IEnumerator Dash(Vector3 a,Vector3 b,string tint,float time)
	{
		var ray=Magic.Begin("Transfer",a,b,tint);yield return Ease(time,ray.Fly);ray.Land(false);
	}
	IEnumerator ElementStream(Vector3 a,Vector3 b,bool rain,string tint)
	{
		var stream=Magic.Begin("Transfer",a,b,tint);
		yield return Ease(.65f,t=>stream.Cascade(a,b,t,rain));stream.Stop();
		// The impact effects play only after the .65 s stream has finished.
		Magic.Accent(rain?"Restore":"Burn",b,tint);effects.Burst(b,tint,32,1.45f);effects.Foley(rain?"Spells/Rain Bloom":"HeavyImpact",.58f);StartCoroutine(effects.Ring(b-Vector3.up*.38f,tint,.74f));
	}
	IEnumerator Meteor(BattleAction hit,int i,int count,System.Action<BattleAction> land)
	{
		// Meteors start staggered by i×min(.104, .71/count). For example, with 10 meteors each
		// starts .071 s after the last, so the final one leaves at .639 s.
		yield return new WaitForSeconds(i*Mathf.Min(.104f,.71f/count));
		// Starts vary with i%4 in height and i%3 in sideways offset, so neighbouring meteors don't
		// overlap.
		var end=Arena.Point(hit.To)+Vector3.up*.43f;var start=end+Vector3.up*(3.8f+.19f*(i%4))+Vector3.left*(2.3f+.31f*(i%3));
		var rock=Forge.Node("Falling star",transform);Forge.Part(rock,"Molten core",orb,Vector3.zero,Vector3.one*.51f,Forge.Metal("FF731A",.2f,3));
		for(int c=0;c<13;c++){var rotation=Quaternion.Euler(c*71,c*137,0);Forge.Part(rock,"Crust",Forge.Gem,rotation*Vector3.forward*.216f,new Vector3(.29f,.35f,.18f),Forge.Metal("432732",.45f,0)).localRotation=rotation;}
		var wake=Magic.Begin("Burn",start,end,"FF681C");
		yield return Ease(.53f,t=>{
			// t×(.48+.52t) speeds up the fall. At half time the rock is only 37% of the way down.
			var p=Vector3.Lerp(start,end,t*(.48f+.52f*t));rock.position=p;rock.rotation=Quaternion.Euler(320*t,134*t,i*53);wake.Comet(p,(start-end).normalized,t);
		});wake.Stop();
		// The land callback runs at impact, before the burst and ring.
		Destroy(rock.gameObject);land(hit);effects.Foley("Spells/Meteor Barrage Impact",.82f);Magic.Accent("Fracture",end,"FF7933");effects.Burst(end,"FF9C32",34,1.85f);StartCoroutine(effects.Ring(Arena.Point(hit.To),"FF7927",.72f));
	}
	IEnumerator Galaxy(BattleAction[] spawns)
	{
		var sky=Middle+Vector3.up*1.67f;var disk=new Window(this,0);var stars=Magic.Begin("Astral",sky+Vector3.up,sky,"AD73FF");bool sent=false;
		// The disk and dust grow over the first third and fade over the last third.
		yield return Ease(1.28f,t=>{float v=Mathf.SmoothStep(0,1,t*3)*Mathf.SmoothStep(0,1,(1-t)*3);disk.Set(sky,6f*v,3f*v,t,v);stars.OrbitDust(sky,t,v);
			// At 41% of the ease, about .52 s, one dash and one portal go to each spawned unit,
			// blue for side 0 and red for the other.
			if(!sent&&t>=.41f){sent=true;foreach(var s in spawns){var p=Arena.Point(s.To);var c=s.Actor.Side==0?"61CEFF":"FF886A";StartCoroutine(Dash(sky,p,c,.48f));StartCoroutine(Portal(p,c,.59f,1.36f));}}
		});
		stars.Stop();disk.Close();effects.Foley("Spells/Cosmic Convergence Impact",.76f);
	}
	IEnumerator Spirits(BattleAction cast)
	{
		// Shows cast.Value cards rising from the centre into the hand.
		bool mine=cast.Actor.Side==0;int count=cast.Value;
		var faces=returnedFaces??Match.Hands[0].Select(x=>x.name).ToArray();var cards=new List<Window>();
		for(int i=0;i<count;i++)
		{
			// Uses the last Value names in faces. For example, 7 faces and Value 3 give indices
			// 4–6. Opponent casts and out-of-range indices show the caster's art.
			Texture2D face=null;int from=faces.Length-cast.Value+i;
			if(mine&&from>=0&&from<faces.Length)Art.TryGetValue(faces[from],out face);
			cards.Add(new Window(this,3,face?face:Art[cast.Actor.Card.name]));
		}
		StartCoroutine(Portal(Middle,"FFD479",1.38f,1.25f));
		var cam=Arena.View;float depth=cam.WorldToViewportPoint(Middle).z;
		yield return Ease(1.53f,t=>{
			for(int i=0;i<count;i++)
			{
				// Cards are laid out in rows of ten, and reserve is the size of this card's row.
				// For example, 13 cards give one row of 10 and one of 3, and dividing by at least
				// 4 keeps small rows from spreading wide.
				int reserve=Mathf.Min(10,count-10*(i/10));int firstInReserve=i%10;
				float lateral=(firstInReserve-(reserve-1)*.5f)/Mathf.Max(4,reserve);
				// Each card starts a little later than the one before, with the last starting at
				// .24 of the ease.
				float ascend=Mathf.Clamp01((t-.24f*i/Mathf.Max(1,count-1))/.76f);
				Vector3 below=Middle+Vector3.right*lateral*9f+Vector3.forward*(Mathf.Sin(i*2.4f)*.32f+(i/10%3-1)*.91f);
				// A zero z scale on the card root marks a card not yet shown, so the ascent accent
				// plays once per card.
				if(ascend>0f&&cards[i].root.localScale.z==0f)Magic.Accent("Ascent",below,"FFCF68");
				// Own cards head to just above the bottom of the view and the opponent's to just
				// past the top, at the depth of Middle.
				Vector3 hand=cam.ViewportToWorldPoint(new Vector3(.5f+lateral*.37f,mine?.08f:1.03f,depth));
				// Cards rise in place until ascend reaches .49, then glide toward the hand while
				// shrinking and fading.
				float glide=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.49f,1,ascend));
				Vector3 p=Vector3.Lerp(below+Vector3.up*(.17f+1.45f*Mathf.SmoothStep(0,1,ascend*2f)),hand,glide);
				float scale=.86f*Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.12f,.42f,ascend))*(1f-.68f*glide);
				if(ascend>0)cards[i].Set(p,scale,scale*1.4f,ascend,1f-glide*glide);
			}
		});
		foreach(var c in cards)c.Close();
	}
}
}
