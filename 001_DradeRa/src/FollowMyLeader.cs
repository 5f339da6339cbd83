/*
 * Drives a dragonette companion every frame: when attached to a leader it follows at an easy
 * distance, moving between a random meander spot near the leader and a faster catch-up, and when
 * unattached it roams around its origin inside a containment radius. Update checks grounding,
 * chooses the follow or roam path through MovementScript, runs stuck recovery and then eases the
 * body onto the ground unless it is sharing flight or swimming. Walking goes through MovePlanar,
 * which checks each step against resident walkways, other characters and raycast footing before
 * writing Rigidbody velocity. Outside coordinators can set a journey formation slot, path target
 * and flight support, each guarded by the coordinator's identity. Shared flight or swimming
 * switches gravity off until EndSharedTraversal restores it.
 */
using DradeRa.Community;
using DradeRa.Water;
using UnityEngine;
using DradeRa.Creatures.Dragonettes;
using DradeRa.CharacterReview;

public class FollowMyLeader : MonoBehaviour
{

    /// <summary>
    /// Base pace in metres per second. Start multiplies values above 0.8 by legacySpeedScale, so
    /// 1.5 becomes about 0.5.
    /// </summary>
    public float moveSpeed              = 0.4f;
    /// <summary>
    /// Without owner-speed matching, following runs at moveSpeed times this (0.4 * 3 = 1.2 m/s).
    /// Catch-up also adds moveSpeed times this on top of the leader's speed.
    /// </summary>
    public float followSpeedMultiplier  = 3f;
    /// <summary>
    /// Catch-up speed is the larger of moveSpeed * 5 and leader speed + moveSpeed * 3. With
    /// moveSpeed 0.4 and a leader at 2 m/s that is max(2, 3.2) = 3.2 m/s.
    /// </summary>
    public float catchUpSpeedMultiplier = 5f;
    /// <summary>
    /// Roaming run speed factor. With a moveSpeed of 0.4 the roaming run is 0.6 m/s.
    /// </summary>
    public float roamCatchUpSpeedMultiplier = 1.5f;
    /// <summary>
    /// Pace of the brief random runs made while idling in the roaming branch: 0.4 * 0.25 = 0.1 m/s.
    /// </summary>
    public float idleRoamSpeedMultiplier = 0.25f;
    /// <summary>
    /// Start draws personalSpeedScale from [1 - |v|, 1 + |v|], giving 0.95 to 1.05 by default. The
    /// absolute value means a negative setting acts like a positive one.
    /// </summary>
    public float speedVariance          = 0.05f;
    public bool matchOwnerSpeed         = true;
    /// <summary>
    /// Lower bound on the matched leader speed, so a follower never creeps slower than this while
    /// the leader stands still.
    /// </summary>
    public float minimumOwnerFollowSpeed = 0.35f;
    /// <summary>
    /// Also lifts the lowest meander radius to this plus 0.35 and sets a floor for the catch-up
    /// stop distance.
    /// </summary>
    public float personalSpaceDistance = 2.2f;
    /// <summary>
    /// KeepPersonalSpace pushes outward at the larger of this and the leader's speed.
    /// </summary>
    public float personalSpacePushSpeed = 2.8f;
    /// <summary>
    /// Catch-up uses hysteresis: it starts at max(catchUpStartDistance, stop + 0.75) = 5 m and ends
    /// at max(catchUpStopDistance, personalSpace + 0.35) = 3.1 m. Because of the gap, a follower
    /// near one threshold does not flip between modes every frame.
    /// </summary>
    [Header("Comfortable follow behaviour")]
    public float catchUpStartDistance = 5f;
    public float catchUpStopDistance = 3.1f;
    /// <summary>
    /// Lower and upper bounds of the random meander ring around the leader. The order of x and y
    /// does not matter, because PickFollowMeanderOffset sorts them.
    /// </summary>
    public Vector2 followMeanderRadius = new Vector2(2.7f, 4.1f);
    /// <summary>
    /// Seconds, in either order, before a new meander spot is picked even if the current one has
    /// not been reached.
    /// </summary>
    public Vector2 followMeanderDuration = new Vector2(2.5f, 5.5f);
    public float followMeanderSpeedMultiplier = 0.5f;
    public bool scaleLegacySpeedOnStart = true;
    public float legacySpeedScale = 0.3333333f;
    float rotationSpeed                 = 3f;
    /// <summary>
    /// MoveAndFace clamps this again to 5..60 degrees at runtime, so a value set from code outside
    /// that range still behaves as if clamped.
    /// </summary>
    [SerializeField, Range(5f, 60f)]
    [Tooltip("Turn toward a grounded destination before translating on a sharp reversal; prevents running an arc into nearby posts or banks.")]
    private float maximumWalkingHeadingError = 10f;
    bool isIdle                         = true;

    /// <summary>
    /// Roaming uses three distance bands to the roam target: walk between FollowDistance and
    /// RunDistance, run up to TeleportDistance, and keep running beyond it. In the follow path,
    /// TeleportDistance is also the separation at which a follower becomes lost or is forced into
    /// catch-up.
    /// </summary>
    public float FollowDistance  = 2.2f;
    public float RunDistance    = 4.5f;
    public float TeleportDistance= 13f;

    public int   Bounce          = 10;
    /// <summary>
    /// Length, in frames, of the random walk and run bursts made while idle. A burst lasts
    /// MoveTimer + 1 frames, because the frame that starts it counts as well.
    /// </summary>
    public int   MoveTimer       = 50;

    /// <summary>
    /// Start sets containmentRadius to max(2, bodySize * this), where bodySize is the larger of
    /// capsule diameter and height. A capsule 0.8 tall gives 16 m.
    /// </summary>
    public float MaxRoamDiameters = 20f;
    /// <summary>
    /// Per-frame pull back toward the containment edge, used as a Lerp blend of damping *
    /// deltaTime. At 50 fps that is about 0.9 percent of the gap each frame.
    /// </summary>
    public float ContainmentDamping = 0.45f;
    /// <summary>
    /// Random-walk offset added to the roam target, built from small steps and clamped to [-1, 1]
    /// on x and z. It also shifts player positions in the auto-attach distance check.
    /// </summary>
    private Vector3 adjust        = new Vector3(0f, 0f, 0f);
    private float containmentRadius = 8f;
    private float personalSpeedScale = 1f;

    public bool automaticAttachmentEnabled = true;
    public bool allowBecomeLostWhenSeparated = true;
    public float safeRecoveryDistance     = 3.2f;

    /// <summary>
    /// ~0 selects every layer. Hits on this object's own children, on home structures and on
    /// characters are filtered out later.
    /// </summary>
    public LayerMask groundLayers = ~0;
    public float groundedDistance = 0.5f;
    [Tooltip("Small collider skin above terrain. Large values visibly float small dragonettes.")]
    public float groundClearance = 0.025f;
    /// <summary>
    /// Ground probes start this far above the point and reach groundSnapDistance below it, 10 m in
    /// total with the defaults.
    /// </summary>
    public float groundSnapProbeHeight = 2f;
    public float groundSnapDistance = 8f;
    public float groundSnapStrength = 18f;
    [Tooltip("Maximum vertical correction speed while grounded. Prevents one-frame terrain-height jumps.")]
    public float maximumGroundCorrectionSpeed = 1.5f;
    [Tooltip("Largest ground-height change an ordinary walking step may cross.")]
    public float maximumGroundedStepHeight = 0.55f;
    [Tooltip("Largest safe drop an ordinary grounded step may descend. Bridge decks need a larger downward allowance than an upward stair.")]
    public float maximumGroundedDropHeight = 1.25f;

    [Header("Shared traversal capabilities")]
    [Tooltip("Allows this follower to leave the ground while its leader is flying.")]
    public bool allowFlight = false;
    [Tooltip("Allows this follower to enter the water while its leader is swimming.")]
    public bool allowSwimming = false;
    /// <summary>
    /// Floor of the flight speed limit. The limit is the larger of this and the leader's speed, and
    /// the bounded catch-up is added on top.
    /// </summary>
    public float sharedTraversalSpeed = 6f;
    [Tooltip("Extra speed reserved for closing formation distance while flying after matching the leader's current velocity.")]
    public float sharedFlightCatchUpSpeed = 2.5f;
    [Tooltip("How quickly a flying companion matches changes in leader velocity, including Shift acceleration.")]
    public float sharedFlightAcceleration = 28f;
    [Tooltip("Maximum catch-up pace while swimming. Kept close to the player's normal 2.8 m/s swim speed so companions do not sprint through water.")]
    public float sharedSwimmingSpeed = 3.2f;
    [Tooltip("Bounded extra swim speed available to close a formation gap after matching the leader.")]
    public float sharedSwimmingCatchUpSpeed = 0.85f;
    /// <summary>
    /// Correction gain for the formation offset, and also the m/s² rate at which swimming velocity
    /// moves toward its target. Flight uses the larger of this and sharedFlightAcceleration.
    /// </summary>
    public float sharedTraversalAcceleration = 14f;

    [Header("Obstacle recovery")]
    [Tooltip("A companion must make no meaningful progress for at least this long before stuck recovery is possible. Values below eight seconds are clamped at runtime.")]
    public float stuckRecoverySeconds = 8f;
    public float stuckRecoveryMinimumDistance = 3f;
    [Tooltip("Minimum delay between any two catch-up or stuck recoveries. Ordinary resident roaming never uses this path.")]
    public float teleportRecoveryCooldownSeconds = 25f;

