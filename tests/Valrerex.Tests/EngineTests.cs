/*
 * Runs three checks against the in-process engine loop: how a component is wired up in Awake and
 * torn down on destroy, how Instantiate remaps references to the cloned children, and whether
 * PlayerPrefs survive a quit and a fresh reset on the same data folder. Each test begins with
 * EngineLoop.Reset. Where a test changes process-wide state, such as an environment variable or a
 * temporary folder, it restores or deletes it in a finally block. Destruction and quitting take
 * effect only after EngineLoop.Frame runs, so each of those steps is followed by a frame before
 * anything is asserted.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Valrerex;
using Xunit;
using Object = UnityEngine.Object;

namespace Valrerex.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Builds a vector from its three fields and is used for the expected values in the clone
        /// test.
        /// </summary>
        static Vector3 V(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };

        /// <summary>
        /// Each component is rounded to four decimal places before comparing, so 0.50001 matches
        /// 0.5 but 0.5001 does not.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 4);
            Assert.Equal(expected.y, actual.y, 4);
            Assert.Equal(expected.z, actual.z, 4);
        }

        /// <summary>
        /// GetMethod returns null if Soundtrack has no non-public static Boot, and the Invoke call
        /// then throws.
        /// </summary>
        static void BootSoundtrack()
        {
            // What the host does for every [RuntimeInitializeOnLoadMethod] of the game.
            typeof(Soundtrack).GetMethod("Boot", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        [Fact]
        public void StormhornWakesItsCurrentAtOnceAndReleasesItsMaterialWhenDestroyed()
        {
            // A GUID-named folder keeps repeated or parallel runs apart; the shader file written
            // into it is empty.
            string resources = Path.Combine(Path.GetTempPath(), "Valrerex-resources-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(resources);
            File.WriteAllText(Path.Combine(resources, "ArcLight.shader"), "");
            // The old value is kept so the finally block can restore it; if it was unset, null
            // unsets it again.
            string previous = Environment.GetEnvironmentVariable("VALREREX_RESOURCES");
            Environment.SetEnvironmentVariable("VALREREX_RESOURCES", resources);
            try
            {
                EngineLoop.Reset();
                var beast = new GameObject("Stormhorn");
                beast.AddComponent<StormhornMotion>();

                // Awake added and bound the current before AddComponent returned: ten arcs with a
                // core each, sharing one material made from the shader in Resources.
                var current = beast.GetComponent<StormhornCurrent>();
                Assert.True(current != null);
                Assert.Equal(20, beast.transform.childCount);
                // Only child 0's sharedMaterial is held, because all the arcs share a single
                // material, so one reference is enough to see it released.
                var arc = beast.transform.GetChild(0).GetComponent<LineRenderer>().sharedMaterial;
                Assert.True(arc != null);

                // Destroy is deferred, so nothing is gone until the frame below has run.
                Object.Destroy(beast);
                EngineLoop.Frame(.1f);
                // These checks use UnityEngine.Object's overloaded ==, which reports a destroyed
                // object as null even though the C# reference is still held; a null material shows
                // it was released along with the object.
                Assert.True(beast == null);
                Assert.True(current == null);
                Assert.True(arc == null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALREREX_RESOURCES", previous);
                Directory.Delete(resources, true);
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void InstantiatedRecruitPointsAtItsOwnJointsAndTimber()
        {
            EngineLoop.Reset();
            var original = new GameObject("Timber recruit");
            var recruit = original.AddComponent<TimberRecruit>();
            var hip = Forge.Node("Hip", original.transform);
            var timber = Forge.Node("Timber", hip);
            recruit.joints = new[] { hip };
            recruit.timber = timber;
            recruit.rest = new[] { V(0, .5f, 0) };
            recruit.timberRadius = .03f;

            // Instantiate copies the whole hierarchy, so the fields that pointed into the
            // original's children must now point into the copy's own children.
            var copy = Object.Instantiate(original).GetComponent<TimberRecruit>();

            Assert.Equal("Timber recruit(Clone)", copy.name);
            Assert.Same(copy.transform.Find("Hip"), copy.joints[0]);
            Assert.Same(copy.transform.Find("Hip/Timber"), copy.timber);
            // NotSame proves the rest array was copied rather than shared, and the next line
            // checks that its contents came across.
            Assert.NotSame(recruit.rest, copy.rest);
            Near(V(0, .5f, 0), copy.rest[0]);
            Assert.Equal(.03f, copy.timberRadius);
        }

        [Fact]
        public void SoundtrackSettingsPersistThroughQuitIntoTheNextRun()
        {
            string data = Path.Combine(Path.GetTempPath(), "Valrerex-data-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Resetting with a data folder gives PlayerPrefs a place to persist; the second
                // Reset on the same folder starts a new run that must read what the first one
                // left.
                EngineLoop.Reset(data);
                BootSoundtrack();
                // The assertions below read 37 back as the music setting and 1 as muted, so the
                // true flag is stored as 1.
                Soundtrack.Adjust(37, 24, true);
                // Quit takes effect on the following frame, so HasQuit is checked only after that
                // frame.
                Application.Quit();
                EngineLoop.Frame(.1f);
                Assert.True(EngineLoop.HasQuit);

                EngineLoop.Reset(data);
                Assert.Equal(37, PlayerPrefs.GetInt("Valrerex.Audio.Music"));
                Assert.Equal(1, PlayerPrefs.GetInt("Valrerex.Audio.Muted"));
            }
            finally
            {
                EngineLoop.Reset();
                // The folder may never have been created if the test failed early, hence the
                // existence check.
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
