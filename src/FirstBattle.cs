/*
 * Scripts the guided first match as an ordered list of steps plus a scripted opponent. Each step
 * either shows a lesson, requires a named card on a tile, or requires ending the turn. The index
 * field points at the current step. Reading, CanEnd, Wants and Needed tell callers what the player
 * may do, and Continue advances only past lessons. StartAt jumps to a chapter by replaying every
 * earlier Play and End step against a Battle. Chapters are derived from the index, except chapter
 * 1, the tour, which is flagged by tour.
 */
using System;

namespace Valrerex
{
    // A fixed guided match.
    internal sealed class FirstBattle
    {
        /// <summary>
        /// Learn steps are read and dismissed, Play steps wait for a named card, and End steps wait
        /// for the turn to end.
        /// </summary>
        internal enum Kind{Learn,Play,End}
        internal sealed class Step
        {
            internal readonly Kind kind;
            internal readonly string title,body,card,illustration;
            internal readonly int tile;
            /// <summary>
            /// A tile of -1 means the step names no target tile.
            /// </summary>
            internal Step(Kind k,string t,string b,string c=null,int at=-1,string picture=null)
            {kind=k;title=t;body=b;card=c;tile=at;illustration=picture;}
        }
        /// <summary>
        /// Order matters: StartAt replays this list in sequence, and the chapter starts are found
        /// by searching it. Inserting or reordering steps shifts both.
        /// </summary>
        internal static readonly Step[]Steps={
 Learn("Welcome to the battlefield","Your blue tiles are your territory. When one of your units steps onto a red tile, it turns blue. The bar above shows how much each side owns. Each side starts with half the battlefield.","board"),
 Learn("Taking turns","You play first here. In a regular match a coin toss decides who starts. Each time either player finishes, the turn counter goes up by 1. We count tiles after turn 10 today.","turns"),
 Learn("Your deck","You bring a deck of 40 cards to each battle. You start with 5 in your hand and draw 1 on each new turn. If you need to draw and your deck is empty, you lose.","deck"),
 Learn("Your hand","The cards along the bottom are your hand. Hover over any card to take a closer look.","hand"),
 Learn("Room for 8","You can hold more than 8 cards during your turn. If you end your turn with extras, you\u2019ll choose which cards to discard until you\u2019re back down to 8.","handLimit"),
 Learn("Your first move","Playing a unit is called deploying. Click Recruit in your hand, then click the blue tile outlined in gold. That puts him close to red territory.","deploy"),
 Play("Recruit",48,"Click the gold tile to place Recruit. Normally you can choose any empty blue tile."),
 Learn("Save your mana","You started with 5 mana and spent 2 on Recruit. That leaves you 3. You can play as many cards as you can afford, but let\u2019s save that mana for Soldier.","bank"),
 Learn("End Turn","Click End Turn when you\u2019re ready. Usually, your units move and attack before Red plays. Turn 1 is special. Whoever goes first gets no extra mana, movement, or attacks that turn.","end"),
 End("Click End Turn. Watch where Red places its first unit."),
 Learn("Your next turn","It\u2019s your turn again! You gained 2 mana. You\u2019ll earn more per turn as the battle goes on. You can normally save up to 10. Hover over your mana to see what\u2019s coming next.","income"),
 Learn("Build a team","Recruit and Soldier are both Vanguards. Most traits need different units to unlock their bonus. Let\u2019s play Soldier and see what happens.","pair"),
 Play("Soldier",34,"Place Soldier beside Recruit. Together they unlock a Vanguard bonus."),
 Learn("Vanguard is active","With two different Vanguards in play, each gets 10% more maximum health. Recruit went from 30 to 33! Your traits are on the left. Your opponent\u2019s are on the right.","trait"),
 End("Click End Turn. Watch your front line move, claim land and fight."),
 Learn("Hold the line","Recruit has 19 health left, but he\u2019s still holding his tile. As long as he\u2019s alive and standing there, he protects it from capture.","clash"),
 Learn("Bring support","Healer follows allies and restores health instead of attacking. Place her behind Recruit. She can move up to 2 tiles and heal a wounded ally within 2 steps.","heal"),
 Play("Healer",47,"Place Healer behind your front line so she can reach the wounded Recruit."),
 End("End your turn to see how support units help your front line."),
 Learn("Attack from safety","Archer can hit enemies up to 3 tiles away. Count across and up or down. One diagonal counts as 2 tiles. Let\u2019s put him behind your front line so he can shoot from a distance.","range"),
 Play("Archer",33,"Deploy Archer behind your front line. The outlined area shows reach from that spot before movement."),
 End("End your turn and watch Archer move into range and fire."),
 Learn("Make a plan","It\u2019s turn 9 of 10. You each have one turn left, and you\u2019re just ahead with 52% of the battlefield. Expanding Dominion can help you claim several tiles at once.","score"),
 Learn("Find more mana","Expanding Dominion costs 4 mana, and you only have 3. Look through your hand for a spell that gives you more mana. Click Show Hint if you get stuck.","puzzle"),
 Play("Recycling",-1,"Pick another card to give up, then click Play Card."),
 Learn("A card for mana","Recycling costs no mana, but you have to discard a card. You gave up Shieldbearer and gained 2 mana. Now you can afford Expanding Dominion.","trade"),
 Learn("Choose a target","Let\u2019s play Expanding Dominion on Soldier. You\u2019ll claim the empty tiles around him, including the corners. Enemy units keep the tiles they\u2019re standing on.","area"),
 Play("Expanding Dominion",63,"Click Soldier to cast immediately. Gold marks tiles you can claim. Red units keep theirs."),
 Learn("Count your new tiles","Those two open red tiles just turned blue! You\u2019ve got 1 mana left. Let\u2019s use it to help Recruit deal more damage.","gain"),
 Learn("A temporary boost","Potion of Fury gives a unit 30 extra attack until your next turn. Play it on Recruit to bring his attack from 4 to 34.","fury"),
 Play("Potion of Fury",49,"Click your Recruit to raise his attack from 4 to 34 for the last fight."),
 Learn("The final count","Let\u2019s end your turn. Red gets one last turn, then whoever holds more territory wins. If it\u2019s a tie, you each get another turn. In a regular battle, we check after turn 40.","score"),
 End("End your turn. Red gets the last move, then we count the tiles.")};
        static Step Learn(string title,string body,string picture)=>new(Kind.Learn,title,body,null,-1,picture);
        /// <summary>
        /// A Play step reuses the card name as its title and keeps the hint as its body.
        /// </summary>
        static Step Play(string card,int tile,string hint)=>new(Kind.Play,card,hint,card,tile,null);
        static Step End(string hint)=>new(Kind.End,"End your turn",hint,null,-1,null);

