/*
 * Records memory snapshots on iOS only, appending one JSON line per event to a file in persistent
 * data. A persistent object created after the first scene load reports scene loads and unloads,
 * pause, quit and a two-second timer, while static Mark and MemoryWarning let other code add
 * events. Every event passes through Write.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace DradeRa.Performance {
    public sealed class IOSMemoryTelemetry : MonoBehaviour {
        private static IOSMemoryTelemetry instance;
        string path; float nextSample; int warnings; bool stopped; bool nativeUnavailable;
        /// <summary>
        /// Once the file reaches 128 KiB, the next write copies it over ".previous" and empties it,
        /// so roughly two files of that size at most remain.
        /// </summary>
        const long MaximumFileBytes = 131072;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Initialize() { if (Application.platform != RuntimePlatform.IPhonePlayer) return; var holder = new GameObject("iOS bounded memory evidence"); DontDestroyOnLoad(holder); instance = holder.AddComponent<IOSMemoryTelemetry>(); instance.path = System.IO.Path.Combine(Application.persistentDataPath, "ios-memory-events.jsonl"); SceneManager.sceneLoaded += instance.Loaded; SceneManager.sceneUnloaded += instance.Unloaded; instance.Write("process-start"); }
        void Loaded(Scene scene, LoadSceneMode mode) => Write("scene-loaded:" + scene.name); void Unloaded(Scene scene) => Write("scene-unloaded:" + scene.name);
        /// <summary>
        /// nextSample starts at 0, so the first frame samples at once; after that it samples every
        /// 2 real seconds, e.g. 10.3 then 12.3.
        /// </summary>
        void Update() { if (Time.realtimeSinceStartup < nextSample) return; nextSample = Time.realtimeSinceStartup + 2f; Write("sample"); }
        void OnApplicationPause(bool paused) => Write(paused ? "paused" : "resumed"); void OnApplicationQuit() => Write("normal-quit");
        /// <summary>
        /// Clearing instance only when it is this one keeps Mark and MemoryWarning from writing
        /// through a destroyed component.
        /// </summary>
        void OnDestroy() { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneUnloaded -= Unloaded; if (instance == this) instance = null; }
        public static void Mark(string phase) { if (instance) instance.Write(phase); } public static void MemoryWarning() { if (!instance) return; instance.warnings++; instance.Write("memory-warning"); }
        readonly uint[] nativeInfo = new uint[256];
        [Serializable] sealed class Sample { public string utc, phase, scene; public double uptime; public long unityBytes; public int mipLimit, warnings; public long physicalBytes = -1, availableBytes = -1; }
        /// <summary>
        /// Any file exception sets stopped, and every later Write then returns early for the rest
        /// of the run.
        /// </summary>
        void Write(string phase) { if (stopped || string.IsNullOrEmpty(path)) return; var sample = new Sample { utc = DateTime.UtcNow.ToString("O"), phase = phase, scene = SceneManager.GetActiveScene().name, uptime = Time.realtimeSinceStartupAsDouble, unityBytes = Profiler.GetTotalAllocatedMemoryLong(), mipLimit = QualitySettings.globalTextureMipmapLimit, warnings = warnings }; try { if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length >= MaximumFileBytes) { System.IO.File.Copy(path, path + ".previous", true); System.IO.File.WriteAllText(path, string.Empty); } System.IO.File.AppendAllText(path, JsonUtility.ToJson(sample) + "\n"); } catch (Exception) { stopped = true; } }
    }
}
