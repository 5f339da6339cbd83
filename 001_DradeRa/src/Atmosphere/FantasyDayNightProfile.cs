/*
 * Holds the tuning values for a day-night cycle as an editor asset: clock length and start hour,
 * sky, star, sun and moon colours, an evening aurora window, sun and night lighting, and a lunar
 * cycle. Every value is a serialized private field exposed through a getter-only property, so
 * other code can read it but cannot set it. The only writer is UpgradeNightAndLunarDefaults, which
 * uses a hidden version stamp to reset the clock, night and lunar fields once per asset.
 */
using UnityEngine;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// CreateAssetMenu adds an entry to the editor's Create menu, so designers can make as many
    /// profiles as they need.
    /// </summary>
    [CreateAssetMenu(fileName = "FantasyDayNightProfile", menuName = "DradeRa/Atmosphere/Day Night Profile")]
    public sealed class FantasyDayNightProfile : ScriptableObject
    {
        [Header("Clock")]
        [SerializeField, Min(30f)] private float cycleDurationSeconds = 1920f;
        /// <summary>
        /// Hour of day the clock starts at, on a 0–24 scale.
        /// </summary>
        [SerializeField, Range(0f, 24f)] private float startHour = 9f;
        [SerializeField] private bool cycleAutomatically = true;
        /// <summary>
        /// The Range attribute keeps Inspector edits between .5 and .75's neighbours .5 and .85.
        /// The upgrade method puts it back to .75.
        /// </summary>
        [SerializeField, Range(.5f, .85f)] private float daylightDurationRatio = .75f;
        /// <summary>
        /// Version stamp that UpgradeNightAndLunarDefaults compares against 11. A new asset
        /// serializes it as 0, so the first upgrade call on that asset always rewrites the fields.
        /// It is hidden from the Inspector so designers cannot bump it by hand.
        /// </summary>
        [SerializeField, HideInInspector] private int configurationVersion;

        [Header("Sky")]
        [SerializeField] private Color dayZenith = new Color(.16f, .52f, .88f), dayHorizon = new Color(.70f, .88f, 1f);
        [SerializeField] private Color dawnHorizon = new Color(1f, .47f, .24f);
        [SerializeField] private Color nightZenith = new Color(.012f, .025f, .09f), nightHorizon = new Color(.07f, .10f, .20f);
        [SerializeField] private Color starColor = new Color(.78f, .88f, 1f);
        [SerializeField, Range(0f, 3f)] private float starIntensity = 1.35f;
        [SerializeField, Range(.001f, .08f)] private float sunAngularRadius = .024f;
        [SerializeField] private Color moonColor = new Color(.76f, .86f, 1f);
        [SerializeField, Range(.005f, .1f)] private float moonAngularRadius = .032f;
        [SerializeField, Range(0f, 3f)] private float moonGlowIntensity = .72f;

        [Header("Mid-Evening Aurora")]
        [SerializeField] private Color auroraLowerColor = new Color(.12f, 1f, .58f);
        [SerializeField] private Color auroraUpperColor = new Color(.32f, .54f, 1f);
        [SerializeField] private Color auroraAccentColor = new Color(.76f, .30f, 1f);
        [SerializeField, Range(0f, 3f)] private float auroraIntensity = 1.15f;
        /// <summary>
        /// Each aurora hour has its own Range, and the ranges overlap. Only the defaults keep them
        /// in rising order: start 19, full 20.5, fade 23.25.
        /// </summary>
        [SerializeField, Range(17f, 22f)] private float auroraStartHour = 19f;
        [SerializeField, Range(18f, 23f)] private float auroraFullHour = 20.5f;
        [SerializeField, Range(22f, 24f)] private float auroraFadeHour = 23.25f;

        [Header("Lighting")]
        [SerializeField] private Color daySunColor = new Color(1f, .92f, .76f);
        [SerializeField] private Color dawnSunColor = new Color(1f, .38f, .16f);
        [SerializeField] private Color nightLightColor = new Color(.24f, .34f, .58f);
        [SerializeField, Range(0f, 3f)] private float daySunIntensity = 1.15f;
        [SerializeField, Range(0f, 1f)] private float nightLightIntensity = .12f;
        [SerializeField, Range(0f, 1.5f)] private float nightAmbientIntensity = .42f;
        /// <summary>
        /// New-moon and full-moon night brightness have overlapping ranges. The defaults are .14
        /// and .30.
        /// </summary>
        [SerializeField, Range(.03f, .5f)] private float newMoonNightBrightness = .14f;
        [SerializeField, Range(.08f, .6f)] private float fullMoonNightBrightness = .30f;
        /// <summary>
        /// This field has no Range attribute, so the Inspector accepts any value.
        /// </summary>
        [SerializeField] private float sunYaw = -28f;

        [Header("Lunar Cycle")]
        [SerializeField, Range(0, 27)] private int startingLunarDay = 14;
        [SerializeField, Range(1, 56)] private int lunarCycleDays = 28;

        /// <summary>
        /// The properties have getters only. Values change only through serialization or the
        /// upgrade method below.
        /// </summary>
        public float CycleDurationSeconds { get { return cycleDurationSeconds; } }
        public float StartHour { get { return startHour; } }
        public bool CycleAutomatically { get { return cycleAutomatically; } }
        public float DaylightDurationRatio { get { return daylightDurationRatio; } }
        public Color DayZenith { get { return dayZenith; } }
        public Color DayHorizon { get { return dayHorizon; } }
        public Color DawnHorizon { get { return dawnHorizon; } }
        public Color NightZenith { get { return nightZenith; } }
        public Color NightHorizon { get { return nightHorizon; } }
        public Color StarColor { get { return starColor; } }
        public float StarIntensity { get { return starIntensity; } }
        public float SunAngularRadius { get { return sunAngularRadius; } }
        public Color MoonColor { get { return moonColor; } }
        public float MoonAngularRadius { get { return moonAngularRadius; } }
        public float MoonGlowIntensity { get { return moonGlowIntensity; } }
        public Color AuroraLowerColor { get { return auroraLowerColor; } }
        public Color AuroraUpperColor { get { return auroraUpperColor; } }
        public Color AuroraAccentColor { get { return auroraAccentColor; } }
        public float AuroraIntensity { get { return auroraIntensity; } }
        public float AuroraStartHour { get { return auroraStartHour; } }
        public float AuroraFullHour { get { return auroraFullHour; } }
        public float AuroraFadeHour { get { return auroraFadeHour; } }
        public Color DaySunColor { get { return daySunColor; } }
        public Color DawnSunColor { get { return dawnSunColor; } }
        public Color NightLightColor { get { return nightLightColor; } }
        public float DaySunIntensity { get { return daySunIntensity; } }
        public float NightLightIntensity { get { return nightLightIntensity; } }
        public float NightAmbientIntensity { get { return nightAmbientIntensity; } }
        public float NewMoonNightBrightness { get { return newMoonNightBrightness; } }
        public float FullMoonNightBrightness { get { return fullMoonNightBrightness; } }
        public float SunYaw { get { return sunYaw; } }
        public int StartingLunarDay { get { return startingLunarDay; } }
        public int LunarCycleDays { get { return lunarCycleDays; } }

        /// <summary>
        /// Updates stale serialized assets to the current clock, night and lunar defaults.
        /// </summary>
        public bool UpgradeNightAndLunarDefaults()
        {
            // Returns false once the stamp is 11 or higher, so repeated calls do nothing. The bool
            // tells the caller whether any field was rewritten.
            if (configurationVersion >= 11) return false;
            configurationVersion = 11;
            // These lines overwrite designer-edited values as well as stale ones. Colours, aurora,
            // star, sun radius and yaw fields are left as they are.
            cycleDurationSeconds = 1920f;
            daylightDurationRatio = .75f;
            nightLightIntensity = .12f;
            nightAmbientIntensity = .42f;
            newMoonNightBrightness = .14f;
            fullMoonNightBrightness = .30f;
            startingLunarDay = 14;
            lunarCycleDays = 28;
            return true;
        }
    }
}
