// Stand-in for the Unity engine: the Animator, written from the game's calls. No pose is computed: the animator
// keeps a real parameter dictionary (a parameter exists once its controller lists it or the game sets it) and the
// state last played per layer, whose time runs with game time times speed, or with Update(dt).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = string.Empty;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        internal string stateName;
        internal string tag;
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public float speedMultiplier { get; internal set; }
        public bool loop { get; internal set; }

        // A name matches the state's own name or its "Layer.State" path.
        public bool IsName(string name) =>
            !string.IsNullOrEmpty(stateName) && (name == stateName || name.EndsWith("." + stateName, System.StringComparison.Ordinal)
                || Animator.StringToHash(name) == fullPathHash || Animator.StringToHash(name) == shortNameHash);
    }

    public struct AnimatorTransitionInfo
    {
        public float normalizedTime { get; internal set; }
        public float duration { get; internal set; }
        public int nameHash { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public partial class Animator : Behaviour
    {
        private sealed class LayerState
        {
            public string name;
            public int hash;
            public float startTime;
            public float offset;
            public float fadeEnd;
            public float fadeDuration;
        }

        private readonly Dictionary<int, AnimatorControllerParameter> declared = new Dictionary<int, AnimatorControllerParameter>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, LayerState> layers = new Dictionary<int, LayerState>();
        private RuntimeAnimatorController controller;

        public float speed = 1f;
        public bool applyRootMotion;
        /// <summary>
        /// Always the identity rotation here, since no pose is computed, unlike Unity, which gives
        /// the root motion rotation of the last evaluated frame.
        /// </summary>
        public Quaternion deltaRotation => Quaternion.identity;
        public AnimatorCullingMode cullingMode;
        public bool isInitialized => controller != null;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                layers.Clear();
                if (value == null) return;
                foreach (AnimatorControllerParameter parameter in value.Parameters) Declare(parameter.name, parameter.type, parameter);
            }
        }

        private static readonly Dictionary<int, string> hashedNames = new Dictionary<int, string>();

        // The stable id for a name: a 32-bit FNV-1a hash of its characters. Names are remembered so that
        // setting a parameter by id declares it under its name, as setting it by name does.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261u;
                foreach (char c in name ?? string.Empty) { hash ^= c; hash *= 16777619u; }
                lock (hashedNames) hashedNames[(int)hash] = name ?? string.Empty;
                return (int)hash;
            }
        }

        private bool Has(int id, AnimatorControllerParameterType type)
        {
            if (declared.ContainsKey(id)) return true;
            string name;
            lock (hashedNames) if (!hashedNames.TryGetValue(id, out name)) return false;
            Declare(name, type);
            return true;
        }

        public AnimatorControllerParameter[] parameters => new List<AnimatorControllerParameter>(declared.Values).ToArray();

        private void Declare(string name, AnimatorControllerParameterType type, AnimatorControllerParameter source = null)
        {
            int id = StringToHash(name);
            if (declared.ContainsKey(id)) return;
            declared[id] = new AnimatorControllerParameter { name = name, type = type, defaultFloat = source?.defaultFloat ?? 0f, defaultInt = source?.defaultInt ?? 0, defaultBool = source?.defaultBool ?? false };
            floats[id] = source?.defaultFloat ?? 0f;
            ints[id] = source?.defaultInt ?? 0;
            bools[id] = source?.defaultBool ?? false;
        }

        /// <summary>
        /// Setting by a name the controller lacks declares the parameter here, unlike Unity, which
        /// only warns that the parameter does not exist.
        /// </summary>
        public void SetFloat(string name, float value) { Declare(name, AnimatorControllerParameterType.Float); floats[StringToHash(name)] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, Damp(GetFloat(name), value, dampTime, deltaTime));
        public void SetFloat(int id, float value) { if (Has(id, AnimatorControllerParameterType.Float)) floats[id] = value; }
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, Damp(GetFloat(id), value, dampTime, deltaTime));
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float value) ? value : 0f;

        private static float Damp(float current, float target, float dampTime, float deltaTime) =>
            dampTime <= 0f ? target : Mathf.Lerp(current, target, Mathf.Clamp01(deltaTime / dampTime));

        public void SetInteger(string name, int value) { Declare(name, AnimatorControllerParameterType.Int); ints[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) { if (Has(id, AnimatorControllerParameterType.Int)) ints[id] = value; }

        public void SetBool(string name, bool value) { Declare(name, AnimatorControllerParameterType.Bool); bools[StringToHash(name)] = value; }
        public void SetBool(int id, bool value) { if (Has(id, AnimatorControllerParameterType.Bool)) bools[id] = value; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out bool value) && value;

        /// <summary>
        /// Nothing consumes a trigger here, so it stays true until ResetTrigger or Rebind, unlike
        /// Unity, where a transition that uses it resets it.
        /// </summary>
        public void SetTrigger(string name) { Declare(name, AnimatorControllerParameterType.Trigger); bools[StringToHash(name)] = true; }
        public void SetTrigger(int id) { if (Has(id, AnimatorControllerParameterType.Trigger)) bools[id] = true; }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) { if (declared.ContainsKey(id)) bools[id] = false; }

        private float Now => Time.time;

        private LayerState Enter(string stateName, int hash, int layer, float normalizedTime, float fade)
        {
            var state = new LayerState { name = stateName, hash = hash, startTime = Now, fadeDuration = fade, fadeEnd = Now + fade };
            // Negative infinity starts the state from zero even when it is already playing, unlike
            // Unity, which keeps a playing state at its current time.
            state.offset = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength(stateName);
            // A layer of -1 lands on layer 0 here, whereas Unity picks the first layer that has
            // the state.
            layers[Mathf.Max(0, layer)] = state;
            return state;
        }

        private float StateLength(string stateName)
        {
            AnimationClip clip = ClipFor(stateName);
            return clip != null && clip.length > 0f ? clip.length : 1f;
        }

        private AnimationClip ClipFor(string stateName)
        {
            if (controller == null || stateName == null) return null;
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip != null && clip.name == stateName) return clip;
            }
            return null;
        }

        private static string Short(string stateName)
        {
            int dot = stateName.LastIndexOf('.');
            return dot >= 0 ? stateName.Substring(dot + 1) : stateName;
        }

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Enter(Short(stateName), StringToHash(Short(stateName)), layer, normalizedTime, 0f);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime) => Enter(null, stateNameHash, layer, normalizedTime, 0f);

        public void CrossFade(string stateName, float normalizedTransitionDuration) => CrossFade(stateName, normalizedTransitionDuration, -1, float.NegativeInfinity);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => CrossFade(stateName, normalizedTransitionDuration, layer, float.NegativeInfinity);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) =>
            Enter(Short(stateName), StringToHash(Short(stateName)), layer, normalizedTimeOffset, normalizedTransitionDuration * StateLength(Short(stateName)));
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) =>
            Enter(null, stateHashName, layer, normalizedTimeOffset, normalizedTransitionDuration);

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => CrossFadeInFixedTime(stateName, fixedTransitionDuration, -1, 0f);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => CrossFadeInFixedTime(stateName, fixedTransitionDuration, layer, 0f);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) =>
            Enter(Short(stateName), StringToHash(Short(stateName)), layer, fixedTimeOffset / StateLength(Short(stateName)), fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            Enter(null, stateHashName, layer, fixedTimeOffset, fixedTransitionDuration);

        // States exist only as named in the controller's clips; with no controller there are none.
        public bool HasState(int layerIndex, int stateID)
        {
            if (controller == null) return false;
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip != null && StringToHash(clip.name) == stateID) return true;
            }
            return false;
        }

        /// <summary>
        /// During a cross-fade this already reports the target state, because Enter replaces the
        /// layer's state at once, unlike Unity, which reports the state being left until the
        /// transition ends.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!layers.TryGetValue(layerIndex, out LayerState state)) return new AnimatorStateInfo { speed = 1f, speedMultiplier = 1f, length = 1f };
            float length = StateLength(state.name);
            float elapsed = (Now - state.startTime) * speed + state.offset;
            // The speed field is fixed at 1 here, while Unity gives the state's own speed set in
            // the controller.
            return new AnimatorStateInfo
            {
                stateName = state.name,
                shortNameHash = state.hash,
                fullPathHash = state.name != null ? StringToHash(GetLayerName(layerIndex) + "." + state.name) : state.hash,
                normalizedTime = elapsed / length,
                length = length,
                speed = 1f,
                speedMultiplier = speed,
                loop = ClipFor(state.name)?.isLooping ?? false,
            };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => IsInTransition(layerIndex) ? GetCurrentAnimatorStateInfo(layerIndex) : default;

        public bool IsInTransition(int layerIndex) => layers.TryGetValue(layerIndex, out LayerState state) && state.fadeDuration > 0f && Now < state.fadeEnd;

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            if (!IsInTransition(layerIndex)) return default;
            LayerState state = layers[layerIndex];
            return new AnimatorTransitionInfo { duration = state.fadeDuration, normalizedTime = (Now - state.startTime) / state.fadeDuration, nameHash = state.hash };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (!layers.TryGetValue(layerIndex, out LayerState state)) return new AnimatorClipInfo[0];
            AnimationClip clip = ClipFor(state.name);
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = clip, weight = 1f } };
        }

        private static string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;

        // Advances every layer's state by dt, as a manual update does.
        public void Update(float deltaTime)
        {
            foreach (LayerState state in layers.Values) state.offset += deltaTime * speed;
        }

        public void Rebind()
        {
            layers.Clear();
            foreach (var pair in declared)
            {
                floats[pair.Key] = pair.Value.defaultFloat;
                ints[pair.Key] = pair.Value.defaultInt;
                bools[pair.Key] = pair.Value.defaultBool;
            }
        }
    }
}
