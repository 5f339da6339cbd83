/*
 * Speeds up a dragon's animator while it plays one of nine named flight states and leaves it at
 * normal speed otherwise. ForAction answers this from a state name and Apply answers it from the
 * animator's current state. The two members list the same nine names, so a change to one must be
 * made to both.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Small presentation multiplier for powered flight animation states.
    /// </summary>
    public static class DragonFlightCadence
    {
        public const float PoweredFlightMultiplier = 1.65f;
        /// <summary>
        /// Hashed once, then compared with shortNameHash, so these are bare state names without a
        /// layer path.
        /// </summary>
        private static readonly int[] PoweredStates =
        {
            Animator.StringToHash("Fly"), Animator.StringToHash("Hover"), Animator.StringToHash("FlyBackward"),
            Animator.StringToHash("FlyFlap"), Animator.StringToHash("FlyIdle"), Animator.StringToHash("FlyForward"),
            Animator.StringToHash("FlyFastForward"), Animator.StringToHash("BankLeft"), Animator.StringToHash("BankRight")
        };

        public static float ForAction(string action) => action switch
        {
            "Fly" or "Hover" or "FlyBackward" or "FlyFlap" or "FlyIdle" or "FlyForward" or "FlyFastForward" or "BankLeft" or "BankRight" => PoweredFlightMultiplier,
            _ => 1f
        };

        /// <summary>Landing and walking stay at normal speed.</summary>
        public static void Apply(Animator animator, bool flying)
        {
            // Returns without touching speed, so any earlier multiplier stays in place.
            if (!animator || !animator.runtimeAnimatorController) return;
            // Only base layer 0 is checked, and the result applies to the whole animator through
            // animator.speed.
            var current = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            var powered = false;
            if (flying)
                foreach (var state in PoweredStates)
                    if (current == state) { powered = true; break; }
            animator.speed = powered ? PoweredFlightMultiplier : 1f;
        }
    }
}
