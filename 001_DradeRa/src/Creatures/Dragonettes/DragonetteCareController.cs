/*
 * Lets the player feed a Dragonette at Haven with cooked fish and shows HUD prompts for its care
 * stage. All progress is stored in DradeRaSave under recoveryOrder, so the count and stage
 * properties read the save on every access. The component itself only keeps a short-lived
 * celebration message and its expiry time. A feed runs from Update through TryFeed, which checks
 * eligibility, claims the frame from the coordinator, updates the save, then plays the
 * presentation and notifies missions and the recovery controller. A static hearth entry point
 * feeds one chosen resident automatically, and the coordinator lets only one controller of this
 * type or DragonetteGrowthController use a given frame's input.
 */
using System.Linq;
using DradeRa.UI;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// Restores arrival care in its original order, then lets the newborn age
    /// naturally from its nest to hatchling.
    [RequireComponent(typeof(DragonetteRecoveryController))]
    public sealed class DragonetteCareController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Until this mission is complete, a fed newborn of order 1 or 2 gets a prompt to finish it
        /// instead of growth hints.
        /// </summary>
        private const string FirstFlightMissionId = "gale-first-flight";
        /// <summary>
        /// Planar radius around the domicile's arrival point; both the creature and the player must
        /// be inside it to count as at Haven.
        /// </summary>
        private const float HavenWelcomeRadius = 40f;
        /// <summary>
        /// A follower can only get the automatic hearth meal within this planar distance of the
        /// hearth.
        /// </summary>
        private const float FollowingMealDistance = 12f;
        /// <summary>
        /// Planar reach for feeding; the HUD prompt reaches 0.8 further.
        /// </summary>
        [SerializeField, Min(1f)] private float feedingDistance = 3.2f;
        /// <summary>
        /// -1 means unset: Awake then copies the order from the recovery controller. This value is
        /// the save key for every count and stage query.
        /// </summary>
        [SerializeField] private int recoveryOrder = -1;
        [SerializeField] private GameObject youngVisual;
        [SerializeField] private Renderer[] newbornRenderers = new Renderer[0];
        [SerializeField] private Animator[] newbornAnimators = new Animator[0];
        [SerializeField] private Color youngTint = Color.white;

        private DragonetteRecoveryController recovery;
        private DragonetteIdentity identity;
        private Transform player;
        private float celebrationUntil;
        private string celebrationMessage;
        public int RecoveryOrder => recoveryOrder;
        public int ArrivalFeedCount => DradeRaSave.GetArrivalFeedCount(recoveryOrder);
        public int GrowthFeedCount => DradeRaSave.GetFriendGrowthFeedCount(recoveryOrder);
        public bool ArrivalCareComplete => DradeRaSave.HasCompletedArrivalFeeds(recoveryOrder);
        public bool IsHatchling => DradeRaSave.IsFriendHatchling(recoveryOrder);
        /// <summary>
        /// Only orders 1 and 2 can become hatchlings; other orders keep their newborn visuals.
        /// </summary>
        public bool CanGrowToHatchling => recoveryOrder == 1 || recoveryOrder == 2;
        public GameObject YoungVisual => youngVisual;

        /// Configures a restored resident.
        public void Configure(
            int newRecoveryOrder,
            GameObject newYoungVisual,
            Renderer[] originalRenderers,
            Animator[] originalAnimators,
            Color tint)
        {
            // Out-of-range orders are pinned to the range, e.g. 9 becomes 6 and -4 becomes -1.
            recoveryOrder = Mathf.Clamp(newRecoveryOrder, -1, 6);
            youngVisual = newYoungVisual;
            // Null input becomes an empty array so the LINQ scans in Update and ApplyStage never
            // see a null.
            newbornRenderers = originalRenderers ?? new Renderer[0];
            newbornAnimators = originalAnimators ?? new Animator[0];
            youngTint = tint;
            // Applied at once so the visuals match the saved stage without waiting a frame.
            ApplyStage();
        }

        private void Awake()
        {
            recovery = GetComponent<DragonetteRecoveryController>();
            identity = GetComponent<DragonetteIdentity>();
            // A configured order of 0 or more takes precedence over the recovery controller's
            // value.
            if (recoveryOrder < 0 && recovery != null) recoveryOrder = recovery.RecoveryOrder;
            FindPlayer();
            ApplyStage();
        }

        private void Update()
        {
            // Keeps looking up the Player-tagged object each frame until one exists.
            if (player == null) FindPlayer();
            // Every controller calls TryFeed on the same press; the coordinator lets only the
            // closest one succeed.
            if (DradeRaControls.ContextActionPressed) TryFeed();
            // A hatchling whose young visual was hidden or whose newborn
            // renderers were re-enabled gets its stage reapplied.
            if (CanGrowToHatchling && IsHatchling
                && ((youngVisual != null && !youngVisual.activeSelf)
                    || newbornRenderers.Any(item => item != null && item.enabled)))
            {
                ApplyStage();
            }
        }

        /// Feeds the nearest eligible Dragonette or owned newborn for a
        /// single input action.
        public bool TryFeed()
        {
            // CanFeedNow already checks closeness. TryClaimFeed checks it again and records the
            // frame, so any later controller fails that frame.
            if (!CanFeedNow() || !DragonetteFeedingCoordinator.TryClaimFeed(transform)) return false;
            // The shared fishing meal comes first. If the save refuses it, control falls through
            // to the arrival or growth meal.
            if (IsWaitingForFishingMeal() && DradeRaSave.TryServeGaleFishingMealGuest(recoveryOrder))
            {
                DragonetteFeedingPresentation.TryPlay(transform, player);
                // The target 5 is a literal, so it always shows as "/5".
                celebrationMessage = $"{DisplayName} ate with the Haven family  •  Shared meal {DradeRaSave.GaleFishingMealServedCount}/{5}";
                celebrationUntil = Time.time + 3f;
                MissionTimelineController.NotifyGaleFishingProgress();
                Debug.Log($"STARSCALE_FISHING_MEAL guest='{DisplayName}' order={recoveryOrder} served={DradeRaSave.GaleFishingMealServedCount}/{5} cookedRemaining={DradeRaSave.CookedFishInventory}.", this);
                return true;
            }
            // Read before feeding, because a successful arrival feed can complete arrival care and
            // change ArrivalCareComplete.
            bool arrivalMeal = !ArrivalCareComplete;
            if (!(arrivalMeal
                ? DradeRaSave.TryFeedDragonetteOnArrival(recoveryOrder)
                : DradeRaSave.TryFeedFriendToHatchling(recoveryOrder))) return false;

            DragonetteFeedingPresentation.TryPlay(transform, player);
            if (arrivalMeal)
            {
                // "{1}" is an interpolated constant and renders as 1.
                celebrationMessage = $"{DisplayName} enjoyed a welcome meal  •  {ArrivalFeedCount}/{1}";
                MissionTimelineController.NotifyDragonetteCareProgress(recoveryOrder);
            }
            else
            {
                // The stage is applied before the message is built, so the message and visuals
                // agree with the new save state.
                ApplyStage();
                celebrationMessage = IsHatchling ? $"{DisplayName} has grown into a hatchling!" : $"{DisplayName} enjoyed the fish  •  Growth meals {GrowthFeedCount}/{1}";
                MissionTimelineController.NotifyFriendGrowthProgress(recoveryOrder);
            }
            // The celebration lasts 6 seconds for a hatchling and 2.5 seconds otherwise; the HUD
            // shows it until then.
            celebrationUntil = Time.time + (IsHatchling ? 6f : 2.5f);
            // The recovery controller hears about every successful arrival or growth feed, not
            // only the first.
            recovery.NotifyInitialFeedReceived();
            Debug.Log($"DRAGONETTE_CARE name='{DisplayName}' order={recoveryOrder} arrivalFeeds={ArrivalFeedCount}/{1} growthFeeds={GrowthFeedCount}/{1} hatchling={IsHatchling} cookedRemaining={DradeRaSave.CookedFishInventory}.", this);
            return true;
        }

        /// Serves one freshly cooked fish to the best eligible Haven guest,
        /// preferring followers, then the guest nearest the hearth.
        public static bool TryServeFreshWelcomeMealFromHearth(Transform hearth, out string servedFriend)
        {
            // The out value is set before any early return so callers always get a string.
            servedFriend = string.Empty;
            // This path needs at least one cooked fish in the save.
            if (hearth == null || DradeRaSave.CookedFishInventory <= 0) return false;
            DragonetteCareController recipient = FindWelcomeMealRecipient(hearth);
            // If the save refuses the feed, nothing is played or announced.
            if (recipient == null || !DradeRaSave.TryFeedDragonetteOnArrival(recipient.recoveryOrder)) return false;
            // The presentation faces the hearth rather than the player.
            DragonetteFeedingPresentation.TryPlay(recipient.transform, hearth);
            recipient.celebrationMessage = recipient.DisplayName + " enjoyed a freshly cooked welcome meal";
            recipient.celebrationUntil = Time.time + 3f;
            recipient.recovery.NotifyInitialFeedReceived();
            MissionTimelineController.NotifyDragonetteCareProgress(recipient.recoveryOrder);
            servedFriend = recipient.DisplayName;
            Debug.Log($"DRAGONETTE_WELCOME_MEAL autoServed=True name='{servedFriend}' order={recipient.recoveryOrder} following={recipient.recovery.IsFollowingPlayer} cookedRemaining={DradeRaSave.CookedFishInventory}.", recipient);
            return true;
        }

        /// <summary>
        /// Followers come first, then the guest nearest the hearth, then the lowest order. For
        /// example, a follower 10 units away beats a resident 2 units away.
        /// </summary>
        private static DragonetteCareController FindWelcomeMealRecipient(Transform hearth)
        {
            // Sort a snapshot and report the single chosen resident.
            return UnityEngine.Object.FindObjectsByType<DragonetteCareController>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.CanReceiveAutomaticWelcomeMeal(hearth))
                .OrderBy(item => item.recovery.IsFollowingPlayer ? 0 : 1)
                .ThenBy(item => PlanarDistance(item.transform.position, hearth.position))
                .ThenBy(item => item.recoveryOrder)
                .FirstOrDefault();
        }

        private bool CanFeedNow()
        {
            // Personal eligibility plus being first in the coordinator's distance ordering.
            return CanReceiveFeedWithoutArbitration() && DragonetteFeedingCoordinator.IsClosestEligible(transform);
        }

        internal bool CanReceiveFeedWithoutArbitration()
        {
            // Reach is planar distance within feedingDistance and a height difference within 2.5.
            if (player == null || recovery == null || !IsAtHaven()
                || PlanarDistance(player.position, transform.position) > feedingDistance
                || Mathf.Abs(player.position.y - transform.position.y) > 2.5f) return false;
            // A pending fishing-meal guest qualifies even after its arrival care is complete.
            if (IsWaitingForFishingMeal()) return true;
            // Otherwise only orders 1 to 6 still owed an arrival meal qualify; growth meals never
            // pass this check.
            return !ArrivalCareComplete && recoveryOrder >= 1 && recoveryOrder <= 6;
        }

        /// A resident's companion radius may extend beyond its enclosure, but
        /// voluntary arrival food belongs to families already waiting at Haven.
        private bool IsAtHaven()
        {
            // With no player found, only the creature's own position is tested against the welcome
            // area.
            return recovery != null && recovery.HasSavedResidence && (recovery.IsResidentAtHaven || recovery.IsFollowingPlayer) && IsInsideHavenWelcomeArea(transform.position) && (player == null || IsInsideHavenWelcomeArea(player.position));
        }

        /// Only residents still owed a welcome meal qualify; a follower must
        /// also be within a short distance of the hearth.
        private bool CanReceiveAutomaticWelcomeMeal(Transform hearth)
        {
            return hearth != null && recovery != null && recoveryOrder >= 1 && recoveryOrder <= 6 && !ArrivalCareComplete && recovery.HasSavedResidence && (recovery.IsResidentAtHaven || recovery.IsFollowingPlayer) && (!recovery.IsFollowingPlayer || PlanarDistance(transform.position, hearth.position) <= FollowingMealDistance);
        }

        private bool IsInsideHavenWelcomeArea(Vector3 position)
        {
            // Without an assignment or domicile, the check falls back to the resident flag and
            // ignores position entirely.
            DragonetteDomicile residence = recovery == null || recovery.Assignment == null
                ? null : recovery.Assignment.Domicile;
            if (residence == null) return recovery != null && recovery.IsResidentAtHaven;
            Transform arrivalPoint = residence.ArrivalPoint;
            // Uses the domicile's arrival point when set, otherwise the domicile's own transform.
            Vector3 resident = arrivalPoint == null ? residence.transform.position : arrivalPoint.position;
            return PlanarDistance(position, resident) <= HavenWelcomeRadius;
        }

        private void ApplyStage()
        {
            // When a DragonetteLifeStageVisuals component exists, it handles the stage alone and
            // the local toggles below are skipped.
            var lifecycle = GetComponent<DragonetteLifeStageVisuals>();
            if (lifecycle != null)
            {
                lifecycle.ApplyCurrentStage();
                return;
            }
            // A hatchling turns newborn renderers and animators off and the young visual on; a
            // newborn does the reverse.
            bool hatchling = CanGrowToHatchling && IsHatchling;
            foreach (Renderer item in newbornRenderers.Where(item => item != null)) item.enabled = !hatchling;
            foreach (Animator item in newbornAnimators.Where(item => item != null)) item.enabled = !hatchling;
            if (youngVisual == null) return;
            // The tint goes on before activation so the young visual never appears untinted.
            ApplyYoungTint();
            youngVisual.SetActive(hatchling);
        }
        /// Reapplies the current life-stage visuals.
        public void RefreshStageVisuals()
        {
            ApplyStage();
        }

        private void ApplyYoungTint()
        {
            if (youngVisual == null) return;
            foreach (Renderer renderer in youngVisual.GetComponentsInChildren<Renderer>(true))
            {
                // GetPropertyBlock fills the new block with the renderer's existing overrides, so
                // only the two colours change.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                // Both common base-colour property names are set so the tint takes on either
                // shader convention.
                block.SetColor("_BaseColor", youngTint);
                block.SetColor("_Color", youngTint);
                renderer.SetPropertyBlock(block);
            }
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // With the default reach of 3.2, the prompt appears within 4.0 planar units.
            if (player == null || recovery == null || PlanarDistance(player.position, transform.position) > feedingDistance + 0.8f) return false;
            // The celebration is checked before the Haven test, so it stays visible while the
            // player is nearby.
            if (Time.time < celebrationUntil)
            {
                prompt = new GameplayHudPrompt(DisplayName, celebrationMessage, string.Empty, IsHatchling ? "Hatchling" : "Growing together", 120, youngTint);
                return true;
            }
            if (!IsAtHaven()) return false;
            // Prompts are chosen in a fixed order: fishing meal, arrival meal, first-flight gate,
            // growth hint, then hatchling.
            if (IsWaitingForFishingMeal())
            {
                // A guest with cooked fish available gets an actionable prompt at priority 124;
                // otherwise it gets a hint at 102.
                prompt = DradeRaSave.CookedFishInventory > 0
                    ? new GameplayHudPrompt(DisplayName, $"Shared meal {DradeRaSave.GaleFishingMealServedCount}/{5}  •  Cooked {DradeRaSave.CookedFishInventory}", DradeRaControls.ContextActionLabel, "Serve cooked fish", 124, youngTint)
                    : new GameplayHudPrompt(DisplayName, $"Shared meal {DradeRaSave.GaleFishingMealServedCount}/{5}", string.Empty, DradeRaSave.FishInventory > 0 ? "Cook the raw fish first" : "Catch and cook another fish", 102, youngTint);
                return true;
            }
            if (!ArrivalCareComplete && recoveryOrder >= 1 && recoveryOrder <= 6)
            {
                // The arrival target is 1 meal.
                prompt = CreateFeedingPrompt("Welcome meals", ArrivalFeedCount, 1, 112);
                return true;
            }
            if (CanGrowToHatchling && !MissionTimelineController.IsComplete(FirstFlightMissionId))
            {
                prompt = new GameplayHudPrompt(DisplayName + "  •  Newborn", "Welcome meals complete", string.Empty, "Complete Gale's First Flight", 72, youngTint);
                return true;
            }
            if (CanGrowToHatchling && !IsHatchling)
            {
                // Each growable order gets its own hint text, chosen by whether the order is 1.
                prompt = new GameplayHudPrompt(DisplayName, "Growing in a different way", string.Empty, recoveryOrder == 1 ? "Prepare Rosie's restful places" : "Light Glimmer's gentle lanterns", 88, youngTint);
                return true;
            }
            if (CanGrowToHatchling && IsHatchling)
            {
                prompt = new GameplayHudPrompt(DisplayName, "Hatchling", string.Empty, "Ready for a new adventure", 58, youngTint);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lower priorities mark less actionable states. With a base of 112: cooked fish gives 112,
        /// raw fish 94, fishing not done 80, fishing done 92.
        /// </summary>
        private GameplayHudPrompt CreateFeedingPrompt(string label, int count, int target, int priority)
        {
            if (DradeRaSave.CookedFishInventory > 0) return new GameplayHudPrompt(DisplayName + "  •  Newborn", $"{label} {count}/{target}  •  Cooked {DradeRaSave.CookedFishInventory}", DradeRaControls.ContextActionLabel, "Feed cooked fish", priority, youngTint);
            if (DradeRaSave.FishInventory > 0) return new GameplayHudPrompt(DisplayName + "  •  Newborn", $"{label} {count}/{target}", string.Empty, "Cook the raw fish first", priority - 18, youngTint);
            if (!MissionTimelineController.IsComplete("gale-fishing-friends")) return new GameplayHudPrompt(DisplayName + " is hungry", $"{label} {count}/{target}", string.Empty, "Catch fish while swimming", priority - 32, youngTint);
            return new GameplayHudPrompt(DisplayName + " is hungry", $"{label} {count}/{target}", string.Empty, "Invite Gale to find fish", priority - 20, youngTint);
        }
        /// <summary>
        /// Falls back to the GameObject name when no identity or only a blank name is set.
        /// </summary>
        private string DisplayName => identity == null || string.IsNullOrWhiteSpace(identity.DisplayName) ? name : identity.DisplayName;
        private bool IsWaitingForFishingMeal()
        {
            // A guest qualifies only if the household service isn't managing the meal and its
            // order is 1 to 4. The fishing mission must be accepted but not complete, with at
            // least 3 lesson catches and activity 10 recorded, and this guest not yet served.
            return !HavenHouseholdMealService.IsFishingMissionMealManaged && recoveryOrder >= 1 && recoveryOrder < 5 && MissionTimelineController.IsAccepted("gale-fishing-friends") && !MissionTimelineController.IsComplete("gale-fishing-friends") && DradeRaSave.GaleFishingLessonCatchCount >= 3 && DradeRaSave.HasCanonicalActivity(10) && !DradeRaSave.HasServedGaleFishingMealGuest(recoveryOrder);
        }
        private void FindPlayer()
        {
            GameObject found = GameObject.FindGameObjectWithTag("Player");
            player = found == null ? null : found.transform;
        }
        /// <summary>
        /// Height is ignored; only the x and z axes count.
        /// </summary>
        private static float PlanarDistance(Vector3 first, Vector3 second)
        {
            return Vector2.Distance(new Vector2(first.x, first.z), new Vector2(second.x, second.z));
        }
    }

    /// Shared per-frame arbiter for both Dragonette and newborn feeding controllers.
    internal static class DragonetteFeedingCoordinator
    {
        /// <summary>
        /// Starts at -1 so that frame 0 is never treated as already claimed.
        /// </summary>
        private static int claimedFrame = -1;

        public static bool TryClaimFeed(Transform candidate)
        {
            // One claim per frame across all feeding controllers; a claim also needs the candidate
            // to be the closest eligible one.
            if (claimedFrame == Time.frameCount || !IsClosestEligible(candidate)) return false;
            claimedFrame = Time.frameCount;
            return true;
        }

        public static bool IsClosestEligible(Transform candidate)
        {
            if (candidate == null) return false;
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            if (playerObject == null) return false;
            // Gathers eligible creatures of both controller types and removes duplicate
            // transforms. It sorts by planar distance to the player, then by instance ID so ties
            // resolve the same way every frame.
            Transform[] eligible = UnityEngine.Object.FindObjectsByType<DragonetteCareController>(FindObjectsInactive.Exclude)
                .Where(item => item.CanReceiveFeedWithoutArbitration()).Select(item => item.transform)
                .Concat(UnityEngine.Object.FindObjectsByType<DragonetteGrowthController>(FindObjectsInactive.Exclude)
                    .Where(item => item.CanReceiveFeedWithoutArbitration()).Select(item => item.transform))
                .Distinct().OrderBy(item => PlanarDistance(item.position, playerObject.transform.position)).ThenBy(item => item.GetInstanceID()).ToArray();
            // False when nothing is eligible or a different creature is closer.
            return eligible.Length != 0 && eligible[0] == candidate;
        }

        private static float PlanarDistance(Vector3 first, Vector3 second)
        {
            return Vector2.Distance(new Vector2(first.x, first.z), new Vector2(second.x, second.z));
        }
    }
}
