/*
 * Keeps a static set of enabled threats; Sense returns the strongest reading at a position and
 * where it comes from. Readings fall linearly from intensity at the threat to zero at its radius.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Creatures.Wildlife
{
    // Scene-authored stimulus, sensed by prey without granting creatures world mutation.
    public sealed class WildlifeThreat : MonoBehaviour
    {
        /// <summary>
        /// Cleared at SubsystemRegistration so stale threats from an earlier play session are
        /// dropped.
        /// </summary>
        private static readonly HashSet<WildlifeThreat> active = new();
        [SerializeField, Min(0.1f)] private float radius = 9f;
        [SerializeField, Range(0f, 1f)] private float intensity = 1f;
        private void OnEnable() => active.Add(this);
        private void OnDisable() => active.Remove(this);
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => active.Clear();
        public static float Sense(Vector3 position, out Vector3 source)
        {
            var best = 0f;
            // With no reading above 0, the result is 0 and source is the query position itself.
            source = position;
            foreach (var threat in active)
            {
                if (!threat || !threat.isActiveAndEnabled) continue;
                // With radius 9 and intensity 1, a point 4.5 away reads 0.5 and anything beyond 9
                // reads 0.
                var value = Mathf.Clamp01(1f - Vector3.Distance(position, threat.transform.position) /
                                          Mathf.Max(0.1f, threat.radius)) * threat.intensity;
                if (value <= best) continue;
                best = value;
                source = threat.transform.position;
            }
            return best;
        }
    }
}
