/*
 * Keeps the ocean scene loaded additively whenever the shipping scene is the one loaded, and
 * attaches water interaction to characters after each load. A load handler is registered before
 * any scene loads, and a second entry point after the first load checks the scene that is already
 * active. EnsureLoaded, guarded by the static isLoading flag and an isLoaded check, starts at most
 * one additive load at a time. The flag clears on arrival of the ocean scene, on completion of the
 * operation, or when loading can't begin.
 */
using DradeRa.Creatures.Dragonettes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Water
{
    /// <summary>
    /// Keeps the shipping terrain and its authored ocean as two ordinary editable scenes
    /// while making a launch of the shipping scene load the ocean scene additively.
    /// </summary>
    public static class ShippingOceanBootstrap
    {
        public const string ShippingSceneName = "CartoonDargonVerySmall";
        public const string OceanSceneName = "ShippingOcean";
        private const string RetiredShorelineEffectsPath = "Shoreline/Azure Waterline Effects";

        /// <summary>
        /// Set while an additive ocean load is in flight, so repeated calls don't queue a second
        /// load.
        /// </summary>
        private static bool isLoading;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            isLoading = false;
            // Removing first keeps exactly one subscription even if this runs again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void LoadForAlreadyActiveShippingScene()
        {
            // Covers the initially active scene. If sceneLoaded also reports it, the isLoading
            // guard keeps the ocean from loading twice.
            EnsureLoaded(SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The ocean scene itself never triggers EnsureLoaded. Its arrival clears the guard and
            // re-attaches interactors to any characters it brought in.
            if (string.Equals(scene.name, OceanSceneName, System.StringComparison.Ordinal))
            {
                isLoading = false;
                AttachCharacterWaterInteraction();
                return;
            }

            AttachCharacterWaterInteraction();
            EnsureLoaded(scene);
        }

        private static void EnsureLoaded(Scene scene)
        {
            if (!string.Equals(scene.name, ShippingSceneName, System.StringComparison.Ordinal))
            {
                return;
            }

            // Runs on every pass, even when the ocean is already loaded, so the retired effects
            // stay off.
            DisableRetiredShorelineEffects(scene);
            if (SceneManager.GetSceneByName(OceanSceneName).isLoaded || isLoading)
            {
                return;
            }

            isLoading = true;

            AsyncOperation operation = SceneManager.LoadSceneAsync(
                OceanSceneName,
                LoadSceneMode.Additive);
            if (operation == null)
            {
                isLoading = false;
                Debug.LogError(
                    "[ShippingOcean] Could not begin loading additive scene '" +
                    OceanSceneName + "'.");
                return;
            }

            // Attaches again once the ocean finishes loading, in case new characters arrived with
            // it.
            operation.completed += _ =>
            {
                isLoading = false;
                AttachCharacterWaterInteraction();
                Debug.Log(
                    "[ShippingOcean] Loaded additive ocean for '" +
                    ShippingSceneName + "'.");
            };
        }

        private static void AttachCharacterWaterInteraction()
        {
            // Includes inactive objects. An existing CharacterWaterInteractor is reused and
            // reconfigured rather than duplicated.
            foreach (WowDragonController dragon in Object.FindObjectsByType<WowDragonController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                CharacterWaterInteractor interactor = dragon.GetComponent<CharacterWaterInteractor>();
                if (interactor == null) interactor = dragon.gameObject.AddComponent<CharacterWaterInteractor>();
                interactor.ConfigureForCompanion(cleansing: false);
            }

            // Cleansing is companion-specific.
            foreach (DragonetteRecoveryController companion in Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // This loop runs after the dragon loop, so an object with both controllers ends up
                // with cleansing true.
                CharacterWaterInteractor interactor = companion.GetComponent<CharacterWaterInteractor>();
                if (interactor == null) interactor = companion.gameObject.AddComponent<CharacterWaterInteractor>();
                interactor.ConfigureForCompanion(cleansing: true);
            }
        }

        private static void DisableRetiredShorelineEffects(Scene scene)
        {
            foreach (GameObject go in scene.GetRootGameObjects())
            {
                // Only the first root named "Generated" is searched. The method returns after it
                // whether or not the child exists, and leaves it alone if it is already inactive.
                if (!string.Equals(go.name, "Generated", System.StringComparison.Ordinal)) continue;
                Transform retired = go.transform.Find(RetiredShorelineEffectsPath);
                if (retired == null || !retired.gameObject.activeSelf) return;
                retired.gameObject.SetActive(false);
                Debug.Log("[ShippingOcean] Disabled retired shoreline effects at 'Generated/" + RetiredShorelineEffectsPath + "'.");
                return;
            }
        }
    }
}
