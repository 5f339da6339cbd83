/*
 * A ScriptableObject asset that holds walking, running and swimming speeds per dragonette
 * development stage. Current loads the one asset named "DragonAgePaceSettings" from Resources and
 * caches it, and For looks up the pace row for a stage.
 */
using System;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.CharacterReview
{
    [CreateAssetMenu(menuName = "DradeRa/Characters/Age Movement Pace")]
    public sealed class DragonAgePaceSettings : ScriptableObject
    {
        /// <summary>
        /// The cache is tested with UnityEngine.Object's bool conversion, so a destroyed asset
        /// counts as empty and is loaded again.
        /// </summary>
        static DragonAgePaceSettings cached;
        [Serializable] public struct Pace
        {
            public DragonetteDevelopmentStage stage;
            [Min(0.1f)] public float walk;
            [Min(0.1f)] public float run;
            [Min(0.1f)] public float swim;
            [Min(0.1f)] public float swimPlayback;
            public Pace(DragonetteDevelopmentStage age, float w, float r, float s, float playback)
            { stage = age; walk = w; run = r; swim = s; swimPlayback = playback; }
        }
        /// <summary>
        /// These are only defaults for a new asset. For returns the first row that matches, so a
        /// duplicate stage further down is never read.
        /// </summary>
        [SerializeField] Pace[] ages =
        {
            new Pace(DragonetteDevelopmentStage.Newborn, 1.5f, 2.8f, 1.8f, 1.2f),
            new Pace(DragonetteDevelopmentStage.Hatchling, 1.8f, 3.4f, 2.2f, 1.15f),
            new Pace(DragonetteDevelopmentStage.Young, 2.1f, 4.1f, 2.6f, 1.1f),
            new Pace(DragonetteDevelopmentStage.Adolescent, 2.5f, 5f, 3f, 1.05f),
            new Pace(DragonetteDevelopmentStage.Adult, 3f, 6f, 3.4f, 1f)
        };
        /// <summary>
        /// Throws if no such asset exists under a Resources folder, rather than returning null.
        /// </summary>
        public static DragonAgePaceSettings Current => cached ? cached
            : cached = Resources.Load<DragonAgePaceSettings>("DragonAgePaceSettings")
                ?? throw new InvalidOperationException("DragonAgePaceSettings resource is missing.");
        public Pace For(DragonetteDevelopmentStage stage)
        {
            foreach (var age in ages) if (age.stage == stage) return age;
            // A stage with no row in ages throws here.
            throw new ArgumentOutOfRangeException(nameof(stage));
        }
    }
}
