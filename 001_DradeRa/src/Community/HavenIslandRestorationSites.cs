/*
 * Holds hand-placed positions for restoring one island: a centre, four standing points, and a prop
 * point plus artwork per improvement. Accessors index the arrays directly, so an out-of-range
 * index or improvement throws, and callers rely on IsValid having checked the lengths.
 */
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>Empty restoration points for an edited existing Haven island.</summary>
    public sealed class HavenIslandRestorationSites : ScriptableObject
    {
        [SerializeField] private Vector3 centre;
        [SerializeField] private Vector3[] standingPoints;
        [SerializeField] private Vector3[] propPoints;
        [SerializeField] private GameObject[] improvements;

        public Vector3 Centre => centre;

        public Vector3 StandingPoint(int index) => standingPoints[index];

        public Vector3 PropPoint(HavenIslandImprovement improvement) =>
            propPoints[(int)improvement];

        public GameObject Artwork(HavenIslandImprovement improvement) =>
            improvements[(int)improvement];

        /// <summary>Hand-authored data captured on the existing island plot.</summary>
        public bool IsValid
        {
            get
            {
                // A NaN or infinite component makes sqrMagnitude non-finite, so one test covers
                // all three coordinates.
                if (!float.IsFinite(centre.sqrMagnitude) ||
                    standingPoints == null || standingPoints.Length != 4 ||
                    propPoints == null || propPoints.Length != 3 ||
                    improvements == null || improvements.Length != 3)
                {
                    return false;
                }

                // Standing points must lie within 6 units of the centre and at least 3.1 units
                // from every earlier point, so each pair is compared once, e.g. point 3 against 0,
                // 1 and 2.
                for (int index = 0; index < 4; index++)
                {
                    if (!float.IsFinite(standingPoints[index].sqrMagnitude) ||
                        Vector3.Distance(centre, standingPoints[index]) > 6f)
                    {
                        return false;
                    }
                    for (int previous = 0; previous < index; previous++)
                    {
                        if (Vector3.Distance(
                                standingPoints[index], standingPoints[previous]) <
                            3.1f)
                        {
                            return false;
                        }
                    }
                }
                // Prop points may sit up to 12 units out, and each improvement needs an artwork
                // object that Unity does not report as missing or destroyed.
                for (int index = 0; index < 3; index++)
                {
                    if (!improvements[index] ||
                        !float.IsFinite(propPoints[index].sqrMagnitude) ||
                        Vector3.Distance(centre, propPoints[index]) > 12f)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
