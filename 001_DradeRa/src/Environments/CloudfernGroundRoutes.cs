/*
 * Reads corridor polylines from a JSON text asset on enable, checks them, builds a world-space
 * bounding box with a margin, and registers the instance in a static set. The static queries walk
 * every registered layout. IsGathering and TryProjectGatheringTarget depend on an actor standing
 * on flat native terrain near a receiving bank or perch point. IsNear measures horizontal distance
 * to the corridor segments. The layout asset must be assigned before the component is enabled,
 * because parsing happens only in OnEnable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>Bounded gathering corridors loaded from an authored JSON layout, with optional receiving-bank
    /// and perch meeting points checked against the native terrain collider.</summary>
    [DisallowMultipleComponent]
    public sealed class CloudfernGroundRoutes : MonoBehaviour
    {
        /// <summary>
        /// Shared registry for all the static queries; an instance joins it only after its layout
        /// passes every check, and it leaves on disable.
        /// </summary>
        private static readonly HashSet<CloudfernGroundRoutes> Active = new HashSet<CloudfernGroundRoutes>();
        [SerializeField] private TextAsset layout;
        [System.Serializable] private sealed class Route
        {
            public float width;
            public Vector3[] points;
        }
        [System.Serializable] private sealed class Layout
        {
            public Route[] routes;
            public Vector3[] crossingBanks;
            public Vector3 perchCentre;
        }
        private Route[] routes;
        private Bounds bounds;
        /// <summary>
        /// Both stay null when the layout does not define them.
        /// </summary>
        private Vector3? receivingBank, perchMeeting;
        private TerrainCollider nativeGround;
        private const float ReceivingBankRadius = 2f;
        private const float PerchMeetingRadius = 1.5f;
        private const float NativeFootingTolerance = 1.1f;
        private const float GatheringTargetRadius = 8f;
        private const float MaximumTargetHeightCorrection = 2f;

        private void OnEnable()
        {
            // Cleared first so that a layout that fails a later check leaves routes null and the
            // queries skip this instance.
            routes = null;
            if (layout == null) { Debug.LogWarning("Cloudfern ground corridors require their authored layout.", this); return; }
            Layout parsed = JsonUtility.FromJson<Layout>(layout.text);
            // One to eight routes are accepted.
            if (parsed?.routes == null || parsed.routes.Length == 0 || parsed.routes.Length > 8)
            { Debug.LogWarning("Invalid bounded Cloudfern route layout.", this); return; }
            bool first = true;
            foreach (Route route in parsed.routes)
            {
                // Width must be from 1 to 16 and a route must have 2 to 128 samples; one bad route
                // rejects the whole layout.
                if (route.width < 1f || route.width > 16f || route.points == null || route.points.Length < 2 || route.points.Length > 128)
                { Debug.LogWarning("Invalid Cloudfern corridor width or samples.", this); return; }
                foreach (Vector3 point in route.points)
                {
                    if (float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.y)
                        || float.IsInfinity(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.z))
                    { Debug.LogWarning("Non-finite Cloudfern route sample.", this); return; }
                    Vector3 world = transform.TransformPoint(point);
                    // The first sample seeds a zero-size box so the origin is not pulled into the
                    // bounds.
                    if (first) { bounds = new Bounds(world, Vector3.zero); first = false; }
                    else bounds.Encapsulate(world);
                }
            }
            // Only the second entry of exactly two banks becomes the receiving bank.
            receivingBank = parsed.crossingBanks?.Length == 2 ? transform.TransformPoint(parsed.crossingBanks[1]) : (Vector3?)null;
            // A perch centre within 1 unit of the local origin, including an absent JSON field,
            // counts as no perch.
            perchMeeting = parsed.perchCentre.sqrMagnitude > 1f ? transform.TransformPoint(parsed.perchCentre) : (Vector3?)null;
            // The terrain collider is looked up only when a meeting point exists; without it
            // OnGatheringGround always returns false.
            nativeGround = receivingBank.HasValue || perchMeeting.HasValue ? GetComponentInChildren<TerrainCollider>() : null;
            // Expand adds to the full size, so the box grows by 8 units horizontally and 4
            // vertically on each side.
            bounds.Expand(new Vector3(16f, 8f, 16f));
            routes = parsed.routes;
            Active.Add(this);
        }
        private void OnDisable() => Active.Remove(this);

        /// <summary>
        /// True only when the actor is within 2 units horizontally of the receiving bank or within
        /// 1.5 of the perch, a ray from 2 units above travelling 4 down hits the native terrain,
        /// the actor is within 1.1 vertically of the hit, and the normal's y is at least 0.8, a
        /// slope of roughly 37 degrees or less.
        /// </summary>
        private bool OnGatheringGround(Transform actor)
        {
            if (nativeGround != null
                && ((receivingBank.HasValue
                    && Vector3.ProjectOnPlane(actor.position - receivingBank.Value, Vector3.up).magnitude <= ReceivingBankRadius)
                    || (perchMeeting.HasValue
                        && Vector3.ProjectOnPlane(actor.position - perchMeeting.Value, Vector3.up).magnitude <= PerchMeetingRadius))
                && nativeGround.Raycast(new Ray(actor.position + Vector3.up * 2f, Vector3.down), out RaycastHit native, 4f)
                && Mathf.Abs(actor.position.y - native.point.y) < NativeFootingTolerance)
            {
                return native.normal.y >= 0.8f;
            }
            return false;
        }

        /// <summary>
        /// The corridors themselves are not consulted here; only the bounds test and the
        /// meeting-point footing decide the result.
        /// </summary>
        public static bool IsGathering(Transform actor)
        {
            if (actor == null) return false;
            foreach (CloudfernGroundRoutes layout in Active)
            {
                if (layout == null || !layout.isActiveAndEnabled || layout.routes == null || !layout.bounds.Contains(actor.position)) continue;
                if (layout.OnGatheringGround(actor)) return true;
            }
            return false;
        }

        /// <summary>
        /// The target must be finite and no more than 8 units horizontally from the leader, and the
        /// leader must stand on gathering ground. On any failure the out value is the unchanged
        /// target.
        /// </summary>
        public static bool TryProjectGatheringTarget(Transform leader, Vector3 target, out Vector3 projected)
        {
            projected = target;
            if (leader == null || float.IsNaN(target.x) || float.IsInfinity(target.x) || float.IsNaN(target.y)
                || float.IsInfinity(target.y) || float.IsNaN(target.z) || float.IsInfinity(target.z)
                || Vector3.ProjectOnPlane(target - leader.position, Vector3.up).magnitude > GatheringTargetRadius)
                return false;
            foreach (CloudfernGroundRoutes layout in Active)
            {
                if (layout == null || !layout.isActiveAndEnabled || layout.routes == null || !layout.bounds.Contains(leader.position)) continue;
                // nativeGround is non-null at this point because OnGatheringGround already
                // required it. The ray starts 3 units above the target and reaches 6, so a target
                // at y 10 over ground at 11.5 projects to 11.5, while a 2.5 difference is
                // rejected.
                if (layout.OnGatheringGround(leader)
                    && layout.nativeGround.Raycast(new Ray(target + Vector3.up * (MaximumTargetHeightCorrection + 1f), Vector3.down), out RaycastHit ground, MaximumTargetHeightCorrection + 4f)
                    && ground.normal.y >= 0.8f
                    && Mathf.Abs(ground.point.y - target.y) <= MaximumTargetHeightCorrection)
                { projected = ground.point; return true; }
            }
            return false;
        }

        /// <summary>
        /// True when the actor lies within the smaller of radius and half the corridor width of any
        /// segment horizontally, and within 3 units vertically.
        /// </summary>
        public static bool IsNear(Transform actor, float radius)
        {
            if (actor == null || radius <= 0f) return false;
            foreach (CloudfernGroundRoutes layout in Active)
            {
                if (layout == null || !layout.isActiveAndEnabled || layout.routes == null || !layout.bounds.Contains(actor.position)) continue;
                // An actor standing on the perch meeting point's ground is not counted as near
                // this layout's corridors.
                if (layout.perchMeeting.HasValue && Vector3.ProjectOnPlane(actor.position - layout.perchMeeting.Value, Vector3.up).magnitude <= PerchMeetingRadius
                    && layout.OnGatheringGround(actor))
                    continue;
                foreach (Route route in layout.routes)
                    for (int i = 1; i < route.points.Length; i++)
                    {
                        Vector3 a = layout.transform.TransformPoint(route.points[i - 1]);
                        Vector3 b = layout.transform.TransformPoint(route.points[i]);
                        Vector3 flat = Vector3.ProjectOnPlane(b - a, Vector3.up);
                        // Projects the actor onto the flattened segment and clamps to its ends;
                        // the 0.001 floor prevents a divide by zero when the two samples share x
                        // and z. For a from (0,0,0) to (10,0,0) and an actor at (4,1,2), t is 0.4
                        // and the centre is (4,0,0).
                        float t = Mathf.Clamp01(Vector3.Dot(Vector3.ProjectOnPlane(actor.position - a, Vector3.up), flat) / Mathf.Max(.001f, flat.sqrMagnitude));
                        Vector3 centre = Vector3.Lerp(a, b, t);
                        // Continuing that case: 1 unit vertically and 2 horizontally counts as
                        // near when radius is 5 and width 6, because the limit is min(5, 3) = 3.
                        if (Mathf.Abs(actor.position.y - centre.y) <= 3f
                            && Vector3.ProjectOnPlane(actor.position - centre, Vector3.up).magnitude <= Mathf.Min(radius, route.width * .5f))
                            return true;
                    }
            }
            return false;
        }
    }
}
