/*
 * Tunable roaming settings shared by every rabbit that references this asset; the Min and Range
 * attributes limit only Inspector edits.
 */
using UnityEngine;

namespace DradeRa.Creatures.Rabbits
{
    [CreateAssetMenu(menuName = "DradeRa/Creatures/Rabbit Roaming")]
    public sealed class RabbitRoamingProfile : ScriptableObject
    {
        [Min(0.1f)] public float hopDistance = 0.48f;
        [Min(0.3f)] public float hopSeconds = 1.0f;
        [Min(0.1f)] public float turnDegreesPerSecond = 220f;
        /// <summary>
        /// Minimum (x) and maximum (y) idle pause in seconds.
        /// </summary>
        public Vector2 pauseSeconds = new(2f, 5f);
        [Range(0f, 1f)] public float grazeChance = 0.65f;
        [Min(1f)] public float homeRadius = 5f;
        [Min(0.1f)] public float neighbourSpacing = 0.7f;
    }
}
