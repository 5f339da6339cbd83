/*
 * Moves a dolphin body each frame along one of three paths and adds periodic breaches,
 * wave-following height, fish hunting and splash effects. The paths are a fixed ellipse, a coastal
 * route asset, or an AquaticRoamingAgent on the same object. The profile asset holds the tuning.
 * Start caches the terrains, every catchable fish and every controller in the pod, so objects
 * spawned later are never seen. Update picks a path point, steers toward prey, works out depth and
 * the breach arc, orients the body, splashes and tries to eat; LateUpdate then flaps the fins
 * during a breach. Code that builds the component must call Configure before Start, because Start
 * disables it if any reference is missing.
 */
using AbstractOcclusion.WebGpuWater;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.Aquatic
{
    /// <summary>
    /// Shared tuning for dolphins; several controllers can point at one asset.
    /// </summary>
    [CreateAssetMenu(menuName = "DradeRa/Aquatic/Dolphin Bay Profile")]
    public sealed class DolphinBayProfile : ScriptableObject
    {
        [Tooltip("Maximum catches per dolphin during one visit; leaves fish for the player.")]
        [Range(1, 3)] public int catchesPerVisit = 2;
        /// <summary>
        /// Seconds after a successful capture before any fish may be targeted again; TryEat sets
        /// nextCatch from this.
        /// </summary>
        [Min(2f)] public float feedingCooldown = 9f;
        /// <summary>
        /// Fish farther than this from the path point are never picked, a picked fish is dropped
        /// once it leaves this distance, and the offset toward prey is clamped to it.
        /// </summary>
        [Min(1f)] public float chaseRadius = 7f;
        /// <summary>
        /// When set, the controller follows this route instead of the ellipse and turns on feeding,
        /// beach-dependent depth and ground clearance.
        /// </summary>
        public DolphinCoastalRoute coastalRoute;
        /// <summary>
        /// Semi-axes of the elliptical loop in the controller's local space; only used without a
        /// coastal route or roaming agent.
        /// </summary>
        [Min(2f)] public float radiusX = 9f;
        [Min(2f)] public float radiusZ = 7f;
        [Min(10f)] public float circuitSeconds = 25f;
        [Min(0.2f)] public float swimDepth = 0.3f;
        /// <summary>
        /// Peak height of the body above the surface during a breach; the arc starts from the
        /// current depth.
        /// </summary>
        [Min(1f)] public float breachHeight = 3.2f;
        [Min(1f)] public float breachSeconds = 3.8f;
        /// <summary>
        /// Seconds between breach starts on the ellipse; a coastal route uses its own interval
        /// instead.
        /// </summary>
        [Min(8f)] public float breachInterval = 22f;
        [Min(1f)] public float firstBreachDelay = 5f;
        [Tooltip("Seconds to absorb changes in sampled wave height without shaking the body."), Min(0.05f)] public float waterFollowSeconds = 0.45f;
        [Tooltip("Allows tight forward turns while preventing backwards translation."), Min(30f)] public float turnDegreesPerSecond = 180f;
        /// <summary>
        /// Surface height used when no water volume gives a sample; sampled heights more than 1
        /// unit away from it are also replaced by it.
        /// </summary>
        public float fallbackWaterLevel = 10.25f;
    }

    public sealed class DolphinBayController : MonoBehaviour
    {
        [SerializeField] private DolphinBayProfile profile;
        [SerializeField] private Transform swimmer;
        [SerializeField] private Animator animator;
        [SerializeField] private Transform leftFin;
        [SerializeField] private Transform rightFin;
        [SerializeField] private float phaseOffsetSeconds;
        [SerializeField] private float breachOffsetSeconds;
        float elapsed, lastHeight, nextWake, waterHeight, waterVelocity, swimPitch, swimBank;
        AquaticRoamingAgent roaming;
        /// <summary>
        /// The start value of -1000 keeps the roaming breach phase far below zero until a real
        /// breach is scheduled.
        /// </summary>
        float roamingBreachStart = -1000f, nextRoamingBreach;
        /// <summary>
        /// haveSample stays false until the first Update ends, so the first frame never counts as a
        /// crossing of the surface.
        /// </summary>
        bool wasAbove, haveSample;
        /// <summary>
        /// Fin axes are the body's forward direction expressed in each fin's local space, captured
        /// once in Start.
        /// </summary>
        Vector3 leftAxis, rightAxis, feedingOffset, previousPosition;
        Terrain[] terrains;
        RespawningCatchableFish[] fish; DolphinBayController[] pod;
        RespawningCatchableFish prey;
        float nextFishSearch, nextCatch, depth;
        public AquaticRoamingAgent Roaming { get { return roaming; } }
        int visitCatches;
        bool wasCoastal, positionReady;
        public int FishEaten { get; private set; }
        public RespawningCatchableFish LastCaughtFish { get; private set; }
        public bool IsCoastalVisit { get; private set; }
        public float RouteTime { get { return elapsed; } }
        /// <summary>
        /// Horizontal distance: the body's y is replaced by the controller's own y before measuring
        /// to the beach anchor.
        /// </summary>
        public float BeachDistance { get { return profile.coastalRoute ? Vector3.Distance(new Vector3(swimmer.position.x, transform.position.y, swimmer.position.z), transform.TransformPoint(profile.coastalRoute.beachAnchor)) : 0f; } }
        public int Exits { get; private set; }
        public int Entries { get; private set; }
        public bool Airborne { get; private set; }
        public bool SampledWater { get; private set; }
        public Transform Swimmer { get { return swimmer; } }
        public DolphinBayProfile Profile { get { return profile; } }

        /// <summary>
        /// Stores the references Start checks; must run before Start when the component is created
        /// from code.
        /// </summary>
        public void Configure(DolphinBayProfile p, Transform body, Animator a, Transform left, Transform right, float phaseOffset = 0f, float breachOffset = 0f)
        {
            profile = p; swimmer = body; animator = a; leftFin = left; rightFin = right;
            phaseOffsetSeconds = phaseOffset; breachOffsetSeconds = breachOffset;
        }

        void Start()
        {
            if (!profile || !swimmer || !animator || !leftFin || !rightFin)
            {
                Debug.LogError("Dolphin bay has missing references.", this);
                enabled = false; return;
            }
            terrains = Terrain.activeTerrains;
            fish = Object.FindObjectsByType<RespawningCatchableFish>(FindObjectsSortMode.None);
            pod = Object.FindObjectsByType<DolphinBayController>(FindObjectsSortMode.None);
            roaming = GetComponent<AquaticRoamingAgent>();
            if (roaming) roaming.PrepareDolphinDeparture();
            // A roaming dolphin keeps its placed depth, e.g. fallback 10.25 with the body at 9.5
            // gives 0.75, never less than 0.3.
            elapsed = roaming ? 0f : profile.coastalRoute ? 80f : 0f; depth = roaming ? Mathf.Max(0.3f, profile.fallbackWaterLevel - swimmer.position.y) : profile.swimDepth;
            if (roaming) nextRoamingBreach = roaming.Range(25f, 65f);
            leftAxis = leftFin.InverseTransformDirection(swimmer.forward);
            rightAxis = rightFin.InverseTransformDirection(swimmer.forward);
            // The phase offset is wrapped into the 0..1 normalized start time, so dolphins in a
            // pod do not animate in lockstep.
            animator.Play("UniRigArmature|Dolphin_Cruise", 0, Mathf.Repeat(phaseOffsetSeconds / 1.333333f, 1f));
        }

        /// <summary>
        /// Clears counters and clocks without snapping the smoothed water height, because
        /// positionReady is set true; previousPosition is reset so the next coastal heading ignores
        /// the old frame.
        /// </summary>
        public void ResetForReview()
        {
            elapsed = FishEaten = visitCatches = Entries = Exits = 0;
            haveSample = wasCoastal = false;
            positionReady = true;
            previousPosition = swimmer.position;
            nextWake = nextCatch = nextFishSearch = 0f;
            feedingOffset = Vector3.zero;
            prey = null;
            depth = roaming ? Mathf.Max(0.3f, profile.fallbackWaterLevel - swimmer.position.y) : profile.swimDepth;
            if (roaming) { roaming.ResetForReview(); nextRoamingBreach = roaming.Range(7f, 22f); roamingBreachStart = -1000f; }
        }

        /// <summary>
        /// Returns the highest terrain surface whose XZ footprint contains the point, or negative
        /// infinity if none does; callers then treat the spot as open water.
        /// </summary>
        public float GroundAt(Vector3 point)
        {
            float result = float.NegativeInfinity;
            // Falls back to the live terrain list when Start has not yet cached it.
            var source = terrains ?? Terrain.activeTerrains;
            foreach (var t in source)
            {
                if (!t)
                    continue;
                var local = point - t.transform.position;
                var size = t.terrainData.size;
                if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z)
                    continue;
                // SampleHeight is relative to the terrain's origin, so the terrain's world y is
                // added.
                result = Mathf.Max(result, t.SampleHeight(point) + t.transform.position.y);
            }

            return result;
        }

        /// <summary>
        /// Without a roaming agent, a point is valid only if it lies inside the coastal zone and
        /// the fallback water level is more than 1.7 above the ground there.
        /// </summary>
        bool SafeFeedingPoint(Vector3 point)
        {
            if (roaming) return roaming.FeedingPointSafe(point) && roaming.CanPursueFish(point);
            var local = transform.InverseTransformPoint(point); local.y = 0f;
            return profile.coastalRoute.IsCoastal(local) && profile.fallbackWaterLevel - GroundAt(point) > 1.7f;
        }

        /// <summary>
        /// Chooses prey and eases the path offset toward it; with a roaming agent it passes the
        /// target on instead.
        /// </summary>
        void UpdateFeeding(Vector3 routePoint, bool jumping)
        {
            IsCoastalVisit = roaming ? roaming.FeedingGround : profile.coastalRoute && profile.coastalRoute.IsCoastal(transform.InverseTransformPoint(routePoint));
            // Entering the coastal zone starts a new visit, so the per-visit catch limit resets.
            if (IsCoastalVisit && !wasCoastal) visitCatches = 0;
            wasCoastal = IsCoastalVisit;
            if (!IsCoastalVisit || jumping || visitCatches >= profile.catchesPerVisit || Time.time < nextCatch) prey = null;
            else if (Time.time >= nextFishSearch)
            {
                // The search runs at most every 0.5 s; between searches the previous prey is kept.
                nextFishSearch = Time.time + 0.5f; prey = null;
                var radius = profile.chaseRadius * profile.chaseRadius;
                // Keeps the nearest valid fish inside chaseRadius, because the radius shrinks to
                // each closer distance found.
                foreach (var f in fish)
                    if (f && f.isActiveAndEnabled && f.IsAvailable && SafeFeedingPoint(f.transform.position))
                    {
                        var toFish = f.transform.position - routePoint; toFish.y = 0f;
                        if (roaming)
                        {
                            var forward = swimmer.forward; forward.y = 0f;
                            // A roaming dolphin ignores fish more than about 75 degrees off its
                            // heading (cosine 0.25), so it never chases backwards.
                            if (toFish.sqrMagnitude > 0.001f && Vector3.Dot(forward.normalized, toFish.normalized) < 0.25f) continue;
                        }
                        bool taken = false;
                        foreach (var p in pod)
                            if (p != this && p.prey == f) { taken = true; break; }
                        if (taken) continue;
                        float d = (f.transform.position - routePoint).sqrMagnitude;
                        if (d < radius) { radius = d; prey = f; }
                    }
            }
            // Prey is dropped once captured elsewhere, out of reach, or, for a roaming dolphin,
            // behind it.
            if (prey && (!prey.IsAvailable || Vector3.Distance(prey.transform.position, routePoint) > profile.chaseRadius || (roaming && Vector3.Dot(Vector3.ProjectOnPlane(prey.transform.position - routePoint, Vector3.up), Vector3.ProjectOnPlane(swimmer.forward, Vector3.up)) < 0f))) prey = null;
            Vector3 target = Vector3.zero;
            if (prey)
            {
                // Backing off by the mouth offset makes the mouth, not the body centre, meet the
                // fish; 1.05 times scale matches TryEat.
                target = prey.transform.position - routePoint - swimmer.forward * (1.05f * swimmer.GetChild(0).localScale.x / 0.6f);
                target.y = 0f; target = Vector3.ClampMagnitude(target, profile.chaseRadius);
            }
            if (roaming) { roaming.SetFeedingTarget(prey ? prey.transform.position : (Vector3?)null); feedingOffset = Vector3.zero; return; }
            // The offset moves at 2.5 units per second, about 0.04 per frame at 60 fps.
            Vector3 next = Vector3.MoveTowards(feedingOffset, target, Time.deltaTime * 2.5f);
            // If the step would land on an unsafe point, the offset eases back toward the path
            // instead.
            if (!SafeFeedingPoint(routePoint + next) && next.sqrMagnitude > 0.01f) next = Vector3.MoveTowards(feedingOffset, Vector3.zero, Time.deltaTime * 2.5f);
            feedingOffset = next;
        }

        /// <summary>
        /// Captures when the mouth point is within 0.85 of the prey; if Capture returns false the
        /// prey is kept for the next frame.
        /// </summary>
        void TryEat()
        {
            if (!prey || Airborne || !prey.IsAvailable) return;
            float scale = swimmer.GetChild(0).localScale.x / 0.6f;
            Vector3 mouth = swimmer.position + swimmer.forward * (1.05f * scale) - Vector3.up * (0.12f * scale);
            if (Vector3.Distance(mouth, prey.transform.position) > 0.85f) return;
            if (prey.Capture())
            {
                LastCaughtFish = prey;
                FishEaten++;
                visitCatches++;
                nextCatch = Time.time + profile.feedingCooldown;
                Debug.Log($"DOLPHIN_FEED dolphin={name} fish={prey.name} mouthDistance={Vector3.Distance(mouth, prey.transform.position):F2} replenishesIn={prey.RespawnSeconds} catches={FishEaten}", this);
                prey = null;
            }
        }

        public Vector3 RoutePoint(float seconds)
        {
            // A roaming dolphin previews at most 6 seconds of cruise-speed travel ahead of its
            // current clock.
            if (roaming) return roaming.PreviewTravel(Mathf.Clamp(seconds - elapsed, 0f, 6f) * roaming.Profile.cruiseSpeed);
            // Ellipse example: with circuitSeconds 25, at 6.25 s the angle is half pi, giving
            // local (0, 0, radiusZ).
            if (!profile.coastalRoute) { float angle = (seconds + phaseOffsetSeconds) / profile.circuitSeconds * Mathf.PI * 2f; return transform.TransformPoint(new Vector3(Mathf.Cos(angle) * profile.radiusX, 0f, Mathf.Sin(angle) * profile.radiusZ)); }
            return transform.TransformPoint(profile.coastalRoute.Evaluate(seconds + phaseOffsetSeconds * 2f));
        }

        void Update()
        {
            if (!profile || !swimmer) return;
            elapsed += Time.deltaTime;
            if (roaming)
            {
                // True for the whole scheduled breach window; the travel flag below covers only
                // its first half unless already airborne.
                bool predictedBreachNow = elapsed - roamingBreachStart >= 0f && elapsed - roamingBreachStart <= profile.breachSeconds;
                roaming.SetBreachTravel(Airborne || (predictedBreachNow && elapsed - roamingBreachStart < profile.breachSeconds * 0.5f));
                // Roaming feeding uses the body's current position before the agent advances.
                UpdateFeeding(swimmer.position, predictedBreachNow);
            }
            Vector3 point = roaming ? roaming.Advance(Time.deltaTime) : RoutePoint(elapsed);
            var volume = WaterVolume.BodyContaining(new Vector3(point.x, profile.fallbackWaterLevel, point.z));
            float waterLevel = profile.fallbackWaterLevel;
            SampledWater = volume && volume.TryGetAnalyticWaterline(point.x, point.z, out waterLevel);
            if (!SampledWater) waterLevel = profile.fallbackWaterLevel;
            if (Mathf.Abs(waterLevel - profile.fallbackWaterLevel) > 1f) waterLevel = profile.fallbackWaterLevel;
            // On the first frame the smoothed height snaps to the sample instead of rising from
            // zero.
            if (!positionReady) { waterHeight = waterLevel; waterVelocity = 0f; }
            waterHeight = Mathf.SmoothDamp(waterHeight, waterLevel, ref waterVelocity, profile.waterFollowSeconds, Mathf.Infinity, Time.deltaTime);
            waterLevel = waterHeight;
            float breachClock = elapsed - profile.firstBreachDelay - breachOffsetSeconds;
            // breach runs from 0 to 1 during a jump, above 1 between jumps, and is -1 before the
            // first. Example: delay 5, interval 22, duration 3.8 at 28 s gives clock 23, remainder
            // 1, breach 0.26.
            float breach = breachClock < 0f ? -1f : Mathf.Repeat(breachClock, profile.breachInterval) / profile.breachSeconds;
            if (profile.coastalRoute)
            {
                breachClock = elapsed - profile.firstBreachDelay - breachOffsetSeconds;
                breach = breachClock < 0f ? -1f : Mathf.Repeat(breachClock, profile.coastalRoute.breachInterval) / profile.breachSeconds;
            }
            if (roaming)
            {
                if (elapsed >= nextRoamingBreach)
                {
                    // A failed CanBreach check retries after 10 s instead of waiting a full
                    // interval.
                    if (roaming.CanBreach(profile.breachSeconds, profile.breachHeight)) { roamingBreachStart = elapsed; nextRoamingBreach = elapsed + roaming.Range(50f, 95f); }
                    else nextRoamingBreach = elapsed + 10f;
                }
                breach = (elapsed - roamingBreachStart) / profile.breachSeconds;
            }
            bool jumping = breach >= 0f && breach <= 1f;
            if (profile.coastalRoute && !roaming) UpdateFeeding(point, jumping);
            point += feedingOffset;
            float desiredDepth = profile.swimDepth;
            if (profile.coastalRoute)
            {
                // 0 within 24 units of the beach anchor and 1 beyond 48, smoothly between; 36
                // units gives 0.5.
                float awayFromBeach = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(24f, 48f, Vector3.Distance(point, transform.TransformPoint(profile.coastalRoute.beachAnchor))));
                desiredDepth = roaming ? roaming.DesiredDepth : Mathf.Lerp(profile.swimDepth, profile.coastalRoute.offshoreDepth + Mathf.Sin(elapsed * 0.11f) * 0.6f, awayFromBeach);
                // While chasing, the depth tracks the fish's height minus 0.12, but never
                // shallower than swimDepth.
                if (prey) desiredDepth = Mathf.Max(profile.swimDepth, waterLevel - prey.transform.position.y - 0.12f);
                float support = roaming ? roaming.SwimSupportAt(point) : GroundAt(point);
                // Support is the highest ground under the current point and the path points 1 to 6
                // seconds ahead, so the dolphin rises before reaching shallows.
                for (int i = 1; i <= 6; i++) support = Mathf.Max(support, roaming ? roaming.SwimSupportAt(RoutePoint(elapsed + i)) : GroundAt(RoutePoint(elapsed + i)));
                // Keeps 1.1 units above that support unless this would be shallower than
                // swimDepth.
                desiredDepth = Mathf.Min(desiredDepth, Mathf.Max(profile.swimDepth, waterLevel - support - 1.1f));
            }
            float approachRootHeight = roaming ? roaming.ApproachingSwimRootHeight(point) : float.NegativeInfinity;
            if (roaming && float.IsFinite(approachRootHeight)) desiredDepth = Mathf.Min(desiredDepth, Mathf.Max(0.3f, waterLevel - approachRootHeight));
            float previousDepth = depth;
            // Depth changes by at most 0.8 units per second.
            depth = Mathf.MoveTowards(depth, desiredDepth, Time.deltaTime * 0.8f);
            // A sine-squared arc peaks at breach 0.5; with height 3.2 and depth 0.3 the root rises
            // 3.5, ending 3.2 above the surface.
            float airHeight = jumping ? (profile.breachHeight + depth) * Mathf.Pow(Mathf.Sin(Mathf.PI * breach), 2f) : 0f;
            // The time derivative of that arc, used to pitch the nose up on exit and down on
            // entry.
            float pitchVelocity = jumping
                ? (profile.breachHeight + depth) * Mathf.PI / profile.breachSeconds * Mathf.Sin(2f * Mathf.PI * breach)
                : 0f;
            point.y = waterLevel - depth + airHeight;
            // Final clearance above ground, even when swimDepth overruled the support cap.
            if (profile.coastalRoute) point.y = Mathf.Max(point.y, roaming ? roaming.MinimumSwimRootHeight(point) : GroundAt(point) + 1.1f);
            if (roaming) point.y = Mathf.Max(point.y, approachRootHeight);
            Quaternion target;
            if (roaming)
            {
                // Pitch comes from vertical speed over forward speed; the 0.65 floor keeps a slow
                // dolphin from pointing steeply.
                float pitch = Mathf.Atan2(pitchVelocity - (depth - previousDepth) / Mathf.Max(Time.deltaTime, 0.0001f), Mathf.Max(roaming.SwimSpeed, 0.65f)) * Mathf.Rad2Deg;
                pitch = Mathf.Clamp(pitch, jumping ? -55f : -18f, jumping ? 55f : 18f);
                var nextHeading = Quaternion.LookRotation(roaming.Heading, Vector3.up);
                // A steep dive below the surface is limited to 18 degrees if the tilted pose would
                // need the root raised.
                if (point.y <= waterLevel && pitch < -18f && roaming.MinimumSwimRootHeight(point, nextHeading * Quaternion.Euler(-pitch, 0f, swimBank)) > point.y + 0.05f) pitch = -18f;
                // Turns faster (65 degrees per second) when breaching or recovering from a steep
                // angle, otherwise 22.
                swimPitch = Mathf.MoveTowards(swimPitch, pitch, Time.deltaTime * (jumping || Mathf.Abs(swimPitch) > 18f ? 65f : 22f));
                float swimLean = jumping ? 0f : Mathf.Clamp(-roaming.SwimYawRate * 0.3f, -18f, 18f);
                swimBank = Mathf.MoveTowards(swimBank, swimLean, Time.deltaTime * 28f);
                target = Quaternion.LookRotation(roaming.Heading, Vector3.up) * Quaternion.Euler(-swimPitch, 0f, swimBank);
            }
            else
            {
                // Central difference over 0.04 s of path time; its vertical part uses the arc
                // speed over the same span.
                Vector3 tangent = RoutePoint(elapsed + 0.02f) - RoutePoint(elapsed - 0.02f); tangent.y = pitchVelocity * 0.04f;
                if (positionReady && profile.coastalRoute)
                {
                    // On a coastal route the heading uses the real frame displacement, which
                    // includes the feeding offset and depth changes.
                    tangent = point - previousPosition; tangent.y = (pitchVelocity - (depth - previousDepth) / Mathf.Max(Time.deltaTime, 0.0001f)) * Time.deltaTime;
                }
                // A near-zero tangent would make LookRotation fail, so the current forward is
                // kept.
                if (tangent.sqrMagnitude < 0.000001f) tangent = swimmer.forward;
                // Limited to turnDegreesPerSecond so the body turns toward its motion rather than
                // flipping.
                target = Quaternion.RotateTowards(swimmer.rotation, Quaternion.LookRotation(tangent, Vector3.up), Time.deltaTime * profile.turnDegreesPerSecond);
            }
            if (roaming) point.y = Mathf.Max(point.y, roaming.MinimumSwimRootHeight(point, target));
            swimmer.SetPositionAndRotation(point, target);
            previousPosition = point;
            positionReady = true;
            Airborne = point.y > waterLevel;
            // A change in the above-surface state since the last frame means a crossing: exits get
            // lighter ripples and splashes than entries.
            if (haveSample && Airborne != wasAbove)
            {
                Vector3 impact = point; impact.y = waterLevel;
                WaterVolume.TrySpawnRippleAt(impact, Airborne ? 0.55f : 0.85f, Airborne ? 0.045f : 0.07f);
                WaterVolume.TryEmitSplashAt(impact, Airborne ? 0.6f : 1f, Airborne ? 0.5f : 0.8f);
                if (Airborne) Exits++; else Entries++;
                Debug.Log($"DOLPHIN_BREACH {(Airborne ? "exit" : "entry")} position={point} sampledWater={SampledWater}");
            }
            // A shallow submerged body leaves a small wake ripple at most every 0.65 s.
            if (!Airborne && waterLevel - point.y < 0.7f && Time.time >= nextWake)
            {
                nextWake = Time.time + 0.65f;
                WaterVolume.TrySpawnRippleAt(new Vector3(point.x, waterLevel, point.z), 0.22f, 0.008f);
            }
            wasAbove = Airborne; haveSample = true;
            // lastHeight is 0 outside a breach, which also stops the fin flaps.
            lastHeight = jumping ? Mathf.Sin(Mathf.PI * breach) : 0f;
            TryEat();
            // The animation slows toward the top of a breach; a roaming dolphin scales speed with
            // its swim speed, and chasing speeds it up.
            animator.speed = jumping ? Mathf.Lerp(1.25f, 0.3f, lastHeight) : roaming ? Mathf.Lerp(0.45f, prey ? 1.2f : 1f, Mathf.Clamp01(roaming.SwimSpeed / roaming.Profile.cruiseSpeed)) : prey ? 1.2f : 0.85f;
        }

        /// <summary>
        /// Runs after animation, so the flap adds to the animated fin pose: up to 18 degrees at the
        /// peak, mirrored for the two fins.
        /// </summary>
        void LateUpdate()
        {
            if (!leftFin || !rightFin || lastHeight <= 0f) return;
            leftFin.localRotation *= Quaternion.AngleAxis(18f * lastHeight, leftAxis);
            rightFin.localRotation *= Quaternion.AngleAxis(-18f * lastHeight, rightAxis);
        }
    }
}
