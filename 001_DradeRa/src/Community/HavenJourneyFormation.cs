/*
 * Computes leader-relative offsets for a party of one to three companions on foot, in flight or
 * swimming, and turns any offset into a world point by rotating it with the leader's level
 * heading. It also keeps a spaced trail of recent leader positions. Record fills that trail, and
 * TryBehind, TryDistanceBehind and TryNext walk the same stored points. They find a point a given
 * route distance back, how far back along the route an actor stands, and where an actor should
 * steer next. Slot holds the argument checks that the flight and swimming variants reuse.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Holds companion formations without merging companion bodies.
    /// </summary>
    public static class HavenJourneyFormation
    {
        /// <summary>
        /// In the result, x is sideways and negative z is behind the leader. largestCompanion.x is
        /// body width and .y is body depth. With leader 2, depth 1, width 1 and clearance 0.5, the
        /// rank is 2. Indices 0 and 1 land at x −0.75 and x 0.75 with z −2, and index 2 lands at z
        /// −3.5.
        /// </summary>
        public static Vector3 Slot(int index, int count, Vector2 largestCompanion, float leaderLength, float clearance)
        {
            // Zero, negative, NaN or infinite sizes are rejected as well as parties outside one to
            // three.
            if (count < 1 || count > 3 || index < 0 || index >= count ||
                !FinitePositive(largestCompanion.x) || !FinitePositive(largestCompanion.y) ||
                !FinitePositive(leaderLength) || !FinitePositive(clearance))
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Formation needs a valid party and finite body dimensions.");
            }
            // Half of each body length plus clearance keeps the leader's and companion's bodies
            // from overlapping.
            float rank = (leaderLength + largestCompanion.y) * 0.5f + clearance;
            if (count == 1)
            {
                return new Vector3(0, 0, -rank);
            }
            float lateral = (largestCompanion.x + clearance) * 0.5f;
            if (index < 2)
            {
                return new Vector3(index == 0 ? -lateral : lateral, 0, -rank);
            }
            // The third companion stands one companion depth plus clearance behind the first rank,
            // centred.
            return new Vector3(0, 0, -rank - largestCompanion.y - clearance);
        }

        public static Vector3 WorldTarget(Vector3 leaderPosition, Vector3 leaderForward, Vector3 slot)
        {
            // Flattening keeps a pitched leader from tilting the formation. A vertical or zero
            // forward falls back to world forward so LookRotation gets a usable direction.
            Vector3 forward = Vector3.ProjectOnPlane(leaderForward, Vector3.up);
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            return leaderPosition + Quaternion.LookRotation(forward.normalized, Vector3.up) * slot;
        }

        public static Vector3 FlightSlot(int index, int count, Vector2 envelope, float playerLength, float clearance)
        {
            // Called only for its argument checks; the returned slot is discarded.
            Slot(index, count, envelope, playerLength, clearance);
            float rearAndFrontClearance = (playerLength + envelope.y) * 0.5f + clearance;
            // In flight index 0 leads. With player 2, depth 1, width 1 and clearance 0.5, it sits
            // 2 ahead. Odd indices go 1.5 left and even ones 1.5 right, both at z −1.2.
            if (index == 0) return new Vector3(0, 0, rearAndFrontClearance);
            float side = envelope.x + clearance;
            return new Vector3(index % 2 == 1 ? -side : side, 0, -rearAndFrontClearance * 0.6f);
        }

        public static Vector3 SwimmingSlot(int index, int count, Vector2 envelope, float playerLength, float clearance)
        {
            Vector3 slot = Slot(index, count, envelope, playerLength, clearance);
            // Narrows the walking slot to three quarters of its width and pulls each higher index
            // further back. Index 2 in the example above goes from z −3.5 to −4.55.
            return new Vector3(slot.x * 0.75f, 0, slot.z - index * (envelope.y + clearance) * 0.35f);
        }

        private static bool FinitePositive(float value)
            => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Follows the player's recent route at a requested distance.
    /// </summary>
    public sealed class HavenJourneyTrail
    {
        /// <summary>
        /// Ordered oldest first, so the last element is the newest sample.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
        private readonly int capacity;
        private readonly float sampleDistance;
        private readonly float maximumStep;

        public int Count => points.Count;
        public float SampleDistance => sampleDistance;

        public HavenJourneyTrail(int capacity, float sampleDistance, float maximumStep)
        {
            // maximumStep must exceed sampleDistance, or every move would be either skipped or
            // treated as a jump.
            if (capacity < 2 || sampleDistance <= 0f || maximumStep <= sampleDistance)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            this.capacity = capacity; this.sampleDistance = sampleDistance; this.maximumStep = maximumStep;
        }

        public void Clear() => points.Clear();

        /// <summary>
        /// Non-finite positions are ignored. A move longer than maximumStep is treated as a jump
        /// and restarts the trail, so no route bridges it. Moves shorter than sampleDistance are
        /// skipped, which keeps samples at least that far apart. Past capacity, the oldest point is
        /// dropped.
        /// </summary>
        public void Record(Vector3 position)
        {
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return;
            if (points.Count > 0)
            {
                float distance = Vector3.Distance(position, points[points.Count - 1]);
                if (distance > maximumStep) { points.Clear(); }
                else if (distance < sampleDistance) return;
            }
            points.Add(position);
            if (points.Count > capacity) points.RemoveAt(0);
        }

        /// <summary>
        /// Walks from the leader back through newest to oldest points, subtracting each 3D segment
        /// length. With the leader at z 0, points at −1 then −3, and a distance of 2, the first
        /// step leaves 1. Halfway along the next segment gives z −2. Returns false with the leader
        /// position when the trail is too short.
        /// </summary>
        public bool TryBehind(Vector3 leaderPosition, float distance, out Vector3 target)
        {
            target = leaderPosition;
            if (distance < 0f || !float.IsFinite(distance)) return false;
            Vector3 next = leaderPosition;
            for (int index = points.Count - 1; index >= 0; index--)
            {
                float step = Vector3.Distance(next, points[index]);
                if (step >= distance && step > 0f) { target = Vector3.Lerp(next, points[index], distance / step); return true; }
                distance -= step; next = points[index];
            }
            return false;
        }

        /// <summary>
        /// Projects the actor horizontally onto each segment from the leader backwards. It reports
        /// the route length from the leader to the closest projection.
        /// </summary>
        public bool TryDistanceBehind(Vector3 actor, Vector3 leader, out float behind)
        {
            behind = 0f;
            if (points.Count < 2) return false;
            float nearest = float.PositiveInfinity;
            float distance = 0f;
            Vector3 segmentEnd = leader;
            for (int index = points.Count - 1; index >= 0; index--)
            {
                Vector3 segment = Vector3.ProjectOnPlane(segmentEnd - points[index], Vector3.up);
                float length = segment.magnitude;
                float amount = length > 0.0001f ? Mathf.Clamp01(Vector3.Dot(actor - points[index], segment) / (length * length)) : 0f;
                Vector3 candidate = Vector3.Lerp(points[index], segmentEnd, amount);
                float offset = Vector3.ProjectOnPlane(actor - candidate, Vector3.up).sqrMagnitude;
                if (offset < nearest)
                {
                    nearest = offset;
                    // length times (1 − amount) is the part of this segment between the projection
                    // and its leader-side end.
                    behind = distance + length * (1f - amount);
                }
                distance += length;
                segmentEnd = points[index];
            }
            // Stays infinite only when every offset was non-finite, as with a non-finite actor.
            return float.IsFinite(nearest);
        }

        /// <summary>
        /// Finds the segments horizontally nearest the actor and the destination. Within 0.4 units
        /// (0.16 squared), a later segment replaces an earlier one. Once two points exist it always
        /// returns true. The target stays the destination when the actor is within 1 unit of it or
        /// on the same segment. An actor more than 0.4 off the trail is sent back to its
        /// projection.
        /// </summary>
        public bool TryNext(Vector3 actor, Vector3 destination, out Vector3 target)
        {
            target = destination;
            if (points.Count < 2) return false;
            int actorSegment = 0, destinationSegment = 0;
            float nearestActor = float.PositiveInfinity, nearestDestination = float.PositiveInfinity;
            Vector3 actorProjection = points[0];
            for (int index = 0; index < points.Count - 1; index++)
            {
                Vector3 direction = Vector3.ProjectOnPlane(points[index + 1] - points[index], Vector3.up);
                float amount = direction.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(actor - points[index], direction) / direction.sqrMagnitude) : 0f;
                Vector3 actorPoint = Vector3.Lerp(points[index], points[index + 1], amount);
                float actorOffset = Vector3.ProjectOnPlane(actor - actorPoint, Vector3.up).sqrMagnitude;
                if (actorOffset <= nearestActor || actorOffset <= 0.16f && nearestActor <= 0.16f)
                {
                    nearestActor = actorOffset; actorSegment = index; actorProjection = actorPoint;
                }
                float destinationAmount = direction.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(destination - points[index], direction) / direction.sqrMagnitude) : 0f;
                Vector3 destinationPoint = Vector3.Lerp(points[index], points[index + 1], destinationAmount);
                float destinationOffset = Vector3.ProjectOnPlane(destination - destinationPoint, Vector3.up).sqrMagnitude;
                if (destinationOffset <= nearestDestination || destinationOffset <= 0.16f && nearestDestination <= 0.16f)
                {
                    nearestDestination = destinationOffset; destinationSegment = index;
                }
            }
            if (Vector3.ProjectOnPlane(actor - destination, Vector3.up).sqrMagnitude <= 1f) return true;
            if (nearestActor > 0.16f) { target = actorProjection; return true; }
            if (destinationSegment == actorSegment) return true;
            int direction2 = destinationSegment >= actorSegment ? 1 : -1;
            // Going forward starts at the actor segment's far end, and going backward at its
            // start. The first point more than 0.4 away becomes the target. If none qualifies, the
            // destination stays.
            for (int index = actorSegment + (direction2 > 0 ? 1 : 0); index >= 0 && index < points.Count; index += direction2)
            {
                if (Vector3.ProjectOnPlane(points[index] - actor, Vector3.up).sqrMagnitude > 0.16f)
                {
                    target = points[index]; return true;
                }
            }
            return true;
        }
    }
}
