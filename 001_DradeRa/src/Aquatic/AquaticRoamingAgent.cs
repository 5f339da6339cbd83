/*
 * Moves one aquatic agent, either a dolphin or another swimmer, across an AquaticNavigationMap and
 * returns each new position from Advance(dt). The caller owns the body's transform: the code reads
 * body height but writes the body only in PrepareDolphinDeparture. ChooseDestination and Select
 * choose goals in priority order (a beach trip and the return from it, habitat visits, pod
 * regrouping, random exploring legs) and plan paths into the path list. Dolphins are stepped in
 * ticks of at most 0.04 s that score a fan of yaw arcs and commit only sweeps that physics and
 * terrain clear; other swimmers rotate toward the waypoint and take checked straight steps. A
 * static list of enabled agents is shared for separation, destination spacing and pod centres, and
 * Initialise must succeed before any stepping happens.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Aquatic
{
    public sealed class AquaticRoamingAgent : MonoBehaviour
    {
        /// <summary>
        /// Scene references and seed; Configure can overwrite all four, but only before Initialise
        /// has run, because Initialise runs only once.
        /// </summary>
        [SerializeField] private AquaticNavigationMap navigation;
        [SerializeField] private AquaticRoamingProfile profile;
        [SerializeField] private Transform body;
        /// <summary>
        /// Seeds the random generator, shifts the phase of the cruise-speed wobble and sets the
        /// first beach time.
        /// </summary>
        [SerializeField] private int seed = 1;

        /// <summary>
        /// Registry shared by every instance, kept by OnEnable and OnDisable; it feeds separation,
        /// destination occupancy, departure spacing and the pod centre.
        /// </summary>
        private static readonly List<AquaticRoamingAgent> agents = new List<AquaticRoamingAgent>();
        /// <summary>
        /// path is the plan being followed. pendingPath receives FindPath's output, so a failed
        /// search leaves the current plan untouched.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();
        private readonly List<Vector3> pendingPath = new List<Vector3>();
        /// <summary>
        /// RaycastNonAlloc stores at most 16 hits here, so SwimSupportAt only sees the first
        /// sixteen it returns.
        /// </summary>
        private readonly RaycastHit[] supportHits = new RaycastHit[16];
        private System.Random random;
        private Terrain[] terrains;
        /// <summary>
        /// habitat -1 means no habitat target; waypoint indexes into path and may equal path.Count
        /// once every point has been reached.
        /// </summary>
        private int habitat = -1, lastHabitat = -1, waypoint;
        /// <summary>
        /// All of these are times compared against age, the simulated seconds summed in Advance.
        /// </summary>
        private float age, nextVisit, nextBeach, nextSocial, nextDecision;
        /// <summary>
        /// preferredTurn is +1 or -1 and breaks ties for near-reversals; blocked counts seconds
        /// spent stalled.
        /// </summary>
        private float speed, preferredTurn = 1f, blocked, stayUntil, restUntil;
        private Vector3 position, heading;
        private bool ready, beachJourney, returning;
        /// <summary>
        /// Access bits for navigation: 1 for other swimmers, 2 for dolphins, and 4 is added for
        /// beach legs (5 for the trip out, access|4 for the return).
        /// </summary>
        private byte mask;
        /// <summary>
        /// Holds the last probeObstruction text, copied only when a dolphin step is rejected.
        /// </summary>
        public string SwimObstruction {
            get;
            private set;
        } = "none";

        /// <summary>
        /// These four statistics change only when DolphinStep commits a step; ResetDolphinSteering
        /// zeroes them.
        /// </summary>
        public float MaximumStepCurvature { get; private set; }
        public float MaximumStepSlip { get; private set; }
        public int StationaryPivotSteps { get; private set; }
        public int TurningSteps { get; private set; }
        public float SwimSpeed {
            get { return speed; }
        }
        public float SwimYawRate {
            get { return dolphinYawRate; }
        }

        /// <summary>
        /// Turn radius at the current speed; DolphinStep uses it for arrival distance and waypoint
        /// skipping.
        /// </summary>
        public float MinimumTurnRadius {
            get { return RadiusAtSpeed(speed); }
        }

        // The turn radius blends from a tight low-speed value to the cruise
        // radius as speed rises.
        private const float HullCentreOffset = 0f;
        /// <summary>
        /// Never less than 1.1; with obstacleRadius 0.5 it is 2.
        /// </summary>
        private float CruiseTurnRadius {
            get { return Mathf.Max(1.1f, profile.obstacleRadius * 4f); }
        }
        /// <summary>
        /// Below 0.15 speed the radius is 1.2, and at cruiseSpeed or above it is CruiseTurnRadius.
        /// With cruise 3 and cruise radius 2, speed 1.575 gives t = 0.5, smoothstep 0.5, radius
        /// 1.6.
        /// </summary>
        private float RadiusAtSpeed(float velocity) {
            return Mathf.Lerp(1.2f, CruiseTurnRadius, Mathf.SmoothStep(0f, 1f,
                                                                        Mathf.InverseLerp(.15f, profile.cruiseSpeed, velocity)));
        }
        /// <summary>
        /// The bearing is divided by this to get a yaw command, so a 17 degree bearing asks for 20
        /// degrees per second before clamping.
        /// </summary>
        private const float SteeringResponse = .85f;
        /// <summary>
        /// The yaw rate changes by at most 65 degrees per second each second, in both DolphinStep
        /// and the arc simulation.
        /// </summary>
        private const float YawAcceleration = 65f;
        /// <summary>
        /// Length in seconds of each simulated candidate arc.
        /// </summary>
        private const float AvoidanceSeconds = 2.8f;
        /// <summary>
        /// Current committed yaw rate in degrees per second, signed about world up.
        /// </summary>
        private float dolphinYawRate;
        /// <summary>
        /// skinHull holds the eight corners of the scaled skin envelope; cruiseHull holds the
        /// corners of a box enclosing those corners at every tested roll and pitch.
        /// </summary>
        private readonly Vector3[] skinHull = new Vector3[8];
        private readonly Vector3[] cruiseHull = new Vector3[8];
        /// <summary>
        /// Body rotation relative to a level look along heading, recomputed at the start of every
        /// AdvanceDolphin.
        /// </summary>
        private Quaternion hullAttitude = Quaternion.identity;
        private SkinnedMeshRenderer dolphinSkin;
        private bool skinScanned;
        private bool haveSkinHull;
        /// <summary>
        /// When hasPursuit is set, pursuit replaces the path preview as the steering target.
        /// </summary>
        private Vector3 pursuit;
        private bool hasPursuit;
        /// <summary>
        /// Set from outside; while true, DolphinStep travels straight along heading with no
        /// steering or path logic.
        /// </summary>
        private bool breachTravel;
        /// <summary>
        /// DolphinSegmentSafe overwrites these on every call, including the arc simulations.
        /// DolphinStep's own commit check runs last, so after a tick they describe that check.
        /// </summary>
        private string probeObstruction;
        private Vector3? probeContact, lastSwimContact;
        /// <summary>
        /// Clears steering state and statistics, then takes a level heading from the body; a body
        /// pointing nearly straight up or down falls back to world forward.
        /// </summary>
        private void ResetDolphinSteering()
        {
            dolphinYawRate = 0f;
            MaximumStepCurvature = MaximumStepSlip = 0f;
            StationaryPivotSteps = TurningSteps = 0;
            hasPursuit = breachTravel = false;
            lastSwimContact = probeContact = null;
            if (body)
            {
                heading = Vector3.ProjectOnPlane(body.forward, Vector3.up).normalized;
                if (heading.sqrMagnitude < .5f) heading = Vector3.forward;
            }
        }

        /// <summary>
        /// Returns the body position when it is clear on the map within 2 and free of other
        /// dolphins. Otherwise returns the nearest dolphin destination within 25 that passes the
        /// same test. Returns false when the agent is not ready or is not a dolphin.
        /// </summary>
        public bool TryGetDolphinDeparture(out Vector3 departure)
        {
            // A candidate must pass CanDolphinArrive and lie at least separationDistance, measured
            // flat, from every other dolphin's body.
            bool Available(Vector3 p)
            {
                if (!CanDolphinArrive(p)) return false;
                foreach (AquaticRoamingAgent other in agents)
                    if (other != this && other.profile && other.profile.dolphin && other.body &&
                        Planar(p, other.body.position) < profile.separationDistance)
                        return false;
                return true;
            }
            Initialise();
            departure = body ? body.position : transform.position;
            if (!ready || !profile.dolphin) return false;
            if (navigation.Clear(departure, 2) && Available(departure)) return true;

            int candidate = navigation.NearestDolphinDestination(departure, 25f,
                Available, null);
            if (candidate < 0) return false;
            departure = navigation.Point(candidate);
            // The root is placed 1.1 above the ground but never higher than 1.05 below the
            // surface: with water 0 and ground -5 the result is max(-3.9, -1.05) = -1.05.
            departure.y = Mathf.Max(GroundAt(departure) + 1.1f,
                                    navigation.waterLevel - 1.05f);
            return true;
        }

        /// <summary>
        /// On failure it logs and disables the component. On success it teleports both position and
        /// body, plans a first destination and turns the body along the path.
        /// </summary>
        public void PrepareDolphinDeparture()
        {
            if (!TryGetDolphinDeparture(out Vector3 departure))
            {
                Debug.LogError("Dolphin has no safe departure corridor within 25 m.", this);
                enabled = false;
                return;
            }
            position = departure;
            body.position = departure;
            if (!ChooseDestination() || path.Count == 0) return;
            // Skips nearby waypoints whose successor is directly reachable, so the first heading
            // points down the path rather than back to a node inside the turn radius.
            while (waypoint + 1 < path.Count &&
                   Planar(position, path[waypoint]) < CruiseTurnRadius &&
                   navigation.Segment(position, path[waypoint + 1], mask))
                waypoint++;
            heading = Vector3.ProjectOnPlane(PreviewTravel(2.5f) - position, Vector3.up).normalized;
            if (heading.sqrMagnitude < .5f) heading = Vector3.forward;
            body.rotation = Quaternion.LookRotation(heading, Vector3.up);
        }

        // The point a bounded distance ahead on the planned path.
        public Vector3 PreviewTravel(float metres)
        {
            Vector3 from = position;
            // Walks the remaining legs from the current position using flat leg lengths and
            // interpolates inside the leg where the distance runs out. Past the last point it
            // returns that point; with no path it looks at most 2 ahead along heading.
            for (int i = waypoint; i < path.Count; i++)
            {
                float leg = Planar(from, path[i]);
                if (leg >= metres && leg > 1e-3f) return Vector3.Lerp(from, path[i], metres / leg);
                metres -= leg; from = path[i];
            }
            if (path.Count <= 0) return position + heading * Mathf.Min(metres, 2f);
            return from;
        }
        public float SwimSupportAt(Vector3 p)
        {
            float support = GroundAt(p);
            // Terrain hits and upward-facing surfaces submerged below the
            // waterline raise the support; taking the maximum keeps the result
            // independent of hit order.
            int hits = Physics.RaycastNonAlloc(
                new Vector3(p.x, navigation.waterLevel - .04f, p.z), Vector3.down,
                supportHits, 50f, ~0, QueryTriggerInteraction.Ignore);
            // The 0.05 pad is added to obstacleRadius. For a non-terrain upward surface hit at -3
            // with radius 0.5, support becomes -3.55, so the root at support+1.1 sits exactly one
            // padded radius above the hit.
            float radius = profile.obstacleRadius + .05f;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit h = supportHits[i];
                // Terrain hits count at any depth and slope; other colliders count only when
                // facing upward and deep enough below the surface.
                if (h.collider is TerrainCollider)
                { support = Mathf.Max(support, h.point.y); continue; }
                if (h.normal.y > .2f && h.point.y + radius <= navigation.waterLevel - .3f)
                    support = Mathf.Max(support, h.point.y + radius - 1.1f);
            }
            return support;
        }
        /// <summary>
        /// Takes the highest support under the point and under three points 1.25 ahead, spread
        /// sideways by 0.7 obstacle radii. A recent upward contact within 2 also counts. The result
        /// is the root height 1.1 above that support.
        /// </summary>
        public float ApproachingSwimRootHeight(Vector3 point)
        {
            float support = SwimSupportAt(point);
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            for (int i = -1; i <= 1; i++)
                support = Mathf.Max(support, SwimSupportAt(
                    point + heading * 1.25f + side * (i * profile.obstacleRadius * .7f)));
            if (lastSwimContact.HasValue && Planar(point, lastSwimContact.Value) < 2f)
                support = Mathf.Max(support, lastSwimContact.Value.y +
                                    profile.obstacleRadius + .05f - 1.1f);
            float candidate = support + 1.1f;
            float climb = candidate - body.position.y;
            // Negative infinity means no usable height: either the hull would come within 0.3 of
            // the surface, or the climb from the body's height is blocked overhead.
            if (candidate > navigation.waterLevel - .3f) return float.NegativeInfinity;
            if (climb > .001f && Physics.SphereCast(body.position, profile.obstacleRadius,
                Vector3.up, out RaycastHit h, climb, ~0, QueryTriggerInteraction.Ignore))
                return float.NegativeInfinity;
            return candidate;
        }

        /// <summary>
        /// Passing null ends pursuit; the old pursuit point stays stored but is ignored.
        /// </summary>
        public void SetFeedingTarget(Vector3? target)
        {
            hasPursuit = target.HasValue;
            if (hasPursuit) pursuit = target.Value;
        }

        /// <summary>
        /// Splits dt into ticks of at most 0.04, so 0.1 runs as 0.04, 0.04 and 0.02. Steering is
        /// planar, so the body's height is copied back afterwards.
        /// </summary>
        private Vector3 AdvanceDolphin(float dt)
        {
            RefreshDolphinHull();
            while (dt > .00001f)
            {
                float tick = Mathf.Min(.04f, dt);
                DolphinStep(tick);
                dt -= tick;
            }
            position.y = body.position.y;
            return position;
        }

        // Positions are committed only after a clear sweep test of the arc;
        // a rejected arc stops the swimmer's speed and yaw for this tick.
        private void DolphinStep(float dt)
        {
            // A blocked breach step simply does not move. Speed is kept and yaw is zeroed in
            // either case.
            if (breachTravel)
            {
                Vector3 breachNext = position + heading * (speed * dt);
                if (DolphinSegmentSafe(position, breachNext, heading, heading))
                {
                    DistanceTravelled += Planar(position, breachNext);
                    position = breachNext;
                }
                dolphinYawRate = 0f;
                return;
            }
            // A new destination is chosen only once the decision time has passed.
            if (path.Count == 0 && age >= nextDecision) ChooseDestination();
            if (path.Count == 0) return;
            // Arrival distance is 0.65 of the current turn radius, clamped to 0.45 to 1.2; a
            // radius of 1.2 gives 0.78.
            float arriveRadius = Mathf.Clamp(MinimumTurnRadius * .65f, .45f, 1.2f);
            while (waypoint < path.Count && Planar(position, path[waypoint]) < arriveRadius) waypoint++;
            // Arrive clears the path. Setting nextSocial to age lets RejoinPod regroup at once,
            // and only if that also plans nothing is a new destination chosen.
            if (waypoint >= path.Count)
            {
                Arrive();
                nextSocial = age;
                RejoinPod();
                if (path.Count == 0 && !(ChooseDestination() && path.Count > 0)) return;
            }
            // Waypoints within two turn radii are dropped whenever the next one is directly
            // reachable, which keeps the lookahead from orbiting points the hull cannot turn onto.
            while (waypoint + 1 < path.Count &&
                   Planar(position, path[waypoint]) < MinimumTurnRadius * 2f &&
                   navigation.Segment(position, path[waypoint + 1], mask))
                waypoint++;

            // Steers toward the pursuit point, or else a path point at least 2.5 ahead and further
            // at speed (1.3 times speed). The vector is flattened, and a near-zero vector falls
            // back to heading.
            Vector3 toTarget = ((hasPursuit ? pursuit : PreviewTravel(
                Mathf.Max(2.5f, speed * 1.3f))) - position);
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < .01f) toTarget = heading;
            toTarget.Normalize();

            // Every other agent with a body, dolphin or not, closer than separationDistance pushes
            // away linearly: at half that distance the push has weight 0.5.
            Vector3 separation = Vector3.zero;
            foreach (AquaticRoamingAgent other in agents)
            {
                if (other == this || !other.body) continue;
                Vector3 delta = body.position - other.body.position;
                delta.y = 0f;
                float distance = delta.magnitude;
                if (distance > .01f && distance < profile.separationDistance)
                    separation += delta / distance * (1f - distance / profile.separationDistance);
            }
            Vector3 desired = AvoidDolphinObstacles((toTarget + separation * .65f).normalized);
            float bearing = Vector3.SignedAngle(heading, desired, Vector3.up);
            // Bearings beyond 170 degrees are forced toward preferredTurn so a target almost
            // directly behind cannot flip sides each tick. Bearings beyond 15 degrees update that
            // preference.
            if (Mathf.Abs(bearing) > 170f) bearing = preferredTurn * Mathf.Abs(bearing);
            else if (Mathf.Abs(bearing) > 15f) preferredTurn = Mathf.Sign(bearing);
            // The wobble keeps target speed between 0.76 and 1.0 of cruise. It is then scaled from
            // 0.55 when the desired direction is opposite the heading up to 1 when aligned.
            float targetSpeed = profile.cruiseSpeed * (.88f + .12f * Mathf.Sin(age * .17f + seed));
            targetSpeed *= Mathf.Lerp(.55f, 1f, Mathf.InverseLerp(-1f, 1f,
                Vector3.Dot(heading, desired)));
            float nextSpeed = Mathf.MoveTowards(speed, targetSpeed,
                                                profile.acceleration * dt);
            // The yaw limit comes from the radius at the tick's average speed: at speed 2 and
            // radius 2 it is 2/2 rad/s, about 57.3 degrees per second, unless turnSpeed is lower.
            float radiusForTurn = RadiusAtSpeed((speed + nextSpeed) * .5f);
            float maximumYaw = Mathf.Min(profile.turnSpeed,
                                         nextSpeed / radiusForTurn * Mathf.Rad2Deg);
            float steadyYaw = Mathf.Clamp(bearing / SteeringResponse,
                                          -maximumYaw, maximumYaw);
            // Avoidance must return clearance over a full path lookahead, not
            // only the sphere that can pass in one physics tick. Sample a fan
            // of candidate arcs at the path's steady rate so a swing to clear
            // a hull is traded against the bearing before it is chosen.
            float clearanceSpeed = Mathf.Max(nextSpeed,
                Mathf.Min(profile.cruiseSpeed * .65f, speed + .8f));
            float clearanceYaw = Mathf.Min(profile.turnSpeed,
                                           clearanceSpeed / RadiusAtSpeed(clearanceSpeed)
                                           * Mathf.Rad2Deg);
            float bestScore = float.NegativeInfinity;
            float chosenYaw = 0f;
            float chosenClearance = 0f;
            // Commands for i = -3..2 come out as -1, -1, -0.5, 0, 0.5 and 1 after clamping; i = 3
            // is the command that best matches the bearing.
            for (int i = -3; i <= 3; i++)
            {
                float yawCommand = i == 3 ? Mathf.Clamp(
                    bearing / SteeringResponse / Mathf.Max(.01f, clearanceYaw),
                    -1f, 1f) : i / 2f;
                yawCommand = Mathf.Clamp(yawCommand, -1f, 1f);
                float sampleClearance = DolphinArcClearance(
                    clearanceYaw * yawCommand, clearanceSpeed, AvoidanceSeconds);
                // Clearance dominates, since each sixteenth of the arc is worth 125 points. Next
                // comes the bearing mismatch in degrees, then a small penalty on yaw change and a
                // tiny bias toward preferredTurn. A strict comparison keeps the earliest of equal
                // scores.
                float score = sampleClearance * 2000f - Mathf.Abs(Mathf.DeltaAngle(
                    bearing, clearanceYaw * yawCommand * SteeringResponse)) -
                    .02f * Mathf.Abs(clearanceYaw * yawCommand - dolphinYawRate) +
                    preferredTurn * yawCommand * .01f;
                if (score > bestScore)
                { bestScore = score; chosenYaw = yawCommand;
                  chosenClearance = sampleClearance; }
            }
            steadyYaw = chosenYaw * maximumYaw;
            // A chosen arc that is blocked within the horizon makes the dolphin brake toward at
            // most 0.3 of cruise at double acceleration.
            if (chosenClearance < 1f)
            {
                nextSpeed = Mathf.MoveTowards(speed, Mathf.Min(targetSpeed,
                    profile.cruiseSpeed * .3f), profile.acceleration * 2f * dt);
            }
            // The yaw rate slews by YawAcceleration, then is clamped so the turn radius at this
            // tick's average speed is never undercut.
            float nextYaw = Mathf.MoveTowards(dolphinYawRate, steadyYaw,
                                              YawAcceleration * dt);
            // strideRadius holds the distance covered this tick; divided by dt it is the average
            // speed passed to the arc.
            float strideRadius = (speed + nextSpeed) * .5f * dt;
            nextYaw = Mathf.Clamp(nextYaw, -strideRadius / dt / radiusForTurn *
                                  Mathf.Rad2Deg, strideRadius / dt / radiusForTurn *
                                  Mathf.Rad2Deg);
            Vector3 next = DolphinArcPoint(position, heading, nextYaw,
                                           strideRadius / dt, dt);
            // The sweep is checked with the hull facing the old heading at the start and the
            // rotated heading at the end before anything is committed.
            if (DolphinSegmentSafe(position, next, heading,
                (Quaternion.AngleAxis(nextYaw * dt, Vector3.up) * heading).normalized))
            {
                Vector3 oldHeading = heading;
                heading = (Quaternion.AngleAxis(nextYaw * dt, Vector3.up) *
                               heading).normalized;
                // Unsigned angle in degrees between the old and new heading, computed with atan2
                // for accuracy at small angles.
                float headingTurn = Mathf.Abs(Mathf.Atan2(
                    Vector3.Cross(oldHeading, heading).y,
                    Vector3.Dot(oldHeading, heading)) * Mathf.Rad2Deg);
                Vector3 travelled = next - position; travelled.y = 0f;
                float travel = travelled.magnitude;
                // A turn made with no travel counts as a stationary pivot.
                if (travel < 1e-6f && headingTurn > .01f) StationaryPivotSteps++;
                if (travel > .002f)
                {
                    // Curvature is recorded in degrees of heading change per metre of flat travel.
                    MaximumStepCurvature = Mathf.Max(MaximumStepCurvature,
                                                     headingTurn / travel);
                    // The angle between the committed chord and the new
                    // heading is the observable slip of this step.
                    float slip = Mathf.Abs(Mathf.Atan2(
                        Vector3.Cross(travelled, heading).y,
                        Vector3.Dot(travelled, heading)) * Mathf.Rad2Deg);
                    MaximumStepSlip = Mathf.Max(MaximumStepSlip, slip);
                    if (headingTurn > .01f) TurningSteps++;
                }
                dolphinYawRate = nextYaw;
                DistanceTravelled += Planar(position, next);
                position = next;
                speed = nextSpeed;
                // Only real movement clears the stall timer.
                if (strideRadius > .001f) blocked = 0f;
            }
            else
            {
                // A rejected sweep stops speed and yaw and records why. An upward contact is kept
                // for ApproachingSwimRootHeight.
                speed = dolphinYawRate = 0f;
                SwimObstruction = probeObstruction;
                if (probeContact.HasValue) lastSwimContact = probeContact;
                blocked += dt;
                LongestStop = Mathf.Max(LongestStop, blocked);
            }
            // Slow swimming also counts as stalled; a rejected tick therefore adds dt twice.
            if (speed < .08f) blocked += dt;
            // After 1.5 stalled seconds the plan and pursuit are dropped and a new destination is
            // chosen on the next tick.
            if (blocked > 1.5f) { path.Clear(); hasPursuit = false; Replans++;
                nextDecision = age; blocked = 0f; }
        }

        /// <summary>
        /// Moves along a constant-rate arc by its chord, pointed halfway through the turn. At 90
        /// degrees per second, speed 1 and 1 second, the chord is sin(pi/4)/(pi/4), about 0.900, at
        /// 45 degrees.
        /// </summary>
        private static Vector3 DolphinArcPoint(Vector3 from, Vector3 forward, float yaw,
                                               float velocity, float seconds)
        {
            float angle = yaw * Mathf.Deg2Rad * seconds;
            float distance = velocity * seconds;
            float chord = Mathf.Abs(angle) < .0001f ? distance :
                distance * Mathf.Sin(angle * .5f) / (angle * .5f);
            return from + Quaternion.AngleAxis(yaw * seconds * .5f, Vector3.up) *
                   forward * chord;
        }

        public void SetBreachTravel(bool active) { breachTravel = active; }

        /// <summary>
        /// Refuses below 0.7 of cruise. It samples nine points along the straight run covered in
        /// the given seconds; each needs depth above AvoidanceSeconds, the later five need arrival
        /// clearance, and a 0.8 sphere 0.7 below the surface must be free and able to rise
        /// height+2.
        /// </summary>
        public bool CanBreach(float seconds, float height)
        {
            if (speed < profile.cruiseSpeed * .7f) return false;
            for (int i = 0; i <= 8; i++)
            {
                Vector3 c = position + heading * (speed * seconds * i / 8f);
                if (navigation.waterLevel - SwimSupportAt(c) < AvoidanceSeconds)
                    return false;
                if (i >= 4 && !CanDolphinArrive(c)) return false;
                Vector3 low = new Vector3(c.x, navigation.waterLevel - .7f, c.z);
                if (Physics.CheckSphere(low, .8f, ~0, QueryTriggerInteraction.Ignore) ||
                    Physics.SphereCast(low, .8f, Vector3.up, out _, height + 2f,
                                       ~0, QueryTriggerInteraction.Ignore)) return false;
            }
            return true;
        }

        /// <summary>
        /// Fish are pursued only where the dolphin could also arrive.
        /// </summary>
        public bool CanPursueFish(Vector3 p) { return CanDolphinArrive(p); }

        // A hull must have deep, open water at the destination and around it
        // on its cruise turn radius.
        private bool CanDolphinArrive(Vector3 p)
        {
            // Tests the point and eight points 45 degrees apart on a circle of cruise radius.
            // Where terrain exists the water must be at least 1.95 deep, and a sphere at cruising
            // depth, 1.05 below the surface, must overlap nothing.
            float r = CruiseTurnRadius;
            for (int i = 0; i < 9; i++)
            {
                Vector3 c = p + (i == 0 ? Vector3.zero : new Vector3(
                    Mathf.Cos((i - 1) * Mathf.PI * .25f), 0f,
                    Mathf.Sin((i - 1) * Mathf.PI * .25f)) * r);
                float floor = GroundAt(c);
                if (float.IsFinite(floor) && navigation.waterLevel - floor + .0001f < 1.95f)
                    return false;
                c.y = navigation.waterLevel - 1.05f - HullCentreOffset;
                if (Physics.CheckSphere(c, profile.obstacleRadius, ~0,
                    QueryTriggerInteraction.Ignore)) return false;
            }
            return true;
        }

        private Vector3 AvoidDolphinObstacles(Vector3 desired)
        {
            // Dolphins have fish-like senses: look around the whole body, not
            // only along a humanoid forward axis, before choosing swim travel.
            float range = CruiseTurnRadius + speed * 1.4f + 1f;
            Vector3 push = Vector3.zero;
            Vector3 origin = position;
            origin.y = body.position.y - HullCentreOffset;
            for (int i = 0; i < 8; i++)
            {
                Vector3 probe = Quaternion.AngleAxis(i * 45f, Vector3.up) * heading;
                float clear = 1f;
                if (Physics.SphereCast(origin, profile.obstacleRadius, probe, out RaycastHit h, range, ~0, QueryTriggerInteraction.Ignore))
                    clear = h.distance / range;
                for (int step = 1; step <= 4; step++)
                {
                    Vector3 p = position + probe * (range * step / 4f);
                    float floor = GroundAt(p);
                    // Terrain too shallow for the hull limits clearance along
                    // this probe.
                    if (float.IsFinite(floor) &&
                        floor + 1.1f > navigation.waterLevel - .3f)
                    { clear = Mathf.Min(clear, step / 4f); break; }
                }
                // Weight grows with the square of blockage and is 1.0 ahead and 0.6 behind. A
                // probe straight ahead hit at half range weighs 0.25, and four times that cancels
                // a unit desired direction.
                float weight = (1f - clear) * (1f - clear) *
                               (.6f + .4f * Mathf.Max(0f, Vector3.Dot(probe, heading)));
                push -= probe * weight;
            }
            Vector3 corrected = desired + push * 4f;
            // If the push cancels the desired direction, the current heading is kept.
            return corrected.sqrMagnitude > .001f ? corrected.normalized : heading;
        }

        // Fraction of `seconds` of travel toward a fixed steering rate, from
        // the current committed state, that stays clear. Run per candidate
        // yaw, this lets avoidance compete with the goal bearing.
        private float DolphinArcClearance(float targetYaw, float velocity, float seconds)
        {
            // Replays 16 substeps from the committed state with the same acceleration, yaw slew
            // and radius limits as DolphinStep; a failure at substep 5 returns 4/16 = 0.25.
            Vector3 p = position, f = heading;
            float yaw = dolphinYawRate;
            float vNow = speed;
            const int steps = 16;
            float dtStep = seconds / steps;
            for (int i = 1; i <= steps; i++)
            {
                float v = Mathf.MoveTowards(vNow, velocity, profile.acceleration * dtStep);
                float vMid = (vNow + v) * .5f;
                yaw = Mathf.MoveTowards(yaw, targetYaw, YawAcceleration * dtStep);
                float radius = RadiusAtSpeed(vMid);
                float yawLimit = Mathf.Min(profile.turnSpeed,
                                           vMid / radius * Mathf.Rad2Deg);
                yaw = Mathf.Clamp(yaw, -yawLimit, yawLimit);
                Vector3 q = DolphinArcPoint(p, f, yaw, vMid, dtStep);
                Vector3 g = (Quaternion.AngleAxis(yaw * dtStep, Vector3.up) * f).normalized;
                if (!DolphinSegmentSafe(p, q, f, g)) return (i - 1) / (float)steps;
                p = q; f = g; vNow = v;
            }
            return 1f;
        }

        /// <summary>
        /// Returns a new value each time, so callers can scale their copy.
        /// </summary>
        public static Bounds AdultCruiseSkinEnvelope
        {
            get
            {
                // Adult Meshy cruise skin bind-space bounds; split locally so
                // the bind-time root scale remains part of the measured hull.
                return new Bounds(
                    new Vector3(.001132f, .016625f, -.007065f),
                    new Vector3(1.238372f, 1.248884f, 2.759878f));
            }
        }

        /// <summary>
        /// hullAttitude is refreshed on every call, but the skin renderer is searched for once
        /// only; without a renderer the skin hull terms stay at negative infinity.
        /// </summary>
        private void RefreshDolphinHull()
        {
            hullAttitude = Quaternion.Inverse(Quaternion.LookRotation(
                heading, Vector3.up)) * body.rotation;
            if (skinScanned) return;
            skinScanned = true;
            dolphinSkin = body.GetComponentInChildren<SkinnedMeshRenderer>();
            haveSkinHull = dolphinSkin;
            if (!dolphinSkin) return;
            // Scale the bind-space envelope by the skin's scale relative to the
            // root; this runs only on the first scan.
            float measuredScale = Mathf.Abs(dolphinSkin.transform.lossyScale.x /
                                            body.lossyScale.x) / 60f;
            Bounds e = AdultCruiseSkinEnvelope;
            e.center *= measuredScale; e.size *= measuredScale;
            Bounds cruise = default;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                // Corner bits select extremes: bit 1 picks x, bit 2 picks y and bit 4 picks z, so
                // i = 5 is max x, min y, max z.
                Vector3 hull = new Vector3((i & 1) == 0 ? e.min.x : e.max.x,
                    (i & 2) == 0 ? e.min.y : e.max.y, (i & 4) == 0 ? e.min.z : e.max.z);
                skinHull[i] = hull;
                // Reserve an envelope sufficient for an 18 deg roll and pitch
                // attitude over the whole fitted skin.
                for (int roll = -18; roll <= 18; roll += 18)
                    for (int pitch = -18; pitch <= 18; pitch += 18)
                    {
                        Vector3 point = Quaternion.Euler(roll, 0f, pitch) * hull;
                        if (first) { cruise = new Bounds(point, Vector3.zero); first = false; }
                        else cruise.Encapsulate(point);
                    }
            }
            // cruiseHull is the box enclosing every tilted corner, so the reserve covers any of
            // those attitudes.
            for (int i = 0; i < 8; i++)
                cruiseHull[i] = new Vector3((i & 1) == 0 ? cruise.min.x : cruise.max.x,
                    (i & 2) == 0 ? cruise.min.y : cruise.max.y,
                    (i & 4) == 0 ? cruise.min.z : cruise.max.z);
        }

        /// <summary>
        /// Lifts the root until every rotated corner clears the floor under its flat position by
        /// 0.03. A corner 0.6 below the root over a floor at -4 requires -3.37. Terrain replaces
        /// the map floor within 2.6 of the surface; a missing floor returns positive infinity.
        /// </summary>
        private float SkinRootHeight(Vector3 point, Quaternion rotation,
                                     bool reserveCruise = false)
        {
            float height = float.NegativeInfinity;
            // Negative infinity leaves Max comparisons unchanged when no skin hull exists.
            if (!haveSkinHull) return height;
            Vector3[] hull = reserveCruise ? cruiseHull : skinHull;
            foreach (Vector3 local in hull)
            {
                Vector3 world = rotation * local;
                Vector3 basePoint = point + new Vector3(world.x, 0f, world.z);
                float floor = navigation.Floor(basePoint);
                if (float.IsFinite(floor) && navigation.waterLevel - floor < 2.6f)
                    floor = GroundAt(basePoint);
                if (!float.IsFinite(floor)) return float.PositiveInfinity;
                height = Mathf.Max(height, floor - world.y + .03f);
            }
            return height;
        }

        /// <summary>
        /// The rotation overload adds the skin at that exact rotation; the point overload faces the
        /// current heading.
        /// </summary>
        public float MinimumSwimRootHeight(Vector3 point, Quaternion rotation)
        {
            return Mathf.Max(MinimumSwimRootHeight(point),
                             SkinRootHeight(point, rotation));
        }
        public float MinimumSwimRootHeight(Vector3 point)
        {
            return MinimumSwimRootHeight(point, heading);
        }

        // Root height is the larger of the local-floor lift and the worst
        // reachable attitude over the whole skin envelope.
        private float MinimumSwimRootHeight(Vector3 point, Vector3 facing)
        {
            // A 3 by 3 grid: i%3 gives -0.75, 0 or 0.75 along facing, and i/3 gives -1, 0 or 1
            // obstacle radius sideways; i = 5 is 0.75 ahead on the centre line.
            Vector3 side = Vector3.Cross(Vector3.up, facing);
            float floor = float.NegativeInfinity;
            for (int i = 0; i < 9; i++)
            {
                Vector3 probe = point + facing * ((i % 3 - 1) * .75f) +
                    side * ((i / 3 - 1) * profile.obstacleRadius);
                float ground = navigation.Floor(probe);
                if (float.IsFinite(ground) && navigation.waterLevel - ground < 2.6f)
                    ground = GroundAt(probe);
                // A grid point with no floor makes the height positive infinity, which callers
                // treat as impassable.
                if (!float.IsFinite(ground)) return float.PositiveInfinity;
                floor = Mathf.Max(floor, ground);
            }
            Quaternion facingRotation = Quaternion.LookRotation(facing, Vector3.up);
            return Mathf.Max(Mathf.Max(floor, SwimSupportAt(point)) + 1.1f,
                Mathf.Max(SkinRootHeight(point, facingRotation, true),
                          SkinRootHeight(point, facingRotation * hullAttitude)));
        }
        private bool DolphinSegmentSafe(Vector3 from, Vector3 to, Vector3 fromFacing,
                                        Vector3 toFacing)
        {
            probeContact = null;
            // Continuous CCD checks the committed hull. Endpoint floor clearance
            // cannot see a contact point bowed between the two clear endpoints.
            float height = Mathf.Max(MinimumSwimRootHeight(from, fromFacing),
                                     MinimumSwimRootHeight(to, toFacing));
            if (!float.IsFinite(height) || height > navigation.waterLevel - .3f)
            {
                probeObstruction = $"hull has no submerged headroom at {to} requiredRoot={height:R}";
                return false;
            }
            // Any rise above the body's current height must be free overhead before the horizontal
            // sweep is tried.
            float rise = Mathf.Max(0f, height - body.position.y);
            Vector3 origin = from;
            origin.y = body.position.y - HullCentreOffset;
            if (rise > .001f && Physics.SphereCast(origin, profile.obstacleRadius,
                Vector3.up, out RaycastHit overhead, rise, ~0, QueryTriggerInteraction.Ignore))
            { probeObstruction = "overhead=" + overhead.collider.name; return false; }
            // Both ends are lifted to the same height, so the sweep is level; it is extended by
            // one radius to reach past the endpoint.
            from.y = to.y = Mathf.Max(body.position.y, height) - HullCentreOffset;
            Vector3 delta = to - from;
            // A zero-length move passes once the height checks have passed.
            if (delta.sqrMagnitude < 1e-7f) return true;
            if (Physics.SphereCast(from, profile.obstacleRadius, delta.normalized,
                out RaycastHit hit, delta.magnitude + profile.obstacleRadius, ~0,
                QueryTriggerInteraction.Ignore))
            {
                if (hit.normal.y > .2f) probeContact = hit.point;
                probeObstruction = $"collider={hit.collider.name} from={from} " +
                    $"point={hit.point} heading={heading} distance={hit.distance:F4}";
                return false;
            }
            return true;
        }
        public Vector3 Heading { get { return heading; } }
        public AquaticNavigationMap Navigation { get { return navigation; } }
        public AquaticRoamingProfile Profile { get { return profile; } }
        public Transform Body { get { return body; } }
        public Vector3 Position { get { return position; } }
        public Vector3 Destination { get; private set; }
        public string Activity { get; private set; } = "Exploring";
        public int DestinationsReached { get; private set; }
        public int HabitatVisits { get; private set; }
        public int HabitatsSeen { get; private set; }
        public int BeachLandings { get; private set; }
        public int WaterReturns { get; private set; }
        public int Replans { get; private set; }
        public float DistanceTravelled { get; private set; }
        public float LongestStop { get; private set; }
        public bool Resting { get { return restUntil > age; } }
        public bool BeachJourney { get { return beachJourney; } }
        public bool FollowSeabed { get; private set; }
        public float DesiredDepth { get; private set; }
        public bool FeedingGround { get { return navigation && InHabitat("Feeding", 22f); } }
        public byte AccessMask { get { return mask; } }
        /// <summary>
        /// Assigns every reference; it only matters before Initialise, since that runs once.
        /// </summary>
        public void Configure(AquaticNavigationMap map, AquaticRoamingProfile settings, Transform actor, int uniqueSeed)
        {
            navigation = map; profile = settings; body = actor; seed = uniqueSeed;
        }
        private void OnEnable() { if (!agents.Contains(this)) agents.Add(this); }
        private void OnDisable() { agents.Remove(this); }
        private void Start() { Initialise(); }
        /// <summary>
        /// Runs once. Missing references log and disable the component. It caches the terrains,
        /// seeds random, levels heading and sets the access mask. With seed 7 the first beach time
        /// is 20 + 1*55 = 75.
        /// </summary>
        private void Initialise()
        {
            if (ready) return;
            if (!navigation || !profile || !body) { Debug.LogError("Aquatic roaming requires navigation, settings and an actor.", this); enabled = false; return; }
            random = new System.Random(seed);
            terrains = Terrain.activeTerrains;
            position = body.position;
            heading = body.forward; heading.y = 0f; heading.Normalize();
            mask = profile.dolphin ? (byte)2 : (byte)1;
            nextVisit = Range(12f, 35f);
            nextBeach = 20 + (seed % 6) * 55;
            DesiredDepth = Range(profile.swimDepth.x, profile.swimDepth.y);
            ready = true;
        }
        public void SynchronizeBodyPosition()
        { if (body) position = body.position; }
        /// <summary>
        /// Creates the generator on first use if Initialise has not yet run.
        /// </summary>
        public float Range(float min, float max) { if (random == null) random = new System.Random(seed); return Mathf.Lerp(min, max, (float)random.NextDouble()); }
        /// <summary>
        /// Returns timers, counters and steering to a fresh start at the body's current position;
        /// seed 7 here gives a beach time of 50.
        /// </summary>
        public void ResetForReview()
        {
            Initialise();
            ResetDolphinSteering();
            age = 0f; path.Clear(); waypoint = 0; nextVisit = 12f;
            nextBeach = 20 + (seed % 6) * 30; restUntil = stayUntil = 0f;
            position = body.position; speed = 0f;
            DestinationsReached = HabitatVisits = HabitatsSeen = BeachLandings =
                WaterReturns = Replans = 0; DistanceTravelled = LongestStop = 0f;
        }

        /// <summary>
        /// Highest terrain surface whose footprint covers the point; negative infinity when none
        /// does, so callers check IsFinite.
        /// </summary>
        public float GroundAt(Vector3 p)
        {
            float highest = float.NegativeInfinity;
            foreach (Terrain terrain in terrains ?? Terrain.activeTerrains)
            {
                if (!terrain) continue;
                Vector3 local = p - terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                if (local.x >= 0f && local.z >= 0f && local.x <= size.x && local.z <= size.z)
                    highest = Mathf.Max(highest, terrain.SampleHeight(p) + terrain.transform.position.y);
            }
            return highest;
        }

        /// <summary>
        /// Normal of the first terrain covering the point, or world up outside all terrains.
        /// </summary>
        public Vector3 GroundNormal(Vector3 p)
        {
            foreach (Terrain terrain in terrains ?? Terrain.activeTerrains)
            {
                Vector3 local = p - terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                if (local.x >= 0f && local.z >= 0f && local.x <= size.x && local.z <= size.z)
                    return terrain.terrainData.GetInterpolatedNormal(local.x / size.x, local.z / size.z);
            }
            return Vector3.up;
        }

        /// <summary>
        /// Uses only the nearest downward hit below the waterline, raised to terrain height where
        /// that is higher.
        /// </summary>
        public float SupportAt(Vector3 p)
        {
            float floor = GroundAt(p);
            if (Physics.Raycast(new Vector3(p.x, navigation.waterLevel - .04f, p.z),
                Vector3.down, out RaycastHit hit, 50f, ~0, QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(floor, hit.point.y);
            return floor;
        }

        /// <summary>
        /// Matches habitats whose name contains the text and whose flat distance to the body is
        /// within radius plus extra.
        /// </summary>
        private bool InHabitat(string name, float extra = 0f)
        {
            foreach (AquaticNavigationMap.Habitat habitat in navigation.habitats)
                if (habitat.name.Contains(name) && Planar(body.position, habitat.centre) < habitat.radius + extra)
                    return true;
            return false;
        }
        private static float Planar(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
        /// <summary>
        /// Requires a dolphin-access segment from the current position and more than 1.9 of water
        /// over the terrain.
        /// </summary>
        public bool FeedingPointSafe(Vector3 p)
        {
            return navigation.Segment(position, p, 2) &&
                   navigation.waterLevel - GroundAt(p) > 1.9f;
        }

        // Picks the nearest suitable node to the target and plans a path to
        // it; dolphins only accept nodes where they can arrive.
        private bool Select(Vector3 target, byte access, string activity)
        {
            int goal = profile.dolphin
                ? navigation.NearestDolphinDestination(target, 15f, CanDolphinArrive, position)
                : navigation.Nearest(target, access, 15f);
            // On success the plan is replaced, the access mask becomes the one used to plan, and
            // stall time resets; on failure nothing changes.
            if (goal < 0 || !navigation.FindPath(position, goal, access, pendingPath)) return false;
            path.Clear(); path.AddRange(pendingPath); waypoint = 0; mask = access;
            Destination = navigation.Point(goal); Activity = activity;
            blocked = 0f; return true;
        }

        /// <summary>
        /// Tries in order: a due beach trip for non-dolphins, the return to water, a habitat visit
        /// or continued stay, then random exploring legs. If all fail it retries in 3 seconds.
        /// </summary>
        private bool ChooseDestination()
        {
            byte access = profile.dolphin ? (byte)2 : (byte)1;
            if (!profile.dolphin && age >= nextBeach && !returning)
            {
                // Jitters the beach target by up to 3 each way; a failed trip is postponed 30
                // seconds.
                Vector3 rest = navigation.beachRest + new Vector3(Range(-3f, 3f), 0f, Range(-3f, 3f));
                if (Select(rest, 5, "Visiting wharf beach"))
                { beachJourney = true; FollowSeabed = false; habitat = -1; return true; }
                nextBeach = age + 30f;
            }
            if (returning)
            {
                // Up to 16 random points 22 from the beach rest point. The nearest node within 12
                // must be more than 1.3 below the surface.
                for (int i = 0; i < 16; i++)
                {
                    float bearing = Range(0f, Mathf.PI * 2f);
                    Vector3 offset = navigation.beachRest + new Vector3(Mathf.Cos(bearing) * 22f, 0f, Mathf.Sin(bearing) * 22f);
                    int edge = navigation.Nearest(offset, access, 12f);
                    if (edge >= 0 && navigation.waterLevel - navigation.Point(edge).y > 1.3f &&
                        Select(navigation.Point(edge), (byte)(access | 4), "Returning to water"))
                        return true;
                }
            }
            if (age >= nextVisit || (habitat >= 0 && age < stayUntil))
            {
                if (habitat < 0 || age >= stayUntil)
                {
                    // For n habitats, r lies in 0..n-2, so with n = 5 and lastHabitat 2 the result
                    // is 3, 4, 0 or 1, never 2 again. Dolphins follow PodInterest instead.
                    habitat = profile.dolphin ? PodInterest()
                        : (lastHabitat + 1 + random.Next(Mathf.Max(1, navigation.habitats.Length - 1))) % navigation.habitats.Length;
                    stayUntil = 0f;
                }
                // Up to 12 random redraws for a habitat this access mask allows; the last draw is
                // used even if it still does not match.
                for (int retry = 0; retry < 12 && (navigation.habitats[habitat].speciesMask & access) == 0; retry++)
                    habitat = random.Next(navigation.habitats.Length);
                AquaticNavigationMap.Habitat zone = navigation.habitats[habitat];
                // Points are drawn between 2 and the zone radius. A point within twice
                // separationDistance of another same-kind agent's destination is skipped.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    float bearing = Range(0f, Mathf.PI * 2f);
                    float distance = Range(2f, zone.radius);
                    Vector3 point = zone.centre + new Vector3(Mathf.Cos(bearing) * distance, 0f, Mathf.Sin(bearing) * distance);
                    bool occupied = false;
                    foreach (AquaticRoamingAgent other in agents)
                        if (other != this && other.profile && other.profile.dolphin == profile.dolphin &&
                            Planar(other.Destination, point) < profile.separationDistance * 2f)
                        { occupied = true; break; }
                    if (occupied) continue;
                    if (Select(point, access, "Visiting " + zone.name))
                    {
                        FollowSeabed = false;
                        DesiredDepth = profile.dolphin ? 1.05f : Range(.8f, 1.5f);
                        return true;
                    }
                }
                // Failing every attempt abandons the habitat for 12 seconds and falls through to
                // exploring.
                habitat = -1; nextVisit = age + 12f;
            }
            for (int attempt = 0; attempt < 16; attempt++)
            {
                float bearing = Range(0f, Mathf.PI * 2f);
                float distance = Range(profile.roamingLegDistance.x, profile.roamingLegDistance.y);
                Vector3 point = position + new Vector3(Mathf.Cos(bearing) * distance, 0f, Mathf.Sin(bearing) * distance);
                if (Select(point, access, "Exploring"))
                {
                    // About 40 percent of non-dolphin exploring legs follow the seabed.
                    FollowSeabed = !profile.dolphin && Range(0f, 1f) < .4f;
                    DesiredDepth = Range(profile.swimDepth.x, profile.swimDepth.y);
                    habitat = -1; return true;
                }
            }
            nextDecision = age + 3f; return false;
        }

        private void Arrive()
        {
            DestinationsReached++;
            path.Clear(); waypoint = 0;
            // A beach landing counts only when the terrain under the agent is above the water by
            // more than 0.12.
            if (beachJourney && !returning && GroundAt(position) > navigation.waterLevel + .12f)
            {
                BeachLandings++;
                restUntil = age + Range(profile.beachRestSeconds.x, profile.beachRestSeconds.y);
                Activity = "Resting on wharf beach"; return;
            }
            // A finished return restores the non-dolphin mask and schedules the next beach trip.
            if (returning)
            {
                returning = beachJourney = false; WaterReturns++;
                nextBeach = age + Range(profile.beachVisitInterval.x, profile.beachVisitInterval.y);
                mask = 1;
            }
            if (habitat >= 0)
            {
                // A first arrival starts the stay and counts the visit. An arrival after the stay
                // has ended releases the habitat.
                if (stayUntil <= 0f)
                {
                    // HabitatsSeen gains one bit per habitat index.
                    HabitatVisits++; HabitatsSeen |= 1 << habitat; lastHabitat = habitat;
                    stayUntil = age + Range(profile.habitatStaySeconds.x, profile.habitatStaySeconds.y);
                    nextVisit = age + Range(profile.habitatVisitInterval.x, profile.habitatVisitInterval.y);
                }
                else if (age >= stayUntil)
                {
                    habitat = -1; stayUntil = 0f;
                }
            }
        }

        /// <summary>
        /// Cycles every 150 seconds of own age through habitats 0, 4, 1 and 2; age 320 gives slot
        /// 2, habitat 1.
        /// </summary>
        private int PodInterest()
        {
            switch (Mathf.FloorToInt(age / 150f) % 4)
            {
                case 0: return 0;
                case 1: return 4;
                case 2: return 1;
            }
            return 2;
        }

        /// <summary>
        /// Runs at most once every 2 to 4 seconds and only for an idle dolphin. The variable
        /// furthest holds the nearest other dolphin's distance, so regrouping starts only when
        /// every other dolphin is beyond socialRadius.
        /// </summary>
        private void RejoinPod()
        {
            if (!profile.dolphin || path.Count > 0 || age < nextSocial) return;
            nextSocial = age + Range(2f, 4f);
            Vector3 centre = Vector3.zero; int count = 0; float furthest = float.PositiveInfinity;
            foreach (AquaticRoamingAgent other in agents)
            {
                if (other == this || !other.profile || !other.profile.dolphin) continue;
                float distance = Planar(position, other.body.position);
                furthest = Mathf.Min(furthest, distance); centre += other.body.position; count++;
            }
            if (count > 0 && furthest > profile.socialRadius)
            {
                // The target is the average of the other dolphins' positions, jittered by up to 7
                // each way.
                centre /= count;
                centre += new Vector3(Range(-7f, 7f), 0f, Range(-7f, 7f));
                if (Select(centre, 2, "Regrouping")) { habitat = -1; Replans++; }
            }
        }

        /// <summary>
        /// While resting the agent only slows down. The first tick after rest starts the return
        /// journey. Dolphins then hand off to AdvanceDolphin, while others take one checked
        /// straight step.
        /// </summary>
        public Vector3 Advance(float dt)
        {
            Initialise();
            if (!ready) return body ? body.position : transform.position;
            age += dt;
            if (Resting)
            {
                speed = Mathf.MoveTowards(speed, 0f, profile.acceleration * dt);
                return position;
            }
            if (restUntil > 0f) { restUntil = 0f; returning = true; path.Clear(); }
            RejoinPod();

            if (profile.dolphin) return AdvanceDolphin(dt);
            if (path.Count == 0 && age >= nextDecision && !ChooseDestination()) return position;
            if (path.Count == 0) return position;
            while (waypoint < path.Count && Planar(position, path[waypoint]) < .6f) waypoint++;
            if (waypoint >= path.Count) { Arrive(); return position; }

            Vector3 toTarget = path[waypoint] - position; toTarget.y = 0f; toTarget.Normalize();
            Vector3 separation = Vector3.zero;
            foreach (AquaticRoamingAgent other in agents)
            {
                if (other == this || !other.body) continue;
                Vector3 delta = body.position - other.body.position; delta.y = 0f;
                float distance = delta.magnitude;
                if (distance > .01f && distance < profile.separationDistance)
                    separation += delta / distance * (1f - distance / profile.separationDistance);
            }
            // Separation weighs 0.9 here, more than for dolphins.
            Vector3 desired = toTarget + separation * .9f;
            // Heading turns at most turnSpeed degrees per second toward the blended direction.
            heading = Vector3.RotateTowards(heading, desired.normalized,
                profile.turnSpeed * Mathf.Deg2Rad * dt, 0f).normalized;

            float depthBeneath = navigation.waterLevel - GroundAt(position);
            // Water shallower than 0.55 uses crawl speed. Speed then scales with the squared
            // alignment to the waypoint: 60 degrees off gives 0.25, 90 or more gives zero.
            float targetSpeed = !profile.dolphin && depthBeneath < .55f ? profile.crawlSpeed :
                profile.cruiseSpeed * (.88f + .12f * Mathf.Sin(age * .17f + seed));
            float facing = Mathf.Max(0f, Vector3.Dot(heading, toTarget));
            targetSpeed *= facing * facing;
            speed = Mathf.MoveTowards(speed, targetSpeed, profile.acceleration * dt);
            // The step is capped at the distance to the waypoint, so it never overshoots it.
            Vector3 next = position + heading * Mathf.Min(speed * dt, Planar(position, path[waypoint]));
            bool clear = navigation.Segment(position, next, mask);
            // On shallow banks the next point must lie on terrain no steeper than 28 degrees.
            if (clear && !profile.dolphin && depthBeneath < .7f)
            {
                clear = float.IsFinite(GroundAt(next)) &&
                        Vector3.Angle(GroundNormal(next), Vector3.up) <= 28f;
            }
            // Non-dolphin casts start 0.23 above the body position.
            float beamHeight = body.position.y + (profile.dolphin ? 0f : .23f);
            if (clear && speed * dt > 1e-4f)
            {
                Vector3 origin = new Vector3(position.x, beamHeight, position.z), step = next - position;
                step.y = 0f;
                if (!profile.dolphin && depthBeneath < .7f)
                {
                    // Crossing the sloped bank is itself the exit path.
                    foreach (RaycastHit hit in Physics.SphereCastAll(origin, profile.obstacleRadius, step.normalized,
                        step.magnitude, ~0, QueryTriggerInteraction.Ignore))
                        if (!(hit.collider is TerrainCollider)) { clear = false; break; }
                }
                else if (Physics.SphereCast(origin, profile.obstacleRadius, step.normalized, out _, step.magnitude, ~0,
                    QueryTriggerInteraction.Ignore)) clear = false;
            }
            if (clear) { DistanceTravelled += Planar(position, next); position = next; blocked = 0f; }
            else
            {
                speed = 0f; blocked += dt;
                // Keep turning toward the current waypoint while blocked.
                heading = Vector3.RotateTowards(heading, toTarget, profile.turnSpeed * Mathf.Deg2Rad * dt, 0f);
                LongestStop = Mathf.Max(LongestStop, blocked);
                // After 4 blocked seconds the plan is dropped and a new choice is allowed after 1
                // second.
                if (blocked > 4f) { path.Clear(); Replans++; nextDecision = age + 1f; blocked = 0f; }
            }
            // Height always follows the body; only the flat position is simulated here.
            position.y = body.position.y - (profile.dolphin ? HullCentreOffset : 0f);
            return position;
        }
    }
}
