using UnityEngine;

namespace FishAlive
{
    /// <summary>
    /// Swims one fish after its school's target: it turns toward the target, wanders when close,
    /// steers round obstacles ahead and, once hard limits are set, never leaves their box.
    /// </summary>
    public sealed class FishMotion : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField, Min(0.01f)] private float speed = 0.8f;
        [SerializeField, Min(0.1f)] private float turnSpeed = 2.5f;
        [SerializeField, Min(0.01f)] private float bodyRadius = 0.12f;
        [SerializeField, Min(0.1f)] private float wanderRadius = 1.2f;

        private Avoidance avoidance;
        private bool hardLimits;
        private Vector3 limitMin;
        private Vector3 limitMax;
        private Vector3 wanderOffset;
        private float nextWanderAt;

        /// <summary>Keeps the fish inside the world-space box from min to max.</summary>
        public void EnableHardLimits(Vector3 min, Vector3 max)
        {
            limitMin = Vector3.Min(min, max);
            limitMax = Vector3.Max(min, max);
            hardLimits = true;
            transform.position = Clamp(transform.position);
        }

        private void Awake()
        {
            avoidance = new Avoidance(bodyRadius, transform) { drawDebug = false };
            // Without an assigned target the fish follows the school's meander target beside it.
            if (target == null && transform.parent != null)
            {
                FishSchoolMeanderTarget school = transform.parent.GetComponentInChildren<FishSchoolMeanderTarget>(true);
                if (school != null) target = school.transform;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (Time.time >= nextWanderAt)
            {
                nextWanderAt = Time.time + Random.Range(1.5f, 3.5f);
                wanderOffset = Vector3.Scale(Random.insideUnitSphere, new Vector3(1f, 0.25f, 1f)) * wanderRadius;
            }

            Vector3 goal = (target != null ? target.position : transform.position + transform.forward) + wanderOffset;
            if (hardLimits) goal = Clamp(goal);
            Vector3 desired = goal - transform.position;
            if (desired.sqrMagnitude < 0.0001f) desired = transform.forward;
            // With no clear way found, FindAWay turns the fish straight back.
            if (avoidance.IsObstacleAhead(speed)) desired = avoidance.FindAWay(speed).Item2;

            Quaternion look = Quaternion.LookRotation(desired.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, look, Mathf.Clamp01(turnSpeed * dt));
            Vector3 next = transform.position + transform.forward * (speed * dt);
            transform.position = hardLimits ? Clamp(next) : next;
        }

        private Vector3 Clamp(Vector3 point)
        {
            return new Vector3(
                Mathf.Clamp(point.x, limitMin.x, limitMax.x),
                Mathf.Clamp(point.y, limitMin.y, limitMax.y),
                Mathf.Clamp(point.z, limitMin.z, limitMax.z));
        }
    }
}
