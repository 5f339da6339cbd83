/*
 * Flags a GameObject, one component per object, as a shelter camera boundary and exposes whether
 * its interior tapers.
 */
using UnityEngine;

namespace DradeRa.CameraSystem
{
    [DisallowMultipleComponent]
    public sealed class ShelterCameraBoundary : MonoBehaviour
    {
        [SerializeField] bool taperedInterior;

        /// <summary>True when the shelter interior tapers.</summary>
        public bool TaperedInterior => taperedInterior;
    }
}
