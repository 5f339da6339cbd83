/*
 * Holds two GameObject references for an island find and a meeting stone, with their placements,
 * and IsValid reports whether the asset is usable.
 */
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class HavenIslandMeetingSites : ScriptableObject
    {
        [SerializeField] private GameObject markedFind;
        [SerializeField] private GameObject meetingStone;
        [SerializeField] private Vector3 findPoint;
        [SerializeField] private Vector3 stonePoint;
        [SerializeField] private Quaternion findRotation = Quaternion.identity;
        [SerializeField] private Quaternion stoneRotation = Quaternion.identity;

        public GameObject MarkedFind => markedFind;
        public GameObject MeetingStone => meetingStone;
        public Vector3 FindPoint => findPoint;
        public Vector3 StonePoint => stonePoint;
        public Quaternion FindRotation => findRotation;
        public Quaternion StoneRotation => stoneRotation;
        /// <summary>
        /// Both references must be assigned, both points finite, the points more than 200 units
        /// apart, and both rotations close to unit length. Testing sqrMagnitude also rejects huge
        /// finite coordinates: x = 1e20 squares to 1e40, which overflows a float to infinity.
        /// </summary>
        public bool IsValid => markedFind && meetingStone
                               && float.IsFinite(findPoint.sqrMagnitude)
                               && float.IsFinite(stonePoint.sqrMagnitude)
                               && Vector3.Distance(findPoint, stonePoint) > 200f
                               && Mathf.Abs(Quaternion.Dot(findRotation, findRotation) - 1f) < 0.01f
                               && Mathf.Abs(Quaternion.Dot(stoneRotation, stoneRotation) - 1f) < 0.01f;
    }
}
