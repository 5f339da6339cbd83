/*
 * Spawns one controller into a single scene and drives three Haven missions for the two
 * dragonettes with recovery orders 1 and 2: proximity observations, a three-step walk in which
 * both friends are sent to a marker, and two storm checks followed by a shared meal at a table
 * activity. Update picks the first applicable piece of work each frame: a running meal, then a
 * running path step, then starting a path step, then a storm check, and an observation only on the
 * context button. Progress is written through DradeRaSave and MissionTimelineController, and the
 * generated markers are looked up by activity id in one dictionary. Static members expose the
 * single live instance to the HUD, the compass and other activity scripts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace DradeRa.Missions
{
    /// <summary>
    /// Restores and completes Rosie then Glimmer. Each hatchling is autonomous,
    /// but Rosie can later help Glimmer and Glimmer can later help Rosie inside
    /// that friend's own independent sequence.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RosieGlimmerHatchlingArc : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// TryBootstrap compares this against the loaded scene's asset path, so the arc is only
        /// created in this one scene.
        /// </summary>
        private const string ShippingScenePath = "Assets/CartoonDargonVerySmall.unity";
        /// <summary>
        /// Planar reach within which the player can trigger an observation, a path step or a storm
        /// check; the HUD hints use a wider 4.6 so the prompt appears before the player is in
        /// range.
        /// </summary>
        private const float InteractionDistance = 3.8f;
        /// <summary>
        /// Planar tolerance for counting a dragonette as physically arrived, measured directly by
        /// this script rather than left to the assignment's stopping distance.
        /// </summary>
        private const float PathArrivalDistance = 3.2f;
        /// <summary>
        /// Dusk window for the meal in game hours: open from 18.5 (18:30) up to, but not including,
        /// 21.
        /// </summary>
        private const float StormMealStartHour = 18.5f;
        private const float StormMealEndHour = 21f;
        private static readonly Vector3 PathMarkerScale = new Vector3(1.15f, 0.5f, 1.15f);
        private static readonly Vector3 StormMarkerScale = new Vector3(0.7f, 0.7f, 0.7f);
        /// <summary>
        /// Activity ids for which the sibling with recovery order 2 may be sent to help; they are
        /// matched in SendOlderSiblingToHelp and GetBranchHelperHint.
        /// </summary>
        private static readonly int[] RosieBranch = { 4, 5, 6 };
        private static readonly int[] GlimmerBranch = { 7, 8, 9 };
        /// <summary>
        /// Path steps in the order they must be done; the first id not yet saved is always the
        /// current step.
        /// </summary>
        private static readonly int[] PathActivities = { 22, 23, 24 };
        /// <summary>
        /// Single live instance, set in Awake and cleared in OnDestroy; every static entry point
        /// returns a neutral result while it is null.
        /// </summary>
        private static RosieGlimmerHatchlingArc instance;

        /// <summary>
        /// Optional prefab overrides; when left null, CreateMarker loads a fallback from Resources.
        /// </summary>
        [SerializeField] private GameObject pathMarkerPrefab;
        [SerializeField] private GameObject stormCheckMarkerPrefab;
        /// <summary>
        /// Activity id to spawned marker transform, filled by CreateMarker and read by the path,
        /// storm, compass and HUD code.
        /// </summary>
        private readonly Dictionary<int, Transform> markers = new();
        private DragonetteRecoveryController rosie;
        private DragonetteRecoveryController glimmer;
        private Transform player;
        /// <summary>
        /// Id of the path step whose assignments are running, or -1 when no step is active.
        /// </summary>
        private int activePathActivity = -1;
        private bool rosiePathAssigned;
        private bool glimmerPathAssigned;
        private bool rosiePathArrived;
        private bool glimmerPathArrived;
        /// <summary>
        /// Tokens returned by the dragonette when an assignment starts; 0 means nothing is held
        /// that needs cancelling.
        /// </summary>
        private int rosiePathAssignmentToken;
        private int glimmerPathAssignmentToken;
        /// <summary>
        /// Non-null exactly while a meal is running; BeginStormNightMeal sets it and
        /// ResetStormNightMeal clears it.
        /// </summary>
        private CanonicalMissionActivity stormMealActivity;
        /// <summary>
        /// The six meal arrays are parallel: index i in each refers to the same guest and seat, and
        /// all are resized together when a meal starts.
        /// </summary>
        private DragonetteRecoveryController[] stormMealResidents = Array.Empty<DragonetteRecoveryController>();
        private Transform[] stormMealPlaces = Array.Empty<Transform>();
        private bool[] stormMealAssigned = Array.Empty<bool>();
        private bool[] stormMealArrived = Array.Empty<bool>();
        private bool[] stormMealPresented = Array.Empty<bool>();
        private int[] stormMealAssignmentTokens = Array.Empty<int>();
        /// <summary>
        /// Hatchling states from the previous frame, used to detect the moment a friend grows.
        /// </summary>
        private bool previousRosieHatchling;
        private bool previousGlimmerHatchling;
        /// <summary>
        /// Time.time after which the single banner message expires.
        /// </summary>
        private float messageUntil;
        private string messageTitle;
        private string messageBody;

        public static bool IsInstalled => instance != null;
        /// <summary>
        /// Other scripts can ask whether a meal is in progress without holding a reference to the
        /// arc.
        /// </summary>
        public static bool IsStormNightMealInProgress => instance != null && instance.stormMealActivity != null;

        /// <summary>
        /// Resolves live authored markers without requiring the UI layer to duplicate activity positions.
        /// This reads their current marker transforms.
        /// </summary>
        public static bool TryGetCompassTarget(IReadOnlyCollection<int> activityIds, Vector3 origin, out Transform target, out string label)
        {
            target = null;
            label = string.Empty;
            if (instance == null || activityIds == null)
                return false;

            var helper = new[]
            {
                (Id: 20, Controller: instance.rosie, Name: "CHECK ROSIE'S BEDDING"),
                (Id: 21, Controller: instance.glimmer, Name: "LISTEN BESIDE GLIMMER")
            }.Where(item => activityIds.Contains(item.Id) && !DradeRaSave.HasCanonicalActivity(item.Id) && item.Controller != null)
                .OrderBy(item => (item.Controller.transform.position - origin).sqrMagnitude)
                .FirstOrDefault();
            if (helper.Controller != null)
            {
                target = helper.Controller.transform;
                label = helper.Name;
                return true;
            }

            var marker = instance.markers
                .Where(pair => activityIds.Contains(pair.Key) && pair.Value != null && pair.Value.gameObject.activeInHierarchy && !DradeRaSave.HasCanonicalActivity(pair.Key))
                .OrderBy(pair => (pair.Value.position - origin).sqrMagnitude)
                .FirstOrDefault();
            if (marker.Value == null)
                return false;
            target = marker.Value;
            label = marker.Value.name;
            return true;
        }

        /// <summary>
        /// Prefabs are only read when BuildHavenMarkers runs in Start, so this must be called
        /// before that point for the new prefabs to be used.
        /// </summary>
        public void ConfigureMarkerPrefabs(GameObject pathPrefab, GameObject stormPrefab)
        {
            pathMarkerPrefab = pathPrefab;
            stormCheckMarkerPrefab = stormPrefab;
        }

        /// <summary>
        /// Runs once after the first scene loads and also listens for later loads, so the arc
        /// appears whenever the target scene is loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Removing before adding keeps exactly one subscription if Bootstrap is ever invoked
            // again.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            TryBootstrap(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryBootstrap(scene);
        }

        /// <summary>
        /// Creates the arc only in the target scene and only when no arc component exists yet, so
        /// loading additively or reloading does not create duplicates.
        /// </summary>
        private static void TryBootstrap(Scene scene)
        {
            if (scene.path != ShippingScenePath || FindFirstObjectByType<RosieGlimmerHatchlingArc>() != null)
            {
                return;
            }

            var arc = new GameObject("Rosie and Glimmer Hatchling Arc");
            // Moving the new object into the loaded scene, which may not be the active one, ties
            // its lifetime to that scene.
            SceneManager.MoveGameObjectToScene(arc, scene);
            arc.AddComponent<RosieGlimmerHatchlingArc>();
        }

        private void Awake()
        {
            // A second copy destroys its whole GameObject, leaving the first instance as the one
            // all static calls reach.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
        }

        /// <summary>
        /// A coroutine Start: waits frame by frame for a Player-tagged object and then for both
        /// dragonettes to exist before building markers. Until then player or a dragonette is null,
        /// and Update returns early.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            while (GameObject.FindGameObjectWithTag("Player") == null)
            {
                yield return null;
            }

            player = GameObject.FindGameObjectWithTag("Player").transform;
            ResolveDragonettes();
            // Dragonettes may spawn after the player, so the lookup is repeated every frame until
            // recovery orders 1 and 2 are both found.
            while (rosie == null || glimmer == null)
            {
                yield return null;
                ResolveDragonettes();
            }

            BuildHavenMarkers();
            // Takes the current states as the baseline so friends who were already Hatchlings when
            // the scene loads do not trigger a growth message.
            previousRosieHatchling = DradeRaSave.IsFriendHatchling(1);
            previousGlimmerHatchling = DradeRaSave.IsFriendHatchling(2);
            Debug.Log("ROSIE_GLIMMER_HATCHLING_ARC ready=True observations=2 branches=2 pathSteps=3 stormChecks=2.", this);
        }

        private void Update()
        {
            // Nothing runs until Start has resolved the player and both friends.
            if (player == null || rosie == null || glimmer == null) return;
            RefreshMarkerVisibility();
            ReportGrowthTransitions();

            // A running meal takes over the whole frame, so no path step or check can start at the
            // same time; the same holds for a running path step below.
            if (stormMealActivity != null)
            {
                ContinueStormNightMeal();
                return;
            }
            if (activePathActivity >= 0)
            {
                ContinuePathAssignments();
                return;
            }
            // Path steps and storm checks start on proximity alone, while the morning observation
            // needs the context button, so it is tried last and only on a press.
            if (TryBeginNextPathStep()) return;
            if (TryCompleteStormCheck()) return;
            if (!DradeRaControls.ContextActionPressed)
                return;
            TryCompleteMorningObservation();
        }

        /// <summary>
        /// Called when a branch activity finishes; passes the activity transform on so the helper
        /// walks to it.
        /// </summary>
        public static void NotifyBranchActivityCompleted(int activityId, Transform activity)
        {
            instance?.SendOlderSiblingToHelp(activityId, activity);
        }

        public static bool TryBeginStormNightMeal(CanonicalMissionActivity activity)
        {
            return instance != null && instance.BeginStormNightMeal(activity);
        }

        /// <summary>
        /// Every activity other than 16 is allowed, with the default hint. Activity 16 needs the
        /// prerequisites of CanPrepareStormNightMeal and then the dusk window; for example at hour
        /// 20.9 it passes, at hour 21.0 it fails with the dusk hint. The hint out value is only
        /// meaningful when false is returned.
        /// </summary>
        public static bool CanCompleteCanonicalActivity(int activityId, out string hint)
        {
            hint = "Help together";
            if (activityId != 16)
                return true;
            if (!CanPrepareStormNightMeal(out hint))
                return false;
            if (IsStormMealWindowOpen)
                return true;
            hint = "Return at dusk, when the Haven lanterns begin to glow";
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order (activity 25, activity 26, then both friends grown), and the
        /// hint names the first unmet one.
        /// </summary>
        public static bool CanPrepareStormNightMeal(out string hint)
        {
            hint = "Place the family table";
            if (!DradeRaSave.HasCanonicalActivity(25))
            {
                hint = "Check the shared shelter first";
                return false;
            }
            if (!DradeRaSave.HasCanonicalActivity(26))
            {
                hint = "Walk Glimmer's lantern path first";
                return false;
            }
            if (!DradeRaSave.IsFriendHatchling(1) || !DradeRaSave.IsFriendHatchling(2))
            {
                hint = "Rosie and Glimmer must both be Hatchlings";
                return false;
            }
            return true;
        }

        public static bool IsStormMealWindowOpen
        {
            get
            {
                var day = FantasyDayNightController.Active;
                // Without a day-night controller in the scene the window counts as always open.
                if (day == null)
                    return true;
                float hour = day.CurrentHour;
                return hour >= StormMealStartHour && hour < StormMealEndHour;
            }
        }

        /// <summary>
        /// One fish per Haven resident among active dragonettes, capped at 5; with 7 residents it
        /// returns 5, with 3 it returns 3.
        /// </summary>
        public static int GetStormMealRequiredFishCount()
        {
            return Mathf.Min(5, FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Count(item => item != null && item.IsResidentAtHaven));
        }

        /// <summary>
        /// Gives the text for the same conditions SendOlderSiblingToHelp uses: the helper must be a
        /// Hatchling while the sibling who owns the branch is not.
        /// </summary>
        public static string GetBranchHelperHint(int activityId)
        {
            if (RosieBranch.Contains(activityId) && DradeRaSave.IsFriendHatchling(2) && !DradeRaSave.IsFriendHatchling(1))
                return "Hatchling Glimmer is helping Rosie";
            if (GlimmerBranch.Contains(activityId) && DradeRaSave.IsFriendHatchling(1) && !DradeRaSave.IsFriendHatchling(2))
                return "Hatchling Rosie is helping Glimmer";
            return "Help together";
        }

        private void ResolveDragonettes()
        {
            // Inactive dragonettes are excluded, so a friend whose object is disabled is not found
            // and Start keeps waiting.
            var all = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude);
            rosie = all.FirstOrDefault(item => item.RecoveryOrder == 1);
            glimmer = all.FirstOrDefault(item => item.RecoveryOrder == 2);
        }

        /// <summary>
        /// Starts the meal for the given table activity and returns whether that activity is now
        /// the running meal. A second call with the same activity returns true, while a different
        /// activity is refused while a meal runs.
        /// </summary>
        private bool BeginStormNightMeal(CanonicalMissionActivity activity)
        {
            if (activity == null || activity.ActivityId != 16 || activity.IsComplete)
                return false;
            if (stormMealActivity != null)
                return stormMealActivity == activity;
            if (!CanCompleteCanonicalActivity(activity.ActivityId, out _))
                return false;

            // The social Table activity owns authored activity slots. Each
            // resident uses one as its place setting and the Table renders the
            // shared serving around that whole seating arrangement.
            var props = activity.GetComponent<HavenActivityProp>();
            // Only slots that have an anchor become seats, in the order the prop lists them.
            var places = props == null
                ? Array.Empty<Transform>()
                : props.Slots
                    .Where(slot => slot != null && slot.Anchor != null)
                    .Select(slot => slot.Anchor)
                    .ToArray();
            // Guests are active Haven residents sorted by recovery order, limited to 5 and to the
            // number of seats; with 7 residents and 4 seats, the four lowest orders are invited.
            var residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(item => item != null && item.IsResidentAtHaven)
                .OrderBy(item => item.RecoveryOrder)
                .Take(Mathf.Min(5, places.Length))
                .ToArray();
            // The meal needs at least two seats and two guests, and both friends must be among the
            // invited guests; if the limit cuts one of them, it does not start.
            if (places.Length < 2 || residents.Length < 2 || (!residents.Contains(rosie) || !residents.Contains(glimmer)))
            {
                Debug.LogWarning(
                    "ROSIE_GLIMMER_STORM_MEAL start=False reason=missing-family-or-table-slots " +
                    $"residents={residents.Length} places={places.Length} rosie={residents.Contains(rosie)} " +
                    $"glimmer={residents.Contains(glimmer)}.",
                    this);
                return false;
            }

            // The inventory is checked before consuming so a shortfall is only logged; with 3
            // guests and 2 fish nothing is consumed and the meal does not start.
            if (DradeRaSave.CookedFishInventory < residents.Length)
            {
                Debug.Log(
                    "ROSIE_GLIMMER_STORM_MEAL start=False reason=not-enough-fish " +
                    $"available={DradeRaSave.CookedFishInventory} required={residents.Length}.",
                    this);
                return false;
            }
            if (!DradeRaSave.TryConsumeCookedFish(residents.Length))
                return false;

            // From here the meal is committed: the fish are gone, and the arrays are sized to the
            // guest count, with seats trimmed to match.
            stormMealActivity = activity;
            stormMealResidents = residents;
            stormMealPlaces = places.Take(residents.Length).ToArray();
            stormMealAssigned = new bool[residents.Length];
            stormMealArrived = new bool[residents.Length];
            stormMealPresented = new bool[residents.Length];
            stormMealAssignmentTokens = new int[residents.Length];
            ShowMessage(
                "The storm-night meal",
                "There is one cooked fish for every guest. Everyone is coming to the table.");
            Debug.Log(
                $"ROSIE_GLIMMER_STORM_MEAL start=True activity={activity.ActivityId} " +
                $"fishConsumed={residents.Length} guests={residents.Length} " +
                $"names='{string.Join(",", residents.Select(ResidentName))}'.",
                this);
            // Runs the first pass immediately so guests receive their assignments in the same
            // frame the meal starts.
            ContinueStormNightMeal();
            return true;
        }

        /// <summary>
        /// Called every frame while the meal runs. Each guest not yet arrived is either confirmed
        /// by the planar distance check or, if it has no live assignment, sent again to its seat.
        /// The meal completes only when every index is marked arrived; a guest or seat that is null
        /// is skipped and never marked, so the meal stays in progress.
        /// </summary>
        private void ContinueStormNightMeal()
        {
            for (int index = 0; index < stormMealResidents.Length; index++)
            {
                var resident = stormMealResidents[index];
                var place = index < stormMealPlaces.Length ? stormMealPlaces[index] : null;
                if (resident == null || place == null || stormMealArrived[index]) continue;

                float distance = PlanarDistance(resident.transform.position, place.position);
                // Arrival counts at 3.2 units even though the assignment stops at 8, so a guest
                // near its seat is confirmed here and its assignment cancelled.
                if (distance <= PathArrivalDistance)
                {
                    if (stormMealAssignmentTokens[index] != 0)
                        resident.CancelTemporaryAssignment(stormMealAssignmentTokens[index], DragonetteAssignmentCancelReason.Requested);
                    stormMealAssigned[index] = false;
                    stormMealAssignmentTokens[index] = 0;
                    stormMealArrived[index] = true;
                    PresentStormMealArrival(index, distance);
                }
                else if (!stormMealAssigned[index])
                {
                    AssignStormMealGuest(index, resident, place);
                }
            }
            // Waits while any guest is still missing; the length check keeps Any from finishing an
            // empty meal.
            if (stormMealArrived.Length == 0 || stormMealArrived.Any(arrived => !arrived)) return;

            var activity = stormMealActivity;
            int guests = stormMealResidents.Length;
            // State is cleared before completing, so the meal no longer reports as in progress
            // when completion runs, and it is cleared even if completion returns false.
            ResetStormNightMeal();
            if (activity != null && activity.CompleteAfterMissionSequence())
            {
                ShowMessage(
                    "A night without fear",
                    "The Haven family shares the meal together while the storm passes.");
                Debug.Log(
                    "ROSIE_GLIMMER_STORM_MEAL complete=True activity=16 " +
                    $"guestsArrived={guests}.",
                    this);
            }
        }

        /// <summary>
        /// Sends one guest to its seat with a temporary assignment. The callback frees the slot on
        /// any result so the next ContinueStormNightMeal pass can reassign, and only an Arrived
        /// result marks the guest present. The token is written straight into the array element for
        /// later cancellation.
        /// </summary>
        private void AssignStormMealGuest(int index, DragonetteRecoveryController resident, Transform place)
        {
            var assignment = new DragonetteActivityAssignment(
                this,
                place,
                result =>
                {
                    stormMealAssigned[index] = false;
                    stormMealAssignmentTokens[index] = 0;
                    if (result == DragonetteAssignmentResult.Arrived)
                    {
                        stormMealArrived[index] = true;
                        PresentStormMealArrival(index, PlanarDistance(resident.transform.position, place.position));
                    }
                    Debug.Log(
                        $"ROSIE_GLIMMER_STORM_MEAL guest='{ResidentName(resident)}' assignmentResult={result} " +
                        $"distance={PlanarDistance(resident.transform.position, place.position):F2}.",
                        this);
                },
                stoppingDistance: 8f,
                timeoutSeconds: 55f,
                priority: 98);
            // A false result leaves the slot unassigned, so a new attempt is made on the next
            // frame.
            stormMealAssigned[index] = resident.TryBeginMissionAssignmentFromCurrentState(assignment, out stormMealAssignmentTokens[index]);
            Debug.Log(
                $"ROSIE_GLIMMER_STORM_MEAL guest='{ResidentName(resident)}' assigned={stormMealAssigned[index]} " +
                $"token={stormMealAssignmentTokens[index]} distance={PlanarDistance(resident.transform.position, place.position):F2}.",
                this);
        }

        /// <summary>
        /// Plays the fed reaction at most once per guest: both the distance check and the
        /// assignment callback may report the same arrival, and the presented flag keeps the second
        /// one out.
        /// </summary>
        private void PresentStormMealArrival(int index, float distance)
        {
            if (index < 0 || index >= stormMealResidents.Length || stormMealPresented[index]) return;
            stormMealPresented[index] = true;

            var resident = stormMealResidents[index];
            // The optional components are skipped on a resident that lacks them, while the shared
            // feeding presentation still plays at the seat.
            resident.GetComponent<DragonetteActivityBrain>()?.SatisfyActivity(DragonetteActivityTags.Social | DragonetteActivityTags.Food);
            resident.GetComponent<DragonetteSocialActivityPresentation>()?.ShowMealResponse(ate: true);
            DragonetteFeedingPresentation.TryPlay(resident.transform, stormMealPlaces[index]);
            Debug.Log(
                $"ROSIE_GLIMMER_STORM_MEAL guest='{ResidentName(resident)}' physicalArrival=True " +
                $"distance={distance:F2} tolerance={PathArrivalDistance:F2}.",
                this);
        }

        /// <summary>
        /// Returns every meal field to its idle value so IsStormNightMealInProgress reports false
        /// and a new meal can start.
        /// </summary>
        private void ResetStormNightMeal()
        {
            stormMealActivity = null;
            stormMealResidents = Array.Empty<DragonetteRecoveryController>();
            stormMealPlaces = Array.Empty<Transform>();
            stormMealAssigned = Array.Empty<bool>();
            stormMealArrived = Array.Empty<bool>();
            stormMealPresented = Array.Empty<bool>();
            stormMealAssignmentTokens = Array.Empty<int>();
        }

        private static string ResidentName(DragonetteRecoveryController resident)
        {
            // Prefers the identity's display name, then the GameObject name, and writes "Missing"
            // for a destroyed resident so log lines still format.
            return resident == null
                ? "Missing"
                : resident.Identity == null ? resident.name : resident.Identity.DisplayName;
        }

        /// <summary>
        /// Completes the nearer unsaved observation when the player is within 3.8 units of that
        /// friend, and only while its mission is accepted and unfinished. Nothing further happens
        /// unless saving the activity reports success, so the message and timeline progress follow
        /// only a successful save.
        /// </summary>
        private bool TryCompleteMorningObservation()
        {
            if (!MissionTimelineController.IsAccepted("rosie-glimmer-first-morning") ||
                MissionTimelineController.IsComplete("rosie-glimmer-first-morning"))
                return false;
            var nearest = NearestIncompleteObservation();
            if (nearest.Controller == null || PlanarDistance(player.position, nearest.Controller.transform.position) > InteractionDistance)
                return false;
            if (!DradeRaSave.MarkCanonicalActivity(nearest.ActivityId))
                return false;
            ShowMessage(nearest.Name, nearest.ActivityId == 20
                ? "Rosie nudges her bedding toward the sheltered flowers. She needs somewhere living and soft."
                : "Glimmer listens to the flickering lantern and traces its old symbol with one paw.");
            MissionTimelineController.NotifyCanonicalActivityProgress(nearest.ActivityId);
            return true;
        }

        /// <summary>
        /// Builds candidates only for observations not yet saved; a candidate whose friend is null
        /// sorts last at float.MaxValue, and an empty list yields a default struct with a null
        /// Controller.
        /// </summary>
        private ObservationTarget NearestIncompleteObservation()
        {
            var candidates = new List<ObservationTarget>();
            if (!DradeRaSave.HasCanonicalActivity(20))
                candidates.Add(new ObservationTarget(rosie, 20, "Rosie's first morning"));
            if (!DradeRaSave.HasCanonicalActivity(21))
                candidates.Add(new ObservationTarget(glimmer, 21, "Glimmer's first morning"));
            return candidates.OrderBy(item => item.Controller == null ? float.MaxValue : PlanarDistance(player.position, item.Controller.transform.position)).FirstOrDefault();
        }

        /// <summary>
        /// Starts the current path step when the player stands within reach of its marker and both
        /// friends are Hatchlings.
        /// </summary>
        private bool TryBeginNextPathStep()
        {
            if (!MissionTimelineController.IsAccepted("rosie-glimmer-first-path") ||
                MissionTimelineController.IsComplete("rosie-glimmer-first-path"))
                return false;
            // FirstOrDefault returns 0 once all three steps are saved, and 0 is treated as no
            // step.
            int id = PathActivities.FirstOrDefault(item => !DradeRaSave.HasCanonicalActivity(item));
            if (id == 0 || !markers.TryGetValue(id, out var marker) || PlanarDistance(player.position, marker.position) > InteractionDistance)
                return false;
            if (!DradeRaSave.IsFriendHatchling(1) || !DradeRaSave.IsFriendHatchling(2)) return false;

            activePathActivity = id;
            // Flags are cleared before the first ContinuePathAssignments pass so assignments are
            // issued fresh for this step.
            rosiePathAssigned = glimmerPathAssigned = rosiePathArrived = glimmerPathArrived = false;
            ContinuePathAssignments();
            ShowMessage(
                "Little paws, longer paths",
                "Rosie and Glimmer are coming to the next marker together.");
            return true;
        }

        /// <summary>
        /// Runs every frame while a step is active. A friend already near the marker is confirmed
        /// before any assignment is tried, and otherwise it is sent to its named arrival child. The
        /// step is saved only when both friends are confirmed, after which the state resets so the
        /// next step can begin.
        /// </summary>
        private void ContinuePathAssignments()
        {
            // A step whose marker is missing is dropped instead of waiting forever.
            if (!markers.TryGetValue(activePathActivity, out var marker)) { ResetPathStep(); return; }
                ConfirmPhysicalArrival(rosie, marker, "Rosie", ref rosiePathAssigned, ref rosiePathArrived, ref rosiePathAssignmentToken);
                ConfirmPhysicalArrival(glimmer, marker, "Glimmer", ref glimmerPathAssigned, ref glimmerPathArrived, ref glimmerPathAssignmentToken);
                // If the marker lacks a "Rosie Arrival" child, Find returns null and the
                // assignment fails, so it is tried again each frame.
                if (!rosiePathAssigned && !rosiePathArrived)
                    rosiePathAssigned = TryAssignPathStep(rosie, marker.Find("Rosie Arrival"), "Rosie", out rosiePathAssignmentToken, arrived =>
                    {
                        // Continue the durable arrival after the temporary assignment releases; do not
                        // leave this friend looping back into the same marker destination.
                        rosiePathAssigned = false;
                        rosiePathArrived = arrived;
                        rosiePathAssignmentToken = 0;
                    });
                if (!glimmerPathAssigned && !glimmerPathArrived)
                    glimmerPathAssigned = TryAssignPathStep(glimmer, marker.Find("Glimmer Arrival"), "Glimmer", out glimmerPathAssignmentToken, arrived =>
                    {
                        glimmerPathAssigned = false;
                        glimmerPathArrived = arrived;
                        glimmerPathAssignmentToken = 0;
                    });
                // Arrival is measured against the marker's own position, not against the arrival
                // child the friend walks to.
                if (!rosiePathArrived || !glimmerPathArrived) return;
                int completed = activePathActivity;
                DradeRaSave.MarkCanonicalActivity(completed);
                // Notification uses activePathActivity, which still holds the completed id because
                // ResetPathStep runs last.
                MissionTimelineController.NotifyCanonicalActivityProgress(activePathActivity);
                Debug.Log(
                    $"ROSIE_GLIMMER_PATH activity={completed} marker='{marker.name}' complete=True " +
                    $"rosieDistance={PlanarDistance(rosie.transform.position, marker.position):F2} " +
                    $"glimmerDistance={PlanarDistance(glimmer.transform.position, marker.position):F2}.",
                    this);
                ShowMessage(
                    "Together!",
                    activePathActivity == 24
                        ? "The two Hatchlings follow the lantern home side by side."
                        : "Rosie waits for Glimmer, and Glimmer waits for Rosie.");
                ResetPathStep();
        }

        /// <summary>
        /// Wraps the dragonette assignment so the caller's callback receives only whether the
        /// result was Arrived. The resident must still be living at the Haven, and the token is 0
        /// whenever no assignment was started.
        /// </summary>
        private bool TryAssignPathStep(DragonetteRecoveryController resident, Transform target, string residentName, out int assignmentToken, Action<bool> completed)
        {
            assignmentToken = 0;
            if (resident == null || target == null || !resident.IsResidentAtHaven) return false;
            var assignment = new DragonetteActivityAssignment(this, target, result =>
            {
                Debug.Log(
                    $"ROSIE_GLIMMER_PATH activity={activePathActivity} resident='{residentName}' " +
                    $"assignmentResult={result} distance={PlanarDistance(resident.transform.position, target.position):F2}.",
                    this);
                completed(result == DragonetteAssignmentResult.Arrived);
            }, stoppingDistance: 7f, timeoutSeconds: 35f, priority: 92);
            bool assigned = resident.TryBeginMissionAssignmentFromCurrentState(assignment, out assignmentToken);
            Debug.Log(
                $"ROSIE_GLIMMER_PATH activity={activePathActivity} resident='{residentName}' assigned={assigned} " +
                $"token={assignmentToken} distance={PlanarDistance(resident.transform.position, target.position):F2}.",
                this);
            return assigned;
        }

        /// <summary>
        /// Uses ref parameters so one routine updates either friend's assigned, arrived and token
        /// fields. Once a friend is within 3.2 planar units of the marker, any live assignment is
        /// cancelled and the friend stays marked arrived for the rest of the step.
        /// </summary>
        private void ConfirmPhysicalArrival(DragonetteRecoveryController resident, Transform marker, string residentName, ref bool assigned, ref bool arrived, ref int assignmentToken)
        {
            if (arrived || resident == null || marker == null) return;
            float distance = PlanarDistance(resident.transform.position, marker.position);
            if (distance > PathArrivalDistance) return;
            if (assigned && assignmentToken != 0)
                resident.CancelTemporaryAssignment(assignmentToken, DragonetteAssignmentCancelReason.Requested);
            assigned = false;
            assignmentToken = 0;
            arrived = true;
            Debug.Log(
                $"ROSIE_GLIMMER_PATH activity={activePathActivity} resident='{residentName}' " +
                $"physicalArrival=True distance={distance:F2} tolerance={PathArrivalDistance:F2}.",
                this);
        }

        /// <summary>
        /// Returns the path machinery to idle; TryBeginNextPathStep can start the next step from
        /// the following frame.
        /// </summary>
        private void ResetPathStep()
        {
            activePathActivity = -1;
            rosiePathAssigned = glimmerPathAssigned = rosiePathArrived = glimmerPathArrived = false;
            rosiePathAssignmentToken = glimmerPathAssignmentToken = 0;
        }

        /// <summary>
        /// The two checks run strictly in order, 25 then 26, and each completes as soon as the
        /// player reaches its marker, with no button and no dragonette movement.
        /// </summary>
        private bool TryCompleteStormCheck()
        {
            if (!MissionTimelineController.IsAccepted("rosie-glimmer-storm-night") ||
                MissionTimelineController.IsComplete("rosie-glimmer-storm-night"))
                return false;
            // FirstOrDefault gives 0 once both are saved, which ends the checks.
            int id = new[] { 25, 26 }.FirstOrDefault(item => !DradeRaSave.HasCanonicalActivity(item));
            if (id == 0 || !markers.TryGetValue(id, out var marker) || PlanarDistance(player.position, marker.position) > InteractionDistance)
                return false;
            DradeRaSave.MarkCanonicalActivity(id);
            ShowMessage(
                id == 25
                    ? "The shelter holds"
                    : "The way home is bright",
                id == 25
                    ? "Rosie's leaves bend with the wind without exposing the shared bed."
                    : "Glimmer's three lights remain visible from the hearth.");
            MissionTimelineController.NotifyCanonicalActivityProgress(id);
            Debug.Log(
                $"ROSIE_GLIMMER_STORM activity={id} marker='{marker.name}' complete=True " +
                $"playerDistance={PlanarDistance(player.position, marker.position):F2}.",
                this);
            return true;
        }

        /// <summary>
        /// Picks the helper only when exactly one friend is a Hatchling and the activity belongs to
        /// the other friend's branch; for activity 5, the friend with order 2 helps only while it
        /// is grown and the friend with order 1 is not.
        /// </summary>
        private void SendOlderSiblingToHelp(int activityId, Transform activity)
        {
            DragonetteRecoveryController helper = null;
            if (RosieBranch.Contains(activityId) && DradeRaSave.IsFriendHatchling(2) && !DradeRaSave.IsFriendHatchling(1))
                helper = glimmer;
            else if (GlimmerBranch.Contains(activityId) && DradeRaSave.IsFriendHatchling(1) && !DradeRaSave.IsFriendHatchling(2))
                helper = rosie;
            // A helper that is away from the Haven or currently following the player is left
            // alone.
            if (helper == null || activity == null || !helper.IsResidentAtHaven || helper.IsFollowingPlayer) return;
            // The token is discarded, so this short assignment is never cancelled here and ends on
            // arrival or after its 25-second timeout.
            helper.TryBeginTemporaryAssignment(new DragonetteActivityAssignment(
                this, activity, stoppingDistance: 6f, timeoutSeconds: 25f, priority: 88),
                out _);
        }

        /// <summary>
        /// Shows a message only on a false-to-true change. If both friends grow in the same frame,
        /// the second message replaces the first, so the "Both friends" text for Glimmer is what
        /// appears.
        /// </summary>
        private void ReportGrowthTransitions()
        {
            bool rosieGrown = DradeRaSave.IsFriendHatchling(1);
            bool glimmerGrown = DradeRaSave.IsFriendHatchling(2);
            if (!previousRosieHatchling && rosieGrown)
                ShowMessage(
                    "Rosie grew first!",
                    glimmerGrown
                        ? "Both friends are Hatchlings now."
                        : "Hatchling Rosie can now help Glimmer find her own way to grow.");
            if (!previousGlimmerHatchling && glimmerGrown)
                ShowMessage(
                    "Glimmer grew first!",
                    rosieGrown
                        ? "Both friends are Hatchlings now."
                        : "Hatchling Glimmer can now help Rosie make somewhere soft.");
            previousRosieHatchling = rosieGrown;
            previousGlimmerHatchling = glimmerGrown;
        }

        /// <summary>
        /// Places the five markers relative to existing scene objects: bedding at activity 6 or
        /// this object's position, the pair spot at activity 16 or 3 units off bedding, and the
        /// lantern at fire target 9 or 3 units off the pair spot. Each marker is offset slightly
        /// and dropped to the ground.
        /// </summary>
        private void BuildHavenMarkers()
        {
            var sanctuary = GameObject.Find("Generated/Sanctuary");
            // Reparenting keeps the world position, and the generated markers end up under the
            // sanctuary with this object.
            if (sanctuary != null) transform.SetParent(sanctuary.transform, true);
            transform.name = "RosieGlimmerHatchlingArc";

            Vector3 bedding = FindActivityPosition(6, transform.position);
            Vector3 pair = FindActivityPosition(16, bedding + new Vector3(3f, 0, 2f));
            Vector3 lantern = FindFireTargetPosition(9, pair + new Vector3(3f, 0, -2f));
            CreatePathMarker(22, "Soft Step", Ground(bedding + new Vector3(0.8f, 0, 0.6f)), new Color(0.55f, 0.85f, 0.48f));
            CreatePathMarker(23, "Garden Turn", Ground(pair + new Vector3(-0.8f, 0, 0.4f)), new Color(0.95f, 0.58f, 0.78f));
            CreatePathMarker(24, "Lantern Home", Ground(lantern + new Vector3(-0.7f, 0, 0.6f)), new Color(0.32f, 0.9f, 1f));
            CreateCheckMarker(25, "Storm Shelter Check", Ground(bedding + new Vector3(-1f, 0, -0.5f)), new Color(0.58f, 0.84f, 0.45f));
            CreateCheckMarker(26, "Storm Lantern Check", Ground(lantern + new Vector3(0.9f, 0, -0.5f)), new Color(0.38f, 0.92f, 1f));
            // Hides every marker that is not the current step of an open mission before the first
            // Update runs.
            RefreshMarkerVisibility();
        }

        private void CreatePathMarker(int activityId, string markerName, Vector3 position, Color color)
        {
            var marker = CreateMarker(activityId, markerName, position, color, pathMarkerPrefab, "Prefabs/RosieGlimmerPathMarker");
            if (marker == null) return;
            marker.localScale = PathMarkerScale;
        }

        private void CreateCheckMarker(int activityId, string markerName, Vector3 position, Color color)
        {
            var marker = CreateMarker(activityId, markerName, position, color, stormCheckMarkerPrefab, "Prefabs/RosieGlimmerStormCheckMarker");
            if (marker == null) return;
            marker.localScale = StormMarkerScale;
        }

        /// <summary>
        /// Builds one marker from the configured prefab, or from the Resources path when none is
        /// set. It is placed 0.1 above the grounded point, tinted through a property block on every
        /// renderer, including inactive ones, so materials are not changed, and registered under
        /// its id. It returns null when no prefab can be found, and callers then skip scaling.
        /// </summary>
        private Transform CreateMarker(int activityId, string markerName, Vector3 position, Color color, GameObject configuredPrefab, string resourcePath)
        {
            var source = configuredPrefab != null ? configuredPrefab : Resources.Load<GameObject>(resourcePath);
            if (source == null)
            {
                Debug.LogError($"ROSIE_GLIMMER_HATCHLING_ARC Missing authored marker prefab '{resourcePath}'.", this);
                return null;
            }
            var marker = Instantiate(source, transform, true);
            marker.name = markerName;
            marker.transform.position = position + Vector3.up * 0.1f;
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", color);
            // Emission is the base colour at 65 percent, so markers glow without washing out.
            block.SetColor("_EmissionColor", color * 0.65f);
            foreach (var renderer in marker.GetComponentsInChildren<Renderer>(true)) renderer.SetPropertyBlock(block);
            var helper = marker.GetComponent<MissionPreviewVisual>();
            if (helper == null) helper = marker.AddComponent<MissionPreviewVisual>();
            // Path ids go to the first-path mission, and every other id goes to the storm-night
            // mission.
            string missionId = PathActivities.Contains(activityId) ? "rosie-glimmer-first-path" : "rosie-glimmer-storm-night";
            helper.ConfigureRuntimeMarker(activityId, markerName, missionId, color);
            // A repeated id replaces the earlier dictionary entry.
            markers[activityId] = marker.transform;
            return marker.transform;
        }

        /// <summary>
        /// Runs every frame so that at most one path marker and one storm marker are visible: the
        /// first unsaved step of each mission, and only while that mission is accepted and not
        /// complete.
        /// </summary>
        private void RefreshMarkerVisibility()
        {
            bool pathOpen = MissionTimelineController.IsAccepted("rosie-glimmer-first-path") &&
                !MissionTimelineController.IsComplete("rosie-glimmer-first-path");
            int pathId = PathActivities.FirstOrDefault(id => !DradeRaSave.HasCanonicalActivity(id));
            foreach (int id in PathActivities)
                if (markers.TryGetValue(id, out var marker)) marker.gameObject.SetActive(pathOpen && id == pathId);

            bool stormOpen = MissionTimelineController.IsAccepted("rosie-glimmer-storm-night") &&
                !MissionTimelineController.IsComplete("rosie-glimmer-storm-night");
            int stormId = new[] { 25, 26 }.FirstOrDefault(id => !DradeRaSave.HasCanonicalActivity(id));
            foreach (int id in new[] { 25, 26 })
                if (markers.TryGetValue(id, out var marker)) marker.gameObject.SetActive(stormOpen && id == stormId);
        }

        /// <summary>
        /// Includes inactive objects so a disabled activity still supplies its position; the
        /// fallback is used only when no activity has the id.
        /// </summary>
        private static Vector3 FindActivityPosition(int activityId, Vector3 fallback)
        {
            var activity = FindObjectsByType<CanonicalMissionActivity>(FindObjectsInactive.Include)
                .FirstOrDefault(item => item.ActivityId == activityId);
            return activity == null ? fallback : activity.transform.position;
        }

        private static Vector3 FindFireTargetPosition(int activityId, Vector3 fallback)
        {
            var sealing = FindObjectsByType<DragonFireTarget>(FindObjectsInactive.Include)
                .FirstOrDefault(item => item.ActivityId == activityId);
            return sealing == null ? fallback : sealing.transform.position;
        }

        /// <summary>
        /// Chooses the highest surface among terrains whose XZ bounds contain the point, then lifts
        /// it 0.04 to avoid z-fighting. Without a terrain it casts down from 20 units above over 50
        /// units against all layers, ignoring triggers; if that also misses, the position is
        /// returned unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 position)
        {
            var terrain = Terrain.activeTerrains
                .Where(item =>
                {
                    var local = position - item.transform.position;
                    return item.terrainData != null && local.x >= 0f && local.z >= 0f && local.x <= item.terrainData.size.x && local.z <= item.terrainData.size.z;
                })
                .OrderByDescending(item => item.SampleHeight(position) + item.transform.position.y)
                .FirstOrDefault();
            if (terrain != null)
                return new Vector3(position.x, terrain.SampleHeight(position) + terrain.transform.position.y + 0.04f, position.z);
            if (Physics.Raycast(position + Vector3.up * 20f, Vector3.down, out var hit, 50f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.04f;
            return position;
        }

        /// <summary>
        /// Ignores height so slopes and a dragonette's body height do not affect reach; for example
        /// (0,5,0) and (3,0,4) are 5 apart.
        /// </summary>
        private static float PlanarDistance(Vector3 first, Vector3 second)
        {
            return Vector2.Distance(new Vector2(first.x, first.z), new Vector2(second.x, second.z));
        }

        /// <summary>
        /// One banner slot that lasts 5 seconds; a newer message replaces the current one.
        /// </summary>
        private void ShowMessage(string title, string body)
        {
            messageTitle = title;
            messageBody = body;
            messageUntil = Time.time + 5f;
        }

        /// <summary>
        /// Chooses one prompt in priority order: an active banner, then the nearer observation,
        /// then the current path marker, then the current storm marker. Hints appear within 4.6
        /// units, slightly farther than the 3.8 needed to act. Returns false before the player is
        /// known or when nothing applies.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (player == null) return false;
            if (Time.time < messageUntil)
            {
                prompt = new GameplayHudPrompt(
                    messageTitle,
                    messageBody,
                    string.Empty,
                    "The Haven remembers",
                    180,
                    new Color(1f, 0.78f, 0.48f));
                return true;
            }
            if (MissionTimelineController.IsAccepted("rosie-glimmer-first-morning") && !MissionTimelineController.IsComplete("rosie-glimmer-first-morning"))
            {
                var nearest = NearestIncompleteObservation();
                if (nearest.Controller != null && PlanarDistance(player.position, nearest.Controller.transform.position) <= 4.6f)
                {
                    prompt = new GameplayHudPrompt(
                        nearest.Name,
                        nearest.ActivityId == 20
                            ? "Notice where Rosie keeps moving her bedding"
                            : "Listen beside Glimmer's flickering lantern",
                        DradeRaControls.ContextActionLabel,
                        "Pay attention",
                        150,
                        new Color(0.75f, 0.9f, 1f));
                    return true;
                }
            }
            if (MissionTimelineController.IsAccepted("rosie-glimmer-first-path") && !MissionTimelineController.IsComplete("rosie-glimmer-first-path"))
            {
                int pathId = PathActivities.FirstOrDefault(id => !DradeRaSave.HasCanonicalActivity(id));
                if (pathId != 0 && markers.TryGetValue(pathId, out var marker) && PlanarDistance(player.position, marker.position) <= 4.6f)
                {
                    // The subtitle changes to a waiting line while the step's assignments are
                    // running.
                    prompt = new GameplayHudPrompt(
                        marker.name,
                        "Lead both Hatchlings along the safe path",
                        string.Empty,
                        activePathActivity >= 0
                            ? "Wait here for Rosie and Glimmer"
                            : "Walk into the glowing marker",
                        150,
                        new Color(0.62f, 0.92f, 0.88f));
                    return true;
                }
            }
            if (MissionTimelineController.IsAccepted("rosie-glimmer-storm-night") && !MissionTimelineController.IsComplete("rosie-glimmer-storm-night"))
            {
                int stormId = new[] { 25, 26 }.FirstOrDefault(id => !DradeRaSave.HasCanonicalActivity(id));
                if (stormId != 0 && markers.TryGetValue(stormId, out var marker) && PlanarDistance(player.position, marker.position) <= 4.6f)
                {
                    prompt = new GameplayHudPrompt(
                        marker.name,
                        stormId == 25
                            ? "Walk into the marker to check Rosie's shared shelter"
                            : "Walk into the marker to check Glimmer's guiding lights",
                        string.Empty,
                        "Check the next marker in sequence",
                        150,
                        new Color(0.72f, 0.88f, 1f));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the static reference only if it still points here, so a destroyed duplicate
        /// cannot unset the live instance.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Immutable pairing of a friend, its observation activity id and the HUD title, used by
        /// the observation code and the HUD prompt.
        /// </summary>
        private readonly struct ObservationTarget
        {
            public ObservationTarget(DragonetteRecoveryController controller, int activityId, string name)
            {
                Controller = controller;
                ActivityId = activityId;
                Name = name;
            }

            public DragonetteRecoveryController Controller { get; }
            public int ActivityId { get; }
            public string Name { get; }
        }
    }
}
