/*
 * Publishes snow state to shaders and answers snow-depth queries on the CPU. The newest enabled
 * instance becomes SnowManager.Active and seeds a runtime snow amount from the profile in Awake.
 * Every frame it writes the snow line, fade height and amount into global shader properties, turns
 * scene fog off if the profile asks, and hands the follow target to the trail painter and snowfall
 * emitter. GetNormalizedSnowDepth combines a noise-shifted snow line ramp, a drift band just below
 * it and hollow accumulation read from active terrain heights. It then scales the result by slope,
 * amount and an optional circular scope. IsSnowAt and SnowTrackEmitter both cut that value at
 * 0.12.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DradeRa.Snow
{
    /// <summary>
    /// Owns the snow profile, local trail painter and optional falling-snow emitter.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class SnowManager : MonoBehaviour
    {
        [SerializeField] private SnowLightingProfile profile;
        [SerializeField] private SnowTrailPainter trailPainter;
        [SerializeField] private SnowfallFollower snowfall;
        [SerializeField] private Transform target;
        /// <summary>
        /// When false, the circular scope is skipped and every position gets weight 1.
        /// ConfigureWinterCrownScope turns it on.
        /// </summary>
        [SerializeField] private bool useWinterCrownScope;
        [SerializeField, Min(1.0f)] private float winterCrownRadius = 104.0f;
        [SerializeField] private Vector3 winterCrownCenter;
        [SerializeField, Min(0.1f)] private float winterCrownFade = 10.0f;

        private static readonly int SnowLineId = Shader.PropertyToID("_FantasySnowLine");
        private static readonly int SnowFadeId = Shader.PropertyToID("_FantasySnowFadeHeight");
        private static readonly int SnowAmountId = Shader.PropertyToID("_FantasySnowAmount");

        /// <summary>
        /// A negative value means no override, so SnowAmount reads the profile instead. Awake
        /// replaces the −1 with the profile's amount.
        /// </summary>
        private float runtimeSnowAmount = -1.0f;

        public static SnowManager Active { get; private set; }
        public SnowLightingProfile Profile => profile;
        public SnowTrailPainter TrailPainter => trailPainter;
        public Transform Target => target;
        /// <summary>
        /// With no override and a profile amount of 0.8, this returns 0.8. After
        /// SetGlobalSnowAmount(0.5) it returns 0.5. With neither an override nor a profile it
        /// returns 0.
        /// </summary>
        public float SnowAmount => runtimeSnowAmount >= 0.0f ? runtimeSnowAmount : (profile != null ? profile.GlobalSnowAmount : 0.0f);
        public bool UsesWinterCrownScope => useWinterCrownScope;
        public Vector3 WinterCrownCenter => winterCrownCenter;
        public float WinterCrownRadius => winterCrownRadius;

        public float GetWinterCrownWeight(Vector3 worldPosition)
        {
            return GetWinterCrownScope(worldPosition);
        }

        public void Configure(
            SnowLightingProfile value,
            SnowTrailPainter painter,
            SnowfallFollower snow,
            Transform followTarget)
        {
            // Only stores references and passes them on to the snowfall emitter. Shader globals
            // and the painter's target catch up on the next ApplyGlobals, which runs every Update.
            profile = value;
            trailPainter = painter;
            snowfall = snow;
            target = followTarget;

            if (snowfall != null)
            {
                snowfall.Configure(profile, target, this);
            }
        }

        public void ConfigureWinterCrownScope(Vector3 center, float radius, float fade)
        {
            useWinterCrownScope = true;
            winterCrownCenter = center;
            // Radius is kept at 1 or more and the fade within 0.1 to that radius. For example,
            // radius 0.4 with fade 5 becomes radius 1 with fade 1.
            winterCrownRadius = Mathf.Max(1.0f, radius);
            winterCrownFade = Mathf.Clamp(fade, 0.1f, winterCrownRadius);
        }

        private void Awake()
        {
            // The newest instance to wake always takes over Active. The warning only reports that
            // another instance was already registered.
            if (Active != null && Active != this)
            {
                Debug.LogWarning(
                    "Multiple SnowManager instances are active. The latest instance " +
                    "will provide snow globals.",
                    this);
            }

            Active = this;
            // Order matters here. The target is resolved before ApplyGlobals hands it on, and the
            // runtime amount is seeded before the first globals are written.
            ResolveTargetFallback();
            InitializeRuntimeAmount();
            ApplyGlobals();
        }

        private void OnEnable()
        {
            // Re-enabling reclaims Active even if another manager woke later.
            Active = this;
            ApplyGlobals();
        }

        private void Update()
        {
            // Globals, fog and follow targets are re-pushed every frame, so profile edits and
            // target changes take effect without extra calls.
            ApplyGlobals();
        }

        private void OnDisable()
        {
            // Only the current Active instance clears itself, so disabling an older duplicate
            // leaves the active manager's globals in place. Shaders see the validity flag drop to
            // 0.
            if (Active == this)
            {
                Active = null;
                Shader.SetGlobalFloat("_FantasySnowGlobalsValid", 0.0f);
            }
        }

        private void OnValidate()
        {
            // Runs on inspector edits and does nothing until a profile is assigned.
            if (profile != null)
            {
                ApplyGlobals();
            }
        }

        /// <summary>
        /// CPU mirror of the terrain decal: high terrain can receive snow, while low beaches and
        /// steep rock faces remain clear. Gameplay can use this without evaluating a shader.
        /// </summary>
        public bool IsSnowAt(Vector3 worldPosition, Vector3 worldNormal)
        {
            return GetNormalizedSnowDepth(worldPosition, worldNormal) > 0.12f;
        }

        public float GetNormalizedSnowDepth(Vector3 worldPosition, Vector3 worldNormal)
        {
            if (profile == null)
            {
                return 0.0f;
            }

            // Positions outside the scope return 0 before any noise or terrain sampling.
            float scope = GetWinterCrownScope(worldPosition);
            if (scope <= 0.0f)
            {
                return 0.0f;
            }

            // The line shifts by about ±12.5 units of noise and by −3.5 × normal.z. For example,
            // base 74 with offset +4 and normal.z 0.2 gives 77.3.
            float snowLine =
                profile.SnowLineHeight
                + GetSnowLineOffset(worldPosition)
                - worldNormal.z * 3.5f;

            float bandBase = snowLine - 1.8f;
            float lowerDecal = Mathf.SmoothStep(
                0.0f,
                1.0f,
                Mathf.InverseLerp(bandBase, snowLine + Mathf.Max(6.0f, profile.SnowFadeHeight * 0.58f), worldPosition.y));

            // The drift band rises from snowLine − SnowlineDriftDepth to snowLine − 1. It is cut
            // back to 0 between snowLine − 0.2 and snowLine + 1.6, so it only adds snow in a strip
            // just under the line.
            float dropBand = Mathf.SmoothStep(
                0.0f,
                1.0f,
                Mathf.InverseLerp(
                    snowLine - profile.SnowlineDriftDepth,
                    snowLine - 1.0f,
                    worldPosition.y))
                * (1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(
                    snowLine - 0.2f,
                    snowLine + 1.6f,
                    worldPosition.y)));

            // Breaks the drift band into patches using world-position noise remapped over
            // SnowlineDriftThreshold ± 0.2.
            float depositMask = Mathf.SmoothStep(
                0.0f,
                1.0f,
                Mathf.InverseLerp(
                    profile.SnowlineDriftThreshold - 0.2f,
                    profile.SnowlineDriftThreshold + 0.2f,
                    SampleTransitionNoise(worldPosition)));
            float lowerDrop = dropBand * depositMask
                              * profile.SnowlineDriftStrength;

            // This region uses the unshifted SnowLineHeight. With the defaults it fades in over
            // about 63.5–65.5 and out over 73.2–74.4.
            float lowerRegion = Mathf.SmoothStep(
                0.0f,
                1.0f,
                Mathf.InverseLerp(
                    profile.LowerAccumulationHeight - 0.5f,
                    profile.LowerAccumulationHeight + 1.5f,
                    worldPosition.y))
                * (1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(
                    profile.SnowLineHeight - 0.8f,
                    profile.SnowLineHeight + 0.4f,
                    worldPosition.y)));
            // Zero when the point lies outside every active terrain's XZ footprint, which leaves
            // only the ramp and drift terms.
            float lowerSettled = SampleTerrainAccumulation(worldPosition)
                * lowerRegion
                * profile.LowerAccumulationStrength;

            // Slope gate on normal.y, from 0 at MinimumUpwardNormal to 1 at that value + 0.24.
            // With the default 0.34, a normal.y of 0.46 gives 0.5.
            float upwardFactor = Mathf.InverseLerp(
                profile.MinimumUpwardNormal,
                Mathf.Min(1.0f, profile.MinimumUpwardNormal + 0.24f),
                worldNormal.y);
            // The three terms are combined with max, not summed. The product is clamped and
            // smooth-stepped once more, so the result stays within 0–1.
            return Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(
                Mathf.Max(lowerDecal, Mathf.Max(lowerDrop, lowerSettled))
                * upwardFactor
                * SnowAmount
                * scope));
        }

        private static float SampleTransitionNoise(Vector3 worldPosition)
        {
            float broad = Mathf.PerlinNoise(
                worldPosition.x * 0.075f,
                worldPosition.z * 0.075f);
            float detail = Mathf.PerlinNoise(
                worldPosition.x * 0.42f + 17.4f,
                worldPosition.z * 0.42f + 17.4f);
            // Weights broad noise 0.72 and detail 0.28, with detail offset by 17.4 so the two
            // fields don't line up. The clamp is there because Perlin output can stray slightly
            // outside 0–1.
            return Mathf.Clamp01(broad * 0.72f + detail * 0.28f);
        }

        private static float GetSnowLineOffset(Vector3 worldPosition)
        {
            // Two broad warped fields make the whole band swell/retreat as an
            // edge and a smaller phase-shifted field adds local pocket detail.
            float warpX = (Mathf.PerlinNoise(
                    worldPosition.x * 0.0043f + 19.7f,
                    worldPosition.z * 0.0043f + 71.2f) - 0.5f) * 52.0f;
            float warpZ = (Mathf.PerlinNoise(
                    worldPosition.x * 0.0043f + 113.4f,
                    worldPosition.z * 0.0043f + 7.9f) - 0.5f) * 52.0f;
            float broad = (Mathf.PerlinNoise(
                    (worldPosition.x + warpX) * 0.008f + 37.1f,
                    (worldPosition.z + warpZ) * 0.008f + 83.6f) - 0.5f) * 20.0f;
            float detail = (Mathf.PerlinNoise(
                    worldPosition.x * 0.027f + 5.2f,
                    worldPosition.z * 0.027f + 41.8f) - 0.5f) * 5.0f;
            // Broad spans about ±10 and detail about ±2.5. The ±26-unit warp only moves where
            // broad is sampled, not its size.
            return broad + detail;
        }

        private float GetWinterCrownScope(Vector3 worldPosition)
        {
            if (!useWinterCrownScope)
            {
                return 1.0f;
            }

            // Uses horizontal XZ distance only, so height never changes the weight.
            float distance = Vector2.Distance(
                new Vector2(worldPosition.x, worldPosition.z),
                new Vector2(winterCrownCenter.x, winterCrownCenter.z));

            // Full weight inside radius − fade and none at or beyond the radius. With radius 104
            // and fade 10, distance 94 gives 1, 99 gives 0.5 and 104 gives 0.
            return 1.0f - Mathf.SmoothStep(
                0.0f,
                1.0f,
                Mathf.InverseLerp(
                    winterCrownRadius - winterCrownFade,
                    winterCrownRadius,
                    distance));
        }

        private float SampleTerrainAccumulation(Vector3 worldPosition)
        {
            // Uses the first active terrain whose XZ footprint contains the point. Overlapping
            // terrains later in the array are not consulted.
            Terrain[] terrains = Terrain.activeTerrains;
            for (int t = 0; t < terrains.Length; ++t)
            {
                Terrain terrain = terrains[t];
                if (terrain == null || terrain.terrainData == null)
                {
                    continue;
                }

                TerrainData data = terrain.terrainData;
                Vector3 local = worldPosition - terrain.transform.position;
                if (local.x < 0.0f || local.z < 0.0f || local.x > data.size.x || local.z > data.size.z)
                {
                    continue;
                }

                float radius = profile.AccumulationSampleRadius;
                float neighborhoodHeight = 0.0f;
                int count = 0;
                // Samples eight neighbours on a square ring at the sample radius. Each is clamped
                // to the terrain edge, so points near the border sample the edge height.
                for (int oz = -1; oz <= 1; ++oz)
                {
                    for (int ox = -1; ox <= 1; ++ox)
                    {
                        if (ox == 0 && oz == 0)
                        {
                            continue;
                        }

                        float sampleX = Mathf.Clamp(local.x + ox * radius, 0.0f, data.size.x);
                        float sampleZ = Mathf.Clamp(local.z + oz * radius, 0.0f, data.size.z);
                        // GetInterpolatedHeight takes 0–1 coordinates and returns height relative
                        // to the terrain, so the terrain's world Y is added back.
                        neighborhoodHeight += data.GetInterpolatedHeight(sampleX / data.size.x, sampleZ / data.size.z) + terrain.transform.position.y;
                        count++;
                    }
                }

                // Positive when the point lies below its neighbours' average, as in a hollow.
                // Average 101 at y 100 gives depth 1, which remaps over 0.08–1.8 to about 0.53 and
                // smooth-steps to about 0.55. Ridges give negative depth and return 0.
                float depth = neighborhoodHeight / Mathf.Max(1, count) - worldPosition.y;
                return Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.08f, profile.AccumulationDepthRange, depth));
            }

            return 0.0f;
        }

        public void SetGlobalSnowAmount(float amount)
        {
            // Does nothing without a profile. Otherwise it clamps into 0–1, overrides the profile
            // amount and pushes it to shaders at once.
            if (profile == null)
            {
                return;
            }

            runtimeSnowAmount = Mathf.Clamp01(amount);
            ApplyGlobals();
        }

        public void ClearTracks()
        {
            if (trailPainter != null)
            {
                trailPainter.Clear();
            }
        }

        private void ApplyGlobals()
        {
            if (profile == null)
            {
                return;
            }

            Shader.SetGlobalFloat(SnowLineId, profile.SnowLineHeight);
            Shader.SetGlobalFloat(SnowFadeId, profile.SnowFadeHeight);
            Shader.SetGlobalFloat(SnowAmountId, SnowAmount);
            Shader.SetGlobalFloat("_FantasySnowGlobalsValid", 1.0f);

            // Only ever turns fog off. Clearing the profile flag does not turn fog back on here.
            if (profile.DisableSceneFog)
            {
                RenderSettings.fog = false;
            }

            if (trailPainter != null)
            {
                // Resent on every call, so a target assigned after Awake reaches both the painter
                // and the snowfall emitter.
                trailPainter.SetFollowTarget(target);
            }

            if (snowfall != null)
            {
                snowfall.Configure(profile, target, this);
            }
        }

        private void ResolveTargetFallback()
        {
            // Runs only from Awake and only fills an empty target: first the object tagged Player,
            // then the main camera. If neither exists, the target stays null.
            if (target != null)
            {
                return;
            }

            GameObject player = GameObject.FindWithTag("Player");
            if (player != null)
            {
                target = player.transform;
                return;
            }

            if (Camera.main != null)
            {
                target = Camera.main.transform;
            }
        }

        private void InitializeRuntimeAmount()
        {
            // A negative value counts as unseeded, so an override set before Awake is kept.
            if (runtimeSnowAmount < 0.0f && profile != null)
            {
                runtimeSnowAmount = profile.GlobalSnowAmount;
            }
        }
    }
}
