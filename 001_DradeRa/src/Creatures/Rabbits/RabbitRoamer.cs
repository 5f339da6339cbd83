/*
 * Moves one rabbit across NavMesh ground in discrete hops. Every 0.2 s, Update senses threats and
 * picks a behaviour. It then runs one of three modes: finishing a hop, turning to face the next
 * hop, or waiting until nextDecision. ChooseRoute picks a random target, or one away from the
 * threat, inside homeRadius of home and keeps its path corners. PrepareHop cuts the route into
 * hops of at most hopDistance, and Update calls it again after each hop until the route ends or is
 * blocked, when Pause picks grazing or idling. Ground snaps each position to the island collider
 * if one is set, otherwise to the terrain beneath.
 */
using System;
using DradeRa.Creatures.Wildlife;
using UnityEngine;
using UnityEngine.AI;

namespace DradeRa.Creatures.Rabbits
{
    public sealed class RabbitRoamer : MonoBehaviour
    {
        /// <summary>
        /// The controller needs states named exactly Idle, Graze and Hop, because Play and
        /// CrossFade address them by these hashes.
        /// </summary>
        private static readonly int Idle = Animator.StringToHash("Idle");
        private static readonly int Graze = Animator.StringToHash("Graze");
        private static readonly int Hop = Animator.StringToHash("Hop");
        [SerializeField] private RabbitRoamingProfile profile;
        [SerializeField] private Animator animator;
        [SerializeField] private Vector3 home;
        /// <summary>
        /// Seeds the per-rabbit System.Random, so rabbits with the same seed make the same random
        /// choices given the same inputs.
        /// </summary>
        [SerializeField] private int seed = 1;
        [SerializeField] private MeshCollider islandGround;
        [SerializeField] private Transform islandHome;
        /// <summary>
        /// Siblings under the same parent, collected once in Start and used only to keep hop
        /// landing points apart.
        /// </summary>
        private RabbitRoamer[] neighbours;
        private Terrain[] terrains;
        private NavMeshPath path;
        private Vector3[] corners;
        private Vector3 hopStart, hopEnd;
        private Quaternion heading;
        /// <summary>
        /// Index of the path corner being hopped towards; a new route sets it to 1 because corner 0
        /// is the rabbit's own position.
        /// </summary>
        private int corner;
        /// <summary>
        /// phase runs from 0 to 1 over one hop; nextDecision is when a waiting rabbit acts again;
        /// threat decays by 0.08 per sense tick; nextSense throttles sensing to every 0.2 s.
        /// </summary>
        private float phase, nextDecision, threat, nextSense;
        private Vector3 threatPosition;
        /// <summary>
        /// replanAfterHop is set when fleeing starts mid-hop, so the current hop finishes before a
        /// new route is chosen.
        /// </summary>
        private bool hopping, turning, grazing, replanAfterHop;
        private System.Random random;
        public WildlifeBehaviour Behaviour { get; private set; }
        // Derived from navigation and the ordered hop phase; timers never choose the pose independently.
        public WildlifeMotion Motion => hopping ? WildlifeDecision.HopState(phase) : WildlifeMotion.GroundIdle;

        public Animator Animator => animator;
        public Vector3 Home => home;
        public RabbitRoamingProfile Profile => profile;
        public float DistanceTravelled { get; private set; }
        public int Hops { get; private set; }
        public int Grazes { get; private set; }
        public bool IsHopping => hopping;
        public float HopPhase => phase;
        /// <summary>
        /// True when NavMesh lies within 0.3 units of the rabbit's current position.
        /// </summary>
        public bool HasNavigation => NavMesh.SamplePosition(transform.position, out _, 0.3f, NavMesh.AllAreas);

        public void Configure(RabbitRoamingProfile settings, Animator animation, Vector3 centre, int randomSeed)
        {
            profile = settings; animator = animation; home = centre; seed = randomSeed;
        }
        public void ConfigureIsland(MeshCollider ground, Transform anchor) { islandGround = ground; islandHome = anchor; }

        private void Start()
        {
            // Disabling the component stops Update from running against a missing profile or
            // controller.
            if (!profile || !animator || !animator.runtimeAnimatorController)
            {
                Debug.LogError("Rabbit is missing its roaming profile or animation: " + name, this);
                enabled = false; return;
            }
            if (islandHome) home = islandHome.position;
            terrains = Terrain.activeTerrains;
            // Without a parent the array holds only this rabbit, which the spacing check skips.
            neighbours = transform.parent ? transform.parent.GetComponentsInChildren<RabbitRoamer>() : new[] { this };
            random = new System.Random(seed); path = new NavMeshPath();
            // Root motion is off because the script moves the transform itself; the random start
            // time offsets the idle loop per seed.
            animator.applyRootMotion = false; animator.speed = 1f; animator.Play(Idle, 0, (float)random.NextDouble());
            nextDecision = Time.time + Range(1f, 4f);
            // Snaps onto the ground and tilts the rabbit's up axis to the surface normal before
            // the first frame.
            Ground(transform.position, out var start, out var normal);
            transform.position = start; transform.rotation = GroundRotation(transform.forward, normal);
        }

