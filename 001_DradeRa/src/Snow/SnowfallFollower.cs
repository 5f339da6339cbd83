/*
 * Keeps a snowfall particle system a fixed offset above a target and scales its emission by how
 * snowy the ground under the target is. Each LateUpdate it reads coverage from the first active
 * terrain whose footprint contains the target, or from a downward raycast when none does. It maps
 * that value through a smoothed ramp, stops and clears the particles near zero, and restarts them
 * when coverage rises again.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class SnowfallFollower : MonoBehaviour
    {
        [SerializeField] private SnowLightingProfile profile;
        [SerializeField] private Transform target;
        [SerializeField] private SnowManager manager;
        [SerializeField] private Vector3 localOffset = new Vector3(0f, 9f, 0f);
        [SerializeField, Min(0f)] private float baseEmissionRate = 92f;
        [SerializeField, Min(1f)] private float groundProbeDistance = 120f;

        private ParticleSystem particles;

        public void Configure(SnowLightingProfile value, Transform followTarget, SnowManager snowManager = null)
        {
            profile = value;
            // Null arguments keep the current target and manager instead of clearing them.
            if (followTarget != null) target = followTarget;
            if (snowManager != null) manager = snowManager;
        }

        private void Awake()
        {
            particles = GetComponent<ParticleSystem>();
        }

        private void LateUpdate()
        {
            if (particles == null) particles = GetComponent<ParticleSystem>();
            // Without a target or profile, neither position nor emission is touched.
            if (target == null || profile == null) return;
            transform.position = target.position + localOffset;

            float emission = CalculateEmissionMultiplier(SampleGroundSnowCoverage());
            ParticleSystem.EmissionModule emissionModule = particles.emission;
            emissionModule.rateOverTime = baseEmissionRate * profile.SnowfallIntensity * emission;
            // StopEmittingAndClear removes flakes already in the air, so snowfall vanishes at once
            // instead of trailing off.
            if (emission <= 0.001f)
            {
                if (particles.isPlaying || particles.particleCount > 0)
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else if (!particles.isPlaying)
            {
                particles.Play(true);
            }
        }

        /// <summary>
        /// Coverage of 0.12 or less gives 0 and 0.72 or more gives 1. A value of 0.42 maps to 0.5
        /// on the linear ramp, and SmoothStep keeps it at 0.5.
        /// </summary>
        public static float CalculateEmissionMultiplier(float normalizedGroundSnowCoverage)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.72f, normalizedGroundSnowCoverage));
        }

        private float SampleGroundSnowCoverage()
        {
            // Falls back to SnowManager.Active and keeps it once found.
            if (manager == null) manager = SnowManager.Active;
            if (manager == null) return 0f;
            // The first terrain containing the target's XZ position decides the result; any later
            // terrains are not checked.
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                if (terrain == null || terrain.terrainData == null) continue;
                Vector3 local = target.position - terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z)
                    continue;

                float normalizedX = Mathf.Clamp01(local.x / size.x);
                float normalizedZ = Mathf.Clamp01(local.z / size.z);
                // SampleHeight is relative to the terrain, so the terrain's own Y is added to get
                // world height.
                Vector3 sampled = new Vector3(target.position.x, terrain.SampleHeight(target.position) + terrain.transform.position.y, target.position.z);
                Vector3 normal = terrain.terrainData.GetInterpolatedNormal(normalizedX, normalizedZ);
                float terrainSnow = manager.GetNormalizedSnowDepth(sampled, normal);
                float fadeBottom = profile.SnowLineHeight - profile.SnowFadeHeight * profile.SnowfallStartBelowSnowLine;
                float elevationContinuity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fadeBottom, profile.SnowLineHeight + 2f, sampled.y));
                // Uses whichever is larger: the measured snow depth, or the elevation ramp
                // weighted by the winter crown weight at that point.
                return Mathf.Max(terrainSnow, elevationContinuity * manager.GetWinterCrownWeight(sampled));
            }

            Vector3 origin = target.position + Vector3.up * 2f;
            RaycastHit hit;
            // Casts from 2 m above the target so a ray starting at ground level still hits the
            // surface under it.
            if (SnowGroundProbe.RaycastIgnoringHierarchy(target, origin, Vector3.down, groundProbeDistance, -5, out hit))
                return manager.GetNormalizedSnowDepth(hit.point, hit.normal);
            return 0f;
        }
    }
}
