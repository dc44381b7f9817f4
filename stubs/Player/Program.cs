// Stand-in of Unity's player executable: sets up the engine, registers the scene table, runs the [RuntimeInitializeOnLoadMethod] hooks around the first scene and runs the frame loop until Application.Quit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args) => Run(args);

        /// <summary>
        /// The whole run: the game's switches are left as they are (the game reads them from the
        /// command line); the host's own are -scene NAME (the first scene, PracticeMenu when
        /// absent) and -persistentDataPath DIR (also VALREREX_DATA). Returns Application.Quit's
        /// code.
        /// </summary>
        public static int Run(string[] args)
        {
            if (!Boot(args)) return 1;
            Commands.Start();
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!EngineLoop.HasQuit)
            {
                Commands.Pump();
                EngineLoop.Frame();
                next = Throttle(clock, next);
            }
            return EngineLoop.ExitCode;
        }

        /// <summary>
        /// The start before the frame loop: engine setup, the scene table, and the first scene
        /// with the [RuntimeInitializeOnLoadMethod] hooks around it. False when the first scene is
        /// not in the table.
        /// </summary>
        public static bool Boot(string[] args)
        {
            string first = Switch(args, "-scene") ?? "PracticeMenu";
            EngineLoop.Configure(args, Switch(args, "-persistentDataPath") ?? DefaultDataPath());
            var game = Assembly.Load("Valrerex");
            SceneManager.Register(0, "PracticeMenu", Scene(game, "PracticeMenu", "Valrerex.PracticeOpening"));
            SceneManager.Register(1, "Arena", Scene(game, "Arena", "Valrerex.BattleDirector"));
            var hooks = Hooks(game);
            if (!EngineLoop.LoadFirstScene(first, () => RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad)))
            {
                Console.Error.WriteLine("Player: no scene named " + first + " (PracticeMenu, Arena).");
                return false;
            }
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
            return true;
        }

        /// <summary>
        /// Holds the loop to Application.targetFrameRate; unset, 60 frames a second, or no limit
        /// in batch mode, as Unity's player does.
        /// </summary>
        static double Throttle(Stopwatch clock, double next)
        {
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : Application.isBatchMode ? 0 : 60;
            double now = clock.Elapsed.TotalSeconds;
            if (rate <= 0) return now;
            double period = 1.0 / rate;
            // A loop that fell behind by more than a frame starts counting afresh.
            next = next + period < now ? now : next + period;
            while (clock.Elapsed.TotalSeconds < next)
            {
                double left = next - clock.Elapsed.TotalSeconds;
                if (left > 0.002) Thread.Sleep(TimeSpan.FromSeconds(left - 0.001));
                else Thread.SpinWait(100);
            }
            return next;
        }

        /// <summary>
        /// A scene of one GameObject carrying the named game class; an empty scene while the
        /// class is not in the build.
        /// </summary>
        static Action Scene(Assembly game, string scene, string typeName)
        {
            return () =>
            {
                var type = game.GetType(typeName);
                if (type == null)
                {
                    Console.Error.WriteLine("Player: " + typeName + " is not in the build yet; scene " + scene + " is empty.");
                    return;
                }
                new GameObject(type.Name).AddComponent(type);
            };
        }

        static List<MethodInfo> Hooks(Assembly game)
        {
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0)
                .ToList();
        }

        static void RunHooks(List<MethodInfo> hooks, RuntimeInitializeLoadType when)
        {
            foreach (var hook in hooks)
            {
                if (hook.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType != when) continue;
                try { hook.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        static string Switch(string[] args, string name)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        /// <summary>
        /// VALREREX_DATA, else ~/.local/share/Valrerex (the temporary folder without a home).
        /// </summary>
        static string DefaultDataPath()
        {
            string configured = Environment.GetEnvironmentVariable("VALREREX_DATA");
            if (!string.IsNullOrEmpty(configured)) return configured;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(string.IsNullOrEmpty(home) ? Path.GetTempPath() : home, "Valrerex");
        }
    }
}
