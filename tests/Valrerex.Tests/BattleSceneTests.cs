using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Valrerex;
using Xunit;
using Object = UnityEngine.Object;

namespace Valrerex.Tests
{
    /// <summary>
    /// The battle scene's jobs, run as the host runs them: the Arena scene booted by the player
    /// stand-in, frames stepped through the engine loop, and input given as typed commands.
    /// </summary>
    public class BattleSceneTests
    {
        const float Step = 0.05f;

        static BattleDirector Boot(string scene = "Arena")
        {
            EngineLoop.Reset();
            PracticeOpening.PracticeStart = null; PracticeOpening.PracticeDeck = null;
            // A fresh process has no settings overlay open and no release gate; earlier tests may have left them.
            typeof(CourtSettings).GetProperty("Visible").GetSetMethod(true).Invoke(null, new object[] { false });
            GameRelease.Enabled = GameRelease.Playing = GameRelease.Recheck = GameRelease.Finishing = false;
            GameRelease.Latest = null;
            string data = Path.Combine(Path.GetTempPath(), "Valrerex-battle-" + Guid.NewGuid().ToString("N"));
            Assert.True(Player.Program.Boot(new[] { "-batchmode", "-scene", scene, "-persistentDataPath", data }));
            return Object.FindFirstObjectByType<BattleDirector>();
        }

        /// <summary>Steps frames, carrying out typed commands, until done holds; fails after limit seconds.</summary>
        static void Run(Func<bool> done, float limit = 60)
        {
            for (float t = 0; !done(); t += Step)
            {
                Assert.True(t < limit, "the scene did not get there in " + limit + " s: " + string.Join(" | ", GUIFrame.LastFrame.Where(r => r.enabled && r.text != "").Select(r => r.text)));
                Player.Commands.Pump();
                EngineLoop.Frame(Step);
            }
        }

        /// <summary>Types a command and lets the frames it needs (a click's press and release) pass.</summary>
        static void Type(string line)
        {
            Player.Commands.Enqueue(line);
            for (int i = 0; i < 3; i++) { Player.Commands.Pump(); EngineLoop.Frame(Step); }
        }

        /// <summary>Clicks the middle of the last frame's item showing exactly text.</summary>
        static void Click(string text)
        {
            var item = GUIFrame.LastFrame.FirstOrDefault(r => r.enabled && r.text == text);
            Assert.True(item != null, "nothing shows \"" + text + "\"");
            Type(FormattableString.Invariant($"click {item.rect.center.x} {item.rect.center.y}"));
        }

        /// <summary>Clicks where the tile's centre shows on the screen.</summary>
        static void ClickTile(BattleDirector d, int tile)
        {
            Vector3 p = d.Arena.View.WorldToScreenPoint(Arena.Point(tile));
            Type(FormattableString.Invariant($"click {p.x} {Screen.height - p.y}"));
        }

        static BattleHud Hud(BattleDirector d) => d.GetComponent<BattleHud>();

        static bool Shows(string text) => GUIFrame.LastFrame.Any(r => r.enabled && r.text == text);

        /// <summary>Deals the opening hand and keeps it; the player then has the turn.</summary>
        static void Open(BattleDirector d)
        {
            Run(() => Shows("Keep Hand"));
            Click("Keep Hand");
            // When the opponent opens, the player's first draw waits for Continue.
            Run(() => { if (Shows("Continue")) Click("Continue"); return !d.Busy && d.Match.Side == 0; });
        }

        static Card Roster(string name) =>
            JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards.Single(c => c.name == name);

