/*
 * Plays looping rain and wind ambience as two non-spatial child voices whose volume and low-pass
 * cutoff follow the weather controller every frame. Configure must run first with the controller,
 * the local rain component and a profile; if either clip is missing, the component disables
 * itself. Volume is zero indoors, while paused, or without a camera. Otherwise it is scaled by the
 * profile's gain at the camera position and by the ambience volume, and it is lowered and muffled
 * when the rain component reports cover.
 */
using DradeRa.Audio;
using UnityEngine;

namespace DradeRa.Weather
{
    /// <summary>The only spatial audibility gate for local Haven precipitation.</summary>
    [DisallowMultipleComponent]
    public sealed class HavenWeatherAudio : MonoBehaviour
    {
        private HavenWeatherController weather;
        private HavenLocalRain rain;
        private HavenWeatherProfile profile;
        private Camera view;
        private AudioSource rainSource;
        private AudioSource windSource;
        private AudioLowPassFilter rainFilter;
        private AudioLowPassFilter windFilter;

        public AudioSource RainSource { get { return rainSource; } }
        public AudioSource WindSource { get { return windSource; } }

        public void Configure(HavenWeatherController owner,
            HavenLocalRain precipitation, HavenWeatherProfile settings)
        {
            weather = owner;
            rain = precipitation;
            profile = settings;
            if (!profile.RainLoop || !profile.WindLoop)
            {
                Debug.LogWarning("Haven weather loops missing; local " +
                    "weather audio disabled.", this);
                enabled = false;
                return;
            }
            // Repeat calls reuse the existing voices instead of adding more children.
            if (rainSource && windSource) return;
            rainSource = Voice("Haven Rain Voice", profile.RainLoop,
                out rainFilter);
            windSource = Voice("Haven Wind Voice", profile.WindLoop,
                out windFilter);
        }

        /// <summary>
        /// Creates a child object with a looping, 2D, silent source that starts at once, so Update
        /// only has to fade it; priority 185 ranks it below the default 128, and the filter starts
        /// fully open at 14 kHz.
        /// </summary>
        private AudioSource Voice(string title, AudioClip clip,
            out AudioLowPassFilter filter)
        {
            GameObject host = new GameObject(title);
            host.transform.SetParent(transform, false);
            AudioSource source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
            source.priority = 185;
            source.dopplerLevel = 0f;
            filter = host.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = 14000f;
            source.Play();
            return source;
        }

        private void Update()
        {
            if (!rainSource || !windSource) return;
            // The camera is looked up again whenever the cached one is missing or inactive.
            if (!view || !view.isActiveAndEnabled)
                view = Camera.main;
            float audible = view && weather.IsOutdoors && Time.timeScale > 0f ?
                profile.LocalGain(view.transform.position) : 0f;
            float master = FantasyAudioSettings.EffectiveAmbienceVolume;
            bool sheltered = rain && rain.UnderCover;
            // Frame-rate-independent easing from unscaled time, so fades still run while paused;
            // at 60 fps the factor is about 0.033 per frame.
            float smoothing = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 2f);
            // Under cover, rain drops to 55% and wind to 30%, and the cutoffs ease toward 2200 Hz
            // and 1500 Hz.
            float rainTarget = audible * master * profile.RainLevel *
                weather.RainAmount * (sheltered ? 0.55f : 1f);
            float windTarget = audible * master * profile.WindLevel *
                weather.WindAmount * (sheltered ? 0.30f : 1f);
            rainSource.volume = Mathf.Lerp(rainSource.volume,
                rainTarget, smoothing);
            windSource.volume = Mathf.Lerp(windSource.volume,
                windTarget, smoothing);
            rainFilter.cutoffFrequency = Mathf.Lerp(
                rainFilter.cutoffFrequency,
                sheltered ? 2200f : 14000f, smoothing);
            windFilter.cutoffFrequency = Mathf.Lerp(
                windFilter.cutoffFrequency,
                sheltered ? 1500f : 14000f, smoothing);
        }
    }
}
