/*
 * Exercises the settings overlay and the soundtrack through the engine loop, driving the overlay
 * with the same typed commands the host accepts. Host queues its lines and runs three frames per
 * line, pumping Commands before each frame. OpenSettings resets the loop, sets a full-screen
 * 1280×720 display, boots CourtSettings and opens it. One test checks that an applied display
 * change reverts unless it is kept; another registers two scenes to follow menu and battle music.
 * Each test ends with EngineLoop.Reset, and the display test also restores the screen mode it
 * changed.
 */
using System.Reflection;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Valrerex.Tests
{
    public class OverlayTests
    {
        /// <summary>
        /// The graphics settings are saved under this key as JSON text, and the tests look for
        /// single fields inside it.
        /// </summary>
        const string GraphicsKey = "Valrerex.Graphics.1";

        // What the host does for the game's [RuntimeInitializeOnLoadMethod] hooks.
        static void Boot<T>() => typeof(T).GetMethod("Boot", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

        // The host's loop: typed commands, each carried out over the frames that follow.
        static void Host(params string[] lines)
        {
            foreach (var line in lines) Commands.Enqueue(line);
            // Three frames per line, so three commands get nine frames, and Pump runs before every
            // frame so a queued line is taken up promptly.
            for (int i = 0; i < lines.Length * 3; i++)
            {
                Commands.Pump();
                EngineLoop.Frame(.1f);
            }
        }

        static void OpenSettings()
        {
            EngineLoop.Reset();
            Screen.SetResolution(1280, 720, FullScreenMode.FullScreenWindow);
            Boot<CourtSettings>();
            CourtSettings.Open();
            // One frame lets the overlay draw, so the first click command can find its text.
            EngineLoop.Frame(.1f);
        }

        [Fact]
        public void SettingChosenInTheOverlayIsSavedToPlayerPrefs()
        {
            OpenSettings();
            Host("click Graphics", "click 240", "click Done");

            Assert.False(CourtSettings.Visible);
            // Only the serialized field is checked, so other settings saved alongside it do not
            // affect the result.
            Assert.Contains("\"frameLimit\":240", PlayerPrefs.GetString(GraphicsKey));
            EngineLoop.Reset();
        }

        [Fact]
        public void DisplayChangeRevertsUnlessKept()
        {
            OpenSettings();
            Host("click Windowed", "click Apply Changes");
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            // The countdown runs on real time; fifteen seconds bring the old mode back unsaved.
            for (int i = 0; i < 160; i++) EngineLoop.Frame(.1f);
            Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
            // A reverted change saves nothing, so the key must be absent.
            Assert.False(PlayerPrefs.HasKey(GraphicsKey));

            Host("click Windowed", "click Apply Changes", "click Keep Changes");
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            // Keeping the change writes the new mode into the saved settings.
            Assert.Contains("\"mode\":2", PlayerPrefs.GetString(GraphicsKey));
            Screen.SetResolution(1280, 720, FullScreenMode.FullScreenWindow);
            EngineLoop.Reset();
        }

        [Fact]
        public void MenuMusicWaitsForTheMenuAndGivesWayToBattleMusic()
        {
            EngineLoop.Reset();
            // Both scenes are registered with empty builders, so only the soundtrack's response to
            // the scene names is exercised.
            SceneManager.Register(0, "PracticeMenu", () => { });
            SceneManager.Register(1, "Arena", () => { });
            // Soundtrack boots as the first scene loads, but menu music must still wait for
            // SetMenuReady.
            EngineLoop.LoadFirstScene("PracticeMenu", Boot<Soundtrack>);
            EngineLoop.Frame(.1f);
            Assert.False(Soundtrack.PlayingMenu);

            Soundtrack.SetMenuReady(true);
            EngineLoop.Frame(.1f);
            Assert.True(Soundtrack.PlayingMenu);

            Soundtrack.Adjust(37, 24, false);
            SceneManager.LoadScene("Arena");
            // Twelve frames give the soundtrack time to switch over to the battle track.
            for (int i = 0; i < 12; i++) EngineLoop.Frame(.1f);
            // The second AudioSource under the soundtrack is taken to be the battle track.
            var battle = Object.FindFirstObjectByType<Soundtrack>().GetComponentsInChildren<AudioSource>()[1];
            Assert.False(Soundtrack.PlayingMenu);
            Assert.True(battle.isPlaying);
            // Adjust's 37 and 24 appear as .37 on the battle source and .24 on the listener, a
            // factor of 1/100.
            Assert.Equal(.37f, battle.volume, 3);
            Assert.Equal(.24f, AudioListener.volume, 3);
            EngineLoop.Reset();
        }
    }
}
