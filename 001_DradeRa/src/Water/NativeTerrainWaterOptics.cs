/*
 * Supplies fog settings when the eye is above sea level inside a terrain's horizontal footprint
 * and above its ground. There are two cases: submerged in a raised local water surface, found
 * through LocalWaterSurface, or standing inside one of the authored steep falls. Each case gives a
 * settings vector and a tint, weighted by a confidence that eases in near the water boundary.
 * Registration with FreshwaterOpticsRegions follows the component's enabled state.
 */
using System;
using UnityEngine;

namespace DradeRa.Water
{
    /// <summary>
    /// Supplies freshwater fog for elevated water standing over a native terrain and for
    /// steep falls running across it.
    /// </summary>
    public sealed class NativeTerrainWaterOptics : MonoBehaviour, IFreshwaterOpticsRegion
    {
        [SerializeField] private Terrain terrain;
        /// <summary>
        /// The three fall arrays are parallel: index i describes one fall by its top point, bottom
        /// point and half width. Any length mismatch turns the whole component off.
        /// </summary>
        [SerializeField] private Vector3[] fallStarts = Array.Empty<Vector3>();
        [SerializeField] private Vector3[] fallEnds = Array.Empty<Vector3>();
        [SerializeField] private float[] fallHalfWidths = Array.Empty<float>();
        [SerializeField, Range(0f, 0.3f)] private float density = 0.12f;
        [SerializeField, Range(0f, 1f)] private float opacity = 0.17f;
        /// <summary>
        /// Sea level. Anything at or below Sea + 0.30 is left to other optics, both for the eye
        /// height and for local surfaces.
        /// </summary>
        private const float Sea = 10.25f;

        private void OnEnable() => FreshwaterOpticsRegions.Register(this);
        private void OnDisable() => FreshwaterOpticsRegions.Unregister(this);

        public bool TryOptics(Vector3 eye, out Vector4 settings, out Color tint)
        {
            settings = Vector4.zero;
            tint = new Color(0.025f, 0.30f, 0.34f);
            if (!terrain || !terrain.terrainData || fallStarts == null || fallEnds == null || fallHalfWidths == null ||
                fallStarts.Length != fallEnds.Length || fallStarts.Length != fallHalfWidths.Length || eye.y < Sea + 0.30f)
            {
                return false;
            }
            Vector3 local = eye - terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            // Uses terrainData.size measured from the terrain's position, so only x/z inside the
            // terrain rectangle pass.
            if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) return false;
            if (eye.y < terrain.SampleHeight(eye) + terrain.transform.position.y + 0.02f) return false;
            if (LocalWaterSurface.TryGetSurfaceAt(eye, out float localSurface) &&
                localSurface > Sea + 0.30f && eye.y < localSurface - 0.04f)
            {
                // Fog ramps in between 0.04 and 0.30 below the surface. Example: 0.17 below gives
                // InverseLerp 0.5, smoothstep 0.5, so density 0.06 with the default 0.12.
                float confidence = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 0.30f, localSurface - eye.y));
                settings = new Vector4(density * confidence, opacity * confidence, localSurface, 50f);
                return true;
            }
            // Falls are checked in array order and the first one that contains the eye wins.
            for (int i = 0; i < fallStarts.Length; i++)
            {
                Vector3 top = fallStarts[i], bottom = fallEnds[i];
                if (eye.y < Mathf.Min(top.y, bottom.y) || eye.y > Mathf.Max(top.y, bottom.y)) continue;
                Vector3 horizon = Vector3.ProjectOnPlane(bottom - top, Vector3.up);
                if (horizon.sqrMagnitude < 0.0001f) continue;
                // Only falls steeper than 0.75 drop per unit of horizontal run count. Example: top
                // (0,20,0) and bottom (4,10,0) give 10/4 = 2.5.
                if (Mathf.Abs(top.y - bottom.y) / horizon.magnitude < 0.75f) continue;
                // The point on the fall's centre line at the eye's height. In the example above,
                // an eye at y 15 gives t = 0.5, so (2,15,0).
                Vector3 surface = Vector3.Lerp(top, bottom, Mathf.Clamp01((eye.y - top.y) / (bottom.y - top.y)));
                Vector3 axis = horizon.normalized;
                Vector3 offset = eye - surface;
                float beside = Mathf.Abs(Vector3.Dot(offset, axis));
                // beside is the distance along the flow direction and the second test is the
                // sideways distance. The eye must be within 0.45 of the sheet and within 80% of
                // its half width.
                if (beside > 0.45f || Mathf.Abs(Vector3.Dot(offset, Vector3.Cross(Vector3.up, axis))) > fallHalfWidths[i] * 0.8f) continue;
                float confidence = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.45f, beside));
                tint = new Color(0.42f, 0.68f, 0.68f);
                settings = new Vector4(0.22f * confidence, 0.24f * confidence, eye.y + 2f, 2.5f);
                return true;
            }
            return false;
        }
    }
}
