/*
 * Runs a day-night cycle from a single normalized clock value and its elapsed-day counter. Each
 * frame it advances the clock, counts midnight wraps as new calendar days, and saves the clock on
 * intervals, pause, focus loss, quit and unload. It then derives daylight from the sun's height
 * and moon brightness from the lunar day. From those two values it drives the sun light, a runtime
 * sky material copy, ambient lighting, a cloned post-exposure profile, and per-terrain cloned
 * layers and tree colours. A cave override freezes the clock and puts the daylight exposure and
 * terrain back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Calendar;
using DradeRa.Community;
using DradeRa.Weather;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// Negative execution order makes Unity run this component's event functions before those of
    /// default-order scripts, so those scripts read this frame's clock and lighting.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    public sealed class FantasyDayNightController : MonoBehaviour
    {
        /// <summary>
        /// Source of colours, intensities, cycle timing and lunar settings; most public methods do
        /// nothing while it is null.
        /// </summary>
        [SerializeField] private FantasyDayNightProfile profile;
        [SerializeField] private Material skyMaterial;
        [SerializeField] private Light sun;
        [SerializeField] private Volume atmosphereVolume;
        /// <summary>
        /// Fraction of a day: 0 is midnight, 0.25 sunrise (sun on the horizon), 0.5 noon, 0.75
        /// sunset.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float normalizedTime;
        /// <summary>
        /// Instance copy of skyMaterial that receives the per-frame values, so the shared material
        /// asset keeps its authored values.
        /// </summary>
        private Material runtimeSky;
        /// <summary>
        /// Last daylight factor from ApplyCurrentState, 0 at night and 1 in full day; NightFactor
        /// and the terrain tint read it.
        /// </summary>
        private float currentDaylight = 1f;
        /// <summary>
        /// Post exposure captured from the cloned profile when it is first resolved; night offsets
        /// are added to it and RestoreDaylightExposure writes it back.
        /// </summary>
        private float daylightPostExposure;
        private Color daylightColorFilter = Color.white;
        /// <summary>
        /// Guards RestoreDaylightExposure so it only writes a baseline that was actually captured.
        /// </summary>
        private bool capturedDaylightPostExposure;
        private bool caveOverride;
        /// <summary>
        /// Makes the night exposure diagnostic log at most once per controller.
        /// </summary>
        private bool loggedNightExposureDiagnostic;
        private int elapsedGameDays;
        /// <summary>
        /// -1 means nothing logged yet, so the first interval save always logs.
        /// </summary>
        private int lastLoggedSavedDay = -1;
        /// <summary>
        /// When set, replaces the computed lunar day; SetLunarDay stores it already wrapped into
        /// 0..cycle-1.
        /// </summary>
        private int? lunarDayOverride;
        private HavenCalendarDefinition calendarDefinition;
        private HavenWeatherController weather;
        /// <summary>
        /// Clock value from the previous Update; a new value below it means the clock wrapped past
        /// midnight.
        /// </summary>
        private float previousNormalizedTime;
        private ColorAdjustments colorAdjustments;
        private VolumeProfile runtimeAtmosphereProfile;
        private Volume effectiveAtmosphereVolume;
        /// <summary>
        /// Unscaled seconds since the last interval save.
        /// </summary>
        private float persistenceTimer;
        private float nextEnvironmentUpdateTime;
        /// <summary>
        /// -1 sentinels ensure the first RefreshEnvironmentLighting call counts as a change.
        /// </summary>
        private float lastEnvironmentDaylight = -1f;
        private float lastEnvironmentMoonIllumination = -1f;
        /// <summary>
        /// Save key and slot seen in Awake; OwnsCurrentSave compares them with the current save so
        /// the clock is only written to the save it was loaded from.
        /// </summary>
        private string loadedClockKey;
        private int loadedClockSlot;

        /// <summary>
        /// Snapshot for one terrain: the original layers, remaps and trees to restore, plus the
        /// cloned layers that receive the night remap.
        /// </summary>
        private sealed class TerrainLightingState
        {
            public Terrain Terrain;
            public TerrainData TerrainData;
            public TerrainLayer[] OriginalLayers;
            public TerrainLayer[] RuntimeLayers;
            /// <summary>
            /// Indexed like OriginalLayers; entries for null layers stay zero.
            /// </summary>
            public Vector4[] OriginalRemapMin;
            public Vector4[] OriginalRemapMax;
            /// <summary>
            /// Unmodified tree instances; every apply rebuilds tinted trees from these so tints
            /// never compound.
            /// </summary>
            public TreeInstance[] OriginalTrees;
        }

        /// <summary>
        /// One entry per terrain in this scene whose layers have been replaced with clones.
        /// </summary>
        private readonly List<TerrainLightingState> terrainLightingStates = new List<TerrainLightingState>();
        /// <summary>
        /// Multiplier last written to terrain; -1 forces the next ApplyTerrainLighting to rewrite.
        /// </summary>
        private float appliedTerrainMultiplier = -1f;
        private const float PersistenceIntervalSeconds = 10f;
        private const float EnvironmentUpdateIntervalSeconds = 0.5f;

        public event Action<HavenDate> NewDay;
        /// <summary>
        /// Falls back to the default calendar when the HavenCalendar resource is missing.
        /// </summary>
        public HavenDate CalendarDate => calendarDefinition
            ? calendarDefinition.Date(elapsedGameDays)
            : HavenCalendarDefinition.DefaultDate(elapsedGameDays);
        /// <summary>
        /// With no definition, 12 days per season gives a 48-day year.
        /// </summary>
        public int DaysPerSeason => calendarDefinition ? calendarDefinition.DaysPerSeason : 12;
        public int DaysPerYear => DaysPerSeason * 4;
        public bool HasLunarAuditOverride => lunarDayOverride.HasValue;
        /// <summary>
        /// True only for the active controller whose loaded key and slot still match the current
        /// save slot and key.
        /// </summary>
        public bool OwnsCurrentSave => Active == this &&
            loadedClockKey != null &&
            loadedClockSlot == DradeRaSave.ActiveSlotIndex &&
            loadedClockKey == DradeRaSave.WorldTimeKey;
        public static FantasyDayNightController Active { get; private set; }

        public float NormalizedTime => normalizedTime;
        public float CurrentHour => normalizedTime * 24f;
        public int ElapsedGameDays => elapsedGameDays;
        public bool CaveOverride => caveOverride;
        /// <summary>
        /// An override wins; otherwise the day is derived from the profile start day plus elapsed
        /// days, and is 0 without a profile.
        /// </summary>
        public int LunarDay => lunarDayOverride ?? (profile != null
            ? CalculateLunarDay(profile.StartingLunarDay, elapsedGameDays, profile.LunarCycleDays)
            : 0);
        /// <summary>
        /// Fraction of the lunar cycle, e.g. day 14 of 28 gives 0.5, which
        /// CalculateMoonIllumination turns into a full moon.
        /// </summary>
        public float MoonPhase => profile != null ? (float)LunarDay / profile.LunarCycleDays : 0f;
        public int LunarCycleDays => profile != null ? Mathf.Max(1, profile.LunarCycleDays) : 28;
        public string LunarPhaseName => GetLunarPhaseName(LunarDay, LunarCycleDays);
        public string SolarPhaseName => GetSolarPhaseName(CurrentHour);
        public float NightFactor => 1f - currentDaylight;
        public Volume PhaseAwareVolume => atmosphereVolume;
        public bool UsingRuntimeVolumeFallback => effectiveAtmosphereVolume != null && effectiveAtmosphereVolume != atmosphereVolume;
        /// <summary>
        /// NaN until ColorAdjustments has been resolved from the runtime profile.
        /// </summary>
        public float CurrentPostExposure => colorAdjustments != null ? colorAdjustments.postExposure.value : float.NaN;
        /// <summary>
        /// Forces volume and profile resolution so callers can test whether exposure control is
        /// available.
        /// </summary>
        public bool ResolvePhaseAwareExposure()
        {
            ResolveColorAdjustments();
            return colorAdjustments != null;
        }
        /// <summary>
        /// Single-line status of the assigned volume and profile, for logs when exposure control
        /// fails to resolve.
        /// </summary>
        public string ExposureDiagnostic
        {
            get
            {
                bool sameScene = atmosphereVolume != null && atmosphereVolume.gameObject.scene == gameObject.scene;
                VolumeProfile sharedProfile = atmosphereVolume != null ? atmosphereVolume.sharedProfile : null;
                VolumeProfile resolvedProfile = sharedProfile;
                bool sharedHasColorAdjustments = resolvedProfile != null &&
                    resolvedProfile.TryGet(out ColorAdjustments _);
                return $"volume={atmosphereVolume != null} global={atmosphereVolume != null && atmosphereVolume.isGlobal} sameScene={sameScene} " +
                    $"shared={sharedProfile != null} sharedColor={sharedHasColorAdjustments} runtime={runtimeAtmosphereProfile != null} resolved={colorAdjustments != null}";
            }
        }

        /// <summary>
        /// Assigns references and resets the clock to the profile start hour, or 0.375 (09:00) when
        /// no profile is given; it does not touch elapsed days or terrain.
        /// </summary>
        public void Configure(
            FantasyDayNightProfile value,
            Material sky,
            Light directionalLight,
            Volume phaseAwareVolume)
        {
            profile = value;
            skyMaterial = sky;
            sun = directionalLight;
            atmosphereVolume = phaseAwareVolume;
            normalizedTime = value != null ? value.StartHour / 24f : 0.375f;
        }

        /// <summary>
        /// Setup order matters: the clock is restored before previousNormalizedTime is copied, so
        /// the first Update does not see a false midnight wrap, and companion controllers are
        /// configured before the first lighting pass.
        /// </summary>
        private void Awake()
        {
            Active = this;
            // Recorded before any save so later writes can tell whether the active save slot has
            // changed.
            loadedClockKey = DradeRaSave.WorldTimeKey;
            loadedClockSlot = DradeRaSave.ActiveSlotIndex;
            calendarDefinition = Resources.Load<HavenCalendarDefinition>("HavenCalendar");
            if (!calendarDefinition)
            {
                Debug.LogWarning(
                    "Missing HavenCalendar definition; using the initial 48-day calendar.",
                    this);
            }
            if (skyMaterial != null)
            {
                runtimeSky = new Material(skyMaterial)
                {
                    name = skyMaterial.name + " (Runtime)"
                };
            }
            // A zero clock counts as unset, so the profile start hour is used unless a save
            // overrides it below.
            if (profile != null && normalizedTime <= 0.0001f)
            {
                normalizedTime = profile.StartHour / 24f;
            }
            // A requested visual audit skips the saved clock, so the audit starts from the
            // authored time.
            if (!ShippingNightVisualAudit.IsRequested &&
                DradeRaSave.TryLoadWorldClock(out float savedTime, out int savedDays))
            {
                normalizedTime = savedTime;
                elapsedGameDays = savedDays;
                Debug.Log(
                    $"WORLD_CLOCK_RESTORE slot={DradeRaSave.ActiveSlotIndex + 1} " +
                    $"normalizedTime={normalizedTime:F6} " +
                    $"hour={CurrentHour:F2} elapsedDays={elapsedGameDays} " +
                    $"lunarDay={LunarDay + 1}/{LunarCycleDays} " +
                    $"lunarPhase='{LunarPhaseName}'.",
                    this);
            }
            previousNormalizedTime = normalizedTime;
            // The weather, occasion and journey controllers are created on this object if absent
            // and each is given this clock.
            weather = GetComponent<HavenWeatherController>();
            if (!weather)
            {
                weather = gameObject.AddComponent<HavenWeatherController>();
            }
            weather.Configure(this);
            HavenOccasionController occasions = GetComponent<HavenOccasionController>();
            if (!occasions)
            {
                occasions = gameObject.AddComponent<HavenOccasionController>();
            }
            occasions.Configure(this);
            HavenJourneyPartyController journey = GetComponent<HavenJourneyPartyController>();
            if (!journey)
            {
                journey = gameObject.AddComponent<HavenJourneyPartyController>();
            }
            journey.Configure(this);
            PrepareTerrainLighting();
            ApplyCurrentState(true);
        }

        /// <summary>
        /// Re-registers as Active and re-applies lighting after a disable, forcing the camera back
        /// to the skybox.
        /// </summary>
        private void OnEnable()
        {
            Active = this;
            ApplyCurrentState(true);
        }

        /// <summary>
        /// While in a cave or without a profile this returns at once, so neither the clock nor the
        /// save timer advances.
        /// </summary>
        private void Update()
        {
            if (profile == null || caveOverride)
            {
                return;
            }
            if (profile.CycleAutomatically)
            {
                // Mathf.Repeat keeps the clock in 0..1; the step size depends on whether it is day
                // or night, see CalculateClockStep.
                normalizedTime = Mathf.Repeat(
                    normalizedTime + CalculateClockStep(
                        normalizedTime,
                        Time.deltaTime,
                        profile.CycleDurationSeconds,
                        profile.DaylightDurationRatio),
                    1f);
                if (normalizedTime < previousNormalizedTime)
                {
                    AdvanceCalendarDays(1);
                }
                previousNormalizedTime = normalizedTime;
            }
            // Unscaled time keeps interval saves going while the game time scale is 0.
            persistenceTimer += Time.unscaledDeltaTime;
            if (persistenceTimer >= PersistenceIntervalSeconds)
            {
                persistenceTimer = 0f;
                if (!ShippingNightVisualAudit.IsRequested)
                {
                    PersistWorldClock("interval", flush: true);
                }
            }
            // Non-forced apply lets the environment refresh throttle itself and keeps the camera's
            // clear flags unless they are solid colour.
            ApplyCurrentState(false);
        }

        /// <summary>
        /// The clock is also flushed to disk when the app is paused, loses focus, quits or unloads
        /// the scene.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused && !ShippingNightVisualAudit.IsRequested)
            {
                PersistWorldClock("pause", flush: true);
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused && !ShippingNightVisualAudit.IsRequested)
            {
                PersistWorldClock("focus-loss", flush: true);
            }
        }

        private void OnApplicationQuit()
        {
            if (!ShippingNightVisualAudit.IsRequested)
            {
                PersistWorldClock("quit", flush: true);
            }
        }

        private void OnDestroy()
        {
            if (Application.isPlaying && !ShippingNightVisualAudit.IsRequested)
            {
                PersistWorldClock("scene-unload", flush: true);
            }
            // Terrain layers, trees and exposure are put back before the runtime profile and sky
            // copies are destroyed.
            RestoreTerrainLighting();
            RestoreDaylightExposure();
            if (runtimeAtmosphereProfile != null)
            {
                // Outside Play Mode Destroy is not allowed, so the runtime profile is removed with
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(runtimeAtmosphereProfile);
                }
                else
                {
                    DestroyImmediate(runtimeAtmosphereProfile);
                }
            }
            if (runtimeSky != null)
            {
                Destroy(runtimeSky);
            }
            // Clears the static only if another controller has not already taken over.
            if (Active == this)
            {
                Active = null;
            }
        }

        /// <summary>
        /// Returns false when the save was skipped; see PersistWorldClock.
        /// </summary>
        public bool SaveCurrentState()
        {
            return PersistWorldClock("explicit-save", flush: true);
        }

        /// <summary>
        /// In Play Mode the write happens only while OwnsCurrentSave holds, so a controller left
        /// over from another slot cannot overwrite it. Interval saves are logged only when the day
        /// changed since the last log; other reasons always log.
        /// </summary>
        private bool PersistWorldClock(string reason, bool flush)
        {
            if (ShippingNightVisualAudit.IsRequested ||
                (Application.isPlaying && !OwnsCurrentSave))
            {
                return false;
            }
            DradeRaSave.SaveWorldClock(normalizedTime, elapsedGameDays, flush);
            if (Application.isPlaying &&
                (reason != "interval" || lastLoggedSavedDay != elapsedGameDays))
            {
                lastLoggedSavedDay = elapsedGameDays;
                Debug.Log(
                    $"WORLD_CLOCK_SAVE reason={reason} slot={loadedClockSlot + 1} " +
                    $"normalizedTime={normalizedTime:F6} " +
                    $"elapsedDays={elapsedGameDays} date='{CalendarDate}' " +
                    $"diskFlushed={flush}.",
                    this);
            }
            return true;
        }

        /// <summary>
        /// Forwards the clock values being saved to the weather controller so weather state is
        /// captured for the same moment.
        /// </summary>
        public void CaptureWeatherForClockSave(float savedTime, int savedDays)
        {
            if (weather)
            {
                weather.CaptureForClockSave(savedTime, savedDays);
            }
        }

        /// <summary>
        /// Entering a cave resets exposure to the captured daylight value and terrain to full
        /// albedo; leaving re-applies the current time of day at once.
        /// </summary>
        public void SetCaveOverride(bool active)
        {
            caveOverride = active;
            if (active)
            {
                RestoreDaylightExposure();
                ApplyTerrainLighting(1f);
            }
            else
            {
                ApplyCurrentState(true);
            }
        }

        /// <summary>
        /// Jumps within the same day without advancing the calendar, e.g. hour 30 wraps to 0.25
        /// (06:00). previousNormalizedTime is synced so Update does not count a wrap.
        /// </summary>
        public void SetTimeOfDay(float hour)
        {
            normalizedTime = Mathf.Repeat(hour / 24f, 1f);
            previousNormalizedTime = normalizedTime;
            ApplyCurrentState(true);
        }

        /// <summary>
        /// A target at or before the current time means the next day, e.g. resting at 22:00 until
        /// 06:00 advances one day; an equal hour advances a full day. The result is saved as
        /// "rest".
        /// </summary>
        public void AdvanceToTimeOfDay(float hour)
        {
            float target = Mathf.Repeat(hour / 24f, 1f);
            if (target <= normalizedTime)
            {
                AdvanceCalendarDays(1);
            }
            normalizedTime = target;
            previousNormalizedTime = normalizedTime;
            ApplyCurrentState(true);
            PersistWorldClock("rest", flush: true);
        }

        /// <summary>
        /// Wraps any integer into the cycle, e.g. -1 with 28 days gives 27; ignored without a
        /// profile.
        /// </summary>
        public void SetLunarDay(int day)
        {
            if (profile == null)
            {
                return;
            }
            lunarDayOverride = ((day % LunarCycleDays) + LunarCycleDays) % LunarCycleDays;
            ApplyCurrentState(true);
        }

        /// <summary>
        /// Returns the lunar day to the value computed from elapsed days.
        /// </summary>
        public void ClearLunarDayOverride()
        {
            lunarDayOverride = null;
            ApplyCurrentState(true);
        }

        /// <summary>
        /// Throws before changing state if count is outside 0..4096, or if the checked sum would
        /// overflow int. NewDay fires once per day with the date after each increment, then the
        /// clock is saved once.
        /// </summary>
        public void AdvanceCalendarDays(int count)
        {
            if (count < 0 || count > 4096)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(count),
                    "Date skips must be between 0 and 4096 days.");
            }
            checked
            {
                _ = elapsedGameDays + count;
            }
            for (int index = 0; index < count; index++)
            {
                elapsedGameDays++;
                NewDay?.Invoke(CalendarDate);
            }
            if (count > 0 && !ShippingNightVisualAudit.IsRequested)
            {
                PersistWorldClock("date-change", flush: true);
            }
        }

        /// <summary>
        /// Derives all lighting from normalizedTime: sun rotation gives daylight, lunar phase gives
        /// moon brightness, and those two drive the sun, sky, ambient, environment, terrain and
        /// exposure in that order.
        /// </summary>
        public void ApplyCurrentState(bool forceCameraSkybox)
        {
            if (profile == null || caveOverride)
            {
                return;
            }
            ResolveSun();

            // Shift -90 so normalized time 0.25 is sunrise.
            float angle = normalizedTime * 360f - 90f;
            // At 0.5 the pitch is 90 degrees, so the light points straight down and sunDirection
            // (toward the sun) has y = 1.
            sun.transform.rotation = Quaternion.Euler(angle, profile.SunYaw, 0f);
            Vector3 sunDirection = -sun.transform.forward;
            // Daylight ramps as the sun rises from y = -0.10 to 0.20, e.g. y = 0.05 is halfway, so
            // smoothstep gives 0.5.
            float daylight = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(-0.10f, 0.20f, sunDirection.y));
            currentDaylight = daylight;
            // 1 at the horizon, falling to 0 once the sun is 0.2 above or below it, e.g. y = 0.1
            // gives 0.5; this blends in the dawn colours.
            float horizonThreshold = Mathf.Clamp01(1f - Mathf.Abs(sunDirection.y) * 5f);
            float moonIllumination = CalculateMoonIllumination(MoonPhase);
            float nightBrightness = CalculateNightBrightness(
                moonIllumination,
                profile.NewMoonNightBrightness,
                profile.FullMoonNightBrightness);

            // Night colour and intensity blend toward day by daylight; at night the intensity is
            // the profile night intensity scaled by moon brightness.
            sun.color = Color.Lerp(
                profile.NightLightColor,
                Color.Lerp(profile.DaySunColor, profile.DawnSunColor, horizonThreshold),
                daylight);
            float nightIntensity = profile.NightLightIntensity * nightBrightness;
            sun.intensity = Mathf.Lerp(nightIntensity, profile.DaySunIntensity, daylight);
            // Shadows are turned off once daylight falls to 0.08 or lower.
            sun.shadows = daylight > 0.08f ? LightShadows.Soft : LightShadows.None;

            // Writes go to the runtime copy when one exists, otherwise straight to the assigned
            // material.
            Material targetSky = runtimeSky != null ? runtimeSky : skyMaterial;
            if (targetSky != null)
            {
                targetSky.SetColor("_DayZenith", profile.DayZenith);
                targetSky.SetColor("_DayHorizon", profile.DayHorizon);
                targetSky.SetColor("_DawnHorizon", profile.DawnHorizon);
                targetSky.SetColor("_NightZenith", profile.NightZenith);
                targetSky.SetColor("_NightHorizon", profile.NightHorizon);
                targetSky.SetColor("_StarColor", profile.StarColor);
                targetSky.SetFloat("_StarIntensity", profile.StarIntensity);
                targetSky.SetFloat("_SunAngularRadius", profile.SunAngularRadius);
                targetSky.SetColor("_MoonColor", profile.MoonColor);
                targetSky.SetFloat("_MoonAngularRadius", profile.MoonAngularRadius);
                targetSky.SetFloat("_MoonGlowIntensity", profile.MoonGlowIntensity);
                targetSky.SetFloat("_MoonPhase", MoonPhase);
                targetSky.SetColor("_AuroraLowerColor", profile.AuroraLowerColor);
                targetSky.SetColor("_AuroraUpperColor", profile.AuroraUpperColor);
                targetSky.SetColor("_AuroraAccentColor", profile.AuroraAccentColor);
                targetSky.SetFloat(
                    "_AuroraIntensity",
                    CalculateAuroraIntensity(
                        CurrentHour,
                        profile.AuroraStartHour,
                        profile.AuroraFullHour,
                        profile.AuroraFadeHour) * profile.AuroraIntensity);
                targetSky.SetVector(
                    "_SunDirection",
                    new Vector4(sunDirection.x, sunDirection.y, sunDirection.z, 0f));
                // The moon is placed directly opposite the sun.
                Vector3 moonDirection = -sunDirection;
                targetSky.SetVector(
                    "_MoonDirection",
                    new Vector4(moonDirection.x, moonDirection.y, moonDirection.z, 0f));
                targetSky.SetFloat("_Daylight", daylight);
                targetSky.SetFloat("_HorizonWarmth", horizonThreshold * daylight);
                // Weather uniforms are only set on the runtime copy in Play Mode.
                if (Application.isPlaying && runtimeSky)
                {
                    targetSky.SetFloat(
                        "_WeatherCover",
                        weather ? weather.CloudAmount : 0f);
                    // Phase runs smoothly over 64 game days: day 63 at 1.0 gives 2π, the same
                    // angle as day 64 (0 after the modulo) at 0.0.
                    targetSky.SetFloat(
                        "_WeatherPhase",
                        (elapsedGameDays % 64 + normalizedTime) / 64f * Mathf.PI * 2f);
                }
                RenderSettings.skybox = targetSky;
            }

            RenderSettings.sun = sun;
            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            // Night ambient colours are scaled from 0.72 at new moon up to 1 at full moon.
            float moonEnvironment = Mathf.Lerp(0.72f, 1f, moonIllumination);
            RenderSettings.ambientSkyColor = Color.Lerp(
                new Color(0.09f, 0.13f, 0.27f) * moonEnvironment,
                new Color(0.68f, 0.76f, 0.84f),
                daylight);
            RenderSettings.ambientEquatorColor = Color.Lerp(
                new Color(0.06f, 0.085f, 0.19f) * moonEnvironment,
                new Color(0.52f, 0.58f, 0.64f),
                daylight);
            RenderSettings.ambientGroundColor = Color.Lerp(
                new Color(0.035f, 0.050f, 0.115f) * moonEnvironment,
                new Color(0.30f, 0.34f, 0.40f),
                daylight);
            RenderSettings.ambientIntensity = Mathf.Lerp(
                profile.NightAmbientIntensity * nightBrightness,
                0.92f,
                daylight);
            RenderSettings.reflectionIntensity = Mathf.Lerp(
                0.32f * nightBrightness,
                0.82f,
                daylight);
            // Environment refresh, terrain and exposure run after RenderSettings are set so they
            // use this frame's values.
            RefreshEnvironmentLighting(forceCameraSkybox, daylight, moonIllumination);
            ApplyTerrainLighting(CalculateTerrainAlbedoMultiplier(moonIllumination, daylight));
            ApplyNightExposure(daylight, nightBrightness);

            // The main camera is switched to the skybox on forced applies, or when it has been
            // left on solid colour.
            if (forceCameraSkybox ||
                (Camera.main != null && Camera.main.clearFlags == CameraClearFlags.SolidColor))
            {
                Camera mainCamera = Camera.main;
                if (mainCamera != null)
                {
                    mainCamera.clearFlags = CameraClearFlags.Skybox;
                }
            }
        }

        /// <summary>
        /// Aurora rises smoothly from startHour to fullHour and fades out from fadeHour to
        /// midnight. With the defaults, 20:00 gives about 0.74; any hour before startHour,
        /// including after midnight, gives 0.
        /// </summary>
        public static float CalculateAuroraIntensity(
            float hour,
            float startHour = 19f,
            float fullHour = 20.5f,
            float fadeHour = 23.25f)
        {
            hour = Mathf.Repeat(hour, 24f);
            float onset = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(startHour, fullHour, hour));
            float dawn = 1f - Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(fadeHour, 24f, hour));
            return Mathf.Clamp01(onset * dawn);
        }

        /// <summary>
        /// Adds elapsed days to the start day and wraps into 0..cycle-1, correcting a negative
        /// remainder, e.g. start 20 plus 10 days in 28 gives 2. A cycle below 1 is treated as 1.
        /// </summary>
        public static int CalculateLunarDay(int startingDay, int elapsedDays, int cycleDays = 28)
        {
            cycleDays = Mathf.Max(1, cycleDays);
            int day = (startingDay + elapsedDays) % cycleDays;
            return day >= 0 ? day : day + cycleDays;
        }

        /// <summary>
        /// Cosine curve over the phase: 0 gives 0 (new), 0.25 gives 0.5, 0.5 gives 1 (full).
        /// </summary>
        public static float CalculateMoonIllumination(float phase)
        {
            return Mathf.Clamp01((1f - Mathf.Cos(Mathf.Repeat(phase, 1f) * Mathf.PI * 2f)) * .5f);
        }

        /// <summary>
        /// Names depend on exact quarter days, with cycles below 8 treated as 8. For 28 days: 0
        /// new, 1-6 waxing crescent, 7 first quarter, 8-13 waxing gibbous, 14 full, 15-20 waning
        /// gibbous, 21 last quarter, 22-27 waning crescent.
        /// </summary>
        public static string GetLunarPhaseName(int lunarDay, int cycleDays = 28)
        {
            cycleDays = Mathf.Max(8, cycleDays);
            int day = ((lunarDay % cycleDays) + cycleDays) % cycleDays;
            int quarter = Mathf.RoundToInt(cycleDays * .25f);
            int half = Mathf.RoundToInt(cycleDays * .5f);
            int threeQuarter = Mathf.RoundToInt(cycleDays * .75f);
            if (day == 0)
            {
                return "NEW MOON";
            }
            if (day < quarter)
            {
                return "WAXING CRESCENT";
            }
            if (day == quarter)
            {
                return "FIRST QUARTER";
            }
            if (day < half)
            {
                return "WAXING GIBBOUS";
            }
            if (day == half)
            {
                return "FULL MOON";
            }
            if (day < threeQuarter)
            {
                return "WANING GIBBOUS";
            }
            if (day == threeQuarter)
            {
                return "LAST QUARTER";
            }
            return "WANING CRESCENT";
        }

        /// <summary>
        /// Hour bands: before 5.5 night, up to 7 dawn, up to 17.5 daylight, up to 19 dusk, later
        /// night.
        /// </summary>
        public static string GetSolarPhaseName(float hour)
        {
            hour = Mathf.Repeat(hour, 24f);
            if (hour < 5.5f)
            {
                return "NIGHT";
            }
            if (hour < 7f)
            {
                return "DAWN";
            }
            if (hour < 17.5f)
            {
                return "DAYLIGHT";
            }
            if (hour < 19f)
            {
                return "DUSK";
            }
            return "NIGHT";
        }

        // The authored endpoints are pre-exposure source-scene values. A full
        // moon is deliberately measurable without becoming pleasant daylight.
        public static float CalculateNightBrightness(
            float moonIllumination,
            float newMoonBrightness = 0.10f,
            float fullMoonBrightness = 0.40f)
        {
            // All inputs are clamped to 0..1, so the defaults give 0.10 at new moon, 0.25 at half
            // and 0.40 at full.
            return Mathf.Lerp(
                Mathf.Clamp01(newMoonBrightness),
                Mathf.Clamp01(fullMoonBrightness),
                Mathf.Clamp01(moonIllumination));
        }

        /// <summary>
        /// Night darkening in stops below the daylight exposure, fading out as daylight rises.
        /// Brightness 0.10 gives log2 ≈ -3.32 EV at daylight 0, and 0.40 gives ≈ -1.32 EV.
        /// Brightness is clamped to at least 0.01 to keep the log finite.
        /// </summary>
        public static float CalculateNightPostExposure(
            float daylightExposure,
            float nightBrightness,
            float daylight)
        {
            float authoredExposure = Mathf.Log(
                Mathf.Clamp(nightBrightness, .01f, 1f),
                2f);
            return daylightExposure + Mathf.Lerp(
                authoredExposure,
                0f,
                Mathf.Clamp01(daylight));
        }

        // Terrain is a source-scene PBR albedo path, separate from post
        // exposure.
        public static float CalculateTerrainAlbedoMultiplier(
            float moonIllumination,
            float daylight)
        {
            // Night albedo runs from 0.14 at new moon to 0.30 at full moon, then blends to 1 as
            // daylight rises.
            float night = Mathf.Lerp(0.14f, 0.30f, Mathf.Clamp01(moonIllumination));
            return Mathf.Lerp(night, 1f, Mathf.Clamp01(daylight));
        }

        /// <summary>
        /// At daylight 0 the tint is (0.72, 0.78, 0.92), a cool blue shift; at full daylight it is
        /// white.
        /// </summary>
        public static Color CalculateTerrainNightTint(float daylight)
        {
            float night = 1f - Mathf.Clamp01(daylight);
            return new Color(
                Mathf.Lerp(1f, 0.72f, night),
                Mathf.Lerp(1f, 0.78f, night),
                Mathf.Lerp(1f, 0.92f, night),
                1f);
        }

        /// <summary>
        /// The day half (0.25..0.75) and night half each cover 0.5 of the clock but last
        /// cycle*ratio and cycle*(1-ratio) seconds. E.g. cycle 600 s, ratio 0.6: day steps 0.5/360
        /// per second, so day lasts 360 s, night 240 s, 600 s in total.
        /// </summary>
        public static float CalculateClockStep(
            float time,
            float deltaSeconds,
            float cycleSeconds,
            float daylightRatio)
        {
            cycleSeconds = Mathf.Max(1f, cycleSeconds);
            daylightRatio = Mathf.Clamp(daylightRatio, .05f, .95f);
            bool day = time >= .25f && time < .75f;
            float phaseDuration = cycleSeconds * (day ? daylightRatio : 1f - daylightRatio);
            return deltaSeconds * .5f / Mathf.Max(.01f, phaseDuration);
        }

        /// <summary>
        /// Uses the assigned light, else the first directional light in this scene, else creates a
        /// directional light as a child, so sun is never null afterwards.
        /// </summary>
        private void ResolveSun()
        {
            if (sun != null)
            {
                return;
            }
            foreach (Light candidate in FindObjectsByType<Light>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (candidate.type == LightType.Directional &&
                    candidate.gameObject.scene == gameObject.scene)
                {
                    sun = candidate;
                    return;
                }
            }
            GameObject sunObject = new GameObject("Fantasy Sun");
            sunObject.transform.SetParent(transform, false);
            sun = sunObject.AddComponent<Light>();
            sun.type = LightType.Directional;
        }

        /// <summary>
        /// Writes post exposure and colour filter to the cloned profile, then pushes them into the
        /// camera's volume stack; without ColorAdjustments it does nothing.
        /// </summary>
        private void ApplyNightExposure(float daylight, float nightBrightness)
        {
            ResolveColorAdjustments();
            if (colorAdjustments == null)
            {
                return;
            }
            float nightPostExposure = CalculateNightPostExposure(
                daylightPostExposure,
                nightBrightness,
                daylight);
            colorAdjustments.postExposure.Override(nightPostExposure);
            // Night filter goes from deep blue at brightness 0.10 to lighter blue at 0.40, then
            // blends back to the captured daylight filter by daylight.
            Color nightFilter = Color.Lerp(
                new Color(.48f, .56f, .72f, 1f),
                new Color(.68f, .74f, .88f, 1f),
                Mathf.InverseLerp(.10f, .40f, nightBrightness));
            colorAdjustments.colorFilter.Override(
                Color.Lerp(nightFilter, daylightColorFilter, Mathf.Clamp01(daylight)));
            SynchronizeGameplayVolumeStack(nightPostExposure);
            LogNightExposureDiagnostic(daylight);
        }

        /// <summary>
        /// Updates the VolumeManager stack right away instead of waiting for the next render, but
        /// only when the camera setup changed or the stack differs from the target by 0.01 or more.
        /// </summary>
        private void SynchronizeGameplayVolumeStack(float targetExposure)
        {
            if (!Application.isPlaying ||
                effectiveAtmosphereVolume == null ||
                !effectiveAtmosphereVolume.isActiveAndEnabled)
            {
                return;
            }
            Camera gameplayCamera = Camera.main;
            if (gameplayCamera == null)
            {
                return;
            }
            UniversalAdditionalCameraData cameraData =
                gameplayCamera.GetUniversalAdditionalCameraData();
            bool cameraChanged = EnsureGameplayCameraAtmosphere(
                cameraData,
                effectiveAtmosphereVolume);
            LayerMask volumeMask = cameraData.volumeLayerMask;
            ColorAdjustments currentAdjustments = VolumeManager.instance.stack?
                .GetComponent<ColorAdjustments>();
            if (!cameraChanged && currentAdjustments != null &&
                Mathf.Abs(currentAdjustments.postExposure.value - targetExposure) < .01f &&
                MaxColorDelta(
                    currentAdjustments.colorFilter.value,
                    colorAdjustments.colorFilter.value) < .01f)
            {
                return;
            }
            VolumeManager.instance.Update(gameplayCamera.transform, volumeMask);
        }

        /// <summary>
        /// Turns on post processing and adds the volume's layer bit to the camera's volume mask,
        /// e.g. layer 8 adds 256. Returns whether anything changed.
        /// </summary>
        private static bool EnsureGameplayCameraAtmosphere(
            UniversalAdditionalCameraData cameraData,
            Volume volume)
        {
            if (cameraData == null || volume == null)
            {
                return false;
            }
            bool changed = false;
            if (!cameraData.renderPostProcessing)
            {
                cameraData.renderPostProcessing = true;
                changed = true;
            }
            LayerMask mask = cameraData.volumeLayerMask;
            int volumeLayer = 1 << volume.gameObject.layer;
            if ((mask.value & volumeLayer) == 0)
            {
                cameraData.volumeLayerMask = mask | volumeLayer;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Largest channel difference, ignoring alpha.
        /// </summary>
        private static float MaxColorDelta(Color a, Color b)
        {
            return Mathf.Max(
                Mathf.Abs(a.r - b.r),
                Mathf.Abs(a.g - b.g),
                Mathf.Abs(a.b - b.b));
        }

        /// <summary>
        /// Logs one snapshot of source versus stack exposure once it is night (daylight ≤ 0.02),
        /// after the first 10 frames.
        /// </summary>
        private void LogNightExposureDiagnostic(float daylight)
        {
            if (!Application.isPlaying || loggedNightExposureDiagnostic ||
                daylight > .02f || Time.frameCount < 10)
            {
                return;
            }
            loggedNightExposureDiagnostic = true;
            ColorAdjustments stackColorAdjustments = VolumeManager.instance.stack?
                .GetComponent<ColorAdjustments>();
            Camera gameplayCamera = Camera.main;
            UniversalAdditionalCameraData cameraData = gameplayCamera != null ?
                gameplayCamera.GetUniversalAdditionalCameraData() : null;
            Debug.Log(
                $"DAY_NIGHT_RUNTIME night=True hour={CurrentHour:0.00} " +
                $"sourceExposure={colorAdjustments.postExposure.value:0.00} " +
                $"stackExposure={(stackColorAdjustments != null ? stackColorAdjustments.postExposure.value : float.NaN):0.00} " +
                $"volumeActive={effectiveAtmosphereVolume != null && effectiveAtmosphereVolume.isActiveAndEnabled} " +
                $"sourceVolumeActive={atmosphereVolume != null && atmosphereVolume.isActiveAndEnabled} " +
                $"fallback={UsingRuntimeVolumeFallback} " +
                $"volumeProfile={effectiveAtmosphereVolume?.profile?.name ?? "<none>"} " +
                $"camera={gameplayCamera?.name ?? "<none>"} post={cameraData?.renderPostProcessing} volumeMask={cameraData?.volumeLayerMask.value}");
        }

        /// <summary>
        /// Play Mode only. Called before each terrain apply so terrains loaded later are picked up.
        /// Stale entries (terrain destroyed, moved scene or data swapped) are restored and dropped
        /// first.
        /// </summary>
        private void PrepareTerrainLighting()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            for (int index = terrainLightingStates.Count - 1; index >= 0; index--)
            {
                TerrainLightingState state = terrainLightingStates[index];
                if (state.Terrain == null ||
                    state.Terrain.gameObject.scene != gameObject.scene ||
                    state.Terrain.terrainData != state.TerrainData)
                {
                    RestoreTerrainLightingState(state);
                    terrainLightingStates.RemoveAt(index);
                    appliedTerrainMultiplier = -1f;
                }
            }
            foreach (Terrain terrain in FindObjectsByType<Terrain>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
            {
                // Skips terrains from other scenes, without data, or already tracked with the same
                // data.
                if (terrain.gameObject.scene != gameObject.scene ||
                    terrain.terrainData == null ||
                    terrainLightingStates.Any(state =>
                        state.Terrain == terrain &&
                        state.TerrainData == terrain.terrainData))
                {
                    continue;
                }
                TerrainData data = terrain.terrainData;
                TerrainLayer[] originalLayers = data.terrainLayers;
                TerrainLayer[] runtimeLayers = new TerrainLayer[originalLayers.Length];
                Vector4[] originalRemapMin = new Vector4[originalLayers.Length];
                Vector4[] originalRemapMax = new Vector4[originalLayers.Length];
                for (int layerIndex = 0; layerIndex < originalLayers.Length; layerIndex++)
                {
                    // Null layer slots stay null in the runtime array, and their remap entries
                    // stay zero.
                    TerrainLayer layer = originalLayers[layerIndex];
                    if (layer == null)
                    {
                        continue;
                    }
                    originalRemapMin[layerIndex] = layer.diffuseRemapMin;
                    originalRemapMax[layerIndex] = layer.diffuseRemapMax;
                    // Clones let the remap change without editing the layer assets; DontSave keeps
                    // them out of saved scenes.
                    runtimeLayers[layerIndex] = Instantiate(layer);
                    runtimeLayers[layerIndex].name = layer.name + " (Runtime DayNight)";
                    runtimeLayers[layerIndex].hideFlags =
                        HideFlags.DontSave;
                }
                // The terrain now uses the clones; the originals are kept in the state for
                // restore.
                data.terrainLayers = runtimeLayers;
                terrainLightingStates.Add(new TerrainLightingState
                {
                    Terrain = terrain,
                    TerrainData = data,
                    OriginalLayers = originalLayers,
                    RuntimeLayers = runtimeLayers,
                    OriginalRemapMin = originalRemapMin,
                    OriginalRemapMax = originalRemapMax,
                    OriginalTrees = data.treeInstances
                });
                appliedTerrainMultiplier = -1f;
            }
        }

        /// <summary>
        /// Rewrites cloned layer remaps and tree colours for a 0..1 albedo multiplier. It skips the
        /// work when the multiplier is within 0.002 of the last one and the terrain still shows the
        /// expected values.
        /// </summary>
        private void ApplyTerrainLighting(float multiplier)
        {
            if (!Application.isPlaying)
            {
                return;
            }
            PrepareTerrainLighting();
            multiplier = Mathf.Clamp01(multiplier);
            // In a cave the terrain takes full daylight, so no night tint remains.
            float daylight = caveOverride ? 1f : currentDaylight;
            const float tolerance = .002f;
            if (Mathf.Abs(multiplier - appliedTerrainMultiplier) < tolerance &&
                IsTerrainLightingApplied(multiplier, daylight))
            {
                return;
            }
            appliedTerrainMultiplier = multiplier;
            // Night terrain writes are logged to trace the dimming.
            if (Application.isPlaying && currentDaylight < .02f)
            {
                Debug.Log(
                    $"DAY_NIGHT_TERRAIN hour={CurrentHour:0.00} " +
                    $"daylight={currentDaylight:0.000} " +
                    $"multiplier={multiplier:0.000} " +
                    $"terrains={terrainLightingStates.Count}");
            }
            foreach (TerrainLightingState state in terrainLightingStates)
            {
                // The tint follows the daylight, not the multiplier argument, and the alpha (w)
                // of each remap is left unchanged. At daylight 0 with a new moon, a red remap max
                // of 1 becomes 1 * 0.14 * 0.72 ≈ 0.10.
                Color tint = CalculateTerrainNightTint(daylight);
                for (int x = 0; x < state.RuntimeLayers.Length; x++)
                {
                    TerrainLayer runtimeLayer = state.RuntimeLayers[x];
                    if (runtimeLayer == null)
                    {
                        continue;
                    }
                    Vector4 min = state.OriginalRemapMin[x];
                    Vector4 max = state.OriginalRemapMax[x];
                    runtimeLayer.diffuseRemapMin = new Vector4(
                        min.x * multiplier * tint.r,
                        min.y * multiplier * tint.g,
                        min.z * multiplier * tint.b,
                        min.w);
                    runtimeLayer.diffuseRemapMax = new Vector4(
                        max.x * multiplier * tint.r,
                        max.y * multiplier * tint.g,
                        max.z * multiplier * tint.b,
                        max.w);
                }
                if (state.Terrain != null && state.Terrain.terrainData != null)
                {
                    state.Terrain.terrainData.terrainLayers = state.RuntimeLayers;
                    // Trees get a blue tint and square-root dimming at night, e.g. multiplier 0.14
                    // gives about 0.37, both fading to 1 in daylight.
                    Color treeTint = Color.Lerp(
                        new Color(.55f, .66f, .82f, 1f),
                        Color.white,
                        daylight);
                    float treeDimming = Mathf.Lerp(
                        Mathf.Sqrt(multiplier),
                        1f,
                        daylight);
                    TreeInstance[] trees = new TreeInstance[state.OriginalTrees.Length];
                    for (int x = 0; x < state.OriginalTrees.Length; x++)
                    {
                        TreeInstance tree = state.OriginalTrees[x];
                        Color multiplierColor = new Color(
                            treeTint.r * treeDimming,
                            treeTint.g * treeDimming,
                            treeTint.b * treeDimming,
                            1f);
                        // Colours are scaled from the original snapshot, keeping each tree's
                        // alpha.
                        tree.color = MultiplyRgb(tree.color, multiplierColor);
                        tree.lightmapColor = MultiplyRgb(
                            tree.lightmapColor,
                            multiplierColor);
                        trees[x] = tree;
                    }
                    state.Terrain.terrainData.treeInstances = trees;
                    // Flush makes the terrain show the new layers and trees.
                    state.Terrain.Flush();
                }
            }
        }

        /// <summary>
        /// Checks every tracked terrain still uses its runtime clones and that each remap max
        /// matches the expected value within 0.003. With no tracked terrains it returns false, so
        /// the apply path runs again.
        /// </summary>
        private bool IsTerrainLightingApplied(float multiplier, float daylight)
        {
            Color tint = CalculateTerrainNightTint(daylight);
            foreach (TerrainLightingState state in terrainLightingStates)
            {
                if (state.Terrain == null || state.Terrain.terrainData == null ||
                    state.Terrain.terrainData.terrainLayers.Length != state.RuntimeLayers.Length)
                {
                    return false;
                }
                TerrainLayer[] currentLayers = state.Terrain.terrainData.terrainLayers;
                for (int x = 0; x < state.RuntimeLayers.Length; x++)
                {
                    TerrainLayer runtimeLayer = state.RuntimeLayers[x];
                    if (runtimeLayer == null)
                    {
                        continue;
                    }
                    if (!ReferenceEquals(currentLayers[x], runtimeLayer))
                    {
                        return false;
                    }
                    Vector4 originalMax = state.OriginalRemapMax[x];
                    Vector4 currentMax = runtimeLayer.diffuseRemapMax;
                    if (Mathf.Abs(currentMax.x - originalMax.x * multiplier * tint.r) > .003f ||
                        Mathf.Abs(currentMax.y - originalMax.y * multiplier * tint.g) > .003f ||
                        Mathf.Abs(currentMax.z - originalMax.z * multiplier * tint.b) > .003f)
                    {
                        return false;
                    }
                }
            }
            return terrainLightingStates.Count > 0;
        }

        /// <summary>
        /// Puts every tracked terrain back and clears the cache, forcing a full prepare on next
        /// use.
        /// </summary>
        private void RestoreTerrainLighting()
        {
            foreach (TerrainLightingState state in terrainLightingStates)
            {
                RestoreTerrainLightingState(state);
            }
            terrainLightingStates.Clear();
            appliedTerrainMultiplier = -1f;
        }

        /// <summary>
        /// Original layers are restored only if the terrain still holds exactly the runtime clones;
        /// trees are always restored and the clones destroyed.
        /// </summary>
        private static void RestoreTerrainLightingState(TerrainLightingState state)
        {
            if (state.TerrainData != null)
            {
                if (state.TerrainData.terrainLayers.SequenceEqual(state.RuntimeLayers))
                {
                    state.TerrainData.terrainLayers = state.OriginalLayers;
                }
                state.TerrainData.treeInstances = state.OriginalTrees;
            }
            foreach (TerrainLayer layer in state.RuntimeLayers)
            {
                if (layer != null)
                {
                    Destroy(layer);
                }
            }
        }

        /// <summary>
        /// Scales RGB by a scalar and keeps alpha.
        /// </summary>
        private static Color MultiplyRgb(Color color, float multiplier)
        {
            return new Color(
                color.r * multiplier,
                color.g * multiplier,
                color.b * multiplier,
                color.a);
        }

        /// <summary>
        /// Multiplies RGB channel by channel and keeps alpha; the tree tint uses this.
        /// </summary>
        private static Color MultiplyRgb(Color color, Color multiplier)
        {
            return new Color(
                color.r * multiplier.r,
                color.g * multiplier.g,
                color.b * multiplier.b,
                color.a);
        }

        /// <summary>
        /// Calls DynamicGI.UpdateEnvironment when forced or in edit mode. Otherwise it waits until
        /// daylight or moon illumination has moved by 0.01 or more and at least 0.5 unscaled
        /// seconds have passed.
        /// </summary>
        private void RefreshEnvironmentLighting(
            bool force,
            float daylight,
            float moonIllumination)
        {
            bool targetLightingChanged =
                Mathf.Abs(daylight - lastEnvironmentDaylight) >= .01f ||
                Mathf.Abs(moonIllumination - lastEnvironmentMoonIllumination) >= .01f;
            if (!force && Application.isPlaying &&
                (!targetLightingChanged || Time.unscaledTime < nextEnvironmentUpdateTime))
            {
                return;
            }
            DynamicGI.UpdateEnvironment();
            lastEnvironmentDaylight = daylight;
            lastEnvironmentMoonIllumination = moonIllumination;
            nextEnvironmentUpdateTime =
                Time.unscaledTime + EnvironmentUpdateIntervalSeconds;
        }

        /// <summary>
        /// Every call re-resolves the volume and reassigns the runtime profile. The
        /// ColorAdjustments reference and the daylight baseline are captured only once, from the
        /// runtime clone.
        /// </summary>
        private void ResolveColorAdjustments()
        {
            effectiveAtmosphereVolume = ResolveEffectiveAtmosphereVolume();
            if (effectiveAtmosphereVolume == null)
            {
                return;
            }

            // Runtime profiles avoid mutating shared authored profile assets and
            // keep editor previews stable after Play Mode exits.
            if (runtimeAtmosphereProfile == null)
            {
                if (effectiveAtmosphereVolume.sharedProfile == null)
                {
                    return;
                }
                runtimeAtmosphereProfile = Instantiate(
                    effectiveAtmosphereVolume.sharedProfile);
                runtimeAtmosphereProfile.name =
                    effectiveAtmosphereVolume.sharedProfile.name + " (Runtime DayNight)";
                runtimeAtmosphereProfile.hideFlags = HideFlags.DontSave;
            }
            effectiveAtmosphereVolume.profile = runtimeAtmosphereProfile;

            // Once found, the cached component is kept; a later volume change does not re-capture
            // the baseline.
            if (colorAdjustments != null)
            {
                return;
            }
            if (!runtimeAtmosphereProfile.TryGet(out ColorAdjustments resolvedAdjustments))
            {
                return;
            }
            colorAdjustments = resolvedAdjustments;
            daylightPostExposure = resolvedAdjustments.postExposure.value;
            daylightColorFilter = resolvedAdjustments.colorFilter.value;
            capturedDaylightPostExposure = true;
        }

        /// <summary>
        /// Only the assigned volume counts, and only if it is in this scene. Inactive ancestors are
        /// activated up to this controller's transform (or the root if it is not an ancestor). The
        /// volume is made global with weight 1 and priority of at least 30. Returns null if it
        /// still is not active.
        /// </summary>
        private Volume ResolveEffectiveAtmosphereVolume()
        {
            if (atmosphereVolume != null && atmosphereVolume.gameObject.scene == gameObject.scene)
            {
                // A prefab source root may itself be inactive; owned child
                // ancestry must be made scenely live before Volume isActiveAndEnabled.
                for (Transform ancestor = atmosphereVolume.transform;
                    ancestor != null;
                    ancestor = ancestor.parent)
                {
                    if (!ancestor.gameObject.activeSelf)
                    {
                        ancestor.gameObject.SetActive(true);
                    }
                    if (ancestor == transform)
                    {
                        break;
                    }
                }
                if (!atmosphereVolume.enabled)
                {
                    atmosphereVolume.enabled = true;
                }
                atmosphereVolume.isGlobal = true;
                atmosphereVolume.priority = Mathf.Max(30f, atmosphereVolume.priority);
                atmosphereVolume.weight = 1f;
                if (atmosphereVolume.isActiveAndEnabled)
                {
                    return atmosphereVolume;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the captured daylight exposure and filter back to the runtime profile; used when
        /// entering a cave and on destroy.
        /// </summary>
        private void RestoreDaylightExposure()
        {
            if (colorAdjustments != null && capturedDaylightPostExposure)
            {
                colorAdjustments.postExposure.Override(daylightPostExposure);
                colorAdjustments.colorFilter.Override(daylightColorFilter);
            }
        }
    }
}
