/*
 * Runs one mission activity in the world. Each frame it re-reads saved progress to switch the
 * before and after visuals, checks whether the tagged player is close enough and every requirement
 * is met, and completes the activity when the context action is claimed. Completion goes through
 * FinalizeCompletion, which records the activity in DradeRaSave and notifies the hatchling arc and
 * the mission timeline. Activity 16 takes its own path: a table is placed first, the meal is
 * started through the hatchling arc, and CompleteAfterMissionSequence finishes it. TryGetHudPrompt
 * repeats the same checks so it can tell the player what is still missing.
 */
using System.Linq;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    [DisallowMultipleComponent]
    public sealed class CanonicalMissionActivity : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Key into DradeRaSave's canonical activity records. Configure clamps it to 0..30, but a
        /// value set in the Inspector is used as it stands.
        /// </summary>
        [SerializeField] private int activityId = 0;
        /// <summary>
        /// Always passed through ResolveActivityMissionId, so the mission that is actually checked
        /// may differ from this value.
        /// </summary>
        [SerializeField] private string requiredMissionId;
        [SerializeField] private string displayName = "Help a friend";
        [SerializeField, TextArea] private string actionText = "Complete this shared task";
        [SerializeField, Min(1f)] private float interactionDistance = 3.5f;
        [SerializeField] private bool requiresGale;
        [SerializeField] private bool requiresFishingLesson;
        /// <summary>
        /// Compared with the saved lesson catch count even when requiresFishingLesson is false. At
        /// 0 the check passes for any non-negative count.
        /// </summary>
        [SerializeField] private int minimumLessonFish;
        [SerializeField] private bool consumeRawFish;
        [SerializeField] private bool consumeCookedFish;
        [SerializeField] private GameObject incompleteVisual;
        [SerializeField] private GameObject completeVisual;
        private Transform player;
        /// <summary>
        /// The HUD shows message until Time.time passes this value. It is set after completion (3
        /// s) and after the table is placed (5 s).
        /// </summary>
        private float messageUntil;
        private string message;
        /// <summary>
        /// Created only for activity 10, in Awake. RefreshVisuals uses it to toggle a highlight.
        /// </summary>
        private MissionObjectivePresentation objectivePresentation;

        public int ActivityId => activityId;
        public string DisplayName => displayName;
        /// <summary>
        /// Read from the save on every access, so this component keeps no completion state of its
        /// own.
        /// </summary>
        public bool IsComplete => DradeRaSave.HasCanonicalActivity(activityId);
        public bool IsMissionAvailable => IsMissionActive;
        /// <summary>
        /// For activity 16 the compass target is withheld only while the table is placed and the
        /// meal window is closed. Every other id always offers a target.
        /// </summary>
        public bool OffersCompassTarget => activityId != 16 || !DradeRaSave.IsRosieGlimmerStormMealTablePlaced ||
                                           RosieGlimmerHatchlingArc.IsStormMealWindowOpen;
        /// <summary>
        /// Prefers whichever visual is active. If neither is active it falls back to the incomplete
        /// visual even though it is hidden, and then to this transform.
        /// </summary>
        public Transform ObjectiveTarget => incompleteVisual != null && incompleteVisual.activeInHierarchy
            ? incompleteVisual.transform
            : completeVisual != null && completeVisual.activeInHierarchy
                ? completeVisual.transform
                : incompleteVisual != null ? incompleteVisual.transform : transform;

        /// <summary>
        /// Builds the activity from code. Blank text falls back to the defaults, lessonFish is
        /// floored at 0, and the id is clamped (42 becomes 30, -3 becomes 0). Visuals are refreshed
        /// at once so the scene matches saved progress.
        /// </summary>
        public void Configure(int id, string missionId, string title, string action, bool needsGale = false,
            bool needsFishingLesson = false, int lessonFish = 0, GameObject before = null, GameObject after = null,
            bool takeRawFish = false, bool takeCookedFish = false)
        {
            activityId = Mathf.Clamp(id, 0, 30);
            requiredMissionId = missionId ?? string.Empty;
            displayName = string.IsNullOrWhiteSpace(title) ? "Help a friend" : title;
            actionText = string.IsNullOrWhiteSpace(action) ? "Complete this shared task" : action;
            requiresGale = needsGale;
            requiresFishingLesson = needsFishingLesson;
            minimumLessonFish = Mathf.Max(0, lessonFish);
            consumeRawFish = takeRawFish;
            consumeCookedFish = takeCookedFish;
            incompleteVisual = before;
            completeVisual = after;
            RefreshVisuals();
        }

        private void Awake()
        {
            FindPlayer();
            // Reuses an existing presentation component if there is one and adds one only when it
            // is missing, so the visual never carries two.
            if (activityId == 10 && incompleteVisual != null)
            {
                objectivePresentation = incompleteVisual.GetComponent<MissionObjectivePresentation>();
                if (objectivePresentation == null)
                    objectivePresentation = incompleteVisual.AddComponent<MissionObjectivePresentation>();
            }
            RefreshVisuals();
        }

        private void Update()
        {
            // Searches again each frame until a Player-tagged object exists, because the player
            // may appear after this component.
            if (player == null) FindPlayer();
            // Progress can change in other components, so visuals are re-synced every frame rather
            // than only after this component acts.
            RefreshVisuals();
            // Until the table is placed, activity 16 only handles placement and returns early, so
            // ordinary completion cannot run.
            if (activityId == 16 && !DradeRaSave.IsRosieGlimmerStormMealTablePlaced)
            {
                // Because of short-circuiting, the context action is claimed only when placement
                // is possible and the button was pressed.
                if (CanPlaceStormMealTable() && DradeRaControls.ContextActionPressed &&
                    DradeRaplayHud.TryClaimContextAction(this)) PlaceStormMealTable();
                return;
            }

            if (!CanInteract()) return;
            if (activityId == 16)
            {
                // Once the table is placed and interaction is possible, this method hands off to
                // the arc every frame and checks no button press itself.
                RosieGlimmerHatchlingArc.TryBeginStormNightMeal(this);
                return;
            }

            if (DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) CompleteActivity();
        }

        /// <summary>
        /// This public entry repeats CanInteract, so outside callers get the same gating. Raw fish
        /// is taken before cooked fish, and finalizing happens only after both takes succeed.
        /// </summary>
        public bool CompleteActivity()
        {
            if (!CanInteract()) return false;
            if (activityId == 16) return RosieGlimmerHatchlingArc.TryBeginStormNightMeal(this);
            if (consumeRawFish && !DradeRaSave.TryTakeRawFishForCooking()) return false;
            if (consumeCookedFish && !DradeRaSave.TryConsumeCookedFish()) return false;
            return FinalizeCompletion();
        }

        /// <summary>
        /// Bypasses CanInteract and fish consumption. It refuses only ids other than 16 and an
        /// activity that is already complete.
        /// </summary>
        public bool CompleteAfterMissionSequence()
        {
            if (activityId != 16 || IsComplete) return false;
            return FinalizeCompletion();
        }

        private bool FinalizeCompletion()
        {
            // If the save refuses the mark, the method stops before any message, notification or
            // log.
            if (!DradeRaSave.MarkCanonicalActivity(activityId)) return false;
            RefreshVisuals();
            message = displayName + " is ready";
            messageUntil = Time.time + 3f;
            RosieGlimmerHatchlingArc.NotifyBranchActivityCompleted(activityId, transform);
            MissionTimelineController.NotifyCanonicalActivityProgress(activityId);
            Debug.Log($"CANONICAL_ACTIVITY complete={activityId} name='{displayName}' mission='{EffectiveMissionId}'.", this);
            return true;
        }

        private string EffectiveMissionId => MissionTimelineController.ResolveActivityMissionId(activityId, requiredMissionId);
        private bool IsMissionActive
        {
            get
            {
                string missionId = EffectiveMissionId;
                // The && binds tighter than the ||. A blank id counts as active; otherwise the
                // mission must be accepted and not yet complete.
                return string.IsNullOrWhiteSpace(missionId) || MissionTimelineController.IsAccepted(missionId) && !MissionTimelineController.IsComplete(missionId);
            }
        }

        private bool CanInteract()
        {
            if (IsComplete || player == null || PlayerDistanceToObjective() > interactionDistance) return false;
            // A stepping-stone trail on the same object can hold completion back until it reports
            // that it is ready.
            TideSteppingStoneTrail tideTrail = GetComponent<TideSteppingStoneTrail>();
            if (tideTrail != null && !tideTrail.IsReadyToComplete) return false;
            if (!IsMissionActive) return false;
            if (!RosieGlimmerHatchlingArc.CanCompleteCanonicalActivity(activityId, out _)) return false;
            if (requiresFishingLesson && !MissionTimelineController.IsComplete("gale-fishing-friends")) return false;
            if (DradeRaSave.GaleFishingLessonCatchCount < minimumLessonFish) return false;
            if (consumeRawFish && DradeRaSave.FishInventory <= 0) return false;
            if (consumeCookedFish && DradeRaSave.CookedFishInventory <= 0) return false;
            // The Gale check comes last because it scans every recovery controller in the scene.
            return !requiresGale || IsGaleTravelling();
        }

        /// <summary>
        /// Uses the same distance and mission checks as CanInteract but skips the trail, arc,
        /// fishing, fish and Gale requirements.
        /// </summary>
        private bool CanPlaceStormMealTable()
        {
            return !IsComplete && player != null && PlayerDistanceToObjective() <= interactionDistance && IsMissionActive &&
                   RosieGlimmerHatchlingArc.CanPrepareStormNightMeal(out _);
        }

        private void PlaceStormMealTable()
        {
            if (!DradeRaSave.PlaceRosieGlimmerStormMealTable()) return;
            RefreshVisuals();
            message = "The family table is ready. Return at dusk, when the Haven lanterns begin to glow.";
            messageUntil = Time.time + 5f;
            Debug.Log($"ROSIE_GLIMMER_STORM_MEAL tablePlaced=True activity={activityId}.", this);
        }

        /// <summary>
        /// Returns float.MaxValue when there is no player, so every range comparison fails. For
        /// activity 16 it measures to the nearest point on the combined bounds of the incomplete
        /// visual's enabled renderers. A player 5 units from the pivot but 2 from the table's edge
        /// measures 2. Once that visual is hidden, no renderers qualify and the pivot distance is
        /// used.
        /// </summary>
        private float PlayerDistanceToObjective()
        {
            if (player == null) return float.MaxValue;
            if (activityId != 16 || incompleteVisual == null)
                return Vector3.Distance(player.position, transform.position);
            Renderer[] renderers = incompleteVisual.GetComponentsInChildren<Renderer>(false)
                .Where(item => item != null && item.enabled).ToArray();
            if (renderers.Length == 0) return Vector3.Distance(player.position, transform.position);
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer item in renderers.Skip(1)) bounds.Encapsulate(item.bounds);
            return Vector3.Distance(player.position, bounds.ClosestPoint(player.position));
        }

        private static bool IsGaleTravelling()
        {
            // True when any active controller with RecoveryOrder 0 reports IsFollowingPlayer.
            return Object.FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Any(item => item.RecoveryOrder == 0 && item.IsFollowingPlayer);
        }

        private void RefreshVisuals()
        {
            // For activity 16 the complete visual appears as soon as the table is placed, before
            // the activity is marked complete.
            if (activityId == 16)
            {
                bool mealPlaced = DradeRaSave.IsRosieGlimmerStormMealTablePlaced;
                if (incompleteVisual != null) incompleteVisual.SetActive(!mealPlaced && !IsComplete && IsMissionActive);
                if (completeVisual != null) completeVisual.SetActive(mealPlaced || IsComplete);
                return;
            }

            if (incompleteVisual != null) incompleteVisual.SetActive(!IsComplete && IsMissionActive);
            if (completeVisual != null) completeVisual.SetActive(IsComplete);
            if (objectivePresentation != null)
                objectivePresentation.SetHighlighted(activityId == 10 && !IsComplete && IsMissionActive && DradeRaSave.GaleFishingLessonCatchCount >= 3);
        }

        private void FindPlayer()
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }

        /// <summary>
        /// Prompts are chosen in priority order. Later checks use a range of interactionDistance +
        /// 0.8, so with the default 3.5 a prompt shows up to 4.3 units away while interaction still
        /// needs 3.5 or less.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            // A fresh completion or placement message overrides every other prompt, even out of
            // range or after completion.
            if (Time.time < messageUntil) { prompt = new GameplayHudPrompt(displayName, message, string.Empty, "The Haven remembers", 116, new Color(1.00f, 0.78f, 0.42f)); return true; }
            if (activityId == 16 && RosieGlimmerHatchlingArc.IsStormNightMealInProgress)
            {
                // While the meal is running, this note shows regardless of the player's distance.
                prompt = new GameplayHudPrompt(displayName, "The Haven family is gathering at the table", string.Empty, "Wait for everyone to reach their place", 106, new Color(1.00f, 0.78f, 0.42f)); return true;
            }
            // This waiting note is checked before the general early exit below, so it can show
            // even though the meal window is closed.
            if (activityId == 16 && DradeRaSave.IsRosieGlimmerStormMealTablePlaced && !IsComplete && IsMissionActive && player != null &&
                PlayerDistanceToObjective() <= interactionDistance + 0.8f && !RosieGlimmerHatchlingArc.IsStormMealWindowOpen)
            {
                prompt = new GameplayHudPrompt(displayName, "The family table is placed", string.Empty, "Return at dusk, when the Haven lanterns glow", 122, new Color(1.00f, 0.78f, 0.42f)); return true;
            }
            // Every remaining prompt needs an incomplete, active mission and a player in range.
            if (IsComplete || !IsMissionActive || player == null || PlayerDistanceToObjective() > interactionDistance + 0.8f) { prompt = default; return false; }
            if (activityId == 16 && DradeRaSave.IsRosieGlimmerStormMealTablePlaced && RosieGlimmerHatchlingArc.IsStormMealWindowOpen)
            {
                int requiredFish = RosieGlimmerHatchlingArc.GetStormMealRequiredFishCount();
                // With enough cooked fish this block produces nothing, and the choice falls
                // through to the later prompts.
                if (DradeRaSave.CookedFishInventory < requiredFish)
                {
                    prompt = new GameplayHudPrompt(displayName, "The family is ready to gather", string.Empty,
                        $"Bring {requiredFish} cooked fish — one for each resident", 122, new Color(0.72f, 0.91f, 1.00f)); return true;
                }
            }
            TideSteppingStoneTrail tideTrail = GetComponent<TideSteppingStoneTrail>();
            if (tideTrail != null && !tideTrail.IsReadyToComplete)
            {
                prompt = new GameplayHudPrompt(displayName, actionText, string.Empty, "Begin at the glowing outer stepping stone", 104, new Color(0.72f, 0.91f, 1.00f)); return true;
            }
            if (activityId == 16 && !DradeRaSave.IsRosieGlimmerStormMealTablePlaced)
            {
                // The context-action label is shown only when the arc allows preparation.
                // Otherwise the arc's blocked reason is shown.
                prompt = RosieGlimmerHatchlingArc.CanPrepareStormNightMeal(out string setupBlockedReason) ? new GameplayHudPrompt(displayName, "Choose this place for the family meal", DradeRaControls.ContextActionLabel, "Place the family table", 122, new Color(0.54f, 0.94f, 0.7f)) : new GameplayHudPrompt(displayName, actionText, string.Empty, setupBlockedReason, 122, new Color(0.72f, 0.91f, 1.00f));
            }
            else if (requiresGale && !IsGaleTravelling()) prompt = new GameplayHudPrompt(displayName, actionText, string.Empty, "Invite Gale first", 104, new Color(0.72f, 0.91f, 1.00f));
            else if (consumeRawFish && DradeRaSave.FishInventory <= 0) prompt = new GameplayHudPrompt(displayName, actionText, string.Empty, "Bring one raw fish", 104, new Color(0.72f, 0.91f, 1.00f));
            else if (consumeCookedFish && DradeRaSave.CookedFishInventory <= 0) prompt = new GameplayHudPrompt(displayName, actionText, string.Empty, "Bring one cooked fish", 104, new Color(0.72f, 0.91f, 1.00f));
            else
            {
                // Once the local requirements pass, the arc's verdict decides between the
                // actionable prompt and its blocked reason.
                bool ready = RosieGlimmerHatchlingArc.CanCompleteCanonicalActivity(activityId, out string blockedReason);
                prompt = ready
                    ? new GameplayHudPrompt(displayName, actionText, DradeRaControls.ContextActionLabel, RosieGlimmerHatchlingArc.GetBranchHelperHint(activityId), 104, new Color(0.54f, 0.94f, 0.7f))
                    : new GameplayHudPrompt(displayName, actionText, string.Empty, blockedReason, 104, new Color(0.72f, 0.91f, 1.00f));
            }
            return true;
        }
    }
}