        /// <summary>
        /// Entry 0 is blank so that chapter numbers 1 to 5 index directly.
        /// </summary>
        static readonly string[] chapters={"","Know Your Cards","The Battlefield","Lead Your Army","Turn the Tide","Victory"};
        /// <summary>
        /// Declared after Steps, so the searches run on a filled array. Chapters 1 and 2 both start
        /// at 0. The last two starts are found by title because the score illustration appears on
        /// two steps.
        /// </summary>
        static readonly int[] starts={0,0,0,Array.FindIndex(Steps,s=>s.illustration=="pair"),Array.FindIndex(Steps,s=>s.title=="Make a plan"),Array.FindIndex(Steps,s=>s.title=="The final count")};
        internal static string ChapterName(int n)=>chapters[n];
        /// <summary>
        /// Outside the tour, any index before the Build a team step counts as chapter 2. So a
        /// non-tour run at index 0 reports chapter 2.
        /// </summary>
        internal int Chapter=>tour?1:index>=starts[5]?5:index>=starts[4]?4:index>=starts[3]?3:2;
        internal string ChapterTitle=>chapters[Chapter];
        /// <summary>
        /// Expects a battle in the scripted opening state, with index at the first step not yet
        /// applied. Learn steps are simply stepped over.
        /// </summary>
        internal void StartAt(Battle b,int chapter)
        {
            // Chapter 1 sets tour, and because starts[1] is 0, nothing is replayed.
            tour=chapter==1;
            while(index<starts[chapter])
            {
                Step step=Steps[index++];
                if(step.kind==Kind.Play)
                {
                    int card=b.Hands[0].FindIndex(c=>c.name==step.card);
                    // Recycling's extra cost is paid with Shieldbearer, matching the lesson that
                    // follows it.
                    int[] payments=step.card=="Recycling"?new[]{b.Hands[0].FindIndex(c=>c.name=="Shieldbearer")}:Array.Empty<int>();
                    // Spells go through Cast, with Recycling's missing tile replaced by 49. Units
                    // go through Play. A rejected step throws instead of continuing out of step
                    // with the script.
                    if(!(b.Hands[0][card].IsSpell?b.Cast(card,step.tile<0?49:step.tile,-1,payments):b.Play(card,step.tile,null)))throw new InvalidOperationException("Tutorial checkpoint "+step.card);
                }
                else if(step.kind==Kind.End)
                {
                    if(!b.EndTurn())throw new InvalidOperationException("Tutorial turn");
                    // Opponent plays at most one card per turn, because a second call finds the
                    // scripted tile occupied and returns false, which ends the loop.
                    while(Opponent(b)){}
                    if(!b.EndTurn())throw new InvalidOperationException("Tutorial reply");
                }
            }
            // Discards every event the replay added to b.Events.
            b.Events.Clear();
        }
        internal Step Current=>index>=Steps.Length?null:Steps[index];
        internal bool Reading=>tour||Current?.kind==Kind.Learn;internal bool CanEnd=>!tour&&Current?.kind==Kind.End;
        internal bool Wants(string name)=>!tour&&Current?.kind==Kind.Play&&Current.card==name;
        /// <summary>
        /// Returns the card the player should pick next. That is Shieldbearer while Recycling is
        /// chosen without a payment, and the step's card while d.Selected is negative. Otherwise,
        /// and outside Play steps, it returns null.
        /// </summary>
        internal string Needed(BattleDirector d){if(Current?.kind!=Kind.Play)return null;if(d.SelectedSpell?.name=="Recycling"&&d.SpellPayments.Count==0)return"Shieldbearer";return d.Selected<0?Current.card:null;}
        /// <summary>
        /// Only lessons advance here; this method never moves past Play and End steps.
        /// </summary>
        internal void Continue(){if(!tour&&Current?.kind==Kind.Learn)index++;}
        /// <summary>
        /// A new FirstBattle starts in tour mode, where Reading stays true and CanEnd and Wants
        /// stay false, until StartAt picks a later chapter.
        /// </summary>
        internal bool tour=true;
        internal int index,lesson;internal bool showHint,review;
        public FirstBattle(){}
        internal int tilesBeforeSpell;
        /// <summary>
        /// Returns true only after placing a card. False means there is nothing to play, and a
        /// rejected scripted play throws.
        /// </summary>
        internal bool Opponent(Battle battle)
        {
            // Only turns 2, 4, 6 and 8 have a scripted play. Any other turn maps to tile -1 and
            // returns false.
            var move=battle.Turn switch{2=>("Recruit",51),4=>("Archer",53),
                6=>("Street Fighter",38),8=>("Soldier",65),_=>("",-1)};
            if(move.Item2<0||battle.At(move.Item2)!=null)return false;
            int card=battle.Hands[1].FindIndex(c=>c.name==move.Item1);
            if(card<0)return false;
            if(!battle.Play(card,move.Item2))throw new InvalidOperationException("Invalid guided opponent play");
            return true;
        }
    }
}
