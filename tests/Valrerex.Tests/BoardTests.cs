using System;
using System.Collections.Generic;
using UnityEngine;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    // The battle board: the courtyard of each battlefield theme, the unit figures and tile picking.
    public sealed class BoardTests : IDisposable
    {
        readonly List<string> errors = new List<string>();

        // Each test starts on a fresh engine and records every error or exception logged.
        public BoardTests()
        {
            EngineLoop.Reset();
            RankedRoom.Current = null;
            Application.logMessageReceived += Record;
            // The settings object the host's BeforeSceneLoad hook makes, which the board binds to.
            typeof(CourtSettings).GetMethod("Boot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Record;
            RankedRoom.Current = null;
        }

        void Record(string text, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(text);
        }

        static Card[] Roster() => JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards;

        static Arena Board(string ownField, string rivalField)
        {
            // Layout reads the fields of the seated ranked room, own field first.
            RankedRoom.Current = new RankedRoom { seat = 0, battlefields = new[] { ownField, rivalField } };
            var arena = new GameObject("Arena").AddComponent<Arena>();
            arena.Build(new Battle(Roster(), 7));
            return arena;
        }

        // Each theme (C, R, I, A, T) stands once on each side.
        [Theory]
        [InlineData("classic", "royal-citadel")]
        [InlineData("royal-citadel", "infernal-keep")]
        [InlineData("infernal-keep", "arcane-sanctum")]
        [InlineData("arcane-sanctum", "tidal-dominion")]
        [InlineData("tidal-dominion", "classic")]
        public void BoardOfEachThemeBuildsAndRunsWithoutErrors(string ownField, string rivalField)
        {
            var arena = Board(ownField, rivalField);
            for (int frame = 0; frame < 3; frame++) EngineLoop.Frame(1f / 30);
            Assert.Empty(errors);
            Assert.NotEmpty(arena.GetComponent<Cloister>().GetComponentsInChildren<MeshFilter>());
        }

        // One card for each body source the roster reaches: a rig of the shared bank, the
        // Thunder Ram prefab, the sculpted human, and a card's own Elemental model.
        [Theory]
        [InlineData("Cinder Fox")]
        [InlineData("Thunder Ram")]
        [InlineData("Villager")]
        [InlineData("Pebble Pup")]
        public void MiniatureIsSculptedAndPosed(string name)
        {
            var figure = new GameObject(name).AddComponent<Miniature>();
            figure.Sculpt(new Fighter(Array.Find(Roster(), c => c.name == name), 1, 40, 3));
            for (int frame = 0; frame < 3; frame++) EngineLoop.Frame(1f / 30);
            Assert.Empty(errors);
            Assert.True(figure.LabelHeight > 0.3f);
            Assert.NotEmpty(figure.GetComponentsInChildren<Renderer>());
        }

        [Fact]
        public void PickOfATileCentreOnScreenGivesThatTile()
        {
            var arena = Board("classic", "classic");
            foreach (int tile in new[] { 0, 13, 15, 50, 84, 97 })
            {
                Vector3 screen = arena.View.WorldToScreenPoint(Arena.Point(tile));
                Assert.Equal(tile, arena.Pick(new Vector2(screen.x, screen.y)));
            }
        }
    }
}
