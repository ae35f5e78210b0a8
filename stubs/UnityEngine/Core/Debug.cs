// Stand-in for Unity's engine: Debug writes to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// The host may redirect the log (tests read it); by default it goes to the console.
        public static Action<string> Sink { get; set; } = Console.WriteLine;

        public static void Log(object message) { Sink(message?.ToString() ?? "Null"); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogWarning(object message) { Sink("Warning: " + message); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message) { Sink("Error: " + message); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception exception) { Sink("Exception: " + exception); }
        /// The renderer draws no pixels, so a debug line shows nothing.
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
    }
}
