/*
 * Runs a periodic fishing trip for a Haven resident. Update starts a trip once the interval has
 * passed and every condition allows it; each outbound leg is a temporary assignment to the next
 * waypoint and finally to the basket, and completion callbacks chain the legs. At the basket, a
 * coroutine holds a resident activity for fishingSeconds, adds fish to save data if it is not
 * interrupted, then walks the waypoints in reverse. A timed message feeds the HUD prompt, and
 * OnDisable ends any activity or assignment still running.
 */
using System;
using System.Collections;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Gale returns to the Haven on a deliberately limited routine and adds
    /// shared fish to Haven use through the existing Shoreline Basket path.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(DragonetteRecoveryController))]
    public sealed class GaleFishingRoutine : MonoBehaviour, IGameplayHudSource
    {
        [SerializeField, Min(30f)] private float routineInterval = 180f;
        [SerializeField, Range(1, 3)] private int catchPerTrip = 1;
        [SerializeField, Min(1f)] private float fishingSeconds = 8f;
        [SerializeField] private Transform shorelineBasket;
        [SerializeField] private Transform[] approachWaypoints = Array.Empty<Transform>();
        /// <summary>
        /// The first trip comes after the smaller of this and the interval, so 25 s with the
        /// defaults.
        /// </summary>
        [SerializeField, Min(5f)] private float firstTripDelay = 25f;
        private DragonetteRecoveryController recovery;
        private float nextRoutineTime;
        private float messageUntil;
        private string message;
        /// <summary>
        /// Nonzero while an assignment is outstanding, which blocks Update from starting another
        /// trip.
        /// </summary>
        private int assignmentToken;
        private bool fishing;
        /// <summary>
        /// Current leg: a value equal to the waypoint count means the basket leg, and -1 means the
        /// return walk is done.
        /// </summary>
        private int waypointIndex;
        private bool returningFromFishing;

        public void Configure(Transform basket, float intervalSeconds = 180f, int fishPerTrip = 1)
        {
            shorelineBasket = basket;
            // Values are clamped to at least 30 s and 1..3 fish; an already scheduled next trip
            // time is left unchanged.
            routineInterval = Mathf.Max(30f, intervalSeconds);
            catchPerTrip = Mathf.Clamp(fishPerTrip, 1, 3);
        }
        private void Awake()
        {
            recovery = GetComponent<DragonetteRecoveryController>();
            nextRoutineTime = Time.time + Mathf.Min(firstTripDelay, routineInterval);
        }

        private void Update()
        {
            // A trip waits until fishing and movement are idle, the interval is due, the mission
            // is complete, and the resident is at the Haven, not following the player and not
            // expected for a meal.
            if (fishing || assignmentToken != 0 || Time.time < nextRoutineTime || shorelineBasket == null || recovery == null
                || !MissionTimelineController.IsComplete("gale-fishing-friends")
                || !recovery.IsResidentAtHaven || recovery.IsFollowingPlayer || HavenHouseholdMealService.IsResidentExpectedForMeal(recovery)) return;
            returningFromFishing = false;
            waypointIndex = 0;
            // If the first leg cannot start, nextRoutineTime is not advanced, so the trip is tried
            // again next frame.
            if (!TryStartLeg()) return;
            // The interval is counted from the start of the trip, not from its end.
            nextRoutineTime = Time.time + routineInterval;
            message = "Gale is visiting the shoreline basket";
            messageUntil = Time.time + 4f;
        }

        private bool TryStartLeg()
        {
            // Once the index passes the last waypoint, the target is the basket.
            Transform target = waypointIndex < approachWaypoints.Length ? approachWaypoints[waypointIndex] : shorelineBasket;
            DragonetteActivityAssignment assignment = new DragonetteActivityAssignment(this, target, OnAssignmentCompleted, 0.8f, 45f, 7f, 0.15f, false, 70);
            if (!recovery.TryBeginTemporaryAssignment(assignment, out assignmentToken)) return false;
            return true;
        }

        private void OnAssignmentCompleted(DragonetteAssignmentResult result)
        {
            // Cleared first so the Update gate can reopen; the !this check stops work after the
            // component is destroyed.
            assignmentToken = 0;
            if (!this) return;
            if (result == DragonetteAssignmentResult.Completed)
            {
                if (returningFromFishing)
                {
                    // The return walk counts down: with two waypoints it visits 1, then 0, and
                    // reaching -1 ends the trip.
                    waypointIndex--;
                    if (waypointIndex >= 0) TryStartLeg();
                    else returningFromFishing = false;
                    return;
                }
                // The outbound walk counts up: with two waypoints it visits 0 and 1, then index 2
                // targets the basket.
                if (waypointIndex < approachWaypoints.Length)
                {
                    waypointIndex++;
                    TryStartLeg();
                    return;
                }
                // Fishing starts only if the recovery controller accepts the resident activity.
                if (shorelineBasket != null && recovery.TryBeginResidentActivity(this, shorelineBasket)) StartCoroutine(FishAtShoreline());
            }
            else
            {
                // The message depends on whether the trip was cancelled or superseded, or failed
                // to reach its target; no fish are added.
                message = result == DragonetteAssignmentResult.Cancelled || result == DragonetteAssignmentResult.Superseded ? "Gale paused her fishing trip" : "Gale could not reach the shoreline basket";
                messageUntil = Time.time + 4f;
                Debug.LogWarning($"STARSCALE_ROUTINE assignment={result}; no fish deposited.", this);
                // An index of -1 or past the end reports the basket as the target.
                Transform target = waypointIndex >= 0 && waypointIndex < approachWaypoints.Length ? approachWaypoints[waypointIndex] : shorelineBasket;
                string targetPosition = target ? target.position.ToString("F2") : "unavailable";
                Debug.Log($"GALE_FISHING_ROUTE position={transform.position:F2} waypoint={waypointIndex} target={targetPosition}", this);
            }
        }

        private void OnDisable()
        {
            StopAllCoroutines();
            fishing = false;
            if (recovery != null) recovery.EndResidentActivity(this);
            if (assignmentToken != 0 && recovery != null) recovery.CancelTemporaryAssignment(assignmentToken, DragonetteAssignmentCancelReason.Disabled);
            assignmentToken = 0;
        }

        private IEnumerator FishAtShoreline()
        {
            fishing = true;
            message = "Gale is watching for fish at the shoreline";
            messageUntil = Time.time + fishingSeconds;
            float until = Time.time + fishingSeconds;
            while (Time.time < until && recovery.IsPerformingResidentActivity && !recovery.IsFollowingPlayer) yield return null;
            // Fish are added only if the resident is still performing and not following when the
            // wait ends.
            if (recovery.IsPerformingResidentActivity && !recovery.IsFollowingPlayer) DepositCatch();
            recovery.EndResidentActivity(this);
            fishing = false;
            // The return walk runs only when waypoints exist and the resident is not following;
            // otherwise the trip ends at the basket.
            if (!recovery.IsFollowingPlayer && approachWaypoints.Length > 0)
            {
                returningFromFishing = true;
                waypointIndex = approachWaypoints.Length - 1;
                TryStartLeg();
            }
        }

        private void DepositCatch()
        {
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Guppy, catchPerTrip);
            message = string.Format("Gale returned with {0} fish for the Haven", catchPerTrip);
            messageUntil = Time.time + 5f;
            Debug.Log($"STARSCALE_ROUTINE deposited={catchPerTrip} raw={DradeRaSave.FishInventory} interval={routineInterval:0}s.", this);
        }
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default(GameplayHudPrompt);
            // The prompt shows only until messageUntil, at priority 66.
            if (Time.time >= messageUntil) return false;
            prompt = new GameplayHudPrompt("Gale's fishing routine", message, string.Empty, "A visible, limited contribution", 66, new Color(0.42f, 0.9f, 1f));
            return true;
        }
    }
}
