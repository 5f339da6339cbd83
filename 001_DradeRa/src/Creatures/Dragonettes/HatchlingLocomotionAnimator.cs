/*
 * Drives a hatchling's Animator from how its body actually moved each frame, not from requested
 * input. LateUpdate measures the anchor's displacement since the last frame, combines it with
 * flight, swim, climb and gait flags read from the parent follower and recovery controllers, and
 * writes only those parameters the controller really declares. It then re-applies a pitch to this
 * visual transform and layers a procedural sway onto the head bone over the animated pose.
 * Configure or OnEnable must run first, because both compute the parameter hashes before
 * CacheAnimatorParameters compares them against the controller's parameter list.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Selects between the hatchling idle and walking animations and keeps
    /// locomotion glued to the true body motion. Walk speed is the body path
    /// velocity, so FBX-authored and physics-authored motion share one source.
    /// </summary>
    public sealed class HatchlingLocomotionAnimator : MonoBehaviour
    {
        /// <summary>
        /// Editor-assigned or set by Configure; while it is null, LateUpdate does nothing at all.
        /// </summary>
        [SerializeField] private Animator animator;
        [SerializeField, Min(0.001f), Tooltip("Fallback movement speed in metres per second when no follower controller is present.")] private float movementThreshold = 0.05f;
        /// <summary>
        /// Keeps a requested walk animated for this long while the body is not actually moving. At
        /// 60 fps with the default 0.16 s, nine stalled frames still animate and the tenth returns
        /// to Idle.
        /// </summary>
        [SerializeField, Range(0f, .5f), Tooltip("Briefly preserves a locomotion pose across tiny physics pauses, then returns a blocked dragonette to Idle.")] private float locomotionGraceSeconds = .16f;
        [SerializeField, Range(.1f, 1f)] private float walkingPlaybackSpeed = .3f;
        [SerializeField, Min(1f)] private float travelPlaybackSpeed = 3.2f;
        [SerializeField] private string movingParameter = "Moving";
        [SerializeField] private string flyingParameter = "Flying";
        [SerializeField] private string swimmingParameter = "Swimming";
        [SerializeField] private string runningParameter = "Running";
        [SerializeField] private string activityParameter = "Activity";
        [SerializeField] private string jumpParameter = "Jump";
        [SerializeField] private string movementXParameter = "MovementX";
        [SerializeField] private string movementZParameter = "MovementZ";
        [SerializeField] private string movementSpeedParameter = "MovementSpeed";
        [SerializeField] private string glidingParameter = "Gliding";
        /// <summary>
        /// Degrees of X rotation applied on top of the cached neutral local rotation while flying
        /// or swimming; zero keeps the neutral pose.
        /// </summary>
        [SerializeField, Tooltip("Model-specific traversal pitch. Icewing is authored horizontally, so unlike the player FBX it needs no 72-degree import correction.")] private float traversalVisualPitch;
        [SerializeField, Range(0f, 25f)] private float headTurnDegrees = 14f;
        [SerializeField, Range(0f, 12f)] private float headTiltDegrees = 6f;
        [SerializeField, Range(0.05f, 2f)] private float headLookSpeed = 0.55f;
        [SerializeField] private Transform headBone;

        /// <summary>
        /// Anchor position from the previous LateUpdate; each frame's displacement is measured
        /// against it.
        /// </summary>
        private Vector3 previousPosition;
        private int movingParameterHash;
        private int flyingParameterHash;
        private int swimmingParameterHash;
        private int runningParameterHash;
        private int activityParameterHash;
        private int jumpParameterHash;
        private int movementXParameterHash;
        private int movementZParameterHash;
        private int movementSpeedParameterHash;
        private int glidingParameterHash;
        private Transform movementAnchor;
        private FollowMyLeader follower;
        private DragonetteRecoveryController recovery;
        private bool hasMovingParameter;
        private bool hasFlyingParameter;
        private bool hasSwimmingParameter;
        private bool hasRunningParameter;
        private bool hasActivityParameter;
        private bool hasJumpParameter;
        private bool hasMovementXParameter;
        private bool hasMovementZParameter;
        private bool hasMovementSpeedParameter;
        /// <summary>
        /// Set only when the controller declares a Float named by the static hashes below; these
        /// two names are fixed and not configurable.
        /// </summary>
        private bool hasStrideSpeedParameter;
        private bool hasSwimRateParameter;
        private bool hasGlidingParameter;
        /// <summary>
        /// Time.time at which the next playful jump may fire; it starts at zero, so the first
        /// moving frame can trigger one.
        /// </summary>
        private float nextPlayfulJumpAt;
        private Quaternion neutralHeadLocalRotation;
        private bool hasNeutralHeadRotation;
        /// <summary>
        /// Set only when the fallback "Head" bone was chosen for eating; on that path, the head is
        /// driven only while the Eat pose is active.
        /// </summary>
        private bool nativeMealHead;
        private Quaternion neutralVisualLocalRotation;
        private bool hasNeutralVisualRotation;
        private bool socialActivityActive;
        private HavenActivityPose socialActivityPose;
        /// <summary>
        /// Time spent slow or stationary while the follower still requests locomotion; compared
        /// against the grace period.
        /// </summary>
        private float stationaryLocomotionSeconds;
        /// <summary>
        /// While non-null, it forces the flying state; only this same object can clear it through
        /// TrySetJourneyFlightPose.
        /// </summary>
        private UnityEngine.Object journeyFlightPoseOwner;

        private static readonly int SwimRateHash = Animator.StringToHash("SwimRate");
        private static readonly int StrideSpeedHash = Animator.StringToHash("StrideSpeed");

        public float WalkingPlaybackSpeed => walkingPlaybackSpeed;
        public float TravelPlaybackSpeed => travelPlaybackSpeed;
        public string MovingParameter => movingParameter;
        public float HeadTurnDegrees => headTurnDegrees;
        public bool IsMovementAnimated { get; private set; }
        public bool IsPresentingSocialActivity => socialActivityActive;
        public HavenActivityPose SocialActivityPose => socialActivityPose;

        /// <summary>
        /// Playback speeds are floored at 0.1 and 1. Hashes are recomputed before
        /// CacheAnimatorParameters so renamed parameters are matched against the controller.
        /// </summary>
        public void Configure(Animator targetAnimator, float playbackSpeed = .3f, float travelSpeed = 3.2f)
        {
            animator = targetAnimator;
            walkingPlaybackSpeed = Mathf.Max(.1f, playbackSpeed);
            travelPlaybackSpeed = Mathf.Max(1f, travelSpeed);
            movingParameterHash = Animator.StringToHash(movingParameter);
            flyingParameterHash = Animator.StringToHash(flyingParameter);
            swimmingParameterHash = Animator.StringToHash(swimmingParameter);
            runningParameterHash = Animator.StringToHash(runningParameter);
            activityParameterHash = Animator.StringToHash(activityParameter);
            jumpParameterHash = Animator.StringToHash(jumpParameter);
            movementXParameterHash = Animator.StringToHash(movementXParameter);
            movementZParameterHash = Animator.StringToHash(movementZParameter);
            movementSpeedParameterHash = Animator.StringToHash(movementSpeedParameter);
            glidingParameterHash = Animator.StringToHash(glidingParameter);
            CacheNeutralVisualRotation();
            CacheMotionSource();
            CacheAnimatorParameters();
            ResolveHeadBone();
        }

        private void OnEnable()
        {
            CacheMotionSource();
            // Starting from the current position makes the first frame's delta zero instead of a
            // jump from a stale position.
            previousPosition = movementAnchor.position;
            movingParameterHash = Animator.StringToHash(movingParameter);
            flyingParameterHash = Animator.StringToHash(flyingParameter);
            swimmingParameterHash = Animator.StringToHash(swimmingParameter);
            runningParameterHash = Animator.StringToHash(runningParameter);
            activityParameterHash = Animator.StringToHash(activityParameter);
            jumpParameterHash = Animator.StringToHash(jumpParameter);
            movementXParameterHash = Animator.StringToHash(movementXParameter);
            movementZParameterHash = Animator.StringToHash(movementZParameter);
            movementSpeedParameterHash = Animator.StringToHash(movementSpeedParameter);
            glidingParameterHash = Animator.StringToHash(glidingParameter);
            CacheNeutralVisualRotation();
            if (animator != null)
            {
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            CacheAnimatorParameters();
            ResolveHeadBone();
        }

        private void LateUpdate()
        {
            if (animator == null) return;
            // The anchor can be destroyed, for example when the follower is removed; re-resolving
            // falls back to the root transform.
            if (movementAnchor == null) CacheMotionSource();

            Vector3 currentPosition = movementAnchor.position;
            Vector3 movementDelta = currentPosition - previousPosition;
            // Floored so that a zero deltaTime, such as while paused, never divides by zero.
            float frameSeconds = Mathf.Max(Time.deltaTime, .0001f);
            // Vertical speed is taken before y is cleared; only gliding uses it.
            float vertical = movementDelta.y / frameSeconds;
            movementDelta.y = 0f;
            float measuredSpeed = movementDelta.magnitude / frameSeconds;
            // Motion under 1 mm per frame (squared 1e-6) yields no direction instead of
            // normalising noise. Otherwise, the unit direction is expressed in this transform's
            // local space for the blend tree.
            Vector3 horizontalDirection = movementDelta.sqrMagnitude > .000001f
                ? transform.InverseTransformDirection(movementDelta.normalized)
                : Vector3.zero;
            // An owner that was disabled or destroyed without clearing the pose releases it here,
            // so flight does not stick.
            if (journeyFlightPoseOwner is Behaviour ownerBehaviour && !ownerBehaviour.isActiveAndEnabled)
                journeyFlightPoseOwner = null;
            bool flying = (follower != null && follower.IsSharingFlight) || journeyFlightPoseOwner != null;
            bool swimming = follower != null && follower.IsSharingSwimming;
            bool treeFlying = recovery != null && recovery.IsTreeFlightTraversal;
            bool treeClimbing = recovery != null && recovery.IsTreeClimbTraversal;
            flying |= treeFlying;
            bool movementRequested = follower != null && follower.enabled && follower.IsLocomoting;
            // Real motion or climbing resets the stall timer, and a stall with a pending request
            // accumulates it. With no request, the timer is set to the grace value, so the
            // request-based branch of ShouldAnimateGroundLocomotion can no longer hold the walk.
            if (measuredSpeed > movementThreshold || treeClimbing)
                stationaryLocomotionSeconds = 0f;
            else if (movementRequested)
                stationaryLocomotionSeconds += frameSeconds;
            else
                stationaryLocomotionSeconds = locomotionGraceSeconds;
            // Flying and swimming exclude ground walking, so at most one of Moving, Flying or
            // Swimming carries a walk pose.
            bool moving = !flying && !swimming && ShouldAnimateGroundLocomotion(
                movementRequested, treeClimbing, measuredSpeed, movementThreshold, stationaryLocomotionSeconds, locomotionGraceSeconds);
            IsMovementAnimated = moving;
            animator.speed = 1f;
            if (hasMovingParameter) animator.SetBool(movingParameterHash, moving);
            if (hasFlyingParameter) animator.SetBool(flyingParameterHash, flying);
            if (hasSwimmingParameter) animator.SetBool(swimmingParameterHash, swimming);
            // Running needs the ground walk plus a running gait from either the follower or the
            // recovery controller.
            if (hasRunningParameter) animator.SetBool(runningParameterHash,
                moving && ((follower != null && follower.IsRunningGait) || (recovery != null && recovery.IsRunningResidentActivity)));
            // Floats are damped with a 0.08 s time constant, so direction and speed blend instead
            // of snapping.
            if (hasMovementXParameter) animator.SetFloat(movementXParameterHash, horizontalDirection.x, .08f, frameSeconds);
            if (hasMovementZParameter) animator.SetFloat(movementZParameterHash, horizontalDirection.z, .08f, frameSeconds);
            if (hasMovementSpeedParameter) animator.SetFloat(movementSpeedParameterHash, measuredSpeed, .08f, frameSeconds);
            // Divides speed by the absolute X scale, floored at 0.001, so smaller models stride
            // faster. For example, 0.6 m/s at scale 0.5 gives 1.2.
            if (hasStrideSpeedParameter)
                animator.SetFloat(StrideSpeedHash,
                    measuredSpeed / Mathf.Max(.001f, Mathf.Abs(animator.transform.lossyScale.x)), .08f, frameSeconds);
            // Gliding means flying while descending faster than 0.05 m/s.
            if (hasGlidingParameter) animator.SetBool(glidingParameterHash, flying && vertical < -.05f);
            DragonFlightCadence.Apply(animator, flying);
            // Zero means no activity; an active pose is sent as its enum value plus one, so the
            // first pose is still distinguishable from none.
            if (hasActivityParameter) animator.SetInteger(activityParameterHash, socialActivityActive ? (int)socialActivityPose + 1 : 0);
            if (hasJumpParameter && moving && !socialActivityActive && Time.time >= nextPlayfulJumpAt)
            {
                animator.SetTrigger(jumpParameterHash);
                // Schedules the next jump a random 9 to 18 seconds later; jumps are suppressed
                // during a social activity.
                nextPlayfulJumpAt = Time.time + UnityEngine.Random.Range(9f, 18f);
            }
            if (hasSwimRateParameter)
            {
                // Looked up every frame the SwimRate parameter exists; nothing is written when no
                // profile is found among the children.
                DradeRa.CharacterReview.MidnightStageMotionProfile stageProfile =
                    GetComponentInChildren<DradeRa.CharacterReview.MidnightStageMotionProfile>();
                if (stageProfile)
                    animator.SetFloat(SwimRateHash, stageProfile.SwimPlayback(measuredSpeed), .08f, frameSeconds);
            }
            ApplyTraversalVisualPose(flying, swimming);
            ApplyHeadLook(Time.time);
            // Stored last so the next frame measures its delta from this frame's position.
            previousPosition = currentPosition;
        }

        /// <summary>
        /// Pure and static, so it can be evaluated without an instance. Climbing always animates,
        /// speed above the threshold (floored at 0.001) animates, and otherwise a requested move
        /// animates only until the stall time reaches the grace period.
        /// </summary>
        public static bool ShouldAnimateGroundLocomotion(
            bool movementRequested,
            bool climbing,
            float measuredSpeed,
            float speedThreshold,
            float stationarySeconds,
            float graceSeconds)
        {
            return climbing
                || measuredSpeed > Mathf.Max(.001f, speedThreshold)
                || (movementRequested && stationarySeconds < Mathf.Max(0f, graceSeconds));
        }

        /// <summary>
        /// Applies a slow, continuous object-space look around the baked head-neck bone.
        /// The baked bind rotation is captured lazily and remains the neutral pose.
        /// </summary>
        /// <param name="time">Shared Unity time value for deterministic review captures.</param>
        public void ApplyHeadLook(float time)
        {
            // Cheap after the first success, since ResolveHeadBone returns early once both the
            // bone and its neutral rotation are known.
            ResolveHeadBone();
            if (nativeMealHead)
            {
                // The fallback bone gets only the eating offset, without the idle sway, and only
                // while eating; otherwise the animator's pose is left alone.
                if (headBone && socialActivityActive && socialActivityPose == HavenActivityPose.Eat)
                    headBone.localRotation = neutralHeadLocalRotation * Quaternion.Euler(EvaluateSocialHeadOffset(time));
                return;
            }
            if (headBone != null && hasNeutralHeadRotation)
                headBone.localRotation = neutralHeadLocalRotation * Quaternion.Euler(EvaluateHeadLookEuler(time) + EvaluateSocialHeadOffset(time));
        }

        public void SetSocialActivityPose(bool active, HavenActivityPose pose)
        {
            // Leaving the Eat pose on the fallback bone restores its neutral rotation once,
            // because ApplyHeadLook stops writing to that bone afterwards.
            if (nativeMealHead && headBone && socialActivityActive && socialActivityPose == HavenActivityPose.Eat &&
                (!active || pose != HavenActivityPose.Eat))
                headBone.localRotation = neutralHeadLocalRotation;
            socialActivityActive = active;
            socialActivityPose = pose;
        }

        /// <summary>
        /// Returns Euler offsets in degrees. Eat nods the head with X between 7 and 21, and any
        /// other active pose falls to the default fidget of three sines.
        /// </summary>
        public Vector3 EvaluateSocialHeadOffset(float time)
        {
            if (!socialActivityActive) return Vector3.zero;
            switch (socialActivityPose)
            {
                case HavenActivityPose.Lie:
                    return new Vector3(10f + Mathf.Sin(time * .8f) * 1.5f, 0f, -4f);
                case HavenActivityPose.Eat:
                    return new Vector3(14f + Mathf.Sin(time * 3.8f) * 7f, 0f, 0f);
                case HavenActivityPose.Observe:
                    return new Vector3(-3f, Mathf.Sin(time * .65f) * 12f, 2f);
                case HavenActivityPose.Sit:
                    return new Vector3(5f + Mathf.Sin(time * 1.2f) * 2f, 0f, 3f);
                default:
                    return new Vector3(Mathf.Sin(time * 4.2f) * 5f, Mathf.Sin(time * 2.1f) * 8f, Mathf.Sin(time * 3.1f) * 4f);
            }
        }

        /// <summary>
        /// Uses the replicated follower when one exists. A reviewer-owned hatchling falls back to its root transform.
        /// </summary>
        private void CacheMotionSource()
        {
            // Searches parents, including inactive ones, so a disabled follower is still found and
            // the anchor is its transform.
            follower = GetComponentInParent<FollowMyLeader>(true);
            recovery = GetComponentInParent<DragonetteRecoveryController>(true);
            movementAnchor = follower != null ? follower.transform : transform.root;
        }

        private void CacheAnimatorParameters()
        {
            hasMovingParameter = false;
            hasFlyingParameter = false;
            hasSwimmingParameter = false;
            hasRunningParameter = false;
            hasActivityParameter = false;
            hasJumpParameter = false;
            hasMovementXParameter = false;
            hasMovementZParameter = false;
            hasMovementSpeedParameter = false;
            hasStrideSpeedParameter = false;
            hasSwimRateParameter = false;
            hasGlidingParameter = false;
            // Every flag is cleared first, so a missing controller leaves all parameter writes
            // disabled rather than stale.
            if (animator == null || animator.runtimeAnimatorController == null) return;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                // Checked outside the else-if chain, so SwimRate is detected independently of the
                // other names.
                if (parameter.nameHash == SwimRateHash &&
                    parameter.type == AnimatorControllerParameterType.Float) hasSwimRateParameter = true;
                // Each match also requires the expected parameter type, so a same-named parameter
                // of another type is ignored.
                if (parameter.nameHash == StrideSpeedHash &&
                    parameter.type == AnimatorControllerParameterType.Float) hasStrideSpeedParameter = true;
                else if (parameter.nameHash == movingParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Bool) hasMovingParameter = true;
                else if (parameter.nameHash == flyingParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Bool) hasFlyingParameter = true;
                else if (parameter.nameHash == swimmingParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Bool) hasSwimmingParameter = true;
                else if (parameter.nameHash == runningParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Bool) hasRunningParameter = true;
                else if (parameter.nameHash == activityParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Int) hasActivityParameter = true;
                else if (parameter.nameHash == jumpParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Trigger) hasJumpParameter = true;
                else if (parameter.nameHash == movementXParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Float) hasMovementXParameter = true;
                else if (parameter.nameHash == movementZParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Float) hasMovementZParameter = true;
                else if (parameter.nameHash == movementSpeedParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Float) hasMovementSpeedParameter = true;
                else if (parameter.nameHash == glidingParameterHash &&
                    parameter.type == AnimatorControllerParameterType.Bool) hasGlidingParameter = true;
            }
        }

        private void CacheNeutralVisualRotation()
        {
            // Captured only once, so later calls cannot record an already pitched rotation as the
            // neutral pose.
            if (hasNeutralVisualRotation) return;
            neutralVisualLocalRotation = transform.localRotation;
            hasNeutralVisualRotation = true;
        }

        public void ApplyTraversalVisualPose(bool flying, bool swimming)
        {
            CacheNeutralVisualRotation();
            float pitch = flying || swimming ? traversalVisualPitch : 0f;
            // The pitch is rebuilt from the neutral rotation each call, so toggling flight returns
            // exactly to neutral.
            transform.localRotation = neutralVisualLocalRotation * Quaternion.Euler(pitch, 0f, 0f);
        }

        public bool TrySetJourneyFlightPose(UnityEngine.Object owner, bool flying)
        {
            // Refuses a null owner, or a different owner while one holds the pose. The holder
            // passing false clears it.
            if (owner == null || (journeyFlightPoseOwner != null && journeyFlightPoseOwner != owner)) return false;
            journeyFlightPoseOwner = flying ? owner : null;
            return true;
        }

        public Vector3 EvaluateHeadLookEuler(float time)
        {
            float phase = time * headLookSpeed;
            // The slow second sine, at 32 percent strength, breaks up repetition. With 14 degrees,
            // yaw can reach about 18.5 degrees.
            float yaw = Mathf.Sin(phase * 1.13f) * headTurnDegrees + Mathf.Sin(phase * 0.37f + 1.4f) * headTurnDegrees * 0.32f;
            // Pitch peaks at 70 percent of the tilt, while roll uses the full tilt. With the
            // defaults, that is 4.2 and 6 degrees.
            float pitch = Mathf.Sin(phase * 0.79f + 0.6f) * headTiltDegrees * 0.7f;
            float roll = Mathf.Sin(phase * 0.61f - 0.8f) * headTiltDegrees;
            return new Vector3(pitch, yaw, roll);
        }

        private void ResolveHeadBone()
        {
            if (headBone != null && hasNeutralHeadRotation) return;
            if (headBone == null)
            {
                // Includes inactive children and takes the first exact "head" in hierarchy order.
                foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
                {
                    if (candidate.name == "head") { headBone = candidate; break; }
                    // The capitalised "Head" is accepted only while eating and only when base
                    // layer 0 has no "Eating" state.
                    if (candidate.name == "Head" && socialActivityActive && socialActivityPose == HavenActivityPose.Eat &&
                        animator && !animator.HasState(0, Animator.StringToHash("Base Layer.Eating")))
                    {
                        headBone = candidate;
                        nativeMealHead = true;
                        break;
                    }
                }
            }
            if (headBone == null) return;
            // The bone's local rotation at discovery becomes the neutral pose for all later head
            // offsets.
            neutralHeadLocalRotation = headBone.localRotation;
            hasNeutralHeadRotation = true;
        }
    }
}
