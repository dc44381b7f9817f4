// Stand-in of UnityEngine.Application: a Linux player; batch mode from -batchmode, Quit ends the frame loop with its exit code, logs reach logMessageReceived, OpenURL prints the address.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;

        static string[] commandLine;
        static string persistentPath;

        /// <summary>
        /// The switches batch mode is read from: the process's own, unless the host gave others.
        /// </summary>
        internal static string[] CommandLine
        {
            get => commandLine ?? Environment.GetCommandLineArgs();
            set => commandLine = value;
        }

        public static bool isBatchMode => Array.IndexOf(CommandLine, "-batchmode") >= 0;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// As in a Linux player: the Data folder beside the executable.
        /// </summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Valrerex_Data");

        /// <summary>
        /// The folder for saved data (PlayerPrefs), set by the host; a folder under the temporary
        /// folder until it is.
        /// </summary>
        public static string persistentDataPath
        {
            get => persistentPath ??= Path.Combine(Path.GetTempPath(), "Valrerex-" + Environment.ProcessId);
            internal set => persistentPath = value;
        }

        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("OpenURL " + url);
            Console.Out.Flush();
        }

        public static void Quit() { Quit(0); }

        public static void Quit(int exitCode) { EngineLoop.RequestQuit(exitCode); }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try { handler(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        /// <summary>
        /// Asks every wantsToQuit handler; one false keeps the application running.
        /// </summary>
        internal static bool AllowQuit()
        {
            var handlers = wantsToQuit;
            if (handlers == null) return true;
            bool allow = true;
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                try { allow &= handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return allow;
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            wantsToQuit = null;
            targetFrameRate = -1;
            runInBackground = false;
        }
    }
}
