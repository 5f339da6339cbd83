/*
 * Keeps one persistent background-music player that picks a music state and crossfades between two
 * banks of looping AudioSources. The state comes from the highest-priority pending request or,
 * with none pending, from the scene name, the dragon's movement flags and the day-night night
 * factor. Update advances any running fade every frame and re-resolves the state every
 * statePollInterval unscaled seconds, while requests, releases, scene loads and SetProfile resolve
 * it at once. TransitionTo loads a cue into the incoming bank, schedules its stems and restarts
 * the fade, and FantasyAudioSettings.Changed rescales the volumes.
 */
using DradeRa.Atmosphere;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Audio
{
    [DefaultExecutionOrder(200)]
    public sealed class AdaptiveMusicController : MonoBehaviour
    {
        private const string ResourceProfileName = "FantasyMusicProfile";
        private const int MaximumStemsPerCue = 5;
        /// <summary>
        /// Delay added to the audio DSP clock so every stem of a cue is queued before its shared
        /// start time and all layers begin on the same sample.
        /// </summary>
        private const double ScheduleLeadSeconds = 0.1d;

        [SerializeField] private FantasyMusicProfile profile;
        [SerializeField, Min(0.05f)] private float statePollInterval = 0.25f;
        [SerializeField, Range(0f, 1f)] private float nightThreshold = 0.55f;

        /// <summary>
        /// Indexed [bank, layer], so one bank can fade in while the other fades out; activeBank
        /// names the bank holding the current cue, or -1 before any cue plays.
        /// </summary>
        private readonly AudioSource[,] banks = new AudioSource[2, MaximumStemsPerCue];
        /// <summary>
        /// Per-source target before the user volume and the fade blend apply: stem volume times
        /// profile MasterVolume.
        /// </summary>
        private readonly float[,] bankTargetVolumes = new float[2, MaximumStemsPerCue];
        private readonly System.Collections.Generic.Dictionary<Object, RequestedState> requestedStates = new();
        private WowDragonController dragon;
        private int activeBank = -1;
        private FantasyMusicState currentState;
        private float transitionStartedAt;
        private float transitionDuration;
        private float nextStatePollTime;
        private bool transitioning;
        private bool warnedMissingProfile;

        public static AdaptiveMusicController Active { get; private set; }
        public FantasyMusicState CurrentState => currentState;

        private readonly struct RequestedState
        {
            public RequestedState(FantasyMusicState state, int priority)
            {
                State = state;
                Priority = priority;
            }

            public FantasyMusicState State { get; }
            public int Priority { get; }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureRuntimeInstance()
        {
            if (Active != null || FindAnyObjectByType<AdaptiveMusicController>() != null)
            {
                return;
            }

            GameObject root = new GameObject("Fantasy Adaptive Music");
            root.AddComponent<AdaptiveMusicController>();
        }

        /// <summary>
        /// A second instance destroys its own GameObject so Active stays the first one; the
        /// survivor persists across scenes, falls back to the Resources profile and builds its ten
        /// sources.
        /// </summary>
        private void Awake()
        {
            if (Active != null && Active != this)
            {
                Destroy(gameObject);
                return;
            }

            Active = this;
            DontDestroyOnLoad(gameObject);
            if (profile == null)
            {
                profile = Resources.Load<FantasyMusicProfile>(ResourceProfileName);
            }

            CreateSourceBanks();
            FantasyAudioSettings.Changed += ApplyCurrentUserVolume;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private void OnDestroy()
        {
            FantasyAudioSettings.Changed -= ApplyCurrentUserVolume;
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            if (Active == this)
            {
                Active = null;
            }
        }

        private void Start()
        {
            RefreshSceneReferences();
            EvaluateState(true);
        }

        private void Update()
        {
            UpdateCrossfade();
            if (Time.unscaledTime < nextStatePollTime)
            {
                return;
            }

            // Unscaled time keeps polling and fading while Time.timeScale is 0.
            nextStatePollTime = Time.unscaledTime + statePollInterval;
            EvaluateState(false);
        }

        /// <summary>
        /// Stopping every bank and resetting activeBank makes the new profile start cleanly in bank
        /// 0 with no fade-out, even when the state is unchanged.
        /// </summary>
        public void SetProfile(FantasyMusicProfile value)
        {
            profile = value;
            warnedMissingProfile = false;
            StopAllBanks();
            activeBank = -1;
            EvaluateState(true);
        }

        /// <summary>
        /// A null owner is ignored; a repeat call from the same owner replaces its earlier state
        /// and priority, and the music changes only if the winning state differs.
        /// </summary>
        public void RequestState(Object owner, FantasyMusicState state, int priority = 0)
        {
            if (owner == null)
            {
                return;
            }

            requestedStates[owner] = new RequestedState(state, priority);
            EvaluateState(false);
        }

        public void ReleaseState(Object owner)
        {
            if (owner != null && requestedStates.Remove(owner))
            {
                EvaluateState(false);
            }
        }

        /// <summary>
        /// Forces a transition without storing a request, so the next poll re-resolves and may
        /// replace the previewed state.
        /// </summary>
        public void PreviewState(FantasyMusicState state)
        {
            TransitionTo(state, true);
        }

        /// <summary>
        /// Forcing here restarts the current cue on the other bank even when the state is
        /// unchanged.
        /// </summary>
        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            RefreshSceneReferences();
            EvaluateState(true);
        }

        private void RefreshSceneReferences()
        {
            dragon = FindAnyObjectByType<WowDragonController>();
        }

        private void EvaluateState(bool force)
        {
            TransitionTo(ResolveState(), force);
        }

        /// <summary>
        /// Highest priority wins, and because the comparison is strict, ties keep the request the
        /// dictionary enumerates first. With no requests, the checks below run in order, so a
        /// dragon flying at night gives Flight.
        /// </summary>
        private FantasyMusicState ResolveState()
        {
            RemoveDestroyedOwners();
            bool found = false;
            RequestedState selected = default;
            foreach (RequestedState candidate in requestedStates.Values)
            {
                if (!found || candidate.Priority > selected.Priority)
                {
                    selected = candidate;
                    found = true;
                }
            }
            if (found)
            {
                return selected.State;
            }

            // A scene name containing Cave in any letter case outranks every dragon and
            // time-of-day state.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.IndexOf("Cave", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return FantasyMusicState.Cave;
            }

            if (dragon != null && dragon.IsFlying)
            {
                return FantasyMusicState.Flight;
            }

            if (dragon != null && dragon.IsSwimming)
            {
                return FantasyMusicState.Swimming;
            }

            if (FantasyDayNightController.Active != null && FantasyDayNightController.Active.NightFactor >= nightThreshold)
            {
                return FantasyMusicState.Night;
            }

            if (dragon != null && dragon.IsWalking)
            {
                return FantasyMusicState.Walking;
            }

            return FantasyMusicState.Exploration;
        }

        /// <summary>
        /// Not forced, already playing and unchanged means nothing to do; otherwise the state is
        /// recorded even if no profile or cue then lets anything play.
        /// </summary>
        private void TransitionTo(FantasyMusicState state, bool force)
        {
            if (!force && activeBank >= 0 && currentState == state)
            {
                return;
            }

            currentState = state;
            if (profile == null)
            {
                if (!warnedMissingProfile)
                {
                    Debug.LogWarning("Adaptive music is ready but silent. Create Resources/FantasyMusicProfile and assign generated soundtrack clips.", this);
                    warnedMissingProfile = true;
                }

                return;
            }

            // A state with no playable cue uses the Exploration cue; if that is missing too, the
            // method returns and the current bank keeps playing.
            if (!profile.TryGetCue(state, out FantasyMusicCue cue))
            {
                if (state != FantasyMusicState.Exploration && profile.TryGetCue(FantasyMusicState.Exploration, out cue))
                {
                    // Missing area cue falls back to the open-world loop.
                }
                else
                {
                    return;
                }
            }

            // The first cue goes to bank 0; later cues take the other bank, or during a crossfade
            // the quieter one, while the louder bank fades out from its current level.
            int incoming = activeBank < 0 ? 0 : 1 - activeBank;
            // Example: bank 0 fading out, bank 1 fading in, blend 0.3. Bank 0 is the louder bank
            // at 0.7 of its targets, so its targets are scaled by 0.7 and bank 1 is reloaded with
            // the new cue. ApplyBankVolumes(0) then leaves bank 0 at exactly that level, with no
            // jump. At blend 0.8, bank 1 would instead keep 0.8 of its targets and bank 0 would be
            // reused.
            if (transitioning && activeBank >= 0)
            {
                float blend = Mathf.Clamp01((Time.unscaledTime - transitionStartedAt) / transitionDuration);
                int louder = blend >= 0.5f ? activeBank : 1 - activeBank;
                float level = blend >= 0.5f ? blend : 1f - blend;
                for (int layer = 0; layer < MaximumStemsPerCue; layer++)
                {
                    bankTargetVolumes[louder, layer] *= level;
                }

                incoming = 1 - louder;
            }

            PrepareBank(incoming, cue);
            double startTime = AudioSettings.dspTime + ScheduleLeadSeconds;
            for (int index = 0; index < MaximumStemsPerCue; index++)
            {
                AudioSource source = banks[incoming, index];
                if (source.clip != null)
                {
                    source.PlayScheduled(startTime);
                }
            }

            transitionStartedAt = Time.unscaledTime;
            // The 0.1-second floor keeps the blend division away from zero.
            transitionDuration = Mathf.Max(0.1f, cue.CrossfadeSeconds);
            activeBank = incoming;
            transitioning = true;
            ApplyBankVolumes(0f);
        }

        private void CreateSourceBanks()
        {
            for (int bank = 0; bank < 2; bank++)
            {
                for (int layer = 0; layer < MaximumStemsPerCue; layer++)
                {
                    AudioSource source = gameObject.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = true;
                    source.spatialBlend = 0f;
                    source.volume = 0f;
                    banks[bank, layer] = source;
                }
            }
        }

        /// <summary>
        /// Layer i gets stem i's clip, and its target is stem volume times MasterVolume, e.g. 0.5 ×
        /// 0.8 = 0.4. Layers past the stem count, and null stems, get no clip and a zero target, so
        /// they are never scheduled.
        /// </summary>
        private void PrepareBank(int bank, FantasyMusicCue cue)
        {
            for (int layer = 0; layer < MaximumStemsPerCue; layer++)
            {
                AudioSource source = banks[bank, layer];
                source.Stop();
                source.clip = layer < cue.Stems.Count ? cue.Stems[layer]?.Clip : null;
                source.outputAudioMixerGroup = profile.Output;
                source.volume = 0f;
                bankTargetVolumes[bank, layer] = layer < cue.Stems.Count ? (cue.Stems[layer]?.Volume ?? 0f) * profile.MasterVolume : 0f;
            }
        }

        /// <summary>
        /// The blend rises linearly from 0 to 1 over transitionDuration; when it reaches 1, the old
        /// bank is stopped and its clips are cleared.
        /// </summary>
        private void UpdateCrossfade()
        {
            if (!transitioning || activeBank < 0)
            {
                return;
            }

            float blend = Mathf.Clamp01((Time.unscaledTime - transitionStartedAt) / transitionDuration);
            ApplyBankVolumes(blend);
            if (blend < 1f)
            {
                return;
            }

            transitioning = false;
            int previous = 1 - activeBank;
            for (int layer = 0; layer < MaximumStemsPerCue; layer++)
            {
                banks[previous, layer].Stop();
                banks[previous, layer].clip = null;
            }
        }

        /// <summary>
        /// Active bank gets target × blend × user volume and the other bank target × (1 − blend) ×
        /// user volume; with user volume 0.7, a 0.4 target ends at 0.28.
        /// </summary>
        private void ApplyBankVolumes(float blend)
        {
            int previous = 1 - activeBank;
            float userVolume = FantasyAudioSettings.EffectiveMusicVolume;
            for (int layer = 0; layer < MaximumStemsPerCue; layer++)
            {
                banks[activeBank, layer].volume = bankTargetVolumes[activeBank, layer] * blend * userVolume;
                if (previous >= 0)
                {
                    banks[previous, layer].volume = bankTargetVolumes[previous, layer] * (1f - blend) * userVolume;
                }
            }
        }

        /// <summary>
        /// Changed handler: during a fade it recomputes at the current blend through
        /// UpdateCrossfade, and otherwise it applies the new user volume to the active bank and
        /// keeps the other bank silent.
        /// </summary>
        private void ApplyCurrentUserVolume()
        {
            if (activeBank < 0)
            {
                return;
            }

            if (transitioning)
            {
                UpdateCrossfade();
                return;
            }

            float userVolume = FantasyAudioSettings.EffectiveMusicVolume;
            int previous = 1 - activeBank;
            for (int layer = 0; layer < MaximumStemsPerCue; layer++)
            {
                banks[activeBank, layer].volume = bankTargetVolumes[activeBank, layer] * userVolume;
                if (previous >= 0)
                {
                    banks[previous, layer].volume = 0f;
                }
            }
        }

        private void StopAllBanks()
        {
            for (int bank = 0; bank < 2; bank++)
            {
                for (int layer = 0; layer < MaximumStemsPerCue; layer++)
                {
                    if (banks[bank, layer] == null)
                    {
                        continue;
                    }

                    banks[bank, layer].Stop();
                    banks[bank, layer].clip = null;
                    bankTargetVolumes[bank, layer] = 0f;
                }
            }
        }

        private void RemoveDestroyedOwners()
        {
            if (requestedStates.Count == 0)
            {
                return;
            }

            // Owners are collected first because removing while enumerating the keys throws;
            // Unity's equality reports destroyed owners as null. The list is pooled so polls don't
            // allocate.
            var stale = ListPool<Object>.Get();
            foreach (Object owner in requestedStates.Keys)
            {
                if (owner == null)
                {
                    stale.Add(owner);
                }
            }

            foreach (Object owner in stale)
            {
                requestedStates.Remove(owner);
            }
            ListPool<Object>.Release(stale);
        }

        private static class ListPool<T>
        {
            private static readonly System.Collections.Generic.Stack<System.Collections.Generic.List<T>> Pool = new();

            public static System.Collections.Generic.List<T> Get()
            {
                return Pool.Count > 0 ? Pool.Pop() : new System.Collections.Generic.List<T>();
            }

            public static void Release(System.Collections.Generic.List<T> list)
            {
                list.Clear();
                Pool.Push(list);
            }
        }
    }
}
