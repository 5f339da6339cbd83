using UnityEngine;

#nullable enable

namespace DradeRa.Missions
{
    /// <summary>
    /// Applies the authored Haven spawn position and rotation when the object
    /// awakes and settles any child rigidbody at that spot.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class HavenSpawnEnforcer : MonoBehaviour
    {
        [SerializeField]
        private Vector3 spawnPosition;
        [SerializeField]
        private Quaternion spawnRotation = Quaternion.identity;

        public void Configure(Vector3 position, Quaternion rotation)
        {
            spawnPosition = position;
            spawnRotation = rotation;
        }

        /// <summary>
        /// The -1000 execution order lets this Awake move the object before scripts at the default
        /// order run their own Awake.
        /// </summary>
        private void Awake()
        {
            transform.SetPositionAndRotation(spawnPosition, spawnRotation);
            Rigidbody? rootBody = GetComponentInChildren<Rigidbody>();
            if (rootBody != null)
            {
                // The body goes to the root's origin, not its own local offset. Velocity is
                // cleared so it carries no motion across the jump.
                rootBody.position = transform.TransformPoint(Vector3.zero);
                rootBody.linearVelocity = Vector3.zero;
            }
            Debug.Log($"HAVEN_SPAWN_APPLIED position={spawnPosition:F2}", this);
        }
    }
}