        /// <summary>Puts a blue unit of the card on the tile and queues its Deploy for the director to show.</summary>
        static Fighter Station(Battle b, string card, int tile)
        {
            var unit = new Fighter(Roster(card), 0, tile, -1 - b.Units.Count);
            b.Units.Add(unit);
            b.Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile));
            return unit;
        }

        [Fact]
        public void CardClickedOntoATileIsPlayedInTheRules()
        {
            var d = Boot();
            Open(d);
            d.Match.Hands[0].Insert(0, Roster("Recruit"));
            int tile = Enumerable.Range(0, 98).First(t => d.Match.CanPlay(0, t));

            Type("key Alpha1");
            ClickTile(d, tile);
            Run(() => !d.Busy);

            Assert.Equal("Recruit", d.Match.At(tile)?.Card.name);
            Assert.True(d.Pieces.ContainsKey(d.Match.At(tile).Id));
        }

        [Fact]
        public void ClickOnATileTheRulesRefuseDeploysNothing()
        {
            var d = Boot();
            Open(d);
            d.Match.Hands[0].Insert(0, Roster("Recruit"));
            int red = Enumerable.Range(0, 98).First(t => d.Match.Owner[t] == 1 && d.Match.At(t) == null);

            Type("key Alpha1");
            ClickTile(d, red);
            Run(() => !d.Busy);

            Assert.Null(d.Match.At(red));
            Assert.Equal("Recruit", d.Match.Hands[0][0].name);
        }

        [Fact]
        public void EndingTheTurnPlaysTheOpponentsTurn()
        {
            var d = Boot();
            Open(d);
            int turn = d.Match.Turn;

            Click("End Turn");
            // The opponent's reveals close on their own; the player's own draw waits for Continue.
            Run(() => Hud(d).HasReveal && !Hud(d).IsOpponentReveal);
            Click("Continue");
            Run(() => !d.Busy && d.Match.Side == 0);

            Assert.Equal(turn + 2, d.Match.Turn);
        }

        [Fact]
        public void ForfeitEndsTheMatchAsALoss()
        {
            var d = Boot();
            Open(d);

            var flag = GUIFrame.LastFrame.Last(r => r.kind == "button" && r.enabled && r.rect.x > 1200 && r.rect.y < 60);
            Type(FormattableString.Invariant($"click {flag.rect.center.x} {flag.rect.center.y}"));
            Click("Forfeit");
            Run(() => d.FinaleComplete);

            Assert.Equal(1, d.Match.Winner);
            Assert.Equal(Ending.Forfeit, d.Finish);
        }

        [Fact]
        public void ReviewStepsBackATurn()
        {
            var d = Boot();
            Open(d);
            Click("End Turn");
            Run(() => Hud(d).HasReveal && !Hud(d).IsOpponentReveal);
            Click("Continue");
            Run(() => !d.Busy && d.Match.Side == 0);
            d.RequestForfeit();
            Run(() => Shows("Next"));
            Click("Next");
            Run(() => Shows("Battle Review"));
            Click("Battle Review");
            Run(() => Shows("Previous"));
            int last = d.ReviewIndex;

            Click("Previous");

            Assert.True(last > 0);
            Assert.Equal(last - 1, d.ReviewIndex);
        }

        [Fact]
        public void TutorialAdvancesOnlyWhenItsStepIsPlayed()
        {
            Boot("PracticeMenu");
            BattleDirector.StartTutorial(1);
            BattleDirector d = null;
            Run(() => (d = Object.FindFirstObjectByType<BattleDirector>()) != null && Shows("Skip to Battle"));
            Click("Skip to Battle");
            Run(() => !d.Busy);
            // Lessons go on with Enter until the first card the guide asks for.
            Run(() =>
            {
                if (d.Guide.Current.kind == FirstBattle.Kind.Play) return true;
                Type("key Return");
                return false;
            });
            var step = d.Guide.Current;
            int at = d.Guide.index, card = d.Match.Hands[0].FindIndex(c => c.name == step.card);
            int elsewhere = Enumerable.Range(0, 98).First(t => t != step.tile && d.Match.CanPlay(card, t));

            Type("key Alpha" + (card + 1));
            ClickTile(d, elsewhere);
            Assert.Equal(at, d.Guide.index);
            Assert.Null(d.Match.At(elsewhere));

            ClickTile(d, step.tile);
            Run(() => !d.Busy);
            Assert.Equal(at + 1, d.Guide.index);
            Assert.Equal(step.card, d.Match.At(step.tile)?.Card.name);
        }

        [Fact]
        public void TwoHealsOnOneUnitShowTheHealthTheLastLeaves()
        {
            var d = Boot();
            Open(d);
            var b = d.Match;
            void End() => Assert.True(b.EndTurn(b.Overflow()));
            End();
            End();
            // A Field Engineer's heal waits for its trace; the Mist Jelly's heal after it on the same unit must be the one shown.
            b.Units.Clear();
            Station(b, "Field Engineer", 0);
            Station(b, "Mist Jelly", 14);
            var patient = Station(b, "Bastion", 28);
            d.StartCoroutine(d.PlayEvents());
            Run(() => !d.Busy);
            patient.HP = d.Pieces[patient.Id].DisplayHP = 10;

            End();
            d.StartCoroutine(d.PlayEvents());
            Run(() => !d.Busy);

            // Healed by both, and not yet full.
            Assert.InRange(patient.HP, 21, patient.MaxHP - 1);
            Assert.Equal(patient.HP, d.Pieces[patient.Id].DisplayHP);
        }

        [Fact]
        public void HealthASpellGivesOneTileOfAWallShowsOnBoth()
        {
            var d = Boot();
            Open(d);
            var b = d.Match;
            b.Units.Clear();
            var wall = Station(b, "Stone Wall", 14);
            wall.WallPartner = Station(b, "Stone Wall", 15);
            wall.WallPartner.WallPartner = wall;
            d.StartCoroutine(d.PlayEvents());
            Run(() => !d.Busy);
            wall.HP = 20;
            foreach (var half in new[] { wall, wall.WallPartner }) d.Pieces[half.Id].DisplayHP = 20;

            b.Hands[0].Insert(0, Roster("Titan’s Blessing"));
            b.Mana[0] = 10;
            d.PickCard(0);
            Assert.True(d.TryDeploy(0, 14));
            Run(() => !d.Busy);

            Assert.Equal(40, wall.HP);
            Assert.All(new[] { wall, wall.WallPartner }, half => Assert.Equal(40, d.Pieces[half.Id].DisplayHP));
        }

        [Theory]
        [InlineData(40, "Reckoning")]
        [InlineData(42, "Overtime")]
        public void FinaleNamesTheCountAtTheScoreTurnAndSuddenDeathAfterIt(int turn, string expected)
        {
            var d = Boot();
            Open(d);
            var b = d.Match;
            // No units to move or claim, and the opening split of 49 blue tiles: the count is a tie until tile 49 turns blue.
            b.Units.Clear();
            for (int t = 0; t < 98; t++) b.Owner[t] = t % 14 < 7 ? 0 : 1;
            while (b.Turn < turn) Assert.True(b.EndTurn(b.Overflow()));
            b.Owner[49] = 0;
            Assert.True(b.EndTurn(b.Overflow()));
            Assert.Equal(0, b.Winner);

            d.StartCoroutine(d.ShowFinale());
            Run(() => d.FinaleActive);

            Assert.Equal(expected, d.Finish.ToString());
        }
    }
}
