/*
 * Cross-fades an Animator to the state named after a WildlifeMotion value, skipping repeat
 * requests and motions with no matching state on layer 0.
 */
using UnityEngine;

namespace DradeRa.Creatures.Wildlife
{
    public sealed class WildlifeAnimation : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        private WildlifeMotion current;
        private bool initialized;

        public bool Ready => animator && animator.runtimeAnimatorController;

        public void Configure(Animator value)
        {
            animator = value;
            // Clearing initialized makes the next Present play even if its motion equals the last
            // one.
            initialized = false;
        }

        public bool HasState(WildlifeMotion motion) => Ready && animator.HasState(0, Animator.StringToHash(motion.ToString()));

        public void Present(WildlifeMotion motion)
        {
            if (initialized && current == motion) return;
            // An unknown motion leaves current and the animator untouched.
            if (!HasState(motion)) return;
            initialized = true;
            current = motion;
            animator.applyRootMotion = false;
            animator.CrossFadeInFixedTime(Animator.StringToHash(motion.ToString()), 0.10f);
        }
    }
}
