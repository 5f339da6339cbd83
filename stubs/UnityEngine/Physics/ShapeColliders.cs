// Stand-in for the engine: the box, sphere and capsule colliders, written from the game's calls. Their shape math
// works in world space from the transform.
using System;

namespace UnityEngine
{
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds ComputeBounds() => WorldBounds(center, size * 0.5f);

        internal override bool RaycastShape(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin) - center, d = toLocal.MultiplyVector(ray.direction);
            Vector3 e = size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f) return false;
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = sign;
            normal = toLocal.transpose.MultiplyVector(localNormal);
            distance = tMin;
            return true;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, e = size * 0.5f;
            p = new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
            return transform.TransformPoint(p + center);
        }

        internal override Vector3 SurfaceFrom(Vector3 inside)
        {
            Vector3 e = size * 0.5f;
            return transform.TransformPoint(NearestFace(transform.InverseTransformPoint(inside) - center, -e, e) + center);
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Math.Max(MaxAbs(s.x, s.y), Math.Abs(s.z)); }
        }

        internal override Bounds ComputeBounds() => new Bounds(WorldCenter, Vector3.one * (WorldRadius * 2f));

        internal override bool RaycastShape(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter;
            bool hit = RaySphere(ray, c, WorldRadius, out distance);
            normal = hit ? ray.GetPoint(distance) - c : Vector3.zero;
            return hit;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }

        internal override bool Core(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = WorldCenter;
            r = WorldRadius;
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // The world segment between the two cap centres and the world radius.
        internal override bool Core(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]);
            r = radius * MaxAbs(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 worldAxis = transform.rotation * axis;
            Vector3 c = transform.TransformPoint(center);
            a = c - worldAxis * half;
            b = c + worldAxis * half;
            return true;
        }

        internal override Bounds ComputeBounds()
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            Vector3 ext = Vector3.one * r;
            Bounds box = new Bounds(a, ext * 2f);
            box.Encapsulate(new Bounds(b, ext * 2f));
            return box;
        }

        internal override bool RaycastShape(Ray ray, out float distance, out Vector3 normal)
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 ba = b - a, oa = ray.origin - a, d = ray.direction;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba)
                    {
                        distance = t;
                        Vector3 p = ray.GetPoint(t);
                        normal = p - (a + ba * (y / baba));
                    }
                }
            }
            foreach (Vector3 cap in new[] { a, b })
                if (RaySphere(ray, cap, r, out float t) && t < distance)
                {
                    distance = t;
                    normal = ray.GetPoint(t) - cap;
                }
            return !float.IsInfinity(distance);
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axisPoint = a + ab * t, d = position - axisPoint;
            return d.sqrMagnitude <= r * r ? position : axisPoint + d.normalized * r;
        }
    }
}
