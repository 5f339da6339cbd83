/*
 * Holds tunable swim, habitat, beach and social settings as a ScriptableObject asset that other
 * code reads; it contains no logic of its own.
 */
using UnityEngine;

namespace DradeRa.Aquatic
{
    [CreateAssetMenu(menuName = "DradeRa/Aquatic/Roaming Profile")]
    public sealed class AquaticRoamingProfile : ScriptableObject
    {
        public bool dolphin;
        /// <summary>
        /// Min clamps values only when they are edited in the Inspector, so values assigned from
        /// code are not clamped.
        /// </summary>
        [Min(0.1f)] public float cruiseSpeed = 1f;
        [Min(0.1f)] public float acceleration = 0.45f;
        [Min(10f)] public float turnSpeed = 70f;
        [Min(0.1f)] public float obstacleRadius = 0.48f;
        /// <summary>
        /// Nothing here keeps x no larger than y in these Vector2 pairs.
        /// </summary>
        public Vector2 roamingLegDistance = new(25f, 100f);
        public Vector2 habitatVisitInterval = new(90f, 160f);
        public Vector2 habitatStaySeconds = new(12f, 30f);
        public Vector2 swimDepth = new(1.1f, 4f);
        public float seabedClearance = 0.25f;
        public float separationDistance = 2f;
        public float socialRadius = 30f;
        public Vector2 beachVisitInterval = new(300f, 650f);
        public Vector2 beachRestSeconds = new(35f, 90f);
        [Min(0.05f)] public float crawlSpeed = 0.22f;
    }
}
