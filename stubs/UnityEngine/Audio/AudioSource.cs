// Stand-in for the Unity engine: audio sources, listener and filters, written from the game's calls. Nothing is
// heard: a source keeps its settings, and its play position runs on the audio clock (AudioSettings.dspTime)
// from when it was played, so isPlaying, time and timeSamples behave as playback would.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public static class AudioSettings
    {
        // The audio clock, in seconds: it runs with the engine's unscaled frame time.
        public static double dspTime => Time.unscaledTimeAsDouble;
    }

    public partial class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private bool started, paused;
        private double startDsp, pausedAt, offset;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public float spatialBlend;
        public bool playOnAwake = true;
        public bool mute;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public int priority = 128;
        public float dopplerLevel = 1f;
        public float spread;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup;

        // Seconds of the clip played so far at the current audio time (before wrapping).
        private double Elapsed
        {
            get
            {
                if (!started) return 0d;
                double now = paused ? pausedAt : AudioSettings.dspTime;
                return offset + System.Math.Max(0d, now - startDsp) * System.Math.Abs(pitch);
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!started || paused) return false;
                if (clip == null) return false;
                return loop || Elapsed < clip.length;
            }
        }

        public float time
        {
            get
            {
                if (clip == null || clip.length <= 0f) return 0f;
                double elapsed = Elapsed;
                return (float)(loop ? elapsed % clip.length : System.Math.Min(elapsed, clip.length));
            }
            set
            {
                offset = value;
                startDsp = paused ? pausedAt : AudioSettings.dspTime;
            }
        }

        public int timeSamples
        {
            get => clip == null ? 0 : Mathf.Min(clip.samples - 1, (int)(time * clip.frequency));
            set => time = clip == null ? 0f : (float)value / clip.frequency;
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            started = true;
            paused = false;
            offset = 0d;
            startDsp = time;
        }

        // One-shots mix in without changing the source's own clip or play state.

        public void Stop() { started = false; paused = false; offset = 0d; }
        public void Stop(bool stopOneShots) => Stop();

        public void Pause()
        {
            if (!started || paused) return;
            paused = true;
            pausedAt = AudioSettings.dspTime;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { curves[type] = curve; }

        // Nothing is heard, so the output and spectrum are silence.
        public void GetOutputData(float[] samples, int channel) => System.Array.Clear(samples, 0, samples.Length);
    }

    public sealed partial class AudioListener : Behaviour
    {
        private static float volume_ = 1f;

        public static float volume { get => volume_; set => volume_ = Mathf.Clamp01(value); }
        public static bool pause;

        public static void GetOutputData(float[] samples, int channel) => System.Array.Clear(samples, 0, samples.Length);
    }

    public sealed partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}