    /// <summary>
    /// Frame countdowns for the idle run and walk bursts. Zero means no burst is running.
    /// </summary>
    private int RunMoveTimer;
    private int WalkMoveTimer;
    /// <summary>
    /// Cached leader controller and rigidbody, cleared whenever the leader changes and looked up
    /// again on demand.
    /// </summary>
    private WowDragonController ownerDragonController;
    private DragonetteRecoveryController recoveryController;
    private Rigidbody ownerRigidbody;
    /// <summary>
    /// True while the follower is closing a large gap. It selects the catch-up branch and gates
    /// stuck recovery.
    /// </summary>
    private bool followCatchUpMode;
    /// <summary>
    /// Horizontal world-space offset from the leader that the follower wanders toward. It does not
    /// rotate with the leader.
    /// </summary>
    private Vector3 followMeanderOffset;
    private float followMeanderTimer;
    /// <summary>
    /// Set while flying or swimming with the leader. While set, gravity is off and ground snapping
    /// and stuck recovery are skipped.
    /// </summary>
    private bool sharedTraversalActive;
    private bool sharedSwimmingActive;
    /// <summary>
    /// NaN means no water height is known yet. Readers then fall back to the leader's
    /// waterSurfaceY.
    /// </summary>
    private float sharedSwimmingSurfaceY = float.NaN;
    /// <summary>
    /// Animator whose hierarchy was last searched for the chest bone. swimChest is searched again
    /// only when this changes.
    /// </summary>
    private Animator swimSupportAnimator;
    private Transform swimChest;

    /// <summary>Monotonic recovery counter. Advanced after crystal travel and after a recovery near the leader.</summary>
    public int TeleportRecoveryRevision { get; private set; }
    /// <summary>
    /// Returns the time at which recovery next becomes allowed, not the time of the last recovery.
    /// </summary>
    public float LastTeleportRecoveryStamp => teleportRecoveryAvailableAt;

    /// <summary>
    /// Gravity setting captured in Start and restored by EndSharedTraversal. Without a rigidbody it
    /// reads as true.
    /// </summary>
    private bool initialUseGravity;
    /// <summary>
    /// Baseline position for stuck detection. The stuck timer resets whenever the follower moves
    /// more than 0.08 m from it.
    /// </summary>
    private Vector3 stuckProgressPosition;
    private float stuckTimer;
    private float teleportRecoveryAvailableAt;
    /// <summary>
    /// The coordinator that owns the current journey formation. Every journey setter and
    /// ClearJourneyFormation compares against it, so only the coordinator that claimed the follower
    /// can change it.
    /// </summary>
    private Object journeyFormationOwner;
    private Vector3 journeyFormationSlot;
    private float journeyFormationArrival;
    /// <summary>
    /// Optional waypoint that replaces the formation slot as the steering target, and the final
    /// destination that waypoint leads to.
    /// </summary>
    private Vector3? journeyPathTarget;
    private Vector3? journeyPathDestination;
    /// <summary>
    /// Stored as 0 or 1. It adds 0.5 m/s to the flight catch-up speed and drives
    /// IsReceivingFlightSupport.
    /// </summary>
    private float journeyFlightSupport;
    /// <summary>
    /// Temporary slot used while passing in flight. It takes precedence over both the path target
    /// and the regular slot.
    /// </summary>
    private Vector3? journeyFlightPassingSlot;

    public bool IsReceivingFlightSupport => HasJourneyFormation && journeyFlightSupport > .5f;

    /// <summary>
    /// Has an effect only when the caller is the current formation owner. Other callers are ignored
    /// silently.
    /// </summary>
    public void SetJourneyFlightSupport(Object coordinator, bool supported)
    {
        if (journeyFormationOwner != coordinator)
            return;
        journeyFlightSupport = supported ? 1f : 0f;
    }

    /// <summary>
    /// Sweeps a 0.2 m sphere from the collider's centre height to the destination. A hit blocks the
    /// route only if it is not part of this object or a character, lies more than 0.2 m before the
    /// end, and is steeper than 34 degrees (normal.y below about 0.83). Gentler slopes can be
    /// climbed and do not count as blockers.
    /// </summary>
    public bool HasClearJourneyRoute(Vector3 destination)
    {
        Vector3 origin = _myTransform.position + Vector3.up * (_col != null ? _col.center.y : .75f);
        Vector3 toDestination = destination - _myTransform.position;
        float distance = toDestination.magnitude;
        // With 0.2 m or less to go there is no direction worth sweeping, which also avoids
        // dividing by a near-zero distance.
        if (distance > .2f)
        {
            RaycastHit[] blockers = Physics.SphereCastAll(origin, .2f, toDestination / distance, distance, groundLayers, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in blockers)
            {
                if (hit.collider && !hit.collider.transform.IsChildOf(_myTransform) && !CharacterCollisionPolicy.IsCharacterCollider(hit.collider) && hit.distance < distance - .2f && hit.normal.y < Mathf.Cos(34f * Mathf.Deg2Rad))
                    return false;
            }
        }

        // A swimming route needs no floor at the destination. A walking route also needs walkable
        // support there.
        if (IsSharingSwimming || (ownerDragonController != null && ownerDragonController.IsSwimming))
            return true;

        return WalkingSupport(destination, out _);
    }

    public bool HasJourneyFormation => journeyFormationOwner != null;

    /// <summary>
    /// Fails on a null coordinator, on a claim by a different coordinator while one is active, on
    /// non-finite slot x or z, or on an arrival distance that is not positive and finite. The same
    /// coordinator may call again to move its slot. Success clears any waypoint and passing slot,
    /// so old path steering does not outlive the new slot.
    /// </summary>
    public bool TrySetJourneyFormation(Object coordinator, Vector3 slot, float arrivalDistance)
    {
        if (coordinator == null || (journeyFormationOwner != null && journeyFormationOwner != coordinator)
            || float.IsNaN(slot.x) || float.IsInfinity(slot.x) || float.IsNaN(slot.z) || float.IsInfinity(slot.z)
            || arrivalDistance <= 0f || float.IsNaN(arrivalDistance) || float.IsInfinity(arrivalDistance))
            return false;

        journeyFormationOwner = coordinator;
        // The slot is flattened because WorldTarget places it around the leader horizontally.
        journeyFormationSlot = Vector3.ProjectOnPlane(slot, Vector3.up);
        journeyFormationArrival = arrivalDistance;
        journeyPathTarget = null;
        journeyPathDestination = null;
        journeyFlightPassingSlot = null;
        return true;
    }

    /// <summary>
    /// Needs the current owner and finite components. The slot is stored flattened and is used
    /// until the formation is set again or cleared.
    /// </summary>
    public bool TrySetJourneyFlightPassingSlot(Object coordinator, Vector3 slot)
    {
        if (!coordinator || journeyFormationOwner != coordinator
            || !float.IsFinite(slot.x) || !float.IsFinite(slot.y) || !float.IsFinite(slot.z))
            return false;
        journeyFlightPassingSlot = Vector3.ProjectOnPlane(slot, Vector3.up);
        return true;
    }

    /// <summary>
    /// Both points are kept in full 3D without flattening. The waypoint becomes the steering target
    /// until it is replaced or cleared.
    /// </summary>
    public bool TrySetJourneyPathTarget(Object coordinator, Vector3 target, Vector3 destination)
    {
        if (coordinator == null || journeyFormationOwner != coordinator
            || !float.IsFinite(target.x) || !float.IsFinite(target.y) || !float.IsFinite(target.z)
            || !float.IsFinite(destination.x) || !float.IsFinite(destination.y) || !float.IsFinite(destination.z))
            return false;
        journeyPathTarget = target;
        journeyPathDestination = destination;
        return true;
    }

    /// <summary>
    /// Clearing also drops catch-up mode so that ordinary follow starts fresh, and it resets flight
    /// support.
    /// </summary>
    public void ClearJourneyFormation(Object coordinator)
    {
        if (journeyFormationOwner != coordinator)
            return;
        journeyFormationOwner = null;
        journeyPathTarget = null;
        journeyPathDestination = null;
        journeyFlightSupport = 0f;
        journeyFlightPassingSlot = null;
        followCatchUpMode = false;
    }

    /// <summary>
    /// Chooses the steering point: the passing slot first, then the path waypoint, then the regular
    /// formation slot around the leader.
    /// </summary>
    private Vector3 JourneyFormationTarget(Vector3 ownerPosition)
    {
        if (journeyFlightPassingSlot.HasValue)
            return HavenJourneyFormation.WorldTarget(ownerPosition, _owner.forward, journeyFlightPassingSlot.Value);
        return journeyPathTarget ?? HavenJourneyFormation.WorldTarget(ownerPosition, _owner.forward, journeyFormationSlot);
    }

    /// <summary>
    /// Without a leader this falls back to the follower's own position, which makes distances to it
    /// zero.
    /// </summary>
    public Vector3 CurrentJourneyTarget
        => _owner ? JourneyFormationTarget(_owner.position) : transform.position;

    /// <summary>
    /// The point the follower finally settles toward. During a flight pass that is the regular
    /// slot. Otherwise it is the path's destination when a waypoint is set, or the current target.
    /// </summary>
    public Vector3 DesiredJourneyTarget
        => _owner && journeyFlightPassingSlot.HasValue
            ? HavenJourneyFormation.WorldTarget(_owner.position, _owner.forward, journeyFormationSlot)
            : (journeyPathDestination ?? CurrentJourneyTarget);

