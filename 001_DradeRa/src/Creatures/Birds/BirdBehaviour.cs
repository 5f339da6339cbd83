/*
 * Drives one bird through a timed state machine. It sits at a resting point and may peck and hop,
 * then follows a cubic Bézier takeoff onto a closed Catmull-Rom flight loop and flies it at
 * near-constant speed. After a set number of route segments it follows a second Bézier back down.
 * Update advances the current activity each frame, Enter resets the shared timer and picks the
 * animation, and Face turns and banks the body from the path tangent. A threat reading above 0.15
 * sends any grounded bird straight into takeoff. A sibling visuals component reads the public
 * activity and timer in LateUpdate to choose which mesh is shown, and a profile asset supplies the
 * per-species speeds, rates and rest times.
 */
using System;
using DradeRa.Creatures.Wildlife;
using DradeRa.Water;
using UnityEngine;

namespace DradeRa.Creatures.Birds
{
    /// <summary>
    /// Rest, peck, hop and flight cycle for a bird following an authored flight
    /// route and resting points; takes off when a threat is sensed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BirdBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Depth in metres that a floating bird sits below the sampled water surface.
        /// </summary>
        private const float WaterDraft = 0.06f;
        public enum Activity { Rest, Peck, Hop, Takeoff, Flight, Landing }

        [SerializeField] private BirdHabitatProfile profile;
        [SerializeField] private Animator animator;
        [SerializeField] private Vector3[] route;
        [SerializeField] private Vector3[] restingPoints;
        [SerializeField] private int seed;
        [SerializeField] private float groundOffset;
        [SerializeField] private bool floatingRest;
        /// <summary>
        /// Looked up on a child in Start; when present, takeoff and landing play Flap on the flight
        /// mesh instead of the Takeoff and Land clips.
        /// </summary>
        private BirdGroundVisuals groundVisuals;
        private Activity activity;
        /// <summary>
        /// Seeded from seed, so each bird's sequence of rest lengths, peck choices and glide
        /// choices repeats from run to run.
        /// </summary>
        private System.Random random;
        /// <summary>
        /// Seconds spent in the current activity; Enter resets it. Flight ignores duration and uses
        /// this only to time animation decisions.
        /// </summary>
        private float elapsed;
        private float duration;
        /// <summary>
        /// Value in [0,1), re-rolled on every Enter(Rest) and on every flight animation decision;
        /// it sets the rest length and whether the bird pecks or takes off.
        /// </summary>
        private float phase;
        private float groundYaw;
        private float nextFlightDecision;
        /// <summary>
        /// Catmull-Rom parameter in [0,1) within the segment that starts at route[waypoint].
        /// </summary>
        private float routeTime;
        /// <summary>
        /// Current roll in degrees, smoothed toward a target by Face.
        /// </summary>
        private float bank;
        private int waypoint;
        /// <summary>
        /// Counts completed route segments since the last landing, not whole circuits; landing is
        /// attempted once it reaches route.Length.
        /// </summary>
        private int laps;
        /// <summary>
        /// Start, end and two control points of the Bézier that Takeoff and Landing follow.
        /// </summary>
        private Vector3 transitionFrom;
        private Vector3 transitionTo;
        private Vector3 transitionControlA;
        private Vector3 transitionControlB;
        /// <summary>
        /// Last facing, used to measure turn rate; a zero vector means no turn is measured on the
        /// next Face call.
        /// </summary>
        private Vector3 previousDirection;
        public bool FloatingRest => floatingRest;
        public SkinnedMeshRenderer VisibleSkin =>
            groundVisuals ? groundVisuals.VisibleSkin : GetComponentInChildren<SkinnedMeshRenderer>();
        /// <summary>Opt-in for water birds: rest floating on the local water surface.</summary>
        public void ConfigureFloatingRest() => floatingRest = true;
        /// <summary>
        /// Starts from the chosen resting point raised by groundOffset. Floating birds add a slow
        /// drift of up to 0.22 m in x and 0.18 m in z when animating, then take their height from
        /// the water surface minus WaterDraft plus a 1.5 cm bob. Where no surface is found, the
        /// raised resting point height is kept.
        /// </summary>
        private Vector3 RestPosition(bool animate)
        {
            var position = restingPoints[restingIndex] + Vector3.up * groundOffset;
            if (!floatingRest) return position;
            // Shifting time by seed keeps neighbouring floating birds from swaying in step.
            float time = Time.time + seed * 0.37f;
            if (animate)
            {
                position += new Vector3(
                    Mathf.Sin(time * 0.31f) * 0.22f, 0f, Mathf.Cos(time * 0.27f) * 0.18f);
            }
            if (LocalWaterSurface.TryGetSurfaceAt(position, out float surface))
            {
                position.y = surface - WaterDraft + (animate ? Mathf.Sin(time * 1.3f) * 0.015f : 0f);
            }
            return position;
        }
        /// <summary>
        /// Floating birds rest 36 to 48 seconds because phase lies in [0,1); others use the
        /// profile's rest time.
        /// </summary>
        private float RestDuration
        {
            get
            {
                if (!floatingRest) return profile.RestSeconds;
                return 36f + phase * 12f;
            }
        }
        public Activity CurrentActivity => activity;
        public float ActivitySeconds => elapsed;
        public BirdHabitatProfile Profile => profile;
        public Vector3[] Route => route;
        public Vector3[] RestingPoints => restingPoints;

