/*
 * Moves a small creature around an island along a graph of patrol points, fleeing nearby dragons
 * and going back to camp after some trips. Start checks the bindings, then builds a symmetric link
 * matrix with Connected, which needs short, dry, unobstructed segments. Each Update refreshes the
 * player and resident references every three seconds and looks for the nearest dragon. When there
 * is none, it lets ChoosePatrol plan a breadth-first route once the nextChoice and calmAt timers
 * allow. It then steps toward target, taking later nodes from the route queue, and calls Pause on
 * arrival or when blocked.
 */
using System.Collections.Generic;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.Creatures.Moonlight
{
    /// <summary>
    /// Small autonomy loop for Moonlight. He travels only through measured dry
    /// graph links, returns to camp after a few trips, and retreats from a
    /// nearby dragon rather than approaching it.
    /// </summary>
    public sealed class MoonlightLife : MonoBehaviour
    {
        /// <summary>
        /// Wary is set whenever a dragon is in caution range, Playful for running patrols, Curious
        /// for walking or homeward trips, and Relaxed by Pause and SetRecoveryComfort; Curious,
        /// value 0, is the starting mood.
        /// </summary>
        public enum Mood
        {
            Curious,
            Playful,
            Wary,
            Relaxed
        }

        [SerializeField] private Animation animationPlayer;
        [SerializeField] private MeshCollider islandGround;
        [SerializeField] private Transform island;
        [SerializeField] private Vector3[] patrolPoints;
        [SerializeField] private Transform campAnchor;
        [SerializeField, Min(.1f)] private float walkSpeed = .95f;
        [SerializeField, Min(.1f)] private float runSpeed = 2.4f;
        [SerializeField, Min(1f)] private float cautionDistance = 12f;
        [SerializeField, Min(1f)] private float retreatDistance = 6f;
        [SerializeField, Range(1, 5)] private int playfulTripInterval = 3;
        [SerializeField, Range(0f, 1f)] private float extraPlayfulTripChance = .35f;
        [SerializeField, Min(1)] private int explorationTripsBeforeHome = 2;
        /// <summary>
        /// Nodes still to visit after the current target, in travel order.
        /// </summary>
        private readonly Queue<int> route = new Queue<int>();
        /// <summary>
        /// Index of the patrol point being walked to; -1 means idle, and Update then skips all
        /// movement.
        /// </summary>
        private int target = -1;
        /// <summary>
        /// Incremented for each exploration route planned; reset only by Pause when a homeward trip
        /// ends within 2 units of the camp anchor.
        /// </summary>
        private int tripsSinceHome;
        private bool returningHome;
        /// <summary>
        /// Count of exploration choices, used modulo playfulTripInterval so that the first choice,
        /// at count 0, always runs.
        /// </summary>
        private int patrolChoices;
        private bool[,] links;
        private Transform player;
        private DragonetteRecoveryController[] residents;
        private float nextResolve, nextChoice, nextFearRoute, calmAt;
        private string pose;
        private bool running;
        public int HomeVisits { get; private set; }
        public Transform CampAnchor => campAnchor;

        public void ConfigureCamp(Transform anchor)
        {
            campAnchor = anchor;
        }
        public Mood CurrentMood { get; private set; }

        /// <summary>
        /// The mood lasts only until Update next changes it, for example to Wary; AttentionTarget
        /// is recomputed on every frame.
        /// </summary>
        public void SetRecoveryComfort()
        {
            CurrentMood = Mood.Relaxed;
            AttentionTarget = null;
        }
        public Transform AttentionTarget { get; private set; }
        public string CurrentPose => pose;
        public float DistanceTravelled { get; private set; }
        /// <summary>
        /// Degrees of yaw tried in order each frame: straight ahead first, then 35 and 65 degrees
        /// to either side.
        /// </summary>
        private static readonly float[] Steering = { 0f, 35f, -35f, 65f, -65f };
        public int PatrolPointCount => patrolPoints?.Length ?? 0;

        public void Configure(Animation clips, MeshCollider ground, Transform islandRoot,
            Vector3[] points)
        {
            animationPlayer = clips;
            islandGround = ground;
            island = islandRoot;
            patrolPoints = points;
        }

        private void Start()
        {
            // At least four patrol points and a Run clip are required; otherwise the component
            // disables itself before any link is built.
            if (!animationPlayer || !islandGround || !island || PatrolPointCount < 4 ||
                !animationPlayer.GetClip("Run"))
            {
                Debug.LogError("Moonlight needs his run clip and dry-island patrol bindings", this);
                enabled = false;
                return;
            }
            // Every unordered pair is tested once and mirrored, so links[a,b] equals links[b,a]
            // and the diagonal stays false.
            links = new bool[PatrolPointCount, PatrolPointCount];
            for (int a = 0; a < PatrolPointCount; a++)
                for (int b = a + 1; b < PatrolPointCount; b++)
                    links[a, b] = links[b, a] = Connected(a, b);
            Resolve();
            Play("Watch");
            nextChoice = Time.time + 2f;
        }

        private void Resolve()
        {
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            // The array can hold destroyed controllers until the next refresh; NearestDragon skips
            // them.
            residents = FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsSortMode.None);
            nextResolve = Time.time + 3f;
        }

        private Vector3 Point(int index) => island.TransformPoint(patrolPoints[index]);

        /// <summary>
        /// Detect the nearest active hero or resident Dragonette within caution distance.
        /// </summary>
        private Transform NearestDragon()
        {
            Transform nearest = null;
            // Squared distances avoid square roots; with cautionDistance 12 the cutoff is 144. A
            // candidate wins only when strictly closer, so on a tie the earlier one, the player
            // first, is kept.
            float best = cautionDistance * cautionDistance;
            void Consider(Transform dragon)
            {
                if (!dragon || !dragon.gameObject.activeInHierarchy) return;
                float distance = (dragon.position - transform.position).sqrMagnitude;
                if (distance >= best) return;
                best = distance;
                nearest = dragon;
            }
            Consider(player);
            foreach (var dragon in residents)
            {
                if (dragon) Consider(dragon.transform);
            }
            return nearest;
        }

        private int NearestPoint(Vector3 position)
        {
            // Ties go to the lowest index.
            int best = 0;
            float score = float.PositiveInfinity;
            for (int i = 0; i < PatrolPointCount; i++)
            {
                float distance = (Point(i) - position).sqrMagnitude;
                if (distance < score) { score = distance; best = i; }
            }
            return best;
        }

        private bool DryStep(Vector3 position, out RaycastHit hit)
        {
            // The ray starts 2 units above the point and reaches 4 units down, so it finds ground
            // within 2 units above or below it. The hit must be above height 11, slope under about
            // 39 degrees (normal.y > .78) and within .35 of the current height.
            return islandGround.Raycast(new Ray(position + Vector3.up * 2f, Vector3.down),
                out hit, 4f) && hit.point.y > 11f && hit.normal.y > .78f &&
                Mathf.Abs(hit.point.y - transform.position.y) < .35f;
        }

        private bool Connected(int a, int b)
        {
            Vector3 from = Point(a), to = Point(b);
            float distance = Vector3.Distance(from, to);
            // Pairs more than 9.5 units apart are never linked.
            if (distance > 9.5f) return false;
            // Nine samples (0, .125 … 1) along the segment must each hit dry ground within .3 of
            // the segment's own height.
            for (float f = 0f; f <= 1f; f += .125f)
            {
                Vector3 p = Vector3.Lerp(from, to, f);
                if (!islandGround.Raycast(new Ray(p + Vector3.up * 2f, Vector3.down), out var hit,
                    4f) || hit.point.y <= 11f || hit.normal.y < .78f || Mathf.Abs(hit.point.y - p.y) > .3f)
                    return false;
            }
            // A .18-radius sphere at .65 height sweeps the whole segment against all layers,
            // ignoring triggers; any hit cuts the link.
            return !Physics.SphereCast(from + Vector3.up * .65f, .18f, (to - from).normalized,
                out _, distance, ~0, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Breadth-first search from the nearest point, so routes use the fewest links, not the
        /// shortest distance. previous doubles as the visited mark, with the start pointing to
        /// itself.
        /// </summary>
        private bool Plan(int goal)
        {
            route.Clear();
            int start = NearestPoint(transform.position);
            var previous = new int[PatrolPointCount];
            System.Array.Fill(previous, -1);
            previous[start] = start;
            var queue = new Queue<int>(); queue.Enqueue(start);
            while (queue.Count > 0 && previous[goal] < 0)
            {
                int current = queue.Dequeue();
                for (int next = 0; next < PatrolPointCount; next++)
                {
                    if (previous[next] >= 0 || !links[current, next]) continue;
                    previous[next] = current; queue.Enqueue(next);
                }
            }
            // On failure the route stays cleared while target keeps its old value.
            if (previous[goal] < 0) return false;
            var path = new Stack<int>();
            // Walks back from the goal and reverses through the stack. Example: links 0–2 and 2–5,
            // goal 5 gives previous[5]=2 and previous[2]=0; pops give 2 then 5, so target=2 and
            // route={5}.
            for (int i = goal; i != start; i = previous[i]) path.Push(i);
            while (path.Count > 0) route.Enqueue(path.Pop());
            // When the goal is the start node the path is empty and the goal itself becomes the
            // target.
            target = route.Count > 0 ? route.Dequeue() : goal;
            return true;
        }

        private void ChoosePatrol()
        {
            // Head back to camp once enough exploration trips have been made.
            if (campAnchor && tripsSinceHome >= explorationTripsBeforeHome &&
                Plan(NearestPoint(campAnchor.position)))
            {
                returningHome = true; running = false; CurrentMood = Mood.Curious;
                // The 120 s, like the 70 s below, only delays the next replan; ChoosePatrol runs
                // again once it passes, even mid-route.
                nextChoice = Time.time + 120f; return;
            }
            for (int attempt = 0; attempt < 12; attempt++)
            {
                int goal = Random.Range(0, PatrolPointCount);
                // Goals closer than 18 units or unreachable are rejected; twelve failed draws fall
                // through to Pause.
                if (Vector3.Distance(Point(goal), transform.position) < 18f || !Plan(goal))
                    continue;
                tripsSinceHome++;
                returningHome = false;
                // With interval 3, choices 0, 3, 6… always run; the others run with probability
                // extraPlayfulTripChance.
                running = patrolChoices++ % Mathf.Max(1, playfulTripInterval) == 0 ||
                          Random.value < extraPlayfulTripChance;
                CurrentMood = running ? Mood.Playful : Mood.Curious;
                nextChoice = Time.time + 70f; return;
            }
            Pause();
        }

        private void Pause()
        {
            // A home visit counts only when a homeward trip ends within 2 units of the anchor
            // itself, not just at its nearest patrol point.
            if (returningHome && campAnchor &&
                Vector3.Distance(transform.position, campAnchor.position) < 2f)
            {
                HomeVisits++;
                tripsSinceHome = 0;
            }
            returningHome = false;
            target = -1; route.Clear(); running = false; CurrentMood = Mood.Relaxed;
            // Groom 35%, Sniff and Watch 32.5% each.
            Play(Random.value < .35f ? "Groom" : Random.value < .5f ? "Sniff" : "Watch");
            // The integer overload gives a whole number of seconds from 2 to 5.
            nextChoice = Time.time + Random.Range(2, 6);
        }

        private void Update()
        {
            // Skip frames while the game is paused.
            if (Time.deltaTime <= 0f) return;
            if (Time.time >= nextResolve) Resolve();
            AttentionTarget = NearestDragon();
            if (AttentionTarget)
            {
                CurrentMood = Mood.Wary;
                // Hold off new patrol choices until the dragon has been gone for a moment.
                calmAt = Time.time + 3f;
                float distance = Vector3.Distance(AttentionTarget.position,
                    transform.position);
                if (distance < retreatDistance)
                {
                    if (Time.time >= nextFearRoute)
                    {
                        // Picks the point farthest from the dragon among those 6 to 25 units from
                        // the creature; if none qualifies the current route is kept, but running
                        // is still set.
                        int best = -1; float score = 0f;
                        for (int i = 0; i < PatrolPointCount; i++)
                        {
                            float away = Vector3.Distance(Point(i), AttentionTarget.position);
                            float own = Vector3.Distance(Point(i), transform.position);
                            if (own <= 6f || own >= 25f || away <= score) continue;
                            best = i; score = away;
                        }
                        returningHome = false;
                        if (best >= 0) Plan(best);
                        // Fear routes are replanned at most every 2 s, and patrol choice waits for
                        // calmAt.
                        running = true; nextFearRoute = Time.time + 2f; nextChoice = calmAt;
                    }
                }
                else if (target < 0) Play("Watch");
            }
            else if (Time.time >= nextChoice && Time.time >= calmAt) ChoosePatrol();
            if (target < 0) return;
            Vector3 toTarget = Point(target) - transform.position; toTarget.y = 0f;
            // Arrival is measured horizontally within .45 units.
            if (toTarget.magnitude < .45f)
            {
                if (route.Count > 0) target = route.Dequeue(); else Pause();
                return;
            }
            float speed = running ? runSpeed : walkSpeed;
            // Clamping to the remaining distance keeps the step from overshooting the point.
            float step = Mathf.Min(toTarget.magnitude, speed * Time.deltaTime);
            foreach (float turn in Steering)
            {
                var direction = Quaternion.AngleAxis(turn, Vector3.up) * toTarget.normalized;
                Vector3 desired = CharacterCollisionPolicy.ResolveStep(transform,
                    transform.position, transform.position + direction * step);
                var slope = Vector3.ProjectOnPlane(desired - transform.position, Vector3.up);
                // A direction is accepted only if the resolved step moves at least .001
                // horizontally, lands on dry ground, and a sweep slightly longer than the step
                // finds nothing.
                if (slope.sqrMagnitude >= 1e-6f && DryStep(desired, out var hit) &&
                    !Physics.SphereCast(transform.position + Vector3.up * .65f, .18f, direction,
                        out _, step + .18f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Counts the full 3D distance, so height changes add to it.
                    DistanceTravelled += Vector3.Distance(transform.position, hit.point);
                    // Snaps to the ground hit, lifted slightly, and turns toward the direction
                    // laid on the surface at up to 280 degrees per second.
                    transform.position = hit.point + Vector3.up * .005f;
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(Vector3.ProjectOnPlane(direction, hit.normal),
                            hit.normal), 280f * Time.deltaTime);
                    Play(running ? "Run" : "Walk");
                    return;
                }
            }
            // All five directions were blocked, so the creature idles and may choose again after 1
            // s instead of Pause's 2–5 s.
            Pause(); nextChoice = Time.time + 1f;
        }

        private void Play(string name)
        {
            // Re-requesting the playing pose does nothing, so Update can call this every frame
            // without restarting the crossfade.
            if (pose == name && animationPlayer.IsPlaying(name)) return;
            pose = name; animationPlayer.CrossFade(name, .18f);
            if (name == "Walk") animationPlayer[name].speed = 1.25f;
        }
    }
}
