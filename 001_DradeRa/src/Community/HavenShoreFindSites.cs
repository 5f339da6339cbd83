/*
 * Holds three shore find points, each with a surface normal, and derives a placement rotation and
 * a gift material from the day and the site index. IsValid requires exactly three finite, nearly
 * upright, well separated sites. Point and Rotation index the array directly, so callers should
 * check IsValid and the index range first.
 */
using System;
using UnityEngine;
namespace DradeRa.Community
{
    public sealed class HavenShoreFindSites : ScriptableObject
    {
        public const int Count = 3;
        [Serializable] private struct Site { public Vector3 point, normal; }
        [SerializeField] private Site[] sites;
        public bool IsValid
        {
            get
            {
                if (sites == null || sites.Length != Count) return false;
                for (int i = 0; i < Count; i++)
                {
                    // The normal must be within .01 of unit length and point mostly upward, with y
                    // at least .9.
                    if (!float.IsFinite(sites[i].point.sqrMagnitude) || !float.IsFinite(sites[i].normal.sqrMagnitude) || Mathf.Abs(sites[i].normal.magnitude - 1f) > .01f || sites[i].normal.y < .9f) return false;
                    // Each pair of sites must be at least 6 units apart.
                    for (int j = 0; j < i; j++) if (Vector3.Distance(sites[i].point, sites[j].point) < 6f) return false;
                }
                return true;
            }
        }
        public Vector3 Point(int index) { return sites[index].point; }
        /// <summary>
        /// The surface tilt is followed by a yaw of day % 4 * 37 + index * 73 degrees. Day 5 at
        /// index 1 gives 37 + 73 = 110 degrees.
        /// </summary>
        public Quaternion Rotation(int index, int day) { return Quaternion.FromToRotation(Vector3.up, sites[index].normal) * Quaternion.Euler(0, day % 4 * 37 + index * 73, 0); }
        public static HavenGiftMaterial Material(int day, int index)
        {
            if (day < 0 || index < 0 || index >= Count) throw new ArgumentOutOfRangeException();
            // For a fixed day, (day % 3 + index) % 3 takes each value once over indexes 0 to 2, so
            // exactly one site gives Driftwood. Day 4 gives Driftwood at index 1.
            int rule = (day % 3 + index) % 3;
            return rule == 2 ? HavenGiftMaterial.Driftwood : HavenGiftMaterial.Shell;
        }
    }
}
