/*
 * After each scene load, looks for one object by hierarchy path, but only in the scene at
 * ShippingScenePath, and attaches this component there once. On Awake, the component swaps each
 * material on that object and its children, inactive ones included, for a runtime copy with render
 * queue 3030. Object positions are left as they are. A static flag records whether the swap
 * happened. OnDestroy destroys the copies and clears the flag.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Environments.Haven
{
    /// <summary>Removes one authored exterior portal crystal from scene-water refraction without relocating it.
    /// The original glass translucency and later opaque geometry remain intact; its reduced queue avoids water's background capture slot.</summary>
    [DisallowMultipleComponent]
    public sealed class HavenCrystalWaterOcclusion : MonoBehaviour
    {
        public const int TargetRenderQueue = 3030;
        private const string ShippingScenePath = "Assets/CartoonDargonVerySmall.unity";
        private const string PortalPath = "Island/Props/Crystals/GreatCrystal_02_a";
        private Material[] runtimeMaterials = Array.Empty<Material>();
        /// <summary>
        /// This flag is static, so it is shared by all instances: the most recent Awake or
        /// OnDestroy decides its value.
        /// </summary>
        public static bool IsApplied { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing the handler before adding it keeps it from being registered twice if
            // Bootstrap runs again.
            SceneManager.sceneLoaded -= HandleSceneLoaded; SceneManager.sceneLoaded += HandleSceneLoaded;
            // The already-loaded active scene is handled directly, because its load happened
            // before this subscription.
            TryInstall(SceneManager.GetActiveScene());
        }
        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode) => TryInstall(scene);
        private static void TryInstall(Scene scene)
        {
            if (scene.path != ShippingScenePath) return;
            // A missing portal, or one that already has this component, leaves the scene
            // untouched, so repeated loads never stack components.
            var portal = FindByPath(scene, PortalPath); if (portal == null || portal.GetComponent<HavenCrystalWaterOcclusion>() != null) return;
            portal.AddComponent<HavenCrystalWaterOcclusion>();
        }
        private void Awake()
        {
            var renderers = GetComponentsInChildren<Renderer>(true);
            // Distinct gives a material shared by several renderers or slots a single clone, so
            // the clone count can be smaller than the slot count.
            var originals = renderers.SelectMany(renderer => renderer.sharedMaterials).Where(material => material != null).Distinct().ToArray();
            var clones = originals.ToDictionary(material => material, material => new Material(material) { name = material.name + " (Haven Water-Safe Runtime)", renderQueue = TargetRenderQueue });
            runtimeMaterials = clones.Values.ToArray();
            foreach (var renderer in renderers)
            {
                var materials = renderer.sharedMaterials;
                // Null slots, and any material not in the dictionary, keep their original entry.
                for (int i = 0; i < materials.Length; i++) if (materials[i] != null && clones.TryGetValue(materials[i], out var clone)) materials[i] = clone;
                // The edited array is assigned back, because sharedMaterials hands out a copy of
                // the renderer's array.
                renderer.sharedMaterials = materials;
            }
            // The flag is false when there are no renderers or every material slot is null.
            IsApplied = renderers.Length > 0 && runtimeMaterials.Length > 0;
            Debug.Log($"HAVEN_CRYSTAL_WATER_OCCLUSION ready={IsApplied} path='{PortalPath}' queue={TargetRenderQueue} positionPreserved=True.", this);
        }
        private void OnDestroy() { foreach (var material in runtimeMaterials) if (material != null) Destroy(material); runtimeMaterials = Array.Empty<Material>(); IsApplied = false; }
        private static GameObject FindByPath(Scene scene, string path)
        {
            // The first path segment must match a root object's name; on duplicate root names, the
            // first match wins. Each later segment searches one child level. Any missing segment
            // makes the result null.
            string[] parts = path.Split('/'); var current = scene.GetRootGameObjects().FirstOrDefault(item => item.name == parts[0]);
            for (int i = 1; current != null && i < parts.Length; i++) current = current.transform.Find(parts[i])?.gameObject;
            return current;
        }
    }
}