    public bool IsCatchUpMode => followCatchUpMode;
    /// <summary>
    /// Catch-up counts as running for outside callers even when the animation flag shows walking.
    /// </summary>
    public bool IsRunningGait => isRunning || followCatchUpMode;
    /// <summary>Elastic far-away recovery delivery. It deliberately excludes ordinary shared traversal and roaming.</summary>
    public bool IsTravelMode => attached && followCatchUpMode && !sharedTraversalActive;

    /// <summary>
    /// True while an attached follower is actually walking or running, derived from the animation state.
    /// </summary>
    public bool IsLocomoting => attached && (isWalking || isRunning);

    /// <summary>
    /// True while the follower shares its leader's flight.
    /// </summary>
    public bool IsSharingFlight =>
        sharedTraversalActive && ownerDragonController != null && ownerDragonController.IsFlying;

    public bool IsSharingSwimming => sharedTraversalActive && sharedSwimmingActive;

#region Inspector Storage

  #region Follower
  public Transform _owner;
  private bool isWalking;
  private bool isRunning;
  private Animator _animator;
  public Vector3 _origin;
  public bool attached;
  private RaycastHit groundHit;
  private CapsuleCollider _col;
  private Rigidbody _rb;

  #endregion Follower

#endregion

#region Follower

    private Transform _myTransform;
    /// <summary>
    /// The transform is cached in Awake so that public methods such as HasClearJourneyRoute work
    /// even if they are called before Start.
    /// </summary>
    private void Awake()
    {
        _myTransform = transform;
    }
    void Start()
    {
        _animator = GetComponent<Animator>();
        _origin = _myTransform.position;
        stuckProgressPosition = _myTransform.position;
        _col    = GetComponent<CapsuleCollider>();
        _rb     = GetComponent<Rigidbody>();
        recoveryController = GetComponent<DragonetteRecoveryController>();
        // Shared traversal turns gravity off, so the original setting is recorded here and
        // restored afterwards.
        initialUseGravity = _rb == null || _rb.useGravity;
        // Body size is the capsule's diameter or height, whichever is larger, with a 0.4 fallback
        // when there is no capsule.
        float radius = _col != null ? Mathf.Max(_col.radius * 2f, _col.height) : .4f;
        containmentRadius = Mathf.Max(2f, radius * MaxRoamDiameters);
        // Legacy speeds above 0.8 are scaled down to metres per second.
        if (scaleLegacySpeedOnStart && moveSpeed > .8f)
            moveSpeed *= legacySpeedScale;
        personalSpeedScale = Random.Range(1f - Mathf.Abs(speedVariance), 1f + Mathf.Abs(speedVariance));
        if (_rb != null)
        {
            // Raises damping to at least 2 so that leftover velocity dies down between frames.
            // Larger authored values are kept.
            _rb.linearDamping = Mathf.Max(_rb.linearDamping, 2f);
            _rb.angularDamping = Mathf.Max(_rb.angularDamping, 2f);
        }
        CharacterCollisionPolicy.IgnoreOtherCharacters(_col);
        // Snaps straight onto the ground at spawn, skipping the speed-limited easing used in later
        // frames.
        SnapToGround(true);
    }

#region Movement Script

    /// <summary>
    /// The _owner parameter hides the field. Roaming passes the follower's own transform here, and
    /// following passes the leader. roll spans -10000..9999, so the idle walk burst (roll &gt;
    /// 9900) starts with about 0.5 percent chance per frame and the run burst (roll &lt; -9970)
    /// with 0.15 percent.
    /// </summary>
    private void MovementScript(Transform _owner, Vector3 position)
    {
        int roll = Random.Range(-10000, 10000);
        // Integer Random.Range gives -100..99, so each frame nudges adjust by -0.1..0.099 m on
        // each axis.
        float stepX = Random.Range(-100, 100);
        float stepZ = Random.Range(-100, 100);
        adjust += new Vector3(stepX / 1000f, 0.0f, stepZ / 1000f);

        if (adjust.x < -1f)
          adjust.x = -1f;
        else if (adjust.x > 1f)
          adjust.x = 1f;
        if (adjust.z < -1f)
          adjust.z = -1f;
        else if (adjust.z > 1f)
          adjust.z = 1f;

        // In Unity we use Rigidbody.velocity to control movement.
        // Comfortable follow lets the dragonette resume a natural pace after
        // catching up. Losing and relocating it is an explicit fallback choice.
        bool isFollowingLeader = attached && _owner != null && _owner != _myTransform;
        // A leader that is this object's own transform does not count as following. Following
        // takes the comfortable-follow path and returns before the roaming logic below.
        if (isFollowingLeader)
        {
            UpdateComfortableFollow(position);
            ApplyAnimationState();
            return;
        }

        // The roam target is the origin shifted by the wandering adjust offset, so an idle
        // dragonette drifts within about 1 m of its origin instead of standing still.
        Vector3 to = position + adjust;

        // When too far from the roam centre, the follower is pulled back and capped in height
        // before it moves.
        if (!isFollowingLeader)
            ContainToArea(position);

        // Turn without altering vertical velocity (gravity).
        Vector3 lookDir = to - _myTransform.position;
        lookDir.y = 0f;
        // Turning is skipped when the target is within about 3 cm, because LookRotation of a
        // near-zero vector has no reliable heading.
        if (lookDir.sqrMagnitude > 0.001f)
        {
            _myTransform.rotation = Quaternion.Slerp(
                _myTransform.rotation,
                Quaternion.LookRotation(lookDir, Vector3.up),
                rotationSpeed * Time.deltaTime);
        }

        // We’ll consider XZ distance from character to “owner” for range checks.
        Vector3 delta = to - _myTransform.position;
        delta.y = 0f;
        float dist = delta.magnitude;

        // Decide movement states
        if (dist < RunDistance && dist > FollowDistance)
        {
            float speed = GetMovementSpeed(isFollowingLeader, false);
            MovePlanar(_myTransform.forward, speed);
            isIdle = false; isWalking = true; isRunning = false;
        }
        else if (dist < TeleportDistance && dist > FollowDistance)
        {
            float speed = GetMovementSpeed(isFollowingLeader, true);
            MovePlanar(_myTransform.forward, speed);
            isIdle = false; isWalking = false; isRunning = true;
        }
        else if (!isFollowingLeader && dist > FollowDistance)
        {
            float speed = GetMovementSpeed(false, true);
            MovePlanar(_myTransform.forward, speed);
            isIdle = false; isWalking = false; isRunning = true;
        }
        else
        {
            // Idle-ish (or performing random steps)
            isIdle = true;
            // Within FollowDistance the follower brakes. Random bursts only set animation flags,
            // except the run burst, which also creeps forward.
            DampenPlanarVelocity();

            // Occasionally “walk” a bit
            if (roll > 9900 || WalkMoveTimer > 0)
            {
                // A burst starts by loading MoveTimer and then counts down once per frame. The
                // roll is ignored while the countdown is above zero.
                if (WalkMoveTimer == 0) WalkMoveTimer = MoveTimer;
                else WalkMoveTimer--;

                // Keeps the countdown from staying negative when MoveTimer is set below zero.
                if (WalkMoveTimer < 0) WalkMoveTimer = 0;
                isWalking = true;
            }
            else isWalking = false;

            // Occasionally “run” a bit (solo behaviour)
            if (roll < -9970 || RunMoveTimer > 0)
            {
                if (RunMoveTimer == 0) RunMoveTimer = MoveTimer;
                else RunMoveTimer--;

                if (RunMoveTimer < 0) RunMoveTimer = 0;
                isRunning = true;

                MovePlanar(_myTransform.forward, moveSpeed * idleRoamSpeedMultiplier);
            }
            else isRunning = false;
        }

        if (isFollowingLeader)
            KeepPersonalSpace(position);

        ApplyAnimationState();
    }

