/*
 * Each late update, sets the brightness of four scene lights from the night factor of the active
 * day-night controller. The lights switch off near full daylight and whenever the component is
 * disabled.
 */
using System;
using DradeRa.Atmosphere;
using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>Drives four authored rest lights from the day-night controller's night factor.</summary>
    public sealed class CloudfernRestLighting : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float nightIntensity = 12f;
        [SerializeField] private Light[] sources;
        /// <summary>
        /// Disabling the component here stops LateUpdate for good when the array is missing, does
        /// not hold exactly four entries, or has an empty slot.
        /// </summary>
        private void Awake() { if (sources == null || sources.Length != 4 || Array.Exists(sources, s=>!s)) { Debug.LogError("Cloudfern rest lighting requires four authored sources", this); enabled=false; } }
        private void LateUpdate()
        {
            var clock = FantasyDayNightController.Active; float night = clock ? clock.NightFactor : 0;
            if (sources == null) return;
            // Brightness is linear in the night factor: with nightIntensity 12 and night 0.5, each
            // light gets 6. At 0.01 or below, the lights are disabled. With no active controller,
            // night is treated as 0.
            foreach (var s in sources) if (s) { s.enabled = night > .01f; s.intensity = nightIntensity * night; }
        }
        private void OnDisable() { if (sources!=null) foreach(var s in sources) if(s)s.enabled=false; }
    }
}
