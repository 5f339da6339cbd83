/*
 * Drives the haven's weather from a seed and the day-night clock. HavenWeatherController picks the
 * seed from a stored record or the save slot, then re-evaluates the weather and snow schedules
 * each frame. From the resulting states it derives rain, wind, cloud and a display name, and it
 * pushes shader globals. Configure must run first: it sets the clock, builds State, loads the
 * profile, and adds and configures the rain, audio and snow components. HavenWeatherProfile holds
 * tuning and maps strength to emission rates and distance to a local fade.
 */
using System;
using UnityEngine;
using DradeRa.Atmosphere;

namespace DradeRa.Weather
{
    [DisallowMultipleComponent]
    public sealed class HavenWeatherController : MonoBehaviour
    {
        /// <summary>
        /// slot records the save slot active at Configure; the refresh and save steps below run
        /// only while that slot is still active.
        /// </summary>
        FantasyDayNightController clock; int slot, seed; HavenWeatherProfile profile; Camera view;
        public HavenWeatherState State { get; private set; } public HavenSeasonalSnowState SnowState { get; private set; }
        public float NightFactor => clock ? clock.NightFactor : 0;
        /// <summary>
        /// Snow suppresses rain linearly: a flurry strength of .075 halves rain, and .15 or more
        /// removes it.
        /// </summary>
        public float RainAmount => State == null ? 0 : HavenWeatherSchedule.Rain(State) * (1 - Mathf.Clamp01(SnowState.FlurryStrength / .15f));
        /// <summary>
        /// Snow names win over rain, then rain above .8 reads as a downpour; while fading into
        /// Clear the previous kind's name is kept until the transition completes.
        /// </summary>
        public string CurrentWeatherName => SnowState.FlurryStrength > .01f ? SnowState.FlurryStrength > .75 ? "Heavy snow" : SnowState.FlurryStrength > .4f ? "Steady snow" : "Light snow" : RainAmount > .8f ? "Downpour" : State == null ? "Clear" : HavenWeatherSchedule.WeatherName(State.transition < 1 && State.current == HavenWeatherKind.Clear ? State.previous : State.current);
        public float WindAmount => State == null ? 0 : HavenWeatherSchedule.Wind(State);
        public bool IsOutdoors => clock && !clock.CaveOverride;
        /// <summary>
        /// The cached camera is replaced with Camera.main when missing or disabled; the result is
        /// zero without a profile, without a camera, or while indoors.
        /// </summary>
        public float LocalWeight { get { if (!view || !view.isActiveAndEnabled) view = Camera.main; return profile && view && IsOutdoors ? profile.LocalGain(view.transform.position) : 0; } }
        /// <summary>
        /// Example: previous Clear, current LightRain, transition .5 gives .225 before the snow
        /// floor and the local weight are applied.
        /// </summary>
        public float CloudAmount => State == null ? 0 : LocalWeight * Mathf.Max(Mathf.Lerp(Cloud(State.previous), Cloud(State.current), State.transition), SnowState.FlurryStrength * .25f);
        /// <summary>
        /// Every kind other than the three listed, including heavier rain, maps to .7.
        /// </summary>
        static float Cloud(HavenWeatherKind kind) => kind == HavenWeatherKind.Clear ? 0f : kind == HavenWeatherKind.Breezy ? .18f : kind == HavenWeatherKind.LightRain ? .45f : .7f;
        public void Configure(FantasyDayNightController owner)
        {
            // A null owner throws before any state is set.
            clock = owner ? owner : throw new ArgumentNullException(nameof(owner));
            slot = DradeRaSave.ActiveSlotIndex;
            HavenWeatherState stored = null;
            string json = DradeRaSave.LoadHavenWeatherState();
            // A malformed record makes JsonUtility throw ArgumentException, which is caught so
            // stored stays null.
            if (!string.IsNullOrEmpty(json)) try { stored = JsonUtility.FromJson<HavenWeatherState>(json); }
                catch (ArgumentException) { Debug.LogWarning("Haven weather save is invalid; recovering a stable forecast without changing mission progress.", this); }
            // Only the seed is reused from the record, and only at version 1 with a nonzero seed;
            // otherwise the seed depends solely on the slot, so a slot's forecast stays fixed.
            if (stored != null && stored.version == 1 && stored.seed != 0) seed = stored.seed; else
            { seed = ((slot + 1) * 73856093); if (stored != null) Debug.LogWarning("Unsupported Haven weather record; using the slot's stable forecast.", this); }
            // State is built before the profile is loaded, so the forecast works even when the
            // early return below is taken.
            Refresh();
            profile = Resources.Load<HavenWeatherProfile>("HavenWeatherProfile");
            if (!profile) { Debug.LogWarning("Haven weather profile missing; forecast is available but local effects are disabled.", this); return; }
            // Existing components are reused; rain is configured first because audio and snow
            // receive it.
            var rain = GetComponent<HavenLocalRain>(); if (!rain) rain = gameObject.AddComponent<HavenLocalRain>(); rain.Configure(this, profile);
            var audio = GetComponent<HavenWeatherAudio>(); if (!audio) audio = gameObject.AddComponent<HavenWeatherAudio>(); audio.Configure(this, rain, profile);
            var snow = GetComponent<HavenLocalSnow>(); if (!snow) snow = gameObject.AddComponent<HavenLocalSnow>(); snow.Configure(this, rain, profile);
        }
        /// <summary>
        /// If the active slot changes, State stops updating. Indoors, shaders get a calm wind of
        /// .15 and no snow cover.
        /// </summary>
        void LateUpdate() { if (clock && slot == DradeRaSave.ActiveSlotIndex) Refresh(); if (profile) { Shader.SetGlobalVector("_HavenWeatherRegion", new Vector4(profile.HavenCentre.x, profile.HavenCentre.z, profile.LocalRadius, profile.EdgeFade)); Shader.SetGlobalFloat("_HavenWeatherWind", IsOutdoors ? WindAmount : .15f); Shader.SetGlobalFloat("_HavenSeasonalSnowAmount", IsOutdoors ? SnowState.Coverage : 0f); } }
        /// <summary>
        /// Resets the globals so shaders do not keep this controller's last values.
        /// </summary>
        void OnDestroy() { Shader.SetGlobalFloat("_HavenWeatherWind", .15f); Shader.SetGlobalFloat("_HavenSeasonalSnowAmount", 0f); }
        void Refresh() { State = HavenWeatherSchedule.Evaluate(seed, clock.ElapsedGameDays, clock.NormalizedTime, clock.DaysPerSeason); SnowState = HavenSeasonalSnowSchedule.Evaluate(seed, clock.ElapsedGameDays, clock.NormalizedTime, clock.DaysPerSeason); }
        public void CaptureForClockSave(float normalizedTime, int elapsedDays)
        {
            // Skips the save when the active slot differs from the one this seed belongs to.
            if (!clock || slot != DradeRaSave.ActiveSlotIndex) return;
            // Uses the passed time instead of the clock's, so the saved state matches the save
            // point; the live State is updated too.
            State = HavenWeatherSchedule.Evaluate(seed, elapsedDays, normalizedTime, clock.DaysPerSeason);
            SnowState = HavenSeasonalSnowSchedule.Evaluate(seed, elapsedDays, normalizedTime, clock.DaysPerSeason);
            // The whole State is written, but on load only its version and seed are read.
            DradeRaSave.SaveHavenWeatherState(JsonUtility.ToJson(State));
        }
    }

