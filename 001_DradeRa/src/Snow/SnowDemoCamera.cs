/*
 * Makes the camera follow a target with exponential smoothing toward an offset turned by the
 * target's rotation, always looking just above the target.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    public sealed class SnowDemoCamera : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField] private Vector3 offset = new Vector3(0f, 5.2f, -8.5f);
        [SerializeField, Min(.1f)] private float sharpness = 8f;

        public void Configure(Transform followTarget) => target = followTarget;

        private void LateUpdate()
        {
            if (target == null) return;
            var desired = target.position + target.rotation * offset;
            // The 1 - exp(-sharpness·dt) factor keeps the smoothing independent of frame rate. At
            // sharpness 8 and 60 fps it moves about 12.5% of the remaining distance each frame.
            transform.position = Vector3.Lerp(transform.position, desired, 1f - Mathf.Exp(-sharpness * Time.deltaTime));
            transform.LookAt(target.position + Vector3.up * .55f);
        }
    }
}
