// Stand-in for the engine: Collider, written from the game's calls. A collider keeps its settings; its bounds,
// Raycast and ClosestPoint come from its own shape and transform. Round shapes (sphere, capsule) also give their
// core segment and radius, which the physics step and the shape queries measure against.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material
        {
            get => sharedMaterial ??= new PhysicsMaterial();
            set => sharedMaterial = value;
        }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;

        public Bounds bounds => enabled && gameObject != null && gameObject.activeInHierarchy ? ComputeBounds() : default;

        internal virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);

        // A ray from inside the shape or a shape with nothing to hit gives false.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
            if (!RaycastShape(ray, out float distance, out Vector3 normal) || distance < 0f || distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal.normalized, distance = distance, m_Collider = this };
            return true;
        }

        internal virtual bool RaycastShape(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        public Vector3 ClosestPoint(Vector3 position) => ClosestPointOnShape(position);
        internal virtual Vector3 ClosestPointOnShape(Vector3 position) => bounds.ClosestPoint(position);

        // A round shape as the segment its surface keeps a radius from; other shapes have none.
        internal virtual bool Core(out Vector3 a, out Vector3 b, out float radius)
        {
            a = b = Vector3.zero;
            radius = 0f;
            return false;
        }

        // For a point inside the shape, the nearest point of its surface (here of its world box).
        internal virtual Vector3 SurfaceFrom(Vector3 inside)
        {
            Bounds box = ComputeBounds();
            return NearestFace(inside, box.min, box.max);
        }

        internal static Vector3 NearestFace(Vector3 p, Vector3 min, Vector3 max)
        {
            int axis = 0;
            float best = float.PositiveInfinity, to = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (p[i] - min[i] < best) { best = p[i] - min[i]; axis = i; to = min[i]; }
                if (max[i] - p[i] < best) { best = max[i] - p[i]; axis = i; to = max[i]; }
            }
            p[axis] = to;
            return p;
        }

        // The world box around points given in the collider's local space.
        internal Bounds WorldBounds(Vector3 localCenter, Vector3 localExtents)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(localCenter);
            Vector3 e = new Vector3(
                Math.Abs(m.m00) * localExtents.x + Math.Abs(m.m01) * localExtents.y + Math.Abs(m.m02) * localExtents.z,
                Math.Abs(m.m10) * localExtents.x + Math.Abs(m.m11) * localExtents.y + Math.Abs(m.m12) * localExtents.z,
                Math.Abs(m.m20) * localExtents.x + Math.Abs(m.m21) * localExtents.y + Math.Abs(m.m22) * localExtents.z);
            return new Bounds(c, e * 2f);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        // Ray against a sphere; the entry distance along the ray.
        internal static bool RaySphere(Ray ray, Vector3 center, float radius, out float distance)
        {
            Vector3 oc = ray.origin - center;
            float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - radius * radius;
            float h = b * b - c;
            distance = h >= 0f ? -b - (float)Math.Sqrt(h) : 0f;
            return h >= 0f && c > 0f && distance >= 0f;
        }
    }
}