    /// <summary>
    /// Order matters here: shared flight or swimming takes over completely, then separation is
    /// checked, then a journey formation overrides free following, and only then does catch-up or
    /// meander run. Every branch sets the three gait flags, which the caller passes to the
    /// animator.
    /// </summary>
    private void UpdateComfortableFollow(Vector3 ownerPosition)
    {
        if (TryShareLeaderTraversal(ownerPosition))
            return;
        EndSharedTraversal();

        Vector3 toOwner = ownerPosition - _myTransform.position;
        toOwner.y = 0f;
        float ownerDistance = toOwner.magnitude;

        // With a journey formation, separation is measured to the assigned target instead of to
        // the leader.
        float travelDistance = HasJourneyFormation
            ? Vector3.ProjectOnPlane(CurrentJourneyTarget - _myTransform.position, Vector3.up).magnitude
            : ownerDistance;
        // At 13 m or more, and only once the recovery cooldown has passed, a follower that may be
        // lost is detached where it stands. One that may not be lost switches to catch-up instead.
        if (travelDistance >= TeleportDistance && Time.time >= teleportRecoveryAvailableAt)
        {
            if (allowBecomeLostWhenSeparated)
            {
                BecomeLostHere();
                isIdle = true;
                isWalking = false;
                isRunning = false;
                return;
            }

            // Preserved investigation companions cannot be abandoned in new terrain.
            // They remain attached and switch to catch-up.
            followCatchUpMode = true;
        }

        if (HasJourneyFormation)
        {
            UpdateJourneyFormationGround(ownerPosition);
            return;
        }

        if (followCatchUpMode)
        {
            // Entering meander picks a new offset, so the follower slows near the leader instead
            // of stopping on the old target.
            if (ownerDistance <= Mathf.Max(catchUpStopDistance, personalSpaceDistance + .35f))
                EnterMeanderMode();
        }
        else if (ownerDistance >= Mathf.Max(catchUpStartDistance, catchUpStopDistance + .75f))
        {
            followCatchUpMode = true;
        }

        if (followCatchUpMode)
        {
            // Aim just behind the leader so arrival is a graceful stop, not a body lock.
            Vector3 catchUpTarget = ownerPosition + followMeanderOffset;
            Vector3 toTarget = catchUpTarget - _myTransform.position;
            toTarget.y = 0f;

            // 0.04 is 0.2 m squared. Inside that the follower brakes instead of steering.
            if (toTarget.sqrMagnitude > 0.04f)
            {
                float ownerSpeed = GetOwnerSpeed();
                float runSpeed = Mathf.Max(
                    moveSpeed * catchUpSpeedMultiplier,
                    ownerSpeed + moveSpeed * followSpeedMultiplier);
                MoveAndFace(toTarget, runSpeed);
                isIdle = false;
                // The runSpeed above is used either way. Only the animation switches to walking
                // once the leader is within RunDistance.
                isWalking = ownerDistance < RunDistance;
                isRunning = !isWalking;
            }
            else
            {
                DampenPlanarVelocity();
                isIdle = true;
                isWalking = false;
                isRunning = false;
            }
            return;
        }

        // The timer keeps counting down even while the follower is walking toward the current
        // spot.
        followMeanderTimer -= Time.deltaTime;
        Vector3 meanderTarget = ownerPosition + followMeanderOffset;
        Vector3 toMeanderTarget = meanderTarget - _myTransform.position;
        toMeanderTarget.y = 0f;
        // A new spot is picked when the timer runs out or the follower is within 0.4 m (0.16
        // squared) of the current one.
        if (followMeanderTimer <= 0f || toMeanderTarget.sqrMagnitude <= .16f)
        {
            PickFollowMeanderOffset();
            toMeanderTarget = ownerPosition + followMeanderOffset - _myTransform.position;
            toMeanderTarget.y = 0f;
        }

        if (toMeanderTarget.sqrMagnitude > 0.16f)
        {
            // Meandering is slow: moveSpeed 0.4 * 0.5 = 0.2 m/s, and never below a tenth of
            // moveSpeed.
            MoveAndFace(toMeanderTarget, moveSpeed * Mathf.Max(.1f, followMeanderSpeedMultiplier));
            isIdle = false;
            isWalking = true;
            isRunning = false;
            return;
        }

        DampenPlanarVelocity();
        isIdle = true;
        isWalking = false;
        isRunning = false;
    }

    /// <summary>
    /// Walks the follower to its formation target on the ground. Catch-up is judged against the
    /// desired destination, not against the possibly nearer waypoint.
    /// </summary>
    private void UpdateJourneyFormationGround(Vector3 ownerPosition)
    {
        Vector3 slotOffset = JourneyFormationTarget(ownerPosition) - _myTransform.position;
        slotOffset.y = 0f;
        float slotDistance = slotOffset.magnitude;
        float ownerDistance = Vector3.ProjectOnPlane(
            DesiredJourneyTarget - _myTransform.position, Vector3.up).magnitude;
        // While following a waypoint and still farther than the arrival radius from the
        // destination, arrival needs 0.2 m accuracy, so waypoints are actually reached. With an
        // arrival of 1 m and the destination 5 m away, the radius used is 0.2.
        float requiredArrival = journeyPathTarget.HasValue && ownerDistance > journeyFormationArrival
                ? Mathf.Min(journeyFormationArrival, 0.2f)
                : journeyFormationArrival;
        if (slotDistance <= requiredArrival)
        {
            DampenPlanarVelocity();
            // At the slot, catch-up stays marked while the destination is still beyond the stop
            // distance. Stuck recovery and the running-gait flag therefore still see the follower
            // as behind.
            followCatchUpMode = ownerDistance > catchUpStopDistance;
            isIdle = true;
            isWalking = false;
            isRunning = false;
            return;
        }

        if (ownerDistance >= catchUpStartDistance)
            followCatchUpMode = true;
        else if (ownerDistance <= catchUpStopDistance)
            followCatchUpMode = false;

        float walkSpeed = GetMovementSpeed(true, false);
        // The follower also runs when the leader moves faster than this follower's walk speed, so
        // it does not fall behind a jogging leader.
        bool runGait = followCatchUpMode || GetOwnerSpeed() > walkSpeed;
        float speed = GetMovementSpeed(true, runGait);
        // Cap to this step's remaining distance so full formation speed cannot overshoot the slot.
        MoveAndFace(slotOffset, Mathf.Min(speed, slotDistance / Mathf.Max(Time.deltaTime, 0.0001f)));
        isIdle = false;
        isWalking = !runGait;
        isRunning = runGait;
    }

    /// <summary>
    /// Returns true when this frame is handled as shared flight or swimming. It then moves the
    /// follower by velocity with gravity off and sets the animation flags itself. Returns false,
    /// touching nothing, when there is no leader controller or neither mode applies.
    /// </summary>
    private bool TryShareLeaderTraversal(Vector3 ownerPosition)
    {
        if (ownerDragonController == null && _owner != null)
            ownerDragonController = _owner.GetComponent<WowDragonController>();

        // Keep this strictly as an add-on: every ordinary follower remains on the
        // original RigidBody + gravity path.
        if (ownerDragonController == null)
            return false;

        // The surface height is recorded while the leader swims, so a follower left in the water
        // after the leader climbs out still knows the waterline.
        if (allowSwimming && ownerDragonController.IsSwimming)
            sharedSwimmingSurfaceY = ownerDragonController.waterSurfaceY;

        bool sharesFlight = allowFlight && ownerDragonController.IsFlying;
        // Swimming stays shared while the leader swims, or while this follower is still
        // swimming with no dry exit close by.
        bool sharesSwimming = !sharesFlight && allowSwimming
            && (ownerDragonController.IsSwimming || (sharedSwimmingActive && !HasDrySwimmingExit()));
        if (!sharesFlight && !sharesSwimming)
            return false;

        sharedTraversalActive = true;
        sharedSwimmingActive = sharesSwimming;
        // Height is driven by the traversal velocity, so gravity must be off until
        // EndSharedTraversal turns it back on.
        if (_rb != null)
            _rb.useGravity = false;

        Vector3 desiredTarget = HasJourneyFormation
            ? JourneyFormationTarget(ownerPosition)
            : ownerPosition
                - _owner.forward * Mathf.Max(personalSpaceDistance, FollowDistance)
                + followMeanderOffset * .35f;
        if (sharesSwimming && TryGetSwimChestHeight(out float chestHeight))
        {
            if (LocalWaterSurface.TryGetSurfaceAt(_myTransform.position, out float localSurface))
                sharedSwimmingSurfaceY = localSurface;
            float surfaceY = float.IsNaN(sharedSwimmingSurfaceY) ? ownerDragonController.waterSurfaceY : sharedSwimmingSurfaceY;
            float animationSubmerge = Mathf.Max(
                ownerDragonController.swimSurfaceSubmergeDepth,
                ownerDragonController.waterSurfaceY - ownerDragonController.SwimSupportY);
            // Places the root so that the chest bone sits the animation's submerge depth below the
            // surface. With the surface at 10, a submerge of 0.3 and a chest height of 0.5, the
            // target y is 9.2.
            desiredTarget.y = surfaceY - animationSubmerge - chestHeight;
            // Never aim below the floor under a shallow bank.
            if (WalkingSupport(_myTransform.position, out RaycastHit dryFloor))
                desiredTarget.y = Mathf.Max(desiredTarget.y, dryFloor.point.y + groundClearance);
        }
        Vector3 catchUpOffset = desiredTarget - _myTransform.position;

        float ownerSpeed = GetOwnerSpeed();
        Vector3 desiredVelocity;
        // Swimming matches only the leader's horizontal velocity. The speed limit is the larger of
        // the swim pace and the leader's horizontal speed, and the small swim catch-up speed is
        // added on top.
        if (sharesSwimming)
        {
            MidnightStageMotionProfile profile =
                GetComponentInChildren<MidnightStageMotionProfile>();
            float swimSpeed = profile ? profile.Pace.swim : sharedSwimmingSpeed;
            Vector3 ownerVelocity = GetOwnerVelocity();
            ownerVelocity.y = 0f;
            desiredVelocity = EvaluateSharedFlightVelocity(
                ownerVelocity, catchUpOffset, sharedTraversalAcceleration,
                sharedSwimmingCatchUpSpeed, Mathf.Max(swimSpeed, ownerVelocity.magnitude));
        }
        else
        {
            Vector3 ownerVelocity = GetOwnerVelocity();
            float speedLimit = Mathf.Max(sharedTraversalSpeed, ownerSpeed);
            // Flight catch-up is at least 0.1 m/s and gains 0.5 m/s while the coordinator supports
            // this follower: 2.5 + 0.5 = 3.0 by default.
            float catchUpSpeed = Mathf.Max(.1f, sharedFlightCatchUpSpeed) + journeyFlightSupport * .5f;
            desiredVelocity = EvaluateSharedFlightVelocity(
                ownerVelocity, catchUpOffset, sharedTraversalAcceleration, catchUpSpeed, speedLimit);
        }

        // Velocity changes at most the acceleration times deltaTime each frame. Flight uses
        // max(14, 28) = 28 m/s² so it can match the leader speeding up.
        Vector3 currentVelocity = _rb != null
            ? Vector3.MoveTowards(
                _rb.linearVelocity,
                desiredVelocity,
                (sharesFlight
                    ? Mathf.Max(sharedTraversalAcceleration, sharedFlightAcceleration)
                    : sharedTraversalAcceleration) * Time.deltaTime)
            : desiredVelocity;

        // Only the horizontal step is checked against other characters. The vertical velocity is
        // left as computed.
        Vector3 resolvedStep = CharacterCollisionPolicy.ResolveStep(
            _myTransform, _myTransform.position, _myTransform.position + currentVelocity * Time.deltaTime);
        currentVelocity.x = (resolvedStep.x - _myTransform.position.x) / Mathf.Max(.0001f, Time.deltaTime);
        currentVelocity.z = (resolvedStep.z - _myTransform.position.z) / Mathf.Max(.0001f, Time.deltaTime);

        // Drive the rigidbody by velocity so collisions still apply.
        if (_rb != null)
            _rb.linearVelocity = currentVelocity;
        else
            _myTransform.position += currentVelocity * Time.deltaTime;

        // Faces along the actual motion, or toward the target when horizontal speed is below 0.1
        // m/s.
        Vector3 lookDir = Vector3.ProjectOnPlane(currentVelocity, Vector3.up).sqrMagnitude > 0.01f ? currentVelocity : catchUpOffset;
        _myTransform.rotation = EvaluateLevelTraversalRotation(_myTransform.rotation, lookDir, rotationSpeed * Time.deltaTime);
        // Keep only the spin around the vertical axis.
        if (_rb != null)
        {
            Vector3 angularVelocity = _rb.angularVelocity;
            // Pitch and roll spin are cleared so that physics contacts cannot tip the body while
            // gravity is off.
            _rb.angularVelocity = Vector3.up * angularVelocity.y;
        }

        isIdle = false;
        isWalking = false;
        isRunning = false;
        ApplyAnimationState();
        return true;
    }

