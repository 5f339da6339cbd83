/*
 * Keeps enabled refuges in a static set so Select can pick the best reachable one for a creature
 * and reserve a slot in it. Each refuge is a route of anchors: ground, optional trunk points,
 * branch, perch. Valid requires all anchors and, after ConfigureSupport, an active supporting
 * tree. Slots are limited by capacity; destroyed or inactive occupants are pruned on each Reserve
 * and Select, and disabling the refuge clears them. A successful Select has already reserved, and
 * Release frees the slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace DradeRa.Creatures.Wildlife
{
    // Authored route contract: reachable ground, optional climb points, a branch and a perch.
    public sealed class WildlifeRefuge : MonoBehaviour
    {
        /// <summary>
        /// Cleared at SubsystemRegistration so entries from an earlier play session are dropped.
        /// </summary>
        private static readonly HashSet<WildlifeRefuge> active = new();
        [SerializeField] private Transform ground, supportingTree, branch, perch;
        [SerializeField] private Transform[] trunk = Array.Empty<Transform>();
        [SerializeField, Range(0f, 1f)] private float cover = 0.5f;
        [SerializeField, Min(1)] private int capacity = 1;
        /// <summary>
        /// A returning owner keeps its existing slot without taking a second one.
        /// </summary>
        private readonly HashSet<Component> occupants = new();
        [SerializeField] private bool requiresSupport;
        public Vector3 Ground => ground.position;
        public Vector3 Perch => perch.position;
        public bool RequiresClimbing => trunk != null && trunk.Length > 0;
        public bool Valid => (!requiresSupport || supportingTree && supportingTree.gameObject.activeInHierarchy) && ground && branch && perch && trunk != null && Array.TrueForAll(trunk, t => t);

        private void OnEnable() => active.Add(this);
        private void OnDisable() { active.Remove(this); occupants.Clear(); }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => active.Clear();

        public void Configure(Transform approach, Transform[] climb, Transform branchAnchor, Transform perchAnchor)
        { ground = approach; trunk = climb; branch = branchAnchor; perch = perchAnchor; }

        public void ConfigureSupport(Transform tree)
        {
            supportingTree = tree;
            requiresSupport = true;
        }

        public bool Reserve(Component owner)
        {
            occupants.RemoveWhere(c => !c || !c.gameObject.activeInHierarchy);
            if (!owner || !isActiveAndEnabled || !Valid) return false;
            // With capacity 1 held by A, Reserve(A) returns true and Reserve(B) returns false.
            return occupants.Contains(owner) || (occupants.Count < capacity && occupants.Add(owner));
        }

        public void Release(Component owner) => occupants.Remove(owner);

        /// <summary>
        /// Reads every anchor, so it is only meaningful while Valid holds; RouteNormals returns
        /// each anchor's up axis in the same order and length.
        /// </summary>
        public Vector3[] Route()
        {
            var route = new List<Vector3> { Ground };
            foreach (var point in trunk) route.Add(point.position);
            route.Add(branch.position);
            route.Add(Perch);
            return route.ToArray();
        }

        public Vector3[] RouteNormals()
        {
            var route = new List<Vector3> { ground.up };
            foreach (var point in trunk) route.Add(point.up);
            route.Add(branch.up);
            route.Add(perch.up);
            return route.ToArray();
        }
        /// <summary>
        /// Filters by validity, climbing ability, free capacity, search radius and a complete
        /// NavMesh path, then keeps the highest score; equal scores keep the first met in set
        /// order. path is scratch space and holds the last calculated path afterwards. Returns null
        /// when nothing qualifies or the reservation fails.
        /// </summary>
        public static WildlifeRefuge Select(Component owner, Vector3 position, Vector3 threat,
            bool canClimb, float searchRadius, float heightPreference, float coverPreference,
            NavMeshPath path)
        {
            WildlifeRefuge best = null; float bestScore = float.NegativeInfinity;
            foreach (var refuge in active)
            {
                if (!refuge || !refuge.Valid || refuge.RequiresClimbing && !canClimb) continue;
                refuge.occupants.RemoveWhere(c => !c || !c.gameObject.activeInHierarchy);
                if (refuge.occupants.Count >= refuge.capacity && !refuge.occupants.Contains(owner)) continue;
                if (Vector3.Distance(position, refuge.Ground) > searchRadius) continue;
                // The ground anchor must sit within 0.15 of the NavMesh.
                if (!NavMesh.SamplePosition(refuge.Ground, out var target, 0.15f, NavMesh.AllAreas) ||
                    !NavMesh.CalculatePath(position, target.position, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;
                var distance = 0f;
                var corners = path.corners;
                // Walking distance is the sum of corner-to-corner segments, not a straight line.
                for (var i = 1; i < corners.Length; i++) distance += Vector3.Distance(corners[i - 1], corners[i]);
                // Scores distance from the perch to the threat and the perch's height above the
                // ground anchor.
                var score = WildlifeDecision.RefugeScore(Vector3.Distance(refuge.Perch, threat),
                    distance, refuge.Perch.y - refuge.Ground.y, refuge.cover, heightPreference, coverPreference);
                if (score > bestScore) { best = refuge; bestScore = score; }
            }
            return best && best.Reserve(owner) ? best : null;
        }

        private void OnDrawGizmosSelected()
        {
            // Draws spheres and lines along the route only when every anchor is present.
            if (!Valid) return; Gizmos.color = Color.cyan;
            var route = Route();
            for (var i = 0; i < route.Length; i++) { Gizmos.DrawWireSphere(route[i], 0.12f); if (i > 0) Gizmos.DrawLine(route[i - 1], route[i]); }
        }
    }
}
