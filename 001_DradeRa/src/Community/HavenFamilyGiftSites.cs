/*
 * Asset for the family gift scene: a keepsake object, a player mark, a nest pose and one point per
 * friend, with IsValid checking their geometry. FriendPoint depends on that check having confirmed
 * exactly seven entries.
 */
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>Measured keepsake, nest pose, and Haven-inside engagement points.</summary>
    public sealed class HavenFamilyGiftSites : ScriptableObject
    {
        [SerializeField] private GameObject keepsake;
        [SerializeField] private Vector3 playerPoint;
        [SerializeField] private Vector3 nestPoint;
        [SerializeField] private Quaternion nestRotation;
        [SerializeField] private Vector3[] friendPoints;

        public GameObject Keepsake => keepsake;
        public Vector3 PlayerPoint => playerPoint;
        public Vector3 NestPoint => nestPoint;
        public Quaternion NestRotation => nestRotation;
        /// <summary>
        /// Friend value 1 reads element 0; any value outside 1 to 7 falls outside the seven-entry
        /// array and throws.
        /// </summary>
        public Vector3 FriendPoint(HavenFriend friend) => friendPoints[(int)friend - 1];

        // A finite nest pose with a unit rotation, plus one point per friend
        // level with the player mark, within a ring around it, and apart
        // from every other friend point.
        public bool IsValid
        {
            get
            {
                // Unity's == null also catches a destroyed keepsake. sqrMagnitude is finite only
                // when every component is finite and not so large that squaring overflows. The
                // rotation must be within 0.01 of unit length.
                if (keepsake == null || !float.IsFinite(playerPoint.sqrMagnitude)
                    || !float.IsFinite(nestPoint.sqrMagnitude)
                    || !float.IsFinite(nestRotation.x) || !float.IsFinite(nestRotation.y)
                    || !float.IsFinite(nestRotation.z) || !float.IsFinite(nestRotation.w)
                    || Mathf.Abs(nestRotation.x * nestRotation.x + nestRotation.y * nestRotation.y
                        + nestRotation.z * nestRotation.z + nestRotation.w * nestRotation.w - 1f) > 0.01f
                    || friendPoints == null || friendPoints.Length != 7) return false;
                for (int i = 0; i < friendPoints.Length; ++i)
                {
                    // E.g. with the player at (0,0,0), a friend at (6,1,0) passes with a height
                    // gap of 1 and a ground distance of 6, while (3,0,0) fails the minimum of 5.
                    if (!float.IsFinite(friendPoints[i].sqrMagnitude)
                        || Mathf.Abs(friendPoints[i].y - playerPoint.y) > 1.5f
                        || (Vector3.ProjectOnPlane(friendPoints[i] - playerPoint, Vector3.up).magnitude < 5f
                            || Vector3.ProjectOnPlane(friendPoints[i] - playerPoint, Vector3.up).magnitude > 9f))
                        return false;
                    // Compares each point only with earlier ones, so every pair is checked exactly
                    // once.
                    for (int other = 0; other < i; ++other)
                        if (Vector3.Distance(friendPoints[i], friendPoints[other]) < 4f) return false;
                }
                return true;
            }
        }
    }
}
