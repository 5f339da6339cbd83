/*
 * Casts a ray and returns the nearest hit that is not part of a given owner's transform hierarchy.
 * It ignores triggers and reuses one static buffer of 16 hits for every call, so it allocates no
 * array per query.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    public static class SnowGroundProbe
    {
        private const int MaximumHits = 16;
        private static readonly RaycastHit[] Hits = new RaycastHit[MaximumHits];

        public static bool RaycastIgnoringHierarchy(Transform owner, Vector3 origin, Vector3 direction,
            float distance, int layerMask, out RaycastHit closestHit)
        {
            closestHit = default;
            var count = Physics.RaycastNonAlloc(origin, direction, Hits, distance, layerMask,
                QueryTriggerInteraction.Ignore);
            var closestDistance = float.PositiveInfinity;
            var found = false;
            // RaycastNonAlloc results are not sorted by distance, so the loop keeps the minimum
            // itself. Hits past the buffer's 16 slots are never seen.
            for (var i = 0; i < count; i++)
            {
                var candidate = Hits[i];
                if (candidate.collider == null || BelongsToOwner(candidate.transform, owner)) continue;
                if (candidate.distance >= closestDistance) continue;
                closestDistance = candidate.distance;
                closestHit = candidate;
                found = true;
            }
            return found;
        }

        private static bool BelongsToOwner(Transform candidate, Transform owner)
        {
            if (candidate == null || owner == null) return false;
            // Excludes the owner, its descendants and its ancestors, so a probe from a child or
            // parent does not hit its own body.
            return candidate == owner || candidate.IsChildOf(owner) || owner.IsChildOf(candidate);
        }
    }
}
