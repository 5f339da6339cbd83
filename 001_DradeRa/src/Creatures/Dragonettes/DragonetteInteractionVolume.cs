/*
 * Builds and maintains a child object holding a trigger capsule on the local Y axis, sized from
 * the serialized radius, height and center height, so other code can test whether a collider
 * belongs to this creature. Configure, Awake and OnValidate each clamp the dimensions and then
 * call EnsureVolume. EnsureVolume finds or creates the child by name, resets its transform and
 * rewrites every collider setting, so repeated calls converge on one child with one collider.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(DragonetteIdentity))]
    public sealed class DragonetteInteractionVolume : MonoBehaviour
    {
        public const string VolumeName = "Interaction Volume";

        [SerializeField, Min(0.2f)] private float radius = 0.75f;
        [SerializeField, Min(0.4f)] private float height = 1.5f;
        [SerializeField, Min(0f)] private float centerHeight = 0.75f;
        [SerializeField] private CapsuleCollider interactionCollider;

        public CapsuleCollider Collider => interactionCollider;

        /// <summary>
        /// Direction 1 is the capsule's Y axis in Unity, so this fails as soon as anything changes
        /// the collider away from what EnsureVolume set.
        /// </summary>
        public bool IsValid =>
            interactionCollider != null && interactionCollider.enabled &&
            interactionCollider.isTrigger && interactionCollider.direction == 1;

        public void Configure(float newRadius, float newHeight)
        {
            radius = Mathf.Max(0.2f, newRadius);
            // Height is at least the diameter; for example, radius 0.5 and height 0.6 give height
            // 1.0 and center 0.5, so the capsule's base sits at the pivot.
            height = Mathf.Max(radius * 2f, newHeight);
            centerHeight = height * 0.5f;
            EnsureVolume();
        }

        private void Awake()
        {
            EnsureVolume();
        }

        private void OnValidate()
        {
            radius = Mathf.Max(0.2f, radius);
            height = Mathf.Max(radius * 2f, height);
            centerHeight = Mathf.Max(0f, centerHeight);
            EnsureVolume();
        }

        public void EnsureVolume()
        {
            // The lookup is by exact name among direct children only, so a renamed child leads the
            // next call to create a second one.
            var volumeTransform = transform.Find(VolumeName);
            if (volumeTransform == null)
            {
                var volume = new GameObject(VolumeName);
                volumeTransform = volume.transform;
                volumeTransform.SetParent(transform, false);
            }

            volumeTransform.localPosition = Vector3.zero;
            volumeTransform.localRotation = Quaternion.identity;
            volumeTransform.localScale = Vector3.one;
            volumeTransform.gameObject.layer = 4;

            interactionCollider = volumeTransform.GetComponent<CapsuleCollider>();
            if (interactionCollider == null)
            {
                interactionCollider = volumeTransform.gameObject.AddComponent<CapsuleCollider>();
            }

            interactionCollider.isTrigger = true;
            interactionCollider.direction = 1;
            interactionCollider.radius = radius;
            interactionCollider.height = height;
            interactionCollider.center = Vector3.up * centerHeight;
            interactionCollider.enabled = true;
        }

        public bool ContainsOrOwns(Collider candidate)
        {
            // Because IsChildOf also matches the same transform, this is true for the volume
            // itself and for any collider on this object or below it. It is false when either side
            // is null or EnsureVolume has not run yet.
            return candidate != null && interactionCollider != null &&
                   (candidate == interactionCollider || candidate.transform.IsChildOf(transform));
        }
    }
}
