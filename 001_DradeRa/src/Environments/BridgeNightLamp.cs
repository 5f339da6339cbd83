/*
 * Fades a set of warm point lights in as the active day-night controller's night factor rises, and
 * reapplies type, colour, range, shadows and intensity to every assigned light each frame.
 */
using UnityEngine;
using DradeRa.Atmosphere;

namespace DradeRa.Environments
{
    public sealed class BridgeNightLamp : MonoBehaviour
    {
        [SerializeField] private Light[] lightPools;
        [SerializeField, Range(0f, 1f)] private float maximumIntensity = 0.32f;
        [SerializeField, Range(2f, 8f)] private float range = 4.2f;
        [SerializeField] private Color warmWhite = new Color(1f, 0.91f, 0.68f, 1f);
        public int LightPoolCount => lightPools != null ? lightPools.Length : 0;
        public float MaximumIntensity => maximumIntensity;

        /// <summary>
        /// Clamps the inputs to the same ranges as the inspector sliders and applies full darkness
        /// at once; the next LateUpdate brings the lights to the current night level.
        /// </summary>
        public void Configure(Light[] pools, float intensity = 0.32f, float lightRange = 4.2f)
        {
            lightPools = pools;
            maximumIntensity = Mathf.Clamp01(intensity);
            range = Mathf.Clamp(lightRange, 2f, 8f);
            Apply(0f);
        }

        private void Awake() => Apply(0f);

        private void LateUpdate()
        {
            // With no active controller the night factor is treated as zero, so the lamps stay
            // dark.
            float night = FantasyDayNightController.Active == null ? 0f : FantasyDayNightController.Active.NightFactor;
            // A night factor of 0.47 gives 0.5 from InverseLerp and stays 0.5 after SmoothStep, so
            // intensity is 0.16 at the default 0.32 maximum; 0.22 or less gives zero.
            Apply(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.22f, 0.72f, night)));
        }

        private void Apply(float night)
        {
            if (lightPools == null) return;
            foreach (Light light in lightPools)
            {
                if (light == null) continue;
                light.type = LightType.Point;
                light.color = warmWhite;
                light.range = range;
                light.intensity = maximumIntensity * night;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;
                // Lights below 0.01 are switched off instead of being left nearly black.
                light.enabled = light.intensity > 0.01f;
            }
        }
    }
}
