// Stand-in of UnityEngine.SceneManagement.SceneManager: scenes are built in code from a table the host registers; a load (at the start of the next frame, as in Unity) destroys every object not kept by DontDestroyOnLoad, builds the scene, then raises activeSceneChanged and sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public partial class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;

        sealed class Entry
        {
            internal int buildIndex;
            internal string name;
            internal Action build;
        }

        static readonly List<Entry> table = new List<Entry>();
        static readonly List<(Entry entry, AsyncOperation operation)> pending = new List<(Entry, AsyncOperation)>();
        static Scene active;
        static int lastHandle;

        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static int ActiveHandle => active.handle;

        /// <summary>
        /// The host's scene table: loading the scene calls build, which creates its objects.
        /// </summary>
        public static void Register(int buildIndex, string name, Action build)
        {
            table.RemoveAll(e => e.buildIndex == buildIndex || e.name == name);
            table.Add(new Entry { buildIndex = buildIndex, name = name, build = build });
        }

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) { Queue(Find(sceneName), null); }

        public static void LoadScene(int sceneBuildIndex) { Queue(Find(sceneBuildIndex), null); }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var entry = Find(sceneName);
            if (entry == null) return null;
            var operation = new AsyncOperation();
            Queue(entry, operation);
            return operation;
        }

        static Entry Find(string name)
        {
            var entry = table.Find(e => e.name == name);
            if (entry == null) Missing("'" + name + "'");
            return entry;
        }

        static Entry Find(int buildIndex)
        {
            var entry = table.Find(e => e.buildIndex == buildIndex);
            if (entry == null) Missing("with build index " + buildIndex);
            return entry;
        }

        static void Missing(string scene)
        {
            Debug.LogError("Scene " + scene + " couldn't be loaded because it has not been added to the build settings.");
        }

        static void Queue(Entry entry, AsyncOperation operation)
        {
            if (entry != null) pending.Add((entry, operation));
        }

        /// <summary>
        /// Carries out the loads asked for since the last frame.
        /// </summary>
        internal static void LoadPending()
        {
            while (pending.Count > 0)
            {
                var (entry, operation) = pending[0];
                pending.RemoveAt(0);
                Load(entry, null);
                if (operation != null) operation.isDone = true;
            }
        }

        /// <summary>
        /// The first scene, loaded before the first frame: it is active while the
        /// BeforeSceneLoad hooks run, before its objects exist. False if the table lacks it.
        /// </summary>
        internal static bool LoadFirst(string name, Action beforeSceneLoad)
        {
            var entry = Find(name);
            if (entry == null) return false;
            Load(entry, beforeSceneLoad);
            return true;
        }

        static void Load(Entry entry, Action beforeBuild)
        {
            var previous = active;
            EngineLoop.DestroySceneObjects();
            active = new Scene(++lastHandle, entry.name, entry.buildIndex);
            Run(beforeBuild);
            Run(entry.build);
            var changed = activeSceneChanged;
            if (changed != null)
                foreach (UnityAction<Scene, Scene> handler in changed.GetInvocationList()) Run(() => handler(previous, active));
            var loaded = sceneLoaded;
            if (loaded != null)
                foreach (UnityAction<Scene, LoadSceneMode> handler in loaded.GetInvocationList()) Run(() => handler(active, LoadSceneMode.Single));
        }

        static void Run(Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Reset()
        {
            table.Clear();
            pending.Clear();
            active = default;
            activeSceneChanged = null;
            sceneLoaded = null;
        }
    }
}
