/*
 * Moves the object from raw input axes relative to the main camera's flattened heading, turns it
 * toward the direction of travel, then snaps its height to the ground below. Without a main
 * camera, world forward and right are used.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    public sealed class SnowDemoWalker : MonoBehaviour
    {
        [SerializeField, Min(.1f)] private float moveSpeed = 4f;
        [SerializeField, Min(.1f)] private float groundProbeDistance = 8f;

        private void Update()
        {
            var axis = new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical"));
            // Normalizes only lengths over 1, so a diagonal of (1,1), length 1.41, is not faster
            // than a single axis, while smaller inputs keep their magnitude.
            if (axis.sqrMagnitude > 1f) axis.Normalize();
            var camera = Camera.main != null ? Camera.main.transform : null;
            var forward = camera != null ? Vector3.ProjectOnPlane(camera.forward, Vector3.up).normalized : Vector3.forward;
            var right = camera != null ? Vector3.ProjectOnPlane(camera.right, Vector3.up).normalized : Vector3.right;
            var movement = (forward * axis.z + right * axis.x) * moveSpeed * Time.deltaTime;
            transform.position += movement;
            if (movement.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(movement.normalized, Vector3.up), Time.deltaTime * 10f);

            // The probe starts 3 units above the object and reaches 8, so it finds ground from 3
            // above to 5 below the current position.
            var origin = transform.position + Vector3.up * 3f;
            // The hit point plus .82 sets the pivot height above the ground. Missing the ground
            // leaves the height unchanged.
            if (SnowGroundProbe.RaycastIgnoringHierarchy(transform, origin, Vector3.down, groundProbeDistance, ~Physics.IgnoreRaycastLayer, out var hit))
                transform.position = new Vector3(transform.position.x, hit.point.y + .82f, transform.position.z);
        }
    }
}