    [CreateAssetMenu(menuName = "DradeRa/Haven Weather")]
    public sealed class HavenWeatherProfile : ScriptableObject
    {
        [SerializeField] Vector3 havenCentre; [SerializeField][Min(10)] float localRadius = 100f; [SerializeField][Min(1)] float edgeFade = 30f;
        [SerializeField][Range(0, .5f)] float rainLevel = .18f, windLevel = .12f;
        [SerializeField][Range(4, 20)] float fieldRadius = 12f, emissionHeight = 10f; [SerializeField][Range(8, 20)] float fallSpeed = 14f;
        [SerializeField][Range(20, 300)] int desktopDropsPerSecond = 180; [SerializeField][Range(10, 100)] int mobileDropsPerSecond = 65;
        [SerializeField][Range(1, 8)] float desktopHeavyRainMultiplier = 5f, mobileHeavyRainMultiplier = 3f;
        [SerializeField][Range(10, 100)] int desktopFlakesPerSecond = 36; [SerializeField][Range(4, 40)] int mobileFlakesPerSecond = 12; [SerializeField][Range(1, 8)] float heavySnowMultiplier = 6f;
        [SerializeField] Material rainMaterial, snowflakeMaterial; [SerializeField] AudioClip rainLoop, windLoop;
        public Vector3 HavenCentre => havenCentre; public float LocalRadius => localRadius; public float EdgeFade => edgeFade;
        public Material RainMaterial => rainMaterial; public Material SnowflakeMaterial => snowflakeMaterial;
        public AudioClip RainLoop => rainLoop; public AudioClip WindLoop => windLoop;
        public float RainLevel => rainLevel; public float WindLevel => windLevel;
        public float FieldRadius => fieldRadius; public float EmissionHeight => emissionHeight; public float FallSpeed => fallSpeed;
        public int DropsPerSecond => UnityEngine.Application.isMobilePlatform ? mobileDropsPerSecond : desktopDropsPerSecond;
        public int PrecipitationColumns => UnityEngine.Application.isMobilePlatform ? 24 : 64;
        /// <summary>
        /// Strength at or below the light-rain level gives 0, and 1 gives 1, eased by SmoothStep;
        /// NaN or infinity give 0.
        /// </summary>
        public float HeavyVisualBlend(float strength) => !float.IsFinite(strength) ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HavenWeatherSchedule.Rain(HavenWeatherKind.LightRain), 1f, strength));
        public float RainEmissionRate(float strength) => RainEmissionRate(strength, UnityEngine.Application.isMobilePlatform);
        public float RainEmissionRate(float strength, bool mobile)
        {
            if (!float.IsFinite(strength)) return 0f;
            float multiplier = mobile ? mobileHeavyRainMultiplier : desktopHeavyRainMultiplier;
            // Example: desktop defaults at strength 1 give 180 × 1 × 5 = 900 drops per second.
            return (mobile ? mobileDropsPerSecond : desktopDropsPerSecond) * Mathf.Clamp01(strength) * Mathf.Lerp(1f, multiplier, HeavyVisualBlend(strength));
        }
        public float SnowEmissionRate(float strength) => SnowEmissionRate(strength, UnityEngine.Application.isMobilePlatform);
        public float SnowEmissionRate(float strength, bool mobile)
        {
            if (!float.IsFinite(strength)) return 0f;
            // Same shape as rain but with one heavy multiplier for both platforms; desktop
            // defaults at strength 1 give 36 × 6 = 216.
            return (mobile ? mobileFlakesPerSecond : desktopFlakesPerSecond) * Mathf.Clamp01(strength) * Mathf.Lerp(1f, heavySnowMultiplier, HeavyVisualBlend(strength));
        }
        /// <summary>
        /// Only horizontal distance counts. Example with defaults: at 115 from the centre,
        /// InverseLerp gives .5 and SmoothStep gives .5, so the gain is .5; it is 1 within 100 and
        /// 0 beyond 130.
        /// </summary>
        public float LocalGain(Vector3 position) { var d = position - havenCentre; d.y = 0; return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(localRadius, localRadius + edgeFade, d.magnitude)); }
    }
}
