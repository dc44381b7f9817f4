/*
 * Applies the game's rules to shared battle state: the hands, mana, units on the grid, turn
 * counter, winner and an event list that each change appends to. HandRequirement gives the reason
 * a card can't be played, and Play deploys a unit or hands a spell to Cast; both finish by
 * recomputing trait bonuses through RefreshTraits. EndTurn validates discards, then runs combat,
 * scoring, thaw and cleanup, advances the turn, draws, applies burns and pays income. Distance,
 * neighbour enumeration and ShotPath are the grid geometry used for range checks and target
 * picking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex {
public sealed partial class Battle {
/// <summary>
/// Returns null when the viewer can play the card at index, otherwise a short reason to show. Units
/// need some tile where CanPlaceUnit holds. Spells need enough other cards to pay DiscardCost, and
/// then each card name or target kind adds its own check.
/// </summary>
internal string HandRequirement(int index,int viewer){
var hand=Hands[viewer];var card=hand[index];
if(!SetupPlacement&&UniqueInPlay(viewer,card))return"Unique";
if(!card.IsSpell){
if(!SetupPlacement&&card.name==Titan&&!ReadyToForgeFor(viewer))return"Missing parts";
for(int i=0;i<Area;i++)if(CanPlaceUnit(card,i,viewer))return null;
return"No open tile";
}
// The spell itself is not a discard, hence the +1: with a DiscardCost of 2 and a hand of 2, needed
// is 1 and the reply is "Need 1 more card".
var needed=DiscardCost(card)+1-hand.Count;
if(needed>0)return needed==1?"Need 1 more card":"Need 2 more cards";
switch(card.name){
// While the countdown is positive it is reported (15 minus 12 gives "3 cards remaining").
// Otherwise the card is blocked only while a Hive Overmind is on the viewer's team, and break
// falls through to the target checks.
case"Awakening Protocol":{int remainingTurns=15-NamedCardsFor(viewer);if(remainingTurns>0)return remainingTurns+(remainingTurns==1?" card remaining":" cards remaining");if(Team(viewer).Any(u=>u.Card.name=="Hive Overmind"))return"Overmind in play";break;}
case"Second Chance":return RecentDeathsFor(viewer)?null:"No recent deaths";
// When remoteHasForgeCard has a value it decides the answer, and the local search is skipped.
case"Assembly Protocol":return(remoteHasForgeCard??SearchableFor(viewer).Any())?null:"No Titanforge";
case"Temporal Replication":return hand.Count>1?null:"Need another card";
case"Against All Odds":if(Team(viewer).Count()!=1)return"Need exactly 1 ally";break;
}
// Global and tile spells need no target, so they pass once the checks above are met.
if(card.spellTarget=="global"||card.spellTarget=="tile")return null;
if(card.spellTarget=="empty"){
foreach(int tile in OpenTiles(viewer))if(ValidSpellTarget(card,tile,viewer))return null;
return card.name=="Volcanic Evolution"?"Need 2 open tiles":"No open tile";
}
// Any other target kind passes if at least one unit's tile is a valid target.
foreach(var u in Units)if(ValidSpellTarget(card,u.Tile,viewer))return null;
return card.name=="Event Horizon"?"Need 2 targets":card.spellTarget=="damaged"?"No wounded ally":"No valid target";
}
public bool Play(int index,int tile,Fighter ward=null){
if(!CanPlay(index,tile))return false;
var card=Hands[Side][index];
if(card.IsSpell){
// The spell pays its discard cost with the cheapest other cards in hand, taking as many as
// DiscardCost asks for.
var sacrifices=Enumerable.Range(0,Hands[Side].Count).Where(i=>i!=index).OrderBy(i=>Hands[Side][i].cost).Take(DiscardCost(card)).ToArray();
return Cast(index,tile,NeedsDestination(card)?Destinations(card,tile).First():-1,sacrifices);
}
// Only a Guardian may name a ward, and the ward must be a living, non-immune ally; any other ward
// makes the play fail before anything changes.
if(ward!=null&&(card.ability!="Guardian"||ward.Immune||ward.Side!=Side||!Units.Contains(ward)))return false;
Hands[Side].RemoveAt(index);Mana[Side]-=HandCost(Side,card);
if(card.name==Titan&&!SetupPlacement)SacrificeParts(tile);
// The fighter is built from Original(card), not from the hand's copy.
card=Original(card);
var unit=new Fighter(card,Side,tile,++nextId);Units.Add(unit);Entered(unit);Events.Add(new BattleAction(ActionKind.Deploy,unit,tile,tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));
if(card.ability=="LinkedWall"){
// A LinkedWall places two fighters, on tile and on WallExtension(tile), each holding the other as
// WallPartner.
var extension=new Fighter(card,Side,WallExtension(tile),++nextId);unit.WallPartner=extension;extension.WallPartner=unit;Units.Add(extension);Entered(extension);
Events.Add(new BattleAction(ActionKind.Deploy,extension,tile,extension.Tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));
}
if(card.ability=="Guardian"){
// With no ward given, the Guardian binds to the costliest non-immune ally, taking the one with
// lower HP on a tie. It stays unbonded when it has no ally.
unit.Ward=ward??Units.Where(u=>!u.Immune&&u!=unit&&u.Side==Side).OrderByDescending(u=>u.Card.cost).ThenBy(u=>u.HP).FirstOrDefault();
if(unit.Ward!=null)Events.Add(new BattleAction(ActionKind.Bond,unit,tile,unit.Ward.Tile,unit.Ward,0,0,null,false,0,null,0,null,null,-1,false,null));
}
if(card.trait=="Quantum")Claim(unit,tile);
if(cosmicMatch&&!SetupPlacement)OnPlayed(unit);
RefreshTraits(Side);return true;
}
public int TraitRevision{get;private set;}
/// <summary>
/// Yields the status lines shown for a unit, in a fixed order. Each line appears only while its
/// effect is active.
/// </summary>
internal IEnumerable<string>VisibleEffects(Fighter u){
if(u.Immune)yield return"Immune to ability and spell effects.";
if(u.FuryBonus>0)yield return"Potion of Fury   +"+u.FuryBonus+" Attack until the caster’s next turn.";
if(u.infusion>0)yield return"Cosmic Infusion   +"+u.infusion+" Attack this turn.";
if(u.CurseUntil>0)yield return"Cursed   Cannot move or attack.";
if(u.FrozenThrough>=Turn)yield return"Frozen through turn "+u.FrozenThrough+".";
if(u.SkipTurn==Turn)yield return"Skipping this turn.";
if(u.ElectricRoot)yield return"Rooted   Cannot move.";
if(u.OnElectric)yield return"Electric   Attack is halved.";
if(u.FirePercent>0)yield return"Fire   +"+u.FirePercent+"% damage through turn "+u.FireThrough+".";
if(u.BurnDue>=Turn)yield return"Burn   "+u.BurnDamage+" damage due on turn "+u.BurnDue+".";
if(u.Reloading)yield return"Reloading.";
if(u.echo)yield return"Dimensional Echo   Expires at the start of its team’s next turn.";
if(u.deathmarks>0)yield return"Deathmark   Captures up to "+5*u.deathmarks+" tiles on defeat.";
if(u.Side!=u.HomeSide)yield return"Temporarily controlled by the opposing team.";
if(u.Ward!=null&&Units.Contains(u.Ward))yield return"Protecting "+u.Ward.Card.name+".";
foreach(var ward in Units.Where(g=>g.Ward==u&&g.Side==u.Side))yield return"Protected by "+ward.Card.name+".";
var interceptor=Interceptor(u);if(interceptor!=null)yield return"Within interception range of "+interceptor.Card.name+".";
if(u.Blessings.Count>0)yield return"Granted traits   "+string.Join(", ",u.Blessings.OrderBy(t=>t));
int vanguard=VanguardPercent(TraitCount(u.Side,"Vanguard"));
if(u.HasTrait("Vanguard")&&vanguard>0)yield return"Vanguard   +"+vanguard+"% maximum HP.";
if(u.MarksmanPercent>0)yield return"Marksman   +"+u.MarksmanPercent+"% Attack"+(u.MarksmanPercent==150?" and +3 Range.":".");
if(u.HealPercent>0)yield return"Brawler   Heals for "+u.HealPercent+"% of damage dealt.";
if(u.ManaPower!=0)yield return"Mana bonus   +"+u.ManaPower+" Attack and HP";
if(u.GrowthKills>0)yield return"Growth   +"+(10*u.GrowthKills)+" Attack and +"+(20*u.GrowthKills)+" HP";
if(u.BonusAttack!=0)yield return"Team bonuses   +"+u.BonusAttack+" Attack before multipliers";
if(u.PermanentHP>0)yield return"Permanent health bonus   +"+u.PermanentHP+" HP";
// Infusion is listed on its own line, so it is taken out here; the format string always shows a
// sign, as in "+5" or "-5".
if(u.AttackModifier!=u.infusion)yield return"Other Attack modifiers   "+(u.AttackModifier-u.infusion).ToString("+0;-0;0");
}
public int TraitCount(int side,string trait)=>CountTrait(Units,side,trait);
/// <summary>
/// Counts living units that are both controlled by side and native to it. Siege counts every copy,
/// while other traits count distinct card names, so two Soldiers with a trait count once. A living
/// Aetherion the Arbiter adds one to every element trait.
/// </summary>
internal static int CountTrait(IEnumerable<Fighter>roster,int side,string trait){
var names=roster.Where(u=>u.HP>0&&u.Side==side&&u.HomeSide==side&&u.HasTrait(trait)).Select(u=>u.Card.name);
int count=trait=="Siege"?names.Count():names.Distinct().Count();
return Array.IndexOf(ElementTraits,trait)>=0&&roster.Any(u=>u.HP>0&&u.Side==side&&u.HomeSide==side&&u.Card.name=="Aetherion the Arbiter")?count+1:count;
}
/// <summary>
/// Thresholds for unit counts: 2 gives 10, 3 gives 25, 4 to 6 give 50, and 7 or more give 250.
/// </summary>
public static int VanguardPercent(int n)=>n<2?0:n<3?10:n<4?25:n<7?50:250;
/// <summary>
/// 2 Brawlers give 50, 3 give 75, and 4 or more give 100.
/// </summary>
public static int BrawlerPercent(int n)=>n<2?0:n<3?50:n<4?75:100;
/// <summary>
/// Recomputes every bonus for side's units from current counts and emits events only for values
/// that changed. TraitRevision rises on every call, so readers can tell when bonuses may have
/// moved.
/// </summary>
void RefreshTraits(int side){
int revision=TraitRevision;
TraitRevision=revision+1;
var mastermind=Units.Find(u=>u.Side==side&&u.Card.ability=="Mastermind"&&u.HP>0);
// A living Mastermind wins outright once at least five of these traits reach their threshold: 3
// for Mage, the elements and Swarm, and 2 for the rest. Winner<0 keeps this from firing twice.
if(mastermind!=null&&Winner<0&&new[]{"Vanguard","Brawler","Support","Siege","Marksman","Mage","Earth","Electric","Fire","Water","Swarm"}.Count(t=>TraitCount(side,t)>=(t=="Mage"||Array.IndexOf(ElementTraits,t)>=0||t=="Swarm"?3:2))>=5){
MastermindTile=mastermind.Tile;for(int i=0;i<Area;i++)TransferTile(i,side);Winner=side;
Events.Add(new BattleAction(ActionKind.Dominion,mastermind,mastermind.Tile,mastermind.Tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));
}
int percent=VanguardPercent(TraitCount(side,"Vanguard")),marksmen=TraitCount(side,"Marksman"),brawlerCount=TraitCount(side,"Brawler");
// The loop runs over a copy because a Leviathan at zero HP may be removed from Units inside it.
foreach(var u in Units.Where(u=>u.Side==side).ToArray()){
int linkCount=0;
if(u.Card.name=="Aetherion the Arbiter"){
int mask=0;
// Sets bit i for each element in LinkTraits with at least 3 units. Each set bit later gives +15
// Attack and +30 HP.
for(int i=0;i<LinkTraits.Length;i++)if(Array.IndexOf(ElementTraits,LinkTraits[i])>=0&&TraitCount(side,LinkTraits[i])>=3){mask|=1<<i;linkCount++;}
if(mask!=u.representedTraits){
// The extra value mask&~representedTraits carries only the bits gained since the last refresh.
Events.Add(new BattleAction(ActionKind.TraitLink,u,u.Tile,u.Tile,u,mask,0,null,false,0,null,mask&~u.representedTraits,null,null,-1,false,null));
u.representedTraits=mask;
}
}
// Marksman counts map as 2 to 25, 3 to 50, 4 to 100 and 5 or more to 150.
u.MarksmanPercent=u.HasTrait("Marksman")?marksmen>=5?150:marksmen==4?100:marksmen==3?50:marksmen==2?25:0:0;
bool brawler=u.HasTrait("Brawler");
// The Leviathan's ManaPower tracks 10 times the side's mana, and HP moves by the same change: mana
// going from 3 to 5 moves ManaPower from 30 to 50 and adds 20 HP.
if(u.Card.name=="The Abyssal Leviathan"&&u.ManaPower!=10*Mana[side]){
int desired=10*Mana[side];
int change=desired-u.ManaPower;
u.HP+=change;u.ManaPower=desired;
// When a drop in mana empties its HP, the unit is rescued or removed, and its other bonuses are
// skipped.
if(u.HP<=0){u.HP=0;if(Rescue(u))continue;Remove(u);continue;}
Events.Add(new BattleAction(ActionKind.ManaScale,u,u.Tile,u.Tile,u,u.HP,0,null,false,0,null,change,null,null,-1,false,null));
}
u.HealPercent=brawler?BrawlerPercent(brawlerCount):0;
u.BonusAttack=(brawler&&brawlerCount>=6?20:0)+15*linkCount;
int newBonusHP=(brawler&&brawlerCount>=6?50:0)+30*linkCount;
if(cosmicMatch)CosmicStats(u,ref newBonusHP);
// Vanguard scales the base HP plus all other bonuses by percent: card hp 100 with no other bonus
// and 3 Vanguards gives 100*25/100, or +25.
if(u.HasTrait("Vanguard"))newBonusHP+=(u.Card.hp+u.PermanentHP+u.ManaPower+20*u.GrowthKills+newBonusHP)*percent/100;
// HP moves by the change in bonus but never below 1, so losing a bonus can't kill a unit.
if(newBonusHP!=u.BonusHP){u.HP=Math.Max(1,u.HP+newBonusHP-u.BonusHP);u.BonusHP=newBonusHP;Events.Add(new BattleAction(ActionKind.Stats,u,u.Tile,u.Tile,null,u.HP,0,null,false,0,null,0,null,null,-1,false,null));}
}
}
/// <summary>
/// Builds a match from only Brawler and Vanguard cards. Each side's hand is replaced by five fixed
/// cards, and a Soldier on row 2 and a Pit Fighter on row 4 are placed at column 5 for side 0 and
/// column 8 for side 1. Single throws unless exactly one card has each name.
/// </summary>
public static Battle Practice(Card[] cards,int seed){
var custom=cards.Where(c=>c.trait=="Brawler"||c.trait=="Vanguard").ToArray();
var practice=new Battle(custom,seed,false);
foreach(int side in new[]{0,1}){
practice.Hands[side].Clear();
foreach(string name in new[]{"Recruit","Street Fighter","Soldier","Pit Fighter","Recruit"})practice.Hands[side].Add(custom.Single(c=>c.name==name));
foreach(string name in new[]{"Soldier","Pit Fighter"}){int tile=(name=="Soldier"?2:4)*Width+(side==0?5:8);var u=new Fighter(custom.Single(c=>c.name==name),side,tile,++practice.nextId);practice.Units.Add(u);practice.Events.Add(new BattleAction(ActionKind.Deploy,u,tile,tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));}
practice.RefreshTraits(side);
}
return practice;
}
public static Battle RangedPractice(Card[] cards,int seed){
// Starts at turn 3, and each spawned unit also claims ownership of its tile.
var duel=new Battle(cards,seed,false){Turn=3};
void Spawn(string name,int side,int column,int row){
int tile=row*Width+column;
var unit=new Fighter(cards.Single(c=>c.name==name),side,tile,++duel.nextId);
duel.Units.Add(unit);duel.Owner[tile]=side;
duel.Events.Add(new BattleAction(ActionKind.Deploy,unit,tile,tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));
}
Spawn("Bounty Hunter",0,5,3);Spawn("Soldier",0,6,3);Spawn("Tidal Ray",1,7,3);Spawn("Soldier",1,6,4);
// Side 0's first hand card becomes a second Bounty Hunter.
duel.Hands[0][0]=cards.Single(c=>c.name=="Bounty Hunter");
duel.RefreshTraits(0);duel.RefreshTraits(1);
return duel;
}
/// <summary>
/// A hand may hold at most 8 cards at end of turn, and every card above that must be discarded.
/// </summary>
internal int RequiredDiscards()=>Math.Max(0,Hands[Side].Count-8);
public bool EndTurn(IEnumerable<int> discard){
if(Winner>=0)return false;
var hand=Hands[Side];var ordered=discard.OrderByDescending(i=>i).ToArray();
// The discard list must be exactly the required size, with no repeats and no index out of range;
// otherwise nothing changes.
if(ordered.Length!=RequiredDiscards()||ordered.Distinct().Count()!=ordered.Length||ordered.Any(i=>i<0||i>=hand.Count))return false;
// Removing the highest index first keeps the lower indices valid: for {1,4}, 4 goes before 1.
foreach(var i in ordered){Discarded(hand[i]);hand.RemoveAt(i);}
if(Turn>1){
ResolveMovement();if(Winner<0)ResolveAttacks(null,null);if(Winner>=0)return true;
}
// On even turns from ScoreTurn on, whichever side holds more than 49 blue tiles wins; at exactly
// 49 play goes on.
if(Turn>=ScoreTurn&&Turn%2==0&&BlueTiles!=49){Winner=BlueTiles>49?0:1;if(Winner>=0)return true;}
foreach(var u in Units.Where(u=>u.FrozenThrough==Turn)){u.FrozenThrough=0;Events.Add(new BattleAction(ActionKind.Thaw,u,u.Tile,u.Tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));}
// Electric effects clear only for the side ending its turn, and fire clears for any unit whose
// FireThrough is this turn.
foreach(var u in Units){if(u.Side==Side){u.OnElectric=false;u.ElectricRoot=false;}if(u.FireThrough==Turn)u.FirePercent=0;}
if(cosmicMatch)FinishCosmic();FinishSpellTurn();
Turn++;
StartSpellTurn();
TurnDraw=Draw(Side);
// An exhausted deck ends the turn with no income.
if(DeckExhausted){ManaGained=0;return true;}
// Burns due on the new turn or later fire now over a copy of the units, and units killed earlier
// in the loop are skipped. The burn fields are cleared before damage is dealt.
foreach(var burning in Units.Where(u=>u.BurnDue>=Turn).ToArray())if(Units.Contains(burning)){
var u=burning;var source=u.BurnSource;
int amount=u.BurnDamage;u.BurnDue=u.BurnDamage=0;u.BurnSource=null;
var helper=Interceptor(u);
// An interceptor takes half the burn, rounded down: 25 damage splits as 12 to the helper and 13 to
// the unit.
int helpAmount=helper==null?0:amount/2;
Damage(u,amount-helpAmount,ref u,ref source);
if(helpAmount>0&&Units.Contains(helper))Damage(helper,helpAmount,ref u,ref source);
}
RefreshTraits(0);RefreshTraits(1);
if(cosmicMatch)StartCosmic();
if(Winner>=0){ManaGained=0;return true;}
int manaBeforeEffects=Mana[Side];
ElementDraw();
// Three Water units lift the usual cap of 10. Legacy income is Turn-1, capped at 3.
int cap=TraitCount(Side,"Water")>=3?int.MaxValue:10,income=LegacyIncome?Math.Min(3,Turn-1):BaseIncome(Turn);
Mana[Side]=Math.Min(cap,Mana[Side]+income);
// Each of the active side's Earth units adds one mana as long as nobody has won, and this mana is
// not capped.
foreach(var u in Units.Where(u=>u.Side==Side&&u.HasTrait("Earth")&&Winner<0)){Mana[Side]++;Events.Add(new BattleAction(ActionKind.Income,u,u.Tile,u.Tile,null,0,0,null,false,0,null,0,null,null,-1,false,null));}
foreach(var u in Units.Where(u=>u.Side==Side).ToArray())if(Units.Contains(u)){
StartTile(u);if(!Units.Contains(u))continue;
if(TraitCount(Side,"Water")>=7)ElementHeal(u,u,25,false);
// Water income is capped, and the visual plays only when mana was below the cap.
if(WaterIncome(u)){if(Mana[Side]<cap)VisualTile?.Invoke("Water",u,1);Mana[Side]=Math.Min(cap,Mana[Side]+1);}
u.WaterCrossed=false;if(Units.Contains(u)&&Winner<0)ElementTrigger(u,true);
}
RefreshTraits(0);RefreshTraits(1);
// Counts all mana gained from ElementDraw onward, so income and every bonus are included.
ManaGained=Mana[Side]-manaBeforeEffects;
return true;
}
/// <summary>
/// Manhattan distance between tile indices laid out row by row, Width tiles per row.
/// </summary>
public static int Distance(int a,int b)=>Math.Abs(a%Width-b%Width)+Math.Abs(a/Width-b/Width);
/// <summary>
/// Yields up to eight surrounding tiles, clipped to rows 0 to 6 and columns 0 to 13.
/// </summary>
public static IEnumerable<int>AdjacentTiles(int tile){
int x=tile%Width,y=tile/Width;
for(int yy=Math.Max(0,y-1);yy<=Math.Min(6,y+1);yy++)
for(int xx=Math.Max(0,x-1);xx<=Math.Min(13,x+1);xx++)
if(xx!=x||yy!=y)yield return yy*Width+xx;
}
/// <summary>
/// Yields orthogonal neighbours in a fixed order: forward first (+x for side 0, -x for side 1),
/// then the next row, the previous row, and backward last.
/// </summary>
public static IEnumerable<int>OrthogonalNeighbours(int tile,int side){
int x=tile%Width,forward=side==0?1:-1;if(x+forward>=0&&x+forward<Width)yield return tile+forward;
if(tile+Width<Area)yield return tile+Width;if(tile>=Width)yield return tile-Width;
if(x-forward>=0&&x-forward<Width)yield return tile-forward;
}
/// <summary>
/// Walks the tiles a straight line crosses, leaving out from and including to; when d is 0 it steps
/// diagonally. From (0,0) to (2,1) it yields (1,0), (1,1) and (2,1).
/// </summary>
static IEnumerable<int>ShotPath(int from,int to){
int x=from%Width,y=from/Width,dx=to%Width-x,dy=to/Width-y,nx=Math.Abs(dx),ny=Math.Abs(dy),ix=0,iy=0;
while(ix<nx||iy<ny){
int d=(2*ix+1)*ny-(2*iy+1)*nx;if(d<=0){x+=Math.Sign(dx);ix++;}if(d>=0){y+=Math.Sign(dy);iy++;}yield return y*Width+x;
}
}
Fighter Target(Fighter u){
// A Repair unit picks the first damaged, non-immune ally in range, in Units order.
if(u.Card.ability=="Repair")return Units.FirstOrDefault(v=>!v.Immune&&v!=u&&v.Side==u.Side&&v.HP<v.MaxHP&&Distance(u.Tile,v.Tile)<=u.Range);
bool far=u.Card.ability=="FarShot";
// Picks the nearest enemy in range, or the farthest for FarShot, breaking ties by lower HP and
// then lower Id.
var found=Units.Where(v=>v.Side!=u.Side&&Distance(u.Tile,v.Tile)<=u.Range).OrderBy(v=>(far?-1:1)*Distance(u.Tile,v.Tile)).ThenBy(v=>v.HP).ThenBy(v=>v.Id).FirstOrDefault();
// A FarShot's shot stops at the first enemy on its path, which may be nearer than the one chosen;
// allies along the way are passed over.
return far&&found!=null?ShotPath(u.Tile,found.Tile).Select(At).First(v=>v!=null&&v.Side!=u.Side):found;
}
}
}
