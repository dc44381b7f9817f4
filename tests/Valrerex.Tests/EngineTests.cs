using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valrerex;
using Xunit;
using Object = UnityEngine.Object;

namespace Valrerex.Tests
{
    public class EngineTests
    {
        static Vector3 V(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };

        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 4);
            Assert.Equal(expected.y, actual.y, 4);
            Assert.Equal(expected.z, actual.z, 4);
        }

        static void BootSoundtrack()
        {
            // What the host does for every [RuntimeInitializeOnLoadMethod] of the game.
            typeof(Soundtrack).GetMethod("Boot", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        [Fact]
        public void HostRunsHooksLoadsScenesKeepsPersistentObjectsAndExitsWithQuitCode()
        {
            EngineLoop.Reset();
            var loaded = new List<string>();
            GameObject scenery = null;
            Soundtrack soundtrack = null;
            bool sceneryGone = false, soundtrackKept = false;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                loaded.Add(scene.name);
                if (loaded.Count == 1)
                {
                    // The BeforeSceneLoad hook already made the game's soundtrack.
                    soundtrack = Object.FindFirstObjectByType<Soundtrack>();
                    scenery = new GameObject("Scenery");
                    SceneManager.LoadScene("PracticeMenu");
                    return;
                }
                sceneryGone = scenery == null;
                soundtrackKept = soundtrack != null;
                Application.Quit(7);
            };
            string data = Path.Combine(Path.GetTempPath(), "Valrerex-data-" + Guid.NewGuid().ToString("N"));

            int code = Player.Program.Run(new[] { "-batchmode", "-scene", "Arena", "-persistentDataPath", data });

            Assert.Equal(7, code);
            Assert.Equal(new[] { "Arena", "PracticeMenu" }, loaded);
            Assert.True(sceneryGone);
            Assert.True(soundtrackKept);
            EngineLoop.Reset();
        }

        sealed class Probe : MonoBehaviour
        {
            internal readonly List<string> log = new List<string>();
            void Awake() { log.Add("Awake"); }
            void OnEnable() { log.Add("OnEnable"); }
            IEnumerator Start()
            {
                log.Add("Start");
                yield return Pause();
                log.Add("resumed " + Time.frameCount);
                yield return new WaitForEndOfFrame();
                log.Add("end of frame " + Time.frameCount);
            }
            IEnumerator Pause() { yield return new WaitForSeconds(.25f); }
            void Update() { log.Add("Update " + Time.frameCount); }
            void OnDisable() { log.Add("OnDisable"); }
            void OnDestroy() { log.Add("OnDestroy"); }
            internal int? continuedOn;
            internal async void Fetch(ManualResetEventSlim gate)
            {
                await Task.Run(() => gate.Wait());
                continuedOn = Thread.CurrentThread.ManagedThreadId;
            }
        }

        [Fact]
        public void ScriptMessagesCoroutinesAndAwaitRunInUnityOrder()
        {
            EngineLoop.Reset();
            var probe = new GameObject("Probe").AddComponent<Probe>();
            Assert.Equal(new[] { "Awake", "OnEnable" }, probe.log);

            for (int i = 0; i < 4; i++) EngineLoop.Frame(.1f);
            Object.Destroy(probe.gameObject);
            Assert.True(probe != null);
            EngineLoop.Frame(.1f);

            // The 0.25 s wait that began at 0.1 s ends in the frame at 0.4 s, after its Update.
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update 1", "Update 2", "Update 3",
                "Update 4", "resumed 4", "end of frame 4", "Update 5", "OnDisable", "OnDestroy" }, probe.log);
            Assert.True(probe == null);
        }

        [Fact]
        public void AwaitedWorkContinuesInTheFrameLoop()
        {
            EngineLoop.Reset();
            var probe = new GameObject("Probe").AddComponent<Probe>();
            using var gate = new ManualResetEventSlim();
            probe.Fetch(gate);
            gate.Set();
            Thread.Sleep(20);
            Assert.Null(probe.continuedOn);

            for (int i = 0; i < 500 && probe.continuedOn == null; i++)
            {
                Thread.Sleep(2);
                EngineLoop.Frame(.1f);
            }
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, probe.continuedOn);
        }

        [Fact]
        public void StormhornWakesItsCurrentAtOnceAndReleasesItsMaterialWhenDestroyed()
        {
            string resources = Path.Combine(Path.GetTempPath(), "Valrerex-resources-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(resources);
            File.WriteAllText(Path.Combine(resources, "ArcLight.shader"), "");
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
                var arc = beast.transform.GetChild(0).GetComponent<LineRenderer>().sharedMaterial;
                Assert.True(arc != null);

                Object.Destroy(beast);
                EngineLoop.Frame(.1f);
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

            var copy = Object.Instantiate(original).GetComponent<TimberRecruit>();

            Assert.Equal("Timber recruit(Clone)", copy.name);
            Assert.Same(copy.transform.Find("Hip"), copy.joints[0]);
            Assert.Same(copy.transform.Find("Hip/Timber"), copy.timber);
            Assert.NotSame(recruit.rest, copy.rest);
            Near(V(0, .5f, 0), copy.rest[0]);
            Assert.Equal(.03f, copy.timberRadius);
        }

        [Fact]
        public void NodesFollowTheirParentsPose()
        {
            EngineLoop.Reset();
            var parent = new GameObject("Plinth").transform;
            parent.position = V(1, 2, 3);
            parent.rotation = new Quaternion { y = (float)Math.Sqrt(.5), w = (float)Math.Sqrt(.5) };   // 90° about y
            parent.localScale = V(2, 2, 2);
            var node = Forge.Node("Finial", parent);
            Near(V(1, 2, 3), node.position);

            node.localPosition = V(1, 0, 0);
            Near(V(1, 2, 1), node.position);
            Near(V(0, 0, -1), node.right);
            Near(V(1, 0, 0), parent.InverseTransformPoint(node.position));

            node.SetParent(null, true);
            Near(V(1, 2, 1), node.localPosition);
            Near(V(2, 2, 2), node.localScale);
        }

        [Fact]
        public void ReadmeRoundTripsThroughJsonAndOverwriteKeepsMissingFields()
        {
            EngineLoop.Reset();
            var readme = ScriptableObject.CreateInstance<Readme>();
            readme.title = "Forty Sigils";
            readme.sections = new[] { new Readme.Section { heading = "Play", text = "Deal \"five\"", url = "https://game.example" } };
            string json = JsonUtility.ToJson(readme);

            var copy = ScriptableObject.CreateInstance<Readme>();
            JsonUtility.FromJsonOverwrite(json, copy);
            JsonUtility.FromJsonOverwrite("{\"loadedLayout\":true}", copy);

            Assert.Equal("Forty Sigils", copy.title);
            Assert.True(copy.loadedLayout);
            Assert.Equal("Deal \"five\"", Assert.Single(copy.sections).text);
            Assert.Equal("", copy.sections[0].linkText);
        }

        [Fact]
        public void SoundtrackSettingsPersistThroughQuitIntoTheNextRun()
        {
            string data = Path.Combine(Path.GetTempPath(), "Valrerex-data-" + Guid.NewGuid().ToString("N"));
            try
            {
                EngineLoop.Reset(data);
                BootSoundtrack();
                Soundtrack.Adjust(37, 24, true);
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
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