    /// <summary>
    /// Keeps only the yaw of the current rotation and turns toward the flattened target, so the
    /// result is always upright. A target closer than 0.1 m horizontally keeps the current yaw.
    /// turnBlend is clamped to 0..1.
    /// </summary>
    public static Quaternion EvaluateLevelTraversalRotation(Quaternion currentRotation, Vector3 targetOffset, float turnBlend)
    {
        Vector3 flatTarget = Vector3.ProjectOnPlane(targetOffset, Vector3.up);
        Quaternion levelRotation = Quaternion.Euler(0f, currentRotation.eulerAngles.y, 0f);
        Quaternion desiredRotation = flatTarget.sqrMagnitude > .01f
            ? Quaternion.LookRotation(flatTarget.normalized, Vector3.up)
            : levelRotation;
        return Quaternion.Slerp(levelRotation, desiredRotation, Mathf.Clamp01(turnBlend));
    }

    /// <summary>
    /// Adds a correction proportional to the formation offset, capped at catchUpSpeed, to the
    /// leader's velocity, then caps the total at leaderSpeedLimit + catchUpSpeed. For a leader at
    /// (5,0,0), an offset of (0,0,2), gain 14, catch-up 2.5 and limit 6, the correction (0,0,28) is
    /// cut to (0,0,2.5) and the sum, about 5.59 m/s, stays under 8.5. Every input has a floor of
    /// 0.1.
    /// </summary>
    public static Vector3 EvaluateSharedFlightVelocity(
        Vector3 leaderVelocity, Vector3 formationOffset, float correctionAcceleration,
        float catchUpSpeed, float leaderSpeedLimit)
    {
        // The formation correction is bounded and added on top of the leader's velocity.
        float bounded = Mathf.Max(.1f, catchUpSpeed);
        return Vector3.ClampMagnitude(
            leaderVelocity + Vector3.ClampMagnitude(
                formationOffset * Mathf.Max(.1f, correctionAcceleration), bounded),
            Mathf.Max(.1f, leaderSpeedLimit) + bounded);
    }

    /// <summary>
    /// Safe to call repeatedly. Only the first call after traversal restores gravity and forgets
    /// the water surface.
    /// </summary>
    private void EndSharedTraversal()
    {
        if (!sharedTraversalActive)
            return;

        sharedTraversalActive = false;
        sharedSwimmingActive = false;
        sharedSwimmingSurfaceY = float.NaN;
        if (_rb != null)
            _rb.useGravity = initialUseGravity;
    }

    /// <summary>
    /// Measures the height of the chest bone above the follower root using the animator under the
    /// motion profile. The hierarchy is searched again only when that animator changes. Returns
    /// false with a height of 0 when there is no profile, animator or bone named Chest.
    /// </summary>
    private bool TryGetSwimChestHeight(out float height)
    {
        MidnightStageMotionProfile profile =
            GetComponentInChildren<MidnightStageMotionProfile>();
        Animator animator = profile ? profile.GetComponentInChildren<Animator>() : null;
        if (animator != swimSupportAnimator)
        {
            swimSupportAnimator = animator;
            swimChest = null;
            if (animator)
            {
                foreach (Transform child in animator.GetComponentsInChildren<Transform>())
                {
                    if (child.name != "Chest")
                        continue;
                    swimChest = child;
                    break;
                }
            }
        }

        height = swimChest ? swimChest.position.y - _myTransform.position.y : 0f;
        return swimChest != null;
    }

    /// <summary>
    /// Expects ownerDragonController to be set; the only call comes after TryShareLeaderTraversal
    /// has checked it. A dry exit is walkable floor whose top reaches the swim depth of the chest.
    /// With the surface at 10, a submerge of 0.3, a chest of 0.5 and a clearance of 0.025, the
    /// floor must be at 9.175 or higher. As a side effect it updates the stored water surface.
    /// </summary>
    private bool HasDrySwimmingExit()
    {
        if (LocalWaterSurface.TryGetSurfaceAt(_myTransform.position, out float localSurface))
            sharedSwimmingSurfaceY = localSurface;
        float surfaceY = float.IsNaN(sharedSwimmingSurfaceY) ? ownerDragonController.waterSurfaceY : sharedSwimmingSurfaceY;
        float chestHeight = TryGetSwimChestHeight(out float measuredChestHeight)
            ? Mathf.Max(0f, measuredChestHeight)
            : 0f;
        return WalkingSupport(_myTransform.position, out RaycastHit dryFloor)
            && dryFloor.point.y >= surfaceY - ownerDragonController.swimSurfaceSubmergeDepth
                - chestHeight - groundClearance;
    }

    private void EnterMeanderMode()
    {
        followCatchUpMode = false;
        PickFollowMeanderOffset();
        DampenPlanarVelocity();
    }

    /// <summary>
    /// With the defaults the radius is between max(2.55, 2.7) = 2.7 and max(2.95, 4.1) = 4.1 m, at
    /// a random bearing. The extra 0.25 keeps the range non-empty when the configured radii are
    /// equal or below personal space.
    /// </summary>
    private void PickFollowMeanderOffset()
    {
        float minimumRadius = Mathf.Max(
            personalSpaceDistance + 0.35f,
            Mathf.Min(followMeanderRadius.x, followMeanderRadius.y));
        float maximumRadius = Mathf.Max(
            minimumRadius + 0.25f,
            Mathf.Max(followMeanderRadius.x, followMeanderRadius.y));
        float radius = Random.Range(minimumRadius, maximumRadius);
        float bearing = Random.Range(0f, Mathf.PI * 2f);
        followMeanderOffset = new Vector3(
            Mathf.Cos(bearing) * radius,
            0f,
            Mathf.Sin(bearing) * radius);
        followMeanderTimer = Random.Range(
            Mathf.Min(followMeanderDuration.x, followMeanderDuration.y),
            Mathf.Max(followMeanderDuration.x, followMeanderDuration.y));
    }

    /// <summary>
    /// Turns first and moves only once the heading is within the allowed error. On a sharp reversal
    /// the follower therefore turns on the spot instead of running an arc. At rotationSpeed 3 and
    /// 60 fps, each frame closes about 5 percent of the remaining angle.
    /// </summary>
    private void MoveAndFace(Vector3 direction, float speed)
    {
        if (direction.sqrMagnitude <= 0.001f)
            return;

        // A following companion's heading must not drift with leftover physics spin.
        if (_rb != null && attached && _owner != null)
            _rb.angularVelocity = Vector3.zero;

        _myTransform.rotation = Quaternion.Slerp(
            _myTransform.rotation,
            Quaternion.LookRotation(direction.normalized, Vector3.up),
            rotationSpeed * Time.deltaTime);

        Vector3 desiredPlanar = Vector3.ProjectOnPlane(direction, Vector3.up);
        float maximumTurnError = Mathf.Clamp(maximumWalkingHeadingError, 5f, 60f);
        if (Vector3.Angle(Vector3.ProjectOnPlane(_myTransform.forward, Vector3.up), desiredPlanar)
            > maximumTurnError)
        {
            // While turning, horizontal velocity is zeroed but falling speed is kept.
            if (_rb != null)
                _rb.linearVelocity = new Vector3(0f, _rb.linearVelocity.y, 0f);
            return;
        }

        MovePlanar(_myTransform.forward, speed);
    }

