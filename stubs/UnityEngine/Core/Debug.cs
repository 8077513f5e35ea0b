// Stands in for the Unity engine: Debug, which prints the game's log lines to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Every line goes here; the host or a test may swap it (default: standard output).</summary>
        public static Action<string> LogSink = line => Console.WriteLine(line);

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);

        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f)
        {
        }

        private static void Write(string prefix, object message)
        {
            LogSink?.Invoke(prefix + (message == null ? "Null" : message.ToString()));
        }
    }
}
