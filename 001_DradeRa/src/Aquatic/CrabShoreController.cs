/*
 * Runs a shore creature that walks sideways between authored stops, idles and forages at each
 * stop, and flees from nearby dragons or dragonettes before retracing its escape path.
 * CrabDragonAwareness keeps one shared, periodically refreshed list of dragon transforms, and each
 * CrabShoreController queries it every 0.2 seconds. Each controller takes its tuning from a
 * CrabShoreProfile, and its references must be set by serialization or Configure before Start
 * runs, or Start disables it. Escape and return moves go through SampleGround and IsSafePoint.
 * CrabShoreReview swaps in its own camera, moves the player dragon next to the first crab by name,
 * captures screenshots and writes a pass or fail line before quitting.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Aquatic
{
    /// <summary>
    /// Shared by all crabs so the scene-wide object search runs at most once per refresh window,
    /// not once per crab.
    /// </summary>
    public static class CrabDragonAwareness
    {
        /// <summary>
        /// Holds WowDragonController transforms first, then DragonetteIdentity transforms that are
        /// not already listed, so an object carrying both components appears once.
        /// </summary>
        static readonly List<Transform> dragons = new();
        /// <summary>
        /// Time.time at which the cached list goes stale.
        /// </summary>
        static float nextRefresh;
        /// <summary>
        /// Returns the closest dragon whose horizontal distance is strictly below radius and whose
        /// height differs from point by no more than heightTolerance, or null if none qualifies.
        /// </summary>
        public static Transform Nearest(Vector3 point, float radius, float heightTolerance)
        {
            // The list is rebuilt every 2 seconds, and also whenever it is empty, so a scene with
            // no dragons searches again on every call.
            if (Time.time >= nextRefresh || dragons.Count == 0) { nextRefresh = Time.time + 2; dragons.Clear(); foreach (var d in Object.FindObjectsByType<WowDragonController>(FindObjectsSortMode.None)) dragons.Add(d.transform); foreach (var d in Object.FindObjectsByType<DragonetteIdentity>(FindObjectsSortMode.None)) if (!dragons.Contains(d.transform)) dragons.Add(d.transform); }
            // The comparison uses squared distances, so with radius 4 the starting bound is 16 and
            // a dragon exactly 4 units away is excluded.
            Transform nearest = null; float best = radius * radius;
            foreach (var dragon in dragons)
            {
                // Destroyed or inactive cached entries are skipped rather than removed, because
                // the next refresh replaces the whole list.
                if (!dragon || !dragon.gameObject.activeInHierarchy || Mathf.Abs(dragon.position.y - point.y) > heightTolerance) continue;
                // Height is dropped here because the vertical check above already handled it.
                Vector3 delta = dragon.position - point; delta.y = 0; if (delta.sqrMagnitude < best) { best = delta.sqrMagnitude; nearest = dragon; }
            }
            return nearest;
        }
    }
    /// <summary>
    /// Each frame it runs a state machine: Idle, then Foraging, then Turning toward the next stop,
    /// then Scuttling back to Idle. Fleeing and Returning can interrupt it.
    /// </summary>
    public sealed class CrabShoreController : MonoBehaviour
    {
        public enum Activity { Idle, Foraging, Turning, Scuttling, Fleeing, Returning }
        [SerializeField] CrabShoreProfile profile; [SerializeField] Transform swimmer; [SerializeField] Animator animator;
        /// <summary>
        /// Breadcrumbs of positions the crab fled from. Returning walks them back in reverse, and
        /// new escape plans stop once 16 are stored.
        /// </summary>
        private readonly List<Vector3> escapeTrail = new(16);
        [SerializeField] Vector3 havenCenter;
        [SerializeField] float initialPause;
        readonly Collider[] obstacles = new Collider[32];
        [SerializeField] MeshCollider islandGround; Terrain[] terrains; Vector3 escapeTarget; Transform threat; float nextThreatCheck, quietTime, nextEscapePlan; int stop; float timer;

        /// <summary>Bind the crab to the baked shore walking support (an authored terrain, or a procedural island). The crab is folded with the island colony, so the island world anchor is the haven when it is present.</summary>
        public void ConfigureIslandGround(MeshCollider ground) => islandGround = ground;
        public int Escapes { get; private set; }
        public int Returns { get; private set; }
        /// <summary>
        /// With island ground the controller's own position is the haven, so the serialized
        /// havenCenter is ignored.
        /// </summary>
        public Vector3 HavenCenter => islandGround ? transform.position : havenCenter;
        /// <summary>
        /// The delay only has an effect if this is called before Start, which turns it into a
        /// negative timer.
        /// </summary>
        public void SetHavenCenter(Vector3 center, float delay = 0f) { havenCenter = center; initialPause = delay; }

        public void Configure(CrabShoreProfile settings, Transform body, Animator animation)
        { profile = settings; swimmer = body; animator = animation; }

        void Start()
        {
            if (!profile || !swimmer || !animator || profile.stops == null || profile.stops.Length < 2)
            { Debug.LogError("Crab shore has missing references or route stops.", this); enabled = false; return; }
            terrains = Terrain.activeTerrains;
            // Overwrites any value given through SetHavenCenter, matching HavenCenter.
            if (islandGround) havenCenter = transform.position;
            ResetForReview();
            // ResetForReview has just zeroed the timer through SetActivity. Starting it negative
            // lengthens the first Idle: idleSeconds 2 with a 1.5 second pause gives 3.5 seconds
            // before the first forage.
            timer = -initialPause;
        }

        /// <summary>
        /// Gives the ground height and world normal under point's XZ. It returns false when no
        /// island mesh or terrain covers that spot, and then height stays negative infinity.
        /// </summary>
        public bool SampleGround(Vector3 point, out float height, out Vector3 normal)
        {
            height = float.NegativeInfinity; normal = Vector3.up;
            if (islandGround)
            {
                var bounds = islandGround.bounds;
                // Casting from 1 unit above the mesh bounds over size.y + 2 covers the whole
                // vertical extent of the island, whatever point.y is.
                if (!islandGround.Raycast(new Ray(new Vector3(point.x, bounds.max.y + 1f, point.z), Vector3.down), out var hit, bounds.size.y + 2f)) return false;
                height = hit.point.y; normal = hit.normal; return true;
            }
            // Where terrains overlap, the highest surface wins, along with that terrain's normal.
            // GetInterpolatedNormal takes 0 to 1 coordinates, hence the division by size.
            foreach (var terrain in terrains ?? Terrain.activeTerrains)
            {
                if (!terrain) continue;
                Vector3 local = point - terrain.transform.position, size = terrain.terrainData.size;
                if (local.x < 0 || local.z < 0 || local.x > size.x || local.z > size.z) continue;
                float candidate = terrain.SampleHeight(point) + terrain.transform.position.y;
                if (candidate > height) { height = candidate; normal = terrain.transform.TransformDirection(terrain.terrainData.GetInterpolatedNormal(local.x / size.x, local.z / size.z)); }
            }
            return float.IsFinite(height);
        }

        /// <summary>
        /// Stops are XZ offsets in the controller's local space. Stop (-1.2, 0) becomes
        /// TransformPoint(-1.2, 0, 0), and its height comes from the ground later.
        /// </summary>
        Vector3 StopPoint(int index)
        { var point = profile.stops[index]; return transform.TransformPoint(new Vector3(point.x, 0, point.y)); }

        /// <summary>
        /// Clears counters, the escape trail and the threat timers, then places the crab at stop 0.
        /// If no ground is found there, the crab keeps its current pose.
        /// </summary>
        public void ResetForReview()
        {
            stop = 0; Escapes = Returns = Forages = CompletedScuttles = 0; DistanceTravelled = 0; escapeTrail.Clear(); threat = null; nextThreatCheck = nextEscapePlan = quietTime = 0;
            // The crab faces the controller's forward flattened onto the ground plane, so it sits
            // flush on a slope.
            Vector3 start = StopPoint(0); if (SampleGround(start, out float height, out Vector3 normal)) { start.y = height + profile.groundClearance; swimmer.SetPositionAndRotation(start, Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, normal), normal)); }
            SetActivity(Activity.Idle);
        }

        void SetActivity(Activity next)
        {
            CurrentActivity = next; timer = 0;
            string clip = next == Activity.Foraging ? "Crab_Forage" : next == Activity.Idle ? "Crab_Idle" : "Crab_Scuttle";
            animator.CrossFadeInFixedTime("UniRigArmature|" + clip, .12f);
            // Movement states scale playback by speed over 1.8 times the first child's X scale. A
            // speed of 0.234 at scale 1 gives about 0.13, and fleeing at 0.8 gives about 0.44.
            animator.speed = next == Activity.Fleeing ? profile.fleeSpeed / (1.8f * swimmer.GetChild(0).localScale.x) : next is Activity.Scuttling or Activity.Returning ? profile.speed / (1.8f * swimmer.GetChild(0).localScale.x) : next == Activity.Turning ? .5f : 1f;
            Debug.Log($"CRAB_ACTIVITY state={next} position={swimmer.position}", this);
        }

        public Activity CurrentActivity { get; private set; }
        public int Forages { get; private set; }
        public int CompletedScuttles { get; private set; }
        public float DistanceTravelled { get; private set; }
        public Transform Visual => swimmer;
        public Animator Animator => animator;
        public CrabShoreProfile Profile => profile;

        /// <summary>
        /// Escape moves accept a point only if it is inside both radii, on dry ground that is not
        /// too steep, and free of foreign colliders.
        /// </summary>
        public bool IsSafePoint(Vector3 point)
        {
            Vector3 home = point - transform.position; home.y = 0; Vector3 central = point - HavenCenter; central.y = 0;
            // The 0.5 margin keeps points just inside the haven edge.
            if (home.magnitude > profile.homeRadius || central.magnitude > profile.havenRadius - .5f) return false;
            // Ground height must lie between minimumDryHeight and 12.5, so with the default 10.6
            // the band is under two units tall.
            if (!SampleGround(point, out float groundHeight, out Vector3 normal) || groundHeight < profile.minimumDryHeight || groundHeight > 12.5f || Vector3.Angle(normal, Vector3.up) > profile.maximumSlope) return false;
            // The probe is a 0.4 radius sphere centered 0.45 above the ground, roughly the crab's
            // body volume.
            int count = Physics.OverlapSphereNonAlloc(new Vector3(point.x, groundHeight + .45f, point.z), .4f, obstacles, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so it is treated as blocked.
            if (count == obstacles.Length) return false;
            // Ground, the crab's own children and dragons are ignored, so a nearby dragon never
            // blocks its own escape route. Any other collider rejects the point.
            for (int i = 0; i < count; i++) { var collider = obstacles[i]; if (collider is TerrainCollider || collider == islandGround || collider.transform.IsChildOf(transform) || collider.GetComponentInParent<WowDragonController>() || collider.GetComponentInParent<DragonetteIdentity>()) continue; return false; }
            return true;
        }

        static float PlanarDistance(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
        /// <summary>
        /// Checks points every 0.2 units or less, excluding the start. A 1 unit segment tests 0.2,
        /// 0.4 and so on up to 1.0, and a zero-length segment passes with no checks.
        /// </summary>
        bool SafeSegment(Vector3 from, Vector3 to) { int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / .2f); for (int i = 1; i <= steps; i++) if (!IsSafePoint(Vector3.Lerp(from, to, (float)i / steps))) return false; return true; }

        /// <summary>
        /// One flee step per frame: it either hands over to Returning, replans a target away from
        /// the threat, or keeps moving to the current target.
        /// </summary>
        void UpdateEscape()
        {
            // Quiet time counts only while no dragon is inside settleDistance and resets whenever
            // one is.
            quietTime = threat ? 0 : quietTime + Time.deltaTime;
            if (!threat && quietTime >= profile.quietSeconds) { SetActivity(Activity.Returning); return; }
            // Replanning happens at most every 0.5 seconds, and only once the target is reached or
            // lies on the threat's side of the crab, shown by a negative dot product.
            if (threat && Time.time >= nextEscapePlan && (PlanarDistance(swimmer.position, escapeTarget) < .15f || Vector3.Dot(escapeTarget - swimmer.position, swimmer.position - threat.position) < 0))
            {
                nextEscapePlan = Time.time + .5f;
                // Falls back to the controller's right when the dragon is almost directly
                // overhead, so Normalize does not act on a zero vector.
                Vector3 away = swimmer.position - threat.position; away.y = 0; if (away.sqrMagnitude < .001f) away = transform.right;
                away.Normalize(); float best = 0; Vector3 chosen = swimmer.position;
                // With 16 breadcrumbs no new plan is made, so best stays 0 and the target is
                // unchanged.
                if (escapeTrail.Count < 16) for (int side = 0; side < 11; side++)
                {
                    // Integer division fans the bearings out as 0, +25, -25, +50, -50 and so on up
                    // to ±125 degrees from straight away.
                    float bearing = side == 0 ? 0 : (side + 1) / 2 * 25 * (side % 2 == 0 ? -1 : 1);
                    Vector3 direction = Quaternion.AngleAxis(bearing, Vector3.up) * away;
                    // Tries the farthest step first, then shortens by 0.5: with fleeStep 2.5 it
                    // tests 2.5, 2, 1.5, 1 and 0.5.
                    for (float distance = profile.fleeStep; distance >= .5f; distance -= .5f)
                    {
                        Vector3 candidate = swimmer.position + direction * distance;
                        float gain = Vector3.Distance(candidate, threat.position) - Vector3.Distance(swimmer.position, threat.position);
                        // A candidate must beat the best gain from earlier bearings, so a later
                        // bearing replaces the choice only if it moves the crab farther from the
                        // threat.
                        if (gain > best && SafeSegment(swimmer.position, candidate)) { best = gain; chosen = candidate; break; }
                    }
                }
                // The current position is pushed only when a real plan exists, so every breadcrumb
                // matches one escape leg.
                if (best > .05f) { escapeTrail.Add(swimmer.position); escapeTarget = chosen; }
            }
            // The high turn rate lets the crab swing round quickly before MoveSafely's 20 degree
            // heading check allows movement.
            if (PlanarDistance(swimmer.position, escapeTarget) > .04f) MoveSafely(escapeTarget, profile.fleeSpeed, 300);
        }

        /// <summary>
        /// Steps back through the breadcrumbs from newest to oldest. When none remain, it counts a
        /// return and goes Idle with the route stop unchanged.
        /// </summary>
        void UpdateReturn()
        {
            if (escapeTrail.Count == 0) { Returns++; SetActivity(Activity.Idle); return; }
            // Reaching a waypoint only pops it, so movement toward the next one starts the
            // following frame.
            Vector3 waypoint = escapeTrail[escapeTrail.Count - 1]; if (PlanarDistance(swimmer.position, waypoint) < .04f) { escapeTrail.RemoveAt(escapeTrail.Count - 1); return; }
            MoveSafely(waypoint, profile.speed, profile.turnDegreesPerSecond * 2);
        }

        /// <summary>
        /// Turns the crab toward target and advances it only after every sampled point on the step
        /// passes IsSafePoint.
        /// </summary>
        void MoveSafely(Vector3 target, float speed, float turning)
        {
            Vector3 delta = target - swimmer.position; delta.y = 0; if (delta.sqrMagnitude < .0001f || !SampleGround(swimmer.position, out float startHeight, out Vector3 startNormal)) return;
            // With this rotation the body's -right axis points along delta, so the crab walks
            // sideways.
            var wanted = Quaternion.LookRotation(Vector3.Cross(-delta.normalized, startNormal), startNormal);
            swimmer.rotation = Quaternion.RotateTowards(swimmer.rotation, wanted, turning * Time.deltaTime);
            // No translation while the heading is more than 20 degrees off, so the crab pivots in
            // place first.
            if (Vector3.Angle(Vector3.ProjectOnPlane(-swimmer.right, Vector3.up), delta) > 20) return;
            Vector3 candidate = Vector3.MoveTowards(swimmer.position, new Vector3(target.x, swimmer.position.y, target.z), speed * Time.deltaTime);
            // A blocked step sets escapeTarget to the current position, so the next escape check
            // treats it as reached and replans.
            if (!SafeSegment(swimmer.position, candidate)) { escapeTarget = swimmer.position; return; }
            // SafeSegment has already confirmed ground at candidate, so the ignored return value
            // does not leave the height unset.
            SampleGround(candidate, out float groundHeight, out Vector3 normal); candidate.y = groundHeight + profile.groundClearance;
            DistanceTravelled += Vector3.Distance(swimmer.position, candidate); swimmer.position = candidate;
        }

        /// <summary>
        /// Threat checks run on their own 0.2 second clock ahead of the state dispatch, so any
        /// state can switch to Fleeing.
        /// </summary>
        void Update()
        {
            timer += Time.deltaTime;
            if (Time.time >= nextThreatCheck)
            {
                nextThreatCheck = Time.time + .2f;
                bool fleeing = CurrentActivity == Activity.Fleeing;
                // Fleeing uses the larger settleDistance, 6 against an alert distance of 4 by
                // default. A dragon between the two keeps the crab fleeing without starting a new
                // escape.
                threat = CrabDragonAwareness.Nearest(swimmer.position, fleeing ? profile.settleDistance : profile.alertDistance, profile.dragonHeightTolerance);
                // An escape that interrupts a return keeps the remaining breadcrumbs, so the later
                // return retraces both paths. Setting escapeTarget to the current position forces
                // an immediate plan.
                if (threat && CurrentActivity != Activity.Fleeing) { if (CurrentActivity != Activity.Returning) escapeTrail.Clear(); escapeTarget = swimmer.position; nextEscapePlan = 0; quietTime = 0; Escapes++; SetActivity(Activity.Fleeing); }
            }
            if (CurrentActivity == Activity.Fleeing) { UpdateEscape(); return; }
            if (CurrentActivity == Activity.Returning) { UpdateReturn(); return; }
            if (CurrentActivity == Activity.Idle) { if (timer >= profile.idleSeconds) { Forages++; SetActivity(Activity.Foraging); } return; }
            // The next stop is picked when foraging ends, wrapping to stop 0 after the last.
            if (CurrentActivity == Activity.Foraging) { if (timer >= profile.forageSeconds) { stop = (stop + 1) % profile.stops.Length; SetActivity(Activity.Turning); } return; }

            Vector3 target = StopPoint(stop);
            Vector3 delta = target - swimmer.position; delta.y = 0;
            if (!SampleGround(swimmer.position, out float height, out Vector3 startNormal)) { Debug.LogError("Crab lost its authored shore terrain.", this); enabled = false; return; }
            // A zero delta normalizes to zero, and the square-magnitude guard then skips the
            // rotation instead of building a LookRotation from a zero vector.
            var direction = Vector3.Cross(-delta.normalized, startNormal);
            if (direction.sqrMagnitude > .0001f) swimmer.rotation = Quaternion.RotateTowards(swimmer.rotation, Quaternion.LookRotation(direction, startNormal), profile.turnDegreesPerSecond * Time.deltaTime);

            if (CurrentActivity == Activity.Turning)
            {
                // Scuttling starts only once the sideways heading is within 2 degrees of the stop.
                if (Vector3.Angle(Vector3.ProjectOnPlane(-swimmer.right, Vector3.up), delta) < 2) SetActivity(Activity.Scuttling);
                return;
            }

            Vector3 before = swimmer.position;
            // Scuttling skips IsSafePoint and only follows the ground height, since authored stops
            // are assumed walkable.
            Vector3 next = Vector3.MoveTowards(before, new Vector3(target.x, before.y, target.z), profile.speed * Time.deltaTime);
            if (SampleGround(next, out height, out Vector3 normal)) next.y = height + profile.groundClearance;
            swimmer.position = next;
            DistanceTravelled += Vector3.Distance(before, next);
            // Arrival uses the delta from before this move, so it registers the frame after the
            // crab comes within 0.015 of the stop.
            if (delta.magnitude < .015f) { CompletedScuttles++; SetActivity(Activity.Idle); }
        }
    }

    [CreateAssetMenu(menuName = "DradeRa/Aquatic/Crab Shore Profile")]
    public sealed class CrabShoreProfile : ScriptableObject
    {
        /// <summary>
        /// Default route of four local XZ offsets. Start rejects profiles with fewer than two
        /// stops.
        /// </summary>
        public Vector2[] stops = { new(-1.2f, 0), new(.9f, .4f), new(1.2f, -.3f), new(-.5f, -.4f) };
        [Min(.05f)] public float speed = .234f; [Min(.5f)] public float idleSeconds = 2; [Min(1)] public float forageSeconds = 3; [Min(15)] public float turnDegreesPerSecond = 65; [Min(0)] public float groundClearance = .012f;
        /// <summary>
        /// The Min and Range attributes limit inspector entries. With the defaults the crab alerts
        /// at 4 units and settles at 6, and fleeStep 2.5 gives five candidate distances per
        /// bearing.
        /// </summary>
        [Header("Dragon avoidance")][Min(1)] public float alertDistance = 4; [Min(2)] public float settleDistance = 6;[Min(.2f)] public float fleeSpeed = .8f;[Min(1)] public float fleeStep = 2.5f; [Min(2)] public float homeRadius = 8; [Min(1)] public float quietSeconds = 3, dragonHeightTolerance = 3;[Min(0)] public float minimumDryHeight = 10.6f;[Range(1, 30)] public float maximumSlope = 15;[Range(10, 75)] public float havenRadius = 75;
    }

    /// <summary>
    /// The high execution order runs LateUpdate after most other scripts, so the camera follows
    /// positions already moved that frame.
    /// </summary>
    [DefaultExecutionOrder(32001)] public sealed class CrabShoreReview : MonoBehaviour
    {
        CrabShoreController crab; CrabShoreController[] colony; bool overview; Camera original, review; bool interactive;
        public static IEnumerator Capture(bool interactive)
        {
            var crab = Object.FindFirstObjectByType<CrabShoreController>(); if (!crab) throw new System.InvalidOperationException("Crab missing from shipping beach.");
            // The crab found first is replaced by the first colony member sorted by name, so the
            // watched crab does not depend on search order.
            var owner = new GameObject("Crab Shore Review").AddComponent<CrabShoreReview>(); owner.crab = crab; owner.colony = Object.FindObjectsByType<CrabShoreController>(FindObjectsSortMode.None).OrderBy(c => c.name).ToArray(); crab = owner.colony[0]; owner.crab = crab; owner.interactive = interactive; owner.original = Camera.main;
            // The review camera copies the original and takes over the MainCamera tag, and the
            // original is disabled until OnDestroy restores it.
            owner.review = owner.gameObject.AddComponent<Camera>(); owner.review.CopyFrom(owner.original); owner.review.GetUniversalAdditionalCameraData().renderPostProcessing = owner.original.GetUniversalAdditionalCameraData().renderPostProcessing; owner.original.tag = "Untagged"; owner.original.enabled = false; owner.review.tag = "MainCamera"; owner.review.fieldOfView = 42; owner.review.nearClipPlane = .03f;
            Object.FindFirstObjectByType<FantasyDayNightController>()?.SetTimeOfDay(11);
            // Resetting all crabs puts each one at its stop 0 with zeroed counters before
            // observation starts.
            foreach (var c in owner.colony) c.ResetForReview();
            // Interactive mode ends the coroutine but keeps the object, so LateUpdate keeps
            // driving the camera until Escape destroys it.
            if (interactive) { Debug.Log("CRAB_INTERACTIVE_REVIEW ready=True escapeReturnsToGame=True"); yield break; }
            // The output folder comes from the argument after -crabReview, or else a CrabReview
            // folder under persistentDataPath.
            string[] args = System.Environment.GetCommandLineArgs(); int index = System.Array.IndexOf(args, "-crabReview"); string path = index >= 0 && index + 1 < args.Length ? args[index + 1] : System.IO.Path.Combine(Application.persistentDataPath, "CrabReview"); System.IO.Directory.CreateDirectory(path);
            var player = Object.FindFirstObjectByType<WowDragonController>(); Vector3 saved = player.transform.position; bool enabled = player.enabled; player.enabled = false;
            // 2.8 units behind the crab, inside the default alert distance of 4, so the visit
            // should trigger an escape.
            Vector3 approach = crab.Visual.position - crab.transform.forward * 2.8f;
            float start = Time.time, end = start + 70;
            int frame = 0; bool scuttle = false, forage = false, idle = false;
            while (Time.time < end)
            {
                float t = Time.time - start;
                // The player stands near the crab from 18 to 26 seconds, which leaves about 29
                // seconds to settle and return before overview at 55. SyncTransforms updates
                // physics so the teleport shows up in collider queries.
                player.transform.position = t >= 18 && t < 26 ? approach : saved; Physics.SyncTransforms(); owner.overview = t >= 55;
                yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(path, $"{frame++:D4}.png"));
                // States are sampled once per loop, about every 0.12 seconds plus a frame, so a
                // briefer state can go unseen.
                scuttle |= crab.CurrentActivity == CrabShoreController.Activity.Scuttling; forage |= crab.CurrentActivity == CrabShoreController.Activity.Foraging; idle |= crab.CurrentActivity == CrabShoreController.Activity.Idle; yield return new WaitForSecondsRealtime(.12f);
            }
            player.transform.position = saved; player.enabled = enabled;
            // Requires exactly five crabs, each within 75 units horizontally of its haven.
            bool all = owner.colony.Length == 5 && owner.colony.All(c => Vector3.ProjectOnPlane(c.Visual.position - c.HavenCenter, Vector3.up).magnitude < 75);
            bool pass = all && crab.Escapes > 0 && crab.Returns > 0 && scuttle && forage && idle && crab.CompletedScuttles >= 2 && crab.DistanceTravelled > 2.5f;
            string result = $"CRAB_STANDALONE_REVIEW pass={pass} count={owner.colony.Length} escapes={crab.Escapes} returns={crab.Returns} frames={frame} scuttles={crab.CompletedScuttles} forages={crab.Forages} distance={crab.DistanceTravelled:F2} idle={idle} scuttle={scuttle} forage={forage}";
            System.IO.File.WriteAllText(System.IO.Path.Combine(path, "result.txt"), result); Debug.Log(result);
            // The 2 second wait gives the last screenshot time to finish before the process exits
            // with 0 or 32.
            yield return new WaitForSecondsRealtime(2); Application.Quit(pass ? 0 : 32);
        }
        void LateUpdate()
        {
            if (!crab || !review) return;
            // C moves to the next crab by name order, wrapping at the end.
            if (interactive && Input.GetKeyDown(KeyCode.C)) crab = colony[(System.Array.IndexOf(colony, crab) + 1) % colony.Length];
            if (interactive && Input.GetKeyDown(KeyCode.B)) overview = !overview;
            Vector3 target = crab.Visual.position + Vector3.up * .1f;
            // The offset is rotated by the controller's rotation, so the view stays fixed relative
            // to the crab's route.
            review.transform.position = target + crab.transform.rotation * new Vector3(1, 1.35f, 1.1f);
            // Overview aims at the colony's average position from 65 up and 30 back.
            if (overview) { target = colony.Aggregate(Vector3.zero, (p, c) => p + c.Visual.position) / colony.Length; review.transform.position = target + crab.transform.rotation * new Vector3(0, 65, -30); }
            review.transform.LookAt(target);
            // Destroying the object also removes the review camera, and OnDestroy hands MainCamera
            // back to the original.
            if (interactive && Input.GetKeyDown(KeyCode.Escape)) Destroy(gameObject);
        }
        void OnGUI() { if (interactive) GUI.Label(new Rect(24, 155, 600, 35), "Five beach crabs • C: next crab • B: beach view • Esc: return to play"); }
        /// <summary>
        /// Only the original camera is restored. The player and crabs stay as they are.
        /// </summary>
        void OnDestroy() { if (original) { original.tag = "MainCamera"; original.enabled = true; } }
    }
}
