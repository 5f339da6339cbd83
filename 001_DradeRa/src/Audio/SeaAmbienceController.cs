/*
 * Plays one looping surf clip as a 3D source that each poll moves to the shoreline point nearest
 * the active AudioListener, with loudness set by the distance to that point. The controller
 * creates itself after the first scene load, persists across scenes and polls every pollInterval
 * unscaled seconds. Between polls it only eases the volume toward the last computed gain.
 */
using DradeRa.Atmosphere;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Audio
{
    [DisallowMultipleComponent]
    public sealed class SeaAmbienceController : MonoBehaviour
    {
        public static SeaAmbienceController Active { get; private set; }
        /// <summary>
        /// Infinite until a poll finds a shoreline point; a later poll that finds none leaves the
        /// last value in place.
        /// </summary>
        public float CoastDistance { get; private set; } = float.PositiveInfinity;
        [SerializeField] SeaAmbienceProfile profile;
        [SerializeField, Min(.1f)] float pollInterval = .4f;
        AudioSource source; AudioListener listener; float nextPoll, desiredGain;
        public AudioSource Source => source; public SeaAmbienceProfile Profile => profile;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() { if (Active) return; new GameObject("Fantasy Sea Ambience").AddComponent<SeaAmbienceController>(); }

        void Awake()
        {
            if (Active && Active != this) { Destroy(gameObject); return; }
            Active = this; DontDestroyOnLoad(gameObject);
            if (!profile) profile = Resources.Load<SeaAmbienceProfile>("SeaAmbienceProfile");
            // Without a profile, surf clip or shoreline points, the component disables itself
            // before creating a source, so Update never runs.
            if (!profile || !profile.Surf || profile.Shoreline.Length == 0)
            { Debug.LogWarning("Sea ambience profile/clip/coast missing; leaving surf silent."); enabled = false; return; }
            source = gameObject.AddComponent<AudioSource>(); source.playOnAwake = false; source.loop = true; source.clip = profile.Surf;
            // The constant custom rolloff of 1 cancels distance attenuation, so the 3D setting
            // only pans the surf and loudness comes solely from Gain.
            source.spatialBlend = 1f; source.dopplerLevel = 0f; source.spread = 100f; source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0, 1, 1));
            source.minDistance = profile.NearDistance; source.maxDistance = profile.FarDistance; source.volume = 0f; source.priority = 180;
            source.Play(); SceneManager.sceneLoaded += OnSceneLoaded;
        }
        void OnSceneLoaded(Scene scene, LoadSceneMode mode) { listener = null; nextPoll = 0f; }
        void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; if (Active == this) Active = null; }
        void Update()
        {
            if (!source) return;
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + pollInterval;
                if (!listener || !listener.isActiveAndEnabled) listener = FindFirstObjectByType<AudioListener>();
                // Gain resets to 0 on every poll and is set only in that scene with a listener
                // present, so elsewhere the surf fades out.
                bool inBeachScene = SceneManager.GetActiveScene().name == "CartoonDargonVerySmall"; desiredGain = 0f;
                if (inBeachScene && listener && profile.TryNearest(listener.transform.position, out var point, out float distance))
                { CoastDistance = distance; source.transform.position = point; desiredGain = profile.Gain(distance); }
            }
            float gain = desiredGain * profile.Level * FantasyAudioSettings.EffectiveAmbienceVolume;
            if (Time.timeScale == 0f) gain = 0f;
            // Each frame moves 1 − e^(−2·dt) of the way, about 3.3% at 60 fps, reaching about 63%
            // of a change in half a second at any frame rate.
            source.volume = Mathf.Lerp(source.volume, gain, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 2f));
        }
    }

    [CreateAssetMenu(menuName = "DradeRa/Audio/Sea Ambience")]
    public sealed class SeaAmbienceProfile : ScriptableObject
    {
        [SerializeField] AudioClip surf; [SerializeField] Vector3[] shoreline = System.Array.Empty<Vector3>();
        [SerializeField, Range(0,1)] float level = .32f; [SerializeField, Min(1)] float nearDistance = 12f; [SerializeField, Min(2)] float farDistance = 100f;
        public AudioClip Surf => surf; public Vector3[] Shoreline => shoreline; public float Level => level;
        public float NearDistance => nearDistance; public float FarDistance => farDistance;
        public bool TryNearest(Vector3 listener, out Vector3 point, out float distance)
        { point=default; float best=float.PositiveInfinity;
            foreach(var candidate in shoreline)
            {
                float sq=(candidate-listener).sqrMagnitude;
                if(sq<best){best=sq;point=candidate;}
            }
            distance=Mathf.Sqrt(best); return shoreline.Length > 0; }
        /// <summary>
        /// Gives 1 at or inside NearDistance, 0 at or beyond FarDistance, and a smoothstep between
        /// them: with 12 and 100, distance 56 gives 0.5 and distance 34 about 0.84.
        /// </summary>
        public float Gain(float distance) => 1f - Mathf.SmoothStep(0,1,Mathf.InverseLerp(nearDistance,farDistance,distance));
    }
}
