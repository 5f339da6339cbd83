/*
 * Defines the serialized music data: a profile asset holds a mixer group, a master volume and a
 * list of cues. Each cue ties one music state to stem clips with per-stem volumes and a crossfade
 * length. The controller asks the profile for a cue by state and plays its stems as parallel
 * layers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace DradeRa.Audio
{
    [System.Serializable]
    public sealed class FantasyMusicStem
    {
        [SerializeField] private AudioClip clip;
        /// <summary>
        /// Multiplied by the profile's MasterVolume to give the layer's target, e.g. 1 × 0.8 = 0.8.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float volume = 1f;

        public AudioClip Clip => clip;
        public float Volume => volume;
    }

    [System.Serializable]
    public sealed class FantasyMusicCue
    {
        [SerializeField] private FantasyMusicState state;
        [SerializeField] private List<FantasyMusicStem> stems = new();
        /// <summary>
        /// Fade length into this cue; the controller still floors it at 0.1 seconds.
        /// </summary>
        [SerializeField, Min(0.1f)] private float crossfadeSeconds = 4f;

        public FantasyMusicState State => state;
        public IReadOnlyList<FantasyMusicStem> Stems => stems;
        public float CrossfadeSeconds => crossfadeSeconds;
        public bool HasPlayableStem
        {
            get
            {
                foreach (FantasyMusicStem stem in stems)
                {
                    if (stem != null && stem.Clip != null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    [CreateAssetMenu(fileName = "FantasyMusicProfile", menuName = "DradeRa/Audio/Music Profile")]
    public sealed class FantasyMusicProfile : ScriptableObject
    {
        [SerializeField] private AudioMixerGroup output;
        [SerializeField, Range(0f, 1f)] private float masterVolume = 0.8f;
        [SerializeField] private List<FantasyMusicCue> cues = new();

        public AudioMixerGroup Output => output;
        public float MasterVolume => masterVolume;

        /// <summary>
        /// The first cue for the state with at least one non-null clip wins and later duplicates
        /// are ignored; a cue whose clips are all empty counts as missing, so the caller's fallback
        /// applies.
        /// </summary>
        public bool TryGetCue(FantasyMusicState state, out FantasyMusicCue cue)
        {
            foreach (FantasyMusicCue candidate in cues)
            {
                if (candidate != null && candidate.State == state && candidate.HasPlayableStem)
                {
                    cue = candidate;
                    return true;
                }
            }

            cue = null;
            return false;
        }
    }
}
