// Stand-in for the third-party water package AbstractOcclusion.WebGpuWater: the members the game calls.
// A local depth patch gives finer water depth over a rectangle centred on its transform: a grid of depths
// sampled bilinearly, with the water surface at the patch's height.
using System.Collections.Generic;
using UnityEngine;

namespace AbstractOcclusion.WebGpuWater
{
    public partial class WaterLocalDepthPatch : MonoBehaviour
    {
        private static readonly List<WaterLocalDepthPatch> active = new List<WaterLocalDepthPatch>();

        [SerializeField] private Vector2 size = new Vector2(64f, 64f);
        [SerializeField] private int resolution = 2;
        [SerializeField] private float[] depths = new float[0];
        [SerializeField] private float defaultDepth = 4f;

        private void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        private void OnDisable() { active.Remove(this); }

        private bool Covers(float x, float z, out float u, out float v)
        {
            Vector3 centre = transform.position;
            u = (x - centre.x) / size.x + 0.5f;
            v = (z - centre.z) / size.y + 0.5f;
            return u >= 0f && u <= 1f && v >= 0f && v <= 1f;
        }

        private float DepthAt(float u, float v)
        {
            int n = Mathf.Max(2, resolution);
            if (depths == null || depths.Length < n * n) return defaultDepth;
            float fx = u * (n - 1), fz = v * (n - 1);
            int x0 = Mathf.Min(Mathf.FloorToInt(fx), n - 2), z0 = Mathf.Min(Mathf.FloorToInt(fz), n - 2);
            float tx = fx - x0, tz = fz - z0;
            float near = Mathf.Lerp(depths[z0 * n + x0], depths[z0 * n + x0 + 1], tx);
            float far = Mathf.Lerp(depths[(z0 + 1) * n + x0], depths[(z0 + 1) * n + x0 + 1], tx);
            return Mathf.Lerp(near, far, tz);
        }

        // The depth and surface height of the first enabled patch over the point; both are left as they were when none is.
        public static bool TrySample(float x, float z, ref float depth, ref float height)
        {
            foreach (WaterLocalDepthPatch patch in active)
            {
                if (patch == null || !patch.isActiveAndEnabled || !patch.Covers(x, z, out float u, out float v)) continue;
                depth = patch.DepthAt(u, v);
                height = patch.transform.position.y;
                return true;
            }
            return false;
        }
    }

    // A box where the package's water is cut away, centred on its transform.
    public partial class WaterExclusionVolume : MonoBehaviour
    {
        private static readonly List<WaterExclusionVolume> active = new List<WaterExclusionVolume>();

        [SerializeField] private Vector3 size = new Vector3(10f, 10f, 10f);

        private void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        private void OnDisable() { active.Remove(this); }

        internal static bool Excludes(float x, float z)
        {
            foreach (WaterExclusionVolume volume in active)
            {
                if (volume == null || !volume.isActiveAndEnabled) continue;
                Vector3 centre = volume.transform.position;
                Vector3 extent = Vector3.Scale(volume.size, volume.transform.lossyScale) * 0.5f;
                if (Mathf.Abs(x - centre.x) <= Mathf.Abs(extent.x) && Mathf.Abs(z - centre.z) <= Mathf.Abs(extent.z)) return true;
            }
            return false;
        }
    }
}
