/*
 * Each LateUpdate works out whether the creature is asleep, steps an EyeBlinkState and writes its
 * closure into _EyeClosure on the eye renderer's first material slot through a property block.
 * Sleep means a lying social pose from the locomotion animator, or the Animator's Sleep state when
 * no locomotion is assigned, unless a preview value overrides both. Execution order 200 places
 * this after scripts with lower order in the same frame.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Drives the eyeball mesh's closure factor from the body's sleep state.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class DragonetteEyeAnimator : MonoBehaviour
    {
        [SerializeField] private SkinnedMeshRenderer eyeRenderer;
        [SerializeField] private Animator animator;
        [SerializeField] private HatchlingLocomotionAnimator locomotion;
        private MaterialPropertyBlock block;
        private EyeBlinkState state;

        private System.Nullable<bool> previewSleeping;
        private static readonly int ClosureId = Shader.PropertyToID("_EyeClosure");

        /// <summary>
        /// Overrides the detected sleep state; null restores it.
        /// </summary>
        public void SetPreviewSleeping(bool? sleeping)
        {
            previewSleeping = sleeping;
        }

        public float Closure => state?.Closure ?? 0f;

        public void Configure(SkinnedMeshRenderer renderer, Animator bodyAnimator,
            HatchlingLocomotionAnimator presentation)
        {
            eyeRenderer = renderer;
            animator = bodyAnimator;
            locomotion = presentation;
        }

        private void OnEnable()
        {
            if (block == null) block = new MaterialPropertyBlock();
            // A new state on every enable restarts the blink schedule; the per-object seed keeps
            // different creatures from blinking in unison.
            state = new EyeBlinkState(GetEntityId().GetHashCode() * 397);
        }

        private void LateUpdate()
        {
            if (!eyeRenderer) return;

            bool asleep = locomotion && locomotion.IsPresentingSocialActivity &&
                          locomotion.SocialActivityPose == HavenActivityPose.Lie;
            // The Animator is consulted only when no locomotion animator is assigned.
            if (!locomotion && animator && animator.isActiveAndEnabled)
                asleep = animator.GetCurrentAnimatorStateInfo(0).IsName("Sleep");
            state.Step(Time.deltaTime, previewSleeping ?? asleep);
            Apply(state.Closure);
        }

        private void Apply(float closure)
        {
            eyeRenderer.GetPropertyBlock(block, 0);
            block.SetVector(ClosureId, new Vector4(closure, closure, 0f, 0f));
            eyeRenderer.SetPropertyBlock(block, 0);
        }

        private void OnDisable()
        {
            // Writing zero leaves the eye open while the component is off.
            if (eyeRenderer && block != null) Apply(0f);
        }
    }

    /// <summary>Deterministic, independently driveable unit test surface.</summary>
    public sealed class EyeBlinkState
    {
        private readonly System.Random random;
        private float untilBlink, sleepClosure;
        private bool wasAsleep;
        // -1 means no blink event is currently in progress.
        private float blinkTime = -1f;

        public float Closure { get; private set; }

        public EyeBlinkState(int seed) { random = new System.Random(seed); Schedule(); }

        /// <summary>
        /// The next blink comes between 2.4 and 5.5 seconds later.
        /// </summary>
        private void Schedule() => untilBlink = 2.4f + (float)random.NextDouble() * 3.1f;

        /// <summary>
        /// Sleep closure eases at 1/0.9 per second when closing and 1/0.25 when opening, so the eye
        /// shuts over 0.9 s and opens in 0.25 s. Blinks run only while awake and fully open: close
        /// 75 ms, hold 30 ms, open 135 ms, 240 ms in all. Sleeping, and the first step after
        /// waking, cancel any blink and reschedule. The reported closure is whichever of sleep and
        /// blink is larger.
        /// </summary>
        public void Step(float deltaTime, bool asleep)
        {
            float dt = Mathf.Max(0f, deltaTime);
            // Gentle settle, deliberately slower than the 0.25 s wake lerp.
            sleepClosure = Mathf.MoveTowards(sleepClosure, asleep ? 1f : 0f,
                dt / (asleep ? 0.9f : 0.25f));
            if (asleep || wasAsleep)
            {
                blinkTime = -1f;
                Schedule();
            }
            wasAsleep = asleep;

            float blink = 0f;
            if (!asleep && sleepClosure <= 0f)
            {
                if (blinkTime < 0f)
                {
                    untilBlink -= dt;
                    if (untilBlink <= 0f) blinkTime = 0f;
                }
                else
                {
                    blinkTime += dt;
                }

                if (blinkTime >= 0f)
                {
                    if (blinkTime < 0.075f)
                        blink = Mathf.SmoothStep(0f, 1f, blinkTime / 0.075f);
                    else if (blinkTime < 0.105f)
                        blink = 1f;
                    else if (blinkTime < 0.240f)
                        blink = Mathf.SmoothStep(1f, 0f, (blinkTime - 0.105f) / 0.135f);
                    else
                    {
                        blinkTime = -1f;
                        Schedule();
                    }
                }
            }

            Closure = Mathf.Max(sleepClosure, blink);
        }
    }
}
