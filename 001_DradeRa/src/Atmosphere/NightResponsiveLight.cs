/*
 * Raises a light's intensity as a day-night controller's NightFactor grows. The light stays off
 * until the factor passes a threshold, then eases up to a maximum. It falls back to the active
 * controller and recalculates every LateUpdate.
 */
using UnityEngine;

namespace DradeRa.Atmosphere
{
    public sealed class NightResponsiveLight : MonoBehaviour
    {
        [SerializeField] private FantasyDayNightController atmosphere;
        [SerializeField] private Light controlledLight;
        [SerializeField, Min(0f)] private float maximumIntensity = 1.5f;
        [SerializeField, Range(0f, 1f)] private float startAtNightFactor = .18f;

        public void Configure(FantasyDayNightController controller, Light light, float intensity, float fadeStart = .18f)
        {
            atmosphere = controller; controlledLight = light;
            maximumIntensity = Mathf.Max(0f, intensity);
            startAtNightFactor = Mathf.Clamp01(fadeStart);
            Apply();
        }

        private void Awake()
        {
            if (atmosphere == null) atmosphere = FantasyDayNightController.Active;
            Apply();
        }

        /// <summary>
        /// While no controller is assigned, it looks up the active one again each frame.
        /// </summary>
        private void LateUpdate() { if (atmosphere == null) atmosphere = FantasyDayNightController.Active; Apply(); }

        private void Apply()
        {
            if (controlledLight == null) return;
            float night = atmosphere == null ? 0f : atmosphere.NightFactor;
            // Example: with a threshold of .18 and night at .59, InverseLerp gives .5, SmoothStep
            // keeps .5, and a maximum of 1.5 yields .75.
            float strength = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(startAtNightFactor, 1f, night));
            controlledLight.intensity = maximumIntensity * strength;
            // The light is switched off below 1% strength.
            controlledLight.enabled = strength > .01f;
        }
    }
}
