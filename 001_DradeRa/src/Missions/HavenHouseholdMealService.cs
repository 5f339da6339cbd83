/*
 * Runs a hearth meal for dragonette residents: one resident cooks fish at the fire, a resident
 * plates each cooked fish at a serving spot, and then every guest walks to its own seat, sits,
 * eats and clears its plate. A meal starts through RequestDailyMeal or RequestFishingMissionMeal,
 * which fix the guest list. TryStartNextCook then moves the meal along, cooking or serving one
 * fish at a time and retrying after failures from Update and from timed Invoke calls. Once every
 * plate is served, one coroutine per guest handles eating, and FinishMeal resets all state.
 * Outside a meal, the player can queue raw fish for the same fire. A static instance lets
 * residents ask about table routing and meal membership without holding a reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Community;
using DradeRa;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// Only one component per object is allowed, because Awake overwrites the shared static
    /// instance.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenHouseholdMealService : MonoBehaviour
    {
        /// <summary>
        /// Cooking and serving anchors are pushed at least this far from this object's position on
        /// the XZ plane.
        /// </summary>
        public const float MinimumDragonetteHearthRadius = 4.25f;
        /// <summary>
        /// Meant as the distance from the hearth at which a cook approaches. The shown code instead
        /// measures the need for an approach against a fixed 2-unit planar distance.
        /// </summary>
        public const float ClearCookingApproachDistance = 5f;
        /// <summary>
        /// A resident whose chore route ended Stuck or TimedOut is left out of chore picks for this
        /// many seconds.
        /// </summary>
        private const float BlockedChoreRetrySeconds = 15f;

        /// <summary>
        /// Does the actual cooking. Its IsCooking flag blocks new resident cooks and player cooks,
        /// and it also drives the waiting-fish slot offset.
        /// </summary>
        [SerializeField] private DragonetteCookingFire cookingFire;
        [SerializeField] private Transform cookingPosition;
        /// <summary>
        /// Optional waypoint. A cook farther than 2 planar units from the cooking spot walks here
        /// first.
        /// </summary>
        [SerializeField] private Transform cookingApproach;
        /// <summary>
        /// Centre of the circle that residents route around. It is exposed as DiningAnchor.
        /// </summary>
        [SerializeField] private Transform diningTable;
        /// <summary>
        /// Expected to hold exactly five children placed away from the local origin; see
        /// WaitingPositionsArePeripheral.
        /// </summary>
        [SerializeField] private Transform[] waitingFishPositions = Array.Empty<Transform>();
        /// <summary>
        /// Clownfish and guppy visuals share slot indices. Each slot shows at most one of them,
        /// matched to the species of the raw fish queued there.
        /// </summary>
        [SerializeField] private GameObject[] waitingFishVisuals = Array.Empty<GameObject>();
        [SerializeField] private GameObject[] waitingGuppyVisuals = Array.Empty<GameObject>();
        /// <summary>
        /// Seat i, plate i and meal resident i line up. The array length also caps how many guests
        /// a meal can take.
        /// </summary>
        [SerializeField] private Transform[] servingPositions = Array.Empty<Transform>();
        [SerializeField] private GameObject[] servedFishVisuals = Array.Empty<GameObject>();
        /// <summary>
        /// Caps the waiting-fish slots and the player queue. Configure clamps it to 1 to 5.
        /// </summary>
        [SerializeField, Range(1, 5)] private int maximumAssociatedFish = 5;
        [SerializeField, Min(1f)] private float eatingSeconds = 6f;
        /// <summary>
        /// Radius of the circle around the dining table that resident movement is steered around.
        /// </summary>
        [SerializeField, Min(0f)] private float tableAvoidanceRadius = 2f;
        /// <summary>
        /// Daily meals report completion to domestic life. FishingMission meals record each guest
        /// who ate in the save. None means no meal is running.
        /// </summary>
        private enum MealPurpose { None, Daily, FishingMission }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here. Every static member
        /// checks it before use.
        /// </summary>
        private static HavenHouseholdMealService instance;

        private HavenDomesticLifeController domesticLife;
        /// <summary>
        /// Number of guests, so also the number of plates to serve and eat.
        /// </summary>
        private int targetMeals;
        /// <summary>
        /// Counts served plates and doubles as the index of the next serving position and plate
        /// visual.
        /// </summary>
        private int servedMeals;
        /// <summary>
        /// True while a resident is walking to cook or serve, or is cooking. Update and
        /// TryStartNextCook will not start another chore while it is set.
        /// </summary>
        private bool choreActive;
        /// <summary>
        /// True while one cooked fish waits to be plated, either just cooked or taken from cooked
        /// inventory.
        /// </summary>
        private bool readyToServe;
        /// <summary>
        /// Player fish still waiting to cook. The one on the fire is not counted.
        /// </summary>
        private int playerQueuedFish;
        private bool playerCooking;
        private MealPurpose mealPurpose;
        /// <summary>
        /// True once all plates are served and the eating coroutines run. This halts further cook
        /// or serve attempts.
        /// </summary>
        private bool servingResidents;
        private int eatenMeals;
        /// <summary>
        /// Throttles the retry in Update to at most one attempt every 2 seconds.
        /// </summary>
        private float nextRetryTime;
        /// <summary>
        /// Keeps the no-fish complaints to at most one batch every 12 seconds.
        /// </summary>
        private float nextComplaintTime;
        /// <summary>
        /// Resident currently doing the cooking activity. ReleaseCook ends that activity.
        /// </summary>
        private DragonetteRecoveryController activeCook;
        private DragonetteRecoveryController[] mealResidents = Array.Empty<DragonetteRecoveryController>();
        /// <summary>
        /// Day this meal was requested for, or -1 for fishing meals and when idle.
        /// </summary>
        private int requestedDay = -1;
        /// <summary>
        /// Per-guest flags indexed like mealResidents. They are rebuilt for each meal.
        /// </summary>
        private bool[] residentAte = Array.Empty<bool>();
        private bool[] residentSeated = Array.Empty<bool>();
        /// <summary>
        /// Holds the time until which each resident stays out of chore picks. Cleared when the meal
        /// resets.
        /// </summary>
        private readonly Dictionary<DragonetteRecoveryController, float> blockedChoreUntil =
            new Dictionary<DragonetteRecoveryController, float>();

        /// <summary>
        /// Raised only when a Daily meal ends. It carries the day and a bitmask with one bit per
        /// HavenFriend value of the guests.
        /// </summary>
        public static event Action<int, int> DailyMealShared;
        /// <summary>
        /// Null when no enabled instance exists, so callers must handle a missing table.
        /// </summary>
        public static Transform DiningAnchor => instance && instance.isActiveAndEnabled
            ? instance.diningTable
            : null;

        /// <summary>
        /// Leaves the proposed step unchanged when there is no enabled instance or no table.
        /// Otherwise the fire's circle helper adjusts the step around the table radius.
        /// </summary>
        public static Vector3 ResolveResidentStep(Vector3 current, Vector3 proposed)
        {
            return instance == null || !instance.isActiveAndEnabled || instance.diningTable == null
                ? proposed
                : DragonetteCookingFire.ResolveStepAroundCircle(
                    current,
                    proposed,
                    instance.diningTable.position,
                    instance.tableAvoidanceRadius);
        }

        /// <summary>
        /// The side is a ref value the caller keeps between calls. It is reset to 0 whenever no
        /// table is active, so a later route starts fresh.
        /// </summary>
        public static Vector3 RouteResident(Vector3 current, Vector3 target, ref int side)
        {
            if (instance == null || !instance.isActiveAndEnabled || instance.diningTable == null)
            {
                side = 0;
                return target;
            }
            return DragonetteCookingFire.RouteAroundCircle(
                current,
                target,
                instance.diningTable.position,
                instance.tableAvoidanceRadius,
                ref side);
        }

        /// <summary>
        /// True only while a meal is running and the resident is one of this meal's guests.
        /// </summary>
        public static bool IsResidentExpectedForMeal(DragonetteRecoveryController resident)
        {
            return instance != null && instance.isActiveAndEnabled &&
                instance.mealPurpose != MealPurpose.None &&
                Array.IndexOf(instance.mealResidents, resident) >= 0;
        }
        public int MaximumAssociatedFish => maximumAssociatedFish;
        public int WaitingPositionCount => waitingFishPositions?.Length ?? 0;
        public int WaitingGuppyVisualCount => waitingGuppyVisuals?.Length ?? 0;
        /// <summary>
        /// Checks that all five waiting spots sit more than 0.5 units from the local origin on the
        /// XZ plane (squared length above 0.25). Any null spot or any other count makes it false.
        /// </summary>
        public bool WaitingPositionsArePeripheral =>
            waitingFishPositions != null && waitingFishPositions.Length == 5 &&
            waitingFishPositions.All(position => position != null &&
                new Vector2(position.localPosition.x, position.localPosition.z).sqrMagnitude > 0.25f);
        public int ServingPositionCount => servingPositions?.Length ?? 0;
        public bool CookingPositionIsDragonetteSafe =>
            IsOutsideHearth(cookingPosition);
        /// <summary>
        /// False for an empty or missing array, so a fully set-up layout needs at least one seat.
        /// </summary>
        public bool ServingPositionsAreDragonetteSafe =>
            servingPositions != null && servingPositions.Length > 0 &&
            servingPositions.All(IsOutsideHearth);
        public float CookingSeconds => cookingFire == null ? 0f : cookingFire.CookingSeconds;
        public int PlayerQueuedFish => playerQueuedFish;
        /// <summary>
        /// Negative counts are treated as zero. Example: 3 guests with 1 raw and 2 cooked fish
        /// gives 3 ≥ 3, so true. Zero guests is always false.
        /// </summary>
        public static bool HasCompleteMealSupply(int participantCount, int rawFish, int cookedFish)
        {
            return participantCount > 0 && Mathf.Max(0, rawFish) + Mathf.Max(0, cookedFish) >= participantCount;
        }
        /// <summary>
        /// True only while the gale-fishing-friends mission is accepted and not complete, with at
        /// least three lesson catches saved and the canonical activity flag set.
        /// </summary>
        public static bool IsFishingMissionMealManaged =>
            instance != null &&
            MissionTimelineController.IsAccepted("gale-fishing-friends") &&
            !MissionTimelineController.IsComplete("gale-fishing-friends") &&
            DradeRaSave.GaleFishingLessonCatchCount >= 3 &&
            DradeRaSave.HasCanonicalActivity(10);

        /// <summary>
        /// Falls back to searching the scene for any cooking fire when this instance or its fire is
        /// missing or inactive.
        /// </summary>
        public static bool TryGetFishingCompassTarget(out Transform target, out string label)
        {
            DragonetteCookingFire fire = instance != null &&
                instance.cookingFire != null && instance.cookingFire.isActiveAndEnabled
                    ? instance.cookingFire
                    : UnityEngine.Object.FindFirstObjectByType<DragonetteCookingFire>();
            // The label is always filled in. The return value says whether the target should be
            // shown.
            target = fire == null ? null : fire.transform;
            label = "RETURN TO THE HEARTH · SHARE THE MEAL";
            return target != null && MissionTimelineController.IsAccepted("gale-fishing-friends") &&
                !MissionTimelineController.IsComplete("gale-fishing-friends") &&
                DradeRaSave.HasCanonicalActivity(10);
        }

        /// <summary>
        /// Detail stays empty whenever this returns false.
        /// </summary>
        public static bool TryGetFishingMissionGuidance(out string detail)
        {
            detail = string.Empty;
            if (!IsFishingMissionMealManaged) return false;
            // The denominator is fixed at 5, matching the RecoveryOrder range 0 to 4 used to pick
            // fishing guests.
            string progress = $"Shared meal {DradeRaSave.GaleFishingMealServedCount}/{5}";
            // Guests still owed a fishing meal, in RecoveryOrder order, so each message below
            // names the lowest-order match.
            DragonetteRecoveryController[] eligible = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.RecoveryOrder >= 0 &&
                    item.RecoveryOrder < 5 && !DradeRaSave.HasServedGaleFishingMealGuest(item.RecoveryOrder))
                .OrderBy(item => item.RecoveryOrder)
                .ToArray();
            // A guest held by a saved journey invitation comes first, because
            // RequestFishingMissionMeal refuses to start while any guest has one.
            DragonetteRecoveryController committedGuest = eligible.FirstOrDefault(HasSavedJourneyInvitation);
            if (committedGuest != null)
            {
                detail = $"{progress} — finish your outing, then send {committedGuest.Identity.DisplayName} home for a plated fish";
                return true;
            }
            // Next check: a guest who is away from the haven or following the player, and so must
            // come home before the meal.
            DragonetteRecoveryController waitingGuest = eligible.FirstOrDefault(item => !item.IsResidentAtHaven || item.IsFollowingPlayer);
            if (waitingGuest != null)
            {
                string name = waitingGuest.Identity == null ? waitingGuest.name : waitingGuest.Identity.DisplayName;
                detail = $"{progress} — {name} is returning to the hearth for a plated fish";
                return true;
            }
            // With no guest to wait for, the message follows meal state, in the order eating, then
            // cooking or plating, then out of raw fish, then idle.
            if (instance.servingResidents) detail = $"{progress} — friends are taking their plated fish at the hearth";
            else if (instance.choreActive || instance.readyToServe || instance.playerCooking ||
                (instance.cookingFire != null && instance.cookingFire.IsCooking)) detail = $"{progress} — a resident is cooking and plating fish at the hearth";
            else if (DradeRaSave.FishInventory <= 0) detail = $"{progress} — no raw fish; catch one for each remaining friend";
            else detail = $"{progress} — meal starts automatically at the hearth; no friend clicking needed";
            return true;
        }
        /// <summary>
        /// Player cooking is only offered with no household meal running. Example with a maximum of
        /// 5: fish on the fire plus 4 queued makes 5, which is not below 5, so nothing more is
        /// accepted. There must also be more raw fish in inventory than are queued.
        /// </summary>
        public bool CanQueuePlayerFish =>
            mealPurpose == MealPurpose.None && !choreActive && !readyToServe && DradeRaSave.FishInventory > playerQueuedFish &&
            playerQueuedFish + (cookingFire != null && cookingFire.IsCooking ? 1 : 0) < maximumAssociatedFish;

        /// <summary>
        /// Sets up a service built in code. Null arrays become empty arrays. The approach waypoint
        /// and dining table are not set here.
        /// </summary>
        public void Configure(
            DragonetteCookingFire fire,
            Transform cookAt,
            Transform[] waiting,
            GameObject[] waitingVisuals,
            GameObject[] waitingGuppies,
            Transform[] serving,
            GameObject[] servedVisuals,
            int maximum = 5)
        {
            cookingFire = fire;
            cookingPosition = cookAt;
            waitingFishPositions = waiting ?? Array.Empty<Transform>();
            waitingFishVisuals = waitingVisuals ?? Array.Empty<GameObject>();
            waitingGuppyVisuals = waitingGuppies ?? Array.Empty<GameObject>();
            servingPositions = serving ?? Array.Empty<Transform>();
            servedFishVisuals = servedVisuals ?? Array.Empty<GameObject>();
            // Clamped to the same 1–5 range the inspector enforces.
            maximumAssociatedFish = Mathf.Clamp(maximum, 1, 5);
            // Freshly supplied anchors may sit inside the hearth radius, so they are pushed out at
            // once.
            EnsureDragonetteSafeAnchors();
            RefreshVisuals();
        }

        /// <summary>
        /// Assigning the singleton here means the most recently woken service wins.
        /// </summary>
        private void Awake()
        {
            instance = this;
            // Cached for FinishMeal. FinishMeal searches again if this is still null.
            domesticLife = FindFirstObjectByType<HavenDomesticLifeController>();
            EnsureDragonetteSafeAnchors();
            RefreshVisuals();
        }

        private void EnsureDragonetteSafeAnchors()
        {
            // With the cook spot exactly at the centre, it is pushed out backwards along the world
            // Z axis.
            MoveOutsideHearth(cookingPosition, Vector3.back);
            if (servingPositions == null) return;
            for (int index = 0; index < servingPositions.Length; index++)
            {
                // Serving spots that sit exactly at the centre are spread evenly around the
                // circle. Example: with 4 seats, seat 1 gets angle π/2 and ends up on +Z.
                float angle = index * Mathf.PI * 2f / Mathf.Max(1, servingPositions.Length);
                MoveOutsideHearth(
                    servingPositions[index],
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
        }

        /// <summary>
        /// Compares planar distance to the hearth radius with a 0.001 tolerance, so anchors moved
        /// by MoveOutsideHearth test as outside despite float rounding.
        /// </summary>
        private bool IsOutsideHearth(Transform anchor)
        {
            if (anchor == null) return false;
            Vector3 delta = anchor.position - transform.position;
            return new Vector2(delta.x, delta.z).magnitude + 0.001f >= MinimumDragonetteHearthRadius;
        }

        /// <summary>
        /// Pushes an anchor out to exactly the hearth radius along its current planar direction and
        /// keeps its height offset. Example: an anchor 1 unit along +X moves to 4.25 along +X.
        /// Anchors already far enough out are left alone.
        /// </summary>
        private void MoveOutsideHearth(Transform anchor, Vector3 fallbackDirection)
        {
            if (anchor == null) return;
            Vector3 delta = anchor.position - transform.position;
            Vector3 planar = new Vector3(delta.x, 0f, delta.z);
            // A zero planar offset has no direction to scale, so the fallback direction is used,
            // or back if the fallback is also zero.
            if (planar.sqrMagnitude < 0.0001f)
                planar = fallbackDirection.sqrMagnitude < 0.0001f ? Vector3.back : fallbackDirection;
            if (planar.magnitude >= MinimumDragonetteHearthRadius) return;
            planar = planar.normalized * MinimumDragonetteHearthRadius;
            anchor.position = transform.position + new Vector3(planar.x, delta.y, planar.z);
        }

        /// <summary>
        /// Visuals refresh every frame because inventory and fire state change outside this
        /// component.
        /// </summary>
        private void Update()
        {
            RefreshVisuals();
            // Safety-net retry for a meal stalled with plates left to serve and no chore running,
            // such as one waiting for raw fish or a free resident.
            if (mealPurpose != MealPurpose.None && !choreActive && !servingResidents && !readyToServe &&
                servedMeals < targetMeals && Time.time >= nextRetryTime)
            {
                nextRetryTime = Time.time + 2f;
                TryStartNextCook();
            }
        }

        /// <summary>
        /// Returns false without changing anything when CanQueuePlayerFish is false. Otherwise the
        /// fish is queued and cooking starts if the fire is free.
        /// </summary>
        public bool TryQueuePlayerFish()
        {
            if (!CanQueuePlayerFish) return false;
            playerQueuedFish++;
            TryStartPlayerCook();
            RefreshVisuals();
            return true;
        }

        private void TryStartPlayerCook()
        {
            // Does nothing while a resident chore holds the fire. Queued fish wait until
            // OnPlayerCookingCompleted or another queue call tries again.
            if (playerCooking || playerQueuedFish <= 0 || cookingFire == null || cookingFire.IsCooking || choreActive) return;
            playerQueuedFish--;
            playerCooking = true;
            // The fish is taken off the queue before cooking. If the fire refuses, it goes back so
            // the count stays right.
            if (!cookingFire.TryCookOneFish(OnPlayerCookingCompleted))
            {
                playerCooking = false;
                playerQueuedFish++;
            }
        }

        private void OnPlayerCookingCompleted(bool success)
        {
            playerCooking = false;
            // A failed cook drops the whole queue. A successful cook chains straight into the next
            // queued fish.
            if (!success) playerQueuedFish = 0;
            else TryStartPlayerCook();
            RefreshVisuals();
        }

        /// <summary>
        /// Refuses while any meal or player cooking is underway, when the day equals the recorded
        /// requested day, when setup is incomplete, or when there is not one fish (raw or cooked)
        /// per eligible guest.
        /// </summary>
        public bool RequestDailyMeal(int day, DragonetteRecoveryController[] residents)
        {
            if (mealPurpose != MealPurpose.None || choreActive ||
                playerCooking || playerQueuedFish > 0 || requestedDay == day ||
                cookingFire == null || cookingPosition == null || servingPositions == null ||
                servingPositions.Length == 0 || residents == null || residents.Length == 0)
            {
                return false;
            }
            // Followers of the player are left out, and the count is capped by seat count.
            // Example: 6 residents with 1 following and 4 seats gives 4 eligible guests.
            int eligible = Mathf.Min(
                residents.Count(item => item != null && !item.IsFollowingPlayer),
                servingPositions.Length);
            if (!HasCompleteMealSupply(eligible, DradeRaSave.FishInventory, DradeRaSave.CookedFishInventory))
                return false;
            return BeginMealPreparation(MealPurpose.Daily, day, residents);
        }
        /// <summary>
        /// Returns true when a fishing meal is already running or nothing is left to do. Returns
        /// false when the meal can't start yet, including right after calling followers home.
        /// </summary>
        public bool RequestFishingMissionMeal(DragonetteRecoveryController[] residents)
        {
            if (!DradeRaSave.HasCanonicalActivity(10)) return false;
            if (residents == null || residents.Length == 0) return false;
            // Only residents with RecoveryOrder 0–4 who have not yet eaten a fishing meal count as
            // guests.
            DragonetteRecoveryController[] cohort = residents
                .Where(item => item != null && item.RecoveryOrder >= 0 &&
                    item.RecoveryOrder < 5 &&
                    !DradeRaSave.HasServedGaleFishingMealGuest(item.RecoveryOrder))
                .ToArray();
            // No meal starts while any guest is held by a saved journey invitation.
            if (cohort.Any(HasSavedJourneyInvitation)) return false;
            DragonetteRecoveryController[] returningGuests = cohort
                .Where(item => item.IsFollowingPlayer)
                .ToArray();
            // Followers are re-selected with a meal source tag. The return check below then blocks
            // the start until they are no longer following.
            foreach (DragonetteRecoveryController guest in returningGuests)
                guest.TrySelectFromHudWithSource("fishing-family-meal");
            if (returningGuests.Length > 0)
            {
                Debug.Log("HAVEN_MEAL_RETURN_HOME guests=" +
                    string.Join(",", returningGuests.Select(item =>
                        item.Identity == null ? item.name : item.Identity.DisplayName)) +
                    " reason=shared-meal.", this);
            }
            // A fishing meal already in progress counts as success, even after recalling
            // followers.
            if (mealPurpose == MealPurpose.FishingMission) return true;
            if (returningGuests.Length > 0 || mealPurpose != MealPurpose.None || choreActive || playerCooking ||
                playerQueuedFish > 0 || cookingFire == null || cookingPosition == null ||
                servingPositions == null || servingPositions.Length == 0)
            {
                return false;
            }
            DragonetteRecoveryController[] available = cohort
                .Where(item => !item.IsFollowingPlayer)
                .ToArray();
            // Every guest already ate, or all are still following, so there is nothing to cook
            // now, yet the call still reports success.
            if (available.Length == 0) return true;
            return BeginMealPreparation(MealPurpose.FishingMission, -1, available);
        }

        /// <summary>
        /// The journey state is keyed by HavenFriend, so a guest matches only when its display name
        /// parses to an enum value contained in the active journey.
        /// </summary>
        private static bool HasSavedJourneyInvitation(DragonetteRecoveryController guest)
        {
            var journey = HavenJourneyPartyController.Active?.State;
            return journey != null && guest && guest.Identity &&
                Enum.TryParse(guest.Identity.DisplayName, out HavenFriend friend) && journey.Contains(friend);
        }

        /// <summary>
        /// Resets all per-meal counters and flags, then starts the first cook. The guest list may
        /// shrink here, because followers are dropped again and it is cut to the seat count.
        /// </summary>
        private bool BeginMealPreparation(MealPurpose purpose, int day, DragonetteRecoveryController[] residents)
        {
            requestedDay = day;
            mealPurpose = purpose;
            mealResidents = residents
                .Where(item => item != null && !item.IsFollowingPlayer)
                .Take(servingPositions.Length)
                .ToArray();
            targetMeals = mealResidents.Length;
            servedMeals = 0;
            eatenMeals = 0;
            residentAte = new bool[targetMeals];
            residentSeated = new bool[targetMeals];
            // Plates left on from an earlier meal are hidden so that plate visibility tracks only
            // this meal's serving.
            Array.ForEach(servedFishVisuals ?? Array.Empty<GameObject>(), item =>
            {
                if (item != null) item.SetActive(false);
            });
            // With no guests, the meal is cleared at once instead of being left in a state Update
            // would keep retrying.
            if (targetMeals == 0)
            {
                ResetMeal();
                return false;
            }
            TryStartNextCook();
            return true;
        }

        /// <summary>
        /// Central step: it plates a waiting fish, uses cooked inventory before raw, cooks one raw
        /// fish, or starts eating once all plates are served. It returns false when nothing could
        /// start. Update or a scheduled retry calls it again.
        /// </summary>
        private bool TryStartNextCook()
        {
            // A busy fire blocks this too, including one that is cooking a player's fish.
            if (mealPurpose == MealPurpose.None || choreActive || servingResidents ||
                cookingFire == null || cookingFire.IsCooking)
            {
                return false;
            }
            if (servedMeals >= targetMeals) return BeginResidentsEating();
            if (readyToServe) return TryStartServing();
            // Cooked stock skips cooking. Example: 2 guests, 1 cooked and 1 raw fish means the
            // cooked one is plated first and the raw one is cooked for the second plate.
            if (DradeRaSave.CookedFishInventory > 0)
            {
                readyToServe = true;
                return TryStartServing();
            }
            // With no raw fish left, the meal waits and the guests complain (at most every 12
            // seconds) until fish arrive and a retry runs.
            if (DradeRaSave.FishInventory <= 0)
            {
                choreActive = false;
                ShowHungryComplaints();
                return false;
            }
            // The cook is the eligible guest nearest the cooking spot. Ties go to the lower
            // RecoveryOrder.
            DragonetteRecoveryController cook = EligibleResident(cookingPosition);
            if (cook == null)
            {
                choreActive = false;
                return false;
            }

            // Set before the assignment starts so that Update does not begin a second cook while
            // this one walks.
            choreActive = true;
            if (NeedsCookingApproach(cook))
            {
                // Two-leg route: first to the approach waypoint, then BeginCookAssignment sends
                // the cook on to the fire. Any non-arrival puts the cook on the blocked list when
                // it is Stuck or TimedOut, then schedules a retry.
                var approach = new DragonetteActivityAssignment(
                    this,
                    cookingApproach,
                    result =>
                    {
                        if (result != DragonetteAssignmentResult.Arrived)
                        {
                            DeferBlockedChore(cook, result);
                            ReleaseAndRetry();
                            return;
                        }
                        if (!BeginCookAssignment(cook)) ReleaseAndRetry();
                    },
                    stoppingDistance: 0.5f);
                if (cook.TryBeginTemporaryAssignment(approach, out _)) return true;
                choreActive = false;
                return false;
            }
            return BeginCookAssignment(cook);
        }

        /// <summary>
        /// An approach leg is used only when a waypoint exists and the cook is more than 2 planar
        /// units from the cooking spot (squared length above 4). Example: 3 units away gives 9, so
        /// the approach leg is used.
        /// </summary>
        private bool NeedsCookingApproach(DragonetteRecoveryController cook)
        {
            return cookingApproach != null && Vector3.ProjectOnPlane(
                cook.transform.position - cookingPosition.position, Vector3.up).sqrMagnitude > 4f;
        }

        /// <summary>
        /// The cook walks to the fire, switches to the resident activity there, and only then asks
        /// the fire to cook one fish. A failure at any stage releases the cook and retries in 2
        /// seconds.
        /// </summary>
        private bool BeginCookAssignment(DragonetteRecoveryController cook)
        {
            var assignment = new DragonetteActivityAssignment(
                this,
                cookingPosition,
                result =>
                {
                    if (result != DragonetteAssignmentResult.Arrived)
                    {
                        DeferBlockedChore(cook, result);
                        ReleaseAndRetry();
                        return;
                    }
                    if (!cook.TryBeginResidentActivity(this, cookingPosition))
                    {
                        ReleaseAndRetry();
                        return;
                    }
                    // Recorded before cooking starts, so ReleaseCook can end the activity if the
                    // fire refuses or the meal resets.
                    activeCook = cook;
                    if (!cookingFire.TryCookOneFish(OnCookingCompleted))
                        ReleaseAndRetry();
                },
                0.7f);
            if (!cook.TryBeginTemporaryAssignment(assignment, out _))
            {
                choreActive = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The cook is released whatever the outcome. Success marks one fish ready to plate and
        /// sends a server at once.
        /// </summary>
        private void OnCookingCompleted(bool success)
        {
            ReleaseCook();
            if (!success) { ReleaseAndRetry(); return; }
            readyToServe = true;
            choreActive = false;
            TryStartServing();
        }

        /// <summary>
        /// The server walks to the seat at the current served count. On arrival one cooked fish is
        /// taken from the save and that seat's plate is shown. Serving stops and retries if the
        /// seat index runs past the seat array or no guest is free.
        /// </summary>
        private bool TryStartServing()
        {
            var destination = servedMeals < servingPositions.Length
                ? servingPositions[servedMeals]
                : null;
            DragonetteRecoveryController server = EligibleResident(destination);
            if (server == null || destination == null) { ReleaseAndRetry(); return false; }
            choreActive = true;
            var assignment = new DragonetteActivityAssignment(
                this,
                destination,
                result =>
                {
                    if (result != DragonetteAssignmentResult.Arrived)
                    {
                        DeferBlockedChore(server, result);
                        ReleaseAndRetry();
                        return;
                    }
                    // The cooked fish is consumed only on arrival. If none is left, nothing is
                    // plated and the chain retries.
                    if (!DradeRaSave.TryConsumeCookedFish()) { ReleaseAndRetry(); return; }
                    readyToServe = false;
                    if (servedMeals < servedFishVisuals.Length && servedFishVisuals[servedMeals] != null)
                        servedFishVisuals[servedMeals].SetActive(true);
                    // Moving to the next plate index comes last, so the plate shown above and the
                    // count stay in step.
                    servedMeals++;
                    choreActive = false;
                    // Chains straight into the next cook, or into eating when this was the last
                    // plate.
                    TryStartNextCook();
                },
                0.65f);
            if (!server.TryBeginTemporaryAssignment(assignment, out _)) { ReleaseAndRetry(); return false; }
            return true;
        }

        /// <summary>
        /// Starts one coroutine per guest. The flag makes repeat calls harmless and stops any
        /// further cooking chores.
        /// </summary>
        private bool BeginResidentsEating()
        {
            if (servingResidents) return true;
            servingResidents = true;
            choreActive = false;
            for (int index = 0; index < targetMeals; index++)
                StartCoroutine(AssignResidentToMeal(index));
            return true;
        }

        /// <summary>
        /// Retries a guest until that guest eats or the meal ends. Each pass walks to the guest's
        /// own seat, sits until everyone is seated or 12 seconds pass, eats for eatingSeconds, then
        /// clears the plate. It waits 1.5 seconds after a resident is busy, away or fails to
        /// arrive, and 1 second after the seat activity fails.
        /// </summary>
        private IEnumerator AssignResidentToMeal(int index)
        {
            while (mealPurpose != MealPurpose.None && index < mealResidents.Length && !residentAte[index])
            {
                var resident = mealResidents[index];
                var destination = index < servingPositions.Length ? servingPositions[index] : null;
                // Without a guest or seat this guest can never eat, so the coroutine stops and the
                // meal cannot end through eating.
                if (resident == null || destination == null) yield break;
                if (!resident.IsResidentAtHaven || resident.IsFollowingPlayer || resident.HasActiveAssignment)
                {
                    yield return new WaitForSeconds(1.5f);
                    continue;
                }

                bool completed = false, arrived = false;
                // Unlike the chore assignments, the completion callback here only records the
                // result. The coroutine polls those flags every frame until the assignment reports
                // back.
                var assignment = new DragonetteActivityAssignment(
                    this,
                    destination,
                    result => { arrived = result == DragonetteAssignmentResult.Arrived; completed = true; },
                    0.65f,
                    45f,
                    7f,
                    0.15f,
                    false,
                    93);
                if (!resident.TryBeginTemporaryAssignment(assignment, out _))
                {
                    yield return new WaitForSeconds(1.5f);
                    continue;
                }
                while (!completed) yield return null;
                if (!arrived) { yield return new WaitForSeconds(1.5f); continue; }
                if (!resident.TryBeginResidentActivity(this, destination))
                {
                    yield return new WaitForSeconds(1);
                    continue;
                }

                residentSeated[index] = true;
                SetMealPose(resident, true, HavenActivityPose.Sit);
                // Gathering lets guests wait for each other before eating. It ends early if this
                // guest leaves the activity or starts following the player.
                float gatheringUntil = Time.time + 12f;
                while (residentSeated.Any(seated => !seated) && Time.time < gatheringUntil &&
                    resident.IsPerformingResidentActivity && !resident.IsFollowingPlayer)
                {
                    yield return null;
                }
                SetMealPose(resident, true, HavenActivityPose.Eat);
                float eatingUntil = Time.time + eatingSeconds;
                while (Time.time < eatingUntil && resident.IsPerformingResidentActivity && !resident.IsFollowingPlayer)
                {
                    yield return null;
                }
                // The guest counts as having eaten only if still in the activity and not following
                // the player when the eating time ends. Otherwise the loop sends the guest back to
                // try again.
                bool ate = resident.IsPerformingResidentActivity && !resident.IsFollowingPlayer;
                residentSeated[index] = false;
                SetMealPose(resident, false);
                resident.EndResidentActivity(this);
                if (ate) ConsumePlatedFish(index, resident, destination);
            }
        }

        /// <summary>
        /// Plate index and guest index are the same. An inactive or missing plate gives a negative
        /// response, and the guest is not marked as having eaten.
        /// </summary>
        private void ConsumePlatedFish(int index, DragonetteRecoveryController resident, Transform plate)
        {
            // Guards against the plate being counted twice for one guest.
            if (index < 0 || index >= residentAte.Length || residentAte[index]) return;
            GameObject plated = index < servedFishVisuals.Length ? servedFishVisuals[index] : null;
            if (plated == null || !plated.activeSelf) { ShowMealResponse(resident, false); return; }
            plated.SetActive(false);
            residentAte[index] = true;
            eatenMeals++;
            resident.GetComponent<DragonetteActivityBrain>()?.SatisfyActivity(
                DragonetteActivityTags.Social | DragonetteActivityTags.Food);
            ShowMealResponse(resident, true);
            // For fishing meals the guest is recorded in the save. Progress is reported only when
            // that record call returns true.
            if (mealPurpose == MealPurpose.FishingMission &&
                DradeRaSave.MarkGaleFishingMealGuestAte(resident.RecoveryOrder))
            {
                MissionTimelineController.NotifyGaleFishingProgress();
            }
            Debug.Log($"HAVEN_MEAL_EAT guest='{resident.name}' order={resident.RecoveryOrder} " +
                $"plate={index + 1}/{targetMeals} purpose={mealPurpose}.", resident);
            // The last plate eaten ends the meal.
            if (eatenMeals >= targetMeals) FinishMeal();
        }

        /// <summary>
        /// Captures purpose and day before ResetMeal clears them, and works out the participation
        /// mask from the guest list.
        /// </summary>
        private void FinishMeal()
        {
            var completedPurpose = mealPurpose;
            int day = requestedDay;
            int participation = 0;
            foreach (var participant in mealResidents)
            {
                // Enum.TryParse also accepts numeric strings and can give undefined values, so
                // IsDefined makes sure only real friends set a bit. Example: a friend whose enum
                // value is 2 sets bit 4.
                if (participant && participant.Identity &&
                    Enum.TryParse(participant.Identity.DisplayName, out HavenFriend friend) &&
                    Enum.IsDefined(typeof(HavenFriend), friend))
                {
                    participation |= 1 << (int)friend;
                }
            }
            // Reset comes before the notifications, so listeners already see the service idle.
            ResetMeal();
            if (completedPurpose != MealPurpose.Daily) return;
            domesticLife ??= FindFirstObjectByType<HavenDomesticLifeController>();
            domesticLife?.CompletePreparedHouseholdMeal(day);
            DailyMealShared?.Invoke(day, participation);
        }

        /// <summary>
        /// Every guest shows a hungry response at most once per 12 seconds, however often the retry
        /// runs.
        /// </summary>
        private void ShowHungryComplaints()
        {
            if (Time.time < nextComplaintTime) return;
            nextComplaintTime = Time.time + 12f;
            foreach (var resident in mealResidents.Where(item => item != null))
                ShowMealResponse(resident, false);
            Debug.Log($"HAVEN_MEAL_WAITING reason=no-raw-fish purpose={mealPurpose} guests={targetMeals}.", this);
        }

        private static void ShowMealResponse(DragonetteRecoveryController resident, bool ate)
        {
            resident?.GetComponent<DragonetteSocialActivityPresentation>()?.ShowMealResponse(ate);
        }

        /// <summary>
        /// Stops any scheduled retry and every eating coroutine, ends the cook's and guests'
        /// activities and poses, and hides plates before clearing state. This way no callback or
        /// coroutine from the ended meal carries on. The player queue is left as it is.
        /// </summary>
        private void ResetMeal()
        {
            CancelInvoke(nameof(TryStartNextCook));
            StopAllCoroutines();
            ReleaseCook();
            foreach (var resident in mealResidents.Where(item => item != null))
            {
                SetMealPose(resident, false);
                resident.EndResidentActivity(this);
            }
            Array.ForEach(servedFishVisuals ?? Array.Empty<GameObject>(), item =>
            {
                if (item != null) item.SetActive(false);
            });
            mealPurpose = MealPurpose.None;
            blockedChoreUntil.Clear();
            requestedDay = -1;
            mealResidents = Array.Empty<DragonetteRecoveryController>();
            targetMeals = 0;
            servedMeals = 0;
            eatenMeals = 0;
            residentAte = Array.Empty<bool>();
            residentSeated = Array.Empty<bool>();
            choreActive = false;
            servingResidents = false;
            readyToServe = false;
        }

        /// <summary>
        /// Only Stuck and TimedOut results block a resident. Other non-arrival results just lead to
        /// a retry.
        /// </summary>
        private void DeferBlockedChore(
            DragonetteRecoveryController resident,
            DragonetteAssignmentResult result)
        {
            if (resident == null || result != DragonetteAssignmentResult.Stuck &&
                result != DragonetteAssignmentResult.TimedOut) return;
            blockedChoreUntil[resident] = Time.time + BlockedChoreRetrySeconds;
            string residentName = resident.Identity == null ? resident.name : resident.Identity.DisplayName;
            Debug.Log($"HOUSEHOLD_MEAL_ROUTE_DEFERRED resident='{residentName}' " +
                $"result={result} at={resident.transform.position}", this);
        }

        /// <summary>
        /// Picks the free guest nearest the destination, with ties going to the lowest
        /// RecoveryOrder. With no destination every distance counts as 0, so RecoveryOrder alone
        /// decides. Residents on the blocked list are skipped until their time runs out.
        /// </summary>
        private DragonetteRecoveryController EligibleResident(Transform destination)
        {
            return mealResidents
                .Where(item => item != null && item.IsResidentAtHaven && !item.IsFollowingPlayer &&
                    !item.HasActiveAssignment && !item.IsPerformingResidentActivity &&
                    (!blockedChoreUntil.TryGetValue(item, out float blockedUntil) || Time.time >= blockedUntil))
                .OrderBy(item => destination == null ? 0f :
                    (item.transform.position - destination.position).sqrMagnitude)
                .ThenBy(item => item.RecoveryOrder)
                .FirstOrDefault();
        }

        /// <summary>
        /// Frees the fire and clears the chore flag so that the retry 2 seconds later can pick a
        /// new cook or server.
        /// </summary>
        private void ReleaseAndRetry()
        {
            ReleaseCook();
            choreActive = false;
            Invoke(nameof(TryStartNextCook), 2);
        }

        private void ReleaseCook()
        {
            if (activeCook != null) activeCook.EndResidentActivity(this);
            activeCook = null;
        }

        /// <summary>
        /// The pose is set on every locomotion animator under the resident, including nested
        /// children.
        /// </summary>
        private static void SetMealPose(
            DragonetteRecoveryController resident,
            bool active,
            HavenActivityPose pose = HavenActivityPose.Eat)
        {
            foreach (var animator in resident.GetComponentsInChildren<HatchlingLocomotionAnimator>())
                animator.SetSocialActivityPose(active, pose);
        }

        /// <summary>
        /// Works out how many waiting-fish slots to show. During a chore, inventory fills the room
        /// left under the maximum after fish on the fire or ready to plate. The player queue can
        /// raise that number. Slot 0 is skipped while the fire is cooking.
        /// </summary>
        private void RefreshVisuals()
        {
            int serving = (cookingFire != null && cookingFire.IsCooking ? 1 : 0) +
                (readyToServe ? 1 : 0);
            // Example: maximum 5, fire cooking, nothing ready, 3 raw fish, which gives min(4, 3) =
            // 3 fish from inventory.
            int fromInventory = choreActive
                ? Mathf.Min(Mathf.Max(0, maximumAssociatedFish - serving), DradeRaSave.FishInventory)
                : 0;
            int target = Mathf.Max(playerQueuedFish, fromInventory);
            // Continuing the example: the offset is 1, so slots 1–3 show the species of raw fish
            // 0–2, and slots 0 and 4 stay hidden.
            int slotOffset = cookingFire != null && cookingFire.IsCooking ? 1 : 0;
            int count = Mathf.Max(waitingFishVisuals?.Length ?? 0, waitingGuppyVisuals?.Length ?? 0);
            for (int index = 0; index < count; index++)
            {
                int queueIndex = index - slotOffset;
                FantasyFishSpecies species = FantasyFishSpecies.Clownfish;
                // A slot is lit only when the save can report a species for that queue position.
                // Otherwise both of its visuals are turned off.
                bool active = queueIndex >= 0 && queueIndex < target &&
                    DradeRaSave.TryGetRawFishSpeciesAt(queueIndex, out species);
                SetVisualActive(waitingFishVisuals, index, active && species == FantasyFishSpecies.Clownfish);
                SetVisualActive(waitingGuppyVisuals, index, active && species == FantasyFishSpecies.Guppy);
            }
        }

        private static void SetVisualActive(GameObject[] visuals, int index, bool active)
        {
            if (visuals == null || index < 0 || index >= visuals.Length || visuals[index] == null) return;
            visuals[index].SetActive(active);
        }

        /// <summary>
        /// Disabling drops any meal and all player cooking state, so a re-enabled service starts
        /// idle.
        /// </summary>
        private void OnDisable()
        {
            CancelInvoke();
            ResetMeal();
            playerQueuedFish = 0;
            playerCooking = false;
        }

        /// <summary>
        /// Clears the static reference only if it still points here, so a newer service that took
        /// over stays registered.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

    }
}
