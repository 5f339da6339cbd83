/*
 * Holds inspector-set values that PenguinRoamer reads through read-only properties; nothing here
 * changes at run time.
 */
using UnityEngine;

namespace DradeRa.Creatures.Penguins
{
    // Shared movement tuning for a species. Each placed penguin owns its route,
    // RNG state and distance accumulator independently.
    [CreateAssetMenu(menuName = "DradeRa/Creatures/Penguin Roaming Profile")]
    public sealed class PenguinRoamingProfile : ScriptableObject
    {
        [Header("Movement")]
        [SerializeField, Min(.05f)] float walkSpeed = .38f;
        [SerializeField, Min(.05f)] float scurrySpeed = .72f;
        /// <summary>
        /// PenguinRoamer divides the agent's speed by this to set the animator's playback speed.
        /// </summary>
        [SerializeField, Min(.05f),
         Tooltip("Ground speed represented by one second of the walking clip.")]
        float animationSpeed = .24f;
        /// <summary>
        /// x and y are used as the lower and upper bounds of a random pick.
        /// </summary>
        [SerializeField] Vector2 pauseSeconds = new Vector2(1.5f, 4f);
        [SerializeField] Vector2 legDistance = new Vector2(1.5f, 4f);
        [SerializeField, Range(0, 1)] float scurryChance = .22f;
        [Header("Family")]
        [SerializeField, Min(1f)] float guardianDistance = 2.8f;

        public float WalkSpeed => walkSpeed;
        public float ScurrySpeed => scurrySpeed;
        public float AnimationSpeed => animationSpeed;
        public Vector2 PauseSeconds => pauseSeconds;
        public Vector2 LegDistance => legDistance;
        public float ScurryChance => scurryChance;
        public float GuardianDistance => guardianDistance;
    }
}
