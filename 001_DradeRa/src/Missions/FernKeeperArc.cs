/*
 * Each frame Update finds the player, Fern and the hearth if they are missing, advances the rest
 * timer, and passes a context press to TryInteract once the HUD grants this source the claim.
 * TryInteract and TryGetHudPrompt walk the same step order, so the prompt shows the step that a
 * press would take. Step flags are stored as 1 under slot keys in SyncedPlayerPrefs. The rest
 * timer lives only in memory. A static instance lets ClearProgress and TryGetCompassTarget reach
 * the live component.
 */
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// Fern's two keeper stages at Haven. Newborn to Hatchling ("fern-safe-to-grow"): her welcome
    /// meal of one cooked fish, then a 12 second rest beside her. Hatchling to Young
    /// ("fern-learning-to-care"): check the lit hearth with her, then share one cooked fish by it.
    /// Each step is saved per slot and completes its mission through the timeline.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FernKeeperArc : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Compared with the timeline's accepted and completed ids, so it must match the mission id
        /// exactly.
        /// </summary>
        public const string HatchlingMissionId = "fern-safe-to-grow";
        public const string YoungMissionId = "fern-learning-to-care";
        /// <summary>
        /// Picks Fern's controller by RecoveryOrder and keys her arrival feeds and stage in the
        /// save.
        /// </summary>
        private const int FernRecoveryOrder = 6;
        /// <summary>
        /// Keys pass through DradeRaSave.Key before use; a value of 1 marks the step as done.
        /// </summary>
        private const string RestedKey = "DradeRa.FernKeeper.Rested";
        private const string CheckedWarmthKey = "DradeRa.FernKeeper.CheckedWarmth";
        private const string ServedMealKey = "DradeRa.FernKeeper.ServedMeal";
        /// <summary>
        /// TryGetHudPrompt also writes "12 seconds" in a literal string, so a change here must be
        /// made there too.
        /// </summary>
        private const float RestSeconds = 12f;

        /// <summary>
        /// The first component to wake is kept here; the static members return nothing or skip the
        /// reset while it is null.
        /// </summary>
        private static FernKeeperArc instance;
        [SerializeField, Min(1f)] private float interactionRadius = 4f;
        [SerializeField, Min(1f)] private float hearthRadius = 6f;
        private Transform player;
        private DragonetteRecoveryController fern;
        private HavenHearthProject hearth;
        /// <summary>
        /// Not saved: a reload or ClearProgress loses a rest that is only partly done.
        /// </summary>
        private bool resting;
        private float restedSeconds;

        public static bool HasRested => Saved(RestedKey);
        public static bool HasCheckedWarmth => Saved(CheckedWarmthKey);
        public static bool HasServedMeal => Saved(ServedMealKey);
        /// <summary>
        /// Uses the numeric order of the stages, so Adolescent and Adult also count as Young.
        /// </summary>
        public static bool IsFernYoung => DragonetteStageResolver.ResolveStage(FernRecoveryOrder) >= DragonetteDevelopmentStage.Young;
        public static bool CanCompleteHatchling => DradeRaSave.HasCompletedArrivalFeeds(FernRecoveryOrder) && HasRested;
        public static bool CanCompleteYoung => HasCheckedWarmth && HasServedMeal;
        public bool IsResting => resting;

        /// <summary>
        /// Only an exact 1 counts; a missing key reads as 0, so the step counts as not done.
        /// </summary>
        private static bool Saved(string key) => SyncedPlayerPrefs.GetInt(DradeRaSave.Key(key), 0) == 1;

        /// <summary>
        /// Marks progress and flushes at once, so a finished step survives a crash right after it.
        /// </summary>
        private static void Save(string key)
        {
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key(key), 1);
            DradeRaSave.MarkProgress();
            SyncedPlayerPrefs.Save();
        }

        /// <summary>
        /// Deletes only the keys for the current slot and resets a live rest timer as well.
        /// </summary>
        public static void ClearProgress()
        {
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key(RestedKey));
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key(CheckedWarmthKey));
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key(ServedMealKey));
            if (instance) { instance.resting = false; instance.restedSeconds = 0f; }
        }

        private static bool IsOpen(string missionId) =>
            MissionTimelineController.IsAccepted(missionId) && !MissionTimelineController.IsComplete(missionId);

        private void Awake()
        {
            // A later copy does not replace the first instance, and it is not destroyed.
            if (!instance) instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Resolve()
        {
            // Unity's null check means a destroyed object is searched for again. Until Fern is
            // found, the scan runs every frame.
            if (!player) player = GameObject.FindGameObjectWithTag("Player")?.transform;
            if (!fern) fern = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).FirstOrDefault(item => item.RecoveryOrder == FernRecoveryOrder);
            if (!hearth) hearth = FindFirstObjectByType<HavenHearthProject>();
        }

        private bool PlayerNearFern => player && fern && Vector3.Distance(player.position, fern.transform.position) <= interactionRadius;

        private bool FernAtHearth
        {
            get
            {
                // Returns false if the hearth or its transform is missing.
                Transform hearthTransform = hearth ? hearth.LegacyHearthTransform : null;
                return fern && hearthTransform && Vector3.Distance(fern.transform.position, hearthTransform.position) <= hearthRadius;
            }
        }

        private void Update()
        {
            Resolve();
            if (resting)
            {
                // Leaving Fern or the mission closing ends the rest; it starts over on the next press.
                if (!PlayerNearFern || !IsOpen(HatchlingMissionId)) { resting = false; restedSeconds = 0f; }
                else
                {
                    // For example, at 60 frames per second the rest completes after about 720
                    // frames spent in range.
                    restedSeconds += Time.deltaTime;
                    if (restedSeconds >= RestSeconds)
                    {
                        // Cleared before completing, so the next frame cannot save or notify
                        // again.
                        resting = false;
                        Save(RestedKey);
                        MissionTimelineController.NotifyMissionCompleted(HatchlingMissionId);
                    }
                }
            }
            // A press acts only when the timeline does not block input and the HUD gives this
            // source the claim.
            if (DradeRaControls.ContextActionPressed && !MissionTimelineController.BlocksContextInput &&
                DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
        }

        /// <summary>
        /// One press performs the next open step; false when no step can be taken now.
        /// </summary>
        public bool TryInteract()
        {
            Resolve();
            if (!PlayerNearFern) return false;
            // The Hatchling mission is checked first, so its steps take priority if both missions
            // are open.
            if (IsOpen(HatchlingMissionId))
            {
                if (!DradeRaSave.HasCompletedArrivalFeeds(FernRecoveryOrder))
                {
                    // When the save refuses the feed, nothing is reported and the press does
                    // nothing.
                    if (!DradeRaSave.TryFeedDragonetteOnArrival(FernRecoveryOrder)) return false;
                    MissionTimelineController.NotifyDragonetteCareProgress(FernRecoveryOrder);
                    return true;
                }
                // Pressing again during a rest neither restarts the timer nor counts as a step.
                if (HasRested || resting) return false;
                resting = true;
                restedSeconds = 0f;
                return true;
            }
            if (IsOpen(YoungMissionId))
            {
                if (!HasCheckedWarmth)
                {
                    // Needs both a lit hearth and Fern within hearthRadius of it. The player is
                    // checked only against Fern.
                    if (!DradeRaSave.IsColdHearthLit || !FernAtHearth) return false;
                    Save(CheckedWarmthKey);
                    return true;
                }
                // TryConsumeCookedFish comes last, so a fish is used only after every other check
                // has passed.
                if (HasServedMeal || !FernAtHearth || !DradeRaSave.TryConsumeCookedFish()) return false;
                Save(ServedMealKey);
                MissionTimelineController.NotifyMissionCompleted(YoungMissionId);
                return true;
            }
            return false;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!PlayerNearFern) return false;
            // The action starts as the control label; an empty action shows a prompt that cannot
            // be acted on now.
            string title, action = DradeRaControls.ContextActionLabel, status;
            if (IsOpen(HatchlingMissionId))
            {
                if (!DradeRaSave.HasCompletedArrivalFeeds(FernRecoveryOrder))
                {
                    title = "Give Fern her welcome meal";
                    status = "Feed Fern";
                    // With no cooked fish, the title points to cooking instead and the action is
                    // hidden.
                    if (DradeRaSave.CookedFishInventory <= 0) { title = "Cook one fish for Fern's welcome meal"; action = string.Empty; }
                }
                else if (resting) { title = "Resting beside Fern  •  " + Mathf.FloorToInt(restedSeconds) + "/" + RestSeconds + " s"; status = string.Empty; action = string.Empty; }
                else if (!HasRested) { title = "Rest beside Fern at Haven for 12 seconds"; status = "Rest with Fern"; }
                else return false;
            }
            else if (IsOpen(YoungMissionId))
            {
                if (!HasCheckedWarmth)
                {
                    title = "Check the Haven hearth with Fern";
                    status = "Check the hearth";
                    // The title changes to fetching Fern until the hearth is lit and she is near
                    // it.
                    if (!DradeRaSave.IsColdHearthLit || !FernAtHearth) { title = "Bring Fern to the lit Haven hearth"; action = string.Empty; }
                }
                else if (!HasServedMeal)
                {
                    title = "Share one cooked fish with Fern by the hearth";
                    status = "Share a meal";
                    // The title stays the same, but the action is hidden until there is a fish and
                    // Fern is at the hearth.
                    if (DradeRaSave.CookedFishInventory <= 0 || !FernAtHearth) action = string.Empty;
                }
                else return false;
            }
            else return false;
            prompt = new GameplayHudPrompt("Fern", title, action, status, 130, new Color(.55f, .85f, .5f));
            return true;
        }

        /// <summary>
        /// Fern herself while her steps need her; the hearth for the warmth check and shared meal.
        /// </summary>
        public static bool TryGetCompassTarget(string missionId, out Transform target, out string label)
        {
            target = null; label = string.Empty;
            if (!instance) return false;
            instance.Resolve();
            // Points to the hearth while a Young step remains and Fern is away from it; otherwise
            // it points to Fern.
            if (missionId == YoungMissionId && instance.hearth && !(HasCheckedWarmth && HasServedMeal) && !instance.FernAtHearth)
            {
                target = instance.hearth.LegacyHearthTransform;
                label = "HAVEN HEARTH WITH FERN";
            }
            else if ((missionId == HatchlingMissionId || missionId == YoungMissionId) && instance.fern)
            {
                target = instance.fern.transform;
                label = "FERN · HAVEN";
            }
            // Converts the Transform to bool, so this is true only when a live target was chosen.
            return target;
        }
    }
}
