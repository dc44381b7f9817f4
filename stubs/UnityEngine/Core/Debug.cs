// Stand-in of UnityEngine.Debug: messages go to standard error and, on the main thread, to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public partial class Debug
    {
        /// <summary>
        /// Log and LogWarning pass logMessageReceived an empty stack trace in this stub, whereas
        /// Unity by default passes the calling script's trace.
        /// </summary>
        public static void Log(object message) { Write(LogType.Log, Text(message), ""); }

        public static void LogWarning(object message) { Write(LogType.Warning, Text(message), ""); }

        public static void LogError(object message)
        {
            Write(LogType.Error, Text(message), new System.Diagnostics.StackTrace(1, false).ToString());
        }

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", exception.ToString());
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();

        static void Write(LogType type, string condition, string stackTrace, string printed = null)
        {
            string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Error ? "Error: " : "";
            Console.Error.WriteLine(prefix + (printed ?? condition));
            if (EngineLoop.OnMainThread) Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
