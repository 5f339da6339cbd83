using UnityEngine;

namespace DradeRa.Water
{
    /// <summary>
    /// Freshwater fog for the Bamboohush river: its plunge pool and the waterfall curtain above it.
    /// Active is the enabled river; Review gives a pose inside the pool or the curtain from which
    /// the fog is seen.
    /// </summary>
    public sealed class BamboohushRiverOptics : MonoBehaviour, IFreshwaterOpticsRegion
    {
        [SerializeField] private Vector3 poolCentre;
        [SerializeField] private float poolSurface;
        [SerializeField, Min(0.1f)] private float poolRadius = 4f;
        [SerializeField] private Vector3 fallTop, fallBottom;
        [SerializeField, Min(0.1f)] private float fallHalfWidth = 1.5f;
        [SerializeField, Range(0f, 0.3f)] private float density = 0.12f;
        [SerializeField, Range(0f, 1f)] private float opacity = 0.17f;

        public static BamboohushRiverOptics Active { get; private set; }

        private void OnEnable()
        {
            FreshwaterOpticsRegions.Register(this);
            if (!Active) Active = this;
        }

        private void OnDisable()
        {
            FreshwaterOpticsRegions.Unregister(this);
            if (Active == this) Active = null;
        }

        public bool TryOptics(Vector3 eye, out Vector4 settings, out Color tint)
        {
            settings = Vector4.zero;
            tint = new Color(0.025f, 0.30f, 0.34f);
            Vector3 flat = eye - poolCentre; flat.y = 0f;
            // Pool fog ramps in from 0.04 to 0.30 below the surface, as on native terrain water.
            if (flat.magnitude <= poolRadius && eye.y < poolSurface - 0.04f && eye.y > poolCentre.y)
            {
                float confidence = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 0.30f, poolSurface - eye.y));
                settings = new Vector4(density * confidence, opacity * confidence, poolSurface, 50f);
                return true;
            }
            if (eye.y < Mathf.Min(fallTop.y, fallBottom.y) || eye.y > Mathf.Max(fallTop.y, fallBottom.y)) return false;
            Vector3 across = Vector3.ProjectOnPlane(fallBottom - fallTop, Vector3.up);
            Vector3 sheet = Vector3.Lerp(fallTop, fallBottom, Mathf.InverseLerp(fallTop.y, fallBottom.y, eye.y));
            Vector3 side = across.sqrMagnitude < 0.0001f ? Vector3.right : Vector3.Cross(Vector3.up, across.normalized);
            Vector3 offset = eye - sheet; offset.y = 0f;
            // Inside the curtain: within 0.45 of the falling sheet and 80% of its half-width.
            float beside = across.sqrMagnitude < 0.0001f ? offset.magnitude : Mathf.Abs(Vector3.Dot(offset, across.normalized));
            if (beside > 0.45f || Mathf.Abs(Vector3.Dot(offset, side)) > fallHalfWidth * 0.8f) return false;
            float curtain = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.45f, beside));
            tint = new Color(0.42f, 0.68f, 0.68f);
            settings = new Vector4(0.22f * curtain, 0.24f * curtain, eye.y + 2f, 2.5f);
            return true;
        }

        /// <summary>
        /// The pool pose sits a quarter of the radius out from the centre, 0.3 below the surface,
        /// looking at the centre; the curtain pose sits in the sheet halfway down, looking out
        /// over the pool. False when the pose gets no fog.
        /// </summary>
        public bool Review(bool curtain, out Vector3 point, out Vector3 target)
        {
            if (curtain)
            {
                point = Vector3.Lerp(fallTop, fallBottom, 0.5f);
                target = new Vector3(poolCentre.x, point.y, poolCentre.z);
            }
            else
            {
                point = new Vector3(poolCentre.x + poolRadius * 0.25f, poolSurface - 0.3f, poolCentre.z);
                target = new Vector3(poolCentre.x, poolSurface - 0.3f, poolCentre.z);
            }
            return TryOptics(point, out _, out _);
        }
    }
}
