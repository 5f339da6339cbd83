/*
 * Three components used for dragonette movement and fishing. Activity slots are reserved by a
 * single dragonette with an expiring token. Furniture obstacles add themselves to a shared set and
 * deflect resident paths once their completed visual is shown. Catchable fish hide on capture and
 * reappear at their spawn pose. Slot reservations expire lazily, checked whenever a slot is
 * queried, and obstacle routing leaves the circle geometry to DragonetteCookingFire's helpers,
 * only choosing which obstacle and side to use.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    [DisallowMultipleComponent]
    public sealed class HavenActivitySlot : MonoBehaviour
    {
        [SerializeField] private HavenActivityPose pose;
        [SerializeField] private HavenActivityRole role;
        [SerializeField] private Transform approachAnchor;
        /// <summary>
        /// The reserving brain, its token and its expiry time together form one reservation; token
        /// 0 means none.
        /// </summary>
        private DragonetteActivityBrain occupant;
        private int reservationToken;
        private float reservationExpiresAt;
        /// <summary>
        /// Shared by all slots; it counts up to int.MaxValue and then wraps to 1, so an issued
        /// token is never 0.
        /// </summary>
        private static int nextReservationToken;

        public Transform ApproachAnchor => approachAnchor != null ? approachAnchor : transform;
        public bool HasFurnitureApproach => approachAnchor != null;

        /// <summary>
        /// Fixed standing point adjacent to the furniture.
        /// </summary>
        public void ConfigureFurnitureApproach(Transform approach) => approachAnchor = approach;

        public HavenActivityPose Pose => pose;
        public HavenActivityRole Role => role;
        public Transform Anchor => transform;
        /// <summary>
        /// Both getters drop an expired reservation first, so callers see the current holder.
        /// </summary>
        public DragonetteActivityBrain Occupant
        {
            get { ClearExpiredReservation(); return occupant; }
        }

        public bool IsReserved
        {
            get { ClearExpiredReservation(); return occupant != null; }
        }

        public void Configure(HavenActivityPose newPose, HavenActivityRole newRole)
        {
            pose = newPose;
            role = newRole;
        }

        /// <summary>
        /// Fails for a null participant or a slot already held. The hold lasts at least 1 s, and
        /// the returned token is needed to refresh or release it.
        /// </summary>
        public bool TryReserve(DragonetteActivityBrain participant, float durationSeconds, out int token)
        {
            token = 0;
            ClearExpiredReservation();
            if (participant == null || occupant != null) return false;
            nextReservationToken = nextReservationToken == int.MaxValue ? 1 : nextReservationToken + 1;
            occupant = participant;
            reservationToken = nextReservationToken;
            reservationExpiresAt = Time.time + Mathf.Max(1f, durationSeconds);
            token = reservationToken;
            return true;
        }

        /// <summary>
        /// Extends the hold only for the same participant and token, so a token from an earlier
        /// reservation of this slot is rejected.
        /// </summary>
        public bool RefreshReservation(DragonetteActivityBrain participant, int token, float durationSeconds)
        {
            ClearExpiredReservation();
            if (occupant != participant || reservationToken != token)
            {
                return false;
            }
            reservationExpiresAt = Time.time + Mathf.Max(1f, durationSeconds);
            return true;
        }

        /// <summary>
        /// Sets the expiry to now and re-runs the expiry check; returns true whenever participant
        /// and token match.
        /// </summary>
        public bool Release(DragonetteActivityBrain participant, int token)
        {
            ClearExpiredReservation();
            if (occupant != participant || reservationToken != token) return false;
            reservationExpiresAt = Time.time;
            ClearExpiredReservation();
            return true;
        }

        public void ForceRelease() => ClearReservation();

        private void OnDisable() => ClearReservation();

        /// <summary>
        /// An active occupant whose recovery controller reports this slot as its current furniture
        /// slot keeps the reservation past expiry. Otherwise the reservation clears when the
        /// occupant is destroyed, which Unity's null check reports, or when its time has passed.
        /// </summary>
        private void ClearExpiredReservation()
        {
            if (occupant != null && occupant.isActiveAndEnabled)
            {
                var recovery = occupant.GetComponent<DragonetteRecoveryController>();
                if (recovery.CurrentFurnitureSlot == this)
                {
                    return;
                }
            }
            if (occupant == null || Time.time >= reservationExpiresAt) ClearReservation();
        }

        private void ClearReservation()
        {
            occupant = null;
            reservationToken = 0;
            reservationExpiresAt = 0f;
        }
    }

    [DisallowMultipleComponent]
    public sealed class HavenFurnitureObstacle : MonoBehaviour
    {
        /// <summary>
        /// Every enabled obstacle, added in OnEnable and removed in OnDisable; all static queries
        /// scan this set.
        /// </summary>
        private static readonly HashSet<HavenFurnitureObstacle> Active = new HashSet<HavenFurnitureObstacle>();
        [SerializeField, Min(0f)] private float clearanceRadius;
        [SerializeField] private GameObject completedVisual;

        public void Configure(float radius, GameObject visual)
        {
            clearanceRadius = Mathf.Max(0f, radius);
            completedVisual = visual;
        }

        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);

        /// <summary>
        /// An obstacle blocks only once its completed visual is active in the hierarchy.
        /// </summary>
        private bool IsBlocking => completedVisual != null && completedVisual.activeInHierarchy;

        /// <summary>
        /// Tests the horizontal segment from → to against a circle of clearanceRadius plus 0.25 m
        /// around each blocking obstacle, using the point on the segment closest to the centre.
        /// Example: an obstacle at the origin with radius 1 and travel from (-5,0,1) to (5,0,1)
        /// gives along 0.5 and closest point (0,0,1); 1 &lt; 1.5625, so travel is blocked.
        /// </summary>
        public static bool BlocksTravel(Vector3 from, Vector3 to)
        {
            var motion = Vector3.ProjectOnPlane(to - from, Vector3.up);
            foreach (var obstacle in Active)
            {
                if (obstacle == null || !obstacle.IsBlocking || obstacle.clearanceRadius <= 0f) continue;
                var start = Vector3.ProjectOnPlane(from - obstacle.transform.position, Vector3.up);
                // A zero-length move tests only the start point.
                float along = motion.sqrMagnitude < 0.00001f ? 0f :
                    Mathf.Clamp01(-Vector3.Dot(start, motion) / motion.sqrMagnitude);
                var closest = start + motion * along;
                float radius = obstacle.clearanceRadius + 0.25f;
                if (closest.sqrMagnitude < radius * radius) return true;
            }
            return false;
        }
        /// <summary>
        /// Keeps routing around the previously chosen obstacle while it still deflects
        /// the path; otherwise picks the nearest obstacle that does.
        /// </summary>
        public static Vector3 RouteResident(
            Vector3 current, Vector3 target, ref HavenFurnitureObstacle routedObstacle, ref int side)
        {
            if (routedObstacle != null && routedObstacle.isActiveAndEnabled && routedObstacle.IsBlocking)
            {
                var sticky = DragonetteCookingFire.RouteAroundCircle(current, target,
                    routedObstacle.transform.position, routedObstacle.clearanceRadius, ref side);
                // A result equal to target means this obstacle no longer deflects the path, so the
                // sticky choice is dropped.
                if ((sticky - target).sqrMagnitude > 0.0001f)
                {
                    return sticky;
                }
            }

            routedObstacle = null;
            side = 0;
            // Among blocking obstacles that change the route, the one whose centre is horizontally
            // nearest to current wins, and its side and detour are kept. If none changes it,
            // target is returned with routedObstacle null and side 0.
            float closest = float.PositiveInfinity;
            var route = target;
            foreach (var obstacle in Active)
            {
                if (obstacle == null || !obstacle.IsBlocking || obstacle.clearanceRadius <= 0f) continue;
                int candidateSide = 0;
                var candidateRoute = DragonetteCookingFire.RouteAroundCircle(current, target,
                    obstacle.transform.position, obstacle.clearanceRadius, ref candidateSide);
                float distance = Vector3.ProjectOnPlane(
                    current - obstacle.transform.position, Vector3.up).sqrMagnitude;
                if ((candidateRoute - target).sqrMagnitude < 0.0001f || distance >= closest) continue;
                closest = distance;
                routedObstacle = obstacle;
                side = candidateSide;
                route = candidateRoute;
            }
            return route;
        }

        /// <summary>
        /// Radius boundaries only replace the proposed waypoint.
        /// </summary>
        public static Vector3 ResolveResidentStep(Vector3 current, Vector3 proposed)
        {
            // Each completed obstacle adjusts the step in turn, each seeing the previous result.
            // Unlike the routing methods, this does not skip a zero radius.
            foreach (var obstacle in Active)
            {
                if (obstacle != null && obstacle.completedVisual != null &&
                    obstacle.completedVisual.activeInHierarchy)
                {
                    proposed = DragonetteCookingFire.ResolveStepAroundCircle(
                        current, proposed, obstacle.transform.position, obstacle.clearanceRadius);
                }
            }
            return proposed;
        }
    }

    /// <summary>
    /// Catchable fish. Capture hides the object briefly, then restores the same
    /// object at its spawn pose.
    /// </summary>
    public sealed class RespawningCatchableFish : MonoBehaviour
    {
        [SerializeField, Min(2f)] private float respawnSeconds = 12f;
        private Renderer[] renderers;
        private Collider[] colliders;
        private FishAlive.FishMotion[] motions;
        private Vector3 spawnLocalPosition;
        private Quaternion spawnLocalRotation;

        public float RespawnSeconds => respawnSeconds;
        /// <summary>
        /// Guppy when the object name contains "guppy" in any letter case, otherwise Clownfish.
        /// </summary>
        public FantasyFishSpecies Species
        {
            get
            {
                return name.IndexOf("guppy", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? FantasyFishSpecies.Guppy
                    : FantasyFishSpecies.Clownfish;
            }
        }
        public bool IsAvailable { get; private set; } = true;

        /// <summary>
        /// The respawn delay is held at 2 s or more.
        /// </summary>
        public void Configure(float newRespawnSeconds)
        {
            respawnSeconds = Mathf.Max(2f, newRespawnSeconds);
        }

        /// <summary>
        /// The spawn pose is stored in local values, so a respawn returns the fish to the same
        /// place relative to its parent.
        /// </summary>
        private void Awake()
        {
            CacheParts();
            spawnLocalPosition = transform.localPosition;
            spawnLocalRotation = transform.localRotation;
        }

        /// <summary>
        /// Returns false if the fish is already caught, so it cannot be taken twice before
        /// respawning. Parts are cached here as well, in case Capture runs before Awake.
        /// </summary>
        public bool Capture()
        {
            if (!IsAvailable) return false;
            if (renderers == null) CacheParts();
            IsAvailable = false;
            SetVisible(false);
            StartCoroutine(RespawnAfterDelay());
            return true;
        }

        /// <summary>
        /// Cancels the pending delayed respawn before restoring, so it cannot fire later.
        /// </summary>
        public void RespawnImmediatelyForTests()
        {
            StopAllCoroutines();
            Respawn();
        }

        private IEnumerator RespawnAfterDelay()
        {
            yield return new WaitForSeconds(respawnSeconds);
            Respawn();
        }

        /// <summary>
        /// The pose is restored while the fish is still hidden; parts are shown next, and only then
        /// is the fish marked available.
        /// </summary>
        private void Respawn()
        {
            transform.localPosition = spawnLocalPosition;
            transform.localRotation = spawnLocalRotation;
            SetVisible(true);
            IsAvailable = true;
        }

        /// <summary>
        /// Includes components on inactive children.
        /// </summary>
        private void CacheParts()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
            colliders = GetComponentsInChildren<Collider>(true);
            motions = GetComponentsInChildren<FishAlive.FishMotion>(true);
        }

        /// <summary>
        /// Turning off renderers, colliders and FishMotion hides the fish, stops hits and halts its
        /// motion. The GameObject stays active, so the respawn coroutine keeps running.
        /// </summary>
        private void SetVisible(bool visible)
        {
            foreach (var target in renderers)
            {
                if (target != null) target.enabled = visible;
            }
            foreach (var target in colliders)
            {
                if (target != null) target.enabled = visible;
            }
            foreach (var target in motions)
            {
                if (target != null) target.enabled = visible;
            }
        }
    }
}
