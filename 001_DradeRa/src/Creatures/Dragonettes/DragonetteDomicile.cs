/*
 * Holds a resident home's sleeping niches, an arrival point and a roaming radius for other code to
 * read. Configure replaces the points at runtime; in the editor, OnValidate keeps the radius at
 * least 1 and warns when the niche count is not seven.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Prefab-owned resident sleeping data.
    /// </summary>
    public sealed class DragonetteDomicile : MonoBehaviour
    {
        public const float NicheFloorLocalY = -0.8f;

        [SerializeField] private Transform[] niches = new Transform[0];
        [SerializeField] private Transform arrivalPoint;
        [SerializeField, Min(1f), Tooltip("Maximum ordinary resident wandering distance from the path-facing arrival point.")]
        private float residentRoamRadius = 3f;

        public Transform ArrivalPoint => arrivalPoint;
        /// <summary>
        /// Roaming is centred on the arrival point, falling back to this object when none is set.
        /// </summary>
        public Transform ResidentRoamCenter
            => arrivalPoint != null ? arrivalPoint : transform;
        public float ResidentRoamRadius => residentRoamRadius;
        public int NicheCount => niches?.Length ?? 0;

        /// <summary>
        /// Out-of-range indexes and a missing array return null instead of throwing.
        /// </summary>
        public Transform GetNiche(int index)
        {
            return niches != null && index >= 0 && index < niches.Length
                ? niches[index]
                : null;
        }

        public void Configure(Transform newArrivalPoint, Transform[] newNiches)
        {
            arrivalPoint = newArrivalPoint;
            niches = newNiches ?? new Transform[0];
        }

        private void OnValidate()
        {
            residentRoamRadius = Mathf.Max(1f, residentRoamRadius);
            if (niches == null) niches = new Transform[0];
            if (niches.Length != 7)
            {
                Debug.LogWarning(name + " should contain exactly seven " +
                    "dragonette niches; found " + niches.Length + ".", this);
            }
        }
    }
}
