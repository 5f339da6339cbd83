using DradeRa.Creatures.Dragonettes;
using DradeRa.CharacterReview;
using UnityEngine;

namespace DradeRa.Combat
{
    // Deterministic shot geometry. It reads authored developmental range; it never owns body/capsule constants.
    public static class DragonFireballArc
    {
        /// <summary>
        /// The launch angle is fixed, so Velocity solves only for speed.
        /// </summary>
        public const float ElevationDegrees = 10f;
        const float GroundCalibrationTolerance = 2f;

        /// <summary>
        /// Horizontal range for each stage. Any stage not listed, including Adult, gets 25.
        /// </summary>
        public static float Range(DragonetteDevelopmentStage stage)
        {
            return stage switch
            {
                DragonetteDevelopmentStage.Newborn => 7f,
                DragonetteDevelopmentStage.Hatchling => 11f,
                DragonetteDevelopmentStage.Young => 16f,
                DragonetteDevelopmentStage.Adolescent => 21f,
                _ => 25f
            };
        }

        /// <summary>
        /// A MidnightMovementPilot's stage wins over the recovery order. With neither component the
        /// owner counts as Adult, range 25.
        /// </summary>
        public static DragonetteDevelopmentStage Stage(Transform owner)
        {
            var night = owner.GetComponent<MidnightMovementPilot>();
            if (night) return night.Stage;
            var recovery = owner.GetComponent<DragonetteRecoveryController>();
            return recovery
                ? DragonetteStageResolver.ResolveStage(recovery.RecoveryOrder)
                : DragonetteDevelopmentStage.Adult;
        }

        public static Vector3 Velocity(
            Vector3 facing,
            float range,
            float height,
            float muzzleForwardOffset)
        {
            var flat = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            // Facing straight up or down has no flat part, so the shot goes along world forward.
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.forward;
            // The muzzle sits ahead of the body, so subtract its forward offset from the selected range.
            var horizontal = Mathf.Max(0.5f, range - muzzleForwardOffset);
            var angle = ElevationDegrees * Mathf.Deg2Rad;
            var cos = Mathf.Cos(angle);
            // Clamped so that zero or upward gravity cannot zero the speed.
            var gravity = Mathf.Max(0.01f, -Physics.gravity.y);
            // Speed of a 10° shot that lands horizontal units ahead and height below the muzzle.
            // With gravity 9.81, horizontal 11 and height 1: tan 10° × 11 ≈ 1.94, denominator 2 ×
            // 0.970 × 2.94 ≈ 5.70, speed ≈ √(1187 / 5.70) ≈ 14.4.
            var speed = Mathf.Sqrt(gravity * horizontal * horizontal / (2f * cos * cos *
                (Mathf.Max(0.01f, height) + horizontal * Mathf.Tan(angle))));
            return flat * (speed * cos) + Vector3.up * (speed * Mathf.Sin(angle));
        }

        // Validate the real mouth/downward chord against the actual land collider at the use site. Never search
        // outward; a hit far from the expected height falls back to the given value.
        public static float GroundHeight(Transform owner, Vector3 spawn, float fallback)
        {
            var best = float.PositiveInfinity;
            var resolved = fallback;
            // RaycastAll returns hits in no set order, so the nearest valid hit is kept by
            // distance. The cast spans from 1 above the spawn to 99 below it.
            foreach (var hit in Physics.RaycastAll(spawn + Vector3.up, Vector3.down, 100f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.transform.IsChildOf(owner)
                    || hit.collider.GetComponent<DragonThrownProjectile>()
                    || hit.distance >= best) continue;
                best = hit.distance;
                resolved = hit.point.y;
            }
            // With no valid hit the fallback is returned unchanged. The 2-unit band applies only
            // to hits.
            return Mathf.Abs(resolved - fallback) <= GroundCalibrationTolerance ? resolved : fallback;
        }
    }
}
