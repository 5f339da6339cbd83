/*
 * Runs a three-stage hearth build at the Haven. It takes the current stage from whichever of three
 * timeline missions is accepted but not complete, and reads progress from DradeRaSave: the carried
 * item, delivered materials, observations and canonical activities 17, 18 and 19. Update re-syncs
 * the stage visuals every frame and checks the evening gathering every 15 seconds. When the player
 * presses the context action in range, Update delivers the carried material or serves the feast.
 * Fire enters through CanReceiveFire and ReceiveFire, which gate on stage, companion, lessons and
 * deliveries before marking an observation. TryGetNextMissionTarget and TryGetHudPrompt turn the
 * same state into guidance and on-screen hints.
 */
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>Owns the visible three-stage Haven Hearth construction and first feast.</summary>
    [DisallowMultipleComponent]
    public sealed class HavenHearthProject : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// ActiveStage maps these ids to stages 1, 2 and 3 and checks them in that order.
        /// </summary>
        public const string FallenTimberMissionId = "haven-fallen-timber";
        public const string RoundReadyMissionId = "haven-round-and-ready";
        public const string HearthWeShareMissionId = "haven-hearth-we-share";

        /// <summary>
        /// Update uses this distance for actions, but the HUD prompt adds one unit, so a 4.5
        /// setting shows the hint out to 5.5 while the action still needs 4.5.
        /// </summary>
        [SerializeField, Min(1f)] private float interactionDistance = 4.5f;
        [SerializeField] private GameObject logWellVisual;
        [SerializeField] private GameObject roundHearthVisual;
        [SerializeField] private GameObject archHearthVisual;
        [SerializeField] private GameObject constructionMarker;
        [SerializeField] private GameObject feastVisual;
        [SerializeField] private GameObject legacyCommunalHearth;
        /// <summary>
        /// Not serialized, so it stays empty until Configure fills it, and UpdateEveningGathering
        /// does nothing until then.
        /// </summary>
        private Transform[] gatheringSlots = new Transform[0];
        /// <summary>
        /// Keyed by resident RecoveryOrder; a later successful assignment for the same resident
        /// overwrites the earlier token.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, int> gatheringTokens = new System.Collections.Generic.Dictionary<int, int>();
        private Transform player;
        /// <summary>
        /// A Time.time deadline; while Time.time is below it, TryGetHudPrompt shows the message
        /// instead of the stage hint.
        /// </summary>
        private float messageUntil;
        private string message;
        /// <summary>
        /// Starts at zero, so the first Update runs the gathering check at once.
        /// </summary>
        private float nextGatheringAt;

        public Transform LegacyHearthTransform =>
            legacyCommunalHearth == null ? null : legacyCommunalHearth.transform;

        public Transform CompletedHearthTransform =>
            archHearthVisual == null ? null : archHearthVisual.transform;

        public void Configure(
            GameObject logWell,
            GameObject roundHearth,
            GameObject archHearth,
            GameObject marker,
            GameObject feast,
            GameObject earlyHearth = null)
        {
            logWellVisual = logWell;
            roundHearthVisual = roundHearth;
            archHearthVisual = archHearth;
            constructionMarker = marker;
            feastVisual = feast;
            // A null earlyHearth keeps the existing reference instead of clearing it.
            if (earlyHearth != null) legacyCommunalHearth = earlyHearth;
            // Inactive children are included because the feast object stays hidden until activity
            // 19. The slot order here is what pairs with residents sorted by RecoveryOrder.
            gatheringSlots = feast == null
                ? new Transform[0]
                : feast.GetComponentsInChildren<HavenActivitySlot>(true)
                    .Select(slot => slot.transform)
                    .ToArray();
            // Applies the new objects at once instead of waiting for the next Update.
            RefreshVisuals();
        }

        private void Awake()
        {
            FindPlayer();
            RefreshVisuals();
        }

        private void Update()
        {
            // Searched again every frame while missing, so a player spawned after Awake is still
            // found.
            if (player == null) FindPlayer();
            // Save state can change from other scripts, so visuals are rebuilt every frame instead
            // of on events.
            RefreshVisuals();
            if (Time.time >= nextGatheringAt)
            {
                nextGatheringAt = Time.time + 15f;
                UpdateEveningGathering();
            }
            // All three must hold. Range is measured to the current stage anchor, which is this
            // object's own transform at stage 0.
            if (player == null || Vector3.Distance(player.position, ActiveInteractionPosition) > interactionDistance || !DradeRaControls.ContextActionPressed) return;
            // A carried item takes priority, so the feast can only be served with empty hands.
            if (DradeRaSave.HearthCarriedItem >= 0)
            {
                TryDeliver();
            }
            else if (ActiveStage == 3 && DradeRaSave.HasHearthObservation(7) &&
                     StageDeliveryCount(3) >= 5)
            {
                // Serving needs stage 3, observation 7 already marked through ReceiveFire, and all
                // five stage-three deliveries.
                ServeFeast();
            }
        }

        /// <summary>
        /// The first accepted but incomplete mission wins, so the lowest stage counts if several
        /// are open. The result is 0 before stage one is accepted and after all three are complete.
        /// It reads only the timeline, so every instance reports the same value.
        /// </summary>
        public int ActiveStage
        {
            get
            {
                if (MissionTimelineController.IsAccepted(FallenTimberMissionId) && !MissionTimelineController.IsComplete(FallenTimberMissionId)) return 1;
                if (MissionTimelineController.IsAccepted(RoundReadyMissionId) && !MissionTimelineController.IsComplete(RoundReadyMissionId)) return 2;
                if (MissionTimelineController.IsAccepted(HearthWeShareMissionId) && !MissionTimelineController.IsComplete(HearthWeShareMissionId)) return 3;
                return 0;
            }
        }

        /// <summary>
        /// Index ranges are 0–2 for stage 1, 3–5 for stage 2 and 6–10 for stage 3; for example, 4
        /// gives 2. A negative index (nothing carried) or 11 and above gives 0.
        /// </summary>
        public static int StageForItem(int itemIndex)
        {
            if (itemIndex >= 0 && itemIndex <= 2) return 1;
            if (itemIndex >= 3 && itemIndex <= 5) return 2;
            if (itemIndex >= 6 && itemIndex <= 10) return 3;
            return 0;
        }

        /// <summary>
        /// The start and count pairs line up with the StageForItem ranges, for example 6 and 5 for
        /// items 6–10.
        /// </summary>
        public static int StageDeliveryCount(int stage)
        {
            return stage switch
            {
                1 => DradeRaSave.HearthDeliveredCount(0, 3),
                2 => DradeRaSave.HearthDeliveredCount(3, 3),
                3 => DradeRaSave.HearthDeliveredCount(6, 5),
                _ => 0
            };
        }

        /// <summary>
        /// Looks only at active dragonettes following the player. Stage 1 needs no follower at all,
        /// stage 2 a follower with RecoveryOrder 5, and stage 3 one with RecoveryOrder 6; any other
        /// stage is false.
        /// </summary>
        public bool HasRequiredCompanion(int stage)
        {
            DragonetteRecoveryController[] followers = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.IsFollowingPlayer)
                .ToArray();
            return stage switch
            {
                1 => followers.Length == 0,
                2 => followers.Any(item => item.RecoveryOrder == 5),
                3 => followers.Any(item => item.RecoveryOrder == 6),
                _ => false
            };
        }

        /// <summary>
        /// Picks one target in fixed priority: fix the companion, return a carried piece, take a
        /// stage-three lesson, reach the nearest undelivered pickup, light the nearest unlit fire
        /// point, and finally the stage anchor. Returns false when no project has an active stage.
        /// </summary>
        public static bool TryGetNextMissionTarget(
            Vector3 from,
            out Transform target,
            out string label)
        {
            target = null;
            label = string.Empty;
            // Inactive projects are included. Because ActiveStage reads only the timeline, the
            // first project found is used whenever any stage is open.
            HavenHearthProject project = FindObjectsByType<HavenHearthProject>(FindObjectsInactive.Include)
                .FirstOrDefault(item => item != null && item.ActiveStage > 0);
            if (project == null) return false;

            int stage = project.ActiveStage;
            if (!project.HasRequiredCompanion(stage))
            {
                // At stage 1 the problem is a follower, so the player is pointed at a follower to
                // send home.
                if (stage == 1)
                {
                    DragonetteRecoveryController follower = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                        .FirstOrDefault(item => item.IsFollowingPlayer);
                    if (follower != null)
                    {
                        target = follower.transform;
                        label = "SEND COMPANION HOME · TRAVEL ALONE";
                        return true;
                    }
                }

                // Stage 1 gives -1, so no companion is looked up and the search falls through to
                // the material checks.
                int requiredOrder = stage == 2 ? 5 : stage == 3 ? 6 : -1;
                DragonetteRecoveryController required = requiredOrder < 0
                    ? null
                    : FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                        .FirstOrDefault(item => item != null && item.RecoveryOrder == requiredOrder);
                // If the required dragonette is missing from the scene, guidance falls through to
                // later targets even though the stage can't progress yet.
                if (required != null)
                {
                    target = required.transform;
                    label = "Invite " + required.Identity.DisplayName;
                    return true;
                }
            }

            // A carried item from another stage is ignored here and doesn't redirect the player.
            if (DradeRaSave.HearthCarriedItem >= 0 && StageForItem(DradeRaSave.HearthCarriedItem) == stage)
            {
                target = project.StageTransform(stage);
                label = "Return carried material";
                return target != null;
            }

            // Lessons are offered only at stage 3, before three have been recorded, nearest
            // unobserved one first.
            if (stage == 3 && DradeRaSave.HearthWarmthLessonCount < 3)
            {
                HavenHearthWarmthLesson lesson = FindObjectsByType<HavenHearthWarmthLesson>(FindObjectsInactive.Exclude)
                    .Where(item => item != null && !DradeRaSave.HasHearthObservation(item.ObservationIndex))
                    .OrderBy(item => PlanarDistance(from, item.transform.position))
                    .FirstOrDefault();
                if (lesson != null)
                {
                    target = lesson.transform;
                    label = lesson.LessonName;
                    return true;
                }
            }

            // Skips damp decoys, items whose AlternativeIndex isn't 0, items from other stages and
            // items already delivered, then takes the nearest.
            HavenHearthPickup pickup = FindObjectsByType<HavenHearthPickup>(FindObjectsInactive.Exclude)
                .Where(item => item != null && !item.IsDampDecoy && item.AlternativeIndex == 0 && StageForItem(item.ItemIndex) == stage && !DradeRaSave.IsHearthMaterialDelivered(item.ItemIndex))
                .OrderBy(item => PlanarDistance(from, item.transform.position))
                .FirstOrDefault();
            if (pickup != null)
            {
                target = pickup.transform;
                label = pickup.DisplayName;
                return true;
            }

            // Fire points for this stage whose observation isn't yet marked, nearest first.
            HavenHearthFirePoint point = FindObjectsByType<HavenHearthFirePoint>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.Stage == stage && !DradeRaSave.HasHearthObservation(item.ObservationIndex))
                .OrderBy(item => PlanarDistance(from, item.transform.position))
                .FirstOrDefault();
            if (point != null)
            {
                target = point.transform;
                label = point.DisplayName;
                return true;
            }

            // Fallback when nothing else applies, such as once all stage-three steps before the
            // feast are done.
            target = project.StageTransform(stage);
            label = stage == 3 ? "Serve the family feast" : "Haven hearth project";
            return target != null;
        }

        /// <summary>
        /// Height is ignored, so a target above or below isn't ranked farther. For example, from
        /// (0,10,0) to (3,0,4) the result is 5.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }

        /// <summary>
        /// The checks run in order and the first failure sets the reason. A wrong stage or an
        /// already marked observation returns false with an empty reason.
        /// </summary>
        public bool CanReceiveFire(int stage, int observationIndex, out string reason)
        {
            reason = string.Empty;
            if (stage != ActiveStage)
            {
                return false;
            }
            if (!HasRequiredCompanion(stage))
            {
                reason = CompanionInstruction(stage);
                return false;
            }
            if (stage == 3 && DradeRaSave.HearthWarmthLessonCount < 3)
            {
                reason = "Study all three examples of safe warmth with Fern first";
                return false;
            }
            int required = stage == 3 ? 5 : 3;
            if (StageDeliveryCount(stage) < required)
            {
                reason = $"Return all materials first ({StageDeliveryCount(stage)}/{required})";
                return false;
            }
            // A repeated observation is refused, so the same point can't count twice.
            return !DradeRaSave.HasHearthObservation(observationIndex);
        }

        /// <summary>
        /// Re-runs CanReceiveFire, so callers can't skip its gates.
        /// </summary>
        public bool ReceiveFire(int stage, int observationIndex)
        {
            if (!CanReceiveFire(stage, observationIndex, out _))
            {
                return false;
            }
            // The mark is written before the completion test, so at stage 2 the band just lit
            // counts toward observations 1, 2 and 3. Any single accepted stage-one fire completes
            // activity 17. Stage 3 never completes here; its bowl observation unlocks ServeFeast.
            DradeRaSave.MarkHearthObservation(observationIndex);
            if (stage == 1)
            {
                CompleteStage(17, "The first stored timber catches a safe test blaze");
            }
            else if (stage == 2 && DradeRaSave.HasHearthObservation(1) &&
                     DradeRaSave.HasHearthObservation(2) &&
                     DradeRaSave.HasHearthObservation(3))
            {
                CompleteStage(18, "Violet's three bands hold their warmth");
            }
            else
            {
                MissionTimelineController.NotifyHearthProgress();
            }
            // Shown for 3 seconds. Every stage other than 2 gets the bowl text.
            message = stage == 2 ? "A preparation band glows steadily" : "The prepared bowl holds the flame";
            messageUntil = Time.time + 3f;
            RefreshVisuals();
            return true;
        }

        /// <summary>
        /// Returns silently when the carried item belongs to no stage or another stage, or when the
        /// save refuses the delivery.
        /// </summary>
        private void TryDeliver()
        {
            int stage = StageForItem(DradeRaSave.HearthCarriedItem);
            if (stage == 0 || stage != ActiveStage) return;
            if (!HasRequiredCompanion(stage))
            {
                message = CompanionInstruction(stage);
                messageUntil = Time.time + 3f;
                return;
            }
            if (!DradeRaSave.TryDeliverCarriedHearthMaterial()) return;
            // The count is read after delivering, so the third stage-one piece shows 3/3.
            message = $"Material placed at the Haven ({StageDeliveryCount(stage)}/{(stage == 3 ? 5 : 3)})";
            messageUntil = Time.time + 3f;
            MissionTimelineController.NotifyHearthProgress();
        }

        private void ServeFeast()
        {
            // Activity 19 already recorded blocks a second feast.
            if (!HasRequiredCompanion(3) || DradeRaSave.HasCanonicalActivity(19)) return;
            // Counts only active resident dragonettes. With zero residents the fish check passes
            // even with no fish.
            int residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Count(item => item != null && item.IsResidentAtHaven);
            if (DradeRaSave.CookedFishInventory < residents)
            {
                message = $"Cook fish for everyone first ({DradeRaSave.CookedFishInventory}/{residents})";
                messageUntil = Time.time + 4f;
                return;
            }
            // Marks activity 19 before requesting the feast, so the gathering and visuals see the
            // new state.
            CompleteStage(19, "The first family shares the new hearth feast");
            HavenDomesticLifeController.RequestFirstFamilyFeast();
            message = "The Haven gathers around the shared hearth";
            messageUntil = Time.time + 4f;
        }

        /// <summary>
        /// Logs and notifies the timeline only when MarkCanonicalActivity returns true.
        /// </summary>
        private static void CompleteStage(int activityId, string logMessage)
        {
            if (DradeRaSave.MarkCanonicalActivity(activityId))
            {
                Debug.Log($"HAVEN_HEARTH {logMessage}.");
                MissionTimelineController.NotifyCanonicalActivityProgress(activityId);
            }
        }

        /// <summary>
        /// Runs only after the feast and only between hour 18.5 inclusive and 22.5 exclusive. It
        /// also requires that the current day equals LastHavenMealDay.
        /// </summary>
        private void UpdateEveningGathering()
        {
            if (!DradeRaSave.HasCanonicalActivity(19) || gatheringSlots == null || gatheringSlots.Length == 0) return;
            // Without a day-night controller the hour is 12, which is outside the window, so
            // nothing is assigned.
            float hour = FantasyDayNightController.Active == null ? 12f : FantasyDayNightController.Active.CurrentHour;
            if (hour < 18.5f || hour >= 22.5f) return;
            // Negative elapsed days are clamped to 0. The -1 value only means there is no
            // controller.
            int currentDay = FantasyDayNightController.Active == null ? -1 : Mathf.Max(0, FantasyDayNightController.Active.ElapsedGameDays);
            if (currentDay < 0 || DradeRaSave.LastHavenMealDay != currentDay)
            {
                return;
            }
            DragonetteRecoveryController[] residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.IsResidentAtHaven && !item.IsFollowingPlayer)
                .OrderBy(item => item.RecoveryOrder)
                .ToArray();
            // The i-th resident by RecoveryOrder takes slot i. Residents beyond the slot count get
            // no slot.
            for (int i = 0; i < residents.Length && i < gatheringSlots.Length; i++)
            {
                DragonetteRecoveryController resident = residents[i];
                // A busy resident is skipped, but its slot index is not given to the next
                // resident.
                if (resident.HasActiveAssignment) continue;
                var assignment = new DragonetteActivityAssignment(this, gatheringSlots[i], null, 0.75f, 45f, 8f, 0.15f, false, 35);
                // The token is stored only when the assignment begins.
                if (resident.TryBeginTemporaryAssignment(assignment, out int token)) gatheringTokens[resident.RecoveryOrder] = token;
            }
        }

        /// <summary>
        /// Activities 17, 18 and 19 mark stages one to three as complete. These are combined with
        /// the active stage by ResolveVisualState.
        /// </summary>
        private void RefreshVisuals()
        {
            bool foundation = DradeRaSave.HasCanonicalActivity(17);
            bool rounded = DradeRaSave.HasCanonicalActivity(18);
            bool shared = DradeRaSave.HasCanonicalActivity(19);
            int stage = ActiveStage;
            var visuals = ResolveVisualState(stage, foundation, rounded, shared);
            if (logWellVisual != null) logWellVisual.SetActive(visuals.StageOne);
            if (roundHearthVisual != null) roundHearthVisual.SetActive(visuals.StageTwo);
            if (archHearthVisual != null) archHearthVisual.SetActive(visuals.StageThree);
            if (constructionMarker != null)
            {
                // At stage 0 the marker is hidden but still moved to this object's transform.
                constructionMarker.SetActive(stage > 0);
                Transform marker = StageTransform(stage);
                if (marker != null) constructionMarker.transform.SetPositionAndRotation(marker.position, marker.rotation);
            }
            if (feastVisual != null) feastVisual.SetActive(shared);
            // Once all dragonettes have been celebrated, the legacy hearth is hidden. From then on
            // every shown stage visual can cook.
            bool fullFamilyHearth = DradeRaSave.HasCelebratedAllDragonettes;
            if (legacyCommunalHearth != null)
            {
                legacyCommunalHearth.SetActive(visuals.EarlyHearth && !fullFamilyHearth);
            }
            SetCookingEnabled(logWellVisual, visuals.StageOne && fullFamilyHearth);
            SetCookingEnabled(roundHearthVisual, visuals.StageTwo && fullFamilyHearth);
            // CompletedCooking equals StageThree, so the arch visual cooks whenever it is shown.
            SetCookingEnabled(archHearthVisual, visuals.StageThree && (fullFamilyHearth || visuals.CompletedCooking));
        }

        /// <summary>
        /// A null visual or one without a cooking fire is skipped.
        /// </summary>
        private static void SetCookingEnabled(GameObject visual, bool value)
        {
            var fire = visual == null ? null : visual.GetComponent<DragonetteCookingFire>();
            if (fire != null) fire.enabled = value;
        }

        /// <summary>Pure save-to-visual state.</summary>
        public static VisualState ResolveVisualState(
            int activeStage,
            bool stageOneComplete,
            bool stageTwoComplete,
            bool stageThreeComplete)
        {
            // An active stage always shows its own visual. At stage 0 the latest completed stage
            // is shown. For example, stage one done and stage two not gives only StageOne. With
            // nothing done and no active stage, all three are false. The early hearth stays until
            // stage 3 is active or complete.
            bool stageOne = activeStage == 1 || (activeStage == 0 && stageOneComplete && !stageTwoComplete);
            bool stageTwo = activeStage == 2 || (activeStage == 0 && stageTwoComplete && !stageThreeComplete);
            bool stageThree = activeStage == 3 || (activeStage == 0 && stageThreeComplete);
            return new VisualState(
                stageOne,
                stageTwo,
                stageThree,
                earlyHearth: !stageThreeComplete && activeStage != 3,
                completedCooking: stageThree);
        }

        /// <summary>
        /// Immutable result of ResolveVisualState, applied by RefreshVisuals.
        /// </summary>
        public readonly struct VisualState
        {
            public VisualState(
                bool stageOne,
                bool stageTwo,
                bool stageThree,
                bool earlyHearth,
                bool completedCooking)
            {
                StageOne = stageOne;
                StageTwo = stageTwo;
                StageThree = stageThree;
                EarlyHearth = earlyHearth;
                CompletedCooking = completedCooking;
            }

            public bool StageOne { get; }
            public bool StageTwo { get; }
            public bool StageThree { get; }
            public bool EarlyHearth { get; }
            public bool CompletedCooking { get; }
        }

        /// <summary>
        /// Null visuals and stage 0 fall back to this object's transform, so range checks and the
        /// marker always have a position.
        /// </summary>
        private Transform StageTransform(int stage)
        {
            return stage switch
            {
                1 => logWellVisual == null ? transform : logWellVisual.transform,
                2 => roundHearthVisual == null ? transform : roundHearthVisual.transform,
                3 => archHearthVisual == null ? transform : archHearthVisual.transform,
                _ => transform
            };
        }

        private Vector3 ActiveInteractionPosition => StageTransform(ActiveStage).position;
        /// <summary>
        /// Texts match the HasRequiredCompanion rules for stages 1 to 3.
        /// </summary>
        private static string CompanionInstruction(int stage)
        {
            return stage switch
            {
                1 => "Come alone — send companions safely home",
                2 => "Invite Violet to prepare the round hearth",
                3 => "Invite Fern to prepare the shared feast",
                _ => "Continue the Haven story first"
            };
        }

        private void FindPlayer()
        {
            // Leaves player null when no object has the tag, and Update retries.
            GameObject candidate = GameObject.FindGameObjectWithTag("Player");
            player = candidate == null ? null : candidate.transform;
        }

        /// <summary>
        /// A timed message wins over everything else. Otherwise a hint needs an active stage and a
        /// player within range plus one unit. The companion check comes before material checks. At
        /// stage 3, deliveries come first, then the feast once the bowl is lit, then the lessons,
        /// then the fire hint. A carried item from another stage falls through to the delivery
        /// count.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (Time.time < messageUntil)
            {
                prompt = new GameplayHudPrompt("Haven Hearth Project", message, string.Empty, "The Haven remembers", 118, new Color(1f, 0.72f, 0.32f));
                return true;
            }
            int stage = ActiveStage;
            if (stage == 0 || player == null || Vector3.Distance(player.position, ActiveInteractionPosition) > interactionDistance + 1f) return false;
            if (!HasRequiredCompanion(stage))
            {
                prompt = new GameplayHudPrompt("Haven Hearth Project", CompanionInstruction(stage), string.Empty, "Companion needed", 112, new Color(0.7f, 0.9f, 1f));
                return true;
            }
            if (DradeRaSave.HearthCarriedItem >= 0 && StageForItem(DradeRaSave.HearthCarriedItem) == stage)
            {
                prompt = new GameplayHudPrompt("Return the material", "Place the carried piece at the project anchor", DradeRaControls.ContextActionLabel, "Deliver", 114, new Color(1f, 0.78f, 0.38f));
            }
            else if (StageDeliveryCount(stage) < (stage == 3 ? 5 : 3))
            {
                int required = stage == 3 ? 5 : 3;
                prompt = new GameplayHudPrompt("Haven Hearth Project", $"Gather marked materials and carry them home ({StageDeliveryCount(stage)}/{required})", string.Empty, "One trip at a time", 108, new Color(0.78f, 0.9f, 0.62f));
            }
            else if (stage == 3 && DradeRaSave.HasHearthObservation(7))
            {
                prompt = new GameplayHudPrompt("The Hearth We Share", "The bowl is warm. Gather the family for the first feast.", DradeRaControls.ContextActionLabel, "Serve feast", 114, new Color(1f, 0.68f, 0.32f));
            }
            else if (stage == 3 && DradeRaSave.HearthWarmthLessonCount < 3)
            {
                prompt = new GameplayHudPrompt("The Hearth We Share", $"Visit three marked examples of safe warmth with Fern ({DradeRaSave.HearthWarmthLessonCount}/3)", string.Empty, "Learn together", 110, new Color(0.72f, 0.9f, 1f));
            }
            else
            {
                prompt = new GameplayHudPrompt("Haven Hearth Project", stage == 2 ? "Aim a fireball at each of the three marked bands" : "Aim a careful fireball at the marked bowl", "Fire", "Light safely", 110, new Color(1f, 0.62f, 0.26f));
            }
            return true;
        }
    }
}
