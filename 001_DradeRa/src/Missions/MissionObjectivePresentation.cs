/*
 * Animates an objective while it is highlighted. Update bobs it around a captured rest pose, spins
 * it about local Y and pulses a child point light. SetHighlighted switches the light and returns
 * the object to rest when turned off. The rest pose is captured in Awake and again in OnEnable,
 * and OnDisable restores it, so disabling mid-bob does not bake the offset into the next captured
 * pose. Each entry point calls EnsureAura, which creates or reuses the light child.
 */
using UnityEngine;

#nullable enable

namespace DradeRa.Missions
{
    /// <summary>
    /// Applies a restrained hover, rotation, and warm glow only to the mission
    /// objective that is currently active.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MissionObjectivePresentation : MonoBehaviour
    {
        [SerializeField]
        [Min(0f)]
        private float bobHeight = 0.11f;

        [SerializeField]
        [Min(0f)]
        private float bobSpeed = 2.1f;

        [SerializeField]
        [Min(0f)]
        private float rotationSpeed = 28.0f;

        [SerializeField]
        private Color auraColor = new Color(1.0f, 0.63f, 0.12f, 1.0f);

        [SerializeField]
        [Min(0f)]
        private float auraIntensity = 0.72f;

        [SerializeField]
        [Min(0f)]
        private float auraRange = 3.2f;

        private Vector3 startLocalPosition;
        private Quaternion startLocalRotation;
        private Light? aura;
        private bool highlighted;
        /// <summary>
        /// Keeps SetHighlighted from writing a zero pose if it is called before Awake has captured
        /// one.
        /// </summary>
        private bool restPoseCaptured;
        private float phase;

        public bool IsHighlighted => highlighted;
        public bool HasAura => aura != null;

        private void Awake()
        {
            startLocalPosition = transform.localPosition;
            startLocalRotation = transform.localRotation;
            restPoseCaptured = true;
            // Seeds the motion from world X and Z so that neighbouring objectives move out of
            // step. At x=10, z=0 the phase is 3.7 radians, inside the 0 to 2π range that Repeat
            // keeps.
            phase = Mathf.Repeat(transform.position.x * 0.37f + transform.position.z * 0.19f, Mathf.PI * 2f);
            EnsureAura();
        }

        private void OnEnable()
        {
            startLocalPosition = transform.localPosition;
            startLocalRotation = transform.localRotation;
            EnsureAura();
        }

        public void SetHighlighted(bool value)
        {
            highlighted = value;
            EnsureAura();
            if (aura != null)
            {
                aura.enabled = value;
            }
            // The restore is needed because Update stops writing once unhighlighted, which would
            // otherwise leave the object frozen mid-bob.
            if (!value && restPoseCaptured)
            {
                RestoreTransform();
            }
        }

        private void Update()
        {
            if (!highlighted)
            {
                return;
            }
            float time = Time.time;
            transform.localPosition = startLocalPosition
                + Vector3.up * (Mathf.Sin(time * bobSpeed + phase) * bobHeight);
            // The angle comes from absolute time rather than an accumulated value, so at 28
            // degrees a second it is 280 degrees at time 10 whatever the frame rate.
            transform.localRotation = startLocalRotation
                * Quaternion.Euler(0f, time * rotationSpeed, 0f);
            if (aura != null)
            {
                // Pulses by ±18% around auraIntensity, so with 0.72 the light swings between about
                // 0.59 and 0.85.
                aura.intensity = auraIntensity * (1f + Mathf.Sin(time * 2.6f + phase) * 0.18f);
            }
        }

        private void OnDisable()
        {
            RestoreTransform();
        }

        private void RestoreTransform()
        {
            transform.localPosition = startLocalPosition;
            transform.localRotation = startLocalRotation;
        }

        private void EnsureAura()
        {
            if (aura != null)
            {
                return;
            }
            // Looks for an existing child by name first, so repeated calls or a saved scene do not
            // stack duplicate lights.
            Transform child = transform.Find("Golden Mission Aura");
            GameObject auraObject = child == null ? new GameObject("Golden Mission Aura") : child.gameObject;
            auraObject.transform.SetParent(transform, false);
            auraObject.transform.localPosition = Vector3.up * 0.42f;
            auraObject.transform.localRotation = Quaternion.identity;
            auraObject.transform.localScale = Vector3.one;
            aura = auraObject.GetComponent<Light>();
            if (aura == null)
            {
                aura = auraObject.AddComponent<Light>();
            }
            if (aura == null)
            {
                Debug.LogWarning(
                    $"[{nameof(MissionObjectivePresentation)}] Could not create the mission aura on '{name}'.",
                    this);
                return;
            }
            aura.type = LightType.Point;
            aura.color = auraColor;
            aura.intensity = auraIntensity;
            aura.range = auraRange;
            aura.shadows = LightShadows.None;
            aura.renderMode = LightRenderMode.Auto;
            // The light's enabled state follows the current highlight, so creating it never turns
            // on a glow for an inactive objective.
            aura.enabled = highlighted;
        }
    }
}
