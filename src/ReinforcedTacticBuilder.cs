/*
 * Picks a card from the hand of the side to move and a tile to play it on. Tactician.Choose sends
 * any battle with a non-negative StrategyLevel to Strategist.Choose. Otherwise it uses the
 * practice logic: a random legal play for side 1 on Easy, and otherwise a one-step greedy score
 * that Hard extends with danger and follow-up terms. Strategist scores each affordable card on all
 * 98 tiles and keeps the best tile per card. It then searches short sequences of those plays
 * within the mana budget and returns only the first play of the best sequence. DeployBest passes
 * that choice straight to Battle.Play.
 */
using System; using System.Linq; using System.Collections.Generic; using System.IO.Compression; using System.Text; using UnityEngine;
using B = Valrerex.Battle; using C = Valrerex.Card; using F = Valrerex.Fighter;
namespace Valrerex {
internal static class Strategist {
/// <summary>
/// Threat rates a fighter's worth as a target. For example, Attack 20, HP 100 and range 1, on a
/// card that is neither unique nor a healer, gives 5+11+12+2 = 30.
/// </summary>
static int D(int a,int b)=>B.Distance(a,b); static double Threat(F f)=>5+f.Attack*.55+Math.Min(150,f.HP)*.12+f.Card.range*2+(f.Card.unique?6:0)+(f.Card.healingInsteadOfAttack?7:0);
/// <summary>
/// Counts only the damage the target can absorb, at .37 per point, and adds 65% of its Threat when
/// the hit is lethal. For example, 20 damage on 15 HP gives 5.55 plus the kill bonus.
/// </summary>
static double Hit(F f,int n)=>n<=0?0:Math.Min(n,f.HP)*.37+(n>=f.HP?Threat(f)*.65:0);
/// <summary>
/// The count of same-named cards includes c itself when c is in hand, so a lone copy already loses
/// 2.
/// </summary>
internal static double Keep(B b,C c)=>c.cost+(c.unique?6:0)+(c.IsSpell?3:5)+((c.name=="Death Sentence"||c.name=="Mind Control")?7:0)-b.Hands[b.Side].Count(x=>x.name==c.name)*2;
/// <summary>
/// Healers add nothing. Foes already in range of t count their full Attack, and foes that need one
/// move to reach it count 42%.
/// </summary>
static double Danger(F[] foes,int t)=>foes.Sum(f=>f.Card.healingInsteadOfAttack?0:D(f.Tile,t)<=f.Card.range?f.Attack:D(f.Tile,t)<=f.Card.range+f.Card.move?f.Attack*.42:0);
/// <summary>
/// u is the fighter on the tile and may be null. free is the mana left after paying for this card.
/// Healing is worth .48 per point actually restored, plus a protection term capped at 12 for
/// endangered allies. Unlisted names and failed conditions score 0.
/// </summary>
static double Spell(B b,C c,int t,F u,F[] foes,F[] own,bool[] gain,int free){int level=b.StrategyLevel;var hand=b.Hands[b.Side];int missing=u==null?0:Math.Max(0,u.MaxHP-u.HP);bool ally=u!=null&&u.Side==b.Side;bool canDraw=b.DeckCount(b.Side)>1&&hand.Count<=8;bool inReach=ally&&foes.Any(x=>D(t,x.Tile)<=u.Card.range+u.Card.move);double value=u==null?0:Threat(u),protect=ally?Math.Min(12,Danger(foes,t)*.22):0;double heal(int n)=>missing==0?0:Math.Min(n,missing)*.48+protect+value*.07;switch(c.name){case"Potion of Life":return heal(30);case"Renewed Hope":return b.DeckCount(b.Side)>1&&missing!=0?heal(50)+(canDraw?4:0):0;case"Healing Rain":return free<=0?0:heal(10*free);case"Protective Ward":case"Potion of Fortitude":case"Crystal Infusion":return ally?4+protect+value*.17:0;case"Expanding Dominion":return Battle.AdjacentTiles(t).Count(x=>gain[x])*4;case"Shifting Borders":case"Unbreakable Earth":return Math.Min(7,gain.Count(x=>x))*3;case"Territorial Collapse":return Math.Min(15,gain.Count(x=>x))*3;case"Rockets":return foes.Sum(x=>Hit(x,20));case"Void Needles":return foes.Length==0?0:foes.Average(x=>Hit(x,20))*Math.Min(3,foes.Length);case"Bomb":{var area=Battle.AdjacentTiles(t).Append(t).ToArray();var victims=foes.Where(x=>area.Contains(x.Tile)).ToArray();return area.Count(x=>gain[x]&&b.At(x)==null)*3+victims.Sum(x=>Hit(x,50/victims.Length));}case"Chain Lightning":return Hit(u,30)+foes.Where(x=>x!=u).OrderBy(x=>D(t,x.Tile)).Take(3).Sum(x=>Hit(x,10));case"Easy Prey":case"Inferno Strike":return Hit(u,40);case"Arcane Overload":return Hit(u,free*10);case"Quantum Spark":return Hit(u,5);case"Death Sentence":case"Cosmic Execution":return ally?0:value-(level>=3?10:1);case"Mind Control":return ally?0:value*1.65-7;case"Banishment":return ally?0:value*.45+u.Card.cost-5;case"Curse of Weakness":return !ally&&u.CurseUntil<b.Turn&&u.Attack>0?Math.Min(30,u.Attack)*.6:0;case"Potion of Fury":return inReach&&u.FuryUntil<b.Turn&&!u.Card.healingInsteadOfAttack?14+u.Card.range:0;case"Titan’s Blessing":case"Against All Odds":return !ally||u.Card.healingInsteadOfAttack?0:15+protect+u.Card.range*2;case"Vanguard Blessing":case"Mage Blessing":case"Marksman Blessing":case"Brawler Blessing":string trait=c.name.Split(' ')[0];return ally&&!u.HasTrait(trait)&&b.TraitCount(b.Side,trait)>0?Math.Min(20,b.TraitCount(b.Side,trait)*5)+value*.06:0;case"Mana Efficiency":return hand.Where(x=>x!=c&&b.HandCost(b.Side,x)>0).Sum(x=>b.HandCost(b.Side,x)==free+1?12:3);case"Potion of Clarity":return canDraw?5:0;case"Spell Reflection":return b.HasMirror?0:9;case"Resurrection":return b.CanRecover?13:0;case"Nuke":return foes.Sum(Threat)-own.Sum(Threat);case"Second Chance":return hand.Count<=8?12:0;default:return 0;}}
/// <summary>
/// gain and free are computed once for all 98 tiles. free holds every tile not owned by the side to
/// move.
/// </summary>
internal static bool Choose(B b,out int index,out int tile,bool unitsOnly=false){tile=index=-1;int side=b.Side,level=b.StrategyLevel,mana=b.Mana[side];var hand=b.Hands[side];var own=b.Units.Where(f=>f.Side==side).ToArray();var foes=b.Units.Where(f=>f.Side!=side).ToArray();var all=Enumerable.Range(0,Battle.Area).ToArray();var gain=all.Select(b.CanGain).ToArray();var free=all.Where(t=>b.Owner[t]!=side).ToArray();var options=new List<Option>();
// From level 3, each other Mana Efficiency in hand counts as one extra mana, since it could be
// played first to cheapen this card.
for(int i=0;i<hand.Count;i++){C c=hand[i];int cost=b.HandCost(side,c);int me=level>=3?hand.Count(x=>x.name=="Mana Efficiency"&&x!=c):0;
if(cost>mana+me||unitsOnly&&c.IsSpell)continue;var best=new Option{index=i,cost=cost,tile=-1};
// kindred counts distinct other card names on the board that share this card's trait, so
// duplicates of one name add only once.
var kindred=own.Where(f=>f.HasTrait(c.trait)&&f.Card.name!=c.name).Select(f=>f.Card.name).Distinct().Count();
bool firstCopy=!own.Any(f=>f.Card.name==c.name);
for(int t=0;t<Battle.Area;t++){if(!b.CanAffordAndPlay(i,t,mana+me))continue;double s;
 if(c.IsSpell)s=Spell(b,c,t,b.At(t),foes,own,gain,mana-cost);
 else{int nearestFree=free.Length==0?0:free.Min(x=>D(t,x));double incoming=Danger(foes,t);double reachTarget=foes.Where(f=>D(t,f.Tile)<=c.range).Select(f=>Hit(f,c.attack)).DefaultIfEmpty(0).Max();
 // For example, a card with attack 20, hp 30, range 1, move 1 and cost 3, with no foes near and a
 // free tile 2 away, scores 12+8.6+3.6+1+1+3-3.2 = 26.
 s=12+c.attack*.43+c.hp*.12+c.range+c.move+c.cost-Math.Min(8,nearestFree*1.6)+reachTarget*(.15+level*.1)-Math.Min(c.hp,incoming)*(.04+level*.035);if(incoming>=c.hp&&level>=3)s-=8;
 if(c.healingInsteadOfAttack)s+=own.Count(x=>x.HP<x.MaxHP&&D(x.Tile,t)<=c.range)*5;
 if(level>=2&&firstCopy&&kindred>0)s+=3+Math.Min(10,kindred*2);
 // The +10 applies only when one more of the trait raises the Vanguard or Brawler bonus
 // percentage.
 if(level>=4&&firstCopy&&(c.trait=="Vanguard"&&B.VanguardPercent(kindred+1)>B.VanguardPercent(kindred)||c.trait=="Brawler"&&B.BrawlerPercent(kindred+1)>B.BrawlerPercent(kindred)))s+=10;
 if(level>=3&&firstCopy&&c.trait!="")s+=Math.Min(5,b.FamilySize(side,c.trait))*.55;if(level>=3&&c.trait=="Quantum"&&gain[t])s+=5;if(level>=3&&c.trait=="Titanforge"&&firstCopy)s+=kindred*6;
 // Traits need 3 units for the elemental, Mage and Swarm groups and 2 otherwise. A card that
 // completes a threshold adds 18. Five or more traits at threshold add 500, which outweighs every
 // other term.
 if(level>=4&&firstCopy&&(c.ability=="Mastermind"||own.Any(f=>f.Card.ability=="Mastermind"))){int ready=0;foreach(string tr in new[]{"Vanguard","Brawler","Support","Siege","Marksman","Mage","Earth","Electric","Fire","Water","Swarm"}){int req=tr=="Mage"||tr=="Swarm"||tr=="Earth"||tr=="Electric"||tr=="Fire"||tr=="Water"?3:2;int have=b.TraitCount(side,tr);if(c.HasTrait(tr)&&have==req-1)s+=18;if(have+(c.HasTrait(tr)?1:0)>=req)ready++;}if(ready>=5)s+=500;}
 if(level>=5){double exposure=Math.Max(0,incoming-reachTarget*.35);s-=Math.Min(c.hp,exposure)*.14;if(c.range>1&&reachTarget>0&&incoming==0)s+=5;if(b.Turn>=35&&gain[t]&&c.trait=="Quantum")s+=12;}}
 // Only level 6 applies these multipliers, and only to scores already positive. Territory spells
 // score 0.56 before turn 23 and 4 times from turn 38.
 if(level==6&&s>0){bool endgame=b.Turn>=38;if(c.IsSpell){if(c.name=="Bomb"||c.name=="Expanding Dominion"||c.name=="Shifting Borders"||c.name=="Territorial Collapse")s*=endgame?4:(b.Turn<23?.56:1);if(c.name=="Mind Control")s*=1.55;if(c.name=="Death Sentence"||c.name=="Cosmic Execution")s+=b.At(t).Attack*.45;if(c.name=="Spell Reflection"&&own.Length==0)s*=.25;}
 else{if(c.ability=="Income"||c.name=="Water Elemental")s+=endgame?0:24;if(c.range>=3)s+=c.attack*.32+3;if(c.name=="Bastion")s+=own.Count(x=>D(x.Tile,t)<=2)*4;if(c.name=="Control Cannon"||c.name=="360° Control Cannon")s+=14;
  // Walks forward along the card's own 14-tile row, up to its move, stopping at the row edge or at
  // an occupied tile. Each gainable tile it passes adds 5, or 14 in the endgame.
  if(c.move>0&&free.Length!=0){int step=side==0?1:-1,after=0;for(int k=1;k<=c.move;k++){int ahead=t+k*step;if(ahead<0||ahead>=Battle.Area||ahead/Battle.Width!=t/Battle.Width||b.At(ahead)!=null)break;if(gain[ahead])after++;}s+=after*(endgame?14:5);}}}
 // Below level 2 each score is scaled by a random factor: 0.65 to 1.4 at level 0, and 0.65 to 0.97
 // at level 1.
 if(s<=0)continue;if(level<2)s*=.65+b.DecisionRandom.NextDouble()*(level==0?.75:.32);if(s>best.score){best.score=s;best.tile=t;}
 // A global spell does the same thing on any tile, so only the first playable tile is scored.
 if(c.spellTarget=="global"&&c.IsSpell)break;}
 if(best.tile>=0)options.Add(best);} 
int depth=level<2?1:level==2?2:level==3?3:level==4?4:level==5?5:6;
// used is shared by every level of the recursion and is reset after each trial. budget limits how
// many deeper expansions are made.
bool[] used=new bool[hand.Count]; int budget=1800;
// Best returns the highest value of any sequence of at most steps plays. It reports the first play
// of that sequence through first.
double Best(int left,int discount,int steps,bool root,out Option first){first=default;double best=0;
foreach(var o in options){if(used[o.index])continue;var c=hand[o.index];int cost=Math.Max(0,o.cost-discount);if(cost>left||!root&&c.unique&&options.Any(x=>used[x.index]&&hand[x.index].name==c.name))continue;
 // Later plays may not repeat a unique card name. Non-global spells may not stack on one tile, and
 // the same spell may not be played twice, except Mana Efficiency.
 if(!root&&options.Any(x=>used[x.index]&&((c.IsSpell&&hand[x.index].IsSpell&&o.tile==x.tile&&c.spellTarget!="global")||(c.IsSpell&&c.name==hand[x.index].name&&c.name!="Mana Efficiency"))))continue;
 // Mana Efficiency is only worth playing if some unused card still costs more than the current
 // discount. Each such card adds 2.
 double v=o.score;if(c.name=="Mana Efficiency"&&level>=3){int later=0;for(int j=0;j<hand.Count;j++)if(!used[j]&&j!=o.index&&b.HandCost(side,hand[j])>discount)later++;if(later==0)continue;v+=later*2;}
 if(level>=3&&!c.IsSpell&&options.Any(x=>used[x.index]&&hand[x.index].trait==c.trait&&hand[x.index].name!=c.name))v+=5;
 // Each root option gets a fresh budget of 380 expansions. Later plays count 94% of their value,
 // and Arcane Overload always ends the sequence.
 if(root)budget=380; if(steps>1&&budget-->0&&c.name!="Arcane Overload"){used[o.index]=true;v+=.94*Best(left-cost,discount+(c.name=="Mana Efficiency"?1:0),steps-1,false,out _);used[o.index]=false;}
 if(v>best){best=v;first=o;}}return best;}
 // The first play is checked again with CanPlay because the search allowed for discounts the real
 // mana may not cover yet.
 if(Best(mana,0,depth,true,out var first)<=0||!b.CanPlay(first.index,first.tile))return false;index=first.index;tile=first.tile;return true;}
private struct Option{internal int index;internal int tile;internal int cost;internal double score;}
}
public static class Tactician {
 static readonly string[] easyCards={"Villager","Farmhand","Militia Recruit","Recruit","Guardsman","Razorback","Archer","Apprentice","Soldier","Pebble Pup","Street Fighter","Muddle","Potion of Life","Pip the Messenger"};
 static readonly string[] hardCards={"Recruit","Soldier","Shieldbearer","Bastion","Pebble Pup","Crystal Stag","Granite Guard","Grove Sentinel","Rootling","Militia Recruit","Potion of Life","Bomb","Death Sentence","Aurelius the Warden"};
 /// <summary>
 /// ToDictionary throws on duplicate roster names and the indexer throws on a name missing from the
 /// roster. Unique cards go in once and the rest three times, and the total must be exactly 40.
 /// </summary>
 internal static Card[] PracticeCards(Card[] roster,PracticeDifficulty difficulty){var lookup=roster.ToDictionary(c=>c.name);var cards=(difficulty==PracticeDifficulty.Easy?easyCards:hardCards).SelectMany(name=>Enumerable.Repeat(lookup[name],lookup[name].unique?1:3)).ToArray();if(cards.Length!=40)throw new InvalidOperationException("Practice opponent deck must contain 40 cards.");return cards;}
 /// <summary>
 /// Reservoir sampling: each card keeps a uniformly random legal tile, and then a uniformly random
 /// playable card is picked among the cards.
 /// </summary>
 static bool ChooseEasy(Battle b,out int index,out int tile){index=-1;tile=-1;int seen=0;for(int i=0;i<b.Hands[b.Side].Count;i++){int mine=0,chosen=-1;for(int t=0;t<Battle.Area;t++)if(b.CanPlay(i,t)&&b.DecisionRandom.Next(++mine)==0)chosen=t;if(chosen>=0&&b.DecisionRandom.Next(++seen)==0){index=i;tile=chosen;}}return index>=0;}
 /// <summary>
 /// Foes in range count their full Attack and foes one move away count 25%. Up to the card's hp of
 /// that threat costs .22 per point, plus 12 more if the threat could kill it.
 /// </summary>
 static float HardPosition(Battle b,Card c,int tile){float threat=0;foreach(var f in b.Units)if(f.Side!=b.Side&&f.Attack>0){int d=Battle.Distance(tile,f.Tile);if(d<=f.Card.range)threat+=f.Attack;else if(d<=f.Card.range+f.Card.move)threat+=f.Attack*.25f;}return -Math.Min(c.hp,threat)*.22f-(threat>=c.hp?12:0);}
 public static bool DeployBest(Battle b){return Choose(b,out int i,out int t)&&b.Play(i,t,null);}
 public static bool Choose(Battle b,out int bestCard,out int bestTile){if(b.StrategyLevel>=0)return Strategist.Choose(b,out bestCard,out bestTile);if(b.Side==1&&b.Difficulty==PracticeDifficulty.Easy)return ChooseEasy(b,out bestCard,out bestTile);
 bool hard=b.Side==1&&b.Difficulty==PracticeDifficulty.Hard;bestCard=bestTile=-1;float best=float.NegativeInfinity;
 // setup marks a first copy that raises the Vanguard or Brawler percentage, or a Brawler joining
 // exactly five others.
 for(int i=0;i<b.Hands[b.Side].Count;i++){var c=b.Hands[b.Side][i];int sameTraitCount=b.TraitCount(b.Side,c.trait);bool first=!b.Units.Any(u=>u.Side==b.Side&&u.Card.name==c.name);bool setup=first&&(c.trait=="Vanguard"&&Battle.VanguardPercent(sameTraitCount+1)>Battle.VanguardPercent(sameTraitCount)||c.trait=="Brawler"&&(Battle.BrawlerPercent(sameTraitCount+1)>Battle.BrawlerPercent(sameTraitCount)||sameTraitCount==5));
 // On Hard, each card gains 1.5 times the cost of the dearest other card that would still be
 // affordable after playing it. First Earth units also gain a bonus when they move toward three.
 float follow=0;if(hard){int n=b.Mana[b.Side]-b.HandCost(b.Side,c),cheapestSpare=0;for(int j=0;j<b.Hands[b.Side].Count;j++)if(j!=i){int cost=b.HandCost(b.Side,b.Hands[b.Side][j]);if(cost<=n)cheapestSpare=Math.Max(cheapestSpare,cost);}follow=cheapestSpare*1.5f;if(first&&c.trait=="Earth"&&sameTraitCount<3)follow+=sameTraitCount==2?18:5;}
 for(int tile=0;tile<Battle.Area;tile++)if(b.CanPlay(i,tile)){int nearestFree=Enumerable.Range(0,Battle.Area).Where(t=>b.Owner[t]!=b.Side).Select(t=>Battle.Distance(tile,t)).DefaultIfEmpty(0).Min();var targets=b.Units.Where(u=>Battle.Distance(tile,u.Tile)<=c.range).ToList();
   float s=(setup?7:0)+c.attack*.7f+c.hp*.12f+c.move-nearestFree*2-Math.Abs(tile/Battle.Width-3)*.15f;foreach(var f in targets){if(f.Side==b.Side)s+=.4f;else s+=(f.HP<=c.attack?9:2)-(f.Attack>=c.hp?4:0);}
   // Spells replace the unit score entirely. Unit-targeted spells on foes, and spells scoring 0 or
   // less, are skipped.
   if(c.IsSpell){var t=b.At(tile);s=8+c.cost+(t==null?0:t.Side==b.Side?(t.MaxHP-t.HP)*.15f:Math.Min(50,t.Attack)*.25f);if(c.name=="Nuke")s=8*(b.Units.Count(v=>v.Side!=b.Side)-b.Units.Count(v=>v.Side==b.Side));if(c.name=="Blood Offering"&&t!=null)s=10-t.Attack*.4f;if(c.name=="Bomb")s=2+12*b.Units.Count(v=>v.Side!=b.Side&&Math.Abs(v.Tile%Battle.Width-tile%Battle.Width)<=1&&Math.Abs(v.Tile/Battle.Width-tile/Battle.Width)<=1);if(c.spellTarget=="unit"&&t.Side!=b.Side||s<=0)continue;}
   // Hard adds position danger for units and rescores Death Sentence and Potion of Life, skipping
   // weak targets.
   if(hard){if(!c.IsSpell)s+=HardPosition(b,c,tile);else{if(c.name=="Death Sentence"){var target=b.At(tile);s=target.Attack*.75f+target.HP*.3f-5f;if(s<=0)continue;}else if(c.name=="Potion of Life"){var target=b.At(tile);s=Math.Min(30,target.MaxHP-target.HP)*.8f;if(s<4)continue;}}s+=follow;}
   if(s>best){best=s;bestTile=tile;bestCard=i;}}}
 return bestCard>=0;}}
}
