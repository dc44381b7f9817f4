// Stand-in of Unity's player loop: Frame runs one frame (scene loads, Start, Update, coroutines, awaited continuations, LateUpdate, OnGUI, end-of-frame coroutines, deferred Destroy, Quit); the host drives it, and tests reset the whole engine with Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyNow = new List<Object>();
        static readonly List<(Object target, double at)> destroyLater = new List<(Object, double)>();
        static readonly Dictionary<MonoBehaviour, int> guiDepths = new Dictionary<MonoBehaviour, int>();
        static MainLoopContext context;
        static Thread mainThread;
        static bool quitRequested, focusSent;
        static int quitCode;
        static string resetDataPath;

        /// <summary>
        /// Application.Quit took effect: the frame loop is over.
        /// </summary>
        public static bool HasQuit { get; private set; }

        /// <summary>
        /// The code given to Application.Quit (0 for Quit()).
        /// </summary>
        public static int ExitCode { get; private set; }

        internal static bool OnMainThread => mainThread == null || Thread.CurrentThread == mainThread;

        /// <summary>
        /// The host's setup: the switches the engine reads (batch mode) and the folder for saved
        /// data.
        /// </summary>
        public static void Configure(string[] commandLine, string persistentDataPath)
        {
            Application.CommandLine = commandLine;
            if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
            AttachThread();
        }

        /// <summary>
        /// Loads the first scene before the first frame, as the player does: the scene is active
        /// while beforeSceneLoad runs, then its objects are built and woken and the scene events
        /// are raised. False if the scene table has no such scene.
        /// </summary>
        public static bool LoadFirstScene(string name, Action beforeSceneLoad)
        {
            AttachThread();
            return SceneManager.LoadFirst(name, beforeSceneLoad);
        }

        /// <summary>
        /// Runs one frame, timed by the real clock.
        /// </summary>
        public static void Frame() { RunFrame(null); }

        /// <summary>
        /// Runs one frame that lasts exactly delta seconds: the real-time clock then moves by
        /// delta per frame too, so waits are the same on every machine.
        /// </summary>
        public static void Frame(float delta) { RunFrame(delta); }

        static void RunFrame(double? delta)
        {
            AttachThread();
            Time.BeginFrame(delta);
            SceneManager.LoadPending();
            if (!focusSent)
            {
                // As in a player, scripts hear of the focus during the first frame.
                focusSent = true;
                foreach (var b in behaviours.ToArray())
                    if (!b.destroyed && b.enableCalled) b.Call(b.messages.onApplicationFocus, true);
            }
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.enableCalled && !b.started)
                {
                    b.started = true;
                    if (b.Call(b.messages.start) is IEnumerator routine && !b.destroyed && b.gameObject.activeInHierarchy)
                        Start(b, routine);
                }
            foreach (var b in behaviours.ToArray())
                if (b.messages.update != null && !b.destroyed && b.enableCalled && b.started) b.Call(b.messages.update);
            StepCoroutines(false);
            context.Drain();
            foreach (var b in behaviours.ToArray())
                if (b.messages.lateUpdate != null && !b.destroyed && b.enableCalled && b.started) b.Call(b.messages.lateUpdate);
            GUIFrame.Run(InvokeOnGUI);
            StepCoroutines(true);
            DestroyDue();
            QuitIfAsked();
            behaviours.RemoveAll(b => b.destroyed);
            GameObject.All.RemoveAll(g => g.destroyed);
        }

        /// <summary>
        /// Calls OnGUI on every started, active and enabled script that has one; the GUI runs it
        /// once per GUI event. As in Unity, scripts go by the GUI.depth each set last: the lowest
        /// (topmost) first for input, last for Repaint; each starts from a fresh GUI state.
        /// </summary>
        static void InvokeOnGUI()
        {
            int Depth(MonoBehaviour b) => guiDepths.TryGetValue(b, out int depth) ? depth : 0;
            var scripts = behaviours.Where(b => b.messages.onGUI != null);
            foreach (var b in (Event.current.type == EventType.Repaint ? scripts.OrderByDescending(Depth) : scripts.OrderBy(Depth)).ToArray())
                if (!b.destroyed && b.enableCalled && b.started)
                {
                    GUIFrame.BeginScript(b.GetInstanceID());
                    GUI.depth = Depth(b);
                    b.Call(b.messages.onGUI);
                    guiDepths[b] = GUI.depth;
                }
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            // Kept in execution order; equal orders keep the order of AddComponent.
            int at = behaviours.Count;
            while (at > 0 && behaviours[at - 1].executionOrder > behaviour.executionOrder) at--;
            behaviours.Insert(at, behaviour);
        }

        /// <summary>
        /// SetActive or reparenting changed whether go is active in the hierarchy: its scripts and
        /// those of its active children wake or are enabled, or are disabled.
        /// </summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed)
                {
                    if (active) b.Activate();
                    else if (!go.activeInHierarchy) b.Deactivate();
                }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
        }

        // Coroutines

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            owner.coroutines.Add(coroutine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Ends a coroutine where it stands; one waiting for it waits on.
        /// </summary>
        internal static void Stop(Coroutine coroutine)
        {
            coroutine.finished = true;
            coroutine.owner.coroutines.Remove(coroutine);
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.finished) continue;
                bool due = endOfFrame
                    ? c.wait == Coroutine.Wait.EndOfFrame
                    : Time.frameCount >= c.readyFrame && (c.wait == Coroutine.Wait.Frame
                        || c.wait == Coroutine.Wait.Seconds && Time.timeAsDouble >= c.until
                        || c.wait == Coroutine.Wait.Operation && c.operation.isDone);
                if (due) Advance(c);
            }
            coroutines.RemoveAll(c => c.finished);
        }

        /// <summary>
        /// Runs a coroutine to its next wait. A yielded IEnumerator runs as a coroutine of its
        /// own that this one waits for; one that ends at once, or an ended Coroutine, lets this
        /// one go straight on.
        /// </summary>
        static void Advance(Coroutine c)
        {
            c.wait = Coroutine.Wait.None;
            while (!c.finished)
            {
                object current;
                try
                {
                    if (!c.routine.MoveNext())
                    {
                        Complete(c);
                        return;
                    }
                    current = c.routine.Current;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Fail(c);
                    return;
                }
                if (c.finished) return;
                switch (current)
                {
                    case WaitForSeconds seconds:
                        c.until = Time.timeAsDouble + seconds.seconds;
                        WaitFrames(c, Coroutine.Wait.Seconds);
                        return;
                    case WaitForEndOfFrame _:
                        c.wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case AsyncOperation operation:
                        c.operation = operation;
                        WaitFrames(c, Coroutine.Wait.Operation);
                        return;
                    case Coroutine other:
                        if (other.completed) continue;
                        WaitFor(c, other);
                        return;
                    case IEnumerator nested:
                        var child = Start(c.owner, nested);
                        if (child.completed) continue;
                        WaitFor(c, child);
                        return;
                    default:
                        WaitFrames(c, Coroutine.Wait.Frame);
                        return;
                }
            }
        }

        static void WaitFrames(Coroutine c, Coroutine.Wait wait)
        {
            c.wait = wait;
            c.readyFrame = Time.frameCount + 1;
        }

        static void WaitFor(Coroutine c, Coroutine other)
        {
            c.wait = Coroutine.Wait.Routine;
            (other.waiters ??= new List<Coroutine>()).Add(c);
        }

        static void Complete(Coroutine c)
        {
            c.completed = true;
            Stop(c);
            if (c.waiters == null) return;
            foreach (var waiter in c.waiters)
                if (!waiter.finished && waiter.wait == Coroutine.Wait.Routine) Advance(waiter);
        }

        /// <summary>
        /// An exception ends the coroutine and every coroutine waiting for it.
        /// </summary>
        static void Fail(Coroutine c)
        {
            Stop(c);
            if (c.waiters == null) return;
            foreach (var waiter in c.waiters)
                if (!waiter.finished) Fail(waiter);
        }

        // Destruction

        internal static void ScheduleDestroy(Object target, float t)
        {
            if (t > 0) destroyLater.Add((target, Time.timeAsDouble + t));
            else if (!target.destroying)
            {
                target.destroying = true;
                destroyNow.Add(target);
            }
        }

        static void DestroyDue()
        {
            for (int i = 0; i < destroyLater.Count; i++)
                if (Time.timeAsDouble >= destroyLater[i].at)
                {
                    ScheduleDestroy(destroyLater[i].target, 0);
                    destroyLater.RemoveAt(i--);
                }
            // OnDestroy may destroy more.
            while (destroyNow.Count > 0)
            {
                var batch = destroyNow.ToArray();
                destroyNow.Clear();
                foreach (var target in batch) DestroyImmediately(target);
            }
        }

        internal static void DestroyImmediately(Object target)
        {
            if (target.destroyed) return;
            switch (target)
            {
                case GameObject go:
                    DestroyHierarchy(go);
                    break;
                case Transform t:
                    t.destroying = false;
                    Debug.LogError("Can't destroy Transform component of '" + t.name
                        + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component component:
                    if (component is MonoBehaviour b)
                    {
                        if (b.enableCalled)
                        {
                            b.enableCalled = false;
                            b.Call(b.messages.onDisable);
                        }
                        if (b.awoken) b.Call(b.messages.onDestroy);
                        Release(b);
                    }
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    target.destroyed = true;
                    break;
            }
        }

        /// <summary>
        /// A GameObject and its children: every enabled script gets OnDisable, then every script
        /// that woke gets OnDestroy; then all of them compare equal to null.
        /// </summary>
        static void DestroyHierarchy(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go.transform, all);
            foreach (var g in all)
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour b && !b.destroyed && b.enableCalled)
                    {
                        b.enableCalled = false;
                        b.Call(b.messages.onDisable);
                    }
            foreach (var g in all)
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour b && !b.destroyed && b.awoken) b.Call(b.messages.onDestroy);
            foreach (var g in all)
            {
                g.destroyed = true;
                foreach (var c in g.components)
                {
                    c.destroyed = true;
                    if (c is MonoBehaviour b) Release(b);
                }
            }
            go.transform.Detach();
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            if (t.gameObject.destroyed) return;
            into.Add(t.gameObject);
            foreach (var child in t.children) Collect(child, into);
        }

        static void Release(MonoBehaviour b)
        {
            try { b.Release(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// A scene load: every root object not kept by DontDestroyOnLoad is destroyed at once.
        /// </summary>
        internal static void DestroySceneObjects()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.destroyed && (object)go.transform.parentTransform == null && go.sceneHandle != SceneManager.DontDestroyOnLoadHandle)
                    DestroyImmediately(go);
            behaviours.RemoveAll(b => b.destroyed);
            GameObject.All.RemoveAll(g => g.destroyed);
        }

        static void DestroyEverything()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.destroyed && (object)go.transform.parentTransform == null) DestroyImmediately(go);
        }

        // Quitting

        internal static void RequestQuit(int exitCode)
        {
            quitRequested = true;
            quitCode = exitCode;
        }

        /// <summary>
        /// At the end of the frame in which Application.Quit was called: unless a wantsToQuit
        /// handler refuses, scripts get OnApplicationQuit, every object is destroyed and the
        /// preferences are written.
        /// </summary>
        static void QuitIfAsked()
        {
            if (!quitRequested || HasQuit) return;
            quitRequested = false;
            if (!Application.AllowQuit()) return;
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.enableCalled) b.Call(b.messages.onApplicationQuit);
            HasQuit = true;
            ExitCode = quitCode;
            DestroyEverything();
            try { PlayerPrefs.Save(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // State

        /// <summary>
        /// Clears the whole engine for a test: every object is destroyed, and scenes, events,
        /// preferences, loaded resources, time and quitting start afresh. Preferences live in
        /// persistentDataPath if given, else in a new empty folder.
        /// </summary>
        public static void Reset(string persistentDataPath = null)
        {
            AttachThread();
            DestroyEverything();
            behaviours.Clear();
            coroutines.Clear();
            destroyNow.Clear();
            destroyLater.Clear();
            GameObject.All.Clear();
            SceneManager.Reset();
            Application.Reset();
            Application.CommandLine = null;
            Time.Reset();
            PlayerPrefs.Reset();
            Resources.Reset();
            guiDepths.Clear();
            GUIFrame.Reset();
            if (resetDataPath != null && Directory.Exists(resetDataPath))
                try { Directory.Delete(resetDataPath, true); } catch (IOException) { }
            resetDataPath = persistentDataPath == null ? Path.Combine(Path.GetTempPath(), "Valrerex-" + Guid.NewGuid().ToString("N")) : null;
            Application.persistentDataPath = persistentDataPath ?? resetDataPath;
            quitRequested = HasQuit = focusSent = false;
            quitCode = ExitCode = 0;
            context = new MainLoopContext();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// The thread that runs frames is the main thread; awaited continuations come back to it.
        /// </summary>
        static void AttachThread()
        {
            mainThread = Thread.CurrentThread;
            context ??= new MainLoopContext();
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// The main loop's SynchronizationContext: work posted from any thread runs on the main
        /// thread when the frame drains it, after the coroutines.
        /// </summary>
        sealed class MainLoopContext : SynchronizationContext
        {
            readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback callback, object state)> queue
                = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) { queue.Enqueue((d, state)); }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s =>
                {
                    try { d(s); }
                    finally { done.Set(); }
                }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            /// <summary>
            /// Runs what was posted before this frame's turn; what that posts runs next frame.
            /// </summary>
            internal void Drain()
            {
                for (int count = queue.Count; count > 0 && queue.TryDequeue(out var work); count--)
                {
                    try { work.callback(work.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
