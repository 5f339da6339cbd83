/*
 * Holds a set of leap clips and answers whether a clip, or any clip a controller would play, is
 * one of them. For an override controller, each pair counts by its replacement clip, or by the
 * original clip when no replacement is set.
 */
using System.Linq;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Resident-specific leap animations.
    /// </summary>
    public sealed class DragonetteLeapLibrary : ScriptableObject
    {
        [SerializeField] private AnimationClip[] clips;

        public bool Contains(AnimationClip clip) =>
            clip && clips != null && clips.Contains(clip);

        public bool Supports(RuntimeAnimatorController controller)
        {
            if (controller is AnimatorOverrideController overrideController)
            {
                var overrides = new System.Collections.Generic.List<
                    System.Collections.Generic.KeyValuePair<AnimationClip, AnimationClip>>();
                overrideController.GetOverrides(overrides);
                return overrides.Any(pair => Contains(pair.Value ? pair.Value : pair.Key));
            }

            return controller && controller.animationClips.Any(Contains);
        }
    }
}
