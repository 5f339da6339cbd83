/*
 * Emits short-lived snowflakes into a world-space particle system around the active camera, using
 * the rain component's SurfaceHeight for landing heights. Configure needs the weather controller,
 * that rain component and a flake material, and builds the system once. Update scales the
 * weather's flurry strength by the profile's local gain, re-samples a disc of columns 8 units
 * above the camera every 0.25 s and emits a capped number of flakes, taking the columns in turn.
 * Flakes fall at a fixed 1.6 units per second and expire at their column floor or after 10 s.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DradeRa.Weather
{
    /// <summary>
    /// Short-lived walking flurries for forecast light snow fall. The continent ground
    /// snow remains the seasonal accumulation; these particles clear after play.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenLocalSnow : MonoBehaviour
    {
        public int LiveParticles => flakes ? flakes.particleCount : 0;
        public int ParticleLimit => Application.isMobilePlatform ? 480 : 1600;
        public float LocalFlurryStrength { get; private set; }

        private HavenWeatherController weather;
        private HavenWeatherProfile profile;
        /// <summary>
        /// Used only for its SurfaceHeight ray query; Configure disables this component without it.
        /// </summary>
        private HavenLocalRain surfaceProbe;
        private ParticleSystem flakes;
        private Camera view;
        private Vector3[] columns;
        private float[] floors;
        private float nextSample;
        private float remainder;
        private int columnIndex;

        /// <summary>
        /// As with the rain, a repeat call with an existing system only replaces the references.
        /// </summary>
        public void Configure(HavenWeatherController owner, HavenLocalRain probe, HavenWeatherProfile settings)
        {
            weather = owner; surfaceProbe = probe; profile = settings;
            if (!weather || !surfaceProbe || !profile || !profile.SnowflakeMaterial)
            {
                Debug.LogWarning("Haven seasonal flurry resources missing; local snow is disabled.", this);
                enabled = false;
                return;
            }
            if (flakes)
            {
                return;
            }

            GameObject instance = new GameObject("Bounded Haven Flurries");
            instance.transform.SetParent(transform, false);
            flakes = instance.AddComponent<ParticleSystem>();
            flakes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = flakes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = ParticleLimit;
            // With zero start speed and emission and shape off, Emit in Update is the only source
            // of flakes, each with its own velocity.
            main.startSpeed = 0f;
            main.startSize = 0.10f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule emission = flakes.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = flakes.shape;
            shape.enabled = false;

            ParticleSystemRenderer renderer = flakes.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = profile.SnowflakeMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The column count is fixed at creation from the profile.
            columns = new Vector3[profile.PrecipitationColumns];
            floors = new float[columns.Length];
            flakes.Play();
        }

        private void Update()
        {
            if (!flakes || !weather)
            {
                return;
            }
            if (!view || !view.isActiveAndEnabled)
            {
                view = Camera.main;
            }

            bool live = view && weather.IsOutdoors && Time.timeScale > 0f;
            LocalFlurryStrength = live ? weather.SnowState.FlurryStrength * profile.LocalGain(view.transform.position) : 0f;
            if (!live)
            {
                // Leaving the outdoors or pausing clears all flakes at once and resets the carry.
                flakes.Clear();
                remainder = 0f;
                return;
            }

            // Unlike the rain, columns are not re-sampled while the strength is negligible; the
            // first frame after it rises re-samples because nextSample has already passed.
            if (LocalFlurryStrength <= 0.001f)
            {
                return;
            }

            if (Time.time >= nextSample)
            {
                nextSample = Time.time + 0.25f;
                Vector3 centre = view.transform.position;
                for (int index = 0; index < columns.Length; index++)
                {
                    // Same spiral layout as the rain columns, turning at half the speed.
                    float angle = index * 2.3999631f + Time.time * 0.015f;
                    float radius = profile.FieldRadius * Mathf.Sqrt((index + 0.5f) / columns.Length);
                    Vector3 origin = centre + new Vector3(Mathf.Cos(angle) * radius, 8f, Mathf.Sin(angle) * radius);
                    columns[index] = origin;
                    // With no surface the floor falls back to 12 below the camera rather than
                    // below the column, so travel is 20 units.
                    floors[index] = surfaceProbe.SurfaceHeight(origin, out float height) ? height + 0.04f : centre.y - 12f;
                }
            }

            // Same carry scheme as the rain, with a 24/48 cap; flakes above the cap are discarded.
            remainder += Time.deltaTime * profile.SnowEmissionRate(LocalFlurryStrength);
            int wanted = (int)remainder;
            int emitted = Mathf.Min(wanted, Application.isMobilePlatform ? 24 : 48);
            remainder -= wanted;

            float heavy = profile.HeavyVisualBlend(LocalFlurryStrength);
            // Night dims flake colour: at NightFactor 1 the multiplier is 0.18 for light flurries
            // and 0.28 at full heavy blend; at NightFactor 0 it stays 1.
            float night = Mathf.Lerp(1f, Mathf.Lerp(0.18f, 0.28f, heavy), weather.NightFactor);
            for (int index = 0; index < emitted; index++)
            {
                int column = columnIndex++ % columns.Length;
                float travel = columns[column].y - floors[column];
                if (travel <= 0.05f)
                {
                    continue;
                }

                // Lifetime is travel over the 1.6 fall speed, capped at 10 s, so 8 units give 5 s.
                // Size cycles through seven steps taken from columnIndex after its increment, 0.06
                // to 0.132, plus up to 0.06 when heavy.
                flakes.Emit(new ParticleSystem.EmitParams
                {
                    position = columns[column],
                    velocity = Vector3.down * 1.6f,
                    startLifetime = Mathf.Min(10f, travel / 1.6f),
                    startSize = 0.06f + (columnIndex % 7) * 0.012f + heavy * 0.06f,
                    startColor = new Color(0.86f * night, 0.91f * night, night, Mathf.Lerp(0.55f, 0.8f, heavy))
                }, 1);
            }
        }
    }
}
