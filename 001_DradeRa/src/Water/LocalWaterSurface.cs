/*
 * Makes trigger colliders act as swimmable water volumes and answers "how high is the water here"
 * for any world position. Enabled instances sit in a static set, and the static TryGetSurfaceAt
 * walks that set, keeps the candidates whose collider lies under the position's x/z, and asks each
 * for its height. Each instance's height comes from one of three modes set by the Configure
 * methods: an animated WaterVolume, a tilted plane stored in local space, or a flat authored Y. Of
 * all matching surfaces, the highest one is returned.
 */
using System.Collections.Generic;
using AbstractOcclusion.WebGpuWater;
using UnityEngine;

namespace DradeRa.Water
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    public sealed class LocalWaterSurface : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance. OnEnable adds to it and OnDisable removes from it, so only
        /// enabled components take part in queries.
        /// </summary>
        private static readonly HashSet<LocalWaterSurface> activeSurfaces = new HashSet<LocalWaterSurface>();
        /// <summary>
        /// Cached in OnEnable; TryGetSurfaceAt skips an instance whose collider is missing or
        /// disabled.
        /// </summary>
        private Collider footprint;
        [SerializeField, Tooltip("Keep elevated water queries above this volume's floor so a covered cave below cannot inherit its surface.")]
        private bool boundQueriesToVolumeFloor;
        [SerializeField] private float surfaceY = 10.25f;
        [SerializeField, Tooltip("Optional animated water body used instead of the flat fallback height.")]
        private WaterVolume dynamicSurface;
        [SerializeField] private bool planarSurface;
        /// <summary>
        /// The plane fields are stored in this transform's local space by ConfigurePlane, so the
        /// plane moves, rotates and scales with the object.
        /// </summary>
        [SerializeField] private Vector3 planeOrigin;
        [SerializeField] private Vector3 planeAlong;
        [SerializeField] private Vector3 planeAcross;

        public bool BoundsQueriesToVolumeFloor => boundQueriesToVolumeFloor;

        public void ConfigureQueryFloor(bool value)
        {
            boundQueriesToVolumeFloor = value;
        }

        private void OnEnable()
        {
            footprint = GetComponent<Collider>();
            activeSurfaces.Add(this);
        }

        private void OnDisable()
        {
            activeSurfaces.Remove(this);
        }

        /// <summary>
        /// Returns the highest horizontal level occupied by a currently enabled collider.
        /// The authored Y value is only a fallback; an animated surface or plane supplies the
        /// actual height when configured.
        /// </summary>
        public static bool TryGetSurfaceAt(Vector3 worldPosition, out float value)
        {
            value = float.NegativeInfinity;

            // Overlapping volumes are all checked; the result is the maximum height, and it stays
            // negative infinity when none match.
            foreach (var candidate in activeSurfaces)
            {
                if (!candidate || !candidate.footprint || !candidate.footprint.enabled)
                {
                    continue;
                }

                Bounds b = candidate.footprint.bounds;
                // Example: a floor at y = 5 rejects a query at y = 4.9, because 4.9 < 5 - 0.05.
                if (candidate.boundQueriesToVolumeFloor && worldPosition.y < b.min.y - 0.05f)
                {
                    continue;
                }

                // Pinning y to the bounds centre makes this a pure x/z test against the box. The
                // raycast below then checks the actual collider shape.
                Vector3 horizontal = new Vector3(worldPosition.x, b.center.y, worldPosition.z);
                if (!b.Contains(horizontal))
                {
                    continue;
                }

                // The ray starts 1 unit above the bounds and runs size.y + 2, so it passes 1 unit
                // below the bottom and any collider surface under this x/z is hit.
                Ray ray = new Ray(new Vector3(worldPosition.x, b.max.y + 1.0f, worldPosition.z), Vector3.down);
                if (candidate.footprint.Raycast(ray, out _, b.size.y + 2.0f) &&
                    candidate.TryGetSurfaceY(worldPosition, out float candidateY) &&
                    float.IsFinite(candidateY))
                {
                    value = Mathf.Max(value, candidateY);
                }
            }

            return float.IsFinite(value);
        }

        public float SurfaceY => surfaceY;
        public WaterVolume DynamicSurface => dynamicSurface;

        public void Configure(float value)
        {
            // A static reconfiguration deliberately supersedes dynamic waves.
            surfaceY = value;
            dynamicSurface = null;
            planarSurface = false;
        }

        public void ConfigureDynamic(WaterVolume source, float fallbackSurfaceY)
        {
            dynamicSurface = source;
            surfaceY = fallbackSurfaceY;
            planarSurface = false;
        }

        /// <summary>
        /// The three arguments are world points on the plane. along and across become edge vectors
        /// from origin, and a near-zero y in their cross product means the plane is vertical and
        /// can't give a single height.
        /// </summary>
        public void ConfigurePlane(Vector3 origin, Vector3 along, Vector3 across)
        {
            if (Mathf.Abs(Vector3.Cross(along - origin, across - origin).y) < 0.00001f)
            {
                throw new System.ArgumentException("Swimming surface needs a nonvertical plane");
            }

            planeOrigin = transform.InverseTransformPoint(origin);
            planeAlong = transform.InverseTransformVector(along - origin);
            planeAcross = transform.InverseTransformVector(across - origin);
            dynamicSurface = null;
            planarSurface = true;
            // The origin's height becomes the flat fallback, which TryGetSurfaceY reports if the
            // plane later degenerates.
            surfaceY = origin.y;
        }

        public bool TryGetSurfaceY(Vector3 worldPosition, out float value)
        {
            // The animated surface has priority. If it can't answer, the plane or flat height
            // below is used instead.
            if (dynamicSurface != null && dynamicSurface.TryGetWaterHeight(worldPosition.x, worldPosition.z, out value))
            {
                return true;
            }

            if (planarSurface)
            {
                // The plane is rebuilt in world space on every call, so moving the transform
                // changes the answer with no need to reconfigure.
                Vector3 worldOrigin = transform.TransformPoint(planeOrigin);
                Vector3 pointA = transform.TransformVector(planeAlong);
                Vector3 pointB = transform.TransformVector(planeAcross);
                Vector3 normal = Vector3.Cross(pointA, pointB);
                // The transform can make the plane vertical, for example with a zero scale axis.
                // The flat fallback is then reported, but the call still returns false.
                if (Mathf.Abs(normal.y) < 0.00001f)
                {
                    value = surfaceY;
                    return false;
                }

                // This solves normal · (p − origin) = 0 for y. Example: origin (0,10,0), along
                // (1,11,0), across (0,10,1) give edges (1,1,0) and (0,0,1), normal (1,−1,0), so at
                // x = 2 y = 10 − 2/(−1) = 12.
                value = worldOrigin.y - (normal.x * (worldPosition.x - worldOrigin.x) +
                                         normal.z * (worldPosition.z - worldOrigin.z)) / normal.y;
                return float.IsFinite(value);
            }

            value = surfaceY;
            return true;
        }

        private void OnValidate()
        {
            // Runs in the editor and forces the collider to be a trigger, so water volumes never
            // block movement physically.
            Collider c = GetComponent<Collider>();
            if (c != null)
            {
                c.isTrigger = true;
            }
        }
    }
}
