// Stand-in for the Unity engine: the legacy Animation component, written from the game's calls. It keeps its
// clips as named states and which of them play; states' time runs with game time, and no pose is sampled.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }

    public sealed class AnimationState
    {
        internal float startTime;
        internal bool playing;

        public string name = string.Empty;
        public AnimationClip clip { get; internal set; }
        public bool enabled { get => playing; set => playing = value; }
        public float weight = 1f;
        public float speed = 1f;
        public int layer;
        public WrapMode wrapMode;

        public float length => clip != null ? clip.length : 0f;
        public float time
        {
            get => playing ? (Time.time - startTime) * speed : 0f;
            set => startTime = Time.time - value / (speed == 0f ? 1f : speed);
        }
        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }
    }

    public sealed partial class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> states = new List<AnimationState>();
        private AnimationClip clip_;

        public WrapMode wrapMode;
        public AnimationCullingType cullingType;
        public Bounds localBounds;

        // The default clip; setting it also adds it as a state of its own name.
        public AnimationClip clip
        {
            get => clip_;
            set { clip_ = value; if (value != null && GetState(value.name) == null) AddClip(value, value.name); }
        }

        public AnimationState this[string name] => GetState(name);

        private AnimationState GetState(string name) => states.Find(s => s.name == name);

        public bool isPlaying
        {
            get
            {
                foreach (AnimationState state in states)
                {
                    if (Running(state)) return true;
                }
                return false;
            }
        }

        // A state that does not loop ends once its clip's length has passed.
        private static bool Running(AnimationState state)
        {
            if (!state.playing) return false;
            WrapMode mode = state.wrapMode != WrapMode.Default ? state.wrapMode : state.clip != null ? state.clip.wrapMode : WrapMode.Default;
            if (mode == WrapMode.Loop || mode == WrapMode.PingPong || mode == WrapMode.ClampForever) return true;
            return state.length <= 0f || state.time < state.length;
        }

        public bool IsPlaying(string name)
        {
            AnimationState state = GetState(name);
            return state != null && Running(state);
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            AnimationState state = GetState(newName);
            if (state == null) states.Add(state = new AnimationState { name = newName });
            state.clip = clip;
        }

        /// <summary>
        /// The frame range is ignored and the whole clip is added, unlike Unity, which makes a new
        /// clip of just those frames.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame) => AddClip(clip, newName);
        public AnimationClip GetClip(string name) => GetState(name)?.clip;

        public bool Play() => clip_ != null && Play(clip_.name);
        // Playing a state stops the others of its layer.
        public bool Play(string animation)
        {
            AnimationState state = GetState(animation);
            if (state == null) return false;
            foreach (AnimationState other in states)
            {
                if (other != state && other.layer == state.layer) other.playing = false;
            }
            state.playing = true;
            state.startTime = Time.time;
            return true;
        }

        /// <summary>
        /// Both cross-fades switch at once, as Play does, with no fade of weights, unlike Unity,
        /// which fades over fadeLength.
        /// </summary>
        public void CrossFade(string animation) => Play(animation);
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        /// <summary>
        /// The weight jumps straight to targetWeight, unlike Unity, which fades it there over
        /// fadeLength.
        /// </summary>
        public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f)
        {
            AnimationState state = GetState(animation);
            if (state == null) return;
            state.weight = targetWeight;
            if (!state.playing) { state.playing = true; state.startTime = Time.time; }
        }

        public void Stop() { foreach (AnimationState state in states) state.playing = false; }
        public void Stop(string name) { AnimationState state = GetState(name); if (state != null) state.playing = false; }

        public IEnumerator GetEnumerator() => states.GetEnumerator();
    }
}
