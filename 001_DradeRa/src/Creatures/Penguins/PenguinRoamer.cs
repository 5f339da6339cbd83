/*
 * Moves one placed penguin around its home on the NavMesh. Start checks its references, seeds a
 * private random generator and registers a baby with its guardian. Each Update adds up distance
 * travelled, switches the animator between Idle and Waddle with a speed that matches movement,
 * holds a guardian whose baby has strayed, detects arrivals and stalls, and picks a new
 * destination when the decision time comes. ChooseDestination makes up to 24 random tries, keeping
 * only a point whose full path stays inside the home circle and height band. DistanceTravelled,
 * DestinationsReached and Scurries are read by the review.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace DradeRa.Creatures.Penguins
{
    // Gives each baked cave penguin an independent little colony route without
    // replacing its visible animation or taking cleanup ownership of the placed rig.
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class PenguinRoamer : MonoBehaviour
    {
        [SerializeField] PenguinRoamingProfile profile;
        [SerializeField] Animator animator;
        [SerializeField] bool baby;
        [SerializeField] PenguinRoamer guardian;
        [SerializeField] Vector3 home;
        [SerializeField, Min(1f)] float homeRadius = 5f;
        /// <summary>
        /// The same seed always gives the same sequence of pauses, angles and distances for this
        /// penguin.
        /// </summary>
        [SerializeField] int seed = 1;

        NavMeshAgent agent;
        NavMeshPath path;
        /// <summary>
        /// Set by the baby's Start on its guardian; if several babies share one guardian, the last
        /// to start is the one tracked.
        /// </summary>
        PenguinRoamer dependent;
        System.Random random;
        Vector3 previous;
        /// <summary>
        /// nextDecision is the game time of the next choice; the other two measure distance and
        /// time since the current leg began, for stall checks.
        /// </summary>
        float nextDecision, travelSinceDecision, movementSeconds;
        bool walking, travelling;
        readonly int idleHash = Animator.StringToHash("Idle");
        readonly int walkHash = Animator.StringToHash("Waddle");

        public bool IsBaby => baby;
        public PenguinRoamer Guardian => baby ? guardian : null;
        public Vector3 Home => home;
        public float HomeRadius => homeRadius;
        public float DistanceTravelled { get; private set; }
        public int DestinationsReached { get; private set; }
        public int Scurries { get; private set; }
        public Animator Animator => animator;
        /// <summary>
        /// Falls back to GetComponent so the agent can be read before Start has cached it.
        /// </summary>
        public NavMeshAgent Agent => agent ? agent : GetComponent<NavMeshAgent>();
        public PenguinRoamingProfile Profile => profile;

        /// <summary>
        /// Must run before Start, which reads these fields; an adult's guardian is always cleared.
        /// </summary>
        public void Configure(PenguinRoamingProfile settings, Animator animation, bool isBaby,
            Vector3 centre, float radius, int randomSeed, PenguinRoamer parent)
        {
            profile = settings; animator = animation; baby = isBaby; home = centre;
            homeRadius = radius; seed = randomSeed; guardian = isBaby ? parent : null;
        }

        void Start()
        {
            agent = GetComponent<NavMeshAgent>();
            agent.enabled = true;
            // && binds tighter than ||, so "baby && !guardian" fails only a baby that has no
            // guardian.
            if (!profile || !animator || !animator.runtimeAnimatorController ||
                baby && !guardian || !agent.isOnNavMesh) {
                Debug.LogError("Penguin needs its profile, animator, cave navigation and (for babies) guardian: " + name, this);
                enabled = false; return;
            }
            random = new System.Random(seed); path = new NavMeshPath(); previous = transform.position;
            if (baby) guardian.dependent = this;
            agent.speed = profile.WalkSpeed; agent.isStopped = true;
            // Random first decision times and idle start phases keep the penguins from moving in
            // step.
            nextDecision = Time.time + Range(.2f, 2f);
            animator.Play(idleHash, 0, Range(0, 1));
        }

        void Update()
        {
            if (!agent.isOnNavMesh) { Debug.LogError("Penguin lost its cave navigation: " + name, this); enabled = false; return; }
            float distance = Vector3.Distance(previous, transform.position);
            DistanceTravelled += distance; travelSinceDecision += distance; previous = transform.position;
            float speed = agent.velocity.magnitude; bool moving = speed > .025f;
            if (moving != walking) { walking = moving; animator.CrossFadeInFixedTime(walking ? walkHash : idleHash, .16f); }
            // Animator speed is ground speed divided by the clip's ground speed: walking at 0.38
            // with AnimationSpeed 0.24 gives about 1.58, clamped to 0.3–3.5.
            animator.speed = walking ? Mathf.Clamp(speed / profile.AnimationSpeed, .3f, 3.5f) : 1f;

            // A guardian whose baby is more than GuardianDistance + 1 away (3.8 by default) stops
            // and checks again every half second, skipping arrival and decision logic.
            if (dependent && Vector3.Distance(transform.position, dependent.transform.position) >
                profile.GuardianDistance + 1f) {
                if (travelling) Pause();
                nextDecision = Time.time + .5f; return;
            }

            if (travelling && !agent.pathPending) {
                movementSeconds += Time.deltaTime;
                // Arrival is ignored for the first 0.1 seconds of a leg; each arrival counts
                // toward DestinationsReached.
                if (movementSeconds > .1f && agent.remainingDistance <=
                    agent.stoppingDistance + .06f) { DestinationsReached++; Pause(); }
                else if (movementSeconds >= 5f) { if (travelSinceDecision < .15f ||
                    agent.pathStatus != NavMeshPathStatus.PathComplete) Pause();
                    movementSeconds = 0; travelSinceDecision = 0; }
            }
            if (Time.time < nextDecision) return;
            // A baby farther than GuardianDistance from its guardian always gets a catch-up leg,
            // even while already travelling.
            if (baby && guardian && Vector3.Distance(transform.position, guardian.transform.position) >
                profile.GuardianDistance) { ChooseDestination(true); nextDecision = Time.time + 1f; return; }
            if (!travelling) ChooseDestination(false);
            else nextDecision = Time.time + 1f;
        }

        void Pause()
        {
            travelling = false; agent.ResetPath(); agent.isStopped = true;
            // Each pause lasts a random time between PauseSeconds.x and PauseSeconds.y.
            nextDecision = Time.time + Range(profile.PauseSeconds.x, profile.PauseSeconds.y);
        }

        void ChooseDestination(bool catchUp)
        {
            bool scurry = catchUp || random.NextDouble() < profile.ScurryChance;
            for (int attempt = 0; attempt < 24; attempt++) {
                // Babies pick points around their guardian, adults around themselves.
                Vector3 origin = baby && guardian ? guardian.transform.position : transform.position;
                float angle = Range(0, Mathf.PI * 2f);
                float distance = catchUp ? Range(.6f, 1f) :
                    baby ? Range(.9f, 1.8f) : Range(profile.LegDistance.x, profile.LegDistance.y);
                var candidate = origin + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
                if (!NavMesh.SamplePosition(candidate, out var sample, .7f, agent.areaMask)) continue;
                // A point is rejected if it lies outside the home radius, more than 0.65 above or
                // below home, or under 0.8 from the penguin.
                if (Vector3.Distance(sample.position, home) > homeRadius) continue;
                if (Mathf.Abs(sample.position.y - home.y) > .65f) continue;
                if (Vector3.Distance(sample.position, transform.position) < .8f) continue;
                if (!agent.CalculatePath(sample.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                // Every path corner must also stay in the home circle, with 0.2 slack, and in the
                // height band, so a route cannot leave home on its way.
                bool contained = true; foreach (var corner in path.corners)
                    if (Vector3.Distance(corner, home) > homeRadius + .2f ||
                        Mathf.Abs(corner.y - home.y) > .65f) contained = false;
                if (!contained) continue;
                agent.speed = scurry ? profile.ScurrySpeed : profile.WalkSpeed;
                if (!agent.SetPath(path)) continue;
                agent.isStopped = false; travelling = true;
                if (scurry) Scurries++;
                travelSinceDecision = 0; movementSeconds = 0; nextDecision = Time.time + 1f; return;
            }
            // After 24 failed tries it tries again 0.75 seconds later.
            nextDecision = Time.time + .75f;
        }

        /// <summary>
        /// Uses the per-penguin System.Random, so results do not depend on UnityEngine.Random.
        /// </summary>
        float Range(float minimum, float maximum) => Mathf.Lerp(minimum, maximum, (float)random.NextDouble());
    }
}
