// Stand-in for the engine: Physics, written from the game's calls. Rays, line casts, sphere and capsule casts
// and overlaps and ComputePenetration test the enabled colliders of active objects with each collider's own shape
// math (an empty scene has none, so they find nothing). The step run each fixed frame is in PhysicsStep.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        const float Far = float.PositiveInfinity;
        const int Default = DefaultRaycastLayers;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }

        internal static void ResetState()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitBackfaces = false;
            contacts.Clear();
            ignored.Clear();
        }

        /// <summary>
        /// This is empty, whereas Unity pushes pending Transform moves into its physics scene; the
        /// queries here read each collider's transform as they run.
        /// </summary>
        public static void SyncTransforms() { }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude <= 0f) return hits;
            var ray = new Ray(origin, direction);
            foreach (var collider in Candidates(layerMask, query))
                if (collider.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            // Hits are sorted nearest first, so RaycastAll and a short NonAlloc buffer (which
            // keeps the nearest) have an order that Unity documents as undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            // Unity reads Physics.queriesHitTriggers for UseGlobal; this class has no such
            // setting, so UseGlobal always counts triggers.
            bool triggers = query != QueryTriggerInteraction.Ignore; // the global setting hits triggers, as Unity's default does
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (collider.enabled && (!collider.isTrigger || triggers) && (layerMask & (1 << collider.gameObject.layer)) != 0) yield return collider;
        }

        // A capsule (a sphere when both ends meet) swept along the ray: each collider is stepped through in
        // quarter-radius steps, within its bounds grown by the capsule, and hit at the first step where they touch.
        static List<RaycastHit> Sweep(Vector3 point0, Vector3 point1, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude <= 0f) return hits;
            Vector3 middle = (point0 + point1) * 0.5f, half = (point1 - point0) * 0.5f;
            var ray = new Ray(middle, direction);
            float step = Mathf.Max(radius * 0.25f, 0.01f);
            foreach (var collider in Candidates(layerMask, query))
            {
                var grown = collider.bounds;
                grown.Expand((radius + half.magnitude) * 2f + step);
                float t = 0f;
                if (!grown.Contains(middle) && (!grown.IntersectRay(ray, out t) || t > maxDistance)) continue;
                // Unlike Unity's exact sweep, a hit lands on the first touching step, up to one
                // step past the true contact; with 4096 steps, a radius of 0.04 (0.01 steps) gives
                // up 40.96 units into the grown box.
                for (int i = 0; i < 4096 && t <= maxDistance; i++, t += step)
                {
                    var centre = ray.GetPoint(t);
                    if (!grown.Contains(centre)) break;
                    if (Separation(centre - half, centre + half, radius, collider, out var normal, out var point) > 0f) continue;
                    hits.Add(new RaycastHit { point = point, normal = normal, distance = t, m_Collider = collider });
                    break;
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        static List<Collider> Overlap(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction query) =>
            Candidates(layerMask, query).Where(collider => Separation(point0, point1, radius, collider, out _, out _) <= 0f).ToList();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global) => Raycast(origin, direction, out _, maxDistance, layerMask, query);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, query);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global) => Cast(origin, direction, maxDistance, layerMask, query).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global) => Cast(ray.origin, ray.direction, maxDistance, layerMask, query).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global) => Fill(Cast(origin, direction, maxDistance, layerMask, query), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = Default, QueryTriggerInteraction query = Global) => Linecast(start, end, out _, layerMask, query);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = Default, QueryTriggerInteraction query = Global) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, query);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global)
        {
            var hits = Sweep(origin, origin, radius, direction, maxDistance, layerMask, query).FindAll(hit => hit.distance > 0f); // leaves out what the sphere overlaps where it starts
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global) => Sweep(origin, origin, radius, direction, maxDistance, layerMask, query).ToArray();
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Far, int layerMask = Default, QueryTriggerInteraction query = Global) => Fill(Sweep(point1, point2, radius, direction, maxDistance, layerMask, query), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = Default, QueryTriggerInteraction query = Global) => Overlap(position, position, radius, layerMask, query).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = Default, QueryTriggerInteraction query = Global) => Overlap(start, end, radius, layerMask, query).Count > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction query = Global) => Overlap(position, position, radius, layerMask, query).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction query = Global) => Fill(Overlap(position, position, radius, layerMask, query), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction query = Global) => Overlap(point0, point1, radius, layerMask, query).ToArray();

        // The two colliders measured at the poses given (each keeps its own transform's scale).
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Transform a = colliderA.transform, b = colliderB.transform;
            Vector3 wasA = a.position, wasB = b.position;
            Quaternion turnA = a.rotation, turnB = b.rotation;
            // Unity leaves both Transforms alone; here they are moved for the measurement, which
            // also carries their children, and restored in reverse order so a shared or nested
            // transform ends where it began.
            a.SetPositionAndRotation(positionA, rotationA);
            b.SetPositionAndRotation(positionB, rotationB);
            try { distance = -Separation(colliderA, colliderB, out direction, out _); }
            finally
            {
                b.SetPositionAndRotation(wasB, turnB);
                a.SetPositionAndRotation(wasA, turnA);
            }
            if (distance > 0f) return true;
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }
    }
}
