// Stand-in for the engine: MeshCollider and TerrainCollider, written from the game's calls. A mesh collider
// raycasts against its shared mesh's triangles, a terrain collider against its terrain data's heights, which its
// shape queries meet too.
using System;

namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds ComputeBounds() =>
            sharedMesh != null ? WorldBounds(sharedMesh.bounds.center, sharedMesh.bounds.extents) : base.ComputeBounds();

        // The nearest triangle hit; a triangle seen from behind counts only while Physics.queriesHitBackfaces is on.
        internal override bool RaycastShape(Ray ray, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if (sharedMesh == null) return false;
            Vector3[] vertices = sharedMesh.vertices;
            int[] triangles = sharedMesh.triangles;
            Matrix4x4 m = transform.localToWorldMatrix;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(vertices[triangles[i]]);
                Vector3 b = m.MultiplyPoint3x4(vertices[triangles[i + 1]]);
                Vector3 c = m.MultiplyPoint3x4(vertices[triangles[i + 2]]);
                Vector3 face = Vector3.Cross(b - a, c - a);
                bool back = Vector3.Dot(face, ray.direction) > 0f;
                if (back && !Physics.queriesHitBackfaces) continue;
                if (RayTriangle(ray, a, b, c, out float t) && t < distance)
                {
                    distance = t;
                    normal = back ? -face : face;
                }
            }
            return !float.IsInfinity(distance);
        }

        static bool RayTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(ray.direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }

    public partial class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        internal override Bounds ComputeBounds()
        {
            if (terrainData == null) return base.ComputeBounds();
            Vector3 size = terrainData.size;
            return new Bounds(transform.position + size * 0.5f, size);
        }

        // Marches the ray over the heightfield in steps of about one heightmap cell, then bisects the crossing.
        internal override bool RaycastShape(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (terrainData == null || !ComputeBounds().IntersectRay(ray, out float enter)) return false;
            Vector3 size = terrainData.size;
            float step = Math.Max(0.05f, Math.Min(size.x, size.z) / Math.Max(2, terrainData.heightmapResolution - 1));
            float reach = size.magnitude * 2f;
            float previous = enter;
            if (Above(ray.GetPoint(previous)) <= 0f) return false;
            for (float t = enter + step; t <= enter + reach; t += step)
            {
                Vector3 p = ray.GetPoint(t);
                if (!Inside(p)) return false;
                if (Above(p) > 0f) { previous = t; continue; }
                float lo = previous, hi = t;
                for (int i = 0; i < 24; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Above(ray.GetPoint(mid)) > 0f) lo = mid; else hi = mid;
                }
                distance = hi;
                Vector3 local = ray.GetPoint(hi) - transform.position;
                normal = terrainData.GetInterpolatedNormal(local.x / size.x, local.z / size.z);
                return true;
            }
            return false;
        }

        // A point above the terrain is nearest the surface under it, held to the footprint and at the sides down to
        // the base, as a box's; a point below the surface is inside, and its way out is up to the surface.
        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            if (terrainData == null) return base.ClosestPointOnShape(position);
            Vector3 origin = transform.position, size = terrainData.size;
            var p = new Vector3(Mathf.Clamp(position.x, origin.x, origin.x + size.x), position.y,
                Mathf.Clamp(position.z, origin.z, origin.z + size.z));
            p.y = Mathf.Clamp(position.y, origin.y, position.y - Above(p));
            return p;
        }

        internal override Vector3 SurfaceFrom(Vector3 inside) =>
            terrainData == null ? base.SurfaceFrom(inside) : inside - Vector3.up * Above(inside);

        bool Inside(Vector3 p)
        {
            Vector3 local = p - transform.position, size = terrainData.size;
            return local.x >= -1e-3f && local.z >= -1e-3f && local.x <= size.x + 1e-3f && local.z <= size.z + 1e-3f;
        }

        // Height of a point over the terrain surface below it.
        float Above(Vector3 p)
        {
            Vector3 local = p - transform.position, size = terrainData.size;
            return local.y - terrainData.GetInterpolatedHeight(Mathf.Clamp01(local.x / size.x), Mathf.Clamp01(local.z / size.z));
        }
    }
}
