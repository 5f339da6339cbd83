/*
 * Attaches itself to the player whenever the scene "CartoonDargonVerySmall" loads, and offers two
 * test actions: setting the player stage and teleporting to a destination from a fixed list. Jump
 * is a coroutine that resolves a target point for the destination. For three streamed islands it
 * asks the island's streamer for an admin visit and waits up to 120 real-time seconds for detail
 * to be ready. It then raycasts for a flat landing surface and relocates the player above it. A
 * finally block releases the visit request and clears IsJumping on every exit of the coroutine
 * body, including each early failure. Status carries a message describing the latest outcome.
 */
using System;
using System.Collections;
using System.Linq;
using DradeRa.Community;
using DradeRa.CharacterReview;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Testing
{
    /// <summary>Small release-testing affordance for quickly changing Midnight and moving between islands.</summary>
    public sealed class SuperAdminTools : MonoBehaviour
    {
        /// <summary>
        /// The list acts as the whitelist for JumpTo. Pinewatch and Birchrest have no special case
        /// and resolve through the transform-name lookup in Jump.
        /// </summary>
        public static readonly string[] Destinations = { "Haven", "Pinewatch", "Birchrest", "Emberreach", "Bamboohush", "Lagoonveil", "Cloudfern" };
        private WowDragonController player;
        private MidnightMovementPilot pilot;
        private Vector3 home;
        public static SuperAdminTools Active { get; private set; }
        public string Status { get; private set; } = "Choose an age or island from Menu · Super admin.";
        public bool IsJumping { get; private set; }
        /// <summary>
        /// Reports Adolescent when no pilot component is present.
        /// </summary>
        public DragonetteDevelopmentStage PlayerStage => pilot ? pilot.Stage : DragonetteDevelopmentStage.Adolescent;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Unsubscribing before subscribing leaves exactly one handler even if Register runs
            // more than once.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "CartoonDargonVerySmall") return;
            // Searches inactive objects too and uses the first controller found, adding the tools
            // only if that object lacks them.
            var player = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<WowDragonController>(true)).FirstOrDefault();
            if (player && !player.GetComponent<SuperAdminTools>()) player.gameObject.AddComponent<SuperAdminTools>();
        }

        private void Start()
        {
            Active = this;
            player = GetComponent<WowDragonController>();
            pilot = GetComponent<MidnightMovementPilot>();
            var sites = Resources.Load<BamboohushSites>("BamboohushSites");
            // Haven's target is the first Bamboohush site when that asset is valid, otherwise the
            // player's position at Start.
            home = sites && sites.IsValid ? sites.Point(0) : transform.position;
        }

        private void OnDestroy() { if (Active == this) Active = null; }

        public bool SetPlayerAge(DragonetteDevelopmentStage stage)
        {
            var changed = pilot && pilot.SelectStage(stage);
            // When no stage change happens, Status shows the pilot's ReviewNotice, or a fixed
            // message when there is no pilot.
            Status = changed ? "Midnight: " + stage : pilot ? pilot.ReviewNotice : "Midnight age review is unavailable.";
            return changed;
        }

        public void JumpTo(string destination)
        {
            // Requests during a running jump and names outside Destinations are ignored without
            // updating Status.
            if (IsJumping || !Destinations.Contains(destination)) return;
            StartCoroutine(Jump(destination));
        }

        private IEnumerator Jump(string destination)
        {
            IsJumping = true;
            Status = "Preparing " + destination + "…";
            // Declared outside the try so the finally block can release the visit request.
            IslandSceneStreamer owner = null;
            try
            {
                Vector3 target;
                if (destination == "Haven") target = home;
                else if (destination == "Bamboohush")
                {
                    var sites = Resources.Load<BamboohushSites>("BamboohushSites");
                    if (!sites || !sites.IsValid) { Status = "Bamboohush landing is unavailable."; yield break; }
                    target = sites.Point(1);
                }
                else if (destination == "Lagoonveil")
                {
                    var sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
                    var route = sites ? sites.For(LagoonveilExperience.HiddenLagoon) : null;
                    if (route == null) { Status = "Lagoonveil landing is unavailable."; yield break; }
                    // Lagoonveil lands at the last point of the route for the hidden lagoon.
                    target = route.points[route.points.Length - 1];
                }
                else if (destination == "Cloudfern")
                {
                    if (!CloudfernExpedition.Active) { Status = "Cloudfern landing is unavailable."; yield break; }
                    target = CloudfernExpedition.Active.AdminLandingPoint;
                }
                else if (destination == "Emberreach")
                {
                    var sites = Resources.Load<HavenVolcanoKeepsakeSites>("HavenVolcanoKeepsakeSites");
                    if (!sites || !sites.IsValid) { Status = "Cool Emberreach landing is unavailable."; yield break; }
                    target = sites.Point(0);
                }
                else
                {
                    // Matches any transform in the scene, active or not, whose name equals the
                    // destination, and takes the first.
                    var root = SceneManager.GetSceneByName("CartoonDargonVerySmall").GetRootGameObjects()
                        .SelectMany(r => r.GetComponentsInChildren<Transform>(true)).FirstOrDefault(t => t.name == destination);
                    if (!root) { Status = destination + " is unavailable."; yield break; }
                    target = root.position;
                }

                if (destination == "Bamboohush" || destination == "Lagoonveil" || destination == "Cloudfern")
                {
                    owner = FindObjectsByType<IslandSceneStreamer>(FindObjectsSortMode.None).FirstOrDefault(s => s.AdminSceneName == destination);
                    if (!owner) { Status = "Streaming owner is unavailable for " + destination; yield break; }
                    owner.RequestAdminVisit(true);
                    // realtimeSinceStartup ignores timeScale, so the wait still times out while
                    // the game is paused.
                    var deadline = Time.realtimeSinceStartup + 120f;
                    while (owner && !owner.AdminDetailReady && Time.realtimeSinceStartup < deadline) yield return null;
                    if (!owner || !owner.AdminDetailReady) { Status = "Island did not become ready; player stayed in place."; yield break; }
                }

                // Syncs the transforms first so objects just moved or streamed in are visible to
                // the raycast.
                Physics.SyncTransforms();
                // The ray spans 100 units above and below the target. It keeps hits with a normal
                // y above .65 (slopes under about 49°) and a point above y 10.5 that are not on
                // the player, then picks the hit nearest the target's height.
                var hits = Physics.RaycastAll(target + Vector3.up * 100f, Vector3.down, 200f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => h.normal.y > .65f && h.point.y > 10.5f && !h.collider.GetComponentInParent<WowDragonController>())
                    .OrderBy(h => Mathf.Abs(h.point.y - target.y)).ToArray();
                if (hits.Length == 0) { Status = "No dry supported landing at " + destination + "; player stayed in place."; yield break; }
                var landing = hits[0].point;
                var collider = GetComponent<Collider>();
                // This is the pivot's height above the collider's bottom. If the pivot sits 1.0
                // above bounds.min, the landing is raised 1.12, so the collider rests just above
                // the surface.
                var rootWillDropToCollider = collider ? transform.position.y - collider.bounds.min.y : 0f;
                landing.y += Mathf.Max(0f, rootWillDropToCollider) + .12f;
                player.AdminRelocate(landing);
                // Syncs again so physics sees the relocated player at once.
                Physics.SyncTransforms();
                Status = "At " + destination + ". Resume when ready.";
                Debug.Log("SUPER_ADMIN_JUMP destination=" + destination + " position=" + landing + " progressionGranted=False");
                // Waits one frame before the finally block releases the island visit.
                yield return null;
            }
            finally
            {
                // Runs after success as well as after failure, so the admin visit request is
                // always withdrawn once the jump ends.
                if (owner) owner.RequestAdminVisit(false);
                IsJumping = false;
            }
        }
    }
}
