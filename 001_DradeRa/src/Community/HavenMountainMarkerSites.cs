/*
 * A ScriptableObject asset holding the marker and carvings prefabs, plus the position and rotation
 * for the marker and for the viewpoint. IsValid lets callers reject a badly authored asset before
 * anything is spawned from it.
 */
using UnityEngine;
namespace DradeRa.Community
{
    public sealed class HavenMountainMarkerSites : ScriptableObject
    {
        [SerializeField] private GameObject marker;
        [SerializeField] private GameObject carvings;
        [SerializeField] private Vector3 markerPoint;
        [SerializeField] private Vector3 viewpointPoint;
        [SerializeField] private Quaternion markerRotation = Quaternion.identity;
        [SerializeField] private Quaternion viewpointRotation = Quaternion.identity;
        public GameObject Marker => this.marker;
        public GameObject Carvings => this.carvings;
        public Vector3 MarkerPoint => this.markerPoint;
        public Vector3 ViewpointPoint => this.viewpointPoint;
        public Quaternion MarkerRotation => this.markerRotation;
        public Quaternion ViewpointRotation => this.viewpointRotation;
        /// <summary>
        /// Both prefabs must be assigned, and both points must lie above height 13 and more than 40
        /// units apart. sqrMagnitude must be finite, so a NaN or a component large enough to
        /// overflow when squared fails. Each rotation's dot with itself must be within 0.01 of 1,
        /// which means near unit length.
        /// </summary>
        public bool IsValid => this.marker && this.carvings && float.IsFinite(this.markerPoint.sqrMagnitude) && float.IsFinite(this.viewpointPoint.sqrMagnitude) && this.markerPoint.y > 13f && this.viewpointPoint.y > 13f && Vector3.Distance(this.markerPoint, this.viewpointPoint) > 40f && Mathf.Abs(Quaternion.Dot(this.markerRotation, this.markerRotation) - 1f) < .01f && Mathf.Abs(Quaternion.Dot(this.viewpointRotation, this.viewpointRotation) - 1f) < .01f;
    }
}
