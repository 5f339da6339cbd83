/*
 * On iPhone builds, picks a memory profile from the RAM the device reports, lowers the global
 * texture mip limit, and swaps in a copy of the URP asset with a capped render scale before the
 * first scene loads. It then leaves a persistent host object carrying this component. The
 * component logs on scene loads, reclaims unused assets when scenes unload, and reacts to
 * low-memory warnings. On a warning it logs a one-off resource inventory, tightens the mip limit
 * and render scale to the profile's pressure values, and reclaims assets.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Performance
{
    /// <summary>
    /// Applies iOS-specific memory ceilings chosen from device-reported RAM.
    /// </summary>
    public sealed class IOSMemoryPolicy : MonoBehaviour
    {
        /// <summary>
        /// Two tiers only. A constrained device starts at and stays on mip limit 3 and scale 0.55.
        /// Any other device starts at mip limit 1 and WorldRenderScale (0.75), and drops to mip
        /// limit 2 and scale 0.65 under pressure.
        /// </summary>
        public readonly struct MemoryProfile
        {
            public readonly int InitialMipLimit;
            public readonly int PressureMipLimit;
            public readonly float InitialWorldScale;
            public readonly float PressureWorldScale;
            public readonly bool Constrained;

            public MemoryProfile(bool constrained)
            {
                Constrained = constrained;
                InitialMipLimit = constrained ? 3 : 1;
                PressureMipLimit = constrained ? 3 : 2;
                InitialWorldScale = constrained ? 0.55f : WorldRenderScale;
                PressureWorldScale = constrained ? 0.55f : 0.65f;
            }
        }

        public const int InitialMipmapLimit = 1;
        public const float WorldRenderScale = 0.75f;
        public const int ConstrainedMemoryCeilingMiB = 6144;
        /// <summary>
        /// ForPhysicalMemory(0) yields a constrained profile; Initialize overwrites it with the
        /// device's real profile right after AddComponent.
        /// </summary>
        MemoryProfile profile = ForPhysicalMemory(0);
        UniversalRenderPipelineAsset mobilePipeline;
        AsyncOperation cleanup;
        bool reportPending, pressureInventoryReported;

        /// <summary>
        /// The ceiling is inclusive: 6144 MiB or 4096 MiB count as constrained, 8192 MiB does not.
        /// </summary>
        public static MemoryProfile ForPhysicalMemory(int memoryMiB) => new MemoryProfile(memoryMiB <= ConstrainedMemoryCeilingMiB);

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the limits are in place
        /// before any scene assets are loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Initialize()
        {
            // On every other platform nothing is created, and no events are subscribed.
            if (Application.platform != RuntimePlatform.IPhonePlayer)
                return;
            MemoryProfile profile = ForPhysicalMemory(SystemInfo.systemMemorySize);
            QualitySettings.globalTextureMipmapLimit = profile.InitialMipLimit;
            var host = new GameObject("iOS memory policy");
            // Keeps the host, and with it the event subscriptions, alive across scene changes.
            DontDestroyOnLoad(host);
            IOSMemoryPolicy policy = host.AddComponent<IOSMemoryPolicy>();
            policy.profile = profile;
            Debug.Log("IOS_MEMORY_PROFILE constrained=" + profile.Constrained + " physicalMiB=" + SystemInfo.systemMemorySize + " initialMip=" + profile.InitialMipLimit + " worldScale=" + profile.InitialWorldScale);
            // Prefers the quality level's pipeline and falls back to the graphics default;
            // anything that is not URP leaves render scale untouched.
            var pipeline = QualitySettings.renderPipeline as UniversalRenderPipelineAsset
                ?? UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline as UniversalRenderPipelineAsset;
            if (pipeline)
            {
                // Edits a copy so that the project's pipeline asset itself is never changed at
                // runtime.
                policy.mobilePipeline = Instantiate(pipeline);
                policy.mobilePipeline.name = "iOS bounded world rendering";
                // Only ever lowers the scale. An asset at 1.0 on a constrained device becomes
                // 0.55, while an asset already at 0.5 stays at 0.5.
                policy.mobilePipeline.renderScale = Mathf.Min(pipeline.renderScale, profile.InitialWorldScale);
                QualitySettings.renderPipeline = policy.mobilePipeline;
            }
        }

        /// <summary>
        /// Runs inside AddComponent, before the profile field is assigned; it only subscribes, so
        /// the order does not matter here.
        /// </summary>
        void Awake()
        {
            Application.lowMemory += LowMemory;
            SceneManager.sceneLoaded += Loaded;
            SceneManager.sceneUnloaded += Unloaded;
        }

        /// <summary>
        /// Unsubscribes from the static events so they do not keep calling into a destroyed
        /// component.
        /// </summary>
        void OnDestroy()
        {
            Application.lowMemory -= LowMemory;
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneUnloaded -= Unloaded;
        }

        /// <summary>
        /// Dividing by 1048576 converts bytes to MiB, truncating the result. The reportPending flag
        /// allows only one Report coroutine to be waiting at a time.
        /// </summary>
        void Loaded(Scene scene, LoadSceneMode mode) { Debug.Log("IOS_MEMORY scene=" + scene.name + " allocatedMiB=" + Profiler.GetTotalAllocatedMemoryLong() / 1048576 + " textureLimit=" + QualitySettings.globalTextureMipmapLimit); if (!reportPending) StartCoroutine(Report()); }
        IEnumerator Report() { reportPending = true; yield return new WaitForSecondsRealtime(3); reportPending = false; }
        void Unloaded(Scene scene) { Reclaim(); }
        void LowMemory()
        {
            IOSMemoryTelemetry.MemoryWarning();
            Debug.LogWarning("IOS_MEMORY_WARNING allocatedMiB=" + Profiler.GetTotalAllocatedMemoryLong() / 1048576 + " textureLimit=" + QualitySettings.globalTextureMipmapLimit);
            // The inventory walks every loaded texture, mesh, terrain and clip, and it is logged
            // only on the first warning for this object's lifetime.
            if (!pressureInventoryReported)
            {
                pressureInventoryReported = true;
                var meshes = Resources.FindObjectsOfTypeAll<Mesh>();
                Debug.LogWarning("IOS_MEMORY_RESOURCES textureMiB=" + Resources.FindObjectsOfTypeAll<Texture>().Sum(t => Profiler.GetRuntimeMemorySizeLong(t)) / 1048576
                    + " meshMiB=" + meshes.Sum(m => Profiler.GetRuntimeMemorySizeLong(m)) / 1048576
                    + " readableMeshMiB=" + meshes.Where(m => m.isReadable).Sum(m => Profiler.GetRuntimeMemorySizeLong(m)) / 1048576
                    + " terrainMiB=" + Resources.FindObjectsOfTypeAll<TerrainData>().Sum(t => Profiler.GetRuntimeMemorySizeLong(t)) / 1048576
                    + " animationMiB=" + Resources.FindObjectsOfTypeAll<AnimationClip>().Sum(c => Profiler.GetRuntimeMemorySizeLong(c)) / 1048576);
            }
            // Max never loosens a limit that is already stricter. Non-constrained goes from 1 to
            // 2, and later warnings stay at 2.
            QualitySettings.globalTextureMipmapLimit = Mathf.Max(profile.PressureMipLimit, QualitySettings.globalTextureMipmapLimit);
            if (mobilePipeline)
                mobilePipeline.renderScale = Mathf.Min(mobilePipeline.renderScale, profile.PressureWorldScale);
            Reclaim();
        }

        /// <summary>
        /// If an unload is still running, the request is dropped rather than queued, so at most one
        /// UnloadUnusedAssets is in flight.
        /// </summary>
        void Reclaim()
        {
            if (cleanup == null || cleanup.isDone)
                cleanup = Resources.UnloadUnusedAssets();
        }
    }
}
