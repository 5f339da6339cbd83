/*
 * Pairs visual mesh filters with collision proxies by matching array index. For returns the
 * entry's proxy, or null when the visual is absent or collisions is shorter than visuals.
 */
using System;
using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>Allocation-light lookup for instant visual-to-simplified-collision proxy replacement.</summary>
    public sealed class NaturalRockCollisionCatalog : MonoBehaviour
    {
        [SerializeField] private MeshFilter[] visuals = Array.Empty<MeshFilter>();
        [SerializeField] private MeshCollider[] collisions = Array.Empty<MeshCollider>();
        /// <summary>
        /// Counts visuals only, so it can exceed the number of proxies.
        /// </summary>
        public int Count => visuals.Length;

        public MeshCollider For(MeshFilter visual)
        {
            int index = Array.IndexOf(visuals, visual);
            return index >= 0 && index < collisions.Length ? collisions[index] : null;
        }
    }
}