        private void Update()
        {
            if (Time.time >= nextSense)
            {
                nextSense = Time.time + 0.2f;
                var sensed = WildlifeThreat.Sense(transform.position, out var source);
                // Keeps the stronger of the fresh reading and the decayed old one; sensed is never
                // negative, so neither is threat. A threat of 1 that vanishes reads 0.28 after
                // nine ticks and 0.2 after ten, so fleeing ends about 2 s later.
                threat = Mathf.Max(sensed, threat - 0.08f);
                if (sensed > 0f) threatPosition = source;
                // Hunger is 0.8 while grazing and 0.2 otherwise, curiosity is 0.3, and fatigue is
                // 0.5 while waiting and 0.1 once due. For example, an idle rabbit that is still
                // waiting gets Rest. Sheltered is false, so any threat of 0.25 or more gives Flee.
                var choice = WildlifeDecision.Choose(threat, grazing ? 0.8f : 0.2f, 0.3f,
                    Time.time < nextDecision ? 0.5f : 0.1f, false);
                // Only on entering Flee: grazing stops and a decision becomes due now. A hopping
                // rabbit finishes its hop first; any other drops its route, so the next Update
                // reaches ChooseRoute.
                if (choice == WildlifeBehaviour.Flee && Behaviour != choice)
                {
                    grazing = false;
                    nextDecision = Time.time;
                    if (hopping) replanAfterHop = true; else { turning = false; corners = null; }
                }
                Behaviour = choice;
            }
            if (hopping)
            {
                // Frame time is capped at 0.05 s so a spike cannot skip hop stages. At 60 fps with
                // hopSeconds 1, phase grows by about 0.0167 per frame.
                phase = Mathf.Min(1f, phase + Mathf.Min(Time.deltaTime, 0.05f) / Mathf.Max(0.3f, profile.hopSeconds));
                // With speed 0, the pose is scrubbed to match phase exactly; normalized time stays
                // just below 1 so the last sample remains inside the clip.
                animator.speed = 0f; animator.Play(Hop, 0, Mathf.Min(phase, 0.9999f));
                // Horizontal travel happens only between phase 0.2 and 0.72; height comes from
                // Ground rather than an arc.
                var travel = WildlifeDecision.HopProgress(phase);
                var position = Vector3.Lerp(hopStart, hopEnd, travel);
                Ground(position, out position, out _);
                // Distance is measured between grounded points, so slopes add to it.
                DistanceTravelled += Vector3.Distance(transform.position, position);
                transform.position = position;
                if (phase >= 1f)
                {
                    hopping = false; Hops++;
                    if (replanAfterHop) { replanAfterHop = false; ChooseRoute(); }
                    else PrepareHop();
                }
                return;
            }
            if (turning)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, heading, profile.turnDegreesPerSecond * Time.deltaTime);
                // Once within 0.2 degrees of the heading, the turn ends and the hop starts at
                // phase 0.
                if (Quaternion.Angle(transform.rotation, heading) < 0.2f)
                {
                    turning = false; hopping = true; phase = 0f;
                    animator.speed = 0f; animator.Play(Hop, 0, 0f);
                }
                return;
            }
            // A waiting rabbit returns here until nextDecision. Ending a graze calls Pause(false),
            // so an idle pause always follows before the next route.
            if (Time.time < nextDecision) return;
            if (grazing)
            {
                grazing = false;
                Pause(false);
            }
            else ChooseRoute();
        }

        private void ChooseRoute()
        {
            // Tries up to 20 targets. Each must sample onto NavMesh within 0.45, lie within
            // homeRadius of home, and have a complete path with every corner inside homeRadius and
            // at least two corners. If all fail, the rabbit idles without grazing.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var angle = Range(0f, Mathf.PI * 2f);
                var distance = Range(1.4f, 3.4f);
                if (Behaviour == WildlifeBehaviour.Flee)
                {
                    var away = transform.position - threatPosition;
                    // Heads directly away from the threat with up to 0.65 radians of jitter either
                    // way; distance stays random between 1.4 and 3.4.
                    angle = Mathf.Atan2(away.z, away.x) + Range(-0.65f, 0.65f);
                    // Fall through to the ordinary NavMesh and island-boundary validation.
                }
                var target = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                if (!NavMesh.SamplePosition(target, out var sample, 0.45f, NavMesh.AllAreas) ||
                    Vector3.Distance(sample.position, home) > profile.homeRadius ||
                    !NavMesh.CalculatePath(transform.position, sample.position, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;
                var boundaryValid = true;
                foreach (var point in path.corners)
                    if (Vector3.Distance(point, home) > profile.homeRadius) boundaryValid = false;
                if (!boundaryValid || path.corners.Length < 2) continue;
                corners = path.corners; corner = 1;
                PrepareHop();
                return;
            }
            Pause(false);
        }

        /// <summary>
        /// Skips corners already within 0.08; a finished route, or a next corner under 0.18 away,
        /// ends in Pause(true), which may graze. A NavMesh obstacle, or a landing point too near
        /// another rabbit, drops the route with Pause(false). Otherwise it sets the hop endpoints
        /// and starts turning.
        /// </summary>
        private void PrepareHop()
        {
            while (corners != null && corner < corners.Length &&
                   Vector3.Distance(transform.position, corners[corner]) < 0.08f) corner++;
            if (corners == null || corner >= corners.Length) { Pause(true); return; }
            var direction = corners[corner] - transform.position;
            if (direction.magnitude < 0.18f) { corners = null; Pause(true); return; }
            // For a corner 1.0 away with hopDistance 0.48, hops of 0.48 and 0.48 leave 0.04, which
            // is under 0.08, so that corner is skipped next call.
            var target = transform.position + direction.normalized * Mathf.Min(profile.hopDistance, direction.magnitude);
            if (NavMesh.Raycast(transform.position, target, out _, NavMesh.AllAreas))
            { corners = null; Pause(false); return; }
            foreach (var neighbour in neighbours)
            {
                // Compares squared distances; spacing 0.7 compares against 0.49.
                if (neighbour && neighbour != this &&
                    (target - neighbour.transform.position).sqrMagnitude < profile.neighbourSpacing * profile.neighbourSpacing)
                { corners = null; Pause(false); return; }
            }
            Ground(target, out hopEnd, out var normal);
            hopStart = transform.position;
            heading = GroundRotation(hopEnd - hopStart, normal);
            // The idle clip plays at normal speed while the rabbit turns.
            turning = true; animator.speed = 1f;
            animator.Play(Idle, 0, 0f);
        }

        private void Pause(bool allowGraze)
        {
            corners = null; turning = hopping = false; animator.speed = 1f;
            // The first graze is guaranteed (Grazes is 0); later ones follow grazeChance. Fleeing
            // never grazes.
            grazing = Behaviour != WildlifeBehaviour.Flee && allowGraze &&
                      (Grazes == 0 || random.NextDouble() < profile.grazeChance);
            if (grazing)
            {
                Grazes++; animator.CrossFadeInFixedTime(Graze, 0.12f);
                // A graze always lasts 6 s.
                nextDecision = Time.time + 6f;
            }
            else
            {
                animator.CrossFadeInFixedTime(Idle, 0.12f);
                // While fleeing, the pause is only 0.35 to 0.8 s, so escape routes are retried
                // quickly.
                nextDecision = Time.time + (Behaviour == WildlifeBehaviour.Flee
                    ? Range(0.35f, 0.8f) : Range(profile.pauseSeconds.x, profile.pauseSeconds.y));
            }
        }

        /// <summary>
        /// With an island collider, a downward ray is cast from above its bounds, and a miss
        /// disables the rabbit. Otherwise the first terrain whose XZ footprint contains the point
        /// is used; if none does, the point is returned unchanged with an up normal. Surfaces get a
        /// 0.004 lift.
        /// </summary>
        private void Ground(Vector3 position, out Vector3 grounded, out Vector3 normal)
        {
            grounded = position; normal = Vector3.up;
            if (islandGround)
            {
                var bounds = islandGround.bounds;
                if (islandGround.Raycast(new Ray(new Vector3(position.x, bounds.max.y + 1f, position.z), Vector3.down), out var hit, bounds.size.y + 2f))
                {
                    grounded = hit.point + Vector3.up * 0.004f; normal = hit.normal; return;
                }
                Debug.LogError("Island rabbit left its authored ground: " + name, this);
                enabled = false; return;
            }
            foreach (var terrain in terrains)
            {
                if (!terrain) continue;
                var local = position - terrain.transform.position;
                var size = terrain.terrainData.size;
                if (local.x >= 0f && local.z >= 0f && local.x <= size.x && local.z <= size.z)
                {
                    // SampleHeight is relative to the terrain, so the terrain's own y is added.
                    grounded.y = terrain.SampleHeight(position) + terrain.transform.position.y + 0.004f;
                    normal = terrain.terrainData.GetInterpolatedNormal(local.x / size.x, local.z / size.z);
                    return;
                }
            }
        }

        /// <summary>
        /// Projects forward onto the ground plane so the body tilts with the slope; a forward
        /// almost parallel to the normal falls back to world forward.
        /// </summary>
        private static Quaternion GroundRotation(Vector3 forward, Vector3 normal)
        {
            forward = Vector3.ProjectOnPlane(forward, normal);
            return Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward : Vector3.forward, normal);
        }
        /// <summary>
        /// Uniform value between a and b from the shared seeded generator.
        /// </summary>
        private float Range(float a, float b) => Mathf.Lerp(a, b, (float)random.NextDouble());
    }
}
