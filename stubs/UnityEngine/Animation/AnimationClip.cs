// Stand-in for the Unity engine: animation clips and controllers, written from the game's calls. Clips hold
// their length and settings and sample nothing; controllers hold their clips and parameter list.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public partial class Motion : Object
    {
        public bool isLooping => IsLooping;
        protected virtual bool IsLooping => false;
    }

    public sealed partial class AnimationClip : Motion
    {
        private float length_;

        public WrapMode wrapMode;
        public bool legacy;
        public bool loopTime;
        public Bounds localBounds;

        public AnimationClip() { }

        /// <summary>
        /// Unity's length is read-only and comes from the clip's curves; here it is a stored value
        /// the game's code sets, held at zero or above.
        /// </summary>
        public float length { get => length_; set => length_ = Mathf.Max(0f, value); }
        protected override bool IsLooping => loopTime || wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong;

        // No curves are kept here, so sampling leaves the object's pose as it is.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimationClip> clips = new List<AnimationClip>();
        internal readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();

        public virtual AnimationClip[] animationClips => clips.ToArray();
        internal virtual IEnumerable<AnimatorControllerParameter> Parameters => parameterList;
    }

    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();
        private RuntimeAnimatorController baseController;

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => baseController;
            set { baseController = value; overrides.Clear(); }
        }

        private List<AnimationClip> BaseClips => baseController != null ? new List<AnimationClip>(baseController.animationClips) : new List<AnimationClip>();

        // The base controller's clips, each replaced by its override when it has one.
        public override AnimationClip[] animationClips
        {
            get
            {
                List<AnimationClip> list = BaseClips;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != null && overrides.TryGetValue(list[i], out AnimationClip replacement) && replacement != null) list[i] = replacement;
                }
                return list.ToArray();
            }
        }

        internal override IEnumerable<AnimatorControllerParameter> Parameters => baseController != null ? baseController.Parameters : parameterList;

        public AnimationClip this[AnimationClip original]
        {
            get => original != null && overrides.TryGetValue(original, out AnimationClip clip) ? clip : null;
            set { if (original != null) overrides[original] = value; }
        }

        public AnimationClip this[string name]
        {
            get
            {
                AnimationClip original = BaseClips.Find(c => c != null && c.name == name);
                return original != null ? this[original] : null;
            }
            set
            {
                AnimationClip original = BaseClips.Find(c => c != null && c.name == name);
                if (original != null) this[original] = value;
            }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip original in BaseClips)
            {
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, this[original]));
            }
        }

    }
}
