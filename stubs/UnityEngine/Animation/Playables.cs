// Stand-in for the Unity engine: playable graphs for animation, written from the game's calls. A graph keeps
// its playables and their local time; evaluating advances that time and samples no pose.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    internal sealed class GraphData
    {
        public string name;
        public bool playing;
        public bool destroyed;
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableData> playables = new List<PlayableData>();
        public readonly List<object> outputs = new List<object>();
    }

    internal sealed class PlayableData
    {
        public GraphData graph;
        public double time;
        public double speed = 1d;
        public bool done;
        public double duration = double.MaxValue;
        public bool playing = true;
    }

    public partial struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { name = name } };

        public bool IsValid() => data != null && !data.destroyed;

        public void Play() { if (IsValid()) data.playing = true; }
        public void Stop() { if (IsValid()) data.playing = false; }
        public void Destroy() { if (data != null) { data.destroyed = true; data.playables.Clear(); data.outputs.Clear(); } }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) data.updateMode = value; }

        // Advances each playing playable's local time by the step times its speed.
        public void Evaluate() => Evaluate(0f);

        public void Evaluate(float deltaTime)
        {
            if (!IsValid()) return;
            foreach (PlayableData playable in data.playables)
            {
                if (!playable.playing) continue;
                playable.time += deltaTime * playable.speed;
                if (playable.time >= playable.duration) playable.done = true;
            }
        }
    }

    public interface IPlayable { }
    public interface IPlayableOutput { }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable : IPlayable
    {
        internal PlayableData data;
        private AnimationClip clip;
        private bool footIK, playableIK;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var data = new PlayableData { graph = graph.data };
            graph.data?.playables.Add(data);
            return new AnimationClipPlayable { data = data, clip = clip, footIK = true };
        }

        public bool IsValid() => data != null && data.graph != null && !data.graph.destroyed;
        /// <summary>
        /// In Unity these flags decide whether foot IK and the IK pass are applied to the sampled
        /// pose; here they are only stored in private fields.
        /// </summary>
        public void SetApplyFootIK(bool value) { footIK = value; }
        public void SetApplyPlayableIK(bool value) { playableIK = value; }

        public void SetTime(double value) { if (data != null) { data.time = value; data.done = value >= data.duration; } }
        public void SetDone(bool value) { if (data != null) data.done = value; }
        public void Play() { if (data != null) data.playing = true; }
        public void Pause() { if (data != null) data.playing = false; }
        public void Destroy() { data?.graph?.playables.Remove(data); data = null; }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private Animator target;
        private AnimationClipPlayable source;
        private bool valid;

        /// <summary>
        /// The name argument is not kept and the Animator is only stored; Unity names the output
        /// and drives that Animator with the pose of its source playable.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { target = target, valid = graph.IsValid() };
            if (graph.IsValid()) graph.data.outputs.Add(output);
            return output;
        }

        public void SetSourcePlayable(AnimationClipPlayable value) { source = value; }
    }
}
