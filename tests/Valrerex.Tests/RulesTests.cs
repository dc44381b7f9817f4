/*
 * Plays the game's rules engine, Battle, through targeted scenarios: whole practice matches driven
 * by Tactician, the guided first battle, spells with discard payments, reading a ranked snapshot,
 * opening exchanges and single-turn combat effects. Most tests build a seeded Battle, place
 * Fighters onto chosen tiles with Place, use AdvanceTo to reach a combat turn for the side they
 * need, then end one turn and inspect the battle's Events, unit stats and tile owners. Rosters are
 * loaded once per test class from the game's Resources.
 */
using System.Linq;
using UnityEngine;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class RulesTests
    {
        // The game reads its rosters this way (BattleDirector.Awake, PracticeOpening.CosmicCards).
        static Card[] Load(string name) => JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>(name).text).cards;
        /// <summary>
        /// Loaded once in a static field and shared by every test, so tests must not change the
        /// Card objects themselves.
        /// </summary>
        static readonly Card[] roster = Load("Roster");
        /// <summary>
        /// The base roster followed by the cosmic cards; Find uses Single, so a name appearing in
        /// both files would throw.
        /// </summary>
        static readonly Card[] everything = roster.Concat(Load("Cosmic")).ToArray();
        static Card Find(string name) => everything.Single(c => c.name == name);
        /// <summary>
        /// Places a unit directly on a tile, with no mana cost or hand card involved; the id 900
        /// plus the current unit count keeps each placed unit's id distinct within one battle.
        /// </summary>
        static Fighter Place(Battle b, string name, int side, int tile)
        {
            var unit = new Fighter(Find(name), side, tile, 900 + b.Units.Count);
            b.Units.Add(unit);
            return unit;
        }
        // Ends turns until the given side is to move on a turn with combat.
        static void AdvanceTo(Battle b, int side) { do Assert.True(b.EndTurn()); while (b.Turn < 2 || b.Side != side); b.Events.Clear(); }

        [Theory]
        [InlineData(PracticeDifficulty.Easy)]
        [InlineData(PracticeDifficulty.Normal)]
        [InlineData(PracticeDifficulty.Hard)]
        [InlineData(PracticeDifficulty.Hardcore)]
        public void PracticeBattlePlaysToWinner(PracticeDifficulty difficulty)
        {
            var b = new Battle(roster, 7, false, 0, null, difficulty);
            // As BattleDirector's TurnSequence: the tactician plays until it passes, then the turn
            // ends with its overflow discards.
            while (b.Winner < 0 && b.Turn < 200)
            {
                // The loop ends as soon as Choose finds no move, a play is refused, or a winner
                // appears.
                while (b.Winner < 0 && Tactician.Choose(b, out int index, out int tile) && b.Play(index, tile)) { }
                if (b.Winner < 0) Assert.True(b.EndTurn(b.Overflow()));
                b.Events.Clear();
            }
            Assert.InRange(b.Winner, 0, 1);
        }

        [Fact]
        public void GuidedFirstBattleAcceptsEveryStepAndItsLessonsHold()
        {
            var b = Battle.Guided(roster);
            var guide = new FirstBattle();
            guide.StartAt(b, 4);
            // "Make a plan": 52% of the battlefield, and 3 mana where Expanding Dominion needs 4.
            Assert.Equal(51, b.BlueTiles);
            Assert.Equal(3, b.Mana[0]);
            guide.StartAt(b, 5);
            // Recycling, then Expanding Dominion's two open red tiles, then Recruit's fury.
            Assert.Equal(53, b.BlueTiles);
            Assert.Equal(34, b.At(49).Attack);
            Assert.True(b.EndTurn());
            // Runs the guide's scripted opponent moves until it reports it has none left.
            while (guide.Opponent(b)) { }
            Assert.True(b.EndTurn());
            Assert.Equal(0, b.Winner);
        }

        [Fact]
        public void SpellTakesDiscardsAsPayment()
        {
            var b = new Battle(roster, 3);
            b.Hands[0].Clear();
            b.Hands[0].Add(Find("Recycling"));
            // With only the spell in hand there is no card to discard as its payment.
            Assert.Equal("Need 1 more card", b.HandRequirement(0));
            b.Hands[0].Add(Find("Shieldbearer"));
            int mana = b.Mana[0];
            Assert.False(b.Cast(0, 49, -1));
            // The extra argument 1 is the Shieldbearer's place in the hand; the cast then takes
            // both cards out of the hand and leaves 2 more mana.
            Assert.True(b.Cast(0, 49, -1, 1));
            Assert.Empty(b.Hands[0]);
            Assert.Equal(mana + 2, b.Mana[0]);
        }

        [Fact]
        public void RankedSnapshotIsReadFromTheLocalSeat()
        {
            // Seat 1 sees the board mirrored, as side 0.
            var room = new RankedRoom
            {
                seat = 1, turn = 5, winner = -1,
                tiles = Enumerable.Range(0, 98).Select(t => t % 14 < 7 ? 0 : 1).ToArray(),
                terrain = Enumerable.Range(0, 98).Select(t => t == 2 ? "Water" : t == 20 ? "Electric" : "").ToArray(),
                mana = new[] { 3, 7 }, deckCounts = new[] { 30, 28 }, spellCounts = new[] { 2, 5 },
                hand = new[] { new RankedHandCard { name = "Recruit", cost = 1 } },
            };
            var b = new Battle(roster, 0, false, room.first ^ room.seat);
            b.ReadRankedBoard(room, roster.ToDictionary(c => c.name));
            Assert.Equal(5, b.Turn);
            Assert.Equal(1, b.Owner[11]);
            Assert.Equal(0, b.Owner[2]);
            Assert.True(b.MarkedBy(1, 11, "Water"));
            Assert.True(b.MarkedBy(0, 21, "Electric"));
            Assert.Equal(7, b.Mana[0]);
            Assert.Equal(28, b.DeckCount(0));
            Assert.Equal(5, b.SpellCount(0));
            Assert.Equal(1, b.Hands[0].Single().cost);
            Assert.Equal(2, b.PrintedCost(b.Hands[0][0]));
            Assert.Empty(b.Hands[1]);
        }

        [Fact]
        public void OpeningCardsAreExchangedOnce()
        {
            var b = new Battle(roster, 21);
            var kept = b.Hands[0].Skip(2).ToArray();
            // Bits 0 and 1 exchange the first two cards, so the three cards from index 2 onward
            // are kept and come first in the new hand.
            b.ExchangeOpening(0b11, 0);
            Assert.Equal(5, b.Hands[0].Count);
            Assert.Equal(kept, b.Hands[0].Take(3));
            // Five cards in hand and 35 in the deck make 40.
            Assert.Equal(35, b.DeckCount(0));
            Assert.False(b.CanExchange);
            var hand = b.Hands[0].ToArray();
            // Even a mask with all five bits set is ignored once CanExchange is false.
            b.ExchangeOpening(0b11111, 0);
            Assert.Equal(hand, b.Hands[0]);
        }

        [Fact]
        public void BombClaimsTheOpenEnemyTilesOfItsBlast()
        {
            var b = new Battle(roster, 5);
            b.Hands[0].Add(Find("Bomb"));
            Assert.True(b.Cast(b.Hands[0].Count - 1, 50, -1));
            // The blast is the target tile plus its neighbours, and every one of them ends up
            // owned by side 0.
            Assert.All(Battle.AdjacentTiles(50).Append(50), t => Assert.Equal(0, b.Owner[t]));
        }

        [Fact]
        public void ConvergenceBuildsTheOpponentsWallsOnItsOwnSide()
        {
            // The opponent's deck is 40 Stone Walls, so anything Convergence builds from it is a
            // wall.
            var walls = Enumerable.Repeat(Find("Stone Wall"), 40).ToArray();
            var b = new Battle(everything, 11, false, 0, null, PracticeDifficulty.Normal, walls);
            b.Hands[0].Add(Find("Cosmic Convergence"));
            // Set straight to 10 so the cast does not depend on the mana the seed happens to give.
            b.Mana[0] = 10;
            Assert.True(b.Cast(b.Hands[0].Count - 1, 49, -1));
            var built = b.Units.Where(u => u.Side == 1).ToArray();
            // Each of the six side-1 units must stand on a tile side 1 owns and have a wall
            // partner.
            Assert.Equal(6, built.Length);
            Assert.All(built, u => { Assert.Equal(1, b.Owner[u.Tile]); Assert.NotNull(u.WallPartner); });
        }

        [Fact]
        public void LifeOnAUnitAboveThirtyHealthTakesNoTilesForSolara()
        {
            var b = new Battle(everything, 13);
            Place(b, "Solara, the Ascendant", 0, 30);
            var soldier = Place(b, "Soldier", 0, 44);
            // 35 is above the thirty-health threshold named in the test.
            soldier.HP = 35;
            b.Hands[0].Add(Find("Potion of Life"));
            int blue = b.BlueTiles;
            Assert.True(b.Cast(b.Hands[0].Count - 1, 44, -1));
            // Potion of Life raises maximum HP only, so HP did not rise.
            Assert.Equal(35, soldier.HP);
            Assert.Equal(blue, b.BlueTiles);
        }

        [Fact]
        public void FreezeLastsThroughTheNextTurn()
        {
            var b = new Battle(roster, 17);
            AdvanceTo(b, 0);
            Place(b, "Frostweaver", 0, 47);
            var soldier = Place(b, "Soldier", 1, 48);
            Assert.True(b.EndTurn());
            Assert.Contains(b.Events, e => e.Kind == ActionKind.Freeze && e.Actor == soldier);
            // FrozenThrough equals the turn that has just begun, so the soldier stays unable to
            // strike for that turn.
            Assert.Equal(b.Turn, soldier.FrozenThrough);
            Assert.True(soldier.CannotStrike);
        }

        [Fact]
        public void OnlyBarrageUnitsFireCannons()
        {
            var b = new Battle(roster, 19);
            AdvanceTo(b, 0);
            Place(b, "Recruit", 0, 30);
            var cannon = Place(b, "Control Cannon", 0, 44);
            Assert.True(b.EndTurn());
            var shots = b.Events.Where(e => e.Kind == ActionKind.CannonShot).ToArray();
            // Exactly three CannonShot events, all from the cannon; the Recruit placed beside it
            // produces none.
            Assert.Equal(3, shots.Length);
            Assert.All(shots, e => Assert.Same(cannon, e.Actor));
        }

        [Fact]
        public void AWallStruckOnBothPiecesShowsItsHealthAfterEveryHit()
        {
            var b = new Battle(roster, 23);
            AdvanceTo(b, 0);
            var wall = Place(b, "Stone Wall", 0, 48);
            var extension = Place(b, "Stone Wall", 0, 49);
            // The partners are linked by hand because Place only creates a single unit.
            wall.WallPartner = extension; extension.WallPartner = wall;
            Place(b, "Soldier", 1, 47);
            Place(b, "Soldier", 1, 50);
            Assert.True(b.EndTurn());
            var hits = b.Events.Where(e => e.Target == wall || e.Target == extension).ToArray();
            Assert.Contains(hits, e => e.Target == wall);
            Assert.Contains(hits, e => e.Target == extension);
            // Hits in one volley play together, so each carries the wall's one health after all of them.
            Assert.All(hits, e => Assert.Equal(wall.HP, e.Value));
        }

        [Fact]
        public void AChargeShovesTheLineBehindItsTargetOffTheBoard()
        {
            var b = new Battle(roster, 29);
            AdvanceTo(b, 0);
            var warden = Place(b, "Aurelius the Warden", 0, 52);
            // The three soldiers stand on 53, 54 and 55, directly in front of the warden on 52.
            foreach (int tile in new[] { 53, 54, 55 }) Place(b, "Soldier", 1, tile);
            Assert.True(b.EndTurn());
            // Each of the two steps pushes the line one tile on, and 55 is the board's edge.
            Assert.Equal(2, warden.Kills);
            // Two kills leave the warden on 54, two tiles on from where it started.
            Assert.Same(warden, b.At(54));
        }

        [Fact]
        public void EarthUnitsAddManaOnlyOnTheirOwnSidesTurn()
        {
            var b = new Battle(roster, 31);
            AdvanceTo(b, 0);
            var blue = Place(b, "Pebble Pup", 0, 0);
            var red = Place(b, "Pebble Pup", 1, 13);
            // Ending side 0's turn gives side 1's pup an Income event and side 0's pup none.
            Assert.True(b.EndTurn());
            Assert.Contains(b.Events, e => e.Kind == ActionKind.Income && e.Actor == red);
            Assert.DoesNotContain(b.Events, e => e.Kind == ActionKind.Income && e.Actor == blue);
        }

        [Fact]
        public void AUnitStruckDownInAVolleyFallsWhateverItsOwnBlowsGiveIt()
        {
            // Lifesteal: the foe is listed first, so the fighter's own group is struck before it
            // heals from its blow.
            var b = new Battle(roster, 37);
            AdvanceTo(b, 0);
            var foe = Place(b, "Soldier", 1, 48);
            var fighter = Place(b, "Street Fighter", 0, 47);
            Place(b, "Street Fighter", 0, 0);
            // At 5 HP the fighter cannot survive the blows it takes in the volley, whatever it
            // heals.
            fighter.HP = 5;
            // Traits are refreshed as a turn starts; two Brawlers give this share.
            fighter.HealPercent = Battle.BrawlerPercent(2);
            Assert.True(b.EndTurn());
            Assert.DoesNotContain(fighter, b.Units);
            // KillGrowth: the berserker is listed first, so its kill grows it before its own group
            // is checked.
            b = new Battle(roster, 41);
            AdvanceTo(b, 0);
            var berserker = Place(b, "Valen the Bezerker", 0, 47);
            foe = Place(b, "Soldier", 1, 48);
            // At 1 HP each, both units fall to a single blow, so both must be gone afterwards.
            berserker.HP = 1; foe.HP = 1;
            Assert.True(b.EndTurn());
            Assert.DoesNotContain(foe, b.Units);
            Assert.DoesNotContain(berserker, b.Units);
        }
    }
}
