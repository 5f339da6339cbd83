/*
 * A coroutine runs every checkInterval real seconds. It measures the flat distance from this
 * island to the nearer of the camera and player, and loads the named scene additively when that
 * distance is within loadDistance, when the player or a companion is inside occupiedRadius, or
 * when an admin request or activity owner holds it. It unloads the scene when past unloadDistance,
 * unoccupied and unheld. Static loadingOwner and pendingLoad let only one streamer's load run at a
 * time. The exterior object stays active until an IslandDetailReady marker in the loaded scene
 * reports ready. Any failure latches failed, which stops all further loading and unloading by this
 * instance.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Environments
{
    /// <summary>Loads a private detail scene when the island and visiting companions are near.
    /// Logical visit intent and failure suspend unloading until observers and companions leave.</summary>
    public sealed class IslandSceneStreamer : MonoBehaviour
    {
        /// <summary>
        /// Shared by every streamer. It is cleared by the completion callback, by the finally
        /// block, and by OnDestroy of the owner.
        /// </summary>
        private static IslandSceneStreamer loadingOwner;
        /// <summary>
        /// The last started load, also shared, so a streamer waits while any load is still running.
        /// </summary>
        private static AsyncOperation pendingLoad;
        [SerializeField] private string destinationScene;
        [SerializeField] private Transform[] companions = Array.Empty<Transform>();
        [SerializeField] private GameObject distantExterior;
        [SerializeField] private Transform player;
        [SerializeField] private Camera observer;
        [SerializeField, Min(1f)] private float loadDistance = 650f;
        [SerializeField, Min(1f)] private float unloadDistance = 850f;
        [SerializeField, Min(1f)] private float occupiedRadius = 260f;
        [SerializeField, Min(.1f)] private float checkInterval = .5f;
        private bool quitting;
        private bool failed;
        private bool adminVisitRequested;
        /// <summary>
        /// Only one owner holds an activity visit at a time.
        /// </summary>
        private UnityEngine.Object activityVisitOwner;

        public bool TryHoldForActivity(UnityEngine.Object owner)
        {
            // Null or destroyed owners are refused. A holder that has since been destroyed reads
            // as null, so a new owner can take over. The current holder asking again gets true.
            if (!owner || activityVisitOwner && activityVisitOwner != owner) return false;
            activityVisitOwner = owner; return true;
        }

        /// <summary>
        /// A release from anyone but the current holder is ignored.
        /// </summary>
        public void ReleaseActivity(UnityEngine.Object owner)
        { if (activityVisitOwner == owner) activityVisitOwner = null; }
        public string AdminSceneName => destinationScene;
        public bool AdminDetailReady => DetailIsReady();
        public void RequestAdminVisit(bool requested) => adminVisitRequested = requested;

        public bool DetailLoaded => SceneManager.GetSceneByName(destinationScene).isLoaded;
        public bool ProxyVisible => distantExterior && distantExterior.activeSelf;

        public bool IsOccupied => Inside(player) || Array.Exists(companions, Inside);

        /// <summary>
        /// Strict comparisons with separate thresholds give hysteresis. With load 650 and unload
        /// 850, a loaded island at 700 neither loads nor unloads.
        /// </summary>
        public static bool ShouldLoad(float distance, float load) => distance < load;
        public static bool ShouldUnload(float distance, float unload, bool occupied) => distance > unload && !occupied;

        private bool Inside(Transform actor)
        {
            if (!actor || !actor.gameObject.activeInHierarchy) return false;
            // Distance is horizontal only. With a radius of 260, the squared comparison is against
            // 67600.
            var delta = actor.position - transform.position; delta.y = 0;
            return delta.sqrMagnitude < occupiedRadius * occupiedRadius;
        }

        public void SetDistantExterior(GameObject exterior)
        {
            // The exterior starts hidden only if the detail is already ready.
            if (!exterior || exterior.transform.parent != transform) throw new ArgumentException("Exterior must be a direct child of its island owner.");
            distantExterior = exterior; distantExterior.SetActive(!DetailIsReady());
        }

        private bool DetailIsReady()
        {
            var scene = SceneManager.GetSceneByName(destinationScene);
            if (!scene.isLoaded) return false;
            // Inactive objects are skipped by this search, and only the first marker under each
            // root is checked. Any ready marker makes the detail ready.
            foreach (var root in scene.GetRootGameObjects()) { var marker = root.GetComponentInChildren<IslandDetailReady>(); if (marker != null && marker.IsReady) return true; }
            return false;
        }

        private IEnumerator Start()
        {
            // Requires occupiedRadius < loadDistance < unloadDistance, which the defaults 260 <
            // 650 < 850 meet. On failure, the coroutine ends and the exterior keeps whatever state
            // it has.
            if (!distantExterior || !player || string.IsNullOrWhiteSpace(destinationScene) || loadDistance <= occupiedRadius || unloadDistance <= loadDistance)
            {
                Debug.LogError("Island streaming references or distances invalid; retaining exterior.", this); yield break;
            }

            // The wait uses real time, so streaming keeps running while timeScale is 0.
            distantExterior.SetActive(!DetailIsReady()); var interval = new WaitForSecondsRealtime(checkInterval);
            while (!quitting)
            {
                if (!observer) observer = Camera.main;
                if (observer && !failed)
                {
                    // This also covers a detail scene loaded by someone else that becomes ready
                    // later.
                    if (DetailLoaded && distantExterior.activeSelf && DetailIsReady()) distantExterior.SetActive(false);
                    var observerDistance = observer.transform.position - transform.position; observerDistance.y = 0;
                    var playerDistance = player.position - transform.position; playerDistance.y = 0;
                    float nearest = Mathf.Min(observerDistance.magnitude, playerDistance.magnitude);
                    // Any one of these reasons starts a load, even when both camera and player are
                    // far away.
                    if (!DetailLoaded && (ShouldLoad(nearest, loadDistance) || IsOccupied || adminVisitRequested || activityVisitOwner))
                    {
                        // One streamer may own a bounded clone; waiting UI must not create an unbounded queue.
                        if (loadingOwner) { yield return interval; continue; }
                        // A load started by another streamer is still running, so this check waits
                        // rather than starting a second one.
                        if (pendingLoad != null && !pendingLoad.isDone) { yield return interval; continue; }
                        // A scene that cannot be loaded latches failed while keeping the exterior
                        // visible.
                        if (!Application.CanStreamedLevelBeLoaded(destinationScene))
                        { failed = true; distantExterior.SetActive(true); Debug.LogError("Island detail unavailable; preserving collidable exterior: " + destinationScene, this); yield return interval; continue; }
                        // Ownership is claimed before starting, so other streamers wait during the
                        // whole load.
                        loadingOwner = this;
                        AsyncOperation load = null;
                        try { load = SceneManager.LoadSceneAsync(destinationScene, LoadSceneMode.Additive); }
                        catch (Exception exception) { failed = true; distantExterior.SetActive(true); Debug.LogError("Island detail could not start; exterior retained: " + exception.Message, this); }
                        if (load != null)
                        {
                            pendingLoad = load;
                            var target = destinationScene;
                            // The callback captures the scene name. If this streamer was destroyed
                            // during the load, it unloads the scene unless another active streamer
                            // targets the same name.
                            load.completed += completed =>
                            {
                                if (pendingLoad == completed) pendingLoad = null;
                                if (loadingOwner == this) loadingOwner = null;
                                if (!this && Application.isPlaying && !quitting)
                                {
                                    var scene = SceneManager.GetSceneByName(target);
                                    var stillDemanded = FindObjectsByType<IslandSceneStreamer>(FindObjectsSortMode.None).Any(owner => owner.isActiveAndEnabled && owner.destinationScene == target);
                                    if (scene.isLoaded && !stillDemanded) SceneManager.UnloadSceneAsync(scene);
                                }
                            };
                            // The finally block gives up ownership if the callback has not already
                            // done so.
                            try { yield return load; }
                            finally { if (loadingOwner == this) loadingOwner = null; }
                        }
                        else if (loadingOwner == this) loadingOwner = null;
                        // A load that could not start skips the readiness check and waits for the
                        // next tick.
                        if (failed) { yield return interval; continue; }
                        // Readiness is checked once right after loading. Land that is not ready
                        // latches failed and keeps the exterior.
                        if (DetailLoaded)
                        {
                            if (DetailIsReady()) distantExterior.SetActive(false);
                            else { failed = true; Debug.LogError("Island detail loaded without validated land; exterior retained.", this); }
                        }
                        else { failed = true; Debug.LogError("Island detail failed to load; exterior retained.", this); }
                    }
                    else if (DetailLoaded && !adminVisitRequested && !activityVisitOwner && ShouldUnload(nearest, unloadDistance, IsOccupied))
                    { distantExterior.SetActive(true); var unload = SceneManager.UnloadSceneAsync(destinationScene); if (unload != null) yield return unload; }
                }
                yield return interval;
            }
        }

        /// <summary>
        /// Set so that OnDestroy and the load callback skip unloading while the application is
        /// shutting down.
        /// </summary>
        private void OnApplicationQuit() => quitting = true;

        /// <summary>
        /// Destroying a streamer while playing unloads its detail scene, even if another streamer
        /// uses the same scene.
        /// </summary>
        private void OnDestroy()
        { if (loadingOwner == this) loadingOwner = null; if (!quitting && Application.isPlaying && DetailLoaded) SceneManager.UnloadSceneAsync(destinationScene); }
    }
}