    /// <summary>
    /// Pushes the three gait flags to both the Animator and the life-stage visuals component if
    /// either is present. Each is skipped when missing.
    /// </summary>
    private void ApplyAnimationState()
    {
        // Animator flags drive the walk, run and idle clips.
        if (_animator != null)
        {
            _animator.SetBool("isWalking", isWalking);
            _animator.SetBool("isRunning", isRunning);
            _animator.SetBool("isIdle",    isIdle);
        }

        DragonetteLifeStageVisuals visuals = GetComponent<DragonetteLifeStageVisuals>();
        if (visuals != null)
            visuals.SetLocomotionState(isWalking, isRunning, isIdle);
    }

    /// <summary>
    /// Beyond the radius, the follower is eased toward the nearest edge point, and any sideways
    /// velocity is removed so that only motion along the line to the centre remains. Height is
    /// capped at half the radius above the centre, 8 m for a 16 m radius, and is lowered at the
    /// ground-correction speed.
    /// </summary>
    private void ContainToArea(Vector3 center)
    {
        Vector3 rel = _myTransform.position - center;
        Vector3 horizontal = new Vector3(rel.x, 0, rel.z);
        if (horizontal.magnitude > containmentRadius)
        {
            Vector3 wallReference = center + horizontal.normalized * containmentRadius;
            float blend = Mathf.Clamp01(ContainmentDamping * Time.deltaTime);
            _myTransform.position = Vector3.Lerp(
                _myTransform.position,
                new Vector3(wallReference.x, _myTransform.position.y, wallReference.z),
                blend);
            if (_rb != null)
                _rb.linearVelocity = Vector3.Project(_rb.linearVelocity, horizontal.normalized);
        }

        float maximumRoamHeight = center.y + containmentRadius * .5f;
        if (_myTransform.position.y > maximumRoamHeight)
        {
            float correctedHeight = Mathf.MoveTowards(
                _myTransform.position.y,
                maximumRoamHeight,
                Mathf.Max(.1f, maximumGroundCorrectionSpeed) * Time.deltaTime);
            _myTransform.position = new Vector3(_myTransform.position.x, correctedHeight, _myTransform.position.z);
            if (_rb != null && _rb.linearVelocity.y > 0f)
                _rb.linearVelocity = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
        }
    }

