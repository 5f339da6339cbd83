/*
 * Moves a reef animal around the local position and rotation it had at Awake, recomputing the
 * offset from the clock every frame so the motion never drifts. Hover bobs on an ellipse and
 * swings its yaw and roll. Swim orbits the ellipse facing along its path. Attached stays still.
 * Start also offsets the child Animator's "Ambient" clip by the same phase.
 */
using UnityEngine;

namespace DradeRa.Aquatic
{
    public sealed class ReefCreatureMotion : MonoBehaviour
    {
        public enum Motion { Hover, Swim, Attached }

        [SerializeField] private Motion motion;
        [SerializeField] private Vector2 radius = new Vector2(0.15f, 0.08f);
        [SerializeField, Min(2f)] private float period = 12f;
        [SerializeField] private float phase;

        private Vector3 home;
        private Quaternion facing;

        public Motion Behaviour => motion;

        public void Configure(Motion value, Vector2 range, float seconds, float offset)
        {
            motion = value;
            radius = range;
            period = seconds;
            phase = offset;
        }

        private void Awake()
        {
            // Update adds offsets to these captured values, so values set by Configure change the
            // motion but not its centre.
            home = transform.localPosition;
            facing = transform.localRotation;
        }

        private void Start()
        {
            // Give every animal its own timing; identical phases would make the tank look copied.
            Animator animator = GetComponentInChildren<Animator>();
            // Only the fractional part of phase is used here, as normalized clip time: phase 2.3
            // starts the clip 30% in.
            if (animator) animator.Play("Ambient", 0, Mathf.Repeat(phase, 1f));
        }

        private void Update()
        {
            if (motion == Motion.Attached) return;
            // With period 12 the angle gains 2π every 12 seconds. Here phase is read as radians,
            // unlike the clip offset above.
            float angle = Time.time * Mathf.PI * 2f / period + phase;
            if (motion == Motion.Hover)
            {
                transform.localPosition = home + new Vector3(
                    Mathf.Sin(angle) * radius.x,
                    Mathf.Sin(angle * .5f + phase) * .055f,
                    Mathf.Cos(angle) * radius.y);
                // Yaw swings ±12° in step with the x offset. Roll swings ±3° at half that rate.
                transform.localRotation = facing * Quaternion.Euler(0f, Mathf.Sin(angle) * 12f, Mathf.Sin(angle * .5f) * 3f);
            }
            else
            {
                transform.localPosition = home + new Vector3(
                    Mathf.Cos(angle) * radius.x,
                    Mathf.Sin(angle * 2f) * .035f,
                    Mathf.Sin(angle) * radius.y);
                // This vector is the derivative of the ellipse above, so the animal always faces
                // the direction it is moving.
                transform.localRotation = Quaternion.LookRotation(new Vector3(
                    -Mathf.Sin(angle) * radius.x,
                    0f,
                    Mathf.Cos(angle) * radius.y));
            }
        }
    }
}
