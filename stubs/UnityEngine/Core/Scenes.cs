// Stand-in for the Unity engine: scenes. The build's scenes are named below; they start empty (their
// content is not written) unless PlayerLoopRunner.SceneContents holds a builder for the name. Loads and
// unloads take effect at the start of the next frame of the PlayerLoopRunner. Written from the callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.Data Data => SceneManager.DataOf(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null && !Data.gone;

        IEnumerable<GameObject> Roots()
        {
            int h = m_Handle;
            return PlayerLoopRunner.LiveGameObjects().Where(g => g.transform.m_parent == null && g.m_scene.m_Handle == h);
        }
        public GameObject[] GetRootGameObjects()
        {
            if (Data == null) throw new ArgumentException("The scene is invalid.");
            if (!isLoaded) throw new ArgumentException("The scene is not loaded.");
            return Roots().ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public string name, path; public int buildIndex, handle; public bool loaded, gone; }
        sealed class Pending { public bool load; public string name; public LoadSceneMode mode; public Scene scene; public AsyncOperation op; public int frame; }

        static readonly string[] buildScenes = { "LoadingScreen", "CartoonDargonVerySmall", "CrystalCave", "ShippingOcean",
            "Cloudfern", "Emberreach", "Bamboohush", "Lagoonveil" };
        const int DontDestroyHandle = 1;
        static readonly Dictionary<int, Data> scenes = new();
        static readonly List<Data> loaded = new();
        static readonly List<Pending> pending = new();
        static int nextHandle = DontDestroyHandle;
        static Data active, loading;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => buildScenes.Length;

        internal static Data DataOf(int handle) => scenes.TryGetValue(handle, out Data d) ? d : null;
        internal static Scene DontDestroyScene => new(DontDestroyHandle);
        internal static int BuildIndexOf(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return -1;
            string n = Path.GetFileNameWithoutExtension(nameOrPath);
            return Array.IndexOf(buildScenes, n);
        }
        internal static string BuildScenePath(int index) => index >= 0 && index < buildScenes.Length ? "Assets/" + buildScenes[index] + ".unity" : "";

        internal static void Reset()
        {
            scenes.Clear(); loaded.Clear(); pending.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            active = loading = null;
            nextHandle = DontDestroyHandle;
            scenes[DontDestroyHandle] = new Data { name = "DontDestroyOnLoad", path = "", buildIndex = -1, handle = DontDestroyHandle, loaded = true };
        }
        static SceneManager() { Reset(); }

        static Data Create(string name, int buildIndex)
        {
            var d = new Data { name = name, buildIndex = buildIndex, path = buildIndex >= 0 ? BuildScenePath(buildIndex) : "", handle = ++nextHandle, loaded = true };
            scenes[d.handle] = d;
            loaded.Add(d);
            return d;
        }

        // New objects go into the scene being loaded, else the active scene (an empty untitled scene is
        // made when none is loaded).
        internal static Scene SceneForNewObjects() => new((loading ?? active ?? (active = Create("", -1))).handle);

        public static Scene GetActiveScene() => new((active ?? (active = Create("", -1))).handle);
        public static bool SetActiveScene(Scene scene)
        {
            Data d = scene.Data;
            if (d == null || !d.loaded || d.gone || d.handle == DontDestroyHandle) return false;
            Scene old = active != null ? new Scene(active.handle) : default;
            active = d;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= loaded.Count) throw new ArgumentException("Invalid scene index " + index);
            return new Scene(loaded[index].handle);
        }
        public static Scene GetSceneByName(string name)
        {
            Data d = loaded.FirstOrDefault(s => s.name == name || s.path == name);
            return d != null ? new Scene(d.handle) : default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            Data d = loaded.FirstOrDefault(s => s.buildIndex == buildIndex && buildIndex >= 0);
            return d != null ? new Scene(d.handle) : default;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= buildScenes.Length)
            {
                Debug.LogError($"Scene with build index: {sceneBuildIndex} couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return LoadSceneAsync(buildScenes[sceneBuildIndex], mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = BuildIndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            // The operation reports progress 0.9 as soon as it is queued, unlike Unity, where
            // progress rises from 0 while the scene loads and stops at 0.9 only while
            // allowSceneActivation is false.
            var op = new AsyncOperation { m_progress = 0.9f };
            pending.Add(new Pending { load = true, name = buildScenes[index], mode = mode, op = op, frame = Time.frameCount });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        /// <summary>
        /// The options argument is ignored in this stub, so UnloadAllEmbeddedSceneObjects does no
        /// more than None, unlike Unity, where it also unloads the scene's embedded objects.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            Data d = scene.Data;
            if (d == null || !d.loaded || d.handle == DontDestroyHandle) { Debug.LogError("Scene to unload is invalid"); return null; }
            if (loaded.Count(s => s.loaded) <= 1) { Debug.LogWarning("Unloading the last loaded scene " + d.path + "(" + d.name + "), is not supported."); return null; }
            var op = new AsyncOperation();
            pending.Add(new Pending { load = false, scene = scene, op = op, frame = Time.frameCount });
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go || !scene.IsValid() || !scene.isLoaded) throw new ArgumentException("Scene or GameObject is invalid.");
            if (go.transform.m_parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            go.m_scene = scene;
        }

        // The start of a frame: loads and unloads asked for in an earlier frame take effect, in order.
        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                Pending p = pending[0];
                if (p.frame >= Time.frameCount) return;
                if (p.load && !p.op.allowSceneActivation) return;
                pending.RemoveAt(0);
                try { if (p.load) Load(p.name, p.mode); else Unload(p.scene.Data); }
                catch (Exception e) { Debug.LogException(e); }
                p.op.Complete();
            }
        }

        static void Unload(Data d)
        {
            if (d == null || !d.loaded) return;
            var scene = new Scene(d.handle);
            foreach (GameObject root in scene.GetRootGameObjects()) PlayerLoopRunner.DestroyNow(root);
            d.loaded = false;
            d.gone = true;
            loaded.Remove(d);
            if (active == d)
            {
                active = loaded.FirstOrDefault();
                if (active != null) activeSceneChanged?.Invoke(scene, new Scene(active.handle));
            }
            sceneUnloaded?.Invoke(scene);
        }

        internal static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (Data d in loaded.ToArray())
                {
                    var old = new Scene(d.handle);
                    foreach (GameObject root in old.GetRootGameObjects()) PlayerLoopRunner.DestroyNow(root);
                    d.loaded = false;
                    d.gone = true;
                    loaded.Remove(d);
                    sceneUnloaded?.Invoke(old);
                }
                Time.s_levelLoad = Time.s_time;
            }
            Data made = Create(name, BuildIndexOf(name));
            Populate(made);
            if (mode == LoadSceneMode.Single || active == null)
            {
                Scene old = active != null ? new Scene(active.handle) : default;
                active = made;
                activeSceneChanged?.Invoke(old, new Scene(made.handle));
            }
            sceneLoaded?.Invoke(new Scene(made.handle), mode);
        }

        // The first scene at start-up: made (and active) before the BeforeSceneLoad bootstraps run, so what
        // they create lands in it; its content and sceneLoaded follow with FinishFirstScene.
        internal static void BeginFirstScene(string name)
        {
            Data made = Create(name, BuildIndexOf(name));
            active = made;
        }
        internal static void FinishFirstScene()
        {
            Populate(active);
            activeSceneChanged?.Invoke(default, new Scene(active.handle));
            sceneLoaded?.Invoke(new Scene(active.handle), LoadSceneMode.Single);
        }

        static void Populate(Data d)
        {
            if (!PlayerLoopRunner.SceneContents.TryGetValue(d.name, out Action<Scene> build)) return;
            Data before = loading;
            loading = d;
            try { build(new Scene(d.handle)); }
            catch (Exception e) { Debug.LogException(e); }
            finally { loading = before; }
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.BuildScenePath(buildIndex);
    }
}
