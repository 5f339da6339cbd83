/*
 * Stores the snow settings in a ScriptableObject asset and exposes them through read-only
 * properties. SnowManager reads the altitude, drift, accumulation, slope and amount values to
 * compute snow depth on the CPU. It also pushes the snow line, fade height and amount into shader
 * globals. Fields change through the inspector, SetGlobalSnowAmount, ResetToFantasyDefaults or
 * UpgradeToCurrentDefaults. The hidden configurationVersion lets the upgrade tell older saved
 * assets from current ones, so a second upgrade call on the same asset returns false and changes
 * nothing.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    /// <summary>
    /// Lightweight, authoring-time snow configuration shared by terrain and mesh materials.
    /// </summary>
    [CreateAssetMenu(fileName = "SnowLiteProfile", menuName = "DradeRa/Snow Lite Profile")]
    public sealed class SnowLightingProfile : ScriptableObject
    {
        /// <summary>
        /// The Min and Range attributes below only clamp values entered in the inspector. The
        /// methods in this class write fields directly.
        /// </summary>
        [Header("Altitude Coverage")]
        [SerializeField] private float snowLineHeight = 74.0f;
        /// <summary>
        /// Sets where SnowManager's main ramp ends above the shifted line, at max(6, snowFadeHeight
        /// × 0.58). The default 10 gives 5.8, so the ramp still ends 6 units up.
        /// </summary>
        [SerializeField, Min(0.1f)] private float snowFadeHeight = 10.0f;
        /// <summary>
        /// Distance below the shifted snow line where the drift band starts rising. With the
        /// default 7.5 and a line at 74, the band starts at 66.5.
        /// </summary>
        [SerializeField, Min(0.5f)] private float snowlineDriftDepth = 7.5f;
        [SerializeField, Range(0.0f, 1.0f)] private float snowlineDriftStrength = 0.58f;
        /// <summary>
        /// Centre of the noise cutoff for drift patches. Noise is remapped over threshold ± 0.2, so
        /// the default 0.4 gives no drift below noise 0.2 and full drift above 0.6.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)] private float snowlineDriftThreshold = 0.4f;
        /// <summary>
        /// Settled snow in hollows fades in between this height − 0.5 and + 1.5. It fades out again
        /// just below SnowLineHeight.
        /// </summary>
        [SerializeField] private float lowerAccumulationHeight = 64.0f;
        [SerializeField, Range(0.0f, 1.0f)] private float lowerAccumulationStrength = 0.42f;
        [SerializeField, Min(0.5f)] private float accumulationSampleRadius = 5.0f;
        /// <summary>
        /// Depth of a hollow below its neighbours' average at which settled snow reaches full
        /// strength. The ramp starts at 0.08.
        /// </summary>
        [SerializeField, Min(0.1f)] private float accumulationDepthRange = 1.8f;
        /// <summary>
        /// SnowManager copies this amount into its own runtime value in Awake. After that, edits
        /// here no longer change that manager's amount.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)] private float globalSnowAmount = 1.0f;
        /// <summary>
        /// Lowest normal.y that holds any snow. Coverage reaches full at this value + 0.24, capped
        /// at 1. The default 0.34 leaves slopes steeper than about 70° bare and covers slopes
        /// gentler than about 54° fully.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)] private float minimumUpwardNormal = 0.34f;

        [Header("Surface Depth")]
        [SerializeField, Range(0.0f, 1.25f)] private float maximumDepth = 0.58f;
        [SerializeField, Range(0.01f, 0.5f)] private float compressedTrackDepth = 0.22f;
        [SerializeField, Min(0.01f)] private float broadNoiseScale = 0.075f;
        [SerializeField, Min(0.01f)] private float detailNoiseScale = 0.42f;
        [SerializeField] private Vector2 windDirection = new Vector2(0.92f, 0.38f);
        [SerializeField, Min(0.01f)] private float windStreakScale = 0.22f;

        [Header("Fantasy Snow Colour")]
        [SerializeField] private Color snowColor = new Color(0.90f, 0.90f, 0.91f, 1.0f);
        [SerializeField] private Color snowHighlight = new Color(0.95f, 0.955f, 0.965f, 1.0f);
        [SerializeField] private Color snowShadow = new Color(0.56f, 0.62f, 0.70f, 1.0f);
        [SerializeField] private Color compressedSnowColor = new Color(0.54f, 0.62f,
            0.72f, 1.0f);
        [SerializeField, Range(0.0f, 1.0f)] private float smoothness = 0.28f;
        [SerializeField, Range(0.0f, 1.0f)] private float sparkleStrength = 0.16f;

        [Header("Local Tracks")]
        [SerializeField, Range(128, 1024)] private int trailResolution = 1024;
        [SerializeField, Range(12.0f, 80.0f)] private float trailWorldSize = 80.0f;
        [SerializeField, Range(0.0f, 0.25f)] private float trailRefillPerSecond = 0.0015f;
        [SerializeField, Range(2.0f, 30.0f)] private float trailRecentreDistance = 12.0f;

        [Header("Falling Snow")]
        [SerializeField, Range(0.0f, 2.0f)] private float snowfallIntensity = 0.72f;
        [SerializeField, Range(0.0f, 1.0f)] private float snowfallStartBelowSnowLine = 0.24f;

        [Header("Readability")]
        [SerializeField] private bool disableSceneFog = true;
        [SerializeField, Range(-1.0f, 1.0f)] private float postExposure = -0.08f;
        [SerializeField, Range(-20.0f, 30.0f)] private float contrast = 7.0f;
        [SerializeField, Range(0.0f, 1.0f)] private float bloomIntensity = 0.08f;
        [SerializeField, Min(0.0f)] private float bloomThreshold = 1.18f;

        /// <summary>
        /// Hidden marker read by UpgradeToCurrentDefaults. Assets saved with a value below 10 count
        /// as older and get rewritten.
        /// </summary>
        [SerializeField, HideInInspector] private int configurationVersion = 10;

        public float SnowLineHeight => snowLineHeight;
        public float SnowFadeHeight => snowFadeHeight;
        public float SnowlineDriftDepth => snowlineDriftDepth;
        public float SnowlineDriftStrength => snowlineDriftStrength;
        public float SnowlineDriftThreshold => snowlineDriftThreshold;
        public float LowerAccumulationHeight => lowerAccumulationHeight;
        public float LowerAccumulationStrength => lowerAccumulationStrength;
        public float AccumulationSampleRadius => accumulationSampleRadius;
        public float AccumulationDepthRange => accumulationDepthRange;
        public float GlobalSnowAmount => globalSnowAmount;
        public float MinimumUpwardNormal => minimumUpwardNormal;
        public float MaximumDepth => maximumDepth;
        public float CompressedTrackDepth => compressedTrackDepth;
        public float BroadNoiseScale => broadNoiseScale;
        public float DetailNoiseScale => detailNoiseScale;
        /// <summary>
        /// Falls back to +X when the stored vector's squared length is at most 0.001, so callers
        /// never get a zero or NaN direction. The default (0.92, 0.38) comes back as about (0.924,
        /// 0.382).
        /// </summary>
        public Vector2 WindDirection => windDirection.sqrMagnitude > 0.001f
            ? windDirection.normalized
            : Vector2.right;
        public float WindStreakScale => windStreakScale;
        public Color SnowColor => snowColor;
        public Color SnowHighlight => snowHighlight;
        public Color SnowShadow => snowShadow;
        public Color CompressedSnowColor => compressedSnowColor;
        public float Smoothness => smoothness;
        public float SparkleStrength => sparkleStrength;
        public int TrailResolution => trailResolution;
        public float TrailWorldSize => trailWorldSize;
        public float TrailRefillPerSecond => trailRefillPerSecond;
        public float TrailRecentreDistance => trailRecentreDistance;
        public float SnowfallIntensity => snowfallIntensity;
        public float SnowfallStartBelowSnowLine => snowfallStartBelowSnowLine;
        public bool DisableSceneFog => disableSceneFog;
        public float PostExposure => postExposure;
        public float Contrast => contrast;
        public float BloomIntensity => bloomIntensity;
        public float BloomThreshold => bloomThreshold;

        public void SetGlobalSnowAmount(float amount)
        {
            // Clamps into 0–1, so 1.4 stores 1 and −0.2 stores 0. A SnowManager that already
            // copied the amount keeps its own copy.
            globalSnowAmount = Mathf.Clamp01(amount);
        }

        /// <summary>
        /// Applies the current Island Expeditions winter look.
        /// </summary>
        public void ResetToFantasyDefaults()
        {
            // Overwrites every serialized field, including the amount and readability settings. It
            // also writes the current version, so a later upgrade call leaves the asset alone.
            configurationVersion = 10;
            snowLineHeight = 74.0f;
            snowFadeHeight = 10.0f;
            snowlineDriftDepth = 7.5f;
            snowlineDriftStrength = 0.58f;
            snowlineDriftThreshold = 0.4f;
            lowerAccumulationHeight = 64.0f;
            lowerAccumulationStrength = 0.42f;
            accumulationSampleRadius = 5.0f;
            accumulationDepthRange = 1.8f;
            globalSnowAmount = 1.0f;
            minimumUpwardNormal = 0.34f;
            maximumDepth = 0.58f;
            compressedTrackDepth = 0.22f;
            broadNoiseScale = 0.075f;
            detailNoiseScale = 0.42f;
            windDirection = new Vector2(0.92f, 0.38f);
            windStreakScale = 0.22f;
            snowColor = new Color(0.90f, 0.90f, 0.91f, 1.0f);
            snowHighlight = new Color(0.95f, 0.955f, 0.965f, 1.0f);
            snowShadow = new Color(0.56f, 0.62f, 0.70f, 1.0f);
            compressedSnowColor = new Color(0.54f, 0.62f, 0.72f, 1.0f);
            smoothness = 0.28f;
            sparkleStrength = 0.16f;
            trailResolution = 1024;
            trailWorldSize = 80.0f;
            trailRefillPerSecond = 0.0015f;
            trailRecentreDistance = 12.0f;
            snowfallIntensity = 0.82f;
            snowfallStartBelowSnowLine = 0.5f;
            disableSceneFog = true;
            postExposure = -0.08f;
            contrast = 7.0f;
            bloomIntensity = 0.08f;
            bloomThreshold = 1.18f;
        }

        /// <summary>
        /// Moves profiles saved with an older configuration version onto the
        /// current coverage, colour, trail and snowfall defaults. Profiles that
        /// are already current are left untouched.
        /// </summary>
        public bool UpgradeToCurrentDefaults()
        {
            // Returns false without changes once the version is 10 or more, so repeated calls are
            // harmless. A true result means serialized fields were rewritten.
            if (configurationVersion >= 10)
            {
                return false;
            }

            // Rewrites only the coverage, colour, trail, track-depth and snowfall fields. Amount,
            // slope limit, surface depth, noise, wind, smoothness, sparkle and readability keep
            // whatever the old asset stored.
            configurationVersion = 10;
            snowLineHeight = 74.0f;
            snowFadeHeight = 10.0f;
            snowlineDriftDepth = 7.5f;
            snowlineDriftStrength = 0.58f;
            snowlineDriftThreshold = 0.4f;
            lowerAccumulationHeight = 64.0f;
            lowerAccumulationStrength = 0.42f;
            accumulationSampleRadius = 5.0f;
            accumulationDepthRange = 1.8f;
            snowColor = new Color(0.90f, 0.90f, 0.91f, 1.0f);
            snowHighlight = new Color(0.95f, 0.955f, 0.965f, 1.0f);
            snowShadow = new Color(0.56f, 0.62f, 0.70f, 1.0f);
            compressedSnowColor = new Color(0.54f, 0.62f, 0.72f, 1.0f);
            trailResolution = 1024;
            trailWorldSize = 80.0f;
            trailRefillPerSecond = 0.0015f;
            trailRecentreDistance = 12.0f;
            compressedTrackDepth = 0.22f;
            snowfallIntensity = 0.82f;
            snowfallStartBelowSnowLine = 0.5f;
            return true;
        }
    }
}
