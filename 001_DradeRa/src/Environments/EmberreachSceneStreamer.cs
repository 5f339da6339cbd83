/*
 * Loads the Emberreach detail scene additively around this object and swaps it with a distant
 * exterior proxy. A coroutine started in Start polls every half second of real time. It measures
 * the horizontal distance to the main camera, or to a bound travelling player if that is closer,
 * and loads inside loadDistance and unloads beyond unloadDistance; the gap keeps it from toggling
 * at a single boundary. While an owner holds it through TryHoldForActivity, the scene stays loaded
 * regardless of distance until that owner releases. Destroying the component, outside of
 * application quit, also unloads the scene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Environments
{
    public sealed class EmberreachSceneStreamer : MonoBehaviour
    {
        [SerializeField] private string destinationScene = "Emberreach";
        [SerializeField] private GameObject distantExterior;
        [SerializeField] private float loadDistance = 650f;
        [SerializeField] private float unloadDistance = 850f;
        private Camera observer;
        private Transform travellingPlayer;
        private Object travelOwner;
        private bool quitting;

        public void BindTravellingPlayer(Transform actor) { travellingPlayer = actor; }
        public bool TryHoldForActivity(Object owner)
        {
            // Only one owner holds at a time, and the current owner may hold again. A destroyed
            // owner compares as false, so it no longer blocks others.
            if (!owner || (travelOwner && travelOwner != owner)) return false;
            travelOwner = owner;
            return true;
        }
        /// <summary>
        /// Calls from anyone but the current owner are ignored.
        /// </summary>
        public void ReleaseActivity(Object owner) { if (travelOwner == owner) travelOwner = null; }
        private void OnApplicationQuit() { quitting = true; }
        public bool DetailLoaded => SceneManager.GetSceneByName(destinationScene).isLoaded;
        public bool ProxyVisible => distantExterior && distantExterior.activeSelf;

        public void Configure(GameObject proxy) { distantExterior = proxy; }

        private IEnumerator Start()
        {
            // Requires unloadDistance above loadDistance. With 650 and 850, a distance of 700
            // triggers neither, so the current state is kept.
            if (!distantExterior || unloadDistance <= loadDistance)
            {
                Debug.LogError("[Emberreach] Invalid exterior or streaming distances", this);
                yield break;
            }
            WaitForSecondsRealtime interval = new WaitForSecondsRealtime(0.5f);
            while (true)
            {
                // Camera.main is resolved again whenever the cached camera is missing or
                // destroyed.
                if (!observer) observer = Camera.main;
                if (observer)
                {
                    Vector3 offset = observer.transform.position - transform.position;
                    // Height is ignored, so flying high above the site does not unload it.
                    offset.y = 0f;
                    float distance = offset.magnitude;
                    if (travellingPlayer)
                    {
                        Vector3 playerOffset = travellingPlayer.position - transform.position;
                        playerOffset.y = 0f;
                        // The nearer of the two counts: camera at 900 and player at 600 gives 600,
                        // which loads.
                        distance = Mathf.Min(distance, playerOffset.magnitude);
                    }
                    if (distance < loadDistance || travelOwner)
                    {
                        if (!DetailLoaded)
                        {
                            AsyncOperation load = SceneManager.LoadSceneAsync(destinationScene, LoadSceneMode.Additive);
                            // A null operation stops the coroutine for good and leaves the proxy
                            // visible.
                            if (load == null) { Debug.LogError("[Emberreach] Detail scene unavailable; retaining exterior", this); yield break; }
                            yield return load;
                            // The proxy is hidden only once the scene really reports loaded.
                            if (DetailLoaded)
                            {
                                distantExterior.SetActive(false);
                                Debug.Log("EMBERREACH_STREAM loaded=True proxy=False");
                            }
                            // After a load, the unload check is skipped for this pass.
                            yield return interval;
                            continue;
                        }
                    }
                    if (distance > unloadDistance && !travelOwner && DetailLoaded)
                    {
                        // The proxy is shown before the unload starts, so the area never appears
                        // empty.
                        distantExterior.SetActive(true);
                        AsyncOperation unload = SceneManager.UnloadSceneAsync(destinationScene);
                        if (unload != null) yield return unload;
                        Debug.Log("EMBERREACH_STREAM loaded=False proxy=True");
                    }
                }
                yield return interval;
            }
        }

        private void OnDestroy()
        {
            // Skipped during application quit and outside play mode.
            if (!quitting && DetailLoaded && Application.isPlaying) SceneManager.UnloadSceneAsync(destinationScene);
        }
    }
}