    /// <summary>
    /// Turns a direction and speed into one frame's planar offset, then checks it in order against
    /// resident walkways, other characters and walkable footing. If the footing check fails,
    /// horizontal velocity is zeroed and the follower stays put. At 0.4 m/s and a deltaTime of 0.02
    /// the offset is 0.008 m.
    /// </summary>
    private void MovePlanar(Vector3 direction, float speed)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f) return;
        // A motion profile sets its own pace; personal speed variance applies only without one.
        MidnightStageMotionProfile stageProfile = GetComponentInChildren<MidnightStageMotionProfile>();
        Vector3 planarOffset = direction.normalized * speed * (stageProfile ? 1f : personalSpeedScale) * Time.deltaTime;
        RaycastHit ground;
        Vector3 intendedPosition = _myTransform.position + planarOffset;
        // Resolve the step against resident walkways first.
        intendedPosition = DragonetteCookingFire.ResolveResidentStep(_myTransform.position, intendedPosition);
        planarOffset = intendedPosition - _myTransform.position;
        // Then keep clear of other characters.
        intendedPosition = CharacterCollisionPolicy.ResolveStep(_myTransform, _myTransform.position, intendedPosition);
        planarOffset = intendedPosition - _myTransform.position;
        // Finally require walkable footing before moving; vertical velocity stays with gravity.
        if (!TryResolveWalkingStep(_myTransform.position, intendedPosition, out ground))
        {
            if (_rb != null) _rb.linearVelocity = new Vector3(0f, _rb.linearVelocity.y, 0f);
            return;
        }

        if (_rb != null)
        {
            Vector3 currentVelocity = _rb.linearVelocity;
            // The checked offset is converted back into a velocity, so the physics step covers
            // roughly that distance while keeping gravity's vertical speed.
            Vector3 planarVelocity = planarOffset / Mathf.Max(Time.deltaTime, 0.0001f);
            _rb.linearVelocity = new Vector3(planarVelocity.x, currentVelocity.y, planarVelocity.z);
        }
        else
        {
            _myTransform.position += planarOffset;
        }
    }

    /// <summary>
    /// Rejects steps longer than 2 m horizontally. Otherwise it samples every 0.15 m, so a 0.4 m
    /// step gives ceil(2.67) = 3 samples. Each sample needs walkable ground within the rise and
    /// drop limits measured from the previous sample's support height. It also needs footing at the
    /// left, right and front edges of a foot 0.12 to 0.35 m in radius. ground returns the last
    /// sample's hit.
    /// </summary>
    public bool TryResolveWalkingStep(Vector3 current, Vector3 next, out RaycastHit ground)
    {
        ground = default;
        Vector3 horizontal = Vector3.ProjectOnPlane(next - current, Vector3.up);
        if (horizontal.sqrMagnitude > 4f) return false;
        Vector3 forward = horizontal.sqrMagnitude > .00001f ? horizontal.normalized : transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        CapsuleCollider capsule = _col ? _col : GetComponent<CapsuleCollider>();
        float footRadius = capsule
            ? Mathf.Clamp(capsule.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z), .12f, .35f)
            : .18f;

        const float interval = .15f;
        int segments = Mathf.Max(1, Mathf.CeilToInt(horizontal.magnitude / interval));
        float supportY = current.y;
        for (int i = 1; i <= segments; i++)
        {
            Vector3 sample = Vector3.Lerp(current, next, i / (float)segments);
            // Sampling from the running support height means each sample's probe rejects ground
            // more than one step above the previous sample.
            sample.y = supportY;
            if (!WalkingSupport(sample, out ground)
                || !CanTraverseGroundHeight(
                    ground.point.y + groundClearance - supportY,
                    maximumGroundedStepHeight,
                    maximumGroundedDropHeight))
                return false;
            sample.y = Mathf.Max(supportY, ground.point.y + groundClearance);

            // Check the left, right and leading edges too; the leading edge may use the
            // larger drop allowance.
            if (!HasLevelFooting(sample + right * footRadius, ground.point.y)
                || !HasLevelFooting(sample - right * footRadius, ground.point.y)
                || !HasLevelFooting(sample + forward * footRadius, ground.point.y, maximumGroundedDropHeight))
                return false;
            supportY = ground.point.y + groundClearance;
        }

        return true;
    }

    /// <summary>
    /// A negative maximumDrop means the default: the drop allowed equals the step-up height.
    /// </summary>
    private bool HasLevelFooting(
        Vector3 point, float centreY, float maximumDrop = -1f)
    {
        RaycastHit footing;
        return WalkingSupport(point, out footing)
            && CanTraverseGroundHeight(
                footing.point.y - centreY, maximumGroundedStepHeight,
                maximumDrop < 0f ? maximumGroundedStepHeight : maximumDrop);
    }

    /// <summary>
    /// Start high, then cast downward for walkable ground no higher than one step above the point.
    /// </summary>
    private bool WalkingSupport(Vector3 point, out RaycastHit ground)
    {
        Vector3 probeOrigin = point + Vector3.up * groundSnapProbeHeight;
        // The ray covers from groundSnapProbeHeight above the point down to groundSnapDistance
        // below it. Only walkable hits no higher than one step above the point are kept.
        return TryRaycastGround(probeOrigin, groundSnapProbeHeight + groundSnapDistance,
            out ground, requireWalkable: true,
            maximumSupportY: point.y + maximumGroundedStepHeight);
    }

    /// <summary>
    /// Negative limits count as zero. With limits of 0.55 up and 1.25 down, a delta of 0.6 fails
    /// and -1.0 passes.
    /// </summary>
    public static bool CanTraverseGroundHeight(float heightDelta, float maximumStepUp, float maximumStepDown)
    {
        return heightDelta <= Mathf.Max(0f, maximumStepUp) && heightDelta >= -Mathf.Max(0f, maximumStepDown);
    }

    /// <summary>
    /// With a motion profile, the authored walk or run speed is used. A follower that cannot be
    /// lost and is catching up runs at max(run, leader + min(0.85, run * 0.2)), so with a run of 3
    /// and a leader at 2.8 that is 3.4. Without a profile: roaming uses 0.4 or 0.6, unmatched
    /// following uses 1.2 or 2.0, and matched following uses max(0.35, leader speed).
    /// </summary>
    private float GetMovementSpeed(bool followingLeader, bool catchUp)
    {
        MidnightStageMotionProfile stageProfile = GetComponentInChildren<MidnightStageMotionProfile>();
        if (stageProfile)
        {
            float authoredSpeed = catchUp ? stageProfile.WorldRunSpeed : stageProfile.WorldWalkSpeed;
            // A companion that cannot be lost may sprint modestly ahead of the leader.
            if (followingLeader && catchUp && !allowBecomeLostWhenSeparated)
                return Mathf.Max(authoredSpeed, GetOwnerSpeed() + Mathf.Min(0.85f, authoredSpeed * 0.2f));
            // Otherwise follow at the leader's pace, capped at the authored walk speed.
            if (!followingLeader || !matchOwnerSpeed || catchUp)
                return authoredSpeed;
            // Matched walking follows the leader's pace but is capped at the authored walk speed.
            return Mathf.Min(authoredSpeed, Mathf.Max(minimumOwnerFollowSpeed, GetOwnerSpeed()));
        }

        if (!followingLeader)
            return moveSpeed * (catchUp ? roamCatchUpSpeedMultiplier : 1f);

        if (!matchOwnerSpeed)
            return moveSpeed * (catchUp ? catchUpSpeedMultiplier : followSpeedMultiplier);

        // Match the leader's current pace using whichever controller they are using.
        return Mathf.Max(minimumOwnerFollowSpeed, GetOwnerSpeed());
    }

    /// <summary>
    /// Prefers the controller's target speed, then the leader rigidbody's horizontal speed when
    /// above 0.1 m/s, and otherwise moveSpeed. It also fills the controller cache that
    /// TryShareLeaderTraversal reads.
    /// </summary>
    private float GetOwnerSpeed()
    {
        if (_owner == null) return moveSpeed;

        if (ownerDragonController == null || ownerDragonController.transform != _owner)
            ownerDragonController = _owner.GetComponent<WowDragonController>();

        if (ownerDragonController != null)
            return ownerDragonController.CurrentTargetSpeed;

        if (ownerRigidbody == null || ownerRigidbody.transform != _owner)
            ownerRigidbody = _owner.GetComponent<Rigidbody>();

        if (ownerRigidbody != null)
        {
            Vector3 planarVelocity = ownerRigidbody.linearVelocity;
            planarVelocity.y = 0f;
            if (planarVelocity.sqrMagnitude > 0.01f)
                return planarVelocity.magnitude;
        }

        return moveSpeed;
    }

    /// <summary>
    /// Returns the full rigidbody velocity, including its vertical part. Without a rigidbody it
    /// estimates velocity as the leader's forward times its speed.
    /// </summary>
    private Vector3 GetOwnerVelocity()
    {
        if (_owner == null)
            return Vector3.zero;

        if (ownerRigidbody == null || ownerRigidbody.transform != _owner)
            ownerRigidbody = _owner.GetComponent<Rigidbody>();

        return ownerRigidbody != null
            ? ownerRigidbody.linearVelocity
            : _owner.forward * GetOwnerSpeed();
    }

    /// <summary>
    /// Pushes the follower straight outward when it is closer to the centre than max(personalSpace,
    /// FollowDistance). A follower exactly on the centre has no outward direction and is left
    /// alone.
    /// </summary>
    private void KeepPersonalSpace(Vector3 center)
    {
        Vector3 away = _myTransform.position - center;
        away.y = 0f;
        float distance = away.magnitude;
        float preferredDistance = Mathf.Max(personalSpaceDistance, FollowDistance);
        if (distance <= 0.001f || distance >= preferredDistance) return;

        Vector3 retreatDirection = away / distance;
        float retreatSpeed = Mathf.Max(personalSpacePushSpeed, GetOwnerSpeed());
        MovePlanar(retreatDirection, retreatSpeed);
    }

    /// <summary>
    /// The follower becomes a roaming resident where it stands. Its new origin is here, not its
    /// former home.
    /// </summary>
    private void BecomeLostHere()
    {
        EndSharedTraversal();
        attached = false;
        _owner = null;
        ownerDragonController = null;
        ownerRigidbody = null;
        _origin = _myTransform.position;
        DampenPlanarVelocity();
    }

    /// <summary>
    /// Crystal travel moves the whole party; it starts a recovery cooldown instead of losing the dragonette.
    /// </summary>
    public void NotifyCrystalTravel(IslandCrystalTravel owner)
    {
        // Ignored unless the travel object exists and is moving the whole party.
        if (!owner || !owner.IsCommittingParty)
            return;

        EndSharedTraversal();
        TeleportRecoveryRevision++;
        DampenPlanarVelocity();
        // Starting the cooldown blocks both the lost-at-distance check and stuck recovery while
        // the party settles after travel.
        teleportRecoveryAvailableAt = Time.time
            + Mathf.Max(10f, teleportRecoveryCooldownSeconds);
    }

    /// <summary>
    /// Teleports to a point behind the leader at max(3.2, FollowDistance + 0.5) m, lowered onto the
    /// ground there when ground is found. It bumps the revision, starts the cooldown and logs the
    /// reason. Fails only when there is no leader.
    /// </summary>
    private bool RecoverNearLeader(string reason)
    {
        if (_owner == null) return false;

        Vector3 recoveryTarget = _owner.position - _owner.forward * Mathf.Max(safeRecoveryDistance, FollowDistance + 0.5f);
        _myTransform.position = ProjectPointNearGround(recoveryTarget);
        TeleportRecoveryRevision++;
        DampenPlanarVelocity();
        teleportRecoveryAvailableAt = Time.time + Mathf.Max(10f, teleportRecoveryCooldownSeconds);
        Debug.Log(
            $"DRAGONETTE_FOLLOW_TELEPORT name='{name}' reason='{reason}' " +
            $"cooldown={Mathf.Max(10f, teleportRecoveryCooldownSeconds):0.0}s following={attached}.",
            this);
        return true;
    }

    /// <summary>
    /// Allows a recovery only when no enabled renderer of the active visual has bounds inside the
    /// main camera's frustum. The test uses bounding boxes, so a follower hidden behind scenery
    /// still counts as visible. With no main camera or no visual it returns false.
    /// </summary>
    private bool CanRecoverOutOfSight()
    {
        Camera camera = Camera.main;
        if (camera == null) return false;
        DragonetteLifeStageVisuals visuals = GetComponent<DragonetteLifeStageVisuals>();
        GameObject visual = visuals == null ? gameObject : visuals.ActiveVisual;
        if (visual == null) return false;

        Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(camera);
        Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer renderer in renderers)
        {
            if (renderer != null && renderer.enabled && !renderer.forceRenderingOff
                && GeometryUtility.TestPlanesAABB(frustum, renderer.bounds))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A recovery needs all of these: following in catch-up on foot, at least max(3, catch-up stop)
    /// m from the leader, moving less than 0.08 m, past the cooldown, and stationary for at least 8
    /// seconds. It also needs bad geometry and no visibility to the camera. Any failure before the
    /// timer step resets the timer and the baseline.
    /// </summary>
    private void UpdateStuckRecovery()
    {
        if (!attached || _owner == null || sharedTraversalActive || !followCatchUpMode)
        {
            stuckTimer = 0f;
            stuckProgressPosition = _myTransform.position;
            return;
        }

        Vector3 toOwner = _owner.position - _myTransform.position;
        toOwner.y = 0f;
        Vector3 progress = _myTransform.position - stuckProgressPosition;
        progress.y = 0f;
        if (toOwner.magnitude < Mathf.Max(stuckRecoveryMinimumDistance, catchUpStopDistance)
            || progress.magnitude > 0.08f)
        {
            stuckTimer = 0f;
            stuckProgressPosition = _myTransform.position;
            return;
        }

        if (Time.time < teleportRecoveryAvailableAt)
        {
            stuckTimer = 0f;
            stuckProgressPosition = _myTransform.position;
            return;
        }

        // Time accumulates only while every earlier condition holds, so a single small movement
        // restarts the count.
        stuckTimer += Time.deltaTime;
        float requiredDelay = Mathf.Max(8f, stuckRecoverySeconds);
        if (!IsSustainedStuckRecoveryEligible(
            attached, followCatchUpMode, sharedTraversalActive, toOwner.magnitude,
            Mathf.Max(stuckRecoveryMinimumDistance, catchUpStopDistance), stuckTimer, requiredDelay))
            return;

        bool invalidGeometry = NeedsGeometryRecovery();
        // If geometry is fine or the follower is on screen, the timer keeps its value. Recovery is
        // therefore tried again each frame once the follower becomes eligible.
        if (!invalidGeometry || !CanRecoverOutOfSight() || !RecoverNearLeader("invalid-geometry"))
            return;

        stuckTimer = 0f;
        stuckProgressPosition = _myTransform.position;
    }

    /// <summary>
    /// Geometry counts as bad in three cases: no walkable floor under the follower, the collider
    /// sunk more than one step height into non-character scenery, or falling faster than 2 m/s
    /// after the stuck delay.
    /// </summary>
    private bool NeedsGeometryRecovery()
    {
        if (WalkingSupport(_myTransform.position, out _))
            return false;

        if (_col != null && _col.enabled)
        {
            Vector3 center = _col.bounds.center;
            Vector3 extents = _col.bounds.extents;
            Collider[] blockers = Physics.OverlapSphere(
                center, extents.magnitude, groundLayers, QueryTriggerInteraction.Ignore);
            foreach (Collider blocker in blockers)
            {
                if (!blocker || blocker.transform.IsChildOf(_myTransform) || CharacterCollisionPolicy.IsCharacterCollider(blocker))
                    continue;
                if (Physics.ComputePenetration(_col, _col.transform.position, _col.transform.rotation,
                    blocker, blocker.transform.position, blocker.transform.rotation,
                    out Vector3 _, out float distance) && distance > maximumGroundedStepHeight)
                    return true;
            }
        }

        // The fall check makes sure a short drop is not mistaken for falling through the world.
        return _rb != null && _rb.linearVelocity.y < -2f && stuckTimer >= Mathf.Max(8f, stuckRecoverySeconds);
    }

    /// <summary>
    /// Pure version of the timing check. The delay has a floor of 8 seconds, whatever is
    /// configured.
    /// </summary>
    public static bool IsSustainedStuckRecoveryEligible(
        bool isFollowing,
        bool isCatchUp,
        bool isSharingTraversal,
        float leaderDistance,
        float minimumDistance,
        float stationarySeconds,
        float configuredDelay)
    {
        return isFollowing
               && isCatchUp
               && !isSharingTraversal
               && leaderDistance >= minimumDistance
               && stationarySeconds >= Mathf.Max(8f, configuredDelay);
    }

    /// <summary>
    /// Bind an existing dragonette to follow an existing player. No companion
    /// object is instantiated and the conch's resident origin remains untouched.
    /// </summary>
    public void BeginFollowing(Transform owner, bool reliable)
    {
        // Shared traversal ends only when the leader changes, so rebinding the same leader does
        // not interrupt flight.
        if (_owner != owner)
            EndSharedTraversal();

        _owner = owner;
        attached = owner != null;
        // A reliable follower cannot be lost. Beyond TeleportDistance it switches to catch-up
        // instead.
        allowBecomeLostWhenSeparated = !reliable;
        ownerDragonController = null;
        ownerRigidbody = null;
        // The cooldown is reset to now, so separation and stuck recovery may act right away for
        // the new leader.
        teleportRecoveryAvailableAt = Time.time;
        Vector3 currentOffset = owner == null ? Vector3.zero : owner.position - _myTransform.position;
        currentOffset.y = 0f;
        // The follower starts in catch-up only when it is already farther than
        // catchUpStartDistance horizontally.
        followCatchUpMode = owner != null && currentOffset.magnitude > catchUpStartDistance;
        PickFollowMeanderOffset();
    }

    /// <summary>Release a dragonette from its player without deleting the resident.</summary>
    public void StopFollowing(Vector3 roamOrigin)
    {
        // Gravity is restored and the roam centre set before the follower returns to roaming.
        EndSharedTraversal();
        attached = false;
        _owner = null;
        _origin = roamOrigin;
        ownerDragonController = null;
        ownerRigidbody = null;
        DampenPlanarVelocity();
    }

    /// <summary>
    /// Removes about 10 * deltaTime of the horizontal velocity each frame: at 50 fps, 20 percent
    /// goes and 80 percent stays. Vertical velocity is untouched.
    /// </summary>
    private void DampenPlanarVelocity()
    {
        if (_rb == null) return;
        Vector3 velocity = _rb.linearVelocity;
        float blend = Mathf.Clamp01(10f * Time.deltaTime);
        Vector3 planar = Vector3.Lerp(new Vector3(velocity.x, 0f, velocity.z), Vector3.zero, blend);
        _rb.linearVelocity = new Vector3(planar.x, velocity.y, planar.z);
    }

    /// <summary>
    /// Accepts any slope, and also ground above the point within groundSnapProbeHeight. It lifts
    /// the result by groundClearance.
    /// </summary>
    private Vector3 ProjectPointNearGround(Vector3 position)
    {
        Vector3 probeOrigin = position + Vector3.up * groundSnapProbeHeight;
        float probeDistance = groundSnapProbeHeight + groundSnapDistance;
        if (TryRaycastGround(probeOrigin, probeDistance, out RaycastHit hit))
            return hit.point + Vector3.up * groundClearance;
        // Without ground below, keep the requested position.
        return position;
    }

    /// <summary>
    /// RaycastAll returns hits in no set order, so the nearest accepted hit is picked by hand. Hits
    /// on this object's children, on home structures and on characters are skipped. In walkable
    /// mode, hits above maximumSupportY or steeper than 34 degrees are skipped as well.
    /// </summary>
    private bool TryRaycastGround(
        Vector3 origin,
        float distance,
        out RaycastHit nearestHit,
        bool requireWalkable = false,
        float maximumSupportY = float.PositiveInfinity)
    {
        nearestHit = default;
        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, distance, groundLayers, QueryTriggerInteraction.Ignore);
        float nearestDistance = float.MaxValue;
        bool found = false;

        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].collider != null && hits[i].collider.transform.IsChildOf(_myTransform)) continue;
            if (recoveryController != null && recoveryController.IsHomeStructureCollider(hits[i].collider)) continue;
            // Two overlapping authored capsules commonly make each other ground. A hit on another
            // playable/following character is therefore never architecture or terrain for support
            // probing, even when Unity reports that character on the default layer or its mask.
            if (CharacterCollisionPolicy.IsCharacterCollider(hits[i].collider)) continue;
            bool belowCurrentFoot = hits[i].point.y <= maximumSupportY;
            bool stableSurface = Vector3.Angle(hits[i].normal, Vector3.up) <= 34f;
            if (requireWalkable && (!belowCurrentFoot || !stableSurface)) continue;
            if (hits[i].distance < nearestDistance)
            {
                nearestDistance = hits[i].distance;
                nearestHit = hits[i];
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Current floor beneath the live follower, or its own position when no floor is found.
    /// </summary>
    public bool TryGetGroundPoint(out Vector3 point)
    {
        // The probe starts at least 0.5 m up and reaches at least 1 m, so small configured values
        // still find the floor. Any slope is accepted.
        Vector3 probeOrigin = _myTransform.position + Vector3.up * Mathf.Max(0.5f, groundSnapProbeHeight);
        float probeDistance = Mathf.Max(1f, groundSnapProbeHeight + groundSnapDistance);
        if (TryRaycastGround(probeOrigin, probeDistance, out RaycastHit hit))
        {
            point = hit.point;
            return true;
        }
        point = _myTransform.position;
        return false;
    }

    /// <summary>
    /// Eases the root toward walkable ground plus clearance at up to maximumGroundCorrectionSpeed,
    /// or jumps there when immediate. Differences under 1 cm are ignored. Without walkable support
    /// it does nothing, so gravity takes over.
    /// </summary>
    private void SnapToGround(bool immediate = false)
    {
        if (!WalkingSupport(_myTransform.position, out RaycastHit groundHit)) return;

        Vector3 regularTargetPosition = groundHit.point + Vector3.up * groundClearance;

        // On a slope, lift an upright capsule so its rounded base rests on the contact.
        CapsuleCollider capsule;
        if (_col)
        {
            capsule = _col;
            if (capsule != null && !capsule.isTrigger && capsule.direction == 1)
            {
                float supportRadius = capsule.radius * Mathf.Max(
                    Mathf.Abs(capsule.transform.lossyScale.x),
                    Mathf.Abs(capsule.transform.lossyScale.z));
                // Lifts an upright capsule's rounded base onto a slope. With a radius of 0.2 on a
                // 30 degree slope (normal.y 0.866), the lift is 0.2 * (1.155 - 1) = 0.031 m.
                regularTargetPosition.y += supportRadius * (1f / groundHit.normal.y - 1f);
            }
        }

        float verticalError = regularTargetPosition.y - _myTransform.position.y;
        if (Mathf.Abs(verticalError) < 0.01f) return;
        float correctedHeight = immediate
            ? regularTargetPosition.y
            : Mathf.MoveTowards(
                _myTransform.position.y,
                regularTargetPosition.y,
                Mathf.Max(.1f, maximumGroundCorrectionSpeed) * Time.deltaTime);
        _myTransform.position = new Vector3(
            _myTransform.position.x,
            correctedHeight,
            _myTransform.position.z);
        if (_rb != null)
        {
            Vector3 velocity = _rb.linearVelocity;
            // Vertical velocity is cleared only when it works against the correction, so the snap
            // and the physics do not fight each other.
            if ((verticalError < 0f && velocity.y > 0f) || (verticalError > 0f && velocity.y < 0f))
                _rb.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
        }
    }

    /// <summary>
    /// Each frame: drop a leader that has been destroyed, update the grounded flag, follow or try
    /// to attach, roam if still unattached, check for being stuck, then snap to the ground unless
    /// sharing flight or swimming.
    /// </summary>
    void Update()
    {
        if (attached && _owner == null) attached = false;

        Vector3 groundedOrigin = _myTransform.position;
        // The grounded probe starts at the collider's centre height and reaches groundedDistance
        // down. It accepts any surface slope.
        if (_col != null) groundedOrigin += _myTransform.up * _col.center.y;
        bool grounded = TryRaycastGround(groundedOrigin, groundedDistance, out groundHit);
        if (_animator != null) _animator.SetBool("isGrounded", grounded);

        if (attached && _owner != null)
        {
            MovementScript(_owner.transform, _owner.transform.position);
        }
        else
        {
            if (automaticAttachmentEnabled)
            {
                // Attaches to a Player-tagged object within 2 m of this follower (measured from
                // its position plus adjust) by setting the fields directly, without
                // BeginFollowing. If several are near, the last one found wins. A follower
                // attached here does not move until the next frame.
                foreach (GameObject gameObject in GameObject.FindGameObjectsWithTag("Player"))
                {
                    if (Vector3.Distance(gameObject.transform.position + adjust, _myTransform.position) < 2f)
                    {
                        attached = true;
                        _owner = gameObject.transform;
                    }
                }
            }
        }

        if (!attached)
        {
            // Roaming passes its own transform as the leader and _origin as the centre.
            MovementScript(_myTransform, _origin);
        }

        UpdateStuckRecovery();

        // Shared traversal controls height itself, so snapping to the ground would pull a flying
        // or swimming follower down.
        if (!sharedTraversalActive)
            SnapToGround();
    }

#endregion

#endregion
}
