// Stand-in for the Unity engine: Application (a Linux player, not the editor), RuntimePlatform and
// SystemInfo. Quit asks the PlayerLoopRunner to stop after the current frame with the given exit code.
// persistentDataPath is $UNITY_PERSISTENT_DATA_PATH when set, else a folder under the home folder.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, tvOS = 31,
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;
        public static event Action quitting;

        [ThreadStatic] static bool inLogCallback;
        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            if (inLogCallback) return;
            inLogCallback = true;
            try { logMessageReceivedThreaded?.Invoke(message, stackTrace, type); logMessageReceived?.Invoke(message, stackTrace, type); }
            finally { inLogCallback = false; }
        }
        internal static void RaiseQuitting() { quitting?.Invoke(); }
        internal static void RaiseLowMemory() { lowMemory?.Invoke(); }
        internal static void ResetState()
        {
            logMessageReceived = null; logMessageReceivedThreaded = null; lowMemory = null; quitting = null;
            targetFrameRate = -1; runInBackground = false;
        }

        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Always true here, while Unity reports whether the player window currently has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string version => "1.0";
        public static string productName => "DradeRa";
        public static string companyName => "DefaultCompany";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => PlayerLoopRunner.RequestQuit(exitCode);
        /// <summary>
        /// Only logs the address; Unity hands it to the system's default handler, such as a
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
    }

    public enum SystemLanguage { English = 10, Unknown = 42 }

    public static class SystemInfo
    {
        /// <summary>
        /// Taken from the runtime's figure of memory available to the process, which can be lower
        /// than the machine's physical memory that Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static bool supportsInstancing => true;
        public static string graphicsDeviceName => "Null Device";
        public static string deviceModel => "PC";
        /// <summary>
        /// Always true here; Unity asks the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
