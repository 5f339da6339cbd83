/*
 * Defines elliptical coastal zones, up to eight, where underwater light absorption is raised above
 * a base density. Regions register while enabled in play mode and hand their centre, radii,
 * density and feather to shaders as global arrays. EffectiveDensityAt runs the same falloff on the
 * CPU, reading live positions. The shader copy changes only when Publish runs: on enable, disable,
 * Configure of a registered region and startup reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Water
{
    [DisallowMultipleComponent]
    public sealed class MarineAbsorptionRegion : MonoBehaviour
    {
        /// <summary>
        /// Fixed size of the global shader arrays; further regions are refused with an error.
        /// </summary>
        public const int Capacity = 8;
        private static readonly List<MarineAbsorptionRegion> Regions = new List<MarineAbsorptionRegion>(Capacity);
        private static readonly Vector4[] Bounds = new Vector4[Capacity];
        private static readonly Vector4[] Parameters = new Vector4[Capacity];
        private static readonly int CountId = Shader.PropertyToID("_WaterAbsorptionRegionCount");
        private static readonly int BoundsId = Shader.PropertyToID("_WaterAbsorptionRegionBounds");
        private static readonly int ParametersId = Shader.PropertyToID("_WaterAbsorptionRegionParameters");
        [SerializeField] private Vector2 innerRadii = new Vector2(260f, 230f);
        [SerializeField, Min(0f)] private float absorptionDensity = 0.5f;
        [SerializeField, Min(0.01f)] private float featherFraction = 0.5f;

        /// <summary>
        /// Runs before the first scene loads. It empties the static list and publishes a zero
        /// count, so shaders start with no regions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Regions.Clear();
            Publish();
        }

        public void Configure(Vector2 radii, float density, float feather)
        {
            if (!float.IsFinite(radii.x) || !float.IsFinite(radii.y) || radii.x <= 0f || radii.y <= 0f ||
                !float.IsFinite(density) || density < 0f || !float.IsFinite(feather) || feather <= 0f)
            {
                throw new System.ArgumentOutOfRangeException("radii", "Marine absorption requires finite positive bounds and feather, and nonnegative density.");
            }
            innerRadii = radii;
            absorptionDensity = density;
            featherFraction = feather;
            // Pushes new values straight to shaders only for a region already registered;
            // unregistered ones are published when they enable.
            if (Application.isPlaying && Regions.Contains(this)) Publish();
        }

        private void OnEnable()
        {
            if (!Application.isPlaying) return;
            // Destroyed components still in the list test false and are purged here, before the
            // capacity check.
            Regions.RemoveAll(region => !region);
            if (Regions.Contains(this)) return;
            if (Regions.Count >= Capacity)
            {
                Debug.LogError("Marine absorption region capacity exceeded; preserving registered coastal regions.", this);
                return;
            }
            Regions.Add(this);
            Publish();
        }

        private void OnDisable()
        {
            if (!Regions.Remove(this)) return;
            Publish();
        }

        private static void Publish()
        {
            // Slots past Regions.Count are zeroed so that slots from removed regions can't linger
            // in the shader arrays.
            System.Array.Clear(Bounds, 0, Capacity);
            System.Array.Clear(Parameters, 0, Capacity);
            for (int i = 0; i < Regions.Count; i++)
            {
                MarineAbsorptionRegion region = Regions[i];
                Vector3 center = region.transform.position;
                // Packs world x, world z and the two radii; the transform's y and rotation are not
                // published.
                Bounds[i] = new Vector4(center.x, center.z, region.innerRadii.x, region.innerRadii.y);
                Parameters[i] = new Vector4(region.absorptionDensity, region.featherFraction, 0f, 0f);
            }
            Shader.SetGlobalVectorArray(BoundsId, Bounds);
            Shader.SetGlobalVectorArray(ParametersId, Parameters);
            Shader.SetGlobalFloat(CountId, Regions.Count);
        }

        public static float EffectiveDensityAt(Vector3 point, float baseDensity)
        {
            float density = baseDensity;
            foreach (var region in Regions)
            {
                Vector3 delta = point - region.transform.position;
                // Elliptical distance in which 1 is the inner boundary. Inside it the fade is 0
                // and the region's full density applies.
                float normalized = new Vector2(delta.x / region.innerRadii.x, delta.z / region.innerRadii.y).magnitude;
                // The feather is a fraction of the normalized radius. Example: radii (260, 230),
                // feather 0.5, and a point 325 east gives normalized 1.25, so fade 0.5.
                float fade = Mathf.Clamp01((normalized - 1f) / region.featherFraction);
                // This is the smoothstep 3t² − 2t³ inverted: at fade 0.5, full = 0.5, so a base of
                // 0.1 blends toward 0.5 to give 0.3.
                float full = 1f - fade * fade * (3f - 2f * fade);
                // Taking the maximum means regions can only raise density. Where regions overlap
                // the strongest wins, and a region density below the base leaves the base
                // unchanged.
                density = Mathf.Max(density, Mathf.Lerp(baseDensity, region.absorptionDensity, full));
            }
            return density;
        }
    }
}
