/*
 * Runs one dragonette through its whole life cycle. It starts lost near an egg, is befriended,
 * potters for a while and is then carried on the player. After a grounded dismount at its Domicile
 * it walks and climbs or flies into its niche, where it rests, roams, greets, follows as a
 * companion or performs activities. Update picks a single branch per frame from the current state,
 * and LateUpdate applies the carry pose and then snaps back any unexplained jump in resident
 * states. Other services reserve the dragonette through Try* methods that refuse by returning
 * false, and temporary assignments carry a token. Residence and a pending-welcome flag persist in
 * SyncedPlayerPrefs and are read in Start. Rigidbody gravity, the kinematic flag and carried
 * colliders are saved before being changed and restored afterwards.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DradeRa.CharacterReview;
using DradeRa.Community;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Runtime state machine for a shy dragonette: hidden/lost → recovered → carried
    /// → settled in its Domicile niche.
    /// </summary>
    [RequireComponent(typeof(DragonetteIdentity))]
    [RequireComponent(typeof(DragonetteHomeAssignment))]
    [RequireComponent(typeof(DragonetteInteractionVolume))]
    public sealed class DragonetteRecoveryController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Planar radius, combined with befriendHeightTolerance, inside which a lost dragonette
        /// begins recovery in Update. The HUD prompt appears 2 units further out, so the default of
        /// 2 shows the prompt from 4 units.
        /// </summary>
        [SuppressMessage("Style", "IDE0044:Add readonly modifier",
            Justification = "Assigned by Unity's serialisation system instead of C# initialisation.")]
        [Header("Recovery")]
        [SerializeField]
        [Min(0.5f)]
        private float befriendDistance = 2f;

        /// <summary>
        /// IsWithinBefriendRange requires both this vertical gap and the planar radius to pass, so
        /// a player standing on a ledge directly above is not in range.
        /// </summary>
        [SerializeField]
        [Min(0.5f)]
        [Tooltip("Maximum height difference between the player and a lost dragonette before recovery can begin.")]
        private float befriendHeightTolerance = 2.5f;

        /// <summary>
        /// Planar radius around the Domicile arrival point that the player must reach to trigger
        /// the carried welcome and the Gale nest delivery. The dragonette itself is allowed 1.5
        /// units more for the nest check.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float arrivalDistance = 4.5f;

        /// <summary>
        /// Random.Range bounds, in seconds, for how long after BeginRecovery the dragonette potters
        /// before it can board. With the defaults, boarding opens between 10 and 12 seconds after
        /// befriending.
        /// </summary>
        [Header("Rescue Carry")]
        [SerializeField] private Vector2 preBoardDurationRange = new(10f, 12f);

        /// <summary>
        /// If the player's planar distance from the recovery site exceeds this value, pottering
        /// stops and the dragonette walks back to the site. The trust-building HUD prompt stays
        /// visible up to this distance plus 1.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float preBoardStayNearbyDistance = 7f;

        /// <summary>
        /// Planar distance to the player that is also required once boardingReadyAt has passed;
        /// both conditions are needed before BeginCarry runs.
        /// </summary>
        [SerializeField]
        [Min(0.5f)]
        private float boardingDistance = 3f;

        /// <summary>
        /// Radius of the random circle around the recovery site from which pottering targets are
        /// drawn.
        /// </summary>
        [SerializeField]
        [Min(0.25f)]
        private float preBoardPotterRadius = 1.8f;

        /// <summary>
        /// Used directly as a player-local carry position only when no named anchor bone is found.
        /// Otherwise it is converted once into that bone's local space in
        /// ResolveAnimatedCarryAnchor.
        /// </summary>
        [SerializeField]
        [Tooltip("Player-local fallback position: beneath the neck and just ahead of the front feet.")]
        private Vector3 carryLocalOffset = new(0f, -0.34f, 0.62f);

        /// <summary>
        /// Always applied relative to the player's rotation, even when the position follows an
        /// anchor bone.
        /// </summary>
        [SerializeField]
        private Vector3 carryLocalEuler = Vector3.zero;

        /// <summary>
        /// Arrival tolerance for the niche (full 3D distance) and for the grounded arrival point
        /// (planar). It also sets the elevated-home tolerance as max(1.5, 4 × value); the default
        /// 0.45 gives 1.8.
        /// </summary>
        [Header("Home Arrival")]
        [SerializeField]
        [Min(0.1f)]
        private float settleDistance = 0.45f;

        /// <summary>
        /// Base speed for returning home and for rescue movement. Pottering uses 0.55× and
        /// assignments use 1.25×. It is also a floor in the continuity allowance.
        /// MoveResidentTowards replaces any passed speed with a child motion profile's walk speed
        /// when one exists.
        /// </summary>
        [SerializeField]
        [Min(0.2f)]
        private float returnHomeSpeed = 1.15f;

        /// <summary>
        /// Used as the largest rise accepted per locomotion step, as the support-rise limit when
        /// projecting the arrival point, as the largest height difference for roam targets, and as
        /// the rise limit in the welcome approach scan.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Largest ground-height change ordinary resident locomotion may cross in one step.")]
        private float maximumGroundedStepHeight = 0.55f;

        /// <summary>
        /// Vertical units per second at which a walking resident's y approaches the projected
        /// ground height. It uses raw Time.deltaTime rather than the capped simulation step.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Maximum vertical correction speed during ordinary grounded resident locomotion.")]
        private float maximumGroundCorrectionSpeed = 1.5f;

        /// <summary>
        /// Floor of the per-frame displacement that EnforceResidentMovementContinuity accepts in
        /// guarded resident states; anything larger is reverted.
        /// </summary>
        [SerializeField]
        [Min(0.25f)]
        [Tooltip("Largest unexplained one-frame displacement allowed during ordinary resident life. Larger discontinuities are rejected unless an explicit tree traversal, carry, or follower recovery owns the move.")]
        private float maximumResidentFrameDisplacement = 0.75f;

        /// <summary>
        /// Random.Range bounds, in seconds, for each resting period before the next roam attempt.
        /// </summary>
        [Header("Resident Life")]
        [SerializeField] private Vector2 restDurationRange = new(4f, 9f);

        /// <summary>
        /// Roaming ends at the target or when this randomly chosen duration expires, whichever
        /// comes first.
        /// </summary>
        [SerializeField] private Vector2 roamDurationRange = new(3f, 7f);

        /// <summary>
        /// Planar distance between the player and the Domicile transform that lets a resting or
        /// roaming resident try to claim a greeting slot. The greeting ends beyond this distance
        /// plus 1.5.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float greetingDistance = 6f;

        /// <summary>
        /// Distance from the player at which a greeting dragonette aims to stand, before clamping
        /// to its roam zone.
        /// </summary>
        [SerializeField]
        [Min(0.5f)]
        private float greetingStopDistance = 1.8f;

        /// <summary>
        /// Full 3D distance within which a dragonette walking home can be re-selected through
        /// CanRejoinReturningParty.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float inviteDistance = 3f;

        /// <summary>
        /// ConfigureProgressionGate clamps this to -1..6. Zero selects the Gale-only paths (nest
        /// delivery, feed count, mission completion). Positive values pick the story gate and the
        /// arrival feed check. It is also part of PendingWelcomeKey and the tie-breaker in greeting
        /// order.
        /// </summary>
        [Header("Authored Recovery Progression")]
        [SerializeField]
        [Tooltip("Zero is Gale. Positive values are the distance-authored rescue order. -1 keeps legacy/test objects unrestricted.")]
        private int recoveryOrder = -1;

        /// <summary>
        /// Largest drop accepted per locomotion step and per sample in the welcome approach scan.
        /// It is separate from the rise limit, so a resident may step down further than it may step
        /// up.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        private float maximumResidentStepDown = 1.25f;

        /// <summary>
        /// Serialized so the current phase shows in the inspector. Most changes go through
        /// EnterState. StartHomeReturn and BeginCarriedWelcome assign it directly, which keeps
        /// stateTimer and leaves gravity ownership to the UpdateResidentGravity call at the start
        /// of the next Update.
        /// </summary>
        [Header("Runtime State")]
        [SerializeField] private DragonetteRecoveryState state;

        // Written exclusively through ConfigureProgressionGate for the distance-authored rescue sequence.
#pragma warning disable S4487
        [SerializeField] private GaleRecoveryRequirement galeRequirement;
#pragma warning restore S4487

        /// <summary>
        /// Cap on residents in ResidentGreeting among the eligible candidates that share this
        /// controller's player.
        /// </summary>
        public const int MaximumConcurrentGreetings = 2;
        /// <summary>
        /// Seconds between the starts of greeting waves, tracked in the static s_nextGreetingWaveAt
        /// so every controller shares it.
        /// </summary>
        private const float GreetingWaveCooldown = 18f;
        /// <summary>
        /// World-space height below which TryProjectToGround rejects every hit. When no
        /// LocalWaterSurface exists, it is also the only water test.
        /// </summary>
        private const float MinimumDryGroundY = 10.45f;
        /// <summary>
        /// A ground point higher than a water surface by more than this margin is treated as dry
        /// and is not probed against that surface's collider.
        /// </summary>
        private const float DryGroundWaterClearance = 0.18f;
        /// <summary>
        /// Ground whose normal tilts more than this many degrees from up is rejected as support.
        /// </summary>
        private const float MaximumResidentGroundSlope = 34f;
        /// <summary>
        /// Number of random samples BeginRoaming tries before giving up and resting again.
        /// </summary>
        private const int RoamTargetAttempts = 16;
        /// <summary>
        /// During the carry, the player must be within this height of the projected ground for the
        /// arrival zone to count.
        /// </summary>
        private const float MaximumCarriedArrivalHeight = 3.5f;
        /// <summary>
        /// Caps the delta time used for movement, timers and traversal. A 0.5 s hitch therefore
        /// advances these by at most 0.1 s.
        /// </summary>
        private const float MaximumResidentSimulationStep = 0.1f;
        /// <summary>
        /// Static, so one value is shared by all controllers: the earliest time a new greeting wave
        /// may begin.
        /// </summary>
        private static float s_nextGreetingWaveAt;

        private DragonetteIdentity identity;
        private DragonetteHomeAssignment assignment;
        private FollowMyLeader follower;
        private Transform player;
        private Rigidbody body;
        private Animator animator;
        private GUIStyle promptStyle;
        /// <summary>
        /// Countdown set by EnterState, clamped to zero or more. Only UpdateResidentLife decrements
        /// it, using the capped step.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Per-dragonette time before which it may not start another greeting; set for 12–22 s when
        /// a greeting ends.
        /// </summary>
        private float greetingCooldownUntil;
        private Vector3 roamTarget;
        /// <summary>
        /// Valid only while hasActiveAssignment is true; CompleteAssignment resets it to default.
        /// </summary>
        private DragonetteActivityAssignment activeAssignment;
        private bool hasActiveAssignment;
        /// <summary>
        /// True during the second leg, when an assignment that asks for a return home walks back to
        /// the niche after arriving.
        /// </summary>
        private bool returningFromAssignment;
        /// <summary>
        /// Incremented for each new assignment and wrapped from int.MaxValue back to 1, so 0 is
        /// never issued. ActiveAssignmentToken reports 0 when nothing is active.
        /// </summary>
        private int activeAssignmentToken;
        private float assignmentStartedAt;
        /// <summary>
        /// Stuck detection compares the time since the last meaningful distance improvement against
        /// the assignment's StuckSeconds.
        /// </summary>
        private float assignmentLastProgressAt;
        private float assignmentBestDistance;
        /// <summary>
        /// Set when Arrived is reported ahead of completion. CompleteAssignment then skips the
        /// callback, so the owner hears one result per assignment.
        /// </summary>
        private bool assignmentCompletionReported;
        /// <summary>
        /// The object that owns the current ResidentActivity. Hold, Move, furniture and End calls
        /// from any other owner are refused.
        /// </summary>
        private UnityEngine.Object residentActivityOwner;
        /// <summary>
        /// Position where recovery began. It is the centre for pottering and the point the player
        /// must stay near.
        /// </summary>
        private Vector3 recoverySite;
        private Vector3 preBoardTarget;
        /// <summary>
        /// Time after which boarding is allowed. The HUD countdown is derived from it.
        /// </summary>
        private float boardingReadyAt;
        private float nextPreBoardTargetAt;
        private bool carriedByPlayer;
        private bool bodyWasKinematic;
        /// <summary>
        /// Parallel to carryColliderStates: each index holds a collider and its enabled state
        /// before the carry, so EndCarry can restore each one.
        /// </summary>
        private Collider[] carryColliders = Array.Empty<Collider>();
        private bool[] carryColliderStates = Array.Empty<bool>();
        /// <summary>
        /// Player bone the carry pose follows; null means the pose uses the player transform
        /// directly.
        /// </summary>
        private Transform carryAnchorBone;
        private Vector3 carryBoneLocalPosition;
        private DragonetteStageResolver stageResolver;
        /// <summary>
        /// Captured once in Awake, so water surfaces enabled or spawned later are not consulted by
        /// IsCoveredByWater.
        /// </summary>
        private LocalWaterSurface[] localWaterSurfaces = Array.Empty<LocalWaterSurface>();
        /// <summary>
        /// The tree traversal follows a quadratic Bezier from start through control to end; elapsed
        /// and duration drive the curve parameter.
        /// </summary>
        private TreeTraversalMode treeTraversalMode;
        private Vector3 treeTraversalStart;
        private Vector3 treeTraversalControl;
        private Vector3 treeTraversalEnd;
        private float treeTraversalElapsed;
        private float treeTraversalDuration;
        /// <summary>
        /// These three flags are stored when the traversal starts and acted upon only when it
        /// completes.
        /// </summary>
        private bool treeTraversalSettleAtHome;
        private bool treeTraversalSaveResidence;
        private bool treeTraversalEnableFollow;
        /// <summary>
        /// Kinematic state saved before the traversal forces the body kinematic; it is restored on
        /// completion or cancel.
        /// </summary>
        private bool treeTraversalBodyWasKinematic;
        /// <summary>
        /// Last accepted position for the LateUpdate continuity check. Authorised teleports
        /// overwrite it through AcceptCurrentPositionAsAuthorizedRelocation.
        /// </summary>
        private Vector3 residentContinuityPosition;
        private bool hasResidentContinuityPosition;
        /// <summary>
        /// Set while this controller has switched Rigidbody gravity off. previousResidentGravity
        /// holds the value to put back.
        /// </summary>
        private bool ownsResidentGravity;
        private bool previousResidentGravity;
        /// <summary>
        /// Clamped to 0.5–2 by MoveWithinResidentActivity. Values above 1.2 count as running.
        /// </summary>
        private float residentActivitySpeedScale = 1f;
        /// <summary>
        /// Furniture slot the resident is resting in or walking to. Non-null blocks rejoining the
        /// party and routes invitations through a furniture exit.
        /// </summary>
        private HavenActivitySlot currentFurnitureSlot;
        /// <summary>
        /// Approach anchor recorded when furniture rest begins; the exit walk returns here.
        /// </summary>
        private Vector3 furnitureExitPosition;
        private bool exitingFurniture;
        private bool hasFurnitureRoute;
        /// <summary>
        /// Set only by TryBeginJourneyActivity, so EndJourneyActivity can tell journey activities
        /// apart from ordinary resident ones.
        /// </summary>
        private UnityEngine.Object journeyActivityOwner;
        /// <summary>
        /// Routing state passed by reference to HavenFurnitureObstacle.RouteResident. It is reset
        /// whenever the requested destination moves more than 0.5 units.
        /// </summary>
        private HavenFurnitureObstacle routedFurniture;
        private int furnitureRouteSide;
        /// <summary>
        /// Side and destination memory for HavenHouseholdMealService routing, reset under the same
        /// destination-change rule.
        /// </summary>
        private int diningRouteSide;
        private Vector3 diningRouteDestination;
        /// <summary>
        /// Origin pose saved by TryBeginActivityTravel and restored by ReturnFromActivityTravel for
        /// the same owner.
        /// </summary>
        private UnityEngine.Object activityTravelOwner;
        private Vector3 activityTravelOrigin;
        private Quaternion activityTravelRotation;

        /// <summary>
        /// None means no traversal. Climb is used for stages below Hatchling and Flight for
        /// Hatchling and later.
        /// </summary>
        private enum TreeTraversalMode
        {
            None = 0,
            Climb = 1,
            Flight = 2
        }

        /// <summary>
        /// Keyed by recoveryOrder. It is set when the carried welcome begins and deleted when
        /// residence is saved or cleared.
        /// </summary>
        private string PendingWelcomeKey =>
            DradeRaSave.Key($"DradeRa.Dragonette.PendingWelcome.{recoveryOrder}");

        /// <summary>
        /// Keyed by niche index, with -1 when no home assignment component exists. A value of 1
        /// stored here means the dragonette lives in that niche.
        /// </summary>
        private string SaveKey => DradeRaSave.DragonetteResidentKeyPrefix
            + (assignment == null ? -1 : assignment.NicheIndex);

        public DragonetteRecoveryState State => state;
        public DragonetteIdentity Identity => identity;
        public DragonetteHomeAssignment Assignment => assignment;
        /// <summary>
        /// Covers both the rescue phase and the resident companion state.
        /// </summary>
        public bool IsFollowingPlayer => state is DragonetteRecoveryState.Following
            or DragonetteRecoveryState.ResidentFollowing;
        public bool IsResidentAtHaven => IsResidentState(state);
        public int RecoveryOrder => recoveryOrder;
        /// <summary>
        /// Lets a dragonette that is walking home after being dismissed be selected again, but only
        /// if it already has a saved residence, is idle in every other respect, and is within
        /// inviteDistance of the player in 3D.
        /// </summary>
        public bool CanRejoinReturningParty =>
            state == DragonetteRecoveryState.ReturningHome
            && HasSavedResidence
            && player != null
            && !carriedByPlayer
            && !hasActiveAssignment
            && !IsPerformingResidentActivity
            && !IsTreeTraversalActive
            && currentFurnitureSlot == null
            && Vector3.Distance(transform.position, player.position) <= inviteDistance;

        /// <summary>
        /// Reads the persistent flag on every access rather than caching it.
        /// </summary>
        public bool HasSavedResidence => SyncedPlayerPrefs.GetInt(SaveKey, 0) == 1;

        public GaleRecoveryRequirement GaleRequirement => galeRequirement;
        public bool HasActiveAssignment => hasActiveAssignment;
        public bool IsCarriedByPlayer => carriedByPlayer;
        /// <summary>
        /// Body contact is withheld while carried, while traversing the tree and while perched
        /// above the arrival point at home.
        /// </summary>
        public bool AllowsBodyContact => !carriedByPlayer && !IsTreeTraversalActive && !IsElevatedAtHome();
        /// <summary>
        /// Requires both the activity state and a live owner. If the owner object is destroyed,
        /// this turns false and Update returns the resident to resting.
        /// </summary>
        public bool IsPerformingResidentActivity => state == DragonetteRecoveryState.ResidentActivity
            && residentActivityOwner != null;
        /// <summary>
        /// Returns 0 when idle, which no issued token ever equals.
        /// </summary>
        public int ActiveAssignmentToken => hasActiveAssignment ? activeAssignmentToken : 0;
        public bool IsTreeTraversalActive => treeTraversalMode != TreeTraversalMode.None;
        public bool IsTreeFlightTraversal => treeTraversalMode == TreeTraversalMode.Flight;
        public bool IsTreeClimbTraversal => treeTraversalMode == TreeTraversalMode.Climb;

        /// <summary>
        /// True when a resident at home is free to start an activity. No activity is
        /// selected here.
        /// </summary>
        public bool CanStartAutonomousActivity => IsResidentState(state)
            && !IsFollowingPlayer
            && !hasActiveAssignment
            && !IsPerformingResidentActivity
            && !IsTreeTraversalActive
            && !IsElevatedAtHome();

        /// <summary>
        /// Null before any assignment and again once a new one starts. CompleteAssignment sets it
        /// before invoking the callback.
        /// </summary>
        public DragonetteAssignmentResult? LastAssignmentResult { get; private set; }

        /// <summary>
        /// Relies on enum ordering: every stage declared at or after Hatchling flies and earlier
        /// stages climb.
        /// </summary>
        public static bool UsesFlightForTreeTraversal(DragonetteDevelopmentStage stage)
        {
            return stage >= DragonetteDevelopmentStage.Hatchling;
        }

        /// <summary>
        /// Out-of-range orders are clamped, so 9 becomes 6 and -5 becomes -1. Orders 0 and -1
        /// always store GaleRecoveryRequirement.None whatever requirement is passed.
        /// </summary>
        public void ConfigureProgressionGate(int newRecoveryOrder, GaleRecoveryRequirement requirement)
        {
            recoveryOrder = Mathf.Clamp(newRecoveryOrder, -1, 6);
            galeRequirement = recoveryOrder <= 0 ? GaleRecoveryRequirement.None : requirement;
        }

        public bool TrySelectFromHud()
        {
            return TrySelectFromHudWithSource("companion-selection");
        }

        /// <summary>
        /// Acts as a toggle. A companion is sent home, while a resident or an eligible returning
        /// dragonette is invited. Refused when the dragonette is neither a resident nor able to
        /// rejoin, when there is no player, or while it is carried.
        /// </summary>
        public bool TrySelectFromHudWithSource(string selectionSource)
        {
            if ((!IsResidentState(state) && !CanRejoinReturningParty) || player == null || carriedByPlayer)
            {
                return false;
            }

            // When a journey party exists and no story is active, selection is handed over
            // entirely to the party controller and this method returns its answer.
            HavenJourneyPartyController activeJourneyParty = HavenJourneyPartyController.Active;
            if (activeJourneyParty != null
                && !HavenJourneyPartyController.HasActiveStory())
            {
                return activeJourneyParty.TrySelectWithSource(this, selectionSource);
            }

            // Outside a journey party, selecting the current companion dismisses it to its niche.
            if (state == DragonetteRecoveryState.ResidentFollowing)
            {
                BeginHomeReturn();
            }
            else
            {
                // A manual invitation sends every other resident companion home first.
                BeginInvitedFollow();
            }

            return true;
        }

        /// <summary>
        /// Temporary NPC-service hook. The supplied callback fires only when this resident
        /// reaches its current target. Other outcomes deliberately stay silent so the
        /// owning service can clean up without reporting a false arrival.
        /// </summary>
        public bool TryBeginResidentErrand(Transform target, Action onArrival)
        {
            // Wraps the errand as an ordinary temporary assignment and discards the token. The
            // callback filters results so only Arrived reaches onArrival; every other outcome is
            // dropped.
            return TryBeginTemporaryAssignment(new DragonetteActivityAssignment(
                this,
                target,
                result =>
                {
                    if (result == DragonetteAssignmentResult.Arrived)
                    {
                        onArrival?.Invoke();
                    }
                },
                0.8f,
                30f,
                5f,
                0.15f,
                true,
                70), out _);
        }

        /// <summary>
        /// Starts a reversible property-service trip. The returned token identifies this
        /// assignment, which prevents an older owner from revoking a newer assignment.
        /// </summary>
        public bool TryBeginTemporaryAssignment(
            DragonetteActivityAssignment request,
            out int token)
        {
            // On any refusal the token stays 0, which cancellation never matches.
            token = 0;
            // Only a resident that is resting, roaming or greeting can take an assignment.
            // Following, activity, rescue, returning and lost states are refused, as are requests
            // without a target or owner.
            if (request.Target == null || request.Owner == null || !IsResidentState(state)
                || state == DragonetteRecoveryState.ResidentFollowing
                || state == DragonetteRecoveryState.ResidentActivity)
            {
                return false;
            }

            // Preemption is strictly by priority: an equal priority is refused. A higher one
            // finishes the old assignment as Superseded, invoking its callback, before the new
            // request is stored.
            if (hasActiveAssignment)
            {
                if (request.Priority <= activeAssignment.Priority)
                {
                    return false;
                }

                CompleteAssignment(DragonetteAssignmentResult.Superseded, true);
            }

            activeAssignment = request;
            hasActiveAssignment = true;
            returningFromAssignment = false;
            // Wrap example: after token int.MaxValue the next issued token is 1 rather than
            // overflowing to a negative value.
            activeAssignmentToken = activeAssignmentToken == int.MaxValue
                ? 1
                : activeAssignmentToken + 1;
            assignmentStartedAt = Time.time;
            assignmentLastProgressAt = Time.time;
            // Stuck detection starts from the current planar distance to the target; the deadline
            // is counted from now.
            assignmentBestDistance = PlanarDistance(transform.position, request.Target.position);
            assignmentCompletionReported = false;
            LastAssignmentResult = null;
            token = activeAssignmentToken;
            return true;
        }

        /// <summary>
        /// Reserves a dragonette for a mission-provided activity. Active companions first
        /// stop following so the follower cannot keep moving them during the activity.
        /// </summary>
        [SuppressMessage(
            "Maintainability",
            "S1067:Expressions should not be too complex",
            Justification = "The guard set records every safe precondition for interrupting companion travel.")]
        public bool TryBeginMissionAssignmentFromCurrentState(
            DragonetteActivityAssignment request,
            out int token)
        {
            // A companion is first stopped and placed in ResidentResting with a zero timer so that
            // TryBeginTemporaryAssignment's state checks pass. If that call still refuses, the
            // dragonette stays resting rather than resuming following.
            if (state == DragonetteRecoveryState.ResidentFollowing)
            {
                if (follower != null)
                {
                    follower.StopFollowing(transform.position);
                    follower.enabled = false;
                }

                StopBody();
                SetAnimation(false);
                EnterState(DragonetteRecoveryState.ResidentResting, 0f);
                Debug.Log(
                    "DRAGONETTE_RECOVERY "
                    + $"'{identity?.DisplayName ?? name}' paused companion travel for a mission activity.",
                    this);
            }

            return TryBeginTemporaryAssignment(request, out token);
        }

        /// <summary>
        /// Only the rotation snaps to the anchor; the position is left for the owner to drive with
        /// MoveWithinResidentActivity. Assignments, companions and existing activities block a new
        /// activity.
        /// </summary>
        public bool TryBeginResidentActivity(UnityEngine.Object owner, Transform activityAnchor)
        {
            if (owner == null || activityAnchor == null || hasActiveAssignment
                || !IsResidentState(state) || state == DragonetteRecoveryState.ResidentFollowing
                || state == DragonetteRecoveryState.ResidentActivity)
            {
                return false;
            }

            residentActivityOwner = owner;
            transform.rotation = activityAnchor.rotation;
            StopBody();
            SetAnimation(false);
            EnterState(DragonetteRecoveryState.ResidentActivity);
            return true;
        }

        /// <summary>
        /// True only while an activity is moving the resident with a speed scale above 1.2, for
        /// example 1.5.
        /// </summary>
        public bool IsRunningResidentActivity => IsPerformingResidentActivity
            && residentActivitySpeedScale > 1.2f;

        /// <summary>
        /// Exposes the same ground filtering used for locomotion, with no limit on how high the
        /// support may rise.
        /// </summary>
        public bool TryGetActivityGround(Vector3 point, out Vector3 ground)
        {
            return TryProjectToGround(point, out ground);
        }

        /// <summary>Projects to ground, ignoring supports that rise more than the given height.</summary>
        public bool TryGetActivityGround(
            Vector3 point,
            out Vector3 ground,
            float maximumSupportRise)
        {
            return TryProjectToGround(point, out ground, maximumSupportRise);
        }

        /// <summary>
        /// Resets the speed scale and turns toward lookAt at a slerp rate of 4 per second. Look
        /// targets within about 0.1 units in the horizontal plane are ignored to avoid spinning on
        /// the spot.
        /// </summary>
        public bool HoldWithinResidentActivity(UnityEngine.Object owner, Vector3 lookAt)
        {
            if (!IsPerformingResidentActivity || residentActivityOwner != owner || hasActiveAssignment)
            {
                return false;
            }

            residentActivitySpeedScale = 1f;
            StopBody();
            SetAnimation(false);
            Vector3 toLookAt = Vector3.ProjectOnPlane(lookAt - transform.position, Vector3.up);
            if (toLookAt.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.Slerp(
                    transform.rotation,
                    Quaternion.LookRotation(toLookAt),
                    4f * Time.deltaTime);
            }
            return true;
        }

        /// <summary>
        /// speedScale is clamped, so 3 becomes 2 and 0.2 becomes 0.5. MoveResidentTowards then
        /// applies the scale to identity.ResidentMoveSpeed, or to a child motion profile's walk
        /// speed if one is present.
        /// </summary>
        public bool MoveWithinResidentActivity(
            UnityEngine.Object owner,
            Vector3 target,
            float speedScale = 1f)
        {
            if (!IsPerformingResidentActivity || residentActivityOwner != owner || hasActiveAssignment)
            {
                return false;
            }

            residentActivitySpeedScale = Mathf.Clamp(speedScale, 0.5f, 2f);
            MoveResidentTowards(target, identity.ResidentMoveSpeed);
            return true;
        }

        public HavenActivitySlot CurrentFurnitureSlot => currentFurnitureSlot;
        public bool IsExitingFurniture => exitingFurniture;

        /// <summary>
        /// Only the activity owner can start furniture rest, and only within 0.8 units (3D) of the
        /// slot's approach anchor. That anchor becomes the exit position.
        /// </summary>
        public bool BeginFurnitureRest(UnityEngine.Object owner, HavenActivitySlot slot)
        {
            if (residentActivityOwner != owner || !IsPerformingResidentActivity || slot == null
                || !slot.HasFurnitureApproach || Vector3.Distance(transform.position, slot.ApproachAnchor.position)
                > 0.8f)
            {
                return false;
            }

            currentFurnitureSlot = slot;
            hasFurnitureRoute = true;
            furnitureExitPosition = slot.ApproachAnchor.position;
            exitingFurniture = false;
            return true;
        }

        /// <summary>
        /// Owners call this every frame. It walks to the slot anchor and returns true once the
        /// position is within 0.03 units and the rotation within 2 degrees of the anchor.
        /// </summary>
        public bool SettleIntoFurniture(UnityEngine.Object owner)
        {
            if (residentActivityOwner != owner || !IsPerformingResidentActivity
                || currentFurnitureSlot == null)
            {
                return false;
            }

            if (!MoveAlongFurnitureRoute(currentFurnitureSlot.Anchor.position))
            {
                return false;
            }

            // Rotation starts only after the walk reports arrival, turning at up to 180 degrees
            // per second.
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation,
                currentFurnitureSlot.Anchor.rotation,
                180f * Time.deltaTime);
            return Quaternion.Angle(
                transform.rotation,
                currentFurnitureSlot.Anchor.rotation) < 2f;
        }

        /// <summary>
        /// Moves straight toward the destination, skipping ground projection, step limits and
        /// furniture routing; only CharacterCollisionPolicy.ResolveStep adjusts the step. Speed is
        /// capped at 1 unit per second. With ResidentMoveSpeed 1.4 and a 0.02 s frame, the
        /// dragonette moves 0.02 units.
        /// </summary>
        private bool MoveAlongFurnitureRoute(Vector3 destination)
        {
            Vector3 delta = destination - transform.position;
            // 0.0009 is 0.03 squared, so arrival means within 3 centimetres in 3D.
            if (delta.sqrMagnitude < 0.0009f)
            {
                StopBody();
                SetAnimation(false);
                return true;
            }

            transform.position = CharacterCollisionPolicy.ResolveStep(
                transform,
                transform.position,
                Vector3.MoveTowards(
                    transform.position,
                    destination,
                    Mathf.Min(
                        1f,
                        identity.ResidentMoveSpeed)
                    * Mathf.Min(Time.deltaTime, MaximumResidentSimulationStep)));
            Vector3 faceDirection = Vector3.ProjectOnPlane(delta, Vector3.up);
            if (faceDirection.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    Quaternion.LookRotation(faceDirection),
                    180f * Time.deltaTime);
            }
            // Velocity is cleared every frame because this path moves the transform directly.
            StopBody();
            SetAnimation(true);
            return false;
        }

        /// <summary>
        /// Returns true while a furniture exit owns the frame, which stops Update from running any
        /// later branch. An exit begins when a route exists but the slot, the activity or its owner
        /// has gone.
        /// </summary>
        private bool UpdateFurnitureExit()
        {
            if (hasFurnitureRoute
                && (currentFurnitureSlot == null || !IsPerformingResidentActivity
                    || residentActivityOwner == null))
            {
                exitingFurniture = true;
            }

            if (!exitingFurniture)
            {
                return false;
            }

            // The follower is paused during the walk out. Once the exit finishes, the resident
            // branch of Update re-enables following for a ResidentFollowing companion.
            if (follower != null && follower.enabled)
            {
                follower.StopFollowing(transform.position);
                follower.enabled = false;
            }

            // The slot and route are cleared only after the approach anchor is actually reached.
            if (MoveAlongFurnitureRoute(furnitureExitPosition))
            {
                currentFurnitureSlot = null;
                hasFurnitureRoute = false;
                exitingFurniture = false;
            }
            return true;
        }

        /// <summary>
        /// Only the owning object can end the activity. Travel started by that owner is undone
        /// first, so the resident is back at its origin before furniture exit and resting begin.
        /// </summary>
        public bool EndResidentActivity(UnityEngine.Object owner)
        {
            if (state != DragonetteRecoveryState.ResidentActivity || residentActivityOwner != owner)
            {
                return false;
            }

            if (activityTravelOwner == owner)
            {
                ReturnFromActivityTravel(owner);
            }
            // If the resident was on furniture, it will walk back to the approach anchor on the
            // following frames.
            exitingFurniture = hasFurnitureRoute;
            residentActivityOwner = null;
            journeyActivityOwner = null;
            EnterState(
                DragonetteRecoveryState.ResidentResting,
                UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
            return true;
        }

        /// <summary>
        /// A stale or zero token returns false without touching the current assignment. The reason
        /// maps to Superseded or otherwise to Cancelled, and resident life resumes.
        /// </summary>
        public bool CancelTemporaryAssignment(
            int token,
            DragonetteAssignmentCancelReason reason = DragonetteAssignmentCancelReason.Requested)
        {
            if (!hasActiveAssignment || token != activeAssignmentToken)
            {
                return false;
            }

            CompleteAssignment(
                MapCancellationResult(reason),
                true);
            return true;
        }

        /// <summary>
        /// Interrupts the current temporary assignment regardless of its token and
        /// resumes resident life.
        /// </summary>
        public bool InterruptTemporaryAssignment(DragonetteAssignmentCancelReason reason)
        {
            if (!hasActiveAssignment)
            {
                return false;
            }

            // Same completion as token cancellation, but any active assignment is ended whoever
            // owns it.
            CompleteAssignment(
                MapCancellationResult(reason),
                true);
            return true;
        }

        /// <summary>
        /// Caches sibling components. FollowMyLeader, Rigidbody, Animator and the stage resolver
        /// are optional, and every use of them is null-checked.
        /// </summary>
        private void Awake()
        {
            identity = GetComponent<DragonetteIdentity>();
            assignment = GetComponent<DragonetteHomeAssignment>();
            follower = GetComponent<FollowMyLeader>();
            body = GetComponent<Rigidbody>();
            animator = GetComponent<Animator>();
            stageResolver = GetComponent<DragonetteStageResolver>();
            // Water surfaces are gathered once here; inactive objects are excluded.
            localWaterSurfaces = UnityEngine.Object.FindObjectsByType<LocalWaterSurface>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);

            if (follower == null)
            {
                Debug.LogWarning(
                    $"{name} cannot follow because {nameof(FollowMyLeader)} is missing.",
                    this);
            }
            else
            {
                // Following is started explicitly by this controller, never by automatic attachment.
                follower.automaticAttachmentEnabled = false;
            }
            // Seeds the continuity baseline so the first LateUpdate does not treat the spawn
            // position as a jump.
            AcceptCurrentPositionAsAuthorizedRelocation();
        }

        /// <summary>
        /// Runs after every Awake, so the player lookup and the saved flags decide the starting
        /// phase.
        /// </summary>
        private void Start()
        {
            FindPlayer();

            // Saved residence has priority over the mutually exclusive pending-welcome flag.
            if (SyncedPlayerPrefs.GetInt(SaveKey, 0) == 1)
            {
                // A saved resident is placed straight into its niche without being saved again.
                RestoreResident();
            }
            else if (SyncedPlayerPrefs.GetInt(PendingWelcomeKey, 0) == 1
                     && assignment != null
                     && assignment.Domicile != null
                     && assignment.Domicile.ArrivalPoint != null
                     && assignment.Niche != null)
            {
                // A welcome that was in progress when the game was left resumes here: the
                // dragonette snaps to the grounded arrival point and walks in from ReturningHome.
                Vector3 arrivalPosition = ResolveGroundedArrival(assignment.Domicile.ArrivalPoint.position);
                if (follower != null)
                {
                    follower.StopFollowing(arrivalPosition);
                    follower.enabled = false;
                }

                transform.position = arrivalPosition;
                if (body != null)
                {
                    body.position = arrivalPosition;
                }

                // The snap is authorised so the continuity check keeps the new position.
                AcceptCurrentPositionAsAuthorizedRelocation();
                EnterState(DragonetteRecoveryState.ReturningHome);
            }
            else
            {
                // Neither flag is set, so the dragonette waits in the world to be found.
                EnterState(DragonetteRecoveryState.Lost);
            }
        }

        /// <summary>
        /// Re-seeds the baseline, so a dragonette moved while disabled is not pulled back when
        /// re-enabled.
        /// </summary>
        private void OnEnable()
        {
            AcceptCurrentPositionAsAuthorizedRelocation();
        }

        /// <summary>
        /// The branches are in priority order and exactly one runs per frame: lost, rescue,
        /// carried, furniture exit, tree traversal, walking home, then resident life. A carried
        /// dragonette in any state skips all later branches.
        /// </summary>
        private void Update()
        {
            // Runs before state handling so gravity ownership matches any state change from the
            // previous frame.
            UpdateResidentGravity();
            if (player == null)
            {
                FindPlayer();
            }

            if (state == DragonetteRecoveryState.Lost)
            {
                // IsClosestRecoverableDragonette makes sure that, among several lost dragonettes
                // in range, only the nearest recoverable one begins recovery.
                if (player != null
                    && IsWithinBefriendRange(player.position, befriendDistance)
                    && CanBeginAuthoredRecovery()
                    && IsClosestRecoverableDragonette())
                {
                    BeginRecovery(player);
                }
            }
            else if (state == DragonetteRecoveryState.Following)
            {
                UpdateRescueCarrySequence();
            }
            else if (carriedByPlayer)
            {
                // The carry pose is applied in LateUpdate.
            }
            else if (UpdateFurnitureExit())
            {
            }
            else if (IsTreeTraversalActive)
            {
                UpdateTreeTraversal();
            }
            else if (state == DragonetteRecoveryState.ReturningHome)
            {
                UpdateReturnHome();
            }
            else if (IsResidentState(state))
            {
                if (state == DragonetteRecoveryState.ResidentFollowing && follower != null
                    && (!follower.enabled || !follower.attached))
                {
                    // Keep an accepted companion following even if its follower was detached.
                    EnableInvitedFollow();
                }

                // A returning storyline nest may be waiting inside a Haven. Adding its
                // remaining materials there must not pull Gale out of the active companion slot.
                if (recoveryOrder == 0 && state == DragonetteRecoveryState.ResidentFollowing)
                {
                    TryCompleteGaleNestAtHaven();
                }

                // An activity whose owner has been destroyed is dropped here and the resident goes
                // back to resting.
                if (state == DragonetteRecoveryState.ResidentActivity && residentActivityOwner == null)
                {
                    EnterState(
                        DragonetteRecoveryState.ResidentResting,
                        UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
                }
                else if (hasActiveAssignment)
                {
                    UpdateTemporaryAssignment();
                }
                else
                {
                    UpdateResidentLife();
                }
            }
        }

        /// <summary>
        /// Public so other systems can trigger recovery directly. The player reference is stored
        /// even when the gate or another active follower then blocks recovery. Repeated calls do
        /// nothing once the state has left Lost.
        /// </summary>
        public void BeginRecovery(Transform recoveryPlayer)
        {
            if (state != DragonetteRecoveryState.Lost || recoveryPlayer == null)
            {
                return;
            }

            player = recoveryPlayer;
            if (!CanBeginAuthoredRecovery() || FindBlockingActiveFollower() != null)
            {
                return;
            }

            // Any temporary assignment is cancelled without resuming resident life, because the
            // state is about to become Following.
            CancelActiveAssignment();
            recoverySite = transform.position;
            preBoardTarget = recoverySite;
            // Example with the defaults: befriended at t = 100 gives boardingReadyAt between 110
            // and 112.
            boardingReadyAt = Time.time
                              + UnityEngine.Random.Range(preBoardDurationRange.x, preBoardDurationRange.y);
            // Makes the first rescue update pick a potter target immediately.
            nextPreBoardTargetAt = Time.time;
            EnterState(DragonetteRecoveryState.Following);
            if (follower != null)
            {
                follower.StopFollowing(transform.position);
                follower.enabled = false;
            }

            Debug.Log(
                "DRAGONETTE_RECOVERY "
                + $"Befriended '{identity.DisplayName}' ({name}); pottering near the egg before boarding.",
                this);
        }

        /// <summary>
        /// The carry pose is applied after animation so the dragonette tracks the animated bone,
        /// and the continuity check runs last so it sees the final position of the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (carriedByPlayer)
            {
                UpdateCarryPose();
            }
            EnforceResidentMovementContinuity();
        }

        /// <summary>
        /// Drives the rescue from befriending to the carry. While carried, it only watches for the
        /// Haven arrival zone; otherwise it potters near the egg and boards once the time and
        /// distance conditions are met.
        /// </summary>
        private void UpdateRescueCarrySequence()
        {
            if (player == null)
            {
                return;
            }

            if (carriedByPlayer)
            {
                // Arriving near the tree is only enough to start the gentle Haven
                // arrival and grounded dismount. The actual return home remains a
                // distinct, animated transition once a welcome can be triggered.
                if (IsPlayerInsideHavenArrivalZone())
                {
                    BeginCarriedWelcome();
                }
                return;
            }

            // Leaving the recovery area pauses the countdown's purpose but not the clock:
            // boardingReadyAt is never pushed back.
            bool playerStayedNearby = PlanarDistance(player.position, recoverySite)
                <= preBoardStayNearbyDistance;
            if (!playerStayedNearby)
            {
                // Within 0.35 units of the site the dragonette stands idle until the player
                // returns.
                if (PlanarDistance(transform.position, recoverySite) > 0.35f)
                {
                    MoveResidentTowards(recoverySite, returnHomeSpeed);
                }
                else
                {
                    SetAnimation(false);
                }
                return;
            }

            // Both the elapsed time and planar closeness to the player are required.
            bool readyToBoard = Time.time >= boardingReadyAt
                                && PlanarDistance(transform.position, player.position) <= boardingDistance;
            if (readyToBoard)
            {
                BeginCarry();
                return;
            }

            // A small visible grace period without a terminal failure state. If the player
            // moves away, the dragonette promptly returns to the egg.
            if (Time.time >= nextPreBoardTargetAt
                || PlanarDistance(transform.position, preBoardTarget) <= 0.3f)
            {
                // A new target is drawn every 1.8–3.2 seconds or on reaching the old one. With
                // radius 1.8, targets fall at most 1.8 units from the site in the horizontal
                // plane.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * preBoardPotterRadius;
                preBoardTarget = recoverySite + new Vector3(offset.x, 0f, offset.y);
                nextPreBoardTargetAt = Time.time + UnityEngine.Random.Range(1.8f, 3.2f);
            }

            // Pottering uses 0.55 × returnHomeSpeed, about 0.63 with the default of 1.15, unless a
            // child motion profile supplies a walk speed.
            MoveResidentTowards(preBoardTarget, returnHomeSpeed * 0.55f);
        }

        /// <summary>
        /// Accepted only from the rescue or companion states and only when a niche is assigned.
        /// </summary>
        public void BeginHomeReturn()
        {
            if ((state != DragonetteRecoveryState.Following
                 && state != DragonetteRecoveryState.ResidentFollowing)
                || assignment == null || assignment.Niche == null)
            {
                return;
            }

            StartHomeReturn();
        }

        [SuppressMessage(
            "Sonar",
            "S3267:Loops should be simplified with LINQ expressions",
            Justification = "Assignment lifecycle code must report cancellation before mutating the returning controller.")]
        private void StartHomeReturn()
        {
            // The assignment is cancelled before the state changes, so its callback fires while
            // the controller still reports its previous state.
            CancelActiveAssignment();

            // Set directly, so stateTimer is left as it was; gravity ownership follows on the next
            // UpdateResidentGravity call.
            state = DragonetteRecoveryState.ReturningHome;
            if (follower != null)
            {
                follower.StopFollowing(transform.position);
                follower.enabled = false;
            }

            Debug.Log(
                "DRAGONETTE_RECOVERY "
                + $"'{identity.DisplayName}' is returning to Niche {assignment.NicheIndex + 1:00}.",
                this);
        }

        /// <summary>
        /// Three phases: settle if already at the niche, start the climb or flight once at the
        /// grounded arrival point, otherwise walk toward that point.
        /// </summary>
        private void UpdateReturnHome()
        {
            if (assignment == null || assignment.Niche == null)
            {
                return;
            }

            // This uses full 3D distance, so standing beneath the niche does not count as arrival.
            if (Vector3.Distance(transform.position, assignment.Niche.position) <= settleDistance)
            {
                SetResident(true);
                return;
            }

            // Without an authored arrival point the walk heads for the niche position itself.
            Transform arrival = assignment.Domicile == null
                ? null
                : assignment.Domicile.ArrivalPoint;
            Vector3 groundedArrival = arrival == null
                ? assignment.Niche.position
                : ResolveGroundedArrival(arrival.position);
            if (PlanarDistance(transform.position, groundedArrival) <= settleDistance)
            {
                // The traversal settles at home and saves residence when it completes.
                BeginTreeTraversal(assignment.Niche.position, true, true, false);
                return;
            }

            MoveResidentTowards(groundedArrival, returnHomeSpeed);
        }

        /// <summary>
        /// Shared by the home arrival, save restore, initial feed and traversal completion. Only
        /// callers passing save = true write progress and notify missions.
        /// </summary>
        private void SetResident(bool save)
        {
            // Does nothing unless the dragonette is currently carried.
            EndCarry();

            Transform targetNiche = assignment.Niche;
            transform.position = targetNiche.position;
            transform.rotation = targetNiche.rotation;
            // The snap into the niche is authorised for the continuity check.
            AcceptCurrentPositionAsAuthorizedRelocation();
            StopBody();
            SetAnimation(false);
            EnterState(
                DragonetteRecoveryState.ResidentResting,
                UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));

            // The niche visual, when present, is marked occupied.
            DragonetteNicheVisual visual = targetNiche.GetComponent<DragonetteNicheVisual>();
            if (visual != null)
            {
                visual.SetOccupied(true);
            }

            if (recoveryOrder == 0)
            {
                // Settling at the niche delivers completed nest materials without the
                // proximity check.
                TryCompleteGaleNestAtHaven(forceAtNiche: true);
            }

            // Writing residence and deleting the pending welcome together keeps the two flags
            // mutually exclusive for the next Start.
            if (save)
            {
                SyncedPlayerPrefs.SetInt(SaveKey, 1);
                SyncedPlayerPrefs.DeleteKey(PendingWelcomeKey);
                // The welcome, progress mark and mission notification happen only on this first
                // saved arrival.
                HavenOccasionController.Active?.RecordWelcome(identity.DisplayName);
                DradeRaSave.MarkProgress();
                if (recoveryOrder == 0)
                {
                    MissionTimelineController.NotifyMissionCompleted("gale-find");
                }
                else
                {
                    MissionTimelineController.NotifyDragonetteReturned(recoveryOrder);
                }
            }

            Debug.Log(
                "DRAGONETTE_RECOVERY "
                + $"'{identity.DisplayName}' settled into Niche {assignment.NicheIndex + 1:00}.",
                this);
        }

        /// <summary>
        /// Gated on save counters: nothing is delivered unless the nest is still undelivered, the
        /// feed count is at least 8 and the material count at least 5. After a successful delivery,
        /// later calls return false.
        /// </summary>
        private bool TryCompleteGaleNestAtHaven(bool forceAtNiche = false)
        {
            if (DradeRaSave.IsGaleNestDelivered
                || DradeRaSave.GaleHatchlingFeedCount < 8
                || DradeRaSave.GaleNestMaterialCount < 5
                || assignment == null)
            {
                return false;
            }

            Transform arrival = assignment.Domicile == null
                ? null
                : assignment.Domicile.ArrivalPoint;
            // Anchor fallback order: the arrival point, then the niche, then the dragonette's own
            // position.
            Vector3 anchor = arrival != null
                ? arrival.position
                : assignment.Niche != null
                    ? assignment.Niche.position
                    : transform.position;

            // Without forceAtNiche, both the player (within arrivalDistance) and Gale (within
            // arrivalDistance + 1.5) must be near the anchor.
            bool playerAtHaven = player != null && PlanarDistance(player.position, anchor) <= arrivalDistance;
            bool galeAtHaven = PlanarDistance(transform.position, anchor)
                <= arrivalDistance + 1.5f;
            if (!forceAtNiche && (!playerAtHaven || !galeAtHaven))
            {
                return false;
            }
            // The save decides the final outcome; visuals and mission progress update only after
            // it succeeds.
            if (!DradeRaSave.TryDeliverGaleNestMaterials())
            {
                return false;
            }

            GaleNestVisual.RefreshAll();
            MissionTimelineController.NotifyGaleGrowthProgress();
            Debug.Log(
                "STARSCALE_NEST Delivered gathered materials at the Haven and built the growing nest "
                + "without requiring Gale to leave the active companion slot.",
                this);
            return true;
        }

        /// <summary>
        /// Ends the carry at the Haven perimeter. It picks a grounded dismount point, marks the
        /// pending welcome, releases the carry and descends to the ground; UpdateReturnHome later
        /// walks the dragonette home.
        /// </summary>
        private void BeginCarriedWelcome()
        {
            if (!carriedByPlayer || assignment == null || assignment.Domicile == null || assignment.Niche == null)
            {
                return;
            }

            // Computed while the dragonette is still carried, using the player's current position
            // and facing.
            Vector3 dismountPoint = FindCarriedDismountPoint();
            // The pending welcome is written before the dismount, so reloading mid-dismount
            // resumes at the arrival point in Start.
            SyncedPlayerPrefs.SetInt(PendingWelcomeKey, 1);
            DradeRaSave.MarkProgress();
            // The carry is released before the traversal starts, so the traversal saves the body's
            // restored kinematic state rather than the state forced by the carry.
            EndCarry();
            state = DragonetteRecoveryState.ReturningHome;
            // The traversal neither settles nor enables following. When it completes, the
            // ReturningHome state takes over and walks to the arrival point.
            BeginTreeTraversal(dismountPoint, false, false, false);
            Debug.Log(
                $"DRAGONETTE_RECOVERY '{identity.DisplayName}' reached the Haven "
                + $"perimeter and began a grounded dismount before returning to Niche {assignment.NicheIndex + 1:00}.",
                this);
        }

        /// <summary>
        /// All three checks must pass: the player is grounded within MaximumCarriedArrivalHeight,
        /// is within arrivalDistance of the arrival point, and the path from the dismount point to
        /// the grounded arrival is walkable.
        /// </summary>
        private bool IsPlayerInsideHavenArrivalZone()
        {
            if (player == null || assignment == null || assignment.Domicile == null)
            {
                return false;
            }

            // Only a grounded player can have moved through the authored arrival zone. Stopping
            // high above the ground therefore does not welcome the dragonette.
            if (!TryProjectToGround(player.position, out Vector3 playerGround)
                || Mathf.Abs(player.position.y - playerGround.y) > MaximumCarriedArrivalHeight)
            {
                return false;
            }

            Transform arrival = assignment.Domicile.ArrivalPoint;
            if (arrival == null || PlanarDistance(player.position, arrival.position) > arrivalDistance)
            {
                return false;
            }

            Vector3 groundedDismount = FindCarriedDismountPoint();
            Vector3 groundedArrival = ResolveGroundedArrival(arrival.position);
            return IsClearWelcomeApproach(groundedDismount, groundedArrival);
        }

        /// <summary>
        /// Samples the ground about every 0.2 units and fails on any missing ground or on a rise or
        /// drop beyond the locomotion limits. Example: ends 1.0 apart give 5 steps and 6 samples,
        /// step 0 being the start itself.
        /// </summary>
        private bool IsClearWelcomeApproach(Vector3 start, Vector3 end)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(PlanarDistance(start, end) / 0.2f));
            Vector3 previous = start;
            for (int step = 0; step <= steps; step++)
            {
                if (!TryProjectToGround(Vector3.Lerp(start, end, step / (float)steps), out Vector3 current)
                    || current.y - previous.y > maximumGroundedStepHeight
                    || previous.y - current.y > maximumResidentStepDown)
                {
                    return false;
                }
                previous = current;
            }
            return true;
        }

        /// <summary>
        /// Places the handoff 1.35 units from the player toward the arrival point. It falls back to
        /// the player's facing when the player stands on the point, and to the arrival or player
        /// position when no ground is found.
        /// </summary>
        private Vector3 FindCarriedDismountPoint()
        {
            Transform arrival = assignment.Domicile.ArrivalPoint;
            Vector3 direction = arrival == null
                ? assignment.Domicile.transform.position - player.position
                : arrival.position - player.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = player.forward.sqrMagnitude < 0.01f ? Vector3.forward : player.forward;
            }

            const float HandoffDistance = 1.35f;
            Vector3 candidate = player.position + direction.normalized * HandoffDistance;
            return TryProjectToGround(candidate, out Vector3 ground)
                ? ground
                : arrival == null ? player.position : arrival.position;
        }

        /// <summary>
        /// Settles a carried dragonette into its Niche once no initial welcome feed is
        /// still needed.
        /// </summary>
        public void NotifyInitialFeedReceived()
        {
            // Settles without saving, so no residence flag is written here and the pending welcome
            // flag is left as it is.
            if (carriedByPlayer && !NeedsInitialWelcomeFeed())
            {
                SetResident(false);
            }
        }

        /// <summary>
        /// Gale needs a feed until its feed count is above zero. Positive orders need one until the
        /// save reports their arrival feeds as complete, and -1 never needs one.
        /// </summary>
        private bool NeedsInitialWelcomeFeed()
        {
            if (recoveryOrder == 0)
            {
                return DradeRaSave.GaleFeedCount <= 0;
            }
            return recoveryOrder > 0
                   && !DradeRaSave.HasCompletedArrivalFeeds(recoveryOrder);
        }

        /// <summary>
        /// Switches the dragonette to a passenger: the follower stops, the body becomes kinematic
        /// with zero velocity, and every child collider is disabled.
        /// </summary>
        private void BeginCarry()
        {
            if (player == null || carriedByPlayer)
            {
                return;
            }

            carriedByPlayer = true;
            if (follower != null)
            {
                follower.StopFollowing(transform.position);
                follower.enabled = false;
            }

            if (body != null)
            {
                // The previous kinematic flag is kept for EndCarry.
                bodyWasKinematic = body.isKinematic;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            // Held dragonettes are decorative passengers; their colliders stay disabled
            // while carried and are restored afterwards.
            carryColliders = GetComponentsInChildren<Collider>(true);
            // Inactive children are included, and each collider's prior enabled state is recorded
            // by index so EndCarry can restore exactly what was on.
            carryColliderStates = carryColliders
                .Select(item => item != null && item.enabled)
                .ToArray();
            foreach (Collider carryCollider in carryColliders)
            {
                if (carryCollider != null)
                {
                    carryCollider.enabled = false;
                }
            }

            // The anchor is resolved before the first pose, so the pose is correct on the very
            // frame the carry starts.
            ResolveAnimatedCarryAnchor();
            SetAnimation(false);
            UpdateCarryPose();
            Debug.Log(
                "DRAGONETTE_RECOVERY "
                + $"'{identity.DisplayName}' tucked beneath the player's neck for the ride home.",
                this);
        }

        /// <summary>
        /// Each LateUpdate places the dragonette on the anchor bone when one was found, otherwise
        /// at carryLocalOffset in player space.
        /// </summary>
        private void UpdateCarryPose()
        {
            if (player == null)
            {
                return;
            }

            transform.position = carryAnchorBone != null
                ? carryAnchorBone.TransformPoint(carryBoneLocalPosition)
                : player.TransformPoint(carryLocalOffset);
            transform.rotation = player.rotation * Quaternion.Euler(carryLocalEuler);
        }

        [SuppressMessage(
            "Maintainability",
            "S1067:Expressions should not be too complex",
            Justification = "The condition profiles every animated-anchor candidate once.")]
        private void ResolveAnimatedCarryAnchor()
        {
            // The candidate names are tried in order, and the first active transform with an exact
            // name match wins. If none match, the anchor stays null and the player-space offset is
            // used.
            carryAnchorBone = null;
            string[] preferredNames =
            {
                "Spine",
                "chest",
                "Spine_02",
                "Spine02",
                "Neck_01"
            };

            Transform[] transforms = player.GetComponentsInChildren<Transform>(true);
            foreach (string preferredName in preferredNames)
            {
                carryAnchorBone = transforms.FirstOrDefault(candidate =>
                    candidate.gameObject.activeInHierarchy
                    && candidate.name == preferredName);
                if (carryAnchorBone != null)
                {
                    break;
                }
            }

            // The bone-local position is computed once from the player-space offset, so it rides
            // with the bone's animation afterwards.
            if (carryAnchorBone != null)
            {
                // Preserve the local-space offset so no humanoid scale is treated as distance.
                carryBoneLocalPosition = carryAnchorBone.InverseTransformPoint(
                    player.TransformPoint(carryLocalOffset));
            }
        }

        /// <summary>
        /// Reverses BeginCarry. It does nothing unless carried, restores each recorded collider
        /// state and the kinematic flag, then empties the arrays.
        /// </summary>
        private void EndCarry()
        {
            if (!carriedByPlayer)
            {
                return;
            }

            carriedByPlayer = false;
            for (int index = 0; index < carryColliders.Length; index++)
            {
                if (carryColliders[index] != null)
                {
                    // A collider that had no recorded state is left disabled.
                    carryColliders[index].enabled = index < carryColliderStates.Length && carryColliderStates[index];
                }
            }

            if (body != null)
            {
                body.isKinematic = bodyWasKinematic;
            }

            carryColliders = Array.Empty<Collider>();
            carryColliderStates = Array.Empty<bool>();
            carryAnchorBone = null;
        }

        [SuppressMessage("Major Bug", "S3776:Cognitive Complexity of methods should not be too high",
            Justification = "The behaviour tree enumerates distinct release, completion, and resident-activity states.")]
        private void UpdateTemporaryAssignment()
        {
            // Checks run in this order each frame: owner lost, target lost (outbound leg only),
            // then the timeout, which is measured from the start and so covers both legs.
            if (activeAssignment.Owner == null)
            {
                CompleteAssignment(DragonetteAssignmentResult.OwnerLost, true);
                return;
            }

            if (!returningFromAssignment && activeAssignment.Target == null)
            {
                CompleteAssignment(DragonetteAssignmentResult.TargetLost, true);
                return;
            }

            if (Time.time - assignmentStartedAt >= activeAssignment.TimeoutSeconds)
            {
                CompleteAssignment(DragonetteAssignmentResult.TimedOut, true);
                return;
            }

            // On the return leg the destination is the niche; otherwise it is the live target
            // position.
            Vector3 destination = returningFromAssignment
                                  && assignment != null
                                  && assignment.Niche != null
                ? assignment.Niche.position
                : activeAssignment.Target.position;
            float remainingDistance = PlanarDistance(transform.position, destination);
            // Only an improvement larger than MinimumProgressDistance resets the stuck timer.
            // Example: best 10 with a minimum of 0.15 requires the remaining distance to drop
            // below 9.85.
            if (remainingDistance + activeAssignment.MinimumProgressDistance < assignmentBestDistance)
            {
                assignmentBestDistance = remainingDistance;
                assignmentLastProgressAt = Time.time;
            }
            else if (Time.time - assignmentLastProgressAt >= activeAssignment.StuckSeconds)
            {
                CompleteAssignment(DragonetteAssignmentResult.Stuck, true);
                return;
            }

            // This local shadows the serialized arrivalDistance field: the return leg uses a fixed
            // 0.8, the outbound leg the request's stopping distance.
            float arrivalDistance = returningFromAssignment
                ? 0.8f
                : activeAssignment.StoppingDistance;
            if (remainingDistance <= arrivalDistance)
            {
                // Arrival is reported early and the assignment stays open for the walk home; the
                // flag prevents CompleteAssignment from reporting again later.
                if (!returningFromAssignment && activeAssignment.ReturnHomeAfterArrival
                    && assignment != null && assignment.Niche != null)
                {
                    ReportAssignmentResult(DragonetteAssignmentResult.Arrived);
                    if (!hasActiveAssignment)
                    {
                        // A property-service arrival callback may immediately take and
                        // complete the dragonette for direct NPC service. Do not overwrite
                        // that mode's outcome by resuming a home return the next frame.
                        return;
                    }

                    // The return leg gets fresh stuck tracking measured to the niche.
                    returningFromAssignment = true;
                    assignmentBestDistance = PlanarDistance(transform.position, assignment.Niche.position);
                    assignmentLastProgressAt = Time.time;
                }
                else
                {
                    CompleteAssignment(
                        DragonetteAssignmentResult.Arrived,
                        true);
                }
            }
            else
            {
                // Assignments travel at 1.25 × returnHomeSpeed unless a motion profile overrides
                // the speed.
                MoveResidentTowards(destination, returnHomeSpeed * 1.25f);
            }
        }

        /// <summary>
        /// Clears the assignment first and invokes the callback last, so a callback that starts a
        /// new assignment on this same controller sees it idle.
        /// </summary>
        private void CompleteAssignment(
            DragonetteAssignmentResult result,
            bool resumeResidentLife)
        {
            if (!hasActiveAssignment)
            {
                return;
            }

            // The callback is captured before activeAssignment is reset to default.
            Action<DragonetteAssignmentResult> completed = activeAssignment.Completed;

            LastAssignmentResult = result;
            hasActiveAssignment = false;
            returningFromAssignment = false;
            activeAssignment = default;
            StopBody();
            SetAnimation(false);
            // Resting is entered only when still in a resident state, so recovery or home-return
            // callers that pass false keep their own state.
            if (resumeResidentLife && IsResidentState(state))
            {
                EnterState(
                    DragonetteRecoveryState.ResidentResting,
                    UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
            }

            // The callback commonly releases the service lease and may immediately
            // audition another helper. Perform that reentrant work after clearing this
            // controller's ownership without reporting the result a second time.
            if (!assignmentCompletionReported)
            {
                completed?.Invoke(result);
            }
            // Cleared for the next assignment whether or not the callback ran.
            assignmentCompletionReported = false;
        }

        /// <summary>
        /// Fires the callback at most once per assignment; it is used for the early Arrived report.
        /// </summary>
        private void ReportAssignmentResult(DragonetteAssignmentResult result)
        {
            if (assignmentCompletionReported)
            {
                return;
            }

            assignmentCompletionReported = true;
            activeAssignment.Completed?.Invoke(result);
        }

        /// <summary>
        /// Defaults to Cancelled without resuming resident life, for callers that are about to set
        /// a new state themselves.
        /// </summary>
        private void CancelActiveAssignment(
            DragonetteAssignmentResult result = DragonetteAssignmentResult.Cancelled,
            bool resumeResidentLife = false)
        {
            if (hasActiveAssignment)
            {
                CompleteAssignment(result, resumeResidentLife);
            }
        }

        /// <summary>
        /// Every reason other than Superseded maps to Cancelled.
        /// </summary>
        private static DragonetteAssignmentResult MapCancellationResult(
            DragonetteAssignmentCancelReason reason)
        {
            return reason switch
            {
                DragonetteAssignmentCancelReason.Superseded => DragonetteAssignmentResult.Superseded,
                _ => DragonetteAssignmentResult.Cancelled
            };
        }

        /// <summary>
        /// A save pointing at a missing niche is logged and the dragonette is left in its current
        /// state.
        /// </summary>
        private void RestoreResident()
        {
            if (assignment == null || assignment.Niche == null)
            {
                Debug.LogWarning($"{name} has saved residence but no valid niche assignment.", this);
                return;
            }

            if (follower != null)
            {
                follower.StopFollowing(assignment.Niche.position);
                follower.enabled = false;
            }

            SetResident(false);
            Debug.Log(
                "DRAGONETTE_RECOVERY "
                + $"Restored resident '{identity.DisplayName}' at Niche {assignment.NicheIndex + 1:00}.",
                this);
        }

        /// <summary>
        /// Runs the rest/roam/greet cycle for an at-home resident. It is skipped for companions,
        /// during activities, and until the player, niche and Domicile all exist.
        /// </summary>
        private void UpdateResidentLife()
        {
            if (IsPerformingResidentActivity)
            {
                return;
            }

            if (player == null || assignment == null || assignment.Niche == null
                || assignment.Domicile == null)
            {
                return;
            }

            if (state == DragonetteRecoveryState.ResidentFollowing)
            {
                return;
            }

            // The timer uses the capped step, so a long frame shortens rest or roam by at most 0.1
            // s.
            stateTimer -= Mathf.Min(Time.deltaTime, MaximumResidentSimulationStep);
            float playerHomeDistance = PlanarDistance(
                player.position,
                assignment.Domicile.transform.position);
            // A greeting can interrupt resting or roaming whenever the player is near home, this
            // dragonette's own cooldown has passed and a shared slot is free.
            if (state != DragonetteRecoveryState.ResidentGreeting && playerHomeDistance <= greetingDistance
                && Time.time >= greetingCooldownUntil && CanClaimGreetingSlot())
            {
                EnterState(
                    DragonetteRecoveryState.ResidentGreeting,
                    3.5f);
            }

            switch (state)
            {
                // When the rest ends, BeginRoaming either starts a roam or restarts the rest.
                case DragonetteRecoveryState.ResidentResting:
                    SetAnimation(false);
                    if (stateTimer <= 0f)
                    {
                        BeginRoaming();
                    }
                    break;

                case DragonetteRecoveryState.ResidentRoaming:
                    // Reaching within 0.45 units of the target or running out of time both end the
                    // roam.
                    if (PlanarDistance(transform.position, roamTarget)
                        <= 0.45f
                        || stateTimer <= 0f)
                    {
                        EnterState(
                            DragonetteRecoveryState.ResidentResting,
                            UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
                    }
                    else
                    {
                        MoveResidentTowards(roamTarget, identity.ResidentMoveSpeed);
                    }
                    break;

                case DragonetteRecoveryState.ResidentGreeting:
                    UpdateGreeting(playerHomeDistance);
                    break;
                case DragonetteRecoveryState.ResidentActivity:
                    // Activities own compatible residents through TryBeginResidentActivity.
                    break;
            }
        }

        /// <summary>
        /// Picks a reachable roam target around the Domicile's roam centre. The radius is the
        /// smaller of the identity and Domicile radii, so 3 and 5 give 3. It falls back to resting
        /// whenever no ground or candidate is found.
        /// </summary>
        private void BeginRoaming()
        {
            Vector3 center = assignment.Domicile.ResidentRoamCenter.position;
            float radius = Mathf.Min(
                identity.ResidentRoamRadius,
                assignment.Domicile.ResidentRoamRadius);
            if (!TryProjectToGround(center, out Vector3 ownerGround))
            {
                EnterState(
                    DragonetteRecoveryState.ResidentResting,
                    UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
                return;
            }

            bool foundReachableTarget = false;
            for (int attempt = 0; attempt < RoamTargetAttempts; attempt++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
                Vector3 candidateRequest = center + new Vector3(offset.x, 0f, offset.y);
                // A candidate must have ground, lie within maximumGroundedStepHeight of the ground
                // under the centre, and not be blocked by furniture.
                if (TryProjectToGround(candidateRequest, out Vector3 candidateGround)
                    && Mathf.Abs(candidateGround.y - ownerGround.y) <= maximumGroundedStepHeight
                    && !HavenFurnitureObstacle.BlocksTravel(candidateGround, candidateGround))
                {
                    roamTarget = candidateGround;
                    foundReachableTarget = true;
                    break;
                }
            }
            if (!foundReachableTarget)
            {
                EnterState(
                    DragonetteRecoveryState.ResidentResting,
                    UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
                return;
            }
            EnterState(
                DragonetteRecoveryState.ResidentRoaming,
                UnityEngine.Random.Range(roamDurationRange.x, roamDurationRange.y));
        }

        /// <summary>
        /// Ends the greeting when the player moves 1.5 units beyond greetingDistance or the timer
        /// runs out, starting a 12–22 s personal cooldown; otherwise the dragonette approaches the
        /// player.
        /// </summary>
        private void UpdateGreeting(float playerHomeDistance)
        {
            if (playerHomeDistance > greetingDistance + 1.5f
                || stateTimer <= 0f)
            {
                greetingCooldownUntil = Time.time
                                        + UnityEngine.Random.Range(12f, 22f);
                EnterState(
                    DragonetteRecoveryState.ResidentResting,
                    UnityEngine.Random.Range(restDurationRange.x, restDurationRange.y));
                return;
            }

            // Move towards a point just in front of the player, clamped to the
            // dragonette's comfortable roaming zone so it never wanders away.
            Vector3 fromPlayer = transform.position - player.position;
            fromPlayer.y = 0f;
            if (fromPlayer.sqrMagnitude < 0.01f)
            {
                fromPlayer = -player.forward;
            }

            // Example: the player at the origin with the dragonette 4 units east gives a target
            // 1.8 units east of the player.
            Vector3 targetPosition = player.position + fromPlayer.normalized * greetingStopDistance;
            Vector3 homeCenter = assignment.Domicile.ResidentRoamCenter.position;
            Vector3 offsetFromHome = targetPosition - homeCenter;
            offsetFromHome.y = 0f;
            // The greeting zone may reach 1 unit past the identity roam radius but never beyond
            // the Domicile's radius.
            float allowedRadius = Mathf.Min(
                identity.ResidentRoamRadius + 1f,
                assignment.Domicile.ResidentRoamRadius);
            if (offsetFromHome.magnitude > allowedRadius)
            {
                targetPosition = homeCenter + offsetFromHome.normalized * allowedRadius;
            }

            // If the clamped target has no valid ground, the dragonette waits in place.
            if (!TryProjectToGround(targetPosition, out Vector3 groundedTarget))
            {
                SetAnimation(false);
                return;
            }

            if (PlanarDistance(transform.position, groundedTarget) > 0.45f)
            {
                MoveResidentTowards(
                    groundedTarget,
                    identity.ResidentMoveSpeed * 1.15f);
            }
            else
            {
                SetAnimation(false);
            }
        }


        [SuppressMessage(
            "Maintainability",
            "S1067:Expressions should not be too complex",
            Justification = "The expression checks two capacity limits and deterministic queue/wave fairness in one place.")]
        [SuppressMessage(
            "Sonar",
            "S3267:Loops should be simplified with LINQ expressions",
            Justification = "The ordered scan both filters eligible greeters and identifies this controller's queue position.")]
        private bool CanClaimGreetingSlot()
        {
            // Ranks every eligible resident of the same player by planar distance and then
            // recovery order, caps concurrent greeters, and lets the nearest start a wave and the
            // second join by chance.
            if (player == null || IsFollowingPlayer || hasActiveAssignment || IsPerformingResidentActivity)
            {
                return false;
            }

            // The scan also counts residents already greeting, because they still satisfy the
            // eligibility filter.
            DragonetteRecoveryController[] candidates = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                    FindObjectsInactive.Exclude)
                .Where(candidate => candidate != null && candidate.player == player
                                                     && IsResidentState(candidate.state)
                                                     && !candidate.IsFollowingPlayer
                                                     && !candidate.hasActiveAssignment
                                                     && !candidate.IsPerformingResidentActivity)
                .OrderBy(candidate => PlanarDistance(candidate.transform.position, player.position))
                .ThenBy(candidate => candidate.recoveryOrder)
                .ToArray();

            int currentGreeters = candidates.Count(candidate =>
                candidate.state == DragonetteRecoveryState.ResidentGreeting);
            if (currentGreeters >= MaximumConcurrentGreetings)
            {
                return false;
            }

            // Two residents may respond together, but a fresh greeting wave begins only
            // once per cooldown. While one is already greeting, the next eligible one waits.
            if (currentGreeters == 0 && Time.time < s_nextGreetingWaveAt)
            {
                return false;
            }

            // Ineligible controllers are not in the array, so their index is -1 and they never
            // claim a slot.
            int myQueuePosition = System.Array.IndexOf(candidates, this);

            // The greeters occupy the two nearest eligible slots. The nearest starts a wave;
            // the second joins an active greeting only by chance.
            if (myQueuePosition == 0 && currentGreeters == 0)
            {
                s_nextGreetingWaveAt = Time.time + GreetingWaveCooldown;
                return true;
            }

            // The second in line joins an active greeting with a 35% chance per frame it is
            // evaluated.
            return myQueuePosition == 1 && currentGreeters == 1
                && UnityEngine.Random.value < 0.35f;
        }

        /// <summary>
        /// Journey variant of invitation: existing companions are kept, and a dragonette that is
        /// already following counts as success without changes.
        /// </summary>
        public bool TryBeginJourneyFollow()
        {
            if ((!IsResidentState(state) && !CanRejoinReturningParty) || player == null || carriedByPlayer
                || hasActiveAssignment || IsPerformingResidentActivity || IsTreeTraversalActive)
            {
                return false;
            }

            if (state == DragonetteRecoveryState.ResidentFollowing)
            {
                return true;
            }

            BeginInvitedFollow(keepOtherCompanions: true);
            return true;
        }

        /// <summary>
        /// Pulls a journey companion into an activity. It is refused while the follower is sharing
        /// swimming or flight. If the activity is refused, following resumes and false is returned.
        /// </summary>
        public bool TryBeginJourneyActivity(UnityEngine.Object owner, Transform activityAnchor)
        {
            if (owner == null || activityAnchor == null || player == null
                || state != DragonetteRecoveryState.ResidentFollowing || hasActiveAssignment
                || IsPerformingResidentActivity || IsTreeTraversalActive || carriedByPlayer
                || (follower != null && (follower.IsSharingSwimming || follower.IsSharingFlight)))
            {
                return false;
            }

            if (follower != null)
            {
                follower.StopFollowing(transform.position);
                follower.enabled = false;
            }
            StopBody();
            SetAnimation(false);
            // The companion is set to resting first so TryBeginResidentActivity accepts it.
            EnterState(DragonetteRecoveryState.ResidentResting, 0f);
            if (!TryBeginResidentActivity(owner, activityAnchor))
            {
                BeginInvitedFollow(keepOtherCompanions: true);
                return false;
            }
            // Recorded only after success, so a failed attempt leaves no journey owner behind.
            journeyActivityOwner = owner;
            return true;
        }

        /// <summary>
        /// Both owner fields must match. The dragonette then either resumes following, returning
        /// that method's result, or walks home when a niche exists.
        /// </summary>
        public bool EndJourneyActivity(UnityEngine.Object owner, bool resumeFollowing)
        {
            if (owner == null || journeyActivityOwner != owner || residentActivityOwner != owner
                || state != DragonetteRecoveryState.ResidentActivity)
            {
                return false;
            }
            if (!EndResidentActivity(owner))
            {
                return false;
            }
            journeyActivityOwner = null;
            if (resumeFollowing)
            {
                return TryBeginJourneyFollow();
            }
            if (assignment != null && assignment.Niche != null)
            {
                StartHomeReturn();
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless the dragonette is currently a companion.
        /// </summary>
        public void EndJourneyFollow()
        {
            if (state == DragonetteRecoveryState.ResidentFollowing)
            {
                BeginHomeReturn();
            }
        }

        [SuppressMessage(
            "Maintainability",
            "S1066:Collapsible if statements should be merged",
            Justification = "Separate nullable comparisons keep each component's ownership check explicit.")]
        [SuppressMessage(
            "Sonar",
            "S3267:Loops should be simplified with LINQ expressions",
            Justification = "The explicit loop makes invite exclusivity and ownership checks easier to read.")]
        [SuppressMessage(
            "Sonar",
            "S134:Control flow statements should not be nested too deeply",
            Justification = "Legacy test residents remain eligible, while authored residents use ownership.")]
        private void BeginInvitedFollow(bool keepOtherCompanions = false)
        {
            // A manual invitation sends any other accompanying resident home first.
            if (!keepOtherCompanions)
            {
                // Every other active resident companion is sent home before this one starts
                // following.
                foreach (DragonetteRecoveryController candidate
                         in UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude))
                {
                    if (candidate != null && candidate != this
                                          && candidate.state == DragonetteRecoveryState.ResidentFollowing)
                    {
                        candidate.BeginHomeReturn();
                    }
                }
            }

            // Any activity ownership and assignment are dropped so the follow state is exclusive.
            residentActivityOwner = null;
            CancelActiveAssignment();
            EnterState(DragonetteRecoveryState.ResidentFollowing);
            // A resident in furniture walks out first; the resident branch of Update attaches the
            // follower afterwards. A perched resident descends the tree and enables following at
            // the bottom.
            if (currentFurnitureSlot != null)
            {
                exitingFurniture = true;
            }
            else if (!BeginTreeDeparture(true))
            {
                EnableInvitedFollow();
            }
            Debug.Log(
                "DRAGONETTE_RECOVERY "
                + $"Resident '{identity.DisplayName}' was invited to accompany the player.",
                this);
        }

        /// <summary>
        /// Starts a descent only when the dragonette is within max(1.5, 4 × settleDistance) of the
        /// niche horizontally and more than 0.75 above the grounded arrival point. Otherwise it
        /// returns false so the caller moves normally.
        /// </summary>
        private bool BeginTreeDeparture(bool enableFollowAfterwards)
        {
            if (assignment == null || assignment.Domicile == null || assignment.Domicile.ArrivalPoint == null
                || assignment.Niche == null)
            {
                return false;
            }

            // Only departures from an elevated niche perform the tree descent.
            float departureTolerance = Mathf.Max(
                1.5f,
                settleDistance * 4f);
            if (PlanarDistance(transform.position, assignment.Niche.position) > departureTolerance)
            {
                return false;
            }

            Vector3 arrival = ResolveGroundedArrival(assignment.Domicile.ArrivalPoint.position);
            // Example: a grounded arrival at y 12 means a dragonette at y 12.6 is not considered
            // elevated, while one at y 12.8 is.
            if (transform.position.y <= arrival.y + 0.75f)
            {
                return false;
            }

            // Turn toward the player so the descent reads as a departure rather than a return.
            Vector3 toPlayer = player == null
                ? assignment.Domicile.transform.forward
                : player.position - transform.position;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);
            }
            return BeginTreeTraversal(arrival, false, false, enableFollowAfterwards);
        }

        /// <summary>
        /// Applies the same horizontal and 0.75 height tests as BeginTreeDeparture without starting
        /// anything.
        /// </summary>
        private bool IsElevatedAtHome()
        {
            if (assignment == null || assignment.Domicile == null || assignment.Domicile.ArrivalPoint == null
                || assignment.Niche == null
                || PlanarDistance(
                        transform.position,
                        assignment.Niche.position)
                    > Mathf.Max(
                        1.5f,
                        settleDistance * 4f))
            {
                return false;
            }
            Vector3 arrival = ResolveGroundedArrival(assignment.Domicile.ArrivalPoint.position);
            return transform.position.y
                   > arrival.y + 0.75f;
        }

        /// <summary>
        /// Ground that rises more than maximumGroundedStepHeight above the authored point is
        /// ignored; with no valid ground the authored point is used unchanged.
        /// </summary>
        private Vector3 ResolveGroundedArrival(Vector3 authoredArrival)
        {
            return TryProjectToGround(authoredArrival, out Vector3 ground, maximumGroundedStepHeight)
                ? ground
                : authoredArrival;
        }

        /// <summary>
        /// Following is always started explicitly here, with automatic attachment kept off.
        /// </summary>
        private void EnableInvitedFollow()
        {
            if (follower == null)
            {
                return;
            }

            follower.enabled = true;
            follower.automaticAttachmentEnabled = false;
            follower.BeginFollowing(player, true);
        }

        [SuppressMessage("Sonar", "S3267:Loops should be simplified with LINQ expressions",
            Justification = "The explicit loop is simpler to read and avoids per-frame object sorting overhead.")]
        [SuppressMessage("Maintainability", "S1066:Collapsible if statements should be merged",
            Justification = "The transit exception must retain the authored role and state checks separately.")]
        private DragonetteRecoveryController FindBlockingActiveFollower()
        {
            // Returns the first other dragonette that is following the player, which blocks this
            // recovery. A Gale resident companion is skipped only when this dragonette has a
            // positive recovery order.
            foreach (DragonetteRecoveryController candidate
                     in UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude))
            {
                if (candidate != this && candidate.IsFollowingPlayer)
                {
                    // Gale accompanying the player as a resident companion does not block
                    // later rescues. Any other companion remains exclusive.
                    if (recoveryOrder > 0
                        && candidate.recoveryOrder == 0
                        && candidate.state == DragonetteRecoveryState.ResidentFollowing)
                    {
                        continue;
                    }

                    return candidate;
                }
            }

            return null;
        }

        private bool CanBeginAuthoredRecovery()
        {
            // Inactive eggs are included in the search. An unhatched egg linked to this dragonette
            // blocks recovery; with no linked egg this check passes.
            DradeRa.Environment.DragonetteEggHatchingController egg = UnityEngine.Object.FindObjectsByType<DradeRa.Environment.DragonetteEggHatchingController>(
                    FindObjectsInactive.Include)
                .FirstOrDefault(candidate => candidate != null && candidate.Dragonette == this);
            if (egg != null && !egg.IsHatched)
            {
                return false;
            }

            return CanMeetRecoveryPrerequisites(out _);
        }

        /// <summary>
        /// Gates are checked in order: active mission context, then (for positive orders only)
        /// Gale's growth stage, the story activities, and finally Gale being present as a
        /// companion. reason carries the player-facing text for the first failed gate.
        /// </summary>
        public bool CanMeetRecoveryPrerequisites(out string reason)
        {
            // When the mission controller reports a context that does not include this order,
            // recovery is refused regardless of the other gates.
            if (DradeRa.Missions.MissionTimelineController.TryGetActiveMissionRecoveryContext(
                    recoveryOrder,
                    out bool missionContextChecked,
                    out _,
                    out _,
                    out _)
                && !missionContextChecked)
            {
                reason = "Follow the current Haven story first";
                return false;
            }

            if (recoveryOrder <= 0)
            {
                reason = string.Empty;
                return true;
            }

            if (!MeetsGaleStageRequirement())
            {
                reason = GetRecoveryGateMessage();
                return false;
            }

            if (!MeetsCanonicalStoryRequirement())
            {
                reason = GetRecoveryGateMessage();
                return false;
            }

            // Gale must be a different, active controller in the ResidentFollowing state.
            bool galeAvailable = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                    FindObjectsInactive.Exclude)
                .Any(candidate => candidate != this && candidate.recoveryOrder == 0
                                                 && candidate.state == DragonetteRecoveryState.ResidentFollowing);
            reason = galeAvailable ? string.Empty : "Bring Gale with you";
            return galeAvailable;
        }

        /// <summary>
        /// GaleRecoveryRequirement.None and any unlisted value always pass.
        /// </summary>
        private bool MeetsGaleStageRequirement()
        {
            return galeRequirement switch
            {
                GaleRecoveryRequirement.Hatchling => DradeRaSave.IsGaleHatchling,
                GaleRecoveryRequirement.Young => DradeRaSave.IsGaleYoung,
                GaleRecoveryRequirement.Juvenile => DradeRaSave.IsGaleJuvenile,
                _ => true
            };
        }

        /// <summary>
        /// Each positive order requires its fixed set of canonical activity indices from the save;
        /// orders 5 and 6 require every listed index. Other orders pass.
        /// </summary>
        private bool MeetsCanonicalStoryRequirement()
        {
            return recoveryOrder switch
            {
                1 => DradeRaSave.HasCanonicalActivity(0),
                2 => DradeRaSave.HasCanonicalActivity(1),
                3 => DradeRaSave.HasCanonicalActivity(2),
                4 => DradeRaSave.HasCanonicalActivity(3),
                5 => DradeRaSave.HasCanonicalActivity(11)
                     && DradeRaSave.HasCanonicalActivity(12)
                     && DradeRaSave.HasCanonicalActivity(13),
                6 => DradeRaSave.HasCanonicalActivity(14)
                     && DradeRaSave.HasCanonicalActivity(15),
                _ => true
            };
        }

        /// <summary>
        /// Repeats the stage and story checks in the same order so the message matches the first
        /// unmet gate; when both pass, the remaining gate is Gale's presence.
        /// </summary>
        private string GetRecoveryGateMessage()
        {
            if (!MeetsGaleStageRequirement())
            {
                return $"Gale must grow to {galeRequirement.ToString().ToLowerInvariant()} first";
            }

            if (!MeetsCanonicalStoryRequirement())
            {
                string message = recoveryOrder switch
                {
                    1 => "Prepare Rosie's wind shelter first",
                    2 => "Light Glimmer's lantern trail first",
                    3 => "Relight Blaze's safe beacon first",
                    4 => "Complete Tide's playful trail first",
                    5 => "Help Violet fit the three crossing pieces first",
                    6 => "Help Fern's frightened creature first",
                    _ => "Finish the shared task nearby first"
                };
                return message;
            }

            return "Bring Gale with you";
        }

        /// <summary>
        /// Negative timers are clamped to zero. Gravity ownership is updated immediately for the
        /// new state.
        /// </summary>
        private void EnterState(DragonetteRecoveryState newState, float timer = 0f)
        {
            state = newState;
            stateTimer = Mathf.Max(0f, timer);
            UpdateResidentGravity();
        }

        // Only the returning and at-home resident states borrow Rigidbody gravity, and
        // they restore it once the dragonette leaves those states.
        private void UpdateResidentGravity()
        {
            // ReturningHome and every resident state except ResidentFollowing take over gravity;
            // all other states give it back.
            if (body == null)
            {
                return;
            }

            bool ownedResident = state == DragonetteRecoveryState.ReturningHome
                || (IsResidentState(state)
                    && state != DragonetteRecoveryState.ResidentFollowing);

            // The original flag is saved only on first ownership, so repeated calls cannot
            // overwrite it with the already-disabled value.
            if (ownedResident && !ownsResidentGravity)
            {
                previousResidentGravity = body.useGravity;
                ownsResidentGravity = true;
                body.useGravity = false;
                StopBody();
            }
            else if (!ownedResident)
            {
                RestoreResidentGravity();
            }
        }

        /// <summary>
        /// Does nothing unless this controller currently owns gravity.
        /// </summary>
        private void RestoreResidentGravity()
        {
            if (!ownsResidentGravity || body == null)
            {
                return;
            }

            body.useGravity = previousResidentGravity;
            ownsResidentGravity = false;
        }

        /// <summary>
        /// Disabling unwinds everything this controller borrowed: assignment callbacks, the
        /// kinematic state from traversal and carry, colliders, and gravity.
        /// </summary>
        private void OnDisable()
        {
            CancelActiveAssignment();
            CancelTreeTraversal();
            EndCarry();
            RestoreResidentGravity();
        }

        /// <summary>
        /// Abandons the traversal where it stands, restoring kinematic state and clearing velocity
        /// without running any completion action.
        /// </summary>
        private void CancelTreeTraversal()
        {
            if (!IsTreeTraversalActive)
            {
                return;
            }

            treeTraversalMode = TreeTraversalMode.None;
            if (body != null)
            {
                body.isKinematic = treeTraversalBodyWasKinematic;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            SetAnimation(false);
        }

        /// <summary>
        /// ResidentFollowing counts as a resident state here, so callers exclude it separately
        /// where needed.
        /// </summary>
        private static bool IsResidentState(DragonetteRecoveryState candidate)
        {
            return candidate is DragonetteRecoveryState.ResidentResting
                or DragonetteRecoveryState.ResidentRoaming
                or DragonetteRecoveryState.ResidentGreeting
                or DragonetteRecoveryState.ResidentActivity
                or DragonetteRecoveryState.ResidentFollowing;
        }

        /// <summary>
        /// Deletes both persisted flags, so the next Start begins from Lost.
        /// </summary>
        public void ClearSavedResidence()
        {
            // Forgets this dragonette's saved residence and pending welcome.
            SyncedPlayerPrefs.DeleteKey(SaveKey);
            SyncedPlayerPrefs.DeleteKey(PendingWelcomeKey);
        }


        [SuppressMessage(
            "Maintainability",
            "S1066:Collapsible if statements should be merged",
            Justification = "Distinct fallback transitions are clearer than chained sequential early returns.")]
        private bool BeginTreeTraversal(
            Vector3 target,
            bool settleAtHome,
            bool saveResidence,
            bool enableFollowAfterwards)
        {
            // A traversal already in progress is kept, and true is returned as if one had started.
            if (IsTreeTraversalActive)
            {
                return true;
            }

            float distance = Vector3.Distance(transform.position, target);
            // Targets within 0.08 units are reached by snapping, and the completion action runs
            // immediately. False then reports that no traversal is running.
            if (distance <= 0.08f)
            {
                transform.position = target;
                if (settleAtHome)
                {
                    SetResident(saveResidence);
                }
                else if (enableFollowAfterwards)
                {
                    EnableInvitedFollow();
                }
                return false;
            }

            if (stageResolver == null)
            {
                stageResolver = GetComponent<DragonetteStageResolver>();
            }

            // Without a stage resolver the stage is treated as Newborn, which climbs.
            DragonetteDevelopmentStage stage = stageResolver == null
                ? DragonetteDevelopmentStage.Newborn
                : stageResolver.CurrentStage;
            treeTraversalMode = UsesFlightForTreeTraversal(stage)
                ? TreeTraversalMode.Flight
                : TreeTraversalMode.Climb;
            treeTraversalStart = transform.position;
            treeTraversalEnd = target;

            Vector3 middle = Vector3.Lerp(treeTraversalStart, treeTraversalEnd, 0.5f);
            if (treeTraversalMode == TreeTraversalMode.Flight)
            {
                // The flight arc rises above the midpoint by 0.3 × the height difference plus
                // 0.65, at least 1.1. A 6-unit rise gives 2.45; a 1-unit rise gives 0.95, raised
                // to 1.1.
                float arc = Mathf.Max(
                    1.1f,
                    Mathf.Abs(treeTraversalEnd.y - treeTraversalStart.y)
                    * 0.3f
                    + 0.65f);
                treeTraversalControl = middle + Vector3.up * arc;
            }
            else
            {
                // Climbs stay close to the trunk: cross near the lower height first,
                // then rise, or descend first and then cross.
                treeTraversalControl = treeTraversalEnd.y > treeTraversalStart.y
                    ? new Vector3(
                        treeTraversalEnd.x,
                        treeTraversalStart.y + 0.15f,
                        treeTraversalEnd.z)
                    : new Vector3(
                        treeTraversalStart.x,
                        treeTraversalEnd.y + 0.15f,
                        treeTraversalStart.z);
            }

            float travelSpeed = treeTraversalMode == TreeTraversalMode.Flight
                ? 2.8f
                : 1.25f;
            // Duration is distance over speed, clamped to 1.15–5.5 s. A 4-unit climb takes 3.2 s;
            // the same flight gives 1.43 s; a 1-unit flight is raised to 1.15 s.
            treeTraversalDuration = Mathf.Clamp(
                distance / travelSpeed,
                1.15f,
                5.5f);
            treeTraversalElapsed = 0f;
            treeTraversalSettleAtHome = settleAtHome;
            treeTraversalSaveResidence = saveResidence;
            treeTraversalEnableFollow = enableFollowAfterwards;

            if (follower != null)
            {
                follower.StopFollowing(transform.position);
                follower.enabled = false;
            }
            // The body becomes kinematic for the traversal, so physics cannot pull it off the
            // curve.
            if (body != null)
            {
                treeTraversalBodyWasKinematic = body.isKinematic;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            Debug.Log(
                "DRAGONETTE_TREE_TRAVERSAL "
                + $"begin='{treeTraversalMode}' stage={stage} resident='{identity?.DisplayName}' "
                + $"from={treeTraversalStart} to={treeTraversalEnd} duration={treeTraversalDuration:0.00}s.",
                this);
            return true;
        }

        [SuppressMessage("Maintainability", "S1066:Collapsible if statements should be merged",
            Justification = "Each movement/arrival condition is independently meaningful in the traversal method.")]
        private void UpdateTreeTraversal()
        {
            // Elapsed time uses the capped step, so a long frame advances the curve by at most 0.1
            // s.
            treeTraversalElapsed += Mathf.Min(Time.deltaTime, MaximumResidentSimulationStep);
            float normalized = Mathf.Clamp01(
                treeTraversalElapsed / Mathf.Max(0.01f, treeTraversalDuration));
            // SmoothStep eases the start and end of the move along the curve.
            float eased = Mathf.SmoothStep(0f, 1f, normalized);

            Vector3 previous = transform.position;
            transform.position = QuadraticBezier(
                treeTraversalStart,
                treeTraversalControl,
                treeTraversalEnd,
                eased);

            // Facing follows only the horizontal travel direction; pure vertical motion keeps the
            // current heading.
            Vector3 travelDirection = transform.position - previous;
            travelDirection.y = 0f;
            if (travelDirection.sqrMagnitude > 0.0001f)
            {
                Quaternion faceDirection = Quaternion.LookRotation(
                    travelDirection.normalized,
                    Vector3.up);
                transform.rotation = Quaternion.Slerp(
                    transform.rotation,
                    faceDirection,
                    7f * Time.deltaTime);
            }

            // The walking animation plays for climbs; flights show the idle state.
            SetAnimation(treeTraversalMode == TreeTraversalMode.Climb);

            if (normalized < 1f)
            {
                return;
            }

            // The completion flags are copied before the mode is cleared, so SetResident and
            // EnableInvitedFollow run with no traversal active.
            TreeTraversalMode completedMode = treeTraversalMode;
            bool settleAtHome = treeTraversalSettleAtHome;
            bool saveResidence = treeTraversalSaveResidence;
            bool enableFollowAfterwards = treeTraversalEnableFollow;
            treeTraversalMode = TreeTraversalMode.None;
            transform.position = treeTraversalEnd;
            if (body != null)
            {
                body.isKinematic = treeTraversalBodyWasKinematic;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            SetAnimation(false);

            Debug.Log(
                "DRAGONETTE_TREE_TRAVERSAL complete="
                + $"'{completedMode}' resident='{identity?.DisplayName}'.",
                this);

            if (settleAtHome)
            {
                SetResident(saveResidence);
            }
            else if (enableFollowAfterwards)
            {
                EnableInvitedFollow();
            }
        }

        /// <summary>
        /// Standard quadratic Bezier: (1−t)²·start + 2(1−t)t·control + t²·end, which passes through
        /// start at 0 and end at 1.
        /// </summary>
        private static Vector3 QuadraticBezier(
            Vector3 start,
            Vector3 control,
            Vector3 end,
            float amount)
        {
            float inverseAmount = 1f - amount;
            return inverseAmount * inverseAmount * start
                   + 2f * inverseAmount * amount * control
                   + amount * amount * end;
        }

        /// <summary>
        /// Grounded locomotion pipeline: descend from a perch if needed, route around meals and
        /// furniture, take a capped step, resolve obstacles and collisions, require valid ground
        /// within the step limits, then ease y toward the ground.
        /// </summary>
        private void MoveResidentTowards(Vector3 target, float speed)
        {
            // Any move requested from an elevated niche becomes a tree descent instead of a walk.
            if (BeginTreeDeparture(false))
            {
                return;
            }

            Vector3 previousPosition = transform.position;
            // Route sides are cleared when the requested destination shifts by more than 0.5 units
            // (0.25 squared), so a new goal chooses its own way around obstacles.
            Vector3 lateralTarget = Vector3.ProjectOnPlane(
                target - diningRouteDestination,
                Vector3.up);
            if (lateralTarget.sqrMagnitude
                > 0.25f)
            {
                diningRouteSide = 0;
                furnitureRouteSide = 0;
                routedFurniture = null;
            }
            diningRouteDestination = target;
            // The meal service routes first and furniture second; each may replace the target with
            // a detour point.
            target = HavenHouseholdMealService.RouteResident(
                previousPosition,
                target,
                ref diningRouteSide);
            target = HavenFurnitureObstacle.RouteResident(
                previousPosition,
                target,
                ref routedFurniture,
                ref furnitureRouteSide);
            Vector3 toTarget = target - previousPosition;
            toTarget.y = 0f;

            // A target within about 0.03 units horizontally counts as reached. The method returns
            // without changing animation, leaving the caller's idle decision in place.
            if (toTarget.sqrMagnitude < 0.001f)
            {
                return;
            }

            // Use the child character's walking speed when it has a motion profile.
            MidnightStageMotionProfile motionProfile = GetComponentInChildren<MidnightStageMotionProfile>();
            if (motionProfile)
            {
                speed = motionProfile.WorldWalkSpeed;
            }
            if (IsPerformingResidentActivity)
            {
                speed *= residentActivitySpeedScale;
            }

            // Clamp each step to a bounded simulation frame.
            Vector3 proposed = previousPosition + toTarget.normalized
                * Mathf.Min(toTarget.magnitude, speed * Mathf.Min(Time.deltaTime, MaximumResidentSimulationStep));
            // The step is at most speed × min(deltaTime, 0.1) and never past the target; for
            // example speed 1.2 on a 0.3 s frame moves 0.12 units. The furniture, cooking fire and
            // meal resolvers then adjust the step in that order.
            proposed = HavenFurnitureObstacle.ResolveResidentStep(
                previousPosition,
                proposed);
            proposed = DragonetteCookingFire.ResolveResidentStep(
                previousPosition,
                proposed);
            proposed = HavenHouseholdMealService.ResolveResidentStep(
                previousPosition,
                proposed);

            // Confirm no other body/static collider will be overlapped before committing,
            // keeping only the grounded Y correction.
            proposed = CharacterCollisionPolicy.ResolveStep(transform, previousPosition, proposed);
            // No ground within the rise limit, or a step the follower rejects, halts the
            // dragonette for this frame.
            if (!TryProjectToGround(proposed, out Vector3 result, maximumGroundedStepHeight)
                || (follower != null && !follower.TryResolveWalkingStep(previousPosition, proposed, out _)))
            {
                StopBody();
                SetAnimation(false);
                return;
            }

            // Refuse steps that rise or drop further than ordinary grounded locomotion allows.
            float supportDelta = result.y - previousPosition.y;
            // Example: standing at y 12.0, ground at 12.7 is refused with the 0.55 rise limit,
            // while ground at 11.0 is accepted with the 1.25 drop limit.
            if (supportDelta > maximumGroundedStepHeight || -supportDelta > maximumResidentStepDown)
            {
                StopBody();
                SetAnimation(false);
                return;
            }

            // Follow the ground height at a bounded vertical speed.
            proposed.y = Mathf.MoveTowards(
                previousPosition.y,
                result.y,
                maximumGroundCorrectionSpeed * Time.deltaTime);
            // With a correction speed of 1.5 and a 0.02 s frame, y moves at most 0.03 toward the
            // ground, so a 0.3 step settles over about ten frames.
            transform.position = proposed;

            Vector3 lookDirection = Vector3.ProjectOnPlane(proposed - previousPosition, Vector3.up);
            if (lookDirection.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.Slerp(
                    transform.rotation,
                    Quaternion.LookRotation(lookDirection.normalized, Vector3.up),
                    6f * Time.deltaTime);
            }

            // Vertical velocity is kept here, while horizontal and angular velocity are cleared.
            StopBody(false);
            SetAnimation(true);
        }

        /// <summary>
        /// Reverts any jump in a guarded resident state that exceeds the allowance. Authorised
        /// moves update the baseline first, so they pass.
        /// </summary>
        private void EnforceResidentMovementContinuity()
        {
            if (!hasResidentContinuityPosition)
            {
                AcceptCurrentPositionAsAuthorizedRelocation();
                return;
            }

            float displacement = Vector3.Distance(
                transform.position,
                residentContinuityPosition);
            // The allowance is three frames of the faster speed at the capped delta, floored at
            // maximumResidentFrameDisplacement. With speed 2 and a 0.016 s frame, 0.096 is raised
            // to 0.75; even a 0.1 s step gives 0.6, still floored to 0.75.
            float maximumAllowedMovement = identity == null
                ? returnHomeSpeed
                : Mathf.Max(returnHomeSpeed, identity.ResidentMoveSpeed);
            float deltaAllowance = Mathf.Min(
                Time.deltaTime,
                MaximumResidentSimulationStep);
            float allowedDisplacement = Mathf.Max(
                maximumResidentFrameDisplacement,
                maximumAllowedMovement * deltaAllowance
                * 3f);

            if (IsUnauthorizedResidentRelocation(
                    state,
                    IsTreeTraversalActive,
                    carriedByPlayer,
                    displacement,
                    allowedDisplacement))
            {
                // The transform is put back, but the Rigidbody position is not written here.
                Vector3 rejectedPosition = transform.position;
                transform.position = residentContinuityPosition;
                StopBody();
                SetAnimation(false);
                Debug.LogWarning(
                    "DRAGONETTE_RESIDENT_RELOCATION_BLOCKED "
                    + $"resident='{identity?.DisplayName ?? name}' "
                    + $"state={state} from={residentContinuityPosition} rejected={rejectedPosition} "
                    + $"distance={displacement:0.00}m.",
                    this);
            }

            // Becomes the baseline for the next frame, whether the position was accepted or
            // reverted.
            residentContinuityPosition = transform.position;
        }

        /// <summary>
        /// Travel needs a resident that has no assignment, is not traversing or on a furniture
        /// route, and is not carried.
        /// </summary>
        private bool ReadyForActivityTravel => !hasActiveAssignment && !IsTreeTraversalActive
            && !hasFurnitureRoute && !exitingFurniture && !carriedByPlayer;

        public bool CanBeInvitedToActivityTravel =>
            IsResidentAtHaven && !IsFollowingPlayer && !IsPerformingResidentActivity
            && ReadyForActivityTravel;

        /// <summary>
        /// Teleports the activity owner's resident to a finite destination that has ground no more
        /// than 0.35 above it and within 0.4 of it. The origin pose is saved, and only one travel
        /// per owner is open at a time.
        /// </summary>
        public bool TryBeginActivityTravel(UnityEngine.Object owner, Vector3 destination)
        {
            if (!owner || owner != residentActivityOwner || activityTravelOwner
                || !IsPerformingResidentActivity || !ReadyForActivityTravel
                || !float.IsFinite(destination.x) || !float.IsFinite(destination.y)
                || !float.IsFinite(destination.z)
                || !TryProjectToGround(destination, out Vector3 ground, 0.35f)
                || Vector3.Distance(ground, destination) > 0.4f)
            {
                return false;
            }
            activityTravelOwner = owner;
            activityTravelOrigin = transform.position;
            activityTravelRotation = transform.rotation;
            transform.position = ground;
            if (body)
            {
                body.position = ground;
            }
            StopBody();
            AcceptCurrentPositionAsAuthorizedRelocation();
            return true;
        }

        /// <summary>
        /// Restores the saved pose for the same owner that started the travel and authorises the
        /// snap back.
        /// </summary>
        public bool ReturnFromActivityTravel(UnityEngine.Object owner)
        {
            if (!owner || activityTravelOwner != owner || residentActivityOwner != owner)
            {
                return false;
            }
            transform.SetPositionAndRotation(activityTravelOrigin, activityTravelRotation);
            if (body)
            {
                body.position = activityTravelOrigin;
                body.rotation = activityTravelRotation;
            }
            activityTravelOwner = null;
            StopBody();
            AcceptCurrentPositionAsAuthorizedRelocation();
            return true;
        }

        /// <summary>
        /// Teleports a companion to the crystal destination while the owner is committing its
        /// party, under the same ground tolerances as activity travel, and tells the follower about
        /// the jump.
        /// </summary>
        public bool TryCommitCrystalTravel(IslandCrystalTravel owner, Vector3 destination)
        {
            if (!(bool)owner || !owner.IsCommittingParty
                || state != DragonetteRecoveryState.ResidentFollowing
                || hasActiveAssignment || IsTreeTraversalActive || IsPerformingResidentActivity
                || carriedByPlayer
                || !TryProjectToGround(destination, out Vector3 ground, 0.35f)
                || Vector3.Distance(ground, destination) > 0.4f)
            {
                return false;
            }
            transform.position = ground;
            if (body)
            {
                body.position = ground;
            }
            follower?.NotifyCrystalTravel(owner);
            StopBody();
            AcceptCurrentPositionAsAuthorizedRelocation();
            return true;
        }

        /// <summary>
        /// Marks the current position as legitimate, so the next continuity check measures from
        /// here.
        /// </summary>
        private void AcceptCurrentPositionAsAuthorizedRelocation()
        {
            residentContinuityPosition = transform.position;
            hasResidentContinuityPosition = true;
        }

        /// <summary>
        /// Pure transform policy for the LateUpdate safety net. A large unexplained jump
        /// while a resident rests, roams, greets, or performs an activity is rejected;
        /// lost, rescue, returning, following, carried, and tree-traversal movement is exempt.
        /// </summary>
        public static bool IsUnauthorizedResidentRelocation(
            DragonetteRecoveryState currentState,
            bool treeTraversalActive,
            bool carried,
            float displacement,
            float allowedDisplacement)
        {
            // Travel states, tree traversal and carrying are exempt; everything else is judged
            // only if it is a resident state.
            if (treeTraversalActive || carried
                || currentState == DragonetteRecoveryState.Lost
                || currentState == DragonetteRecoveryState.Following
                || currentState == DragonetteRecoveryState.ReturningHome
                || currentState == DragonetteRecoveryState.ResidentFollowing)
            {
                return false;
            }

            // The threshold never drops below 0.25, whatever allowance is passed.
            return IsResidentState(currentState)
                && displacement > Mathf.Max(
                    0.25f,
                    allowedDisplacement);
        }

        [SuppressMessage("Maintainability", "S1066:Collapsible if statements should be merged",
            Justification = "Each support and slope condition has an independently meaningful failure reason.")]
        private bool TryProjectToGround(
            Vector3 position,
            out Vector3 result,
            float maximumSupportRise = float.PositiveInfinity)
        {
            // Trigger colliders are ignored so they never count as standing ground.
            RaycastHit[] hits = Physics.RaycastAll(
                position + Vector3.up * 4f,
                Vector3.down,
                12f,
                ~0,
                QueryTriggerInteraction.Ignore);

            // The ray starts 4 units above the point and reaches 8 below it. Hits on this
            // dragonette, its home structure, characters, water, ground too steep, too low or too
            // high, and underwater points are skipped. The nearest remaining hit, which is the
            // highest one, wins.
            float closest = float.MaxValue;
            result = position;
            bool found = false;

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (IsHomeStructureCollider(hit.collider))
                {
                    continue;
                }

                if (CharacterCollisionPolicy.IsCharacterCollider(hit.collider))
                {
                    continue;
                }

                // With the default infinite limit, any support height above the point is accepted.
                if (hit.point.y - position.y > maximumSupportRise)
                {
                    continue;
                }

                if (IsWaterCollider(hit.collider))
                {
                    continue;
                }

                // Surfaces below the dry-ground height are treated as submerged and never
                // used as support.
                if (hit.point.y < MinimumDryGroundY)
                {
                    continue;
                }
                if (Vector3.Angle(hit.normal, Vector3.up)
                    > MaximumResidentGroundSlope)
                {
                    continue;
                }

                if (IsCoveredByWater(hit.point))
                {
                    continue;
                }

                if (hit.distance < closest)
                {
                    closest = hit.distance;
                    found = true;
                    // Resting height above the hit: 0.025 without a follower, otherwise the
                    // follower's groundClearance clamped to 0.005–0.035.
                    float pelvisClearance = follower == null
                        ? 0.025f
                        : Mathf.Clamp(
                            follower.groundClearance,
                            0.005f,
                            0.035f);
                    result = hit.point + Vector3.up * pelvisClearance;
                }
            }

            return found;
        }

        /// <summary>
        /// With no surfaces cached, the dry-ground height is the only test. Otherwise a point
        /// counts as covered when it lies within the clearance of a surface's height and that
        /// surface's collider reaches it within 0.08 units horizontally.
        /// </summary>
        private bool IsCoveredByWater(Vector3 groundPoint)
        {
            if (localWaterSurfaces == null || localWaterSurfaces.Length == 0)
            {
                return groundPoint.y < MinimumDryGroundY;
            }

            foreach (LocalWaterSurface surface in localWaterSurfaces)
            {
                if (surface == null || !surface.isActiveAndEnabled
                    || !surface.TryGetSurfaceY(groundPoint, out float surfaceY))
                {
                    continue;
                }

                // A point more than the clearance above the surface is dry for that surface.
                if (groundPoint.y > surfaceY + DryGroundWaterClearance)
                {
                    continue;
                }

                Collider surfaceCollider = surface.GetComponent<Collider>();
                if (surfaceCollider == null || !surfaceCollider.enabled)
                {
                    continue;
                }

                // The probe sits at the surface height, clamped into the collider's vertical
                // bounds, so ClosestPoint tests horizontal overlap at that level.
                Vector3 probe = new(
                    groundPoint.x,
                    Mathf.Clamp(surfaceY, surfaceCollider.bounds.min.y, surfaceCollider.bounds.max.y),
                    groundPoint.z);
                if (PlanarDistance(surfaceCollider.ClosestPoint(probe), probe)
                    <= 0.08f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Detects the child renderer/collider inside an authored owning house.</summary>
        public bool IsHomeStructureCollider(Collider candidate)
        {
            // Any collider under the assigned Domicile's hierarchy counts as the home structure.
            return candidate != null && assignment != null && assignment.Domicile != null
                   && candidate.transform.IsChildOf(assignment.Domicile.transform);
        }

        private static bool IsWaterCollider(Collider candidate)
        {
            if (candidate == null)
            {
                return false;
            }

            // Walks from the collider up through its parents, matching name substrings
            // case-insensitively.
            for (Transform current = candidate.transform; current != null; current = current.parent)
            {
                if (current.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                    || current.name.IndexOf("ocean", StringComparison.OrdinalIgnoreCase) >= 0
                    || current.name.IndexOf("crest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kinematic bodies are left alone. vertical = false keeps the current vertical velocity.
        /// </summary>
        private void StopBody(bool vertical = true)
        {
            if (body == null || body.isKinematic)
            {
                return;
            }

            body.linearVelocity = vertical ? Vector3.zero : new Vector3(0f, body.linearVelocity.y, 0f);
            body.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Both the animator booleans and the life-stage visuals receive the same moving/idle
        /// result; running is always set to false here.
        /// </summary>
        private void SetAnimation(bool moving)
        {
            if (animator != null)
            {
                animator.SetBool("isWalking", moving);
                animator.SetBool("isRunning", false);
                animator.SetBool("isIdle", !moving);
            }

            // Keep the life-stage visuals in step with the same locomotion result.
            DragonetteLifeStageVisuals visuals = GetComponent<DragonetteLifeStageVisuals>();
            if (visuals != null)
            {
                visuals.SetLocomotionState(moving, false, !moving, null);
            }
        }

        private void FindPlayer()
        {
            // Update retries this lookup every frame while no object tagged Player exists.
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }

        /// <summary>
        /// Ignores height entirely: (0,0,0) and (3,10,4) are 5 apart.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }

        private bool IsWithinBefriendRange(Vector3 playerPosition, float horizontalDistance)
        {
            // Both the planar radius and the befriendHeightTolerance vertical gap must pass.
            float heightDelta = Mathf.Abs(transform.position.y - playerPosition.y);
            return PlanarDistance(transform.position, playerPosition) <= horizontalDistance
                   && heightDelta <= befriendHeightTolerance;
        }

        /// <summary>
        /// Falls back to drawing the prompt itself only when the gameplay HUD is not active.
        /// </summary>
        private void OnGUI()
        {
            if (DradeRaplayHud.IsActive)
            {
                return;
            }
            if (!TryGetHudPrompt(out GameplayHudPrompt prompt))
            {
                return;
            }

            // Prompts without a key show title and detail; keyed prompts read as an action
            // instruction followed by the title.
            string label = string.IsNullOrWhiteSpace(prompt.Key)
                ? $"{prompt.Title}  •  {prompt.Detail}"
                : $"Press {prompt.Key} to {prompt.Action.ToLowerInvariant()}  •  {prompt.Title}";

            // The style is built lazily inside OnGUI, because GUI.skin is available there.
            if (promptStyle == null)
            {
                promptStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 16,
                    fontStyle = FontStyle.Bold
                };
                promptStyle.normal.textColor = new Color(0.82f, 0.96f, 1f);
            }

            // A 440 × 42 box centred horizontally, 92 pixels above the bottom of the screen.
            GUI.Box(
                new Rect(Screen.width * 0.5f - 220f, Screen.height - 92f, 440f, 42f),
                label,
                promptStyle);
        }

        /// <summary>
        /// Supplies the prompt for both this class's own OnGUI and the gameplay HUD. The lost,
        /// pottering and carried phases each produce one prompt; every other state returns false.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (player == null || identity == null)
            {
                return false;
            }

            float playerDistance = PlanarDistance(transform.position, player.position);
            if (state == DragonetteRecoveryState.Lost)
            {
                // The prompt range is befriendDistance + 2, so the player sees the hint before
                // recovery can trigger.
                float promptDistance = befriendDistance
                                       + 2f;
                if (IsWithinBefriendRange(player.position, promptDistance)
                    && IsClosestRelevantDragonette())
                {
                    // A mission mismatch message takes precedence over the befriend or gate
                    // prompt.
                    if (TryGetMissionMismatchPrompt(out prompt))
                    {
                        return true;
                    }

                    prompt = CanBeginAuthoredRecovery()
                        ? new GameplayHudPrompt(
                            identity.DisplayName,
                            "A shy dragonette is close",
                            string.Empty,
                            "Approach gently to befriend",
                            72,
                            new Color(0.52f, 0.94f, 1f))
                        : new GameplayHudPrompt(
                            identity.DisplayName,
                            GetRecoveryGateMessage(),
                            string.Empty,
                            "Return together later",
                            72,
                            new Color(0.72f, 0.91f, 1f));
                    return true;
                }
            }
            else if (state == DragonetteRecoveryState.Following && !carriedByPlayer
                                                                && playerDistance <= preBoardStayNearbyDistance
                                                                + 1f)
            {
                // The countdown rounds up, so 3.2 seconds left shows as 4s, and it never goes
                // below 0.
                int secondsRemaining = Mathf.Max(
                    0,
                    Mathf.CeilToInt(boardingReadyAt - Time.time));
                prompt = secondsRemaining > 0
                    ? new GameplayHudPrompt(
                        identity.DisplayName,
                        $"Building trust near the egg  •  {secondsRemaining}s",
                        string.Empty,
                        "Stay close while they potter",
                        86,
                        new Color(0.7f, 0.94f, 1f))
                    : new GameplayHudPrompt(
                        identity.DisplayName,
                        "Ready for the journey home",
                        string.Empty,
                        "Come close so they can climb aboard",
                        92,
                        new Color(0.98f, 0.82f, 0.38f));
                return true;
            }
            else if (state == DragonetteRecoveryState.Following && carriedByPlayer)
            {
                prompt = new GameplayHudPrompt(
                    identity.DisplayName,
                    "Riding safely on your back",
                    string.Empty,
                    "Carry them to the nesting tree entrance",
                    82,
                    new Color(0.7f, 0.94f, 1f));
                return true;
            }

            return false;
        }

        private bool TryGetMissionMismatchPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // Shows a prompt only when the mission controller reports a context and that context
            // does not cover this dragonette.
            if (!DradeRa.Missions.MissionTimelineController.TryGetActiveMissionRecoveryContext(
                    recoveryOrder,
                    out bool missionContextAvailable,
                    out string missionTitle,
                    out string destinationName,
                    out string destinationHint)
                || missionContextAvailable)
            {
                return false;
            }

            // Names the destination when one is given, otherwise uses the hint text.
            string destinationCopy = string.IsNullOrWhiteSpace(destinationName)
                ? destinationHint
                : $"Look for {destinationName}";
            prompt = new GameplayHudPrompt(
                identity.DisplayName,
                $"Not part of ‘{missionTitle}’",
                string.Empty,
                destinationCopy,
                118,
                new Color(1f, 0.72f, 0.35f));
            return true;
        }

        [SuppressMessage("Major Bug", "S3776:Cognitive Complexity of methods should not be too high",
            Justification = "One pass confirms eligibility and deterministic proximity priority.")]
        private bool IsClosestRelevantDragonette()
        {
            // Among lost dragonettes within their own prompt range of the player, this returns
            // true only for the nearest; on equal distances the first found keeps the slot.
            DragonetteRecoveryController closest = null;
            float closestDistance = float.MaxValue;

            foreach (DragonetteRecoveryController candidate
                     in UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude))
            {
                bool candidateIsInteractable = candidate.state == DragonetteRecoveryState.Lost
                    && candidate.IsWithinBefriendRange(player.position, candidate.befriendDistance + 2f);
                if (!candidateIsInteractable)
                {
                    continue;
                }

                float distance = PlanarDistance(candidate.transform.position, player.position);
                if (distance < closestDistance)
                {
                    closest = candidate;
                    closestDistance = distance;
                }
            }

            return closest == this;
        }

        [SuppressMessage("Sonar", "S3267:Loops should be simplified with LINQ expressions",
            Justification = "The explicit loop avoids sorting by distances that share one value for equidistant candidates.")]
        private bool IsClosestRecoverableDragonette()
        {
            // The same nearest-wins rule, but restricted to candidates that pass their own
            // recovery gate and are within the plain befriend range, so a gated dragonette cannot
            // block a nearby recoverable one.
            DragonetteRecoveryController closest = null;
            float closestDistance = float.MaxValue;

            foreach (DragonetteRecoveryController candidate
                     in UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude))
            {
                bool recoverable = candidate.state == DragonetteRecoveryState.Lost
                    && candidate.CanBeginAuthoredRecovery()
                    && candidate.IsWithinBefriendRange(player.position, candidate.befriendDistance);
                if (!recoverable)
                {
                    continue;
                }

                float distance = PlanarDistance(candidate.transform.position, player.position);
                if (distance < closestDistance)
                {
                    closest = candidate;
                    closestDistance = distance;
                }
            }

            return closest == this;
        }
    }
}
