/*
 * Runs the Haven wood loop by reading mission state from MissionTimelineController and wood, rack
 * and meal state from DradeRaSave. Update polls every frame. Every 5 seconds it ticks the domestic
 * simulation: mission thresholds, a daily Violet errand and the evening meal. Every frame it syncs
 * rack and pile visibility and rebuilds ground-placed bundles from the saved JSON, then handles a
 * context press. The static entry points go through the single instance set in Awake. The HUD
 * prompt and the context action use the same distance and carry tests, so the action taken matches
 * the prompt shown.
 */
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    // Wood turns Haven from a point of arrival into a workshop: recovered wood
    // can keep the hearth or be staged for building, while Violet can be asked to
    // fetch dry bundles from the nearby coast.
    [DisallowMultipleComponent]
    public sealed class HavenDomesticLifeController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Pile objects spawned from the saved ground-wood record. They are owned here and
        /// destroyed in ClearGroundWood.
        /// </summary>
        private readonly List<GameObject> groundWoodVisuals = new List<GameObject>();
        /// <summary>
        /// The save key and JSON last used to build groundWoodVisuals. RefreshGroundWood compares
        /// against them, so piles are rebuilt only when the record or key changes. Null after a
        /// clear forces a rebuild.
        /// </summary>
        private string shownGroundKey, shownGroundJson;
        public const string GroundPileMissionId = "haven-ground-wood-pile";
        /// <summary>
        /// The static Is...MissionActive properties treat each of these ids as active only between
        /// acceptance and completion.
        /// </summary>
        public const string BuildRackMissionId = "haven-build-wood-rack", FillRackMissionId = "haven-fill-wood-rack", TeachHarvestMissionId = "haven-teach-wood-harvest";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here. The static helpers
        /// do nothing, or fall back to a scene search, when it is null.
        /// </summary>
        private static HavenDomesticLifeController instance;

        // Every placed pile is a copy of the stored bundle art with its colliders
        // disabled, seated at the pose recorded in the save.
        void RefreshGroundWood()
        {
            string key = DradeRaSave.HavenGroundWoodKey, json = DradeRaSave.LoadHavenGroundWood();
            // Update calls this every frame, so this early return keeps it cheap. With the same
            // key and JSON, for example when nothing was placed or picked up, nothing is rebuilt.
            if (shownGroundKey == key && shownGroundJson == json) return;
            ClearGroundWood();
            // The cache is stored before parsing, so a damaged record is not re-parsed and
            // re-warned every frame. It stays until the key or JSON changes.
            shownGroundKey = key; shownGroundJson = json;
            if (!HavenGroundWoodState.TryRead(json, out HavenGroundWoodState state))
            { Debug.LogWarning("Ground wood record is damaged; preserving it without placing or consuming bundles.", this); return; }
            // The cache is already set here, so missing art is only retried after the saved key or
            // JSON changes.
            if (!StoredBundleArt) return;
            foreach (HavenGroundWoodState.Bundle bundle in state.Bundles)
            {
                // Parenting under this transform ties each pile's lifetime to the controller as
                // well.
                GameObject pile = Instantiate(StoredBundleArt, transform); pile.name = "Placed dry wood " + bundle.Id;
                foreach (Collider collider in pile.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                HavenCarriedWoodVisual.SeatOnGround(pile, bundle.Position, Quaternion.Euler(0f, bundle.Yaw, 0f));
                // The pickup gets the bundle id and the key the pile was built under.
                // TryRecoverGroundWood rejects that key once the save slot changes.
                pile.AddComponent<HavenDroppedWoodBundle>().Configure(this, bundle.Id, key); pile.SetActive(true); groundWoodVisuals.Add(pile);
            }
        }
        void ClearGroundWood()
        {
            // Deactivating first hides the pile this frame, since Destroy takes effect only at the
            // end of the frame.
            foreach (GameObject pile in groundWoodVisuals) if (pile) { pile.SetActive(false); Destroy(pile); }
            // Clearing the cache makes the next RefreshGroundWood rebuild even if the saved record
            // is unchanged.
            groundWoodVisuals.Clear(); shownGroundKey = shownGroundJson = null;
        }
        public bool TryRecoverGroundWood(int id, string savedKey)
        {
            // Rejected while paused, or when the pile's key differs from the current save key or
            // from the key of the piles on show. TryTakePlacedHavenWood runs last, so the save
            // changes only after every other check passes.
            if (savedKey != DradeRaSave.HavenGroundWoodKey || savedKey != shownGroundKey || Time.timeScale <= 0f || !DradeRaSave.TryTakePlacedHavenWood(id)) return false;
            // The saved JSON has changed, so this rebuild drops the taken pile.
            RefreshGroundWood(); return true;
        }

        /// <summary>
        /// The first rack bundle serves as the art for dropped piles. It is null when no controller
        /// or no bundles are configured.
        /// </summary>
        public static GameObject StoredBundleArt
        {
            get
            {
                // Falls back to a scene search when read before Awake or after instance was
                // cleared.
                var controller = instance ? instance : FindAnyObjectByType<HavenDomesticLifeController>();
                return controller != null && controller.rackBundles != null && controller.rackBundles.Length > 0
                    ? controller.rackBundles[0]
                    : null;
            }
        }

        /// <summary>
        /// Wires scene references at runtime and syncs visibility at once. Null arrays are
        /// tolerated by the visual and lookup code.
        /// </summary>
        public void Configure(GameObject pile, GameObject builtRack, GameObject[] bundles,
            Transform anchor, Transform[] slots, Transform[] sources)
        {
            groundPile = pile; rack = builtRack; rackBundles = bundles;
            interactionAnchor = anchor; mealSlots = slots; woodSources = sources;
            RefreshVisuals();
        }

        HavenHouseholdMealService householdMealService;
        void Awake()
        {
            // The last controller to wake wins. DisallowMultipleComponent only stops two on the
            // same GameObject.
            instance = this;
            // This may find nothing. TickDomesticLife retries the lookup on each tick.
            householdMealService = FindFirstObjectByType<HavenHouseholdMealService>();
            // The cue needs interactionAnchor and rackBundles. If Configure supplies them later,
            // RefreshVisuals retries.
            EnsureConstructionCue();
            RefreshVisuals();
        }

        void OnDestroy()
        {
            ClearGroundWood();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Static so wood pickups can report without holding a reference. The call is ignored when
        /// no controller is live.
        /// </summary>
        public static void NotifyWoodCollected()
        {
            if (instance != null) instance.OnWoodCollected();
        }

        public static void RequestFirstFamilyFeast()
        {
            if (instance != null) instance.BeginFirstFamilyFeast();
        }

        public static bool IsGroundPileMissionActive
            => MissionTimelineController.IsAccepted(GroundPileMissionId)
               && !MissionTimelineController.IsComplete(GroundPileMissionId);

        /// <summary>
        /// Covers the ground-pile and fill-rack missions. While this is true, meals do not burn a
        /// bundle from stock.
        /// </summary>
        public static bool IsWoodStorageMissionActive
            => IsGroundPileMissionActive
               || (MissionTimelineController.IsAccepted(FillRackMissionId)
                   && !MissionTimelineController.IsComplete(FillRackMissionId));

        public static bool IsBuildRackMissionActive
            => MissionTimelineController.IsAccepted(BuildRackMissionId)
               && !MissionTimelineController.IsComplete(BuildRackMissionId);

        public static bool IsTeachHarvestMissionActive
            => MissionTimelineController.IsAccepted(TeachHarvestMissionId)
               && !MissionTimelineController.IsComplete(TeachHarvestMissionId);

        /// <summary>
        /// Like wood storage, but the teach-harvest mission also counts.
        /// </summary>
        public static bool IsWoodGatheringMissionActive
            => IsGroundPileMissionActive
               || (MissionTimelineController.IsAccepted(FillRackMissionId)
                   && !MissionTimelineController.IsComplete(FillRackMissionId))
               || IsTeachHarvestMissionActive;

        /// <summary>
        /// True if any domestic mission is active. It gates the mission target lookup.
        /// </summary>
        public static bool IsDomesticMissionActive
            => IsWoodStorageMissionActive || IsBuildRackMissionActive || IsTeachHarvestMissionActive;

        /// <summary>
        /// Picks one navigation target by priority: invite Violet, then the build site, then
        /// delivery to the anchor, then the nearest available bundle source. Returns false with a
        /// null target and empty label when no step applies.
        /// </summary>
        public static bool TryGetNextMissionTarget(Vector3 from, out Transform target, out string label)
        {
            target = null; label = string.Empty;
            if (!IsDomesticMissionActive) return false;
            // Includes inactive controllers, unlike most lookups here.
            HavenDomesticLifeController c = instance ?? FindFirstObjectByType<HavenDomesticLifeController>(FindObjectsInactive.Include);
            if (c == null) return false;

            // Raising the rack is taught as a partnership: Violet lifts with
            // the player. The bundle marker waits until that companion step is
            // complete rather than cycling between unrelated instructions.
            if ((IsBuildRackMissionActive || IsTeachHarvestMissionActive) && !IsVioletFollowing())
            {
                // The resident with RecoveryOrder 5 is the one treated as Violet throughout this
                // class.
                DragonetteRecoveryController violet = Residents().FirstOrDefault(item => item.RecoveryOrder == 5);
                if (violet == null) return false;
                target = violet.transform; label = "INVITE VIOLET"; return true;
            }
            if (IsBuildRackMissionActive)
            {
                // Build over the already-delivered WoodPile rather than surprising
                // the player with a second rack somewhere else. The construction
                // cue marks the site, falling back to the interaction anchor.
                c.EnsureConstructionCue();
                // A null target here makes the method return false.
                target = c.constructionCue != null ? c.constructionCue.transform : c.interactionAnchor;
                label = "BUILD RAISED WOOD RACK";
                return target != null;
            }
            // Carrying a bundle, or having a fresh collection with Violet during the teach
            // mission, points back to the anchor. The label follows whether the rack exists.
            if (DradeRaSave.IsHavenWoodCarried
                || (IsTeachHarvestMissionActive && DradeRaSave.HasFreshWoodCollectionWithViolet))
            { target = c.interactionAnchor; label = DradeRaSave.IsHavenWoodRackBuilt ? "HAVEN WOOD RACK" : "GROUND WOOD STACK"; return target != null; }

            // Only sources with an available HavenWoodBundlePickup count. Distance ignores height,
            // so a source 3 units away horizontally and 20 up beats one 10 units away on level
            // ground.
            HavenWoodBundlePickup thrownBundle = c.woodSources?
                .Where(item => item != null).Select(item => item.GetComponent<HavenWoodBundlePickup>())
                .Where(item => item != null && item.IsAvailable)
                .OrderBy(item => PlanarDistance(from, item.transform.position))
                .FirstOrDefault();
            if (thrownBundle == null) return false;
            target = thrownBundle.transform; label = "DRY WOOD BUNDLE"; return true;
        }

        void Update()
        {
            // The player is looked up by tag until found. Prompts and anchor actions stay off
            // while it is null.
            if (player == null)
                player = GameObject.FindGameObjectWithTag("Player")?.transform;

            // Runs at most once per 5 seconds of scaled time. nextTick starts at 0, so the first
            // frame ticks.
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 5f;
                TickDomesticLife();
            }

            // Visuals sync every frame, so save changes made elsewhere show promptly.
            RefreshVisuals();
            RefreshGroundWood();

            if (DradeRaControls.ContextActionPressed)
                TryUseContextAction();
        }

        /// <summary>
        /// Returns true when the press was consumed. Requiring a prompt with an action key and a
        /// claim on the HUD means only a source offering an action handles the press.
        /// </summary>
        public bool TryUseContextAction()
        {
            if (Time.timeScale <= 0f) return false;
            if (MissionTimelineController.BlocksContextInput || !TryGetHudPrompt(out GameplayHudPrompt prompt) || !prompt.HasActionKey
                || !DradeRaplayHud.TryClaimContextAction(this))
                return false;
            // A carried bundle away from the anchor and the hearth means place,
            // not deliver or build.
            if (DradeRaSave.IsHavenWoodCarried && player != null
                && (interactionAnchor == null || Vector3.Distance(player.position, interactionAnchor.position) > interactionDistance)
                && !IsNearHearth())
                return DropCarriedBundle();
            // Every action below needs the player within interactionDistance of the anchor.
            if (player == null || interactionAnchor == null
                || Vector3.Distance(player.position, interactionAnchor.position) > interactionDistance)
                return false;

            if (DradeRaSave.IsHavenWoodCarried)
            {
                // Returning to a full stock sets the bundle aside instead.
                if (DradeRaSave.HavenWoodStock >= 12) return DropCarriedBundle();
                // If delivery fails, the press is still consumed.
                if (DradeRaSave.TryDeliverHavenWood())
                {
                    // Marking this before CompleteCompanionRackStep lets a delivery made with
                    // Violet finish the teach-harvest step in the same press.
                    if (IsVioletFollowing()) DradeRaSave.MarkWoodCollectedWithViolet();
                    Debug.Log($"HAVEN_WOOD_DELIVERED missionCount={DradeRaSave.HavenWoodDelivered}/4 stock={DradeRaSave.HavenWoodStock}/{12}", this);
                    // Delivery may have just crossed a threshold, so missions are checked now
                    // instead of waiting for the next tick.
                    EvaluateMissions();
                    CompleteCompanionRackStep();
                }
                return true;
            }

            // Once a bundle is already stored, the one Haven action is simply
            // taking that bundle.
            if (DradeRaSave.IsHavenWoodRackBuilt && DradeRaSave.TryTakeStoredHavenWood()) return true;

            // The rack is built at the site only while Violet is following.
            if (MissionTimelineController.IsAccepted(BuildRackMissionId)
                && !MissionTimelineController.IsComplete(BuildRackMissionId) && IsVioletFollowing())
            {
                // Both the save flag and the mission completion are set, so rack visuals and
                // mission state agree.
                DradeRaSave.BuildHavenWoodRack();
                MissionTimelineController.NotifyMissionCompleted(BuildRackMissionId);
                return true;
            }
            // Fallback that tries the companion steps. It returns true even when no step applied.
            CompleteCompanionRackStep();
            return true;
        }

        void OnWoodCollected()
        {
            // The teach-harvest mission and the target lookup read this flag.
            if (IsVioletFollowing()) DradeRaSave.MarkWoodCollectedWithViolet();
        }

        /// <summary>
        /// Runs only while Violet follows. Build and teach can both complete in one call if both
        /// are active and their conditions hold.
        /// </summary>
        void CompleteCompanionRackStep()
        {
            if (!IsVioletFollowing()) return;
            if (MissionTimelineController.IsAccepted(BuildRackMissionId)
                && !MissionTimelineController.IsComplete(BuildRackMissionId))
            { DradeRaSave.BuildHavenWoodRack(); MissionTimelineController.NotifyMissionCompleted(BuildRackMissionId); }
            if (MissionTimelineController.IsAccepted(TeachHarvestMissionId)
                && !MissionTimelineController.IsComplete(TeachHarvestMissionId)
                && DradeRaSave.HasFreshWoodCollectionWithViolet)
            {
                DradeRaSave.TeachWoodHarvest();
                MissionTimelineController.NotifyMissionCompleted(TeachHarvestMissionId);
            }
        }

        void EvaluateMissions()
        {
            // Ground pile completes after 4 mission deliveries. Fill rack needs progress 8 and at
            // least 8 bundles actually in stock, so taking bundles out delays it.
            if (DradeRaSave.GroundWoodMissionProgress >= 4
                && MissionTimelineController.IsAccepted(GroundPileMissionId))
                MissionTimelineController.NotifyMissionCompleted(GroundPileMissionId);
            if (DradeRaSave.FillWoodMissionProgress >= 8
                && DradeRaSave.HavenWoodStock >= 8
                && MissionTimelineController.IsAccepted(FillRackMissionId))
                MissionTimelineController.NotifyMissionCompleted(FillRackMissionId);
        }

        /// <summary>
        /// Order per tick: evaluate missions, then the fishing meal, which ends the tick, then once
        /// per game day the Violet errand, then the evening meal.
        /// </summary>
        void TickDomesticLife()
        {
            EvaluateMissions();
            DragonetteRecoveryController[] residents = Residents();
            if (householdMealService is null)
                householdMealService = FindFirstObjectByType<HavenHouseholdMealService>();

            // While the fishing lesson mission is underway with at least 3 catches and canonical
            // activity 10 recorded, the fishing meal replaces the rest of the tick, including day
            // bookkeeping.
            if (householdMealService != null
                && MissionTimelineController.IsAccepted("gale-fishing-friends")
                && !MissionTimelineController.IsComplete("gale-fishing-friends")
                && DradeRaSave.GaleFishingLessonCatchCount >= 3
                && DradeRaSave.HasCanonicalActivity(10))
            {
                householdMealService.RequestFishingMissionMeal(residents);
                return;
            }

            FantasyDayNightController day = FantasyDayNightController.Active;
            if (day == null || !DradeRaSave.HasCanonicalActivity(19)) return;

            // Clamped so a negative elapsed day count reads as day 0.
            int currentDay = Mathf.Max(0, day.ElapsedGameDays);
            // Runs once per new day value, including the first tick after load when the saved day
            // differs.
            if (currentDay != DradeRaSave.LastDomesticDay)
            {
                DradeRaSave.RecordDomesticDay(currentDay);
                // Avoid piling unseen chores on top of the tutorial; after the player
                // teaches harvesting, Violet keeps a small driftwood supply moving.
                if (DradeRaSave.IsWoodHarvestTaught && DradeRaSave.HavenWoodStock
                    < 12)
                    StartVioletWoodErrand(currentDay);
            }

            // The meal window is 18:30 to 20:30 game time. A meal already recorded for this day
            // ends the check.
            bool evening = day.CurrentHour >= 18.5f && day.CurrentHour < 20.5f;
            if (currentDay == DradeRaSave.LastHavenMealDay || !evening) return;
            // Residents following the player are left out of the meal.
            residents = residents.Where(item => !item.IsFollowingPlayer).ToArray();
            if (residents.Length == 0) return;

            // With a meal service, the meal is delegated and no day is recorded here.
            if (householdMealService != null)
            {
                householdMealService.RequestDailyMeal(currentDay, residents);
                return;
            }

            // Without a meal service, the shared table needs one cooked fish
            // per resident.
            if (DradeRaSave.CookedFishInventory < residents.Length) return;
            // BeginMeal takes one fish per seated resident. With 3 residents and 2 slots, the
            // check needs 3 fish but only 2 are eaten.
            BeginMeal(residents, consumeFood: true);
            // Recording the day stops a repeat meal on the next tick in the same evening.
            DradeRaSave.RecordDailyMeal(currentDay);
            // While a wood storage mission is active, the daily fuel is not
            // taken from the stock.
            if (!IsWoodStorageMissionActive) DradeRaSave.TryConsumeHavenWood(1);
        }

        void StartVioletWoodErrand(int day)
        {
            if (woodSources == null || woodSources.Length == 0) return;
            DragonetteRecoveryController violet = Residents()
                .FirstOrDefault(item => item.RecoveryOrder == 5 && !item.IsFollowingPlayer
                    && !item.HasActiveAssignment);
            // Skipped if Violet is following, already assigned or not resident. The day is already
            // recorded, so there is no retry that day.
            if (violet == null) return;
            // The source rotates by day. With 3 sources, day 7 picks index 1.
            Transform source = woodSources[Mathf.Abs(day) % woodSources.Length];
            // Stock rises only when the errand's callback runs.
            violet.TryBeginResidentErrand(source, () =>
                {
                    DradeRaSave.AddHavenWood(1);
                    Debug.Log("HAVEN_DOMESTIC Violet returned a dry bundle to the family rack.", this);
                });
        }

        // The first explicit Haven meal is ceremony, not the normal daily
        // metabolism. A brief delay lets the following residents be released
        // before all of them approach the table together.
        public void BeginFirstFamilyFeast()
        {
            // Following residents are released before the meal.
            DragonetteRecoveryController[] residents = Residents();
            foreach (DragonetteRecoveryController item in residents.Where(
                         item => item.IsFollowingPlayer))
                item.TrySelectFromHudWithSource("first-family-feast");
            // One cooked fish is served for every resident.
            for (var ignoredPlate = 0; ignoredPlate < residents.Length; ignoredPlate++)
                DradeRaSave.TryConsumeCookedFish();
            // Invoke uses scaled time, so the delay pauses while time is stopped.
            Invoke(nameof(BeginDelayedFirstMeal), 4f);
        }

        void BeginDelayedFirstMeal()
        {
            // Residents are queried again after the delay. No fish is taken here, since the feast
            // already took one per resident.
            BeginMeal(Residents(), consumeFood: false);
        }

        /// <summary>
        /// Seats residents in RecoveryOrder onto mealSlots by index. Residents beyond the slot
        /// count are skipped entirely.
        /// </summary>
        void BeginMeal(DragonetteRecoveryController[] residents,
            bool consumeFood)
        {
            if (mealSlots == null || mealSlots.Length == 0) return;
            for (var i = 0; i < residents.Length && i < mealSlots.Length; i++)
            {
                if (consumeFood) DradeRaSave.TryConsumeCookedFish();
                residents[i].GetComponent<DragonetteActivityBrain>()?
                    .SatisfyActivity(DragonetteActivityTags.Social
                        | DragonetteActivityTags.Food);
                // The assignment result is discarded, so a refused seat still leaves the needs
                // satisfied.
                residents[i].TryBeginTemporaryAssignment(
                    new DragonetteActivityAssignment(this, mealSlots[i],
                        null, 0.65f, 55f, 5f, 0.15f), out int _);
            }
        }

        // The kitchen owns fish, cooking, and seating; once it has coherently
        // advanced the household meal, this domestic controller mirrors the
        // family wood buffer and activity vocabulary.
        public void CompletePreparedHouseholdMeal(int day)
        {
            // This guard makes repeated calls for the same day no-ops, so this path burns wood at
            // most once per day.
            if (day == DradeRaSave.LastHavenMealDay) return;
            DradeRaSave.RecordDailyMeal(day);
            if (!IsWoodStorageMissionActive) DradeRaSave.TryConsumeHavenWood(1);
        }

        /// <summary>
        /// Returns active resident controllers sorted by RecoveryOrder. Each call scans the scene.
        /// </summary>
        static DragonetteRecoveryController[] Residents()
        {
            return FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.IsResidentAtHaven)
                .OrderBy(item => item.RecoveryOrder)
                .ToArray();
        }

        static bool IsVioletFollowing()
            => Residents().Any(item => item.RecoveryOrder == 5 && item.IsFollowingPlayer);

        bool IsNearHearth()
        {
            // Within 6 units of the hearth stoker, both the drop prompt and the drop action are
            // suppressed.
            var stoker = FindFirstObjectByType<HavenHearthWoodStoker>();
            return stoker != null && player != null
                && Vector3.Distance(player.position, stoker.transform.position) <= 6f;
        }

        /// <summary>
        /// Returns false on any failed check, and the bundle stays carried.
        /// </summary>
        bool DropCarriedBundle()
        {
            // Needs bundle art and no timber pack in carry.
            if (rackBundles == null || rackBundles.Length == 0 || rackBundles[0] == null || DradeRaSave.IsCommunalCampTimberPackCarried) return false;
            // Keep the object in carry until both ground footing and dry
            // water-surface clearance pass; failed probes stay in hand.
            WowDragonController dragon = player.GetComponent<WowDragonController>();
            if (!dragon || !dragon.IsOnGround) return false;
            // Casts down from 3 units above a point 1.4 ahead of the player, reaching 6 units. It
            // keeps flat hits (normal.y at least 0.8, about 37 degrees of slope at most) within
            // 1.5 of the player collider's bottom, excluding characters. The highest hit wins.
            RaycastHit[] hits = Physics.RaycastAll(player.position + player.forward * 1.4f + Vector3.up * 3f, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y >= 0.8f && Mathf.Abs(h.point.y - player.GetComponent<Collider>().bounds.min.y) < 1.5f
                    && !CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                .OrderByDescending(h => h.point.y).ToArray();
            if (hits.Length == 0) return false;
            Vector3 placed = hits[0].point;
            // Rejected when a water surface lies above the point or less than 0.05 below it.
            if (DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(placed, out float waterY) && waterY + .05f >= placed.y)
                return false;
            // The placed pile is saved with its exact pose and shown again
            // from the saved record.
            if (!DradeRaSave.TryPlaceHavenWood(
                    placed, player.eulerAngles.y + 90f)) return false;
            // The pile appears through the same save-driven rebuild as loaded piles.
            RefreshGroundWood();
            return true;
        }

        void RefreshVisuals()
        {
            // The ground pile shows only before the rack exists and while stock is positive. After
            // that, stock shows as rack bundles.
            if (groundPile != null)
                groundPile.SetActive(!DradeRaSave.IsHavenWoodRackBuilt && DradeRaSave.HavenWoodStock > 0);
            if (rack != null) rack.SetActive(DradeRaSave.IsHavenWoodRackBuilt);
            // Bundle i shows when i is below stock. Stock 3 shows bundles 0 to 2, and stock beyond
            // the array shows them all.
            if (rackBundles != null)
                for (var i = 0; i < rackBundles.Length; i++)
                    if (rackBundles[i] != null)
                        rackBundles[i].SetActive(DradeRaSave.IsHavenWoodRackBuilt
                                                 && i < DradeRaSave.HavenWoodStock);

            EnsureConstructionCue();
            if (constructionCue != null)
            {
                // The cue shows only while the build mission is active and no rack exists yet.
                bool show = IsBuildRackMissionActive && !DradeRaSave.IsHavenWoodRackBuilt;
                constructionCue.SetActive(show);
                constructionCue.GetComponent<MissionObjectivePresentation>()?.SetHighlighted(show);
            }
        }

        /// <summary>
        /// Creates the cue at most once, as a collider-free copy of the first rack bundle parented
        /// to the anchor.
        /// </summary>
        void EnsureConstructionCue()
        {
            if (constructionCue != null || interactionAnchor == null || rackBundles == null
                || rackBundles.Length == 0 || rackBundles[0] == null) return;
            // Passing false for world position stays keeps the local pose set below relative to
            // the anchor.
            constructionCue = Instantiate(rackBundles[0], interactionAnchor, false);
            constructionCue.name = "Raised Rack Golden Build Cue";
            constructionCue.transform.localPosition = Vector3.up * .85f;
            constructionCue.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            foreach (Collider collider in constructionCue.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            constructionCue.AddComponent<MissionObjectivePresentation>();
        }

        /// <summary>
        /// Measures horizontal distance only; height is ignored.
        /// </summary>
        static float PlanarDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Offers a drop prompt when carrying away from the anchor, a no-action timber notice, or
        /// rack status with an action. Returns false when none applies.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (player == null || interactionAnchor == null) return false;
            if (Vector3.Distance(player.position, interactionAnchor.position) > interactionDistance)
            {
                // Mirrors the drop gating in TryUseContextAction: no prompt near the hearth or
                // with a timber pack.
                if (!DradeRaSave.IsHavenWoodCarried || DradeRaSave.IsCommunalCampTimberPackCarried || IsNearHearth()) return false;
                WowDragonController d = player.GetComponent<WowDragonController>();
                bool ground = d && d.IsOnGround;
                // In the air, the key label and action text are empty, so only guidance text
                // shows.
                prompt = new GameplayHudPrompt("Carried dry wood", ground ? "Set this bundle down on nearby dry ground." : "Land on dry ground to set down this bundle.", ground ? DradeRaControls.ContextActionLabel : "", ground ? "Put down the bundle" : "", 102, new Color(.77f, .56f, .31f));
                return true;
            }
            // No key label is given, so no context action is offered.
            if (DradeRaSave.IsCommunalCampTimberPackCarried) { prompt = new GameplayHudPrompt("Timber for Pinewatch", "Carry this pack to the island campsite.", "", "", 104, new Color(.77f, .56f, .31f)); return true; }
            // Precedence is: carrying (stack, or set aside at 12), then build, then teach, then
            // take one bundle. Empty means status only, with no key.
            string action =
                DradeRaSave.IsHavenWoodCarried
                    ? DradeRaSave.HavenWoodStock
                      >= 12
                        ? "Set bundle aside"
                        : "Stack bundle"
                    : MissionTimelineController.IsAccepted(BuildRackMissionId)
                      && !DradeRaSave.IsHavenWoodRackBuilt
                        ? "Build with Violet"
                        : MissionTimelineController.IsAccepted(TeachHarvestMissionId)
                          && !DradeRaSave.IsWoodHarvestTaught
                            ? "Teach with Violet"
                            : DradeRaSave.IsHavenWoodRackBuilt
                              && DradeRaSave.HavenWoodStock > 0
                                ? "Take one bundle"
                                : string.Empty;
            // During the ground-pile mission, deliveries show capped at 4, so 6 delivered shows
            // 4/4. Otherwise, stock shows out of 12.
            string state = IsGroundPileMissionActive ? $"Mission bundles {Mathf.Min(DradeRaSave.HavenWoodDelivered, 4)}/4" : $"Dry wood {DradeRaSave.HavenWoodStock}/{12}";
            prompt = new GameplayHudPrompt(DradeRaSave.IsHavenWoodRackBuilt ? "Haven wood rack" : "Ground wood stack", state, string.IsNullOrEmpty(action) ? string.Empty : DradeRaControls.ContextActionLabel, action, 104, new Color(.77f, .56f, .31f));
            return true;
        }

        /// <summary>
        /// Scene references that Configure may replace.
        /// </summary>
        [SerializeField] private GameObject groundPile, rack;
        [SerializeField] private GameObject[] rackBundles;
        [SerializeField] private Transform interactionAnchor;
        [SerializeField] private Transform[] mealSlots;
        [SerializeField] private Transform[] woodSources;
        /// <summary>
        /// Radius around interactionAnchor for anchor prompts and actions.
        /// </summary>
        [SerializeField] private float interactionDistance = 4.5f;
        private Transform player;
        /// <summary>
        /// Scaled time of the next domestic tick.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Child of interactionAnchor, created by EnsureConstructionCue.
        /// </summary>
        private GameObject constructionCue;
    }
}
