/*
 * Emits rain drops into a world-space particle system around the active camera, adding each drop
 * through Emit rather than letting the system spawn them. Configure builds the system once and
 * sizes the column arrays from the profile. While the camera is outdoors and time runs, Update
 * re-samples a disc of drop columns every 0.25 s and emits a budgeted number of drops, taking the
 * columns in turn. Each column holds a start point above the camera and a floor height from
 * SurfaceHeight, so a drop lives at most until it reaches ground or roof. SurfaceHeight also sets
 * UnderCover and serves the snow flurries as their ground probe.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DradeRa.Weather
{
    /// <summary>Precipitation is camera-anchored and never becomes a continuous column over the world.</summary>
    [DisallowMultipleComponent]
    public sealed class HavenLocalRain : MonoBehaviour
    {
        /// <summary>
        /// Reads zero before Configure has created the particle system or after it is destroyed.
        /// </summary>
        public int LiveParticles => rain ? rain.particleCount : 0;
        /// <summary>
        /// Read by Configure when it builds the system; a later change does not resize an existing
        /// system.
        /// </summary>
        public int ParticleLimit => Application.isMobilePlatform ? 360 : 1200;
        public bool UnderCover { get; private set; }
        public float LocalRainAmount { get; private set; }

        private HavenWeatherController weather;
        private HavenWeatherProfile profile;
        private ParticleSystem rain;
        private Camera view;
        /// <summary>
        /// Hit buffer for SurfaceHeight; a cast that fills all 32 slots is treated as covered
        /// instead of being searched.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Start points of the drop columns, one per profile.PrecipitationColumns, rewritten by
        /// SampleColumns.
        /// </summary>
        private Vector3[] columns;
        /// <summary>
        /// Landing height for the column at the same index; a column whose floor is within 0.05 of
        /// its start emits nothing.
        /// </summary>
        private float[] floors;
        private float nextSample;
        /// <summary>
        /// Fractional drops carried between frames, so low rates still emit over several frames.
        /// </summary>
        private float emissionRemainder;
        /// <summary>
        /// Grows without reset; the modulo where it is used picks the column.
        /// </summary>
        private int nextColumn;
        private static readonly Color DropColor = new Color(0.72f, 0.88f, 1f, 0.62f);
        private const float DropSize = 0.070f;

        /// <summary>
        /// Disables the component when the profile or its rain material is missing. A repeat call
        /// with an existing system only replaces the owner and profile references and keeps the old
        /// system and column arrays.
        /// </summary>
        public void Configure(HavenWeatherController owner, HavenWeatherProfile settings)
        {
            weather = owner;
            profile = settings;
            if (!profile || !profile.RainMaterial)
            {
                Debug.LogWarning("Haven rain profile/material missing; precipitation remains disabled.", this);
                enabled = false;
                return;
            }
            if (rain)
            {
                return;
            }

            GameObject instance = new GameObject("Bounded Haven Rain");
            instance.transform.SetParent(transform, false);
            rain = instance.AddComponent<ParticleSystem>();
            // Settings are applied while the system is stopped and empty; Play runs only after the
            // column arrays exist.
            rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = rain.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space keeps each drop where it was spawned when the camera moves, and
            // AlwaysSimulate keeps drops falling while off-screen.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = ParticleLimit;
            // With zero start speed and the emission and shape modules off, the system spawns
            // nothing itself; every drop comes from Emit in Update with its own velocity.
            main.startSpeed = 0f;
            main.startSize = DropSize;
            main.startColor = DropColor;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule emission = rain.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = rain.shape;
            shape.enabled = false;

            ParticleSystemRenderer renderer = rain.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = profile.RainMaterial;
            // Stretch mode draws each drop along its velocity, with the streak length scaled by
            // 0.035 of that velocity.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.035f;
            renderer.lengthScale = 1f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The column count is fixed here; a later change to PrecipitationColumns does not
            // reach this instance.
            columns = new Vector3[profile.PrecipitationColumns];
            floors = new float[columns.Length];
            rain.Play();
        }

        private void Update()
        {
            if (!rain || !weather)
            {
                return;
            }

            // Picks up Camera.main again when the cached camera is destroyed or disabled.
            if (!view || !view.isActiveAndEnabled)
            {
                view = Camera.main;
            }

            bool live = view && weather.IsOutdoors && Time.timeScale > 0f;
            LocalRainAmount = live ? weather.RainAmount * profile.LocalGain(view.transform.position) : 0f;
            // Indoors, paused or without a camera, all drops are cleared and the carry reset, so
            // rain does not restart with a burst.
            if (!live)
            {
                rain.Clear();
                emissionRemainder = 0f;
                UnderCover = false;
                return;
            }

            // Sampling runs before the amount check, so UnderCover stays current even when no rain
            // falls.
            if (Time.time >= nextSample)
            {
                nextSample = Time.time + 0.25f;
                SampleColumns(view.transform.position);
            }

            if (LocalRainAmount <= 0.001f)
            {
                return;
            }

            // Example: 300 drops per second over a 0.016 s frame adds 4.8; wanted is 4 and 0.8
            // carries over. Drops above the 48/128 cap are discarded, not carried, because all of
            // wanted is subtracted.
            emissionRemainder += Time.deltaTime * profile.RainEmissionRate(LocalRainAmount);
            int wanted = (int)emissionRemainder;
            int emitted = Mathf.Min(wanted, Application.isMobilePlatform ? 48 : 128);
            emissionRemainder -= wanted;

            // Heavier rain draws larger, more opaque drops: size goes from 0.070 to 0.105 and
            // alpha from 0.62 to 0.82 as the blend goes from 0 to 1.
            float heavy = profile.HeavyVisualBlend(LocalRainAmount);
            float dropSize = Mathf.Lerp(DropSize, 0.105f, heavy);
            Color dropColor = DropColor;
            dropColor.a = Mathf.Lerp(DropColor.a, 0.82f, heavy);
            for (int index = 0; index < emitted; index++)
            {
                int column = nextColumn++ % columns.Length;
                Vector3 origin = columns[column];
                float travel = origin.y - floors[column];
                // A floor at or above the start, such as a roof higher than the emission height,
                // skips the column, and that drop is not retried elsewhere.
                if (travel <= 0.05f)
                {
                    continue;
                }

                // Lifetime is the time to fall to the floor, capped at 2 s, so drops vanish at the
                // surface: 10 units of travel at a FallSpeed of 20 gives 0.5 s.
                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
                {
                    position = origin,
                    velocity = Vector3.down * profile.FallSpeed,
                    startLifetime = Mathf.Min(2f, travel / profile.FallSpeed),
                    startSize = dropSize,
                    startColor = dropColor
                };
                rain.Emit(emit, 1);
            }
        }

        private void SampleColumns(Vector3 centre)
        {
            // Cover means a qualifying surface more than 0.3 above the camera position.
            UnderCover = SurfaceHeight(centre, out float centreHeight) && centreHeight > centre.y + 0.3f;
            for (int index = 0; index < columns.Length; index++)
            {
                // Each index advances by a fixed angle step and the whole pattern turns slowly
                // with time. The square-root radius spreads columns evenly over the disc area:
                // with 4 columns, index 0 sits at about 0.35 of FieldRadius and index 3 at about
                // 0.94.
                float angle = index * 2.3999631f + Time.time * 0.03f;
                float radius = profile.FieldRadius * Mathf.Sqrt((index + 0.5f) / columns.Length);
                Vector3 origin = centre + new Vector3(Mathf.Cos(angle) * radius, profile.EmissionHeight, Mathf.Sin(angle) * radius);
                columns[index] = origin;
                // A found surface gets a 0.04 lift so drops end just above it; with none found the
                // column gets 28 units of fall below its start.
                floors[index] = SurfaceHeight(origin, out float height) ? height + 0.04f : origin.y - 28f;
            }
        }

        /// <summary>Roofs and scene geometry define cover; triggers and animated objects do not.</summary>
        public bool TryGetSurfaceHeight(Vector3 point, out float height)
        {
            return SurfaceHeight(point, out height);
        }

        /// <summary>
        /// Casts one ray from 64 above the point straight down for 160 units, covering 64 above to
        /// 96 below. It keeps the highest qualifying hit, or returns false with height left at
        /// negative infinity.
        /// </summary>
        internal bool SurfaceHeight(Vector3 point, out float height)
        {
            height = float.NegativeInfinity;
            bool previousBackfaces = Physics.queriesHitBackfaces;
            int hitCount;
            try
            {
                // Backface hits are switched on only for this cast, and the global setting is
                // restored in finally even if the cast throws.
                Physics.queriesHitBackfaces = true;
                hitCount = Physics.RaycastNonAlloc(point + Vector3.up * 64f, Vector3.down, hits, 160f, ~0, QueryTriggerInteraction.Ignore);
            }
            finally
            {
                Physics.queriesHitBackfaces = previousBackfaces;
            }
            // A full buffer may hide further hits, so the point counts as covered at the ray's
            // start height.
            if (hitCount == hits.Length)
            {
                height = point.y + 64f;
                return true;
            }

            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = hits[index];
                // Near-vertical faces (absolute normal y below 0.15) and colliders under an
                // Animator count as neither ground nor roof.
                if (Mathf.Abs(hit.normal.y) >= 0.15f && !hit.collider.GetComponentInParent<Animator>())
                {
                    height = Mathf.Max(height, hit.point.y);
                }
            }

            return !float.IsNegativeInfinity(height);
        }
    }
}
