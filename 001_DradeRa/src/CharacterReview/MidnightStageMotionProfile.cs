using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.CharacterReview
{
    /// <summary>
    /// Stage-native movement of one age's rig: its age pace from DragonAgePaceSettings, and the
    /// distance its walk and run clips cover per cycle, authored at ReferenceWorldScale. Playback
    /// rates are the speed divided by the clip's travel at the rig's world scale.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MidnightStageMotionProfile : MonoBehaviour
    {
        [SerializeField] private DragonetteDevelopmentStage stage = DragonetteDevelopmentStage.Adult;
        [SerializeField, Min(0.001f)] private float referenceWorldScale = 1f;
        [SerializeField, Min(0f)] private float walkCycleTravel;
        [SerializeField, Min(0.01f)] private float walkCycleSeconds = 1f;
        [SerializeField, Min(0f)] private float runCycleTravel;
        [SerializeField, Min(0.01f)] private float runCycleSeconds = 1f;
        [SerializeField, Min(0.01f)] private float walkPlaybackRate = 1f;
        [SerializeField, Min(0.01f)] private float runPlaybackRate = 1f;
        [SerializeField] private float forwardStride = 0.24f;
        [SerializeField] private float backwardStride = 0.26f;
        [SerializeField] private bool usesRotaryRun;

        public DragonetteDevelopmentStage Stage => stage;
        public DragonAgePaceSettings.Pace Pace => DragonAgePaceSettings.Current.For(stage);
        public float WorldWalkSpeed => Pace.walk;
        public float WorldRunSpeed => Pace.run;
        public float ReferenceWorldScale => referenceWorldScale;
        public float WalkPlaybackRate => walkPlaybackRate;
        public float RunPlaybackRate => runPlaybackRate;
        public bool UsesRotaryRun => usesRotaryRun;

        /// <summary>
        /// Model-space distance one clip cycle covers; 0 when the state has no authored travel.
        /// </summary>
        public float CycleTravel(string state) => state == "Run" ? runCycleTravel
            : state == "Walk" || state == "WalkBackward" || state == "StepLeft" || state == "StepRight" ? walkCycleTravel : 0f;

        /// <summary>
        /// Playback rate that makes the clip's feet keep pace with speed at the given world scale.
        /// Without authored travel the fixed playback rate of the state is used.
        /// </summary>
        public float GroundPlayback(string state, float speed, float worldScale)
        {
            float travel = CycleTravel(state) * Mathf.Abs(worldScale);
            float fixedRate = state == "Run" ? runPlaybackRate : walkPlaybackRate;
            if (travel <= 0.0001f) return fixedRate;
            float seconds = state == "Run" ? runCycleSeconds : walkCycleSeconds;
            return speed * seconds / travel;
        }

        /// <summary>
        /// Directional walk pace in model units per second, from the stride, the adult walk duty
        /// and the adult walk cycle.
        /// </summary>
        public float DirectionalSpeed(bool backward) =>
            (backward ? backwardStride : forwardStride) / MidnightMovementPilot.AdultWalkDuty / MidnightMovementPilot.AdultWalkCycle;

        /// <summary>
        /// The age's swim playback at its own swim speed, scaled with the measured speed.
        /// </summary>
        public float SwimPlayback(float speed)
        {
            DragonAgePaceSettings.Pace pace = Pace;
            return pace.swimPlayback * Mathf.Max(0f, speed) / Mathf.Max(0.01f, pace.swim);
        }
    }
}
