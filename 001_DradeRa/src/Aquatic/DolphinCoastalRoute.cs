/*
 * Describes a looping dolphin circuit as an asset: Evaluate turns elapsed seconds into a local
 * position on a closed Catmull-Rom curve through points, and IsCoastal tests a local position
 * against the beach anchor.
 */
using UnityEngine;

namespace DradeRa.Aquatic
{
    [CreateAssetMenu(menuName = "DradeRa/Aquatic/Dolphin Coastal Route")]
    public sealed class DolphinCoastalRoute : ScriptableObject
    {
        [Tooltip("Local to the existing dolphin home, at the southern Haven beach.")]
        public Vector3 beachAnchor = new(0f, 0f, 12f);
        public Vector3[] points;
        [Min(60f)] public float circuitSeconds = 220f;
        [Range(20f, 100f)] public float maximumBeachDistance = 100f;
        [Min(10f)] public float coastalVisitRadius = 28f;
        [Min(1f)] public float offshoreDepth = 3.5f;
        [Min(30f)] public float breachInterval = 75f;

        public Vector3 Evaluate(float seconds)
        {
            if (points == null || points.Length < 4) return Vector3.zero;
            // Example: with 8 points and circuitSeconds 220, seconds 55 is 0.25 of the loop,
            // giving loopPosition 2, index 2 and amount 0, so the curve returns points[2] exactly.
            float loopPosition = Mathf.Repeat(seconds / circuitSeconds, 1f) * points.Length;
            int index = Mathf.FloorToInt(loopPosition);
            float amount = loopPosition - index;
            Vector3 p0 = points[(index + points.Length - 1) % points.Length];
            Vector3 p1 = points[index];
            Vector3 p2 = points[(index + 1) % points.Length];
            Vector3 p3 = points[(index + 2) % points.Length];
            Vector3 point = 0.5f * (2f * p1 + (-p0 + p2) * amount
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * amount * amount
                + (-p0 + 3f * p1 - 3f * p2 + p3) * amount * amount * amount);
            // A slow sine wobble of up to 1.2 units on x and z is added, so results can lie
            // slightly off the curve.
            return point + new Vector3(Mathf.Sin(seconds * 0.071f), 0f,
                Mathf.Sin(seconds * 0.053f)) * 1.2f;
        }
        public bool IsCoastal(Vector3 localPoint)
        {
            return Vector3.Distance(localPoint, beachAnchor) < coastalVisitRadius;
        }
    }
}
