/*
 * Keeps a particle-system cloud hovering at a fixed offset above a target and scales its emission
 * by how much snow lies on the ground under that target. Each LateUpdate moves the object, then
 * samples a normalized snow depth from a SnowManager. The sample comes first from a downward ray
 * that skips the target's own hierarchy, and otherwise from the first active terrain whose
 * footprint contains the target. CalculateEmissionMultiplier turns that depth into an emission
 * rate. A near-zero rate stops and clears the system, and any higher rate plays it.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class MountainCloudFollower : MonoBehaviour
    {
        [SerializeField] private SnowLightingProfile profile;
        [SerializeField] private Transform target;
        [SerializeField] private SnowManager manager;
        [SerializeField] private Vector3 localOffset = new(0f, 6.5f, 0f);
        [SerializeField, Min(0f)] private float baseEmissionRate = 3.2f;
        [SerializeField, Min(1f)] private float groundProbeDistance = 120f;
        private ParticleSystem particles;

        public void Configure(SnowLightingProfile value, Transform followTarget, SnowManager snowManager = null)
        { profile = value; target = followTarget; manager = snowManager; }

        private void Awake() { particles = GetComponent<ParticleSystem>(); }

        private void LateUpdate()
        {
            // Re-fetches the component whenever the cached reference is null, so the emission
            // calls below always have a particle system.
            if (particles == null) particles = GetComponent<ParticleSystem>();
            if (target == null || profile == null) return;
            transform.position = target.position + localOffset;

            var groundSnow = SampleGroundSnowCoverage();
            var multiplier = CalculateEmissionMultiplier(groundSnow);
            var emission = particles.emission;
            emission.rateOverTime = baseEmissionRate * multiplier;
            // Because the multiplier is exactly zero for coverage at or below .38, this threshold
            // turns the cloud fully off below that snow level instead of leaving a trickle of
            // particles.
            if (multiplier <= .001f)
            {
                // StopEmittingAndClear removes the particles already alive, so the cloud
                // disappears at once rather than fading out.
                if (particles.isPlaying || particles.particleCount > 0) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else if (!particles.isPlaying) particles.Play(true);
        }

        /// <summary>
        /// Coverage from .38 to .82 is remapped to 0 to 1 and eased. For example, .6 gives
        /// InverseLerp .5 and SmoothStep .5, so the rate is 1.6 with the default base of 3.2.
        /// Values outside that band clamp to 0 or 1.
        /// </summary>
        public static float CalculateEmissionMultiplier(float normalizedGroundSnowCoverage)
            => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.38f, .82f, normalizedGroundSnowCoverage));

        private float SampleGroundSnowCoverage()
        {
            // Falls back to SnowManager.Active when no manager was configured. With neither,
            // coverage reads as zero and the cloud stays off.
            if (manager == null) manager = SnowManager.Active;
            if (manager == null) return 0f;
            // Starting 2 units above the target lets the ray reach ground at or slightly above the
            // target's feet.
            var rayOrigin = target.position + Vector3.up * 2f;
            if (SnowGroundProbe.RaycastIgnoringHierarchy(target, rayOrigin, Vector3.down, groundProbeDistance, ~Physics.IgnoreRaycastLayer, out var hit))
                return manager.GetNormalizedSnowDepth(hit.point, hit.normal);

            foreach (var terrain in Terrain.activeTerrains)
            {
                if (terrain == null || terrain.terrainData == null) continue;
                var local = target.position - terrain.transform.position;
                var size = terrain.terrainData.size;
                // Checks the target's XZ offset from the terrain origin against the terrain size,
                // so only a terrain directly underneath is sampled.
                if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;
                var point = new Vector3(target.position.x,
                    terrain.SampleHeight(target.position) + terrain.transform.position.y,
                    target.position.z);
                // The normal is read at normalized terrain coordinates, which is why the local
                // offset is divided by size.
                var normal = terrain.terrainData.GetInterpolatedNormal(
                    Mathf.Clamp01(local.x / size.x), Mathf.Clamp01(local.z / size.z));
                return manager.GetNormalizedSnowDepth(point, normal);
            }
            return 0f;
        }
    }
}
