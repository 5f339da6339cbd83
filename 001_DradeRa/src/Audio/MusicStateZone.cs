/*
 * Trigger volume that requests its state at its priority when a collider under a
 * WowDragonController enters, and releases the request on exit or disable. Its default priority of
 * 10 outranks RequestState's default of 0.
 */
using UnityEngine;

namespace DradeRa.Audio
{
    [RequireComponent(typeof(Collider))]
    public sealed class MusicStateZone : MonoBehaviour
    {
        [SerializeField] private FantasyMusicState state = FantasyMusicState.Haven;
        [SerializeField] private int priority = 10;

        private void OnTriggerEnter(Collider other)
        {
            if (other.GetComponentInParent<WowDragonController>() != null)
            {
                AdaptiveMusicController.Active?.RequestState(this, state, priority);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.GetComponentInParent<WowDragonController>() != null)
            {
                AdaptiveMusicController.Active?.ReleaseState(this);
            }
        }

        /// <summary>
        /// Releasing on disable keeps a switched-off zone from holding its state.
        /// </summary>
        private void OnDisable()
        {
            AdaptiveMusicController.Active?.ReleaseState(this);
        }

        private void OnValidate()
        {
            Collider triggerCollider = GetComponent<Collider>();
            if (triggerCollider != null)
            {
                triggerCollider.isTrigger = true;
            }
        }
    }
}