        /// <summary>
        /// Must run before Start, which validates these values and places the bird; feetOffset
        /// lifts every resting position.
        /// </summary>
        public void Configure(
            BirdHabitatProfile settings,
            Animator visual,
            Vector3[] flight,
            Vector3[] rests,
            int variation,
            float feetOffset = 0f)
        {
            profile = settings;
            animator = visual;
            route = flight;
            restingPoints = rests;
            seed = variation;
            groundOffset = feetOffset;
        }

        private void Start()
        {
            // A route of fewer than three points is rejected, and the component disables itself so
            // Update never runs with missing data.
            if (!profile || !animator || route == null || route.Length < 3)
            {
                Debug.LogError("Bird requires a profile, animator and inspected flight route.", this);
                enabled = false;
                return;
            }
            groundVisuals = GetComponentInChildren<BirdGroundVisuals>();
            random = new System.Random(seed);
            // Abs keeps a negative seed in range: seed -7 with 5 points gives -7 % 5 = -2, so
            // waypoint 2.
            waypoint = Mathf.Abs(seed % route.Length);
            phase = (float)random.NextDouble();
            // With resting points the bird starts grounded at waypoint 0, because takeoff always
            // ends at route[0] and flight resumes from there.
            if (restingPoints != null && restingPoints.Length > 0)
            {
                waypoint = 0;
                restingIndex = Mathf.Abs(seed % restingPoints.Length);
                transform.position = RestPosition(false);
                groundYaw = transform.eulerAngles.y;
                // Ground birds start with 0.7 to 1.7 times the profile rest time so a flock does
                // not take off together; floating birds use their own 36 to 48 s range.
                Enter(Activity.Rest, floatingRest ? RestDuration : RestDuration * (0.7f + phase));
                return;
            }
            // Without resting points the bird starts airborne on the segment whose start point is
            // nearest, and it never lands because the landing check requires resting points.
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < route.Length; i++)
            {
                float distance = (route[i] - transform.position).sqrMagnitude;
                if (distance < nearest) { nearest = distance; waypoint = i; }
            }
            // previousDirection is still zero here, so no turn rate is measured and no bank is
            // applied.
            Face(FlightTangent(route, waypoint, 0f), 1f);
            Enter(Activity.Flight, 0f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero frame delta, as when the game is paused, freezes timers and motion.
            if (dt <= 0f) return;
            elapsed += dt;
            // Only grounded activities react to the threat; takeoff, landing and flight carry on,
            // though a threat during flight postpones landing.
            bool threatened = WildlifeThreat.Sense(transform.position, out _) > 0.15f;
            if (threatened && (activity == Activity.Rest || activity == Activity.Peck ||
                activity == Activity.Hop)) { BeginTakeoff(); return; }
            switch (activity)
            {
                case Activity.Rest:
                    // Floating birds bob and sway every frame: pitch up to 2°, yaw up to 8° around
                    // groundYaw, roll up to 3°.
                    if (floatingRest)
                    {
                        transform.position = RestPosition(true);
                        float rt = Time.time + seed * 0.37f;
                        transform.rotation = Quaternion.Euler(
                            Mathf.Sin(rt * 0.9f) * 2f,
                            groundYaw + Mathf.Sin(rt * 0.18f) * 8f,
                            Mathf.Sin(rt * 0.7f) * 3f);
                    }
                    if (elapsed >= duration)
                    {
                        // Floating birds, swallows and ground birds whose phase is below 0.35 take
                        // off at once; the rest peck for 3 s, hop for 0.8 s, then take off.
                        if (floatingRest || phase < 0.35f || profile.Species == BirdSpecies.Swallow)
                            BeginTakeoff();
                        else
                            Enter(Activity.Peck, 3f);
                    }
                    break;
                case Activity.Peck:
                    if (elapsed >= duration) Enter(Activity.Hop, 0.8f);
                    break;
                case Activity.Hop:
                    if (elapsed >= duration) BeginTakeoff();
                    break;
                case Activity.Takeoff:
                case Activity.Landing:
                    // A floating landing moves its end point to the current water height each
                    // frame, so the curve ends on the surface.
                    if (floatingRest && activity == Activity.Landing) transitionTo = RestPosition(false);
                    // BeginTakeoff and BeginLanding give at least 1.5 s, so this division is never
                    // by zero.
                    float t = Mathf.Clamp01(elapsed / duration);
                    transform.position = Curve(transitionFrom, transitionControlA, transitionControlB, transitionTo, t);
                    Face(CurveTangent(transitionFrom, transitionControlA, transitionControlB, transitionTo, t), dt);
                    if (elapsed >= duration)
                    {
                        transform.position = transitionTo;
                        // Takeoff ends on route[0], which equals the Catmull-Rom point of segment
                        // 0 at t = 0, so flight continues without a jump.
                        if (activity == Activity.Takeoff) { waypoint = 0; routeTime = 0f; Enter(Activity.Flight, 0f); }
                        else
                        {
                            // Floating birds re-sample the water surface, then face
                            // their stored ground yaw while resting.
                            if (floatingRest) transform.position = RestPosition(true);
                            transform.rotation = Quaternion.Euler(0f, groundYaw, 0f);
                            // A landing rest uses RestDuration directly, without the start-up
                            // stagger.
                            Enter(Activity.Rest, RestDuration);
                        }
                    }
                    break;
                case Activity.Flight:
                    // The frame's travel distance is spent in small parameter steps, each sized
                    // from the tangent length and charged by the chord actually walked, so speed
                    // stays near FlightSpeed even when route points are unevenly spaced.
                    float remaining = profile.FlightSpeed * dt;
                    int guard = 0;
                    // Caps the loop at 16 steps per route point per frame, so a degenerate route
                    // cannot hang the frame.
                    while (remaining > 0.0001f && guard++ < route.Length * 16)
                    {
                        var tangent = FlightTangent(route, waypoint, routeTime);
                        float speed = tangent.magnitude;
                        // Example: 5 m/s and dt 0.02 s give 0.1 m; with tangent length 4 the step
                        // is 0.025, about 0.1 m of chord, and the loop ends. A step never exceeds
                        // 0.1 in t or passes the segment end.
                        float dtSegment = Mathf.Min(1f - routeTime, Mathf.Min(0.1f, remaining / Mathf.Max(0.05f, speed)));
                        var before = FlightPoint(route, waypoint, routeTime);
                        routeTime += dtSegment;
                        remaining -= Vector3.Distance(before, FlightPoint(route, waypoint, routeTime));
                        // The tolerance lets a step that stops just short of 1 still finish the
                        // segment.
                        if (routeTime >= 0.99999f)
                        {
                            routeTime = 0f;
                            waypoint = (waypoint + 1) % route.Length;
                            laps++;
                            // When threatened, landing is skipped for now; laps keeps counting and
                            // the check repeats at every later segment end.
                            if (restingPoints != null && restingPoints.Length > 0 && laps >= route.Length && !threatened)
                            {
                                laps = 0;
                                BeginLanding();
                                return;
                            }
                        }
                    }
                    transform.position = FlightPoint(route, waypoint, routeTime);
                    Face(FlightTangent(route, waypoint, routeTime), dt);
                    // Every 2 to 6 s the animation is re-rolled: Glide with probability
                    // GlideFraction, otherwise Flap. Enter makes the first roll come 2 s into
                    // flight.
                    if (elapsed >= nextFlightDecision)
                    {
                        phase = (float)random.NextDouble();
                        Play(phase < profile.GlideFraction ? "Glide" : "Flap");
                        nextFlightDecision = elapsed + 2f + (float)random.NextDouble() * 4f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Turn rate is the signed yaw change since the last call, in degrees per second. The
        /// target roll is -0.35 times that, clamped to ±28°, and bank approaches it exponentially
        /// at the profile's TurnSpeed. Example: +40°/s targets a roll of -14°.
        /// </summary>
        private void Face(Vector3 direction, float dt)
        {
            if (direction.sqrMagnitude < 0.0001f) return;
            direction.Normalize();
            float yawDelta = previousDirection.sqrMagnitude > 0.1f
                ? Vector3.SignedAngle(previousDirection, direction, Vector3.up) / Mathf.Max(0.001f, dt)
                : 0f;
            bank = Mathf.Lerp(bank, Mathf.Clamp(-yawDelta * 0.35f, -28f, 28f), 1f - Mathf.Exp(-profile.TurnSpeed * dt));
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up) * Quaternion.AngleAxis(bank, Vector3.forward);
            previousDirection = direction;
        }

        /// <summary>
        /// Cubic Bézier that runs from a (t = 0) to d (t = 1), with b and c as control points.
        /// </summary>
        public static Vector3 Curve(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            float u = 1f - t;
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        /// <summary>
        /// Derivative of Curve; it is used only for facing, so its length does not matter.
        /// </summary>
        public static Vector3 CurveTangent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            return 3f * (1f - t) * (1f - t) * (b - a) + 6f * (1f - t) * t * (c - b) + 3f * t * t * (d - c);
        }

        /// <summary>
        /// Uniform Catmull-Rom on a closed loop: the segment runs from points[index] at t = 0 to
        /// points[index + 1] at t = 1, shaped by the neighbours on either side. Adding n before
        /// subtracting 1 keeps index 0 from becoming -1.
        /// </summary>
        public static Vector3 FlightPoint(Vector3[] points, int index, float t)
        {
            int n = points.Length;
            var p0 = points[(index + n - 1) % n]; var p1 = points[index];
            var p2 = points[(index + 1) % n]; var p3 = points[(index + 2) % n];
            return 0.5f * (2f * p1 + (-p0 + p2) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
        }

        /// <summary>
        /// Derivative of FlightPoint with respect to t; its length is the metres per unit t that
        /// the flight step divides by.
        /// </summary>
        public static Vector3 FlightTangent(Vector3[] points, int index, float t)
        {
            int n = points.Length;
            var p0 = points[(index + n - 1) % n]; var p1 = points[index];
            var p2 = points[(index + 1) % n]; var p3 = points[(index + 2) % n];
            return 0.5f * (-p0 + p2 + 2f * (2f * p0 - 5f * p1 + 4f * p2 - p3) * t +
                3f * (-p0 + 3f * p1 - 3f * p2 + p3) * t * t);
        }

        /// <summary>Deliberate, outward tangent arcs; never an end-to-end snap.</summary>
        public static void TransitionControls(Vector3 home, Vector3[] points, bool takingOff, out Vector3 a, out Vector3 b)
        {
            // Only the horizontal offset from home to route[0] scales the controls. Takeoff climbs
            // 1.2 m above 40% of that offset and meets route[0] along its tangent. Landing leaves
            // route[0] forward along the tangent and drops onto home from 0.8 m above 30% of the
            // offset. A 10 m offset puts the tangent controls 3.5 m from route[0].
            var route = points[0] - home; route.y = 0f;
            float distance = route.magnitude;
            if (takingOff)
            {
                a = home + route * 0.4f + Vector3.up * 1.2f;
                b = points[0] - FlightTangent(points, 0, 0f).normalized * distance * 0.35f;
            }
            else
            {
                a = points[0] + FlightTangent(points, 0, 0f).normalized * distance * 0.35f;
                b = home + route * 0.3f + Vector3.up * 0.8f;
            }
        }

        private int restingIndex;

        /// <summary>
        /// The curve starts where the bird is now, and turn history is cleared so no bank carries
        /// over. Duration is 1.3 times straight distance over flight speed, at least 1.5 s: 12 m at
        /// 6 m/s gives 2.6 s.
        /// </summary>
        private void BeginTakeoff()
        {
            transitionFrom = transform.position;
            transitionTo = route[0];
            TransitionControls(transitionFrom, route, true, out transitionControlA, out transitionControlB);
            previousDirection = Vector3.zero;
            bank = 0f;
            Face(transitionControlA - transitionFrom, 1f);
            Enter(Activity.Takeoff, Mathf.Max(1.5f, Vector3.Distance(transitionFrom, transitionTo) * 1.3f / profile.FlightSpeed));
        }

        private void BeginLanding()
        {
            // Landing begins at route[0] and places the bird there at once.
            transitionFrom = route[0];
            transitionTo = RestPosition(false);
            transform.position = transitionFrom;
            TransitionControls(transitionTo, route, false, out transitionControlA, out transitionControlB);
            Enter(Activity.Landing, Mathf.Max(1.5f, Vector3.Distance(transitionFrom, transitionTo) * 1.3f / profile.FlightSpeed));
        }

        /// <summary>
        /// Resets the activity timer, sets the first flight decision at 2 s, and re-rolls phase
        /// when entering Rest.
        /// </summary>
        private void Enter(Activity value, float seconds)
        {
            activity = value; elapsed = 0f; duration = seconds; nextFlightDecision = 2f;
            if (value == Activity.Rest) phase = (float)random.NextDouble();
            bool rawFlightMesh = groundVisuals && (value == Activity.Takeoff || value == Activity.Landing);
            Play(rawFlightMesh ? "Flap" : value switch
            {
                Activity.Rest => "Idle",
                Activity.Peck => "Peck",
                Activity.Hop => "Hop",
                Activity.Takeoff => "Takeoff",
                Activity.Landing => "Land",
                _ => "Flap"
            });
            // Without split visuals, the Takeoff or Land clip is stretched to the transition
            // length: a 1.2 s clip over 2.4 s plays at speed 0.5. This overrides the speed Play
            // has just set, and it matches clips named exactly, or ending in "|" plus the name.
            if (!rawFlightMesh && (value == Activity.Takeoff || value == Activity.Landing))
            {
                foreach (var clip in animator.runtimeAnimatorController.animationClips)
                {
                    if (clip.name == currentClip || clip.name.EndsWith("|" + currentClip))
                    {
                        animator.speed = clip.length / Mathf.Max(0.1f, seconds);
                        break;
                    }
                }
            }
        }

        private string currentClip;

        /// <summary>
        /// A request for the clip already playing is ignored, so the cross-fade is not restarted
        /// every frame. Flap plays at the profile's FlapRate and every other clip at speed 1.
        /// </summary>
        private void Play(string clip)
        {
            if (clip == currentClip) return;
            currentClip = clip;
            animator.speed = clip == "Flap" ? profile.FlapRate : 1f;
            animator.CrossFadeInFixedTime(clip, 0.15f);
        }
    }

    /// <summary>
    /// Visual split of the selected bird. The behaviour component keeps the
    /// complete route, timing and constraints; these two child Animators only
    /// swap which authored Island Expeditions meshes are visible.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BirdGroundVisuals : MonoBehaviour
    {
        /// <summary>
        /// When unset, LateUpdate looks for a BirdBehaviour on a parent.
        /// </summary>
        [SerializeField] private BirdBehaviour bird;
        [SerializeField] private SkinnedMeshRenderer flight;
        [SerializeField] private Animator standing;
        [SerializeField] private Animator sitting;
        /// <summary>
        /// Reports the mesh currently shown: the standing mesh if active, then the sitting mesh,
        /// otherwise the flight skin.
        /// </summary>
        public SkinnedMeshRenderer VisibleSkin => standing.gameObject.activeSelf
            ? standing.GetComponentInChildren<SkinnedMeshRenderer>()
            : sitting.gameObject.activeSelf
                ? sitting.GetComponentInChildren<SkinnedMeshRenderer>()
                : flight;
        private string pose;

        public void Configure(BirdBehaviour owner, SkinnedMeshRenderer airborne, Animator upright, Animator seated)
        {
            bird = owner;
            flight = airborne;
            standing = upright;
            sitting = seated;
        }

        /// <summary>
        /// Runs after the behaviour's Update, so the shown mesh matches this frame's activity.
        /// Ground activities hide the flight skin. Rest switches to the sitting mesh once it has
        /// lasted over 3 s, or at once for floating birds.
        /// </summary>
        private void LateUpdate()
        {
            if (!bird) bird = GetComponentInParent<BirdBehaviour>();
            if (!bird) return;
            bool groundLocomotion = bird.CurrentActivity is BirdBehaviour.Activity.Rest or
                BirdBehaviour.Activity.Peck or BirdBehaviour.Activity.Hop;
            bool sitting = groundLocomotion && bird.CurrentActivity == BirdBehaviour.Activity.Rest &&
                (bird.FloatingRest || bird.ActivitySeconds > 3f);
            flight.enabled = !groundLocomotion;
            standing.gameObject.SetActive(groundLocomotion && !sitting);
            this.sitting.gameObject.SetActive(sitting);
            string nextPose = sitting ? "Sitting" :
                groundLocomotion ? bird.CurrentActivity.ToString() : "Flight";
            // The cached pose means the standing animator is restarted from time 0 only when the
            // pose changes; the sitting animator is only shown or hidden.
            if (nextPose == pose) return;
            pose = nextPose;
            if (groundLocomotion && !sitting)
            {
                standing.Play(bird.CurrentActivity switch
                {
                    BirdBehaviour.Activity.Peck => "Peck",
                    BirdBehaviour.Activity.Hop => "Hop",
                    _ => "Idle"
                }, 0, 0f);
            }
        }
    }

    /// <summary>Per-species flight and rest tuning.</summary>
    [CreateAssetMenu(menuName = "DradeRa/Wildlife/Bird Habitat")]
    public sealed class BirdHabitatProfile : ScriptableObject
    {
        [SerializeField] private BirdSpecies species;
        /// <summary>
        /// Min and Range keep inspector values positive, with rest time at least 1 s and glide
        /// fraction a probability.
        /// </summary>
        [SerializeField, Min(0.1f)] private float flightSpeed = 5f;
        [SerializeField, Min(0.1f)] private float turnSpeed = 5f;
        [SerializeField, Min(0.1f)] private float flapRate = 1f;
        [SerializeField, Min(1f)] private float restSeconds = 8f;
        [SerializeField, Range(0f, 1f)] private float glideFraction = 0.2f;

        public BirdSpecies Species => species;
        public float FlightSpeed => flightSpeed;
        public float TurnSpeed => turnSpeed;
        public float FlapRate => flapRate;
        public float RestSeconds => restSeconds;
        public float GlideFraction => glideFraction;

        /// <summary>
        /// Swallows get 9 m/s, flap rate 2.5, glide 25% and 5 s rests; seagulls get 6, 0.8, 65% and
        /// 12 s; every other species gets 4, 2, 8% and 12 s. Turn speed is left unchanged.
        /// </summary>
        public void Configure(BirdSpecies value)
        {
            species = value;
            flightSpeed = value == BirdSpecies.Swallow ? 9 : value == BirdSpecies.Seagull ? 6 : 4;
            flapRate = value == BirdSpecies.Swallow ? 2.5f : value == BirdSpecies.Seagull ? 0.8f : 2f;
            glideFraction = value == BirdSpecies.Swallow ? 0.25f : value == BirdSpecies.Seagull ? 0.65f : 0.08f;
            restSeconds = value == BirdSpecies.Swallow ? 5 : 12;
        }
    }
}
