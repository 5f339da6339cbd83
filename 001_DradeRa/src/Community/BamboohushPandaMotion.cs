/*
 * Drives one panda actor along authored routes: it loops through habitat stops on its current
 * bank, pausing or feeding with a bamboo bundle. While a corridor is open, it periodically walks
 * back to its route's first stop and crosses to the other bank along a crossing path. Start finds
 * four paw bones, caches sole points from the skinned mesh and smooths both habitat routes. Update
 * then advances either the crossing or the habitat loop, and LateUpdate tilts and lifts the body
 * to the ground under the paws, places the bundle and bobs the head. Each step is checked against
 * ground rays, a minimum height, a slope limit and the water level, and a failed check halts the
 * walk.
 */
using DradeRa.Water;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class BamboohushPandaMotion : MonoBehaviour
    {
        /// <summary>
        /// One route stop: where to walk, how long to wait there, whether to feed, and the point
        /// the panda faces while feeding. A stop with no pause and no feeding is passed through
        /// without stopping.
        /// </summary>
        [Serializable]
        public struct HabitatStop
        {
            public Vector3 point;
            public float pauseSeconds;
            public bool feeding;
            public Vector3 bamboo;
        }
        /// <summary>
        /// Metres per second on the ground plane; at 0.65 and 60 frames per second each Step moves
        /// about 0.011 m.
        /// </summary>
        [SerializeField, Min(0.1f)] float speed = 0.65f;
        [SerializeField] Collider ground;
        /// <summary>
        /// GroundRay uses only the enabled, active entries, while SupportSurfaces lists every
        /// non-null one.
        /// </summary>
        [SerializeField] Collider[] additionalGround = Array.Empty<Collider>();
        [SerializeField] Animator animator;
        [SerializeField] HabitatStop[] nearGrove = Array.Empty<HabitatStop>();
        [SerializeField] HabitatStop[] farGrove = Array.Empty<HabitatStop>();
        /// <summary>
        /// Ordered path between banks: index 0 is the near-bank end and the last index is the
        /// far-bank end; crossings need at least three points.
        /// </summary>
        [SerializeField] Vector3[] crossing = Array.Empty<Vector3>();
        [SerializeField] Transform head;
        [SerializeField] float footOffset;
        /// <summary>
        /// Planar footprint of each paw in actor space. Indices 0 and 1 are the front bones and 2
        /// and 3 the back bones, with 1 and 3 the R_ ones.
        /// </summary>
        readonly Vector3[] pawSupports = new Vector3[4];
        readonly Vector3[] supportHits = new Vector3[4];
        readonly Transform[] pawBones = new Transform[4];
        /// <summary>
        /// Four sole points per paw, kept in that paw bone's local space so they follow the
        /// animation.
        /// </summary>
        readonly Vector3[,] pawSoles = new Vector3[4, 4];
        /// <summary>
        /// Smoothed ground normal the body tilts to; the heading lives in headingYaw, so tilting
        /// never changes direction.
        /// </summary>
        Vector3 supportUp = Vector3.up;
        Transform player;
        float headingYaw;
        bool hasPawSupports;
        /// <summary>
        /// A negative value means no crossing is scheduled.
        /// </summary>
        float nextCrossingAt = -1f;
        GameObject feedingBundle;

        public IEnumerable<Collider> SupportSurfaces
        {
            get
            {
                if (ground) yield return ground;
                foreach (Collider surface in additionalGround)
                {
                    if (surface) yield return surface;
                }
            }
        }
        public bool FeedingBundleVisible => feedingBundle && feedingBundle.activeSelf;
        int targetIndex, ambientIndex;
        /// <summary>
        /// Counts completed crossings only; aborted ones leave it unchanged.
        /// </summary>
        public int CrossingSerial { get; private set; }
        public bool IsMoving => moving;
        public bool IsAmbientWalking => ambientWalking;
        public bool IsFeeding => feeding;
        public bool IsSettled => !moving && !ambientWalking && Time.time - settledAt > 2f;
        /// <summary>
        /// moving marks a crossing in progress, returning a crossing from the far bank, and
        /// headingHome the walk back to stop 0 before a crossing.
        /// </summary>
        bool moving, returning, farBank, ambientWalking, headingHome, feeding;
        float settledAt, ambientWaitUntil;

        /// <summary>
        /// The far route is used only on the far bank and only when it has stops; otherwise the
        /// near route serves both banks.
        /// </summary>
        HabitatStop[] Grove => farBank && farGrove.Length > 0 ? farGrove : nearGrove;

        /// <summary>
        /// Keeps the nearest hit among ground and the active extra colliders. hit is reset after a
        /// ground miss so a stale value cannot win the distance comparison.
        /// </summary>
        bool GroundRay(Ray ray, out RaycastHit hit, float distance)
        {
            hit = default;
            bool found = ground && ground.Raycast(ray, out hit, distance);
            if (!found) hit = default;
            foreach (Collider surface in additionalGround)
            {
                if (surface && surface.enabled && surface.gameObject.activeInHierarchy
                    && surface.Raycast(ray, out RaycastHit candidate, distance)
                    && (!found || candidate.distance < hit.distance))
                {
                    hit = candidate;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// True only when a controller, its state and an open corridor all exist.
        /// </summary>
        bool Corridor => HavenOccasionController.Active?.State?.Bamboohush.CorridorOpen == true;

        /// <summary>
        /// Poses the panda for one review frame: places it and sets its walk flag, with the
        /// animator playing at the given rate while walking.
        /// </summary>
        public void SetState(Vector3 position, bool walking, float playRate)
        {
            // Only position and animator change; route, crossing and feeding state stay as they
            // were.
            transform.position = position;
            if (!animator) return;
            animator.SetBool("Moving", walking);
            animator.speed = walking ? playRate : 1f;
        }

        public bool RequestCrossing()
        {
            // Refuses while already crossing, without ground or animator, with fewer than three
            // crossing points, or with the corridor closed.
            if (moving || !ground || !animator || crossing.Length < 3 || !Corridor) return false;
            // Pulls the deadline to at most 12 s from now but never delays an earlier one: a
            // crossing due in 600 s becomes due in 12 s, one due in 5 s stays.
            nextCrossingAt = nextCrossingAt < 0f ? Time.time + 12f : Mathf.Min(nextCrossingAt, Time.time + 12f);
            ReturnHome();
            return true;
        }

        void ReturnHome()
        {
            // Repeat calls do nothing until the walk home ends.
            if (headingHome) return;
            headingHome = true;
            SetFeeding(false);
            ambientWaitUntil = Time.time;
            // While walking, ambientIndex names the stop being approached; stepping it back one
            // sends the walk home to the stop just left.
            if (ambientWalking) ambientIndex = Mathf.Max(0, ambientIndex - 1);
            ambientWalking = false;
        }

        void BeginCrossing()
        {
            // From the far bank the crossing path is walked backwards.
            returning = farBank;
            // Begins at the second point from this bank's end, since the panda already stands at
            // that end.
            targetIndex = returning ? crossing.Length - 2 : 1;
            moving = true;
            SetFeeding(false);
            ambientWalking = false;
            headingHome = false;
            animator.SetBool("Moving", true);
        }

        void Start()
        {
            headingYaw = transform.eulerAngles.y;
            // Order matters: FitPawsToGround pairs indices 0 and 2 against 1 and 3, and 0 and 1
            // against 2 and 3.
            string[] paws = { "frontleg2", "R_frontleg2", "backleg2", "R_backleg2" };
            Transform[] skeleton = animator ? animator.GetComponentsInChildren<Transform>(true) : Array.Empty<Transform>();
            hasPawSupports = true;
            for (int i = 0; i < paws.Length; i++)
            {
                Transform bone = Array.Find(skeleton, b => b.name == paws[i]);
                // Any missing bone turns slope support off, and Update then does nothing at all.
                if (!bone) { hasPawSupports = false; break; }
                pawBones[i] = bone;
                pawSupports[i] = transform.InverseTransformPoint(bone.position);
                pawSupports[i].y = 0f;
            }
            if (hasPawSupports) CachePawSoles();
            if (!hasPawSupports)
                Debug.LogError("Panda requires all four supplied paw landmarks for slope support", this);
            // Routes are smoothed only here, once.
            nearGrove = SmoothHabitat(nearGrove);
            farGrove = SmoothHabitat(farGrove);
            GameObject bundle = Resources.Load<GameObject>("BamboohushPandaBamboo");
            if (bundle)
            {
                feedingBundle = Instantiate(bundle, transform);
                feedingBundle.SetActive(false);
            }
            else Debug.LogError("Panda cut bamboo feeding bundle is missing", this);
            settledAt = Time.time;
            // The first habitat walk starts three seconds after Start.
            ambientWaitUntil = Time.time + 3f;
            // Without a player, no crossing can begin, because Update requires the player's
            // distance.
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            if (!ground || !animator || Grove.Length < 2 || !head)
                Debug.LogError("Bamboohush panda requires authored ground, animation, head and bamboo routine", this);
        }

        void Update()
        {
            if (Time.timeScale <= 0f || !ground || !ground.enabled || !animator || !hasPawSupports) return;
            bool small = Corridor && crossing.Length >= 3;
            if (moving)
            {
                // A corridor closing mid-crossing aborts it on the spot, leaving the bank
                // unchanged.
                if (!small)
                {
                    StopCrossing(false);
                    return;
                }
                if (!Step(crossing[targetIndex])) { StopCrossing(false); return; }
                if (!At(crossing[targetIndex])) return;
                // Reaching the path's end in the travel direction completes the crossing.
                if (returning ? targetIndex == 0 : targetIndex == crossing.Length - 1)
                {
                    StopCrossing(true);
                    return;
                }
                targetIndex += returning ? -1 : 1;
                return;
            }

            if (!small)
            {
                // Clears the schedule and any walk home, so the next opening starts a fresh 600 s
                // wait.
                nextCrossingAt = -1f;
                headingHome = false;
            }
            else
            {
                if (nextCrossingAt < 0f) nextCrossingAt = Time.time + 600f;
                if (Time.time >= nextCrossingAt) ReturnHome();
                Vector3 near = crossing[farBank ? crossing.Length - 1 : 0];
                // A crossing begins only when the panda is heading home, stands within 0.3 m of
                // its bank's crossing end, the deadline has passed, and the player is at least 6 m
                // away; otherwise the habitat tick runs.
                if (headingHome && At(near) && Time.time >= nextCrossingAt && player && Vector3.Distance(player.position, transform.position) >= 6f)
                {
                    BeginCrossing();
                    return;
                }
            }
            TickHabitat();
        }

        void TickHabitat()
        {
            HabitatStop[] routeOnBank = Grove;
            if (routeOnBank.Length < 2) return;
            // Clamped because a bank change can switch to a route of different length.
            ambientIndex = Mathf.Clamp(ambientIndex, 0, routeOnBank.Length - 1);
            if (headingHome)
            {
                SetFeeding(false);
                // Walks the stops backwards one by one and idles once index 0 is reached.
                if (At(routeOnBank[ambientIndex].point))
                {
                    if (ambientIndex == 0)
                    {
                        ambientWalking = false;
                        animator.SetBool("Moving", false);
                        return;
                    }
                    ambientIndex--;
                }
                ambientWalking = true;
                animator.SetBool("Moving", true);
                if (!Step(routeOnBank[ambientIndex].point)) Settle(10f, false);
                return;
            }
            if (!ambientWalking)
            {
                // Remain where the last pause ended until its mark begins.
                if (Time.time < ambientWaitUntil)
                {
                    // During a feeding pause the panda keeps turning toward the stop's bamboo
                    // point.
                    if (feeding) Face(routeOnBank[ambientIndex].bamboo - transform.position);
                    return;
                }
                // Bite final holding pose ends before the next route step.
                SetFeeding(false);
                // Wraps, so with four stops index 3 advances to 0 and the route loops.
                ambientIndex = (ambientIndex + 1) % routeOnBank.Length;
                ambientWalking = true;
                animator.SetBool("Moving", true);
            }
            if (!Step(routeOnBank[ambientIndex].point))
            {
                Settle(10f, false);
                return;
            }
            if (!At(routeOnBank[ambientIndex].point)) return;
            HabitatStop stop = routeOnBank[ambientIndex];
            // A pass-through stop advances the index while walking stays on, so the next frame
            // heads for the following stop without pausing.
            if (stop.pauseSeconds <= 0f && !stop.feeding)
            {
                ambientIndex = (ambientIndex + 1) % routeOnBank.Length;
                return;
            }
            Settle(stop.pauseSeconds, stop.feeding);
        }

        bool Step(Vector3 target)
        {
            // Flattening the target makes MoveTowards cover planar distance, at most speed ×
            // deltaTime per frame.
            target.y = transform.position.y;
            Vector3 next = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
            // Bamboohush owns only this dry near-bank terrain, never the shore,
            // water or distant mainland.
            if (!GroundRay(new Ray(next + Vector3.up * 12f, Vector3.down), out RaycastHit groundHit, 30f)
                || groundHit.point.y <= 10.45f
                || Vector3.Angle(groundHit.normal, Vector3.up) > 34f
                || (LocalWaterSurface.TryGetSurfaceAt(groundHit.point, out float coverage) && groundHit.point.y <= coverage + 0.18f))
            {
                Debug.LogError("Panda route lost authored dry ground; movement stopped without a crossing receipt", this);
                return false;
            }
            next.y = groundHit.point.y + footOffset;
            Vector3 direction = target - transform.position;
            direction.y = 0f;
            // Runs before the move and also re-tilts the body to supportUp.
            Face(direction);
            transform.position = next;
            return true;
        }

        void Face(Vector3 direction)
        {
            direction.y = 0f;
            // Less than 1 cm of horizontal direction keeps the heading; turning is capped at 60
            // degrees per second.
            if (direction.sqrMagnitude > 0.0001f)
                headingYaw = Mathf.MoveTowardsAngle(headingYaw, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 60f * Time.deltaTime);
            OrientToSupport();
        }

        // Samples close to each outer paw boundary (not the low centre of the
        // pad): four soles per paw resolves lateral, forward and diagonal pitch
        // on this bear rig while still containing a handful of vertices.
        void CachePawSoles()
        {
            SkinnedMeshRenderer skin = animator.GetComponentInChildren<SkinnedMeshRenderer>();
            Mesh baked = new Mesh();
            try
            {
                // Baked in the renderer's space without scale; baked vertex indices are matched
                // against the shared mesh's bone weights.
                skin.BakeMesh(baked, false);
                Vector3[] vertices = baked.vertices;
                BoneWeight[] weights = skin.sharedMesh.boneWeights;
                for (int paw = 0; paw < 4; paw++)
                {
                    int bone = Array.IndexOf(skin.bones, pawBones[paw]);
                    List<int> local = new List<int>();
                    float bottom = float.PositiveInfinity;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        BoneWeight w = weights[v];
                        // A vertex belongs to the paw if any of its four influences is this bone
                        // above 0.2; a bone absent from skin.bones gives -1, which matches
                        // nothing.
                        bool boundTo = (w.boneIndex0 == bone && w.weight0 > 0.2f) ||
                            (w.boneIndex1 == bone && w.weight1 > 0.2f) ||
                            (w.boneIndex2 == bone && w.weight2 > 0.2f) ||
                            (w.boneIndex3 == bone && w.weight3 > 0.2f);
                        if (!boundTo) continue;
                        float yInActor = transform.InverseTransformPoint(skin.transform.TransformPoint(vertices[v])).y;
                        bottom = Mathf.Min(bottom, yInActor);
                        local.Add(v);
                    }
                    // A paw with no bound vertices turns slope support off.
                    if (local.Count == 0)
                    {
                        hasPawSupports = false;
                        return;
                    }
                    // Keep the plantigrade sole, not the tops of the toes.
                    local.RemoveAll(i => transform.InverseTransformPoint(skin.transform.TransformPoint(vertices[i])).y > bottom + 0.03f);
                    // Corner 0 takes the smallest x, 1 the largest x, 2 the smallest z and 3 the
                    // largest z in actor space, by negating the score for even corners.
                    for (int corner = 0; corner < 4; corner++)
                    {
                        int best = local[0];
                        float bestScore = float.NegativeInfinity;
                        foreach (int index in local)
                        {
                            Vector3 p = transform.InverseTransformPoint(skin.transform.TransformPoint(vertices[index]));
                            float score = corner < 2 ? p.x : p.z;
                            if (corner % 2 == 0) score = -score;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best = index;
                            }
                        }
                        pawSoles[paw, corner] = pawBones[paw].InverseTransformPoint(skin.transform.TransformPoint(vertices[best]));
                    }
                }
            }
            finally
            {
                // Frees the baked mesh even after an early return.
                Destroy(baked);
            }
        }

        void OrientToSupport()
        {
            Vector3 forward = Quaternion.Euler(0f, headingYaw, 0f) * Vector3.forward;
            // Sets forward's y so its dot product with supportUp is zero; the 0.5 floor bounds it
            // on steep normals. Up (0.2, 0.98, 0) with forward (1, 0, 0) gives y ≈ -0.204.
            forward.y = -(supportUp.x * forward.x + supportUp.z * forward.z) / Mathf.Max(0.5f, supportUp.y);
            transform.rotation = Quaternion.LookRotation(forward, supportUp);
        }

        void FitPawsToGround()
        {
            if (!hasPawSupports || !ground || !ground.enabled) return;
            Vector3 center = transform.position;
            Quaternion yaw = Quaternion.Euler(0f, headingYaw, 0f);
            for (int i = 0; i < 4; i++)
            {
                Vector3 support = center + yaw * pawSupports[i];
                // Any ray miss abandons the fit for this frame, leaving tilt and height as they
                // were.
                if (!GroundRay(new Ray(support + Vector3.up * 5f, Vector3.down), out RaycastHit hit, 12f)) return;
                supportHits[i] = hit.point;
            }
            // R_ hits minus the others give a lateral vector; crossing the front-minus-back vector
            // with it gives the plane normal of the four hits.
            Vector3 front = (supportHits[1] + supportHits[3] - supportHits[0] - supportHits[2]) * 0.5f;
            Vector3 normal = Vector3.Cross((supportHits[0] + supportHits[1] - supportHits[2] - supportHits[3]) * 0.5f, front).normalized;
            if (normal.y < 0f) normal = -normal;
            // Ground tilted more than 60 degrees is ignored.
            if (normal.y < 0.5f) return;
            // Time constant, not an asymptotic-only fraction per frame.
            supportUp = Vector3.Slerp(supportUp, normal, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // Re-tilting before reading the soles makes their world positions reflect the new
            // tilt.
            OrientToSupport();
            float soleBottom = float.NegativeInfinity;
            for (int paw = 0; paw < 4; paw++)
            {
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 sole = pawBones[paw].TransformPoint(pawSoles[paw, corner]);
                    if (!GroundRay(new Ray(sole + Vector3.up * 5f, Vector3.down), out RaycastHit hit, 12f)) return;
                    // Each sole gives the body height that puts it footOffset plus 3 cm above the
                    // ground below it; the maximum keeps every sole clear. A sole 0.1 m below
                    // centre over ground at 10.95 with zero offset needs 11.08.
                    soleBottom = Mathf.Max(soleBottom, hit.point.y - (sole.y - center.y) + footOffset + 0.03f);
                }
            }
            // The ground under the centre sets a lower bound as well.
            if (GroundRay(new Ray(center + Vector3.up * 5f, Vector3.down), out RaycastHit centreHit, 12f))
                soleBottom = Mathf.Max(soleBottom, centreHit.point.y + footOffset);
            center.y = soleBottom;
            transform.position = center;
        }

        HabitatStop[] SmoothHabitat(HabitatStop[] source)
        {
            bool Dry(Vector3 p)
            {
                if (!Habitat(p, out Vector3 floor)) return false;
                Vector3[] rights = { Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
                foreach (Vector3 direction in rights)
                {
                    // A point counts as dry only if the floor 0.55 m away in each horizontal
                    // direction is habitat within 0.45 m of its height.
                    if (!Habitat(floor + direction * 0.55f, out Vector3 nearby) || Mathf.Abs(nearby.y - floor.y) > 0.45f) return false;
                }
                return true;
            }
            bool Segment(Vector3 a, Vector3 b)
            {
                // Samples at most 0.25 m apart, both ends included: 1 m gives 4 steps and 5
                // samples.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / 0.25f));
                for (int step = 0; step <= steps; step++)
                {
                    if (!Dry(Vector3.Lerp(a, b, step / (float)steps))) return false;
                }
                return true;
            }

            // Routes with fewer than three stops, or no ground, come back unchanged.
            if (!ground || source.Length < 3) return source;
            List<HabitatStop> simplified = new List<HabitatStop> { source[0] };
            for (int i = 0; i < source.Length - 1;)
            {
                int furthest = i + 1;
                // The scan stops at a pause or feeding stop or the last stop, so those are always
                // kept.
                while (furthest < source.Length - 1 && source[furthest].pauseSeconds <= 0f && !source[furthest].feeding)
                {
                    furthest++;
                }
                int next = i + 1;
                // Jumps to the furthest stop joined by a dry straight line, down to i + 2; if none
                // qualifies, the next stop is kept.
                for (int candidate = furthest; candidate > i + 1; candidate--)
                {
                    if (!Segment(source[i].point, source[candidate].point)) continue;
                    next = candidate;
                    break;
                }
                simplified.Add(source[next]);
                i = next;
            }
            // The second pass rounds each remaining pass-through corner; the end stops and pause
            // or feeding stops stay as they are.
            List<HabitatStop> route = new List<HabitatStop> { simplified[0] };
            for (int i = 1; i < simplified.Count - 1; i++)
            {
                HabitatStop corner = simplified[i];
                if (corner.pauseSeconds > 0f || corner.feeding)
                {
                    route.Add(corner);
                    continue;
                }
                Vector3 previous = simplified[i - 1].point;
                Vector3 following = simplified[i + 1].point;
                Vector3 middle = corner.point;
                // 35% of the shorter neighbouring leg, capped at 1.5 m: legs of 2 m and 6 m give
                // 0.7 m.
                float shoulder = Mathf.Min(1.5f, Mathf.Min(Vector3.Distance(previous, middle), Vector3.Distance(following, middle)) * 0.35f);
                Vector3 a = Vector3.MoveTowards(middle, previous, shoulder);
                Vector3 b = Vector3.MoveTowards(middle, following, shoulder);
                const int segments = 8;
                List<HabitatStop> bend = new List<HabitatStop>();
                bool safe = true;
                Vector3 from = route[route.Count - 1].point;
                for (int step = 0; step <= segments; step++)
                {
                    float t = step / (float)segments;
                    // Quadratic Bézier from a to b with the corner as control, at nine points;
                    // each point is snapped to the floor and must join the previous one by a dry
                    // segment.
                    Vector3 point = (1f - t) * (1f - t) * a + 2f * (1f - t) * t * middle + t * t * b;
                    if (!Segment(from, point) || !Habitat(point, out point)) { safe = false; break; }
                    // Inserted stops have no pause and no feeding.
                    bend.Add(new HabitatStop { point = point });
                    from = point;
                }
                // The bend is used only if every point passed and its end joins the following
                // stop; otherwise the corner stays.
                if (safe && Segment(from, following)) route.AddRange(bend);
                else route.Add(corner);
            }
            route.Add(simplified[simplified.Count - 1]);
            Debug.Log($"PANDA_HABITAT_ROUTE actor={name} authored={source.Length} simplified={simplified.Count} rounded={route.Count} feedingAndRestStopsPreserved=True");
            return route.ToArray();
        }

        bool Habitat(Vector3 p, out Vector3 floor)
        {
            floor = p;
            // Same ray as Step, but with a stricter slope limit and water margin.
            if (!GroundRay(new Ray(p + Vector3.up * 12f, Vector3.down), out RaycastHit groundHit, 30f)
                || groundHit.point.y <= 10.45f
                || Vector3.Angle(groundHit.normal, Vector3.up) > 30f
                || (LocalWaterSurface.TryGetSurfaceAt(groundHit.point, out float waterLevel) && groundHit.point.y <= waterLevel + 0.3f))
                return false;
            floor = groundHit.point;
            return true;
        }

        bool At(Vector3 point)
        {
            Vector3 planar = transform.position - point;
            planar.y = 0f;
            // 0.09 is 0.3 squared, so arrival means within 0.3 m horizontally.
            return planar.sqrMagnitude < 0.09f;
        }

        void SetFeeding(bool value)
        {
            feeding = value;
            if (feedingBundle) feedingBundle.SetActive(value);
        }

        void Settle(float seconds, bool eat)
        {
            ambientWalking = false;
            SetFeeding(eat);
            // settledAt drives IsSettled and the head-bob phase.
            settledAt = Time.time;
            ambientWaitUntil = Time.time + Mathf.Max(0f, seconds);
            animator.SetBool("Moving", false);
        }

        void StopCrossing(bool completed)
        {
            if (completed)
            {
                CrossingSerial++;
                // A forward crossing ends on the far bank, a backward one on the near bank.
                farBank = !returning;
                // Start the current bank's own habitat route from its beginning.
                ambientIndex = 0;
            }
            moving = false;
            headingHome = false;
            // Completed or aborted, the panda pauses 3 s and the next crossing is 600 s away,
            // overriding a deadline shortened by RequestCrossing.
            Settle(3f, false);
            nextCrossingAt = Time.time + 600f;
        }

        void LateUpdate()
        {
            // Settle the feet before computing the bundle's hand transform.
            if (Time.timeScale > 0f) FitPawsToGround();
            // The bundle shows only during a feeding pause.
            bool eating = feeding && !ambientWalking && !moving && !headingHome;
            if (feedingBundle)
            {
                // Overrides whatever SetFeeding set this frame.
                feedingBundle.SetActive(eating);
                if (eating && head)
                {
                    // 0.32 m ahead of the head and 0.25 m below it.
                    feedingBundle.transform.position = head.position + transform.forward * 0.32f - Vector3.up * 0.25f;
                    feedingBundle.transform.rotation = transform.rotation;
                }
            }
            if (!feeding || !head || Time.timeScale <= 0f) return;
            // The authored bite should bob along the bundle, not as a neck raise.
            float bite = 7f + 2f * Mathf.Sin((Time.time - settledAt) * 8f);
            // Added on top of this frame's animated pose about the actor's right axis: 7 ± 2
            // degrees at 8 rad/s, about 0.79 s per cycle.
            head.rotation = Quaternion.AngleAxis(bite, transform.right) * head.rotation;
        }
    }
}
