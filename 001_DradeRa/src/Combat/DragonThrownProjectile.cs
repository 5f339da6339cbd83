using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Combat
{
    /// <summary>
    /// A launched fireball. It ignores its owner's colliders, hands its fire to the first
    /// IDragonFireReceiver it touches, and is removed on that hit or when its lifetime ends.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DragonThrownProjectile : MonoBehaviour
    {
        public float lifetime = 6f;
        private Transform owner;
        private float age;
        private bool spent;

        public Transform Owner => owner;

        public void ConfigureOwner(Transform newOwner)
        {
            owner = newOwner;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }

        private void OnCollisionEnter(Collision collision) => Hit(collision.collider);

        private void OnTriggerEnter(Collider other) => Hit(other);

        private void Hit(Collider other)
        {
            if (spent || other == null || (owner != null && other.transform.IsChildOf(owner))) return;
            IDragonFireReceiver receiver = other.GetComponentInParent<IDragonFireReceiver>();
            if (receiver == null) return;
            spent = true;
            receiver.ReceiveDragonFire();
            Destroy(gameObject);
        }
    }
}
