/*
 * Drives the First Flight mission, in which the player flies with young Gale through a run of wind
 * rings and then lands together at a training perch. GaleFirstFlightCourse polls mission state
 * every frame, shows only the current ring, saves ring progress, and shows the launch deck once
 * the mission is accepted, keeping it after completion. FlightHeadlandReview is a coroutine that
 * runs the deck's visibility through three mission states, raycasts its surface and restores the
 * saved flags afterwards. The remaining components handle visuals: a bobbing ring marker, a fish
 * basket that moves to whichever hearth is current, and a log shown on the player while it is
 * carried.
 */
using System;
using System.Collections;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>Disposable review probe for the single Headland Haven landform.</summary>
    public static class FlightHeadlandReview
    {
        /// <summary>
        /// Coroutine that throws InvalidOperationException on the first failed check, so a runner
        /// sees failure as an exception rather than a return value.
        /// </summary>
        public static IEnumerator Verify()
        {
            GaleFirstFlightCourse course = UnityEngine.Object.FindFirstObjectByType<GaleFirstFlightCourse>();
            if (course == null || course.LaunchDeck == null)
            {
                throw new InvalidOperationException("Flight headland review: missing course/deck.");
            }

            // Both flags are read before any change so the finally block can put the player's real
            // mission state back.
            string accepted = DradeRaSave.Key("DradeRa.Mission.Accepted.gale-first-flight");
            string complete = DradeRaSave.Key("DradeRa.Mission.Complete.gale-first-flight");
            int originalAccepted = SyncedPlayerPrefs.GetInt(accepted, 0);
            int originalComplete = SyncedPlayerPrefs.GetInt(complete, 0);
            try
            {
                // State 0 is not accepted, 1 is accepted but not complete, and 2 is accepted and
                // complete; the deck must be hidden only in state 0.
                foreach (int state in new[] { 0, 1, 2 })
                {
                    SyncedPlayerPrefs.SetInt(accepted, state == 0 ? 0 : 1);
                    SyncedPlayerPrefs.SetInt(complete, state == 2 ? 1 : 0);
                    // Two frames pass after the writes so the course's Update, which calls
                    // RefreshLaunchDeck, can run before activeInHierarchy is checked.
                    yield return null;
                    yield return null;
                    bool visible = state != 0;
                    if (course.LaunchDeck.activeInHierarchy != visible)
                    {
                        throw new InvalidOperationException("Flight deck visibility failed for state " + state);
                    }
                    Debug.Log(string.Format("FLIGHT_HEADLAND_RUNTIME state={0} deckVisible={1} pass=True",
                        state, visible));
                }
                GameObject deck = course.LaunchDeck;
                // Pushes any pending transform changes into the physics scene so the ray sees the
                // deck where it now stands.
                Physics.SyncTransforms();
                // Casts 30 units straight down from a fixed point at height 25, so it reaches down
                // to height -5, on every layer and ignoring triggers, then keeps only hits on the
                // deck or its children.
                RaycastHit[] hits = Physics
                    .RaycastAll(new Ray(new Vector3(-391f, 25f, -125f), Vector3.down),
                        30f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => h.transform.IsChildOf(deck.transform)).ToArray();
                // Passes only if some deck hit lies within 0.12 of the expected surface height; a
                // hit at 14.30 passes, one at 14.50 fails.
                if (hits.Length == 0 || !hits.Any(h => Mathf.Abs(h.point.y - 14.36f) < .12f))
                {
                    throw new InvalidOperationException("Relocated timber has no walkable centre.");
                }
                Debug.Log("FLIGHT_HEADLAND_RUNTIME pass=True beforeMissionHidden=True acceptedVisible=True completedRetained=True authoredMeshCollision=True");
            }
            finally
            {
                // Runs even when a check throws, so the test states never stay in the save.
                SyncedPlayerPrefs.SetInt(accepted, originalAccepted);
                SyncedPlayerPrefs.SetInt(complete, originalComplete);
            }
        }
    }

    /// <summary>
    /// Young Gale's first guided flight from the Haven to a persisted training perch.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GaleFirstFlightCourse : MonoBehaviour
    {
        private const string MissionId = "gale-first-flight";
        /// <summary>
        /// Order matters: rings must be reached in array order, and the saved progress value is an
        /// index into this array.
        /// </summary>
        [SerializeField] private Transform[] windMarkers = Array.Empty<Transform>();
        [SerializeField] private Transform trainingPerch;
        [SerializeField, Tooltip("Authored headland deck; unlocked by accepting First Flight and retained afterward.")]
        private GameObject launchDeck;
        /// <summary>
        /// Last visibility applied to the deck; RefreshLaunchDeck compares it with the mission
        /// state each frame.
        /// </summary>
        private bool launchDeckUnlocked;
        [SerializeField, Min(2f)] private float markerRadius = 8f;
        [SerializeField, Min(2f)] private float perchRadius = 10f;
        /// <summary>
        /// Gale's allowance at both rings and perch; Configure leaves it unchanged.
        /// </summary>
        [SerializeField, Min(2f)] private float companionRadius = 14f;

        private Transform player;
        private DragonetteRecoveryController gale;
        /// <summary>
        /// Time, in unscaled seconds, after which the player and Gale lookups are repeated.
        /// </summary>
        private float nextReferenceRefresh;
        /// <summary>
        /// Ranges from 0 to MarkerCount; a value equal to MarkerCount means every ring is done and
        /// only the perch remains.
        /// </summary>
        private int currentMarkerIndex;
        private bool courseActive;
        private const string ProgressKeyBase = "DradeRa.Mission.FirstFlight.WindRing";
        private static string ProgressKey => DradeRaSave.Key(ProgressKeyBase);

        public GameObject LaunchDeck => launchDeck;
        /// <summary>
        /// Null-safe, so a missing array counts as zero rings.
        /// </summary>
        public int MarkerCount => windMarkers?.Length ?? 0;
        public int CurrentMarkerIndex => currentMarkerIndex;
        public Transform TrainingPerch => trainingPerch;
        public Transform[] WindMarkers => windMarkers;
        public bool IsGaleTravelling => gale != null && gale.IsFollowingPlayer;

        /// <summary>
        /// Radii are clamped to at least 2, matching the Min attributes, and saved progress is
        /// reloaded and clamped to the new count; a saved 5 with three markers becomes 3, sending
        /// the player straight to the perch.
        /// </summary>
        public void Configure(Transform[] markers, Transform perch, float ringRadius = 8f,
            float destinationRadius = 10f)
        {
            windMarkers = markers ?? Array.Empty<Transform>();
            trainingPerch = perch;
            markerRadius = Mathf.Max(2f, ringRadius);
            perchRadius = Mathf.Max(2f, destinationRadius);
            currentMarkerIndex = Mathf.Clamp(SyncedPlayerPrefs.GetInt(ProgressKey, 0), 0, MarkerCount);
            RefreshMarkerVisibility();
        }

        private void Awake()
        {
            // courseActive is still false here, so RefreshMarkerVisibility hides every ring and
            // the perch until Update first sees the mission active.
            currentMarkerIndex = Mathf.Clamp(SyncedPlayerPrefs.GetInt(ProgressKey, 0), 0, MarkerCount);
            RefreshReferences();
            RefreshLaunchDeck();
            RefreshMarkerVisibility();
        }

        private void Update()
        {
            RefreshLaunchDeck();
            // The course runs only between acceptance and completion.
            bool active = MissionTimelineController.IsAccepted(MissionId) && !MissionTimelineController.IsComplete(MissionId);
            // Marker visibility is rewritten only when the active state flips, not every frame.
            if (active != courseActive)
            {
                courseActive = active;
                RefreshMarkerVisibility();
            }
            if (!courseActive) return;

            // Unscaled time keeps the half-second lookup refresh going while the game's time scale
            // is zero.
            if (Time.unscaledTime >= nextReferenceRefresh)
            {
                nextReferenceRefresh = Time.unscaledTime + 0.5f;
                RefreshReferences();
            }
            // Ring progress needs the player, a young Gale who is following, and at least one ring
            // left.
            if (player == null || !DradeRaSave.IsGaleYoung || !IsGaleTravelling || gale == null ||
                currentMarkerIndex >= MarkerCount)
            {
                return;
            }

            Transform marker = windMarkers[currentMarkerIndex];
            // Both must be close: with markerRadius 8 and companionRadius 14, a player 6 m away
            // with Gale 15 m away does not clear the ring.
            if (marker == null || Vector3.Distance(player.position, marker.position) > markerRadius ||
                Vector3.Distance(gale.transform.position, marker.position) > companionRadius)
            {
                return;
            }

            // Progress is saved and the next ring shown at once, so a reload resumes at the
            // following ring.
            currentMarkerIndex++;
            SyncedPlayerPrefs.SetInt(ProgressKey, currentMarkerIndex);
            DradeRaSave.MarkProgress();
            RefreshMarkerVisibility();
            Debug.Log(string.Format("FIRST_FLIGHT Wind ring {0}/{1} reached with Gale.",
                currentMarkerIndex, MarkerCount), this);

            // Lets the final ring complete the course in the same frame if the pair is already at
            // the perch; otherwise LateUpdate handles the landing.
            if (currentMarkerIndex >= MarkerCount && IsAtTrainingPerchTogether())
            {
                CompleteCourse();
            }
        }

        private void LateUpdate()
        {
            // Checks only the perch stage, once every ring has been passed.
            if (!courseActive || currentMarkerIndex < MarkerCount || trainingPerch == null || player == null ||
                !DradeRaSave.IsGaleYoung || !IsGaleTravelling)
            {
                return;
            }
            if (IsAtTrainingPerchTogether()) CompleteCourse();
        }

        /// <summary>
        /// Gale must be within companionRadius of the perch, not perchRadius.
        /// </summary>
        private bool IsAtTrainingPerchTogether() => trainingPerch != null && player != null && gale != null &&
            AreBothAtPerch(player.position, gale.transform.position, trainingPerch.position,
                perchRadius, companionRadius);

        private static bool AreBothAtPerch(Vector3 playerPosition, Vector3 galePosition, Vector3 perchPosition,
            float playerRadius, float galeRadius)
        {
            // Uses full 3D distance with inclusive limits, so a player exactly perchRadius away
            // counts as arrived.
            return Vector3.Distance(playerPosition, perchPosition) <= playerRadius &&
                   Vector3.Distance(galePosition, perchPosition) <= galeRadius;
        }

        private void CompleteCourse()
        {
            // State changes only when the timeline accepts the completion; if it refuses,
            // courseActive stays true and LateUpdate tries again next frame.
            if (MissionTimelineController.NotifyMissionCompleted(MissionId))
            {
                courseActive = false;
                RefreshMarkerVisibility();
                Debug.Log("FIRST_FLIGHT Gale reached the coastal training perch and completed her first-flight route.", this);
            }
        }

        private void RefreshReferences()
        {
            // The player is found by the Player tag; with no tagged object, player becomes null
            // and progress checks stop.
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
            // Only active controllers are searched, and the first one with RecoveryOrder 0 or the
            // display name Gale, in any letter case, is used.
            gale = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .FirstOrDefault(item => item.RecoveryOrder == 0 ||
                    (item.Identity != null && string.Equals(item.Identity.DisplayName, "Gale",
                        StringComparison.OrdinalIgnoreCase)));
        }

        private void RefreshLaunchDeck()
        {
            if (launchDeck == null) return;
            // Complete alone also counts, so the deck stays after the mission ends.
            bool visible = MissionTimelineController.IsAccepted(MissionId) ||
                MissionTimelineController.IsComplete(MissionId);
            // Also checks activeSelf, so if anything else toggles the deck, the mission state is
            // applied again on the next frame.
            if (launchDeckUnlocked != visible || launchDeck.activeSelf != visible)
            {
                launchDeckUnlocked = visible;
                launchDeck.SetActive(visible);
            }
        }

        private void RefreshMarkerVisibility()
        {
            // Only the ring at currentMarkerIndex is shown while active; once the index reaches
            // MarkerCount, no ring is shown.
            for (int index = 0; index < MarkerCount; index++)
            {
                if (windMarkers[index] != null)
                {
                    windMarkers[index].gameObject.SetActive(courseActive && index == currentMarkerIndex);
                }
            }
            if (trainingPerch != null)
            {
                // The perch is shown for the whole active course, not only after the last ring.
                trainingPerch.gameObject.SetActive(courseActive);
            }
        }

        public string GetHudStatus()
        {
            // Checks run in the order the player must meet them, and the first one not met
            // supplies the message.
            if (!courseActive)
            {
                return "Open the journal for route details";
            }
            if (!DradeRaSave.IsGaleYoung)
            {
                return "Gale must be Young before First Flight";
            }
            if (!IsGaleTravelling)
            {
                return "Take young Gale with you from the Haven";
            }
            // A null current ring falls through to the perch message.
            if (currentMarkerIndex < MarkerCount && windMarkers[currentMarkerIndex] != null)
            {
                // The ring number is 1-based and the distance is rounded to whole metres; index 0
                // of 3 at 12.6 m reads "Cyan wind ring 1/3  •  13 m".
                float distance = player == null ? 0f : Vector3.Distance(player.position, windMarkers[currentMarkerIndex].position);
                return string.Format("Cyan wind ring {0}/{1}  •  {2:0} m",
                    currentMarkerIndex + 1, MarkerCount, distance);
            }
            // The perch distance ignores height, unlike the 3D ring distance above.
            float perchDistance = player == null || trainingPerch == null ? 0f : PlanarDistance(player.position, trainingPerch.position);
            return string.Format("Glowing coastal training perch  •  {0:0} m", perchDistance);
        }

        /// <summary>
        /// Chooses a compass target and caption from saved progress rather than the course
        /// instance's field, and does not check whether the mission is active.
        /// </summary>
        public static bool TryGetCompassTarget(out Transform target, out string label)
        {
            target = null;
            label = string.Empty;
            GaleFirstFlightCourse course = UnityEngine.Object.FindFirstObjectByType<GaleFirstFlightCourse>();
            // Matches Gale by RecoveryOrder 0 alone; RefreshReferences also accepts a display-name
            // match.
            DragonetteRecoveryController gale = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .FirstOrDefault(item => item.RecoveryOrder == 0);
            // An active Gale who is not following takes priority, pointing the player back to
            // invite her.
            if (gale != null && !gale.IsFollowingPlayer)
            {
                target = gale.transform;
                label = "INVITE GALE FOR FIRST FLIGHT";
                return true;
            }
            if (course == null) return false;
            int savedProgress = GetSavedProgress();
            // A saved value at or above the ring count points to the perch; a null ring or perch
            // makes the method return false.
            target = savedProgress < course.MarkerCount ? course.windMarkers[savedProgress] : course.trainingPerch;
            label = savedProgress < course.MarkerCount
                ? string.Format("FLY WITH GALE · WIND RING {0}/{1}", savedProgress + 1, course.MarkerCount)
                : "LAND WITH GALE AT THE TRAINING PERCH";
            return target != null;
        }

        public static bool TryGetStatus(out string status)
        {
            // With no course in the scene, a fixed hint is returned with false.
            GaleFirstFlightCourse course = UnityEngine.Object.FindAnyObjectByType<GaleFirstFlightCourse>();
            if (course == null)
            {
                status = "Take Gale west from the Haven along the coast";
                return false;
            }
            status = course.GetHudStatus();
            return true;
        }

        /// <summary>
        /// Clamps only from below; callers compare the result against MarkerCount themselves.
        /// </summary>
        public static int GetSavedProgress() => Mathf.Max(0, SyncedPlayerPrefs.GetInt(ProgressKey, 0));

        /// <summary>
        /// A running course keeps its in-memory index until Awake or Configure reads the key again.
        /// </summary>
        public static void ClearSavedProgress() => SyncedPlayerPrefs.DeleteKey(ProgressKey);

        /// <summary>
        /// Distance on the XZ plane, used for the HUD's perch readout.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    }

    /// <summary>Lightweight spinning cyan wind-current marker.</summary>
    [DisallowMultipleComponent]
    public sealed class GaleWindMarkerVisual : MonoBehaviour
    {
        [SerializeField] private float rotationSpeed = 42f;
        [SerializeField] private float bobHeight = .45f;
        [SerializeField] private float bobSpeed = 1.35f;

        /// <summary>
        /// Captured once so the bob swings around the placed position rather than drifting.
        /// </summary>
        private Vector3 startingLocalPosition;

        private void Awake()
        {
            startingLocalPosition = transform.localPosition;
        }

        private void Update()
        {
            // Spins about its own local Z axis at rotationSpeed degrees per second.
            transform.Rotate(Vector3.forward, rotationSpeed * Time.deltaTime, Space.Self);
            Vector3 position = startingLocalPosition;
            // With the defaults, the marker swings ±0.45 around its start height with a period of
            // about 4.65 s (2π / 1.35); Time.time keeps every marker in step.
            position.y += Mathf.Sin(Time.time * bobSpeed) * bobHeight;
            transform.localPosition = position;
        }
    }

    /// <summary>Keeps Gale's fish basket beside the established hearth as Haven progress changes it.</summary>
    [DisallowMultipleComponent]
    public sealed class GaleFishBasketHearthHome : MonoBehaviour
    {
        [SerializeField] private Transform earlyHearth;
        [SerializeField] private Transform completedHearth;
        [SerializeField] private Vector3 earlyHearthLocalOffset = new Vector3(2.6f, 0f, .8f);
        [SerializeField] private Vector3 completedHearthLocalOffset = new Vector3(3.1f, 0f, .6f);
        [SerializeField, Min(1.5f)] private float earlyHearthClearance = 2.4f;
        [SerializeField, Min(1.5f)] private float completedHearthClearance = 2.8f;
        [SerializeField, Tooltip("Keep the curated scene placement through hearth upgrades, including raised wharf support.")]
        private bool useAuthoredPlacement;
        /// <summary>
        /// Null means the basket has not been placed yet, so the first Update always places it.
        /// </summary>
        private bool? lastUsedCompletedHearth;
        private Transform nestingTree;

        public Transform EarlyHearth => earlyHearth;
        public Transform CompletedHearth => completedHearth;
        public Transform NestingTree => nestingTree;
        public bool IsAtCompletedHearth => lastUsedCompletedHearth == true;
        public bool UsesAuthoredPlacement => useAuthoredPlacement;

        /// <summary>
        /// Once set, Update and MoveBesideHearth do nothing, leaving the scene placement in place.
        /// </summary>
        public void KeepAuthoredPlacement()
        {
            useAuthoredPlacement = true;
        }

        /// <summary>
        /// Clearing the last choice makes the next Update place the basket again even if the hearth
        /// choice is the same.
        /// </summary>
        public void Configure(Transform early, Transform completed)
        {
            earlyHearth = early;
            completedHearth = completed;
            lastUsedCompletedHearth = null;
            RefreshPosition();
        }

        private void Awake()
        {
            RefreshPosition();
        }

        private void OnEnable()
        {
            RefreshPosition();
        }

        /// <summary>
        /// Moves the basket only when the hearth choice changes.
        /// </summary>
        private void Update()
        {
            if (useAuthoredPlacement) return;
            bool useCompleted = ShouldUseCompletedHearth();
            if (lastUsedCompletedHearth != useCompleted)
            {
                MoveBesideHearth(useCompleted);
            }
        }

        public void RefreshPosition()
        {
            MoveBesideHearth(ShouldUseCompletedHearth());
        }

        private static bool ShouldUseCompletedHearth()
        {
            return MissionTimelineController.IsComplete("haven-hearth-we-share") ||
                DradeRaSave.HasCanonicalActivity(19);
        }

        private void MoveBesideHearth(bool useCompleted)
        {
            if (useAuthoredPlacement) return;
            Transform anchor = useCompleted ? completedHearth : earlyHearth;
            // With no anchor the last choice stays as it was, so Update retries every frame until
            // the hearth exists.
            if (anchor == null) return;

            ResolveNestingTree();
            Vector3 position = PositionBehindHearth(anchor, useCompleted);
            // The height comes from the highest terrain under the point, or the hearth's own
            // height when no terrain covers it.
            position.y = HighestTerrainHeight(position, anchor.position.y);
            transform.position = position;
            lastUsedCompletedHearth = useCompleted;
        }

        /// <summary>
        /// Without the tree the fixed local offset is used; with it, the basket goes on the far
        /// side of the hearth from the tree. For a tree at the origin, a hearth at (10,0,0) and
        /// early clearance 2.4, outward is +X, side is -Z, and the result is (12.4, 0, -0.45).
        /// </summary>
        private Vector3 PositionBehindHearth(Transform anchor, bool useCompleted)
        {
            if (nestingTree == null)
            {
                Vector3 fallback = useCompleted ? completedHearthLocalOffset : earlyHearthLocalOffset;
                return anchor.TransformPoint(fallback);
            }

            Vector3 outward = anchor.position - nestingTree.position;
            outward.y = 0f;
            // If the tree and hearth stand less than 0.1 apart horizontally, the hearth's forward
            // is used instead.
            if (outward.sqrMagnitude < 0.01f) outward = anchor.forward;
            outward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            float clearance = useCompleted ? completedHearthClearance : earlyHearthClearance;
            return anchor.position + outward * clearance + side * 0.45f;
        }

        private void ResolveNestingTree()
        {
            // Caches the result once found; until then each move searches again by exact name,
            // which finds active objects only.
            if (nestingTree != null) return;
            GameObject tree = GameObject.Find("The Nesting Tree");
            if (tree != null) nestingTree = tree.transform;
        }

        private static float HighestTerrainHeight(Vector3 position, float fallback)
        {
            bool found = false;
            float height = fallback;
            // Only terrains whose XZ footprint contains the point are sampled; SampleHeight is
            // relative to the terrain, so its origin height is added.
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                if (terrain == null || terrain.terrainData == null) continue;
                Vector3 origin = terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                if (position.x < origin.x || position.x > origin.x + size.x ||
                    position.z < origin.z || position.z > origin.z + size.z)
                {
                    continue;
                }
                float sampled = terrain.SampleHeight(position) + origin.y;
                // The first covering terrain replaces the fallback even if it is lower; after
                // that, the highest terrain wins.
                if (!found || sampled > height)
                {
                    found = true;
                    height = sampled;
                }
            }
            return height;
        }
    }

    /// <summary>Displays the established Haven log only while the player carries it to the hearth.</summary>
    [DisallowMultipleComponent]
    public sealed class HavenCarriedWoodVisual : MonoBehaviour
    {
        [SerializeField] private GameObject visual;
        [SerializeField] private Vector3 carriedLocalPosition = new Vector3(.2f, 1.35f, -.55f);
        [SerializeField] private Vector3 carriedLocalEuler = new Vector3(8f, 82f, 12f);
        /// <summary>
        /// Limit on the largest world-space extent of the carried log.
        /// </summary>
        private const float MaximumCarriedSize = .75f;
        private Transform player;
        /// <summary>
        /// Cleared whenever carrying stops, so the pose and scale are reapplied on the next pickup.
        /// </summary>
        private bool carryPoseApplied;

        public bool HasVisual => visual != null;

        public void Configure(GameObject carriedVisual)
        {
            visual = carriedVisual;
            // Starts hidden until the save says the log is carried.
            if (visual != null) visual.SetActive(false);
        }

        private void Update()
        {
            if (visual == null) return;
            // The player lookup repeats every frame until a tagged object exists.
            if (player == null) player = GameObject.FindGameObjectWithTag("Player")?.transform;

            bool showCarried = DradeRaSave.IsHavenWoodCarried && player != null;
            // Also reapplies if something has moved the visual away from the player.
            if (showCarried && (!carryPoseApplied || visual.transform.parent != player))
            {
                ApplyCarryPose();
            }
            else if (!showCarried)
            {
                carryPoseApplied = false;
            }
            // When the carry ends the visual is only deactivated and stays parented under the
            // player.
            visual.SetActive(showCarried);
        }

        private void ApplyCarryPose()
        {
            // Passing false keeps local values, so the pose below is relative to the player.
            visual.transform.SetParent(player, false);
            visual.transform.localPosition = carriedLocalPosition;
            visual.transform.localRotation = Quaternion.Euler(carriedLocalEuler);
            float worldSize = CalculateWorldSize(visual);
            // Scales down only; a log measuring 1.5 m has its scale multiplied by 0.5, bringing it
            // to 0.75 m.
            if (worldSize > MaximumCarriedSize && worldSize > .001f)
            {
                visual.transform.localScale *= MaximumCarriedSize / worldSize;
            }
            // Measured again after any scaling, for the log line.
            float cappedSize = CalculateWorldSize(visual);
            carryPoseApplied = true;
            Debug.Log(string.Format("HAVEN_CARRIED_WOOD_VISUAL size={0:F3}m capped={1} localScale={2}.",
                cappedSize, cappedSize <= MaximumCarriedSize + .001f, visual.transform.localScale), this);
        }

        private static float CalculateWorldSize(GameObject target)
        {
            // Includes renderers on inactive children, and returns 0 when there are none.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return 0f;
            Bounds bounds = ExplicitWorldBounds(renderers[0]);
            for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(ExplicitWorldBounds(renderers[index]));
            // Size is the largest axis of the combined world box.
            return Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        }

        /// <summary>Rests a carried log visual's renderer bounds on a supplied support point.</summary>
        public static void SeatOnGround(GameObject visual, Vector3 point, Quaternion rotation)
        {
            // Keeps the visual's authored X and Z tilt but takes its yaw from the supplied
            // rotation.
            Vector3 authoredEuler = visual.transform.localEulerAngles;
            visual.transform.SetPositionAndRotation(point, rotation * Quaternion.Euler(authoredEuler.x, 0f, authoredEuler.z));
            float size = CalculateWorldSize(visual);
            // Caps the largest extent at 1.2 before seating.
            if (size > 1.2f) visual.transform.localScale *= 1.2f / size;
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;
            Bounds bounds = ExplicitWorldBounds(renderers[0]);
            for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(ExplicitWorldBounds(renderers[index]));
            // Lifts or lowers the visual so the bottom of its bounds sits 0.02 above the point;
            // with point.y 5 and bounds.min.y 4.7 it rises 0.32.
            visual.transform.position += Vector3.up * (point.y + 0.02f - bounds.min.y);
        }

        private static Bounds ExplicitWorldBounds(Renderer renderer)
        {
            // Transforms all eight corners of the local box into world space, giving an
            // axis-aligned box around the rotated and scaled mesh bounds based on the transform as
            // it is now.
            Bounds local = renderer.localBounds;
            Vector3 min = local.min, max = local.max;
            Vector3 first = renderer.transform.TransformPoint(new Vector3(min.x, min.y, min.z));
            Bounds bounds = new Bounds(first, Vector3.zero);
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(max.x, min.y, min.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(min.x, max.y, min.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(max.x, max.y, min.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(min.x, min.y, max.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(max.x, min.y, max.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(min.x, max.y, max.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(max.x, max.y, max.z)));
            return bounds;
        }
    }
}
