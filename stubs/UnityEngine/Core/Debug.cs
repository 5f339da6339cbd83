// Stand-in for the Unity engine: Debug (log to the console and to Application.logMessageReceived;
// DrawLine/DrawRay draw nothing), Gizmos (draw nothing), ScreenCapture (a blank image of the screen's
// size) and the Profiler (the process's own GC figures). Written from the callers.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object gate = new();
        /// <summary>
        /// Fixed at false here, while Unity reports true in a development player build.
        /// </summary>
        public static bool isDebugBuild => false;

        internal static void Write(LogType type, string message, string stackTrace)
        {
            lock (gate)
            {
                TextWriter w = type == LogType.Log || type == LogType.Warning ? Console.Out : Console.Error;
                w.WriteLine(type == LogType.Exception && !string.IsNullOrEmpty(stackTrace) ? message + "\n" + stackTrace : message);
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }
        static string Text(object message) => message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message), "");
        /// <summary>
        /// The context object is dropped and only the message is logged; Unity keeps it so the
        /// editor console can point at that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", Environment.StackTrace); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message), Environment.StackTrace); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, Environment.StackTrace); }
        public static void Assert(bool condition, object message, Object context) => Assert(condition, message);
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int scale = Math.Max(1, superSize);
            return new Texture2D(Screen.width * scale, Screen.height * scale);
        }
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// Writes a blank image to the file at once; Unity captures the rendered frame and writes
        /// the file later, once rendering of the frame is done.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            Texture2D shot = CaptureScreenshotAsTexture(superSize);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
            Object.DestroyImmediate(shot);
        }
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static bool enabled { get; set; }
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
    }
}
