/*
 * Drives a third-person dragon on a Unity Rigidbody whose built-in gravity is switched off. Update
 * reads keyboard, mouse, gamepad, joystick and touch input, then settles water contact, swimming
 * and mode changes. FixedUpdate probes the ground again and applies walking, swimming or flying
 * velocity, flight energy and height ceilings. LateUpdate poses the visual model and places the
 * follow camera against obstacles, cave roofs and shelter roofs. All three passes share the
 * grounded, swimming, flying and forced-descent flags, and animator parameters are written only
 * when the selected visual animator declares them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.CharacterReview;
using DradeRa.Combat;
using DradeRa.Creatures.Dragonettes;
using DradeRa.CameraSystem;
using DradeRa.InputControls;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;

/// <summary>
/// Awake fetches the Rigidbody and Collider without null checks, so both attributes matter.
/// DefaultExecutionOrder(50) runs this component's Update, FixedUpdate and LateUpdate after
/// components with a lower order in the same frame.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Collider))]
[DefaultExecutionOrder(50)]
public sealed class WowDragonController : MonoBehaviour
{
    /// <summary>
    /// Stays true from the start of a scripted leap until its landing settle completes or it is
    /// cancelled. Ground probing and the animator pose both read it.
    /// </summary>
    private bool nativeLeapActive;
    /// <summary>
    /// True while the Jump animation plays its crouch but the upward impulse has not yet been
    /// applied. It is only set when the leap starts on the ground.
    /// </summary>
    private bool nativeLeapPending;
    /// <summary>
    /// Read once from the process command line. It lets TryBeginNativeLeap accept a controller that
    /// overrides a clip with the review leap clip, even when the leap library does not support that
    /// controller.
    /// </summary>
    private bool nativeLeapReviewEnabled = System.Environment.GetCommandLineArgs().Contains("-dragonLocomotionReview");
    private float nativeLeapStarted;
    private float nativeLeapLaunched;
    /// <summary>
    /// A value of -1 means the leap has not yet touched down. TickNativeLeapPhysics sets it from
    /// the physics step.
    /// </summary>
    private float nativeLeapLanded = -1f;
    /// <summary>
    /// Set by PresentNativeLeap on the first rendered frame after physics landing. The settle blend
    /// therefore starts from a render-frame time rather than a fixed-step time.
    /// </summary>
    private float nativeLeapVisualLanded = -1f;
    /// <summary>
    /// The animator and controller captured when the leap starts. If the active visual or its
    /// controller changes mid-leap, the leap is cancelled so Play is never driven on a swapped rig.
    /// </summary>
    private Animator nativeLeapAnimator;
    private RuntimeAnimatorController nativeLeapController;
    /// <summary>
    /// Loaded lazily from Resources on the first leap attempt and reused afterwards. If the asset
    /// is missing, the load is retried on later attempts.
    /// </summary>
    private DragonetteLeapLibrary nativeLeapLibrary;
    /// <summary>
    /// A hidden trigger sphere, created on demand and enabled only around penetration queries. It
    /// is destroyed in OnDestroy.
    /// </summary>
    private SphereCollider cameraClearanceShape;
    /// <summary>
    /// Shelter whose colliders are cached in cameraShelterColliders. The cache is rebuilt only when
    /// the roof resolves to a different ShelterCameraBoundary.
    /// </summary>
    private Transform cameraClearanceShelter;
    private Collider[] cameraShelterColliders;
    /// <summary>
    /// Null means flight capacity comes from maxFlightEnergySeconds. A value of positive infinity
    /// disables energy drain entirely.
    /// </summary>
    private float? reviewFlightCapacity;
    /// <summary>
    /// Length of the upward rays that look for a shelter roof above the camera target and each
    /// footprint sample.
    /// </summary>
    [SerializeField, Min(2f)]
    private float cameraShelterProbeHeight = 24f;
    [SerializeField, Min(0f)]
    private float cameraShelterInset = 0.08f;
    /// <summary>
    /// Preallocated buffer for the roof probes. Any hits beyond the 24th are dropped by
    /// RaycastNonAlloc.
    /// </summary>
    private readonly RaycastHit[] cameraRoofHits = new RaycastHit[24];
    /// <summary>
    /// Leap phases are normalized times in the Jump state. The crouch lasts 0.14 s and maps to
    /// phases 0 to 0.14. Airborne phases then run up to 0.85, and after landing the settle blends
    /// from 0.86 to 1 over 0.22 s.
    /// </summary>
    private const float LeapPreparationSeconds = 0.14f, LeapFlightStart = 0.14f;
    private const float LeapForeCatch = 0.86f, LeapSettleSeconds = 0.22f;
    public Transform cameraTransform;
    public Animator visualAnimator;
    public Animator groundedVisualAnimator;
    public Animator flyingVisualAnimator;
    public GameObject projectilePrefab;
    public Transform projectileOrigin;

    [Header("Ground Movement")]
    public float walkSpeed = 2.2f;
    public float runSpeed = 4.2f;
    /// <summary>
    /// In this class sprintSpeed is only the divisor that normalizes the animator Speed parameter.
    /// Ground movement itself uses walkSpeed and runSpeed.
    /// </summary>
    public float sprintSpeed = 5.8f;
    /// <summary>
    /// Multiplies the ground target speed whenever forward input is negative. For example, with
    /// runSpeed 4.2 a backpedal runs at 2.31.
    /// </summary>
    public float backpedalScale = 0.55f;
    /// <summary>
    /// Scales sidestep input before the combined input vector is clamped to length 1.
    /// </summary>
    public float strafeScale = 0.82f;
    /// <summary>
    /// Rate in units per second squared used by MoveTowards for planar speed and for vertical speed
    /// while flying or swimming. At 18 and a 0.02 s step, speed changes by 0.36 per step.
    /// </summary>
    public float acceleration = 18f;
    /// <summary>
    /// Used instead of acceleration when the dragon is grounded with no planar input.
    /// </summary>
    public float idleBrakeAcceleration = 48f;
    /// <summary>
    /// Fraction of acceleration used while airborne without flying or swimming. With 18 and 0.38,
    /// the airborne rate is 6.84.
    /// </summary>
    public float airControl = 0.38f;
    /// <summary>
    /// Keyboard or stick turn rate in degrees per second. At 105 and a 0.02 s step, the body turns
    /// 2.1 degrees per step.
    /// </summary>
    public float keyboardTurnDegrees = 105f;
    /// <summary>
    /// Exponential rate at which the body turns toward its look direction. The per-step blend is 1
    /// - e^(-sharpness·dt).
    /// </summary>
    public float mouseTurnSharpness = 22f;
    [Range(0f, 1f), Tooltip("Visual banking applied while deliberately turning in flight. Backward and sidestep flight do not steer the dragon.")]
    public float flightTurnBankScale = 0.35f;
    [Min(20f)]
    public float gamepadLookDegreesPerSecond = 135f;

    [Header("Jump, Swim, Fly")]
    public float jumpVelocity = 6f;
    /// <summary>
    /// Applied manually each physics step, because Start disables the Rigidbody's own gravity.
    /// </summary>
    public float gravity = 22f;
    /// <summary>
    /// Caps downward speed while grounded without planar input, so the body settles onto ground
    /// without building fall speed.
    /// </summary>
    public float groundedStickForce = 4.5f;
    [Tooltip("Small downward bias added to slope-following movement. Keep this far below groundedStickForce.")]
    public float groundSlopeAdhesion = 0.65f;
    [Tooltip("Prevents the ground probe from immediately cancelling a newly started jump.")]
    public float jumpGroundIgnoreSeconds = 0.16f;
    public float swimSpeed = 2.8f;
    public float swimVerticalSpeed = 2.4f;
    public float flySpeed = 5.6f;
    public float flyVerticalSpeed = 4f;
    /// <summary>
    /// Applied to flying and swimming speeds while a boost input is held. It is never below 1.
    /// </summary>
    public float shiftFlySwimSpeedMultiplier = 1.8f;
    public float swimVisualLift = 0f;
    /// <summary>
    /// A jump press that cannot jump, arriving within this many seconds of the previous recorded
    /// press, starts flight instead.
    /// </summary>
    public float doubleJumpFlyWindow = 0.55f;
    /// <summary>
    /// During the launch, upward speed is at least body height divided by this duration. A 1.4 m
    /// body and 0.4 s give 3.5 m/s.
    /// </summary>
    public float flightLaunchDuration = 0.4f;
    public float flightAnimationDelay = 0.4f;
    /// <summary>
    /// Grace period after leaving ground during which CanJump still allows a jump.
    /// </summary>
    public float coyoteTime = 0.18f;
    public float groundProbeDistance = 0.35f;
    /// <summary>
    /// Defaults to every layer. The same mask filters ground probes, camera obstruction casts and
    /// shelter roof probes.
    /// </summary>
    public LayerMask groundLayers = ~0;
    /// <summary>
    /// Awake copies this into defaultWaterSurfaceY. The live value is then overwritten from touched
    /// LocalWaterSurface owners and falls back to the default when none resolves.
    /// </summary>
    public float waterSurfaceY = 10.25f;
    /// <summary>
    /// The swim sample point must sit at least this far below the surface to count as submerged.
    /// Entering swimming and refreshing contact grace both use that test.
    /// </summary>
    public float swimSubmergeDepth = 0.18f;
    /// <summary>
    /// Depth below the waterline at which a surface swimmer's sample point is held.
    /// </summary>
    public float swimSurfaceSubmergeDepth = 0.025f;
    [Range(0f, 1f)]
    public float swimSampleHeight = 0.28f;
    public float swimSurfacePadding = 0.04f;
    /// <summary>
    /// Seconds that swimming stays allowed after the last submerged water contact. This bridges
    /// brief trigger gaps.
    /// </summary>
    public float swimContactGrace = 0.2f;
    /// <summary>
    /// Minimum height above the water surface for the camera while swimming at the surface.
    /// </summary>
    public float swimSurfaceCameraClearance = 0.3f;
    public float swimSurfaceTargetClearance = 0.45f;
    public float swimGroundClearance = 0.12f;
    /// <summary>
    /// Maximum upward correction speed used to keep a swimming body above the floor.
    /// </summary>
    public float swimGroundCorrectionSpeed = 6f;
    public float swimVisualLiftSpeed = 3f;

    [Header("Flight Limits")]
    public float maxFlightEnergySeconds = 30f;
    /// <summary>
    /// Energy regained per second while grounded or swimming and not flying. An empty 30 s battery
    /// refills in 7.5 s.
    /// </summary>
    public float flightEnergyRechargePerSecond = 4f;
    /// <summary>
    /// Forced descent speed ramps quadratically from the start speed to the maximum speed over the
    /// ramp seconds once energy runs out.
    /// </summary>
    public float forcedDescentStartSpeed = 1.4f;
    public float forcedDescentMaxSpeed = 9.5f;
    public float forcedDescentRampSeconds = 3f;
    public float flightCeilingPadding = 0.45f;
    /// <summary>
    /// Lower bound for the open-world ceiling. IsInCaveScene also uses it as a height threshold
    /// when the CrystalCave scene is loaded.
    /// </summary>
    public float fallbackMainFlightCeilingY = 320f;
    public float fallbackCaveFlightCeilingY = 32f;
    /// <summary>
    /// Minimum seconds between ceiling rescans outside caves. It is never below 0.25.
    /// </summary>
    public float flightCeilingScanInterval = 1.5f;
    public bool showFlightEnergyMeter = true;

    [Header("Landing Feedback")]
    public float hardLandingSpeed = 8f;
    public float shockwaveDuration = 0.45f;
    public float shockwaveStartRadius = 0.35f;
    public float shockwaveEndRadius = 2.6f;
    public Color shockwaveColor = new Color(0.64f, 0.86f, 1f, 0.72f);
    [Tooltip("URP material used by the soft landing-cloud particles.")]
    public Material landingDustMaterial;
    [Tooltip("URP material used by the sharper outward ground flecks.")]
    public Material landingFleckMaterial;
    [Tooltip("URP material used by the expanding ground ring.")]
    public Material landingShockwaveMaterial;
    public Color landingDustColor = new Color(0.72f, 0.66f, 0.54f, 0.5f);

    [Header("Camera")]
    public Vector3 cameraTargetOffset = new Vector3(0f, 1.15f, 0f);
    /// <summary>
    /// Orbit distance behind the camera target. Scroll input changes it within the min and max
    /// camera distances.
    /// </summary>
    public float cameraDistance = 6f;
    public float minCameraDistance = 2.5f;
    public float maxCameraDistance = 11.5f;
    public float cameraZoomSpeed = 4f;
    public float cameraYawSensitivity = 3.8f;
    public float cameraPitchSensitivity = 3f;
    public float cameraFollowSharpness = 18f;
    /// <summary>
    /// Radius used by every camera sphere cast and clearance test, and by the roof spacing checks.
    /// </summary>
    public float cameraCollisionRadius = 0.38f;
    public Vector3 flyingCameraTargetOffset = new Vector3(0f, 1.35f, 0f);
    [HideInInspector]
    public float flyingCameraBoundsWeight = 0.85f;
    /// <summary>
    /// How far to raise the camera, or its aim point, when a flying view is blocked.
    /// </summary>
    public float flyingCameraOcclusionLift = 1.15f;
    /// <summary>
    /// Minimum height the camera keeps above ground found beneath it. It also limits which
    /// non-terrain surfaces count as ground for the camera.
    /// </summary>
    public float cameraGroundClearance = 0.6f;
    public float minPitch = -35f;
    public float maxPitch = 62f;

    [Header("Fireball")]
    public KeyCode primaryFireKey = KeyCode.G;
    public KeyCode alternateFireKey = KeyCode.F;
    /// <summary>
    /// Seconds between fireballs fired through HandleFireInput.
    /// </summary>
    public float fireCooldown = 0.35f;
    public float fireballSpeed = 28f;
    public float fireballLifetime = 6f;

    [Header("Visual Grounding")]
    public float visualGroundClearance = 0.22f;
    public float visualGroundCorrectionSpeed = 60f;
    [Tooltip("Pitches the rendered dragon up and down to match the ground in its facing direction. Roll remains level for cross-slope traversal.")]
    public bool alignVisualToForwardSlope = true;
    /// <summary>
    /// Upper bound, in degrees, on the visual nose pitch taken from the ground normal.
    /// </summary>
    [Range(0f, 55f)]
    public float maxVisualSlopePitch = 38f;
    [Min(0.1f)]
    public float visualSlopePitchSharpness = 10f;
    [Range(0f, 8f)]
    public float visualSlopePitchDeadZone = 1.25f;
    /// <summary>
    /// Optional paw transforms. Grounding correction uses them only when the array is non-empty and
    /// every entry is assigned.
    /// </summary>
    public Transform[] visualGroundContacts;
    public float visualGroundContactHeight;

    private Rigidbody body;
    private Collider bodyCollider;
    /// <summary>
    /// The collider's original material, used while standing. The moving material is a frictionless
    /// copy that keeps its bounce settings, so walking does not drag against the ground.
    /// </summary>
    private PhysicsMaterial standingContactMaterial;
    private PhysicsMaterial movingContactMaterial;
    private Renderer[] visualRenderers;
    /// <summary>
    /// Hashes of the parameters the current visual animator declares. The Set helpers skip any
    /// parameter missing from this set.
    /// </summary>
    private readonly HashSet<int> animatorParameters = new HashSet<int>();

    private Vector3 desiredPlanarVelocity;
    /// <summary>
    /// Planar velocity smoothed toward the input target by MoveTowards. It feeds both the body and
    /// the animator speed.
    /// </summary>
    private Vector3 currentPlanarVelocity;
    private bool grounded;
    private bool swimming;
    private bool flying;
    private bool jumpPressed;
    /// <summary>
    /// True on the frame a controller ascend button goes down. It both counts as a jump press and
    /// can start flight directly.
    /// </summary>
    private bool controllerAscendPressed;
    private bool rightMouseHeld;
    private bool leftMouseHeld;
    private bool bothMouseHeld;
    private float forwardInput;
    private float strafeInput;
    private float turnInput;
    private float verticalInput;
    /// <summary>
    /// Camera orbit angles in degrees. Pitch is clamped to the min and max pitch whenever input
    /// changes it.
    /// </summary>
    private float yaw;
    private float pitch = 18f;
    private float nextFireTime;
    /// <summary>
    /// Timestamps start at -10 so that time-window checks are false before the first real event.
    /// </summary>
    private float lastJumpPressedTime = -10f;
    private float lastGroundedTime = -10f;
    private float groundProbeIgnoreUntil = -10f;
    /// <summary>
    /// Time until which water contact keeps swimming alive. Zero forces the grace period to end
    /// immediately.
    /// </summary>
    private float waterContactUntil;
    private int waterTriggerContacts;
    /// <summary>
    /// Water triggers currently touched. Destroyed or inactive entries are pruned before each
    /// surface resolve.
    /// </summary>
    private readonly HashSet<Collider> waterContactColliders = new HashSet<Collider>();
    private float defaultWaterSurfaceY;
    private float flightEnergy;
    private float flightStartedTime = -10f;
    private float forcedDescentStartedTime = -10f;
    private float nextFlightCeilingScanTime;
    /// <summary>
    /// Positive infinity means no flight ceiling applies.
    /// </summary>
    private float cachedFlightCeilingY = float.PositiveInfinity;
    /// <summary>
    /// Values from before this step's ground probe, used to detect the airborne-to-grounded
    /// transition and its impact speed.
    /// </summary>
    private float previousVerticalVelocity;
    private float strongestFallSpeed;
    private bool previousGrounded;
    private readonly List<Collider> caveRoofs = new List<Collider>();
    /// <summary>
    /// Signature of the loaded scene set when caveRoofs was built. A mismatch triggers a rebuild of
    /// the list.
    /// </summary>
    private int roofSceneSignature = int.MinValue;
    private bool forcedDescent;
    /// <summary>
    /// Local pose the visual returns to when modes change. Grounding correction rewrites it so
    /// later offsets build on the corrected height.
    /// </summary>
    private Vector3 visualBaseLocalPosition;
    /// <summary>
    /// Chest joint of an anatomical dragonette rig. When set, it replaces the collider bounds as
    /// the swim sample point.
    /// </summary>
    private Transform anatomicalSwimChest;
    /// <summary>
    /// Latch that keeps a swimmer treated as at the surface once it reaches the waterline. It
    /// clears on diving, on leaving the water or on a change of owning water body.
    /// </summary>
    private bool swimSurfaceHeld;
    private readonly List<Terrain> flightCeilingTerrains = new List<Terrain>();
    private readonly List<CatBatFlightPath> flightCeilingPaths = new List<CatBatFlightPath>();
    private readonly List<Renderer> flightCeilingCatBats = new List<Renderer>();
    private readonly List<Renderer> flightCeilingCaveWalls = new List<Renderer>();
    private int flightCeilingSceneSignature = int.MinValue;
    private int flightCeilingDiscoveryCount;
    /// <summary>
    /// Water owner whose surface was last resolved. A different owner resets the surface hold
    /// instead of tracking smoothly.
    /// </summary>
    private LocalWaterSurface resolvedWaterOwner;
    /// <summary>
    /// Normal of the last ground hit, or up when airborne. Slope movement and the visual pitch both
    /// use it.
    /// </summary>
    private Vector3 groundNormal = Vector3.up;
    private Quaternion visualBaseLocalRotation;
    /// <summary>
    /// Smoothed visual slope pitch in degrees. It is reset to zero when the visual animator
    /// changes.
    /// </summary>
    private float currentVisualSlopePitch;

    public bool IsPerformingNativeLeap => nativeLeapActive;
    public float NativeLeapPhase { get; private set; }

    /// <summary>
    /// The leap is used only when the current controller is supported by the leap library, or, in
    /// review mode, when its overrides include the review clip. A grounded start crossfades into
    /// Jump and defers the impulse. An airborne start, such as a coyote jump, launches at once at
    /// phase 0.14.
    /// </summary>
    private bool TryBeginNativeLeap()
    {
        if (!visualAnimator || !visualAnimator.runtimeAnimatorController) return false;
        if (!nativeLeapLibrary)
            nativeLeapLibrary = Resources.Load<DragonetteLeapLibrary>("DragonetteNativeLeaps");
        if (!nativeLeapLibrary || !nativeLeapLibrary.Supports(visualAnimator.runtimeAnimatorController))
        {
            // Without review mode, an unsupported controller falls back to the plain jump in
            // Jump().
            if (!nativeLeapReviewEnabled) return false;
            var pilotClip = Resources.Load<AnimationClip>("MidnightAdultLionLeapReview");
            var overrides = visualAnimator.runtimeAnimatorController as AnimatorOverrideController;
            if (!pilotClip || overrides == null) return false;
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            overrides.GetOverrides(pairs);
            // Only an override controller that maps some clip to the review clip is accepted.
            if (!pairs.Any(pair => pair.Value == pilotClip)) return false;
        }
        nativeLeapAnimator = visualAnimator;
        nativeLeapController = visualAnimator.runtimeAnimatorController;
        nativeLeapActive = true;
        // Starting on the ground defers the impulse so the crouch can play. An airborne start has
        // nothing to push off from, so the impulse is applied below instead.
        nativeLeapPending = grounded; // A double-Space input may leave the dragon airborne.
        nativeLeapStarted = Time.time;
        nativeLeapLanded = -1f; nativeLeapVisualLanded = -1f;
        NativeLeapPhase = 0f;
        // Clearing any queued Jump trigger keeps the animator from re-entering Jump after this
        // direct crossfade. The crossfade lasts 0.04 s on layer 0 from time 0.
        nativeLeapAnimator.ResetTrigger("Jump");
        nativeLeapAnimator.CrossFadeInFixedTime("Jump", .04f, 0, 0f);
        if (!nativeLeapPending)
        {
            ApplyJumpImpulse();
            nativeLeapLaunched = Time.time;
            NativeLeapPhase = LeapFlightStart;
        }
        return true;
    }

    /// <summary>
    /// Runs in FixedUpdate after ProbeGround and before ApplyMovement, so an impulse set here
    /// survives into the velocity computed in the same step. A pending leap launches when the 0.14
    /// s crouch elapses or the dragon leaves the ground early.
    /// </summary>
    private void TickNativeLeapPhysics()
    {
        if (!nativeLeapActive) return;
        // Entering flight or water, or switching visual rig or controller, cancels the leap so
        // Play is never driven on a different state machine.
        if (flying || swimming || visualAnimator != nativeLeapAnimator || !nativeLeapAnimator ||
            nativeLeapAnimator.runtimeAnimatorController != nativeLeapController)
        {
            CancelNativeLeap();
            return;
        }
        if (nativeLeapPending)
        {
            if (!grounded || Time.time - nativeLeapStarted >= LeapPreparationSeconds)
            {
                ApplyJumpImpulse();
                nativeLeapLaunched = Time.time;
                nativeLeapPending = false;
            }
        }
        else if (nativeLeapLanded < 0f && grounded && Time.time - nativeLeapLaunched > .1f && body.linearVelocity.y <= 0f)
        {
            nativeLeapLanded = Time.time;
        }
    }

    /// <summary>
    /// Runs in LateUpdate and converts physics state into a normalized Jump time. While rising,
    /// 0.14 to 0.48 tracks vertical speed falling from jumpVelocity to zero. While falling, it
    /// moves toward 0.6, or toward 0.85 as predicted ground contact nears. After landing, it
    /// settles from 0.86 to 1.
    /// </summary>
    private void PresentNativeLeap()
    {
        if (!nativeLeapActive || !nativeLeapAnimator) return;
        if (flying || swimming || visualAnimator != nativeLeapAnimator || nativeLeapAnimator.runtimeAnimatorController != nativeLeapController)
        {
            CancelNativeLeap();
            return;
        }
        if (nativeLeapPending)
        {
            // Crouch progress is linear in time. Halfway through the 0.14 s crouch gives phase
            // 0.07.
            NativeLeapPhase = LeapFlightStart * Mathf.Clamp01((Time.time - nativeLeapStarted) / LeapPreparationSeconds);
        }
        else if (nativeLeapLanded >= 0f)
        {
            if (nativeLeapVisualLanded < 0f) nativeLeapVisualLanded = Time.time;
            NativeLeapPhase = Mathf.Lerp(LeapForeCatch, 1f, Mathf.Clamp01((Time.time - nativeLeapVisualLanded) / LeapSettleSeconds));
        }
        else
        {
            float vy = body.linearVelocity.y;
            float phase;
            if (vy > 0f)
            {
                // With jumpVelocity 6 and a current upward speed of 3, the blend factor is 0.5,
                // giving phase 0.31.
                phase = Mathf.Lerp(.14f, .48f, 1f - Mathf.Clamp01(vy / Mathf.Max(.1f, jumpVelocity)));
            }
            else
            {
                // Falling advances from 0.48 to 0.6 as downward speed grows to 35% of
                // jumpVelocity, which is 2.1 when jumpVelocity is 6.
                phase = Mathf.Lerp(.48f, .6f, Mathf.Clamp01(-vy / Mathf.Max(.1f, jumpVelocity * .35f)));
                var b = bodyCollider.bounds;
                float radius = Mathf.Max(.05f, Mathf.Min(b.extents.x, b.extents.z) * .5f);
                float settle = LeapSettleSeconds;
                // The probe reaches as far as the body could fall within the settle time. At vy -4
                // with gravity 22, that is the half height plus 0.88 plus 0.53.
                float distance = b.extents.y + Mathf.Abs(vy) * settle + .5f * gravity * settle * settle;
                if (TryFindGround(b.center, radius, distance, out RaycastHit hit))
                {
                    // Contact speed follows v² = vy² + 2gh, where h is the gap under the collider.
                    // The time to contact is then (v + vy)/g. At vy -4, h 0.5 and g 22, v is about
                    // 6.16, the time is about 0.098 s, and the phase is about 0.74.
                    float catchVerticalSpeed = Mathf.Sqrt(vy * vy + 2f * Mathf.Max(.1f, gravity) * Mathf.Max(0f, b.min.y - hit.point.y));
                    float timeToCatch = (catchVerticalSpeed + vy) / Mathf.Max(.1f, gravity);
                    phase = Mathf.Lerp(.6f, .85f, 1f - Mathf.Clamp01(timeToCatch / settle));
                }
            }
            // Taking the maximum keeps the airborne phase from moving backward when a prediction
            // changes.
            NativeLeapPhase = Mathf.Max(NativeLeapPhase, phase);
        }
        // Drive the Jump state directly once the short crossfade has started.
        if (Time.time - nativeLeapStarted >= .04f)
        {
            // Play jumps to the computed normalized time, and Update(0) evaluates that pose
            // immediately. The later visual offsets in this LateUpdate then act on the leap pose.
            nativeLeapAnimator.Play("Jump", 0, NativeLeapPhase);
            nativeLeapAnimator.Update(0f);
        }
        if (nativeLeapLanded >= 0f && NativeLeapPhase >= 1f)
        {
            // The exit state is chosen from the Running and Moving bools that UpdateAnimator wrote
            // this frame.
            string state = nativeLeapAnimator.GetBool("Running") ? "Run" : nativeLeapAnimator.GetBool("Moving") ? "Walk" : "Idle";
            nativeLeapAnimator.CrossFadeInFixedTime(state, .08f, 0, 0f);
            CancelNativeLeap();
        }
    }

    /// <summary>
    /// Clears the active flags and captured rig but leaves the phase and visual landing time alone.
    /// TryBeginNativeLeap resets those on the next leap.
    /// </summary>
    private void CancelNativeLeap()
    {
        nativeLeapActive = nativeLeapPending = false;
        nativeLeapLanded = -1f;
        nativeLeapAnimator = null; nativeLeapController = null;
    }

    /// <summary>
    /// Required distance is the body's larger horizontal half-extent plus camera radius plus inset;
    /// with 0.6, 0.38 and 0.08 that is 1.06. When the resolved camera is closer, up to seven
    /// horizontal orbits are tried at +45, -45, +90, -90, +135, -135 and 180 degrees from the
    /// outward direction. The first one that clears the distance wins; otherwise the farthest
    /// result is kept.
    /// </summary>
    private Vector3 KeepUsefulShelterView(Vector3 target, Vector3 requested, Vector3 candidate, Collider roof)
    {
        float requiredDistance = (bodyCollider ? Mathf.Max(bodyCollider.bounds.extents.x, bodyCollider.bounds.extents.z) : cameraCollisionRadius) + cameraCollisionRadius + cameraShelterInset;
        if (Vector3.Distance(target, candidate) >= requiredDistance) return candidate;
        Vector3 outward = Vector3.ProjectOnPlane(requested - target, Vector3.up);
        // A camera directly above the target has no horizontal outward direction, so the direction
        // behind the dragon is used instead.
        if (outward.sqrMagnitude < .0001f) outward = -transform.forward;
        outward.Normalize();
        for (int i = 0; i < 7; i++)
        {
            Vector3 direction = Quaternion.AngleAxis(((i / 2) + 1) * 45f * (i % 2 == 0 ? 1 : -1), Vector3.up) * outward;
            // Each orbit keeps at least the minimum camera distance, and its height above the
            // target is clamped to between zero and half the required distance.
            Vector3 orbit = target + direction * Mathf.Max(minCameraDistance, requiredDistance) + Vector3.up * Mathf.Clamp(requested.y - target.y, 0f, requiredDistance * .5f);
            orbit = KeepCameraInsideShelter(target, orbit, roof);
            orbit = ResolveCameraObstructions(target, orbit);
            // Each orbit goes through the same shelter clamp, obstruction cast and contact
            // push-out as the main path, so accepted positions obey the same limits.
            orbit = KeepCameraInsideShelter(target, ClearShelterCameraContacts(target, orbit, roof), roof);
            if (Vector3.Distance(target, orbit) >= requiredDistance)
                return orbit;
            if (Vector3.Distance(target, orbit) > Vector3.Distance(target, candidate))
                candidate = orbit;
        }
        return candidate;
    }

    /// <summary>
    /// The roof passed in is expected to sit under a ShelterCameraBoundary, which
    /// TryGetCameraShelterRoof requires. Up to four passes push the sphere out of each penetrating
    /// solid shelter collider by the reported depth plus 0.01, re-clamping to the roof each pass.
    /// The loop stops early when a pass moves nothing.
    /// </summary>
    private Vector3 ClearShelterCameraContacts(Vector3 target, Vector3 candidate, Collider roof)
    {
        var shelter = roof.GetComponentInParent<ShelterCameraBoundary>().transform;
        if (cameraClearanceShelter != shelter)
        {
            cameraClearanceShelter = shelter;
            cameraShelterColliders = shelter.GetComponentsInChildren<Collider>();
        }
        if (!cameraClearanceShape)
        {
            // HideAndDontSave keeps the helper out of the hierarchy and out of saved scenes.
            var shapeObject = new GameObject("Camera clearance query shape") { hideFlags = HideFlags.HideAndDontSave };
            cameraClearanceShape = shapeObject.AddComponent<SphereCollider>();
            cameraClearanceShape.isTrigger = true;
            cameraClearanceShape.enabled = false;
        }
        cameraClearanceShape.radius = cameraCollisionRadius;
        cameraClearanceShape.enabled = true;
        try
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (var item in cameraShelterColliders)
                {
                    if (!item || !item.enabled || item.isTrigger || !item.gameObject.activeInHierarchy)
                        continue;
                    if (Physics.ComputePenetration(cameraClearanceShape, candidate, Quaternion.identity,
                            item, item.transform.position, item.transform.rotation,
                            out Vector3 direction, out float distance) && distance > .001f)
                    {
                        candidate += direction * (distance + .01f);
                        moved = true;
                    }
                }
                candidate = KeepCameraInsideShelter(target, candidate, roof);
                if (!moved) break;
            }
            return candidate;
        }
        finally { cameraClearanceShape.enabled = false; }
    }

    /// <summary>
    /// Casts five upward rays: one from the target and four at radius plus inset toward +x, +z, -x
    /// and -z. Hits count only on non-terrain, non-character, static colliders under a
    /// ShelterCameraBoundary that are not cave roofs and whose normal is not near vertical. The
    /// nearest hit becomes the roof. The global backface setting is restored in finally.
    /// </summary>
    private bool TryGetCameraShelterRoof(Vector3 target, out Collider roof)
    {
        roof = null;
        float best = float.PositiveInfinity;
        bool wasHittingBackfaces = Physics.queriesHitBackfaces;
        try
        {
            // Enabling backface hits lets an upward ray register a roof mesh from below, whichever
            // way its triangles face.
            Physics.queriesHitBackfaces = true;
            for (int i = 0; i < 5; i++)
            {
                float angle = (i - 1) * Mathf.PI * .5f;
                Vector3 offset = i == 0 ? Vector3.zero : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (cameraCollisionRadius + cameraShelterInset);
                int count = Physics.RaycastNonAlloc(target + offset, Vector3.up, cameraRoofHits, cameraShelterProbeHeight, groundLayers, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < count; j++)
                {
                    var hit = cameraRoofHits[j];
                    var collider = hit.collider;
                    if (collider && collider is not TerrainCollider && collider != bodyCollider && !collider.transform.IsChildOf(transform)
                        && !CharacterCollisionPolicy.IsCharacterCollider(collider) && !collider.attachedRigidbody
                        && collider.GetComponentInParent<ShelterCameraBoundary>() && !IsCaveRoof(collider) && Mathf.Abs(hit.normal.y) >= .2f && hit.distance < best)
                    {
                        roof = collider;
                        best = hit.distance;
                    }
                }
            }
        }
        finally { Physics.queriesHitBackfaces = wasHittingBackfaces; }
        // Returns through Unity's object-to-bool conversion, so the result is false when no roof
        // was found.
        return roof;
    }

    /// <summary>
    /// If neither the target nor the candidate has roof overhead, the roof's centre at target
    /// height is tried, and the target itself is returned when that also fails. An unroofed
    /// candidate is pulled back along the target line to the last roofed point. The result is then
    /// lowered below the roof underside by the radius plus inset.
    /// </summary>
    private Vector3 KeepCameraInsideShelter(Vector3 target, Vector3 candidate, Collider roof)
    {
        bool wasHittingBackfaces = Physics.queriesHitBackfaces;
        try
        {
            Physics.queriesHitBackfaces = true;
            bool targetHasRoof = CameraFootprintHasRoof(target, target, roof, out _);
            bool candidateHasRoof = CameraFootprintHasRoof(target, candidate, roof, out _);
            if (!targetHasRoof && !candidateHasRoof)
            {
                var footprintCenter = new Vector3(roof.bounds.center.x, target.y, roof.bounds.center.z);
                if (!CameraFootprintHasRoof(target, footprintCenter, roof, out _))
                    return target;
                candidate = footprintCenter;
                candidateHasRoof = true;
            }
            if (!candidateHasRoof)
            {
                float low = 0f, high = 1f;
                // Nine halvings locate the roof edge to 1/512 of the target-to-candidate span.
                for (int i = 0; i < 9; i++)
                {
                    float midpoint = (low + high) * .5f;
                    if (CameraFootprintHasRoof(target, Vector3.Lerp(target, candidate, midpoint), roof, out _)) low = midpoint;
                    else high = midpoint;
                }
                // Retain a small portion of every obstruction frame so strong follow
                // smoothing cannot slide the entire footprint through a skylight.
                low = Mathf.Max(0f, low - .01f / Mathf.Max(.01f, Vector3.Distance(target, candidate)));
                candidate = Vector3.Lerp(target, candidate, low);
            }
            if (CameraFootprintHasRoof(target, candidate, roof, out float underside))
                candidate.y = Mathf.Min(candidate.y, underside - cameraCollisionRadius - cameraShelterInset);
            return candidate;
        }
        finally
        {
            Physics.queriesHitBackfaces = wasHittingBackfaces;
        }
    }

    /// <summary>
    /// A tapered boundary is modelled from the roof bounds: normalized elliptical distance from the
    /// centre, with the underside falling linearly from near the top at the centre to the bottom at
    /// the edge. For bounds min 0 and height 4, radius 0.38 and inset 0.08, the underside at half
    /// radius is 1.77. Otherwise, five upward rays test only this roof collider.
    /// </summary>
    private bool CameraFootprintHasRoof(Vector3 target, Vector3 candidate, Collider roof, out float underside)
    {
        underside = float.PositiveInfinity;
        var boundary = roof.GetComponentInParent<ShelterCameraBoundary>();
        if (boundary && boundary.TaperedInterior)
        {
            var bounds = roof.bounds;
            float usableHalfWidth = bounds.extents.x - cameraCollisionRadius - cameraShelterInset;
            float usableHalfDepth = bounds.extents.z - cameraCollisionRadius - cameraShelterInset;
            float normalizedX = (candidate.x - bounds.center.x) / Mathf.Max(.01f, usableHalfWidth);
            float normalizedZ = (candidate.z - bounds.center.z) / Mathf.Max(.01f, usableHalfDepth);
            float footprintRadius = Mathf.Sqrt(normalizedX * normalizedX + normalizedZ * normalizedZ);
            float usableHeight = bounds.size.y - cameraCollisionRadius - cameraShelterInset;
            underside = bounds.min.y + usableHeight * (1f - footprintRadius);
            // The footprint must lie inside the ellipse, and the target's head clearance must fit
            // under the local underside.
            return footprintRadius < 1f && target.y + cameraCollisionRadius + cameraShelterInset < underside;
        }
        for (int i = 0; i < 5; i++)
        {
            float angle = (i - 1) * Mathf.PI * .5f;
            Vector3 offset = i == 0
                ? Vector3.zero
                : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (cameraCollisionRadius + cameraShelterInset);
            // Samples use the candidate's horizontal position but the target's height, so a camera
            // raised into or above the roof is still tested from below.
            var sample = new Vector3(candidate.x, target.y, candidate.z) + offset;
            var probe = new Ray(sample, Vector3.up);
            if (!roof.Raycast(probe, out var hit, cameraShelterProbeHeight))
            {
                // A miss by the centre ray is tolerated, but a miss by any ring ray means the
                // camera footprint overhangs the roof edge.
                if (i != 0)
                    return false;
                continue;
            }
            underside = Mathf.Min(underside, hit.point.y);
        }
        return true;
    }

    /// <summary>
    /// Outside shelters this is a plain lerp. Under a roof, the direction from the target is
    /// slerped and the distance lerped separately, so the camera swings around the dragon instead
    /// of cutting straight across the interior. Degenerate offsets fall back to the lerp.
    /// </summary>
    private Vector3 SmoothShelterCameraPosition(Vector3 target, Vector3 current, Vector3 desired, float blend)
    {
        if (!TryGetCameraShelterRoof(target, out var roof))
            return Vector3.Lerp(current, desired, blend);

        // When both camera positions have a roof overhead, squash/stretch is a
        // visual step change. Spherically interpolate that horizontal approach.
        current = KeepCameraInsideShelter(target, current, roof);
        var fromTarget = current - target;
        var toTarget = desired - target;
        if (fromTarget.sqrMagnitude < .0001f || toTarget.sqrMagnitude < .0001f)
            return Vector3.Lerp(current, desired, blend);
        var direction = Vector3.Slerp(fromTarget.normalized, toTarget.normalized, blend).normalized;
        float distance = Mathf.Lerp(fromTarget.magnitude, toTarget.magnitude, blend);
        return target + direction * distance;
    }

    /// <summary>
    /// Forward intent reads 1 while both mouse buttons are held, matching the autorun set in
    /// ReadInput.
    /// </summary>
    public Vector2 AnimationMovementIntent => new(strafeInput, bothMouseHeld ? 1f : forwardInput);
    public bool IsSwimming => swimming;
    /// <summary>
    /// Calling this goes through IsAtSwimSurface, which can set or clear the surface-hold latch.
    /// </summary>
    public bool IsSwimmingAtSurface => swimming && IsAtSwimSurface();
    /// Supporting water plane used by swimming. It is kept separate from
    /// IsSwimmingAtSurface so a short transition contact cannot sample a
    /// stale vertical position after the dragon leaves the water.
    public float SwimSupportY => GetSwimSampleY();

    public bool IsFlying => flying;
    /// <summary>
    /// Uses the review override when present, otherwise the configured capacity, never below 0.1.
    /// </summary>
    public float FlightCapacitySeconds => reviewFlightCapacity ?? Mathf.Max(.1f, maxFlightEnergySeconds);

    /// Review tooling can exercise empty-battery physics without weakening
    /// normal play. Passing null restores the field configured on the prefab.
    public void SetReviewFlightCapacity(float? seconds, bool refill = false)
    {
        reviewFlightCapacity = seconds.HasValue ? Mathf.Max(0f, seconds.Value) : null;
        flightEnergy = refill || float.IsPositiveInfinity(FlightCapacitySeconds) ? FlightCapacitySeconds : Mathf.Min(flightEnergy, FlightCapacitySeconds);
        if (FlightCapacitySeconds <= 0f && flying) SetFlying(false);
    }

    public bool IsOnGround => grounded;
    /// <summary>
    /// The threshold 0.09 is a planar speed of 0.3 m/s.
    /// </summary>
    public bool IsWalking => grounded && !flying && !swimming && currentPlanarVelocity.sqrMagnitude > .09f;
    /// <summary>
    /// Body height, at least 0.5. A surface or sample jump beyond this is treated as a change of
    /// water body rather than tracked.
    /// </summary>
    float SwimSurfaceTrackingDistance => Mathf.Max(.5f, bodyCollider ? bodyCollider.bounds.size.y : 0f);
    bool HasPlanarInput => Mathf.Abs(forwardInput) > .02f || Mathf.Abs(strafeInput) > .02f || bothMouseHeld;
    public float CurrentTargetSpeed { get; private set; }
    /// <summary>
    /// A deferred leap blocks a second jump. Otherwise the dragon can jump on the ground or within
    /// coyoteTime after leaving it.
    /// </summary>
    bool CanJump => !nativeLeapPending && (grounded || Time.time - lastGroundedTime <= coyoteTime);

    /// <summary>
    /// Builds the frictionless moving material from the collider's original, keeping its bounciness
    /// and bounce combine. It records the default water height, excludes other characters from
    /// collision and falls back to a child animator. SelectVisualAnimator(false) then activates the
    /// grounded visual and caches its parameters.
    /// </summary>
    private void Awake()
    {
        if (GetComponent<FantasyTouchControls>() == null) gameObject.AddComponent<FantasyTouchControls>();
        body = GetComponent<Rigidbody>();
        bodyCollider = GetComponent<Collider>();
        standingContactMaterial = bodyCollider.sharedMaterial;
        movingContactMaterial = new PhysicsMaterial("Dragon moving contact")
        {
            dynamicFriction = 0f,
            staticFriction = 0f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounciness = standingContactMaterial ? standingContactMaterial.bounciness : 0f,
            bounceCombine = standingContactMaterial ? standingContactMaterial.bounceCombine : PhysicsMaterialCombine.Average,
        };
        defaultWaterSurfaceY = waterSurfaceY;
        CharacterCollisionPolicy.IgnoreOtherCharacters(bodyCollider);

        if (visualAnimator == null)
            visualAnimator = GetComponentInChildren<Animator>();
        if (groundedVisualAnimator == null)
            groundedVisualAnimator = visualAnimator;
        if (visualAnimator != null)
        {
            visualBaseLocalPosition = visualAnimator.transform.localPosition;
            visualBaseLocalRotation = visualAnimator.transform.localRotation;
        }
        SelectVisualAnimator(false);
    }

    /// <summary>
    /// Restores the original material so a disabled dragon does not stay frictionless.
    /// </summary>
    private void OnDisable()
    {
        if (bodyCollider != null)
        {
            bodyCollider.sharedMaterial = standingContactMaterial;
        }
    }

    /// <summary>
    /// Destroys the runtime-created material and clearance object. DestroyImmediate is used outside
    /// play mode, where Destroy is not allowed.
    /// </summary>
    private void OnDestroy()
    {
        if (bodyCollider != null)
        {
            bodyCollider.sharedMaterial = standingContactMaterial;
        }
        if (movingContactMaterial != null)
        {
            Destroy(movingContactMaterial);
        }
        if (cameraClearanceShape != null)
        {
            if (Application.isPlaying) Destroy(cameraClearanceShape.gameObject);
            else DestroyImmediate(cameraClearanceShape.gameObject);
        }
    }

    /// <summary>
    /// Gravity is applied manually in ApplyMovement, and rotation is frozen so only MoveRotation
    /// turns the body. Energy starts full. Initial yaw is derived from where the camera already
    /// sits, so the first frame does not swing the view.
    /// </summary>
    private void Start()
    {
        if (cameraTransform == null && Camera.main != null) cameraTransform = Camera.main.transform;
        body.useGravity = false;
        body.freezeRotation = true;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.linearDamping = 0f;
        body.angularDamping = 0f;
        flightEnergy = Mathf.Max(.1f, maxFlightEnergySeconds);
        EnsureFlightCeilingSources();

        yaw = transform.eulerAngles.y;
        if (cameraTransform != null)
        {
            var toCamera = cameraTransform.position - transform.position;
            toCamera.y = 0f;
            if (toCamera.sqrMagnitude > .01f)
            {
                // The yaw looks from the camera toward the dragon, which places the orbit at the
                // camera's current side.
                yaw = Quaternion.LookRotation(-toCamera.normalized, Vector3.up).eulerAngles.y;
            }
        }
    }

    /// <summary>
    /// Swimming is decided after water contact is refreshed and after a flying dragon entering
    /// water is landed. HandleModeInput then sees this frame's swimming state when deciding on jump
    /// or flight.
    /// </summary>
    private void Update()
    {
        ReadInput();
        ProbeGround();
        UpdateWaterContact();
        EnterSwimmingWhenFlyingIntoWater();
        swimming = ShouldSwim();
        if (!swimming || verticalInput < -.05f) swimSurfaceHeld = false;
        HandleModeInput();
        HandleFireInput();
        UpdateAnimator();
    }

    /// <summary>
    /// Previous grounded and vertical-speed values are stored before the probe, so
    /// HandleLandingFeedback can see the airborne-to-grounded edge. The leap tick runs before
    /// ApplyMovement, so a launch impulse is kept in the velocity built this step.
    /// </summary>
    private void FixedUpdate()
    {
        UpdateWaterContact();
        previousGrounded = grounded;
        previousVerticalVelocity = body.linearVelocity.y;
        ProbeGround();
        TickNativeLeapPhysics();
        RechargeFlightEnergy(Time.fixedDeltaTime);
        ApplyMovement(Time.fixedDeltaTime);
        StabilizeSwimmingAboveGround(Time.fixedDeltaTime);
        TrackFallSpeed();
        HandleLandingFeedback();
    }

    /// <summary>
    /// The leap pose is applied first so the mode offset, slope pitch and grounding correction act
    /// on it. The camera runs last to follow the final pose.
    /// </summary>
    private void LateUpdate()
    {
        PresentNativeLeap();
        UpdateVisualModeOffset(Time.deltaTime);
        UpdateVisualGroundSlopeAlignment(Time.deltaTime);
        StabilizeVisualGrounding(Time.deltaTime);
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>
    /// While a modal, pause or menu transition blocks input, all movement input is cleared. Either
    /// mouse button orbits the camera; the right button turns A/D into sidesteps; both buttons run
    /// forward. Controller input is read from a bound profile, else a gamepad, else an enabled
    /// joystick, and touch is merged last. Keyboard values take priority throughout.
    /// </summary>
    private void ReadInput()
    {
        if (MissionTimelineController.IsModalOpen || DradeRaplayHud.IsGameplayPaused || DradeRaplayHud.MenuTransitionBlocksInput)
        {
            ClearMovementInput();
            return;
        }

        // Mouse buttons and scroll are ignored while the HUD or touch controls want the pointer.
        bool pointerOverHud = DradeRaplayHud.WantsPointerInput || FantasyTouchControls.Visible;
        rightMouseHeld = !pointerOverHud && Input.GetMouseButton(1);
        leftMouseHeld = !pointerOverHud && Input.GetMouseButton(0);
        bothMouseHeld = rightMouseHeld && leftMouseHeld;
        if (!DradeRaplayHud.IsPointerOverlayOpen)
        {
            SetCursorState(rightMouseHeld || leftMouseHeld);
        }

        if (rightMouseHeld || leftMouseHeld)
        {
            // Mouse deltas are added per frame in degrees times sensitivity, without deltaTime
            // scaling.
            yaw += Input.GetAxisRaw("Mouse X") * cameraYawSensitivity;
            pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * cameraPitchSensitivity, minPitch, maxPitch);
        }

        cameraDistance = Mathf.Clamp(
            cameraDistance - (pointerOverHud ? 0f : Input.GetAxisRaw("Mouse ScrollWheel")) * cameraZoomSpeed,
            minCameraDistance,
            maxCameraDistance);

        forwardInput = Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
        if (bothMouseHeld)
        {
            forwardInput = 1f;
        }

        float sideInput = Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
        // The R/Q pair has no second keys, and Axis skips KeyCode.None slots.
        float freeStrafeInput = Axis(KeyCode.R, KeyCode.None, KeyCode.Q, KeyCode.None);
        // Free strafe and right-mouse sidestep add together and are clamped: R with right mouse
        // and D still gives 1.
        strafeInput = freeStrafeInput + (rightMouseHeld ? sideInput : 0f);
        strafeInput = Mathf.Clamp(strafeInput, -1f, 1f);
        // With the right button held, the dragon faces the camera, so the side keys stop turning.
        turnInput = rightMouseHeld ? 0f : sideInput;
        verticalInput = 0f;
        if (Input.GetKey(KeyCode.Space)) verticalInput += 1f;
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C) || Input.GetKey(KeyCode.X)) verticalInput -= 1f;
        jumpPressed = Input.GetKeyDown(KeyCode.Space);
        controllerAscendPressed = false;
        // Bound controller actions take priority over raw gamepad and joystick reads.
        if (FantasyControllerBindings.HasProfile)
        {
            forwardInput = MergeKeyboardAndController(forwardInput, FantasyControllerBindings.Value(FantasyControllerAction.Forward) - FantasyControllerBindings.Value(FantasyControllerAction.Back));
            turnInput = MergeKeyboardAndController(turnInput, FantasyControllerBindings.Value(FantasyControllerAction.TurnRight) - FantasyControllerBindings.Value(FantasyControllerAction.TurnLeft));
            strafeInput = MergeKeyboardAndController(strafeInput, FantasyControllerBindings.Value(FantasyControllerAction.SidestepRight) - FantasyControllerBindings.Value(FantasyControllerAction.SidestepLeft));
            float lookX = FantasyControllerBindings.Value(FantasyControllerAction.LookRight) - FantasyControllerBindings.Value(FantasyControllerAction.LookLeft);
            float lookY = FantasyControllerBindings.Value(FantasyControllerAction.LookUp) - FantasyControllerBindings.Value(FantasyControllerAction.LookDown);
            if (DradeRaControls.InvertControllerLookY) lookY = -lookY;
            yaw += lookX * gamepadLookDegreesPerSecond * Time.deltaTime;
            pitch = Mathf.Clamp(pitch - lookY * gamepadLookDegreesPerSecond * Time.deltaTime, minPitch, maxPitch);
            // Held ascend and descend force full vertical input, overriding any partial keyboard
            // value in that direction.
            if (FantasyControllerBindings.Held(FantasyControllerAction.JumpAscend)) verticalInput = Mathf.Max(verticalInput, 1f);
            if (FantasyControllerBindings.Held(FantasyControllerAction.Descend)) verticalInput = Mathf.Min(verticalInput, -1f);
            controllerAscendPressed = FantasyControllerBindings.Pressed(FantasyControllerAction.JumpAscend);
            jumpPressed |= controllerAscendPressed;
        }
        else if (UnityEngine.InputSystem.Gamepad.current is { } gamepad)
        {
            Vector2 rawStick = DradeRaControls.ApplyControllerDeadzone(gamepad.leftStick.ReadValue());
            if (rawStick.sqrMagnitude > .01f)
            {
                forwardInput = MergeKeyboardAndController(forwardInput, rawStick.y);
                turnInput = MergeKeyboardAndController(turnInput, rawStick.x);
            }
            float shoulderStrafe = (gamepad.rightShoulder.isPressed ? 1f : 0f) - (gamepad.leftShoulder.isPressed ? 1f : 0f);
            strafeInput = MergeKeyboardAndController(strafeInput, shoulderStrafe);
            Vector2 look = DradeRaControls.ApplyControllerDeadzone(gamepad.rightStick.ReadValue());
            yaw += look.x * gamepadLookDegreesPerSecond * Time.deltaTime;
            float lookY = DradeRaControls.InvertControllerLookY ? -look.y : look.y;
            pitch = Mathf.Clamp(pitch - lookY * gamepadLookDegreesPerSecond * Time.deltaTime, minPitch, maxPitch);
            if (gamepad.buttonNorth.isPressed) verticalInput = Mathf.Max(verticalInput, 1f);
            if (gamepad.buttonSouth.isPressed) verticalInput = Mathf.Min(verticalInput, -1f);
            // The north button's press frame also starts flight from HandleModeInput when the
            // dragon is neither swimming nor flying.
            controllerAscendPressed = gamepad.buttonNorth.wasPressedThisFrame;
            jumpPressed |= controllerAscendPressed;
        }
        else if (UnityEngine.InputSystem.Joystick.current is { } joystick && DradeRaControls.ControllerEnabled)
        {
            Vector2 rawStick = DradeRaControls.ApplyControllerDeadzone(joystick.stick.ReadValue());
            // Joystick Y is flipped so pushing forward produces positive forward input.
            rawStick.y = -rawStick.y;
            if (rawStick.sqrMagnitude > .01f)
            {
                forwardInput = MergeKeyboardAndController(forwardInput, rawStick.y);
                strafeInput = MergeKeyboardAndController(strafeInput, rawStick.x);
            }
            if (UnityEngine.InputSystem.Joystick.current.trigger.isPressed) verticalInput = Mathf.Max(verticalInput, 1f);
            if (DradeRaControls.JoystickButtonHeld("button2")) verticalInput = Mathf.Min(verticalInput, -1f);
            controllerAscendPressed = UnityEngine.InputSystem.Joystick.current.trigger.wasPressedThisFrame;
            jumpPressed |= controllerAscendPressed;
        }

        Vector2 touchMove = FantasyTouchControls.Movement;
        forwardInput = MergeKeyboardAndController(forwardInput, touchMove.y);
        turnInput = MergeKeyboardAndController(turnInput, touchMove.x);
        Vector2 touchLook = FantasyTouchControls.Look;
        // Touch look is added directly in degrees without deltaTime scaling.
        yaw += touchLook.x;
        pitch = Mathf.Clamp(pitch - touchLook.y, minPitch, maxPitch);
        verticalInput = MergeKeyboardAndController(verticalInput, FantasyTouchControls.Vertical);
        jumpPressed |= FantasyTouchControls.JumpPressed;
    }

    /// <summary>
    /// Keyboard input wins whenever its magnitude exceeds 0.01. For example, keyboard 0 and stick
    /// 0.6 give 0.6, while keyboard -1 and stick 0.6 give -1.
    /// </summary>
    static float MergeKeyboardAndController(float keyboardValue, float controllerValue)
    {
        return Mathf.Abs(keyboardValue) > .01f ? Mathf.Clamp(keyboardValue, -1f, 1f) : Mathf.Clamp(controllerValue, -1f, 1f);
    }

    private void ClearMovementInput()
    {
        rightMouseHeld = leftMouseHeld = bothMouseHeld = false;
        forwardInput = strafeInput = turnInput = verticalInput = 0f;
        jumpPressed = controllerAscendPressed = false;
    }

    /// <summary>
    /// Z or the touch fly button toggles flight. A controller ascend press launches flight straight
    /// from the ground. Otherwise, a jump press jumps when allowed, starts flight when it falls
    /// within doubleJumpFlyWindow of the previous recorded press, or records its own time. Jumping
    /// at t=0 and pressing again at t=0.4 with a 0.55 s window starts flight.
    /// </summary>
    private void HandleModeInput()
    {
        if (MissionTimelineController.BlocksContextInput || DradeRaplayHud.IsPointerOverlayOpen || DradeRaplayHud.MenuTransitionBlocksInput) return;
        if (Input.GetKeyDown(KeyCode.Z) || FantasyTouchControls.FlyPressed)
        {
            SetFlying(!flying);
        }

        if (controllerAscendPressed && !swimming && !flying)
        {
            SetFlying(true);
            return;
        }

        if (!jumpPressed) return;
        // Jump presses are ignored while swimming; vertical input drives the swimmer instead.
        if (swimming) return;

        if (CanJump)
        {
            Jump();
            lastJumpPressedTime = Time.time;
        }
        else if (!flying && Time.time - lastJumpPressedTime <= doubleJumpFlyWindow)
        {
            SetFlying(true);
        }
        else
        {
            lastJumpPressedTime = Time.time;
        }
    }

    /// <summary>
    /// Accepts keyboard, right-click, touch, HUD-queued, bound-controller or raw gamepad trigger
    /// fire. Cooldown is enforced here by advancing nextFireTime before launching.
    /// </summary>
    private void HandleFireInput()
    {
        if (MissionTimelineController.BlocksContextInput || DradeRaplayHud.IsPointerOverlayOpen || DradeRaplayHud.MenuTransitionBlocksInput) return;
        bool mouseFire = Input.GetMouseButtonDown(1) && !DradeRaplayHud.WantsPointerInput && !FantasyTouchControls.Visible;
        if (!Input.GetKeyDown(primaryFireKey) && !Input.GetKeyDown(alternateFireKey) && !mouseFire
            && !FantasyTouchControls.FirePressed && !DradeRaplayHud.QueuedFireActionPressed
            && !DradeRaplayHud.TouchFireActionPressed
            && !FantasyControllerBindings.Pressed(FantasyControllerAction.Fire)
            && !(!FantasyControllerBindings.HasProfile && UnityEngine.InputSystem.Gamepad.current?.rightTrigger.wasPressedThisFrame == true)) return;
        if (projectilePrefab == null || Time.time < nextFireTime) return;

        nextFireTime = Time.time + fireCooldown;
        LaunchFireball();
    }

    /// Shared starting-fire primitive, so the live keyboard/touch/controller path
    /// and an animation-state proof exercise the identical projectile spawn, arc
    /// and cooldown (the proof cannot inject key presses through the action maps).
    public DragonThrownProjectile LaunchFireball()
    {
        if (projectilePrefab == null) return null;

        Vector3 direction = (transform.forward).normalized;
        Vector3 spawn = projectileOrigin != null
            ? projectileOrigin.position
            : transform.position + Vector3.up * Mathf.Max(0.6f, bodyCollider.bounds.extents.y * 0.7f) + direction * 1.1f;
        // Aim every launch from this body point against the current terrain,
        // with no per-scene settings.
        float groundY = DragonFireballArc.GroundHeight(transform, spawn, bodyCollider.bounds.min.y);

        GameObject fireball = Instantiate(projectilePrefab, spawn, Quaternion.LookRotation(direction, Vector3.up));
        // Each scale axis is raised to at least 0.35 and never shrunk.
        fireball.transform.localScale = Vector3.Max(fireball.transform.localScale, Vector3.one * 0.35f);

        Rigidbody projectileBody = fireball.GetComponent<Rigidbody>();
        if (projectileBody == null) projectileBody = fireball.AddComponent<Rigidbody>();
        projectileBody.useGravity = true;
        projectileBody.linearDamping = 0f;
        projectileBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        projectileBody.interpolation = RigidbodyInterpolation.Interpolate;
        Collider projectileCollider = fireball.GetComponent<Collider>();
        float projectileHalfHeight = projectileCollider ? projectileCollider.bounds.extents.y : 0f;
        // Distance the spawn already sits ahead of the body along the flat facing. It is passed to
        // the arc helper with the spawn's height above ground less the projectile's half height.
        float horizontalLaunchDistance = Vector3.Dot(spawn - transform.position, Vector3.ProjectOnPlane(direction, Vector3.up).normalized);
        projectileBody.linearVelocity = DragonFireballArc.Velocity(
            direction, DragonFireballArc.Range(DragonFireballArc.Stage(transform)),
            spawn.y - groundY - projectileHalfHeight, horizontalLaunchDistance);

        DragonThrownProjectile rolling = fireball.GetComponent<DragonThrownProjectile>();
        if (rolling == null) rolling = fireball.AddComponent<DragonThrownProjectile>();
        rolling.lifetime = fireballLifetime;
        rolling.ConfigureOwner(transform);
        return rolling;
    }

    /// <summary>
    /// Skipped while swimming, and while flying unless descent is forced or descend input is below
    /// -0.5, so only a descending flyer can land. The sphere radius is 82% of the smaller
    /// horizontal extent, at least 0.12, cast from 0.08 above centre. Extents of 0.5, 1 and 0.8
    /// give radius 0.41 and distance 1.35.
    /// </summary>
    private void ProbeGround()
    {
        bool intendingForcedDescent = flying && verticalInput < -.5f;
        if (swimming || (flying && !forcedDescent && !intendingForcedDescent))
        {
            grounded = false;
            return;
        }
        if (Time.time < groundProbeIgnoreUntil)
        {
            grounded = false;
            groundNormal = Vector3.up;
            return;
        }

        var bounds = bodyCollider.bounds;
        float radius = Mathf.Max(.12f, Mathf.Min(bounds.extents.x, bounds.extents.z) * .82f);
        var origin = bounds.center + Vector3.up * .08f;
        float distance = bounds.extents.y + groundProbeDistance;
        grounded = TryFindGround(origin, radius, distance, out RaycastHit hit);
        // During a launched leap, only ground at the dragon's own height counts as landing.
        if (grounded && nativeLeapActive && !nativeLeapPending && bounds.min.y - hit.point.y > .04f) grounded = false;
        if (grounded)
        {
            groundNormal = hit.normal;
            lastGroundedTime = Time.time;
            // Touching ground while descending ends flight through SetFlying, which also fires the
            // Land trigger.
            if (flying && (forcedDescent || intendingForcedDescent)) SetFlying(false);
        }
        else
        {
            groundNormal = Vector3.up;
        }
    }

    bool TryFindGround(Vector3 origin, float radius, float distance) => TryFindGround(origin, radius, distance, out _);

    /// <summary>
    /// Returns the nearest hit, skipping the dragon's own colliders, other characters and surfaces
    /// with normal.y below 0.25, which are steeper than about 75.5 degrees.
    /// </summary>
    private bool TryFindGround(Vector3 origin, float radius, float distance, out RaycastHit bestHit)
    {
        var hits = Physics.SphereCastAll(origin, radius, Vector3.down, distance, groundLayers, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        bestHit = default;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.collider == bodyCollider || hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider) || hit.normal.y < 0.25f) continue;
            if (hit.distance >= best) continue;

            best = hit.distance;
            bestHit = hit;
        }

        return best < float.PositiveInfinity;
    }

    /// <summary>
    /// Turns the body from keyboard input, builds a unit-clamped move vector in camera or body
    /// space and smooths planar speed. It sets vertical speed for flight, swimming or gravity, then
    /// passes the step through CharacterCollisionPolicy.ResolveStep. Horizontal velocity is
    /// re-derived so the body reaches the resolved point. Finally it turns the body toward the
    /// camera or the movement direction.
    /// </summary>
    private void ApplyMovement(float dt)
    {
        var bodyRotation = body.rotation;
        if (!rightMouseHeld && Mathf.Abs(turnInput) > .01f)
        {
            bodyRotation = Quaternion.AngleAxis(turnInput * keyboardTurnDegrees * dt, Vector3.up) * bodyRotation;
            body.MoveRotation(bodyRotation);
            // Camera yaw eases toward the body heading at 5 per second, a 0.1 blend per 0.02 s
            // step, so keyboard turns carry the view along.
            yaw = Mathf.LerpAngle(yaw, bodyRotation.eulerAngles.y, Mathf.Clamp01(dt * 5f));
        }

        var cameraRotation = Quaternion.Euler(0f, yaw, 0f);
        var bodyYawRotation = Quaternion.Euler(0f, bodyRotation.eulerAngles.y, 0f);
        var moveForward = rightMouseHeld ? cameraRotation * Vector3.forward : bodyYawRotation * Vector3.forward;
        // Flying without the right button sidesteps relative to the body; otherwise sidesteps
        // follow the camera yaw.
        var moveRight = flying && !rightMouseHeld ? bodyYawRotation * Vector3.right : cameraRotation * Vector3.right;

        var input = moveForward * forwardInput + moveRight * (strafeInput * strafeScale);
        // Clamping stops diagonals from being faster: forward 1 with strafe 1 gives (0.82, 0, 1),
        // length 1.29, normalized to 1.
        input = Vector3.ClampMagnitude(input, 1f);
        var currentVelocity = Vector3.zero;
        bool inCurrent = swimming && RiverCurrentField.TrySampleActive(transform.position, out currentVelocity);
        // Any input above 0.05 magnitude, or being carried by a river current, switches to the
        // frictionless material.
        bodyCollider.sharedMaterial = input.sqrMagnitude > .0025f || inCurrent
            ? movingContactMaterial
            : standingContactMaterial;

        CurrentTargetSpeed = GetTargetSpeed();
        var planarVelocity = input * CurrentTargetSpeed;
        float planarAcceleration = (grounded || flying || swimming) ? acceleration : acceleration * airControl;
        if (grounded && !HasPlanarInput)
        {
            planarAcceleration = idleBrakeAcceleration;
        }
        // MoveTowards approaches the target speed linearly: at 18 and a 0.02 s step, walk speed
        // 2.2 is reached in about seven steps.
        currentPlanarVelocity = Vector3.MoveTowards(currentPlanarVelocity, planarVelocity, planarAcceleration * dt);

        var velocity = body.linearVelocity;
        velocity.x = currentPlanarVelocity.x;
        velocity.z = currentPlanarVelocity.z;
        if (inCurrent)
        {
            // A swimming dragon is carried by the river current on top of its own movement.
            velocity.x += currentVelocity.x;
            velocity.z += currentVelocity.z;
        }

        if (flying)
        {
            UpdateFlightEnergy(dt);
            UpdateFlightCeiling();
            // During launch, upward speed is held at no less than body height over launch
            // duration, whatever the input.
            if (Time.time - flightStartedTime < flightLaunchDuration)
            {
                float launchSpeed = (bodyCollider != null ? Mathf.Max(1f, bodyCollider.bounds.size.y) : 1.4f) / Mathf.Max(.1f, flightLaunchDuration);
                velocity.y = Mathf.Max(velocity.y, launchSpeed);
            }
            else
            {
                float desiredVerticalInput = verticalInput;
                // At the ceiling, climb input is ignored but descend input still works.
                if (IsAtFlightCeiling()) desiredVerticalInput = Mathf.Min(desiredVerticalInput, 0f);
                if (forcedDescent)
                {
                    // Descent speed follows a quadratic ramp. Halfway through a 3 s ramp, t² is
                    // 0.25, giving 1.4 + 8.1 × 0.25 = 3.43.
                    float t = Mathf.Clamp01((Time.time - forcedDescentStartedTime) / Mathf.Max(.1f, forcedDescentRampSeconds));
                    float currentDescentSpeed = Mathf.Lerp(forcedDescentStartSpeed, forcedDescentMaxSpeed, t * t);
                    velocity.y = Mathf.MoveTowards(velocity.y, -currentDescentSpeed, acceleration * 1.35f * dt);
                }
                else
                {
                    velocity.y = Mathf.MoveTowards(velocity.y, desiredVerticalInput * flyVerticalSpeed * FlySwimSpeedMultiplier, acceleration * dt);
                }
            }
            // Both ceiling clamps run every flying step. The first limits upward speed and can
            // include the rendered wings; the second uses only the collider top.
            ClampBodyToFlightCeiling(ref velocity);
            ClampToFlightCeiling();
        }
        else if (swimming)
        {
            // In swimming mode, vertical input controls the dragon regardless of camera pitch.
            velocity.y = Mathf.MoveTowards(velocity.y, verticalInput * swimVerticalSpeed * FlySwimSpeedMultiplier, acceleration * dt);
            // Unless diving, a swimmer at the surface is held at the waterline.
            if (verticalInput >= 0f && IsAtSwimSurface()) ClampBodyToSwimSurface(ref velocity);
        }
        else
        {
            velocity.y -= gravity * dt;
            if (grounded && HasPlanarInput)
            {
                // Planar velocity is projected onto the ground plane and rescaled to keep its
                // horizontal speed. At 4 m/s uphill on a 30 degree slope, this gives vertical
                // speed 2.31. It replaces the whole velocity, so the gravity step above is
                // discarded in this branch.
                var slopeVelocity = Vector3.ProjectOnPlane(new Vector3(currentPlanarVelocity.x, 0f, currentPlanarVelocity.z), groundNormal);
                float targetPlanarSpeed = new Vector2(currentPlanarVelocity.x, currentPlanarVelocity.z).magnitude;
                float projectedPlanarSpeed = new Vector2(slopeVelocity.x, slopeVelocity.z).magnitude;
                if (targetPlanarSpeed > .001f && projectedPlanarSpeed > .001f)
                    slopeVelocity *= targetPlanarSpeed / projectedPlanarSpeed;
                velocity = slopeVelocity - groundNormal * Mathf.Max(0f, groundSlopeAdhesion);
            }
            else if (grounded && velocity.y < 0f)
            {
                // Without input, downward speed on the ground is capped at groundedStickForce.
                velocity.y = Mathf.Max(velocity.y, -groundedStickForce);
            }
        }

        // Stopping dead when grounded without input prevents drift on slopes and clears the
        // smoothed speed.
        if (grounded && !HasPlanarInput)
        {
            velocity.x = 0f;
            velocity.z = 0f;
            currentPlanarVelocity = Vector3.zero;
        }

        // While jumping or falling under a cave roof, the roof becomes the ceiling. The flag also
        // makes DragonTopY include the rendered model.
        if (!flying && !grounded && TryGetCaveRoofHeight(transform.position, Mathf.Max(bodyCollider.bounds.extents.x, bodyCollider.bounds.extents.z), out var rolledOffCaveCeiling))
        {
            usingLocalCaveCeiling = true;
            cachedFlightCeilingY = rolledOffCaveCeiling;
            ClampBodyToFlightCeiling(ref velocity);
        }

        var movedPosition = CharacterCollisionPolicy.ResolveStep(
            transform, body.position, body.position + velocity * dt);
        // Only horizontal velocity is rewritten from the resolved position. Vertical speed keeps
        // the value computed above.
        velocity.x = (movedPosition.x - body.position.x) / Mathf.Max(.0001f, dt);
        velocity.z = (movedPosition.z - body.position.z) / Mathf.Max(.0001f, dt);
        body.linearVelocity = velocity;
        desiredPlanarVelocity = planarVelocity;

        bool shouldTurn = input.sqrMagnitude > .0025f;
        // The body faces the camera while the right button is held. On foot, it turns toward
        // movement only with mostly forward input, so backpedal and sidesteps keep the current
        // facing.
        if (rightMouseHeld || (!flying && shouldTurn && forwardInput > .05f && Mathf.Abs(strafeInput) < .15f))
        {
            var look = rightMouseHeld ? cameraRotation * Vector3.forward : input;
            if (look.sqrMagnitude < .0025f)
            {
                look = transform.forward.sqrMagnitude > .0025f ? transform.forward : cameraRotation * Vector3.forward;
            }

            var targetRotation = Quaternion.LookRotation(look, Vector3.up);
            // Sharpness 22 at a 0.02 s step blends about 36% of the remaining angle per step.
            body.MoveRotation(Quaternion.Slerp(bodyRotation, targetRotation, 1f - Mathf.Exp(-mouseTurnSharpness * dt)));
        }
    }

    /// <summary>
    /// Flying and swimming use their own speeds times the boost multiplier. On foot, boost selects
    /// run speed, Alt forces walk speed, and backpedal scales the result: run 4.2 backward gives
    /// 2.31.
    /// </summary>
    private float GetTargetSpeed()
    {
        if (flying) return flySpeed * FlySwimSpeedMultiplier;
        if (swimming) return swimSpeed * FlySwimSpeedMultiplier;

        float speed = ShiftHeld ? runSpeed : walkSpeed;
        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) speed = walkSpeed;
        if (forwardInput < -.01f) speed *= backpedalScale;
        return speed;
    }

    /// <summary>
    /// Raw gamepad and joystick boost buttons count only when no bound controller profile exists.
    /// </summary>
    bool ShiftHeld => FantasyTouchControls.BoostHeld || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
        || FantasyControllerBindings.Held(FantasyControllerAction.RunBoost)
        || (!FantasyControllerBindings.HasProfile && UnityEngine.InputSystem.Gamepad.current?.leftTrigger.isPressed == true)
        || (!FantasyControllerBindings.HasProfile && DradeRaControls.JoystickButtonHeld("button5"))
        || (!FantasyControllerBindings.HasProfile && DradeRaControls.JoystickButtonHeld("button7"));
    float FlySwimSpeedMultiplier => ShiftHeld ? Mathf.Max(1f, shiftFlySwimSpeedMultiplier) : 1f;

    /// <summary>
    /// The native leap handles its own animation, so the Jump trigger is set only on the fallback
    /// path.
    /// </summary>
    private void Jump()
    {
        if (TryBeginNativeLeap()) return;
        ApplyJumpImpulse();
        SetTrigger("Jump");
    }

    /// <summary>
    /// Clears grounded and coyote time and opens the ground-ignore window, so the same press cannot
    /// jump twice and the probe cannot re-ground the body at once.
    /// </summary>
    private void ApplyJumpImpulse()
    {
        var velocity = body.linearVelocity;
        velocity.y = jumpVelocity;
        body.linearVelocity = velocity;
        grounded = false;
        lastGroundedTime = -10f;
        groundProbeIgnoreUntil = Time.time + Mathf.Max(0f, jumpGroundIgnoreSeconds);
    }

    /// Trusted recovery only. The normal flight paths establish energy
    /// entitlement and expose cancellable vehicles; this does neither.
    public void AdminRelocate(Vector3 position)
    {
        CancelNativeLeap(); SetFlying(false); swimming = false; forcedDescent = false;
        strongestFallSpeed = previousVerticalVelocity = 0f;
        lastGroundedTime = lastJumpPressedTime = -10f;
        body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        body.position = position; transform.position = position; grounded = false;
    }

    /// <summary>
    /// Does nothing when the state is unchanged. A refused start resets the jump timestamp, so the
    /// next press opens a fresh double-jump window instead of retrying flight. Starting flight
    /// clears swimming and forced descent, lifts the body, rescans the ceiling and fires Jump and
    /// Takeoff; stopping fires Land.
    /// </summary>
    private void SetFlying(bool enabled)
    {
        if (flying == enabled) return;
        if (enabled && !CanStartFlying())
        {
            lastJumpPressedTime = -10f;
            return;
        }
        flying = enabled;
        swimming = false;
        forcedDescent = false;
        if (flying && body.linearVelocity.y < 1.5f)
        {
            body.linearVelocity = new Vector3(body.linearVelocity.x, 2.5f, body.linearVelocity.z);
        }

        if (flying)
        {
            flightStartedTime = Time.time;
            UpdateFlightCeiling(force: true);
            float launchSpeed = (bodyCollider != null ? Mathf.Max(1f, bodyCollider.bounds.size.y) : 1.4f) / Mathf.Max(.1f, flightLaunchDuration);
            // The launch speed overrides the 2.5 lift whenever it is larger.
            body.linearVelocity = new Vector3(body.linearVelocity.x, Mathf.Max(body.linearVelocity.y, launchSpeed), body.linearVelocity.z);
            SetTrigger("Jump");
            SetTrigger("Takeoff");
        }
        else
        {
            SetTrigger("Land");
        }
    }

    /// <summary>
    /// Needs the smaller of 1 second or 18% of capacity. A 30 s battery needs 1 s; a 3 s battery
    /// needs 0.54 s. The dragon must also be clear of water contact, submersion and the water
    /// surface.
    /// </summary>
    bool CanStartFlying() => FlightCapacitySeconds > 0f && flightEnergy >= Mathf.Min(1f, FlightCapacitySeconds * .18f) && !swimming
        && Time.time >= waterContactUntil && !IsSubmergedForSwimming() && !IsBodyInWater();

    /// <summary>
    /// Drains one unit per second of flight. Reaching zero starts forced descent once and records
    /// its start time for the ramp.
    /// </summary>
    private void UpdateFlightEnergy(float dt)
    {
        if (!flying || float.IsPositiveInfinity(FlightCapacitySeconds)) return;

        flightEnergy = Mathf.Max(0f, flightEnergy - dt);
        if (flightEnergy <= 0f && !forcedDescent)
        {
            forcedDescent = true;
            forcedDescentStartedTime = Time.time;
        }
    }

    /// <summary>
    /// Recharges only when not flying and either grounded or swimming. Refilling past 18% of
    /// capacity also clears forced descent.
    /// </summary>
    private void RechargeFlightEnergy(float dt)
    {
        if (flying) return;

        if (grounded || swimming)
        {
            flightEnergy = Mathf.Min(FlightCapacitySeconds, flightEnergy + flightEnergyRechargePerSecond * dt);
            if (flightEnergy >= FlightCapacitySeconds * .18f) forcedDescent = false;
        }
    }

    /// <summary>
    /// True while the ceiling comes from a cave roof collider rather than a scene-wide scan.
    /// </summary>
    bool usingLocalCaveCeiling;

    /// <summary>
    /// A cave roof is an enabled, active, non-trigger collider in a scene whose name contains
    /// "cave", with "roof", "canopy" or "ceiling" in its name, matched case-insensitively.
    /// </summary>
    static bool IsCaveRoof(Collider collider)
    {
        if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy || collider.gameObject.scene.name.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }
        string name = collider.name;
        return name.IndexOf("roof", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("canopy", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("ceiling", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Rebuilds the roof list from loaded cave scenes whenever the loaded scene set changes. It
    /// then tests each roof whose bounds overlap the square footprint at nine points: the centre
    /// and eight around a circle at 45 degree steps. The lowest hit is returned, and false when no
    /// roof is hit.
    /// </summary>
    bool TryGetCaveRoofHeight(Vector3 position, float radius, out float height)
    {
        int sceneSignature = CalculateFlightCeilingSceneSignature();
        if (roofSceneSignature != sceneSignature)
        {
            roofSceneSignature = sceneSignature;
            caveRoofs.Clear();
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                var scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded || scene.name.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (var root in scene.GetRootGameObjects())
                foreach (var collider in root.GetComponentsInChildren<Collider>())
                    if (IsCaveRoof(collider)) caveRoofs.Add(collider);
            }
        }
        height = float.PositiveInfinity;
        foreach (var collider in caveRoofs)
        {
            if (!IsCaveRoof(collider)) continue;
            var bounds = collider.bounds;
            if (position.x + radius < bounds.min.x || position.x - radius > bounds.max.x || position.z + radius < bounds.min.z || position.z - radius > bounds.max.z) continue;
            for (int i = 0; i < 9; i++)
            {
                float angle = (i - 1) * Mathf.PI * .25f;
                var offset = i == 0 ? Vector3.zero : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                var sample = position + offset;
                float probeDistance = bounds.size.y + 2f;
                sample.y = bounds.min.y - 1f;
                // Upward rays from just below the bounds find the underside. A downward ray from
                // above is used only when the upward ray misses.
                if (collider.Raycast(new Ray(sample, Vector3.up), out RaycastHit hit, probeDistance)) height = Mathf.Min(height, hit.point.y);
                else
                {
                    sample.y = bounds.max.y + 1f;
                    if (collider.Raycast(new Ray(sample, Vector3.down), out RaycastHit after, probeDistance)) height = Mathf.Min(height, after.point.y);
                }
            }
        }
        return !float.IsPositiveInfinity(height);
    }

    /// <summary>
    /// Keeps a point at least the camera radius plus 0.1 below any cave roof over it.
    /// </summary>
    Vector3 KeepCameraBelowRoof(Vector3 position)
    {
        if (TryGetCaveRoofHeight(position, cameraCollisionRadius, out float roof))
            position.y = Mathf.Min(position.y, roof - cameraCollisionRadius - .1f);
        return position;
    }

    /// <summary>
    /// A cave roof overhead is used on every call and forces the next non-cave call to scan.
    /// Outside caves, scans are throttled unless forced, and leaving a cave forces one. Cave scenes
    /// take the tallest cave wall; other scenes take the cat-bat and terrain ceiling.
    /// </summary>
    void UpdateFlightCeiling(bool force = false)
    {
        float radius = bodyCollider != null ? Mathf.Max(bodyCollider.bounds.extents.x, bodyCollider.bounds.extents.z) : .5f;
        // Cave geometry is the source of truth while the dragon is inside any
        // cave set.
        if (TryGetCaveRoofHeight(transform.position, radius, out float caveCeilingY))
        {
            usingLocalCaveCeiling = true;
            cachedFlightCeilingY = caveCeilingY;
            nextFlightCeilingScanTime = float.NegativeInfinity;
            return;
        }
        if (usingLocalCaveCeiling)
        {
            // Leaving an opening into the main world needs an immediate recompute,
            // unlike the throttled scan used only when staying under a moving layer.
            force = true;
        }
        usingLocalCaveCeiling = false;
        if (!force && Time.time < nextFlightCeilingScanTime) return;
        nextFlightCeilingScanTime = Time.time + Mathf.Max(.25f, flightCeilingScanInterval);

        cachedFlightCeilingY = IsInCaveScene() ? FindCaveWallCeilingY() : FindCatBatCeilingY();
    }

    /// <summary>
    /// Returns the collider top, raised to the rendered model's top while a cave roof is in use.
    /// </summary>
    float DragonTopY()
    {
        float coreTopY = bodyCollider != null ? bodyCollider.bounds.max.y : transform.position.y;
        // The visual is separate from the body root for facing/root motion.
        // Include its rendered volume when deciding whether wings can clear a
        // cave roof.
        if (usingLocalCaveCeiling && visualAnimator != null)
        {
            if (visualRenderers == null || visualRenderers.Length == 0) visualRenderers = visualAnimator.GetComponentsInChildren<Renderer>(true);
            if (TryGetVisualBounds(out Bounds visualBounds)) coreTopY = Mathf.Max(coreTopY, visualBounds.max.y);
        }
        return coreTopY;
    }

    bool IsAtFlightCeiling()
    {
        if (float.IsPositiveInfinity(cachedFlightCeilingY)) return false;
        return DragonTopY() >= cachedFlightCeilingY - Mathf.Max(0f, flightCeilingPadding);
    }

    /// <summary>
    /// Pushes the body down by any overlap with the padded ceiling. It also caps upward speed so
    /// one fixed step cannot cross it: with a limit of 10, a top at 9.9 and a 0.02 s step, at most
    /// 5 m/s.
    /// </summary>
    void ClampBodyToFlightCeiling(ref Vector3 velocity)
    {
        if (float.IsPositiveInfinity(cachedFlightCeilingY)) return;
        float ceilingLimit = cachedFlightCeilingY - Mathf.Max(0f, flightCeilingPadding);
        float topY = DragonTopY();
        float overlap = topY - ceilingLimit;
        if (overlap > 0f)
        {
            var correctedPosition = body.position - Vector3.up * overlap;
            body.position = correctedPosition;
            transform.position = correctedPosition;
        }
        if (velocity.y > 0f)
        {
            velocity.y = Mathf.Min(velocity.y, Mathf.Max(0f, ceilingLimit - topY) / Mathf.Max(.001f, Time.fixedDeltaTime));
        }
    }

    void ClampToFlightCeiling()
    {
        if (float.IsPositiveInfinity(cachedFlightCeilingY) || bodyCollider == null) return;
        float ceilingLimit = cachedFlightCeilingY - Mathf.Max(0f, flightCeilingPadding);
        float topY = bodyCollider.bounds.max.y;
        float overlap = topY - ceilingLimit;
        if (overlap <= 0f) return;

        body.position += Vector3.down * overlap;
    }

    /// <summary>
    /// True when this object's scene name contains "cave", or when a scene named CrystalCave is
    /// loaded and the dragon is below the main fallback ceiling.
    /// </summary>
    bool IsInCaveScene()
    {
        var controllerScene = gameObject.scene;
        if (controllerScene.IsValid() && controllerScene.name.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return SceneManager.GetSceneByName("CrystalCave").isLoaded && transform.position.y < fallbackMainFlightCeilingY;
    }

    /// <summary>
    /// Mixes each scene handle and loaded flag with multiplier 397 in unchecked arithmetic. Loading
    /// or unloading a scene changes the value, which triggers the cached rebuilds.
    /// </summary>
    int CalculateFlightCeilingSceneSignature()
    {
        int signature = (int)gameObject.scene.handle;
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            signature = unchecked(signature * 397 ^ (int)scene.handle);
            signature = unchecked(signature * 397 ^ (scene.isLoaded ? 1 : 0));
        }

        return signature;
    }

    /// <summary>
    /// Runs only when the scene signature changes. It collects all terrains, flight paths and
    /// renderers, inactive ones included, and sorts renderers by substrings of their full hierarchy
    /// path. Activity is filtered later, when the ceilings are computed.
    /// </summary>
    void EnsureFlightCeilingSources()
    {
        int sceneSignature = CalculateFlightCeilingSceneSignature();
        if (sceneSignature == flightCeilingSceneSignature) return;

        flightCeilingSceneSignature = sceneSignature;
        flightCeilingDiscoveryCount++;
        flightCeilingTerrains.Clear();
        flightCeilingPaths.Clear();
        flightCeilingCatBats.Clear();
        flightCeilingCaveWalls.Clear();

        flightCeilingTerrains.AddRange(FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        flightCeilingPaths.AddRange(FindObjectsByType<CatBatFlightPath>(FindObjectsInactive.Include, FindObjectsSortMode.None));

        var renderers = FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var renderer in renderers)
        {
            string path = BuildTransformPath(renderer.transform);
            if (path.IndexOf("cat bat", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("catbat", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.IndexOf("monster cat", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                flightCeilingCatBats.Add(renderer);
            }

            if (renderer.gameObject.scene.name.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                (path.IndexOf("wall", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 path.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 path.IndexOf("room", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 path.IndexOf("passage", System.StringComparison.OrdinalIgnoreCase) >= 0))
            {
                flightCeilingCaveWalls.Add(renderer);
            }
        }
    }

    /// <summary>
    /// The ceiling is the highest of the fallback, 65 m above each active terrain in this scene,
    /// each path waypoint plus its bob amplitude, and each visible cat-bat renderer top. A terrain
    /// at y 0 reaching 120 gives 185, so a 320 fallback still wins.
    /// </summary>
    float FindCatBatCeilingY()
    {
        EnsureFlightCeilingSources();

        float ceililngY = fallbackMainFlightCeilingY;

        foreach (var terrain in flightCeilingTerrains)
        {
            if (terrain == null || !terrain.isActiveAndEnabled || terrain.terrainData == null) continue;
            if (terrain.gameObject.scene != gameObject.scene) continue;
            ceililngY = Mathf.Max(ceililngY, terrain.transform.position.y + terrain.terrainData.bounds.max.y + 65f);
        }

        foreach (var path in flightCeilingPaths)
        {
            if (path == null || !path.isActiveAndEnabled || path.waypoints == null) continue;
            for (int i = 0; i < path.waypoints.Length; i++)
            {
                ceililngY = Mathf.Max(ceililngY, path.waypoints[i].y + path.bobAmplitude);
            }
        }

        foreach (var renderer in flightCeilingCatBats)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            ceililngY = Mathf.Max(ceililngY, renderer.bounds.max.y);
        }

        return ceililngY;
    }

    /// <summary>
    /// The cave ceiling is the fallback or the highest visible cave wall renderer top, whichever is
    /// greater.
    /// </summary>
    float FindCaveWallCeilingY()
    {
        float ceililngY = fallbackCaveFlightCeilingY;

        EnsureFlightCeilingSources();

        foreach (var renderer in flightCeilingCaveWalls)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            ceililngY = Mathf.Max(ceililngY, renderer.bounds.max.y);
        }

        return ceililngY;
    }

    /// <summary>
    /// Records the peak downward speed since the last landing; ground and water contact pause
    /// tracking.
    /// </summary>
    private void TrackFallSpeed()
    {
        if (grounded || swimming) return;
        strongestFallSpeed = Mathf.Max(strongestFallSpeed, -body.linearVelocity.y);
    }

    /// <summary>
    /// Fires only on the step where the dragon goes from airborne to grounded. Impact is the larger
    /// of the peak fall speed and the previous step's downward speed, and strength scales 0 to 1
    /// between hardLandingSpeed and 2.15 times it. With 8, an impact of 12.6 gives 0.5.
    /// </summary>
    private void HandleLandingFeedback()
    {
        if (previousGrounded || !grounded) return;

        float impactSpeed = Mathf.Max(strongestFallSpeed, -previousVerticalVelocity);
        strongestFallSpeed = 0f;
        if (impactSpeed < hardLandingSpeed) return;

        var landingPoint = transform.position;
        if (TryGetLandingPoint(out Vector3 groundedPoint)) landingPoint = groundedPoint;
        float impactStrength = Mathf.InverseLerp(hardLandingSpeed, hardLandingSpeed * 2.15f, impactSpeed);
        SpawnLandingShockwave(landingPoint, impactStrength);
        SpawnLandingDust(landingPoint, impactStrength);
    }

    /// <summary>
    /// Uses the nearest downward hit within the half height plus 1.8, excluding the dragon and
    /// other characters. Unlike the ground probe, it applies no slope filter.
    /// </summary>
    private bool TryGetLandingPoint(out Vector3 point)
    {
        point = transform.position;
        if (bodyCollider == null) return false;

        var bounds = bodyCollider.bounds;
        var hits = Physics.RaycastAll(bounds.center + Vector3.up * .2f, Vector3.down, bounds.extents.y + 1.8f, groundLayers, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.collider == bodyCollider || hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider) || hit.distance >= best) continue;
            best = hit.distance;
            point = hit.point;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// The quad is rotated 90 degrees about X to lie flat, raised 0.035 to avoid z-fighting, and
    /// stripped of its collider. Duration and end radius scale from 0.82× to 1.18× and from 0.78×
    /// to 1.28× with impact strength.
    /// </summary>
    private void SpawnLandingShockwave(Vector3 position, float impactStrength)
    {
        var shockwave = GameObject.CreatePrimitive(PrimitiveType.Quad);
        shockwave.name = "DragonHardLandingShockwave";
        shockwave.transform.position = position + Vector3.up * 0.035f;
        shockwave.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        shockwave.transform.localScale = new Vector3(shockwaveStartRadius, shockwaveStartRadius, 1f);

        Object.Destroy(shockwave.GetComponent<Collider>());
        var renderer = shockwave.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (landingShockwaveMaterial != null) renderer.sharedMaterial = landingShockwaveMaterial;
        }

        var effect = shockwave.AddComponent<LandingShockwaveEffect>();
        effect.duration = Mathf.Lerp(shockwaveDuration * .82f, shockwaveDuration * 1.18f, impactStrength);
        effect.startRadius = shockwaveStartRadius;
        effect.endRadius = Mathf.Lerp(shockwaveEndRadius * .78f, shockwaveEndRadius * 1.28f, impactStrength);
        effect.color = shockwaveColor;
    }

    /// <summary>
    /// The system is stopped and cleared first, because its main duration can be changed only while
    /// stopped. It emits one burst of 32 to 58 particles. The object is destroyed after 1.8 s,
    /// which covers the 0.7 s duration plus the 0.95 s maximum lifetime.
    /// </summary>
    private void SpawnLandingDust(Vector3 position, float impactStrength)
    {
        var dustObject = new GameObject("DragonHardLandingDust");
        dustObject.transform.position = position + Vector3.up * 0.08f;

        var particles = dustObject.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particles.main;
        main.duration = .7f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.42f, .95f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, Mathf.Lerp(2.8f, 4.2f, impactStrength));
        main.startSize = new ParticleSystem.MinMaxCurve(.28f, Mathf.Lerp(.58f, .88f, impactStrength));
        // Derive contrasting tones from the configured colour instead of using
        // two unrelated Color literals.
        main.startColor = new ParticleSystem.MinMaxGradient(
            landingDustColor,
            new Color(.88f, .82f, .69f, landingDustColor.a * .72f));
        main.gravityModifier = .08f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 96;

        var emission = particles.emission;
        emission.rateOverTime = 0f;
        // One brief burst keeps the cost bounded while filling the
        // shockwave with matte cloud particles.
        short particleCount = (short)Mathf.RoundToInt(Mathf.Lerp(32f, 58f, impactStrength));
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, particleCount) });

        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = Mathf.Lerp(.42f, .68f, impactStrength);
        shape.radiusThickness = .32f;
        shape.arc = 360f;

        var velocityOverLifetime = particles.velocityOverLifetime;
        velocityOverLifetime.enabled = true;
        velocityOverLifetime.space = ParticleSystemSimulationSpace.Local;
        velocityOverLifetime.y = new ParticleSystem.MinMaxCurve(.18f, Mathf.Lerp(.75f, 1.25f, impactStrength));
        velocityOverLifetime.radial = new ParticleSystem.MinMaxCurve(.75f, Mathf.Lerp(1.65f, 2.55f, impactStrength));

        var sizeOverLifetime = particles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, .35f),
            new Keyframe(.2f, 1f),
            new Keyframe(.72f, .82f),
            new Keyframe(1f, 0f)));

        var colorOverLifetime = particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var fade = new Gradient();
        // Fade in quickly, then tint paler while fading out.
        fade.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(.82f, .86f, .9f, 1f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, .12f),
                new GradientAlphaKey(.72f, .62f),
                new GradientAlphaKey(0f, 1f),
            });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(fade);

        var particleRenderer = dustObject.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        particleRenderer.alignment = ParticleSystemRenderSpace.View;
        particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        particleRenderer.receiveShadows = false;
        // Caps each billboard at 18% of the viewport so close-up particles cannot fill the screen.
        particleRenderer.maxParticleSize = .18f;
        if (landingDustMaterial != null) particleRenderer.sharedMaterial = landingDustMaterial;

        // Thrown pebbles create an outward impression without needing a
        // ground-surface material or changing the cloud's soft billboard style.
        SpawnLandingFlecks(dustObject.transform, impactStrength);

        particles.Play();
        Object.Destroy(dustObject, 1.8f);
    }

    /// <summary>
    /// Parented to the dust object, so the flecks are destroyed with it. A 74 degree cone throws 14
    /// to 28 stretched pebbles whose gravity modifier of 1.25 pulls them down quickly.
    /// </summary>
    private void SpawnLandingFlecks(Transform parent, float impactStrength)
    {
        var flecksObject = new GameObject("GroundFlecks");
        flecksObject.transform.SetParent(parent, false);

        var particles = flecksObject.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particles.main;
        main.duration = .35f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.28f, .62f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(2.1f, Mathf.Lerp(3.8f, 5.8f, impactStrength));
        main.startSize = new ParticleSystem.MinMaxCurve(.045f, Mathf.Lerp(.11f, .17f, impactStrength));
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.42f, .34f, .24f, .9f),
            new Color(.82f, .72f, .52f, .82f));
        main.gravityModifier = 1.25f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 48;

        var emission = particles.emission;
        emission.rateOverTime = 0f;
        short count = (short)Mathf.RoundToInt(Mathf.Lerp(14f, 28f, impactStrength));
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, count) });

        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 74f;
        shape.radius = .48f;
        shape.radiusThickness = .45f;

        var rotation = particles.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-7f, 7f);

        var flecksRenderer = flecksObject.GetComponent<ParticleSystemRenderer>();
        flecksRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        flecksRenderer.velocityScale = .075f;
        flecksRenderer.lengthScale = 1.5f;
        flecksRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        flecksRenderer.receiveShadows = false;
        if (landingFleckMaterial != null) flecksRenderer.sharedMaterial = landingFleckMaterial;
        particles.Play();
    }

    /// <summary>
    /// Builds a root-first path joined by "/", for example Root/Child/Leaf. Substring matches on it
    /// therefore see every ancestor's name.
    /// </summary>
    static string BuildTransformPath(Transform transform)
    {
        if (transform == null) return string.Empty;

        var parts = new List<string>();
        while (transform != null)
        {
            parts.Add(transform.name);
            transform = transform.parent;
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Aims at a target kept below cave roofs, resolves the requested orbit position and raises it
    /// above the water for a surface swimmer. It then smooths toward that position and resolves
    /// again, so smoothing cannot carry the camera into geometry. The blend 1 - e^(-sharpness·dt)
    /// is frame-rate independent: sharpness 18 at 60 fps gives about 0.26.
    /// </summary>
    private void UpdateCamera(float dt)
    {
        if (cameraTransform == null) return;

        var target = KeepCameraBelowRoof(CalculateCameraTarget());
        var offset = Quaternion.Euler(pitch, yaw, 0f) * new Vector3(0f, 0f, -cameraDistance);
        // The offset degenerates only when cameraDistance is about zero; the camera then sits
        // behind the dragon.
        if (offset.sqrMagnitude < .0001f) offset = -transform.forward * Mathf.Max(minCameraDistance, 1f);
        var desiredPosition = target + offset;
        desiredPosition = ResolveCameraPosition(target, desiredPosition);

        if (swimming && IsAtSwimSurface())
            desiredPosition.y = Mathf.Max(desiredPosition.y, waterSurfaceY + swimSurfaceCameraClearance);

        var smoothedPosition = SmoothShelterCameraPosition(
            target,
            cameraTransform.position,
            desiredPosition,
            1f - Mathf.Exp(-cameraFollowSharpness * dt));
        cameraTransform.position = ResolveCameraPosition(target, smoothedPosition);
        var lookDirection = target - cameraTransform.position;
        if (lookDirection.sqrMagnitude > .0001f)
            cameraTransform.rotation = Quaternion.LookRotation(lookDirection, Vector3.up);
    }

    /// <summary>
    /// A surface swimmer's aim point stays at least swimSurfaceTargetClearance above the water.
    /// </summary>
    private Vector3 CalculateCameraTarget()
    {
        var target = transform.position + (flying ? flyingCameraTargetOffset : cameraTargetOffset);
        if (swimming && IsAtSwimSurface())
            target.y = Mathf.Max(target.y, waterSurfaceY + swimSurfaceTargetClearance);
        return target;
    }

    /// <summary>
    /// Applies cave roof limits first, then the shelter clamp, obstruction handling, contact
    /// push-out and the usable-distance check when a shelter roof is overhead.
    /// </summary>
    private Vector3 ResolveCameraPosition(Vector3 target, Vector3 desiredPosition)
    {
        target = KeepCameraBelowRoof(target);
        desiredPosition = KeepCameraBelowRoof(desiredPosition);
        // A shelter roof must always dominate, including while flying beneath
        // it or transitioning from the sky into the open doorway.
        bool hasShelterRoof = TryGetCameraShelterRoof(target, out var shelterRoof);
        if (hasShelterRoof)
            desiredPosition = KeepCameraInsideShelter(target, desiredPosition, shelterRoof);
        var adjustedPosition = ResolveCameraObstructions(target, desiredPosition);
        if (!hasShelterRoof)
            return adjustedPosition;

        // Push the camera out of shelter geometry and keep a usable distance from the dragon.
        adjustedPosition = ClearShelterCameraContacts(target, KeepCameraInsideShelter(target, adjustedPosition, shelterRoof), shelterRoof);
        return KeepUsefulShelterView(target, desiredPosition, adjustedPosition, shelterRoof);
    }

    /// <summary>
    /// On foot, the camera stops just short of the first obstruction. A clear path with clear line
    /// of sight keeps the requested spot. A blocked flying view outside caves tries two raised
    /// positions, then an orbit around a raised aim point, and only then shortens the distance.
    /// </summary>
    private Vector3 ResolveCameraObstructions(Vector3 target, Vector3 desiredPosition)
    {
        // Queries intentionally include backfaces because the camera interior
        // may be hidden and imported triangles share inconsistent winding.
        bool wasHittingBackfaces = Physics.queriesHitBackfaces;
        try
        {
            Physics.queriesHitBackfaces = true;
            var fromTargetToCamera = desiredPosition - target;
            float desiredDistance = fromTargetToCamera.magnitude;
            if (desiredDistance < .001f) return desiredPosition;

            var cameraDirection = fromTargetToCamera / desiredDistance;
            bool castHit = TryGetCameraObstruction(target, cameraDirection, desiredDistance, out var hit);
            if (castHit && !flying)
            {
                // Stop just short of the obstacle.
                float swideDistance = Mathf.Max(0f, hit.distance - .08f);
                return LiftCameraAboveGround(target + cameraDirection * swideDistance);
            }

            if (!castHit && !IsCameraViewBlocked(target, desiredPosition, out _))
            {
                return LiftCameraAboveGround(desiredPosition);
            }

            if (flying && !TryGetCaveRoofHeight(target, cameraCollisionRadius, out _))
            {
                var throughLiftedTarget = target + Vector3.up * flyingCameraOcclusionLift;
                var liftedCandidates = new[]
                {
                    // Preferred: keep the requested view and raise the camera.
                    desiredPosition + Vector3.up * flyingCameraOcclusionLift,
                    desiredPosition + Vector3.up * (flyingCameraOcclusionLift * 2f),
                    // Fallback: orbit around a lifted aim point.
                    throughLiftedTarget + cameraDirection * desiredDistance,
                };
                for (int i = 0; i < liftedCandidates.Length; i++)
                {
                    var candidate = LiftCameraAboveGround(liftedCandidates[i]);
                    // A raised candidate must see both the real target and the raised aim point.
                    if (!IsCameraViewBlocked(target, candidate, out _) && !IsCameraViewBlocked(throughLiftedTarget, candidate, out _))
                        return candidate;
                }
            }

            if (castHit)
            {
                float availableDistance = Mathf.Max(0f, hit.distance - .08f);
                return LiftCameraAboveGround(target + cameraDirection * availableDistance);
            }

            return LiftCameraAboveGround(desiredPosition);
        }
        finally
        {
            Physics.queriesHitBackfaces = wasHittingBackfaces;
        }
    }

    // Casts from both ends so thin, one-sided geometry is found either way;
    // the nearest solid face bounds the camera.
    private bool TryGetCameraObstruction(Vector3 target, Vector3 direction, float distance, out RaycastHit nearest)
    {
        nearest = default;
        var hits = Physics.SphereCastAll(target, cameraCollisionRadius, direction, distance, groundLayers, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.collider == bodyCollider || hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider) || hit.distance >= best) continue;
            best = hit.distance;
            nearest = hit;
        }

        var nearSideHits = Physics.SphereCastAll(target + direction * distance, cameraCollisionRadius, -direction, distance, groundLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < nearSideHits.Length; i++)
        {
            var hit = nearSideHits[i];
            if (hit.collider == null || hit.collider == bodyCollider || hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider)) continue;
            // Unity reports a zero-distance/zero-point hit when the sphere
            // already overlaps at the start of the cast; skip it.
            if (hit.distance <= 0f && hit.point == Vector3.zero) continue;
            float obstructedDistance = Mathf.Max(0f, Vector3.Dot(hit.point - target, direction) - cameraCollisionRadius);
            if (obstructedDistance >= best) continue;
            nearest = hit;
            nearest.distance = obstructedDistance;
            best = obstructedDistance;
        }

        return best < float.PositiveInfinity;
    }

    // Sphere-casts from the camera back to the target to test line of sight.
    private bool IsCameraViewBlocked(Vector3 target, Vector3 cameraPosition, out RaycastHit blockingHit)
    {
        blockingHit = default;
        var lineOfSight = target - cameraPosition;
        float lineDistance = lineOfSight.magnitude;
        if (lineDistance < .001f) return false;

        var hits = Physics.SphereCastAll(cameraPosition, cameraCollisionRadius, lineOfSight / lineDistance, lineDistance, groundLayers, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.collider == bodyCollider || hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider) || hit.distance >= best) continue;
            best = hit.distance;
            blockingHit = hit;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Casts from 3 above down 8, so ground up to 5 below the point counts. Cave roofs, faces
    /// steeper than about 78.5 degrees and non-terrain surfaces higher than the dragon plus
    /// clearance are ignored, so overhangs above the dragon do not lift the camera. The highest
    /// remaining ground raises the point, which then stays under any cave roof.
    /// </summary>
    private Vector3 LiftCameraAboveGround(Vector3 position)
    {
        // Obstacles keep the exact spherical contact distance. Terrain is
        // different: raise the whole requested position instead of clipping underground.
        Vector3 probeStart = position + Vector3.up * 3f;
        float probeDistance = 8f;
        var hits = Physics.RaycastAll(probeStart, Vector3.down, probeDistance, groundLayers, QueryTriggerInteraction.Ignore);
        float groundY = float.NegativeInfinity;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.collider == bodyCollider ||
                hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider) ||
                IsCaveRoof(hit.collider) ||
                hit.normal.y < .2f || (hit.collider is not TerrainCollider && hit.point.y > transform.position.y + cameraGroundClearance)) continue;
            if (hit.point.y > groundY) groundY = hit.point.y;
        }
        if (groundY > float.NegativeInfinity) position.y = Mathf.Max(position.y, groundY + cameraGroundClearance);
        return KeepCameraBelowRoof(position);
    }

    /// <summary>
    /// Moves the visual so its lowest paw contact, or its lowest rendered point, sits the clearance
    /// above the collider bottom. It acts only when grounded, not rising, and not swimming or
    /// flying. The base pose is rewritten so the mode offset does not undo the correction next
    /// frame.
    /// </summary>
    private void StabilizeVisualGrounding(float dt)
    {
        if (!grounded || body.linearVelocity.y > 0.05f || swimming || flying || visualAnimator == null) return;
        if (visualRenderers == null || visualRenderers.Length == 0) visualRenderers = visualAnimator.GetComponentsInChildren<Renderer>(true);

        // Review imports may specify exact paw/hoof transforms. Correct the
        // lowest of them rather than a visual-mesh bound whose extent includes
        // effects and tail silhouette and therefore hides posed foot height.
        float error;
        if (visualGroundContacts != null && visualGroundContacts.Length > 0 && visualGroundContacts.All(contact => contact != null))
        {
            float lowestContact = visualGroundContacts.Min(contact => contact.position.y);
            error = bodyCollider.bounds.min.y + visualGroundContactHeight + visualGroundClearance - lowestContact;
        }
        else if (!TryGetVisualBounds(out Bounds visualBounds))
        {
            return;
        }
        else
        {
            error = bodyCollider.bounds.min.y + visualGroundClearance - visualBounds.min.y;
        }
        // Errors under 0.025 are ignored to avoid constant small corrections.
        if (Mathf.Abs(error) < .025f) return;

        // Upward errors snap fully. Downward errors ease: at speed 60 and 60 fps, about 63% per
        // frame. Every correction is capped at 0.25 per frame.
        float blend = error > 0f ? 1f : 1f - Mathf.Exp(-visualGroundCorrectionSpeed * Mathf.Max(0f, dt));
        float correction = Mathf.Clamp(error * blend, -.25f, .25f);
        visualAnimator.transform.position += Vector3.up * correction;
        visualBaseLocalPosition = visualAnimator.transform.localPosition;
    }

    /// <summary>
    /// The pitch target comes from the ground normal along the facing, is zeroed inside the dead
    /// zone, and is approached exponentially. It is applied on top of the base local rotation, so
    /// roll and yaw stay as authored.
    /// </summary>
    private void UpdateVisualGroundSlopeAlignment(float dt)
    {
        if (visualAnimator == null) return;

        float targetPitch = 0f;
        if (alignVisualToForwardSlope && grounded && !swimming && !flying)
        {
            targetPitch = EvaluateForwardSlopePitch(transform.forward, groundNormal, maxVisualSlopePitch);
            if (Mathf.Abs(targetPitch) < visualSlopePitchDeadZone) targetPitch = 0f;
        }

        float blend = 1f - Mathf.Exp(-Mathf.Max(.1f, visualSlopePitchSharpness) * Mathf.Max(0f, dt));
        currentVisualSlopePitch = Mathf.Lerp(currentVisualSlopePitch, targetPitch, blend);
        visualAnimator.transform.localRotation = visualBaseLocalRotation * Quaternion.Euler(-currentVisualSlopePitch, 0f, 0f);
    }

    /// <summary>
    /// Slope angle along the facing is atan(-(horizontal normal · facing) / normal.y). Facing
    /// uphill on a 20 degree slope, the normal leans away, the dot is -0.342, and 0.342/0.940 gives
    /// 20 degrees. The result is clamped to ±maxPitch.
    /// </summary>
    static float EvaluateForwardSlopePitch(Vector3 facing, Vector3 surfaceNormal, float maxPitch)
    {
        Vector3 horizontalFacing = Vector3.ProjectOnPlane(facing, Vector3.up);
        if (horizontalFacing.sqrMagnitude < .0001f || surfaceNormal.y <= .001f) return 0f;

        horizontalFacing.Normalize();
        surfaceNormal.Normalize();
        // Positive means facing uphill. The visual root's local X axis is Unity
        // model-right/pitch, so nose-up is negative when applied as a local rotation.
        Vector3 horizontalNormal = new Vector3(surfaceNormal.x, 0f, surfaceNormal.z);
        float radians = Mathf.Atan(-Vector3.Dot(horizontalNormal, horizontalFacing) / surfaceNormal.y);
        return Mathf.Clamp(radians * Mathf.Rad2Deg, -Mathf.Abs(maxPitch), Mathf.Abs(maxPitch));
    }

    /// <summary>
    /// Moves the visual toward its base pose, plus the swim lift while swimming, at no less than
    /// 0.1 units per second.
    /// </summary>
    private void UpdateVisualModeOffset(float dt)
    {
        if (visualAnimator == null) return;

        var targetPosition = visualBaseLocalPosition + Vector3.up * (swimming ? swimVisualLift : 0f);
        visualAnimator.transform.localPosition = Vector3.MoveTowards(
            visualAnimator.transform.localPosition,
            targetPosition,
            Mathf.Max(.1f, swimVisualLiftSpeed) * Mathf.Max(0f, dt));
    }

    /// <summary>
    /// When the collider bottom is within swimGroundClearance of the floor, the body is lifted by
    /// at most speed × dt per step, and any downward speed is cancelled. At 6 and 0.02 s, that is
    /// 0.12 per step.
    /// </summary>
    private void StabilizeSwimmingAboveGround(float dt)
    {
        if (!swimming || visualAnimator == null || bodyCollider == null) return;

        var bodyBounds = bodyCollider.bounds;
        if (!TryGetVisualGroundY(bodyBounds, out float groundY)) return;

        float requiredBodyMinY = groundY + swimGroundClearance;
        float lift = requiredBodyMinY - bodyBounds.min.y;
        if (lift <= .01f) return;

        float correction = Mathf.Min(lift, Mathf.Max(.1f, swimGroundCorrectionSpeed) * dt);
        body.position += Vector3.up * correction;

        var velocity = body.linearVelocity;
        if (velocity.y < 0f)
        {
            velocity.y = 0f;
            body.linearVelocity = velocity;
        }
    }

    /// <summary>
    /// Casts down from 0.35 above the bounds top and keeps the nearest walkable hit, so a floor
    /// slightly above the collider bottom is still found.
    /// </summary>
    private bool TryGetVisualGroundY(Bounds bounds, out float groundY)
    {
        groundY = transform.position.y;
        var rayStart = new Vector3(bounds.center.x, bounds.max.y + .35f, bounds.center.z);
        float rayDistance = Mathf.Max(2f, bounds.size.y + 1.5f);
        var hits = Physics.RaycastAll(rayStart, Vector3.down, rayDistance, groundLayers, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || hit.collider == bodyCollider || hit.collider.transform.IsChildOf(transform) || CharacterCollisionPolicy.IsCharacterCollider(hit.collider) || hit.normal.y < .25f || hit.distance >= best) continue;
            best = hit.distance;
            groundY = hit.point.y;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Unions the bounds of every enabled, active renderer. It expects visualRenderers to be filled
    /// already, and callers fill it before calling.
    /// </summary>
    private bool TryGetVisualBounds(out Bounds bounds)
    {
        bounds = default;
        bool found = false;
        for (int i = 0; i < visualRenderers.Length; i++)
        {
            var renderer = visualRenderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return found;
    }

    /// <summary>
    /// Selects the visual for this frame before writing parameters, so they reach the animator that
    /// will render. Speed is planar speed over sprint speed, clamped to 0..1, and 0 in flight. Run
    /// and Running turn on above the midpoint of walk and run speed: 3.2 with 2.2 and 4.2.
    /// </summary>
    private void UpdateAnimator()
    {
        bool shouldStartFlyingAnimation = flying && Time.time - flightStartedTime >= flightAnimationDelay;
        SelectVisualAnimator(shouldStartFlyingAnimation);
        if (visualAnimator == null) return;

        float planarSpeed = flying ? 0f : Mathf.Clamp01(new Vector2(currentPlanarVelocity.x, currentPlanarVelocity.z).magnitude / Mathf.Max(.01f, sprintSpeed));
        float walkRunThreshold = (walkSpeed + Mathf.Max(walkSpeed, runSpeed)) * .5f;
        bool walking = IsWalking && currentPlanarVelocity.magnitude > walkRunThreshold;
        SetFloat("Speed", planarSpeed);
        SetFloat("MoveSpeed", planarSpeed);
        SetFloat("AxisY", forwardInput);
        SetFloat("AxisX", strafeInput);
        SetBool("Forward", forwardInput > .05f || bothMouseHeld);
        SetBool("Backward", forwardInput < -.05f);
        SetBool("Left", strafeInput < -.05f);
        SetBool("Right", strafeInput > .05f);
        SetBool("Run", walking);
        SetBool("Moving", IsWalking);
        SetBool("Running", walking);
        SetBool("Grounded", grounded);
        SetBool("IsGrounded", grounded);
        SetBool("Swimming", swimming);
        // A swimmer counts as diving while descending or away from the surface band.
        SetBool("Diving", swimming && (verticalInput < -.05f || !IsAtSwimSurface()));
        SetBool("Flying", flying && Time.time - flightStartedTime >= flightAnimationDelay);
        // Gliding means flying with no vertical input and no boost.
        SetBool("Gliding", flying && Mathf.Abs(verticalInput) < .05f && !ShiftHeld);
        SetFloat("Bank", flying ? Mathf.Clamp(turnInput * flightTurnBankScale, -1f, 1f) : 0f);
        DragonFlightCadence.Apply(visualAnimator, shouldStartFlyingAnimation);
    }

    /// <summary>
    /// Activates the chosen animator's object and deactivates the other variant, then forces the
    /// chosen renderers to draw on this object's layer. Particle renderers are left as they are. A
    /// change of animator rebases the visual pose, resets the slope pitch and re-caches parameters.
    /// </summary>
    private void SelectVisualAnimator(bool useFlyingVisual)
    {
        var selectedAnimator = useFlyingVisual && flyingVisualAnimator != null
            ? flyingVisualAnimator
            : groundedVisualAnimator != null ? groundedVisualAnimator : visualAnimator;

        if (groundedVisualAnimator != null)
        {
            groundedVisualAnimator.gameObject.SetActive(selectedAnimator == groundedVisualAnimator);
        }

        if (flyingVisualAnimator != null && flyingVisualAnimator != groundedVisualAnimator)
        {
            flyingVisualAnimator.gameObject.SetActive(selectedAnimator == flyingVisualAnimator);
        }

        if (selectedAnimator != null)
        {
            selectedAnimator.gameObject.SetActive(true);
            foreach (var selectedRenderer in selectedAnimator.GetComponentsInChildren<Renderer>(true))
            {
                // The selected variant is the one dragon the player sees;
                // make sure all of its mesh renderers draw.
                if (selectedRenderer is ParticleSystemRenderer) continue;
                selectedRenderer.enabled = true;
                selectedRenderer.forceRenderingOff = false;
                selectedRenderer.gameObject.layer = gameObject.layer;
                if (selectedRenderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            }
        }

        if (visualAnimator == selectedAnimator)
        {
            if (animatorParameters.Count == 0)
            {
                CacheVisualAnimator();
            }
            return;
        }

        visualAnimator = selectedAnimator;
        if (visualAnimator != null)
        {
            visualBaseLocalPosition = visualAnimator.transform.localPosition;
            visualBaseLocalRotation = visualAnimator.transform.localRotation;
            currentVisualSlopePitch = 0f;
        }
        CacheVisualAnimator();
    }

    /// <summary>
    /// Requires an animator and exactly four non-null paw contacts, or it throws. The same animator
    /// serves both grounded and flying, so flight never swaps the rig.
    /// </summary>
    public void SetReviewVisual(Animator animator, Transform[] contacts, float clearance, float contactHeight)
    {
        if (animator == null || contacts == null || contacts.Length != 4 || contacts.Any(contact => contact == null))
            throw new System.ArgumentException("A review visual requires an Animator and four anatomical paw contacts.");
        groundedVisualAnimator = animator;
        flyingVisualAnimator = animator;
        visualGroundContacts = contacts;
        visualGroundClearance = clearance;
        visualGroundContactHeight = contactHeight;
        SelectVisualAnimator(false);
        CacheVisualAnimator();
    }

    /// <summary>
    /// Clears everything tied to the previous rig, including the surface-hold latch. Rigs under a
    /// MidnightStageMotionProfile use their Chest joint as the swim sample point.
    /// </summary>
    private void CacheVisualAnimator()
    {
        animatorParameters.Clear();
        visualRenderers = null;
        anatomicalSwimChest = null;
        swimSurfaceHeld = false;
        if (visualAnimator == null) return;

        foreach (var parameter in visualAnimator.parameters)
        {
            animatorParameters.Add(parameter.nameHash);
        }
        visualRenderers = visualAnimator.GetComponentsInChildren<Renderer>(true);
        bool anatomicalDragonette = visualAnimator.GetComponentInParent<MidnightStageMotionProfile>() != null;
        if (anatomicalDragonette)
        {
            var anatomy = visualAnimator.GetComponentsInChildren<Transform>();
            var chest = anatomy.FirstOrDefault(joint => joint.name == "Chest");
            if (chest != null) anatomicalSwimChest = chest;
        }
    }

    /// <summary>
    /// Any water trigger contact is registered. Only a submerged contact refreshes the swimming
    /// grace.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        if (!IsWater(other)) return;
        RegisterWaterContact(other);
        if (IsSubmergedForSwimming()) waterContactUntil = Time.time + swimContactGrace;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!IsWater(other)) return;
        RegisterWaterContact(other);
        if (IsSubmergedForSwimming()) waterContactUntil = Time.time + swimContactGrace;
    }

    /// <summary>
    /// Removing the collider and re-resolving at once lets a leaving swimmer drop out of the water
    /// body without waiting for the next update.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (!IsWater(other)) return;
        waterContactColliders.Remove(other);
        RefreshWaterSurfaceHeight();
    }

    /// <summary>
    /// Runs in both Update and FixedUpdate. While touching water, the grace period is extended when
    /// submerged, or when already swimming with the body at the waterline.
    /// </summary>
    private void UpdateWaterContact()
    {
        RefreshWaterSurfaceHeight();
        if (waterTriggerContacts > 0 && (IsSubmergedForSwimming() || swimming && IsBodyInWater()))
            waterContactUntil = Time.time + swimContactGrace;
    }

    private void RegisterWaterContact(Collider waterCollider)
    {
        waterContactColliders.Add(waterCollider);
        RefreshWaterSurfaceHeight();
    }

    /// <summary>
    /// Prunes stale contacts and takes the highest surface height among the touched
    /// LocalWaterSurface owners. Contacts without an owner still count but leave the default
    /// height. A change of owner, or no contacts, resets the surface hold and ends swimming when
    /// the sample point is above the new surface; otherwise the current owner is tracked.
    /// </summary>
    private void RefreshWaterSurfaceHeight()
    {
        // Use the highest surface among the water bodies currently touched.
        waterContactColliders.RemoveWhere(item => item == null || !item.enabled || !item.gameObject.activeInHierarchy);
        waterTriggerContacts = waterContactColliders.Count;

        float resolvedSurfaceY = defaultWaterSurfaceY;
        bool resolved = false;
        LocalWaterSurface candidate = null;
        foreach (var waterCollider in waterContactColliders)
        {
            var surface = waterCollider.GetComponentInParent<LocalWaterSurface>();
            if (!surface || !surface.TryGetSurfaceY(transform.position, out float y)) continue;
            if (!resolved || y > resolvedSurfaceY) { resolvedSurfaceY = y; candidate = surface; }
            resolved = true;
        }
        // A different owning body resets the surface hold; leaving all water,
        // or being above the new surface, ends swimming.
        if (candidate != resolvedWaterOwner || waterTriggerContacts == 0)
        {
            swimSurfaceHeld = false;
            waterSurfaceY = resolvedSurfaceY;
            if (waterTriggerContacts == 0 || GetSwimSampleY() > resolvedSurfaceY + swimSurfacePadding)
            {
                waterContactUntil = 0f;
                swimming = false;
            }
            resolvedWaterOwner = candidate;
        }
        else UpdateResolvedWaterSurface(resolvedSurfaceY);
    }

    /// <summary>
    /// A change larger than the body height ends swimming instead of moving the body. Smaller
    /// changes carry a surface-held swimmer along: a 0.05 rise lifts the body 0.05.
    /// </summary>
    void UpdateResolvedWaterSurface(float resolvedSurfaceY)
    {
        if (Mathf.Abs(resolvedSurfaceY - waterSurfaceY) > SwimSurfaceTrackingDistance)
        {
            // Treat an impossible vertical jump as a body-boundary change:
            // stop the old owner/swim support rather than instantly teleporting.
            swimSurfaceHeld = false; waterContactUntil = 0f; swimming = false;
            waterSurfaceY = resolvedSurfaceY;
            return;
        }
        // A swimmer held at the surface follows the surface height.
        if (body != null && swimming && verticalInput >= 0f && IsAtSwimSurface())
        {
            Vector3 snappedPosition = body.position + Vector3.up * (resolvedSurfaceY - waterSurfaceY);
            body.position = snappedPosition;
            transform.position = snappedPosition;
        }
        waterSurfaceY = resolvedSurfaceY;
    }

    /// <summary>
    /// Landing here clears flying and swimming. The grace period makes ShouldSwim pick swimming up
    /// later in the same Update.
    /// </summary>
    private void EnterSwimmingWhenFlyingIntoWater()
    {
        if (!flying || waterTriggerContacts <= 0 || !IsSubmergedForSwimming()) return;
        SetFlying(false);
        waterContactUntil = Time.time + swimContactGrace;
    }

    /// <summary>
    /// Flying, no contact or grace, or standing on ground above the waterline rules swimming out.
    /// An existing swimmer continues while the body is at the waterline; otherwise it needs
    /// submersion or remaining grace.
    /// </summary>
    private bool ShouldSwim()
    {
        if (flying) return false;
        if (waterTriggerContacts <= 0 && Time.time >= waterContactUntil) return false;
        if (IsGroundedAboveWater()) return false;
        if (swimming && IsBodyInWater()) return true;
        if (!IsSubmergedForSwimming() && Time.time >= waterContactUntil) return false;

        return true;
    }

    /// <summary>
    /// With depth 0.18 and surface 10.25, the sample point must be at or below 10.07.
    /// </summary>
    private bool IsSubmergedForSwimming()
    {
        return GetSwimSampleY() <= waterSurfaceY - swimSubmergeDepth;
    }

    /// <summary>
    /// At the surface means the sample point is no lower than the surface minus 0.025 minus 0.04,
    /// that is 0.065 below. Reaching that band while not diving sets the hold latch, which keeps a
    /// swimmer treated as at the surface. A sample more than a body height above the water never
    /// counts.
    /// </summary>
    private bool IsAtSwimSurface()
    {
        if (!swimming || verticalInput < -.05f) swimSurfaceHeld = false;
        float sampleY = GetSwimSampleY();
        if (sampleY > waterSurfaceY + SwimSurfaceTrackingDistance)
        {
            swimSurfaceHeld = false;
            return false;
        }
        bool atSurface = sampleY >= waterSurfaceY - swimSurfaceSubmergeDepth - swimSurfacePadding;
        if (swimming && verticalInput >= 0f && atSurface) swimSurfaceHeld = true;
        return atSurface || (swimming && verticalInput >= 0f && swimSurfaceHeld);
    }

    /// <summary>
    /// Moves the body so the sample point sits exactly swimSurfaceSubmergeDepth below the waterline
    /// and zeroes vertical speed. Corrections larger than a body height only release the hold.
    /// </summary>
    private void ClampBodyToSwimSurface(ref Vector3 velocity)
    {
        float desiredSampleY = waterSurfaceY - swimSurfaceSubmergeDepth;
        float correction = GetSwimSampleY() - desiredSampleY;
        if (Mathf.Abs(correction) > SwimSurfaceTrackingDistance)
        {
            swimSurfaceHeld = false;
            return;
        }
        Vector3 correctedPosition = body.position - Vector3.up * correction;
        body.position = correctedPosition;
        transform.position = correctedPosition;
        velocity.y = 0f;
    }

    private bool IsBodyInWater()
    {
        if (bodyCollider != null) return bodyCollider.bounds.min.y <= waterSurfaceY + swimSurfacePadding;
        return transform.position.y <= waterSurfaceY + swimSurfacePadding;
    }

    /// <summary>
    /// Ground counts as above water when standing on it would put the sample point above the
    /// surface band. With surface 10.25 and the sample 0.5 above the feet, the ground must reach
    /// 10.25 - 0.025 - 0.5 - 0.04 = 9.685.
    /// </summary>
    private bool IsGroundedAboveWater()
    {
        if (bodyCollider == null) return false;

        var bounds = bodyCollider.bounds;
        float radius = Mathf.Max(.12f, Mathf.Min(bounds.extents.x, bounds.extents.z) * .82f);
        Vector3 origin = bounds.center + Vector3.up * .08f;
        float distance = bounds.extents.y + groundProbeDistance;
        float minimumGroundY = waterSurfaceY - swimSurfaceSubmergeDepth - (GetSwimSampleY() - bounds.min.y) - swimSurfacePadding;
        return TryFindGround(origin, radius, distance, out RaycastHit hit) && hit.point.y >= minimumGroundY;
    }

    /// <summary>
    /// The chest height is shifted by the gap between body and transform positions, which differ
    /// under Rigidbody interpolation, so it is read in physics-step terms. Otherwise the sample
    /// sits swimSampleHeight of the way up the collider: 0.28 of a 1.5 m body is 0.42 above its
    /// bottom.
    /// </summary>
    private float GetSwimSampleY()
    {
        if (anatomicalSwimChest != null)
        {
            return anatomicalSwimChest.position.y + (body != null ? body.position.y - transform.position.y : 0f);
        }
        if (bodyCollider != null)
        {
            var bounds = bodyCollider.bounds;
            return Mathf.Lerp(bounds.min.y, bounds.max.y, Mathf.Clamp01(swimSampleHeight));
        }

        return transform.position.y;
    }

    /// <summary>
    /// Water is any trigger whose own or parent name contains "water", in any case.
    /// </summary>
    private bool IsWater(Collider other)
    {
        string name = other.name;
        string parentName = other.transform.parent != null ? other.transform.parent.name : string.Empty;
        return other.isTrigger && (name.ToLowerInvariant().Contains("water") || parentName.ToLowerInvariant().Contains("water"));
    }

    /// <summary>
    /// The cursor is locked and hidden while a mouse button drags the camera, and freed otherwise.
    /// </summary>
    private void SetCursorState(bool looking)
    {
        Cursor.lockState = looking ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !looking;
    }

    /// <summary>
    /// Opposite keys cancel to 0, and two keys in the same direction still clamp to ±1.
    /// </summary>
    private float Axis(KeyCode positiveA, KeyCode positiveB, KeyCode negativeA, KeyCode negativeB)
    {
        float value = 0f;
        if (positiveA != KeyCode.None && Input.GetKey(positiveA)) value += 1f;
        if (positiveB != KeyCode.None && Input.GetKey(positiveB)) value += 1f;
        if (negativeA != KeyCode.None && Input.GetKey(negativeA)) value -= 1f;
        if (negativeB != KeyCode.None && Input.GetKey(negativeB)) value -= 1f;
        return Mathf.Clamp(value, -1f, 1f);
    }

    /// <summary>
    /// Hashing on every call keeps callers simple. Parameters the animator lacks are skipped, so
    /// one controller script drives rigs with different parameter sets.
    /// </summary>
    private void SetBool(string parameterName, bool value)
    {
        int hash = Animator.StringToHash(parameterName);
        if (animatorParameters.Contains(hash)) visualAnimator.SetBool(hash, value);
    }

    private void SetFloat(string parameterName, float value)
    {
        int hash = Animator.StringToHash(parameterName);
        // Floats are damped over 0.08 s by the Animator rather than snapped.
        if (animatorParameters.Contains(hash)) visualAnimator.SetFloat(hash, value, .08f, Time.deltaTime);
    }

    private void SetTrigger(string parameterName)
    {
        int hash = Animator.StringToHash(parameterName);
        if (animatorParameters.Contains(hash)) visualAnimator.SetTrigger(hash);
    }
}
