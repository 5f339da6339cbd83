/*
 * Decides from mission state and save data whether the dragonette may fly or swim, and sets the
 * matching flags on its follower. While it follows the player with shared swimming, it catches the
 * nearest available fish in reach on a cooldown. Update refreshes those flags every frame and then
 * tries a catch. CatchForFriends records each catch in the save, reports it to the mission
 * timeline and sets a message. TryGetHudPrompt shows that message for three seconds.
 */
using UnityEngine;
using DradeRa.UI;
using System.Linq;
using DradeRa.Missions;

namespace DradeRa.Creatures.Dragonettes
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FollowMyLeader))]
    [RequireComponent(typeof(DragonetteRecoveryController))]
    public sealed class GaleLearningController : MonoBehaviour, IGameplayHudSource
    {
        public const string FirstFlightMissionId = "gale-first-flight";
        public const string FishingFriendsMissionId = "gale-fishing-friends";

        /// <summary>
        /// One reach serves two places: FindNearestFish filters by it, and CatchForFriends checks
        /// it again.
        /// </summary>
        [SerializeField, Min(0.5f)] private float catchDistance = 3.2f;
        [SerializeField, Min(0.25f)] private float catchCooldown = 1.5f;
        private FollowMyLeader follower;
        private DragonetteRecoveryController recovery;
        /// <summary>
        /// Time.time after which the next catch may happen. It moves forward only after a
        /// successful catch, so failed attempts cause no wait.
        /// </summary>
        private float nextCatchTime;
        /// <summary>
        /// Starts at zero, so no prompt shows until the first catch.
        /// </summary>
        private float messageUntil;
        private string message;

        public bool HasLearnedFlight => MissionTimelineController.IsComplete(FirstFlightMissionId);
        public bool HasLearnedSwimming => MissionTimelineController.IsComplete(FishingFriendsMissionId);
        /// <summary>
        /// Practising means the mission is accepted but not complete. Once it completes, this turns
        /// false and HasLearnedFlight turns true.
        /// </summary>
        public bool IsPractisingFlight => MissionTimelineController.IsAccepted(FirstFlightMissionId) && !HasLearnedFlight;
        public bool IsPractisingSwimming => MissionTimelineController.IsAccepted(FishingFriendsMissionId) && !HasLearnedSwimming;

        private void Awake()
        {
            follower = GetComponent<FollowMyLeader>();
            recovery = GetComponent<DragonetteRecoveryController>();
            RefreshCapabilities();
        }

        private void Update()
        {
            // Recomputed every frame so the flags follow mission and save changes as they happen.
            RefreshCapabilities();
            if (Time.time < nextCatchTime || follower == null || !follower.IsSharingSwimming || !IsFollowingPlayer())
                return;

            RespawningCatchableFish nearestFish = FindNearestFish();
            if (nearestFish != null)
                CatchForFriends(nearestFish);
        }

        private void RefreshCapabilities()
        {
            if (follower == null)
                return;

            // Swimming needs flight fully learned, not just practised. For example, with first
            // flight accepted but unfinished and fishing accepted, flight is allowed but swimming
            // stays off.
            follower.allowFlight = DradeRaSave.IsGaleYoung && (HasLearnedFlight || IsPractisingFlight);
            follower.allowSwimming = HasLearnedFlight && (HasLearnedSwimming || IsPractisingSwimming);
        }

        public bool CatchForFriends(RespawningCatchableFish fish)
        {
            // Public, so it re-checks Update's conditions plus the swimming lesson state for any
            // fish passed in. The cooldown is not checked here.
            if (fish == null || !fish.IsAvailable || follower == null || !follower.IsSharingSwimming || !IsFollowingPlayer() || (!HasLearnedSwimming && !IsPractisingSwimming))
                return false;
            // Range is tested before Capture, so a fish out of reach is never consumed.
            if (Vector3.Distance(transform.position, fish.transform.position) > catchDistance || !fish.Capture())
                return false;

            DradeRaSave.AddFishSpecies(fish.Species, 1);
            nextCatchTime = Time.time + catchCooldown;
            // The short-circuit means the lesson record is written only while practising. Its
            // result picks which message is shown.
            bool completedLesson = IsPractisingSwimming && DradeRaSave.RecordGaleFishingLessonCatch();
            // Read after recording, so the message shows the updated count.
            int lessonCatchCount = DradeRaSave.GaleFishingLessonCatchCount;
            message = completedLesson
                ? $"Gale caught fish for her hungry friends  •  Lesson {lessonCatchCount}/3"
                : $"Gale found fish for the Haven  •  Raw {DradeRaSave.FishInventory}";
            messageUntil = Time.time + 3f;
            MissionTimelineController.NotifyGaleFishingProgress();
            Debug.Log($"STARSCALE_FISHING species={fish.Species} lesson={lessonCatchCount}/3 raw={DradeRaSave.FishInventory}.", this);
            return true;
        }

        private RespawningCatchableFish FindNearestFish()
        {
            // Scans every active fish on each call and keeps those available and in reach. It
            // orders them by squared distance, which avoids a square root, and returns null when
            // none qualify.
            return FindObjectsByType<RespawningCatchableFish>(FindObjectsInactive.Exclude)
                .Where(fish => fish.IsAvailable)
                .Where(fish => Vector3.Distance(transform.position, fish.transform.position) <= catchDistance)
                .OrderBy(fish => (fish.transform.position - transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        private bool IsFollowingPlayer()
        {
            return recovery != null && recovery.IsFollowingPlayer;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            // message is set together with messageUntil, so it is filled whenever this window is
            // open.
            if (Time.time < messageUntil)
            {
                prompt = new GameplayHudPrompt("Gale is fishing", message, string.Empty, "Bring the catch home", 118, new Color(.45f, .92f, 1f));
                return true;
            }
            prompt = default;
            return false;
        }
    }
}
