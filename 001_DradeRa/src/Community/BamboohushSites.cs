/*
 * Asset holding authored positions: an anchor, site points indexed by number, and feeding and
 * crossing marks chosen by a BamboohushExperience value. IsValid requires exactly 10 sites, 3
 * feeding marks and 2 crossing marks, all finite. The accessors index the arrays without range
 * checks.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    [CreateAssetMenu(menuName = "DradeRa/Islands/Bamboohush Sites")]
    public sealed class BamboohushSites : ScriptableObject
    {
        [SerializeField] private Vector3 anchor;
        [SerializeField] private Vector3[] sites = Array.Empty<Vector3>();
        [SerializeField] private Vector3[] feedingMarks = Array.Empty<Vector3>();
        [SerializeField] private Vector3[] crossingMarks = Array.Empty<Vector3>();

        public Vector3 Anchor => anchor;
        public Vector3 Point(int experience) => sites[experience];
        /// <summary>
        /// Any value other than FeedingMarks reads crossingMarks.
        /// </summary>
        public Vector3 FindPoint(BamboohushExperience experience, int index) => experience == BamboohushExperience.FeedingMarks ? feedingMarks[index] : crossingMarks[index];
        public bool IsValid => sites.Length == 10 && feedingMarks.Length == 3 && crossingMarks.Length == 2 &&
            Array.TrueForAll(sites, Finite) && Array.TrueForAll(feedingMarks, Finite) && Array.TrueForAll(crossingMarks, Finite);
        static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    }
}
