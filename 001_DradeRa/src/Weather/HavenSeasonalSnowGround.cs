/*
 * Shows or hides every MeshRenderer under this object, inactive children included, according to
 * whether the weather controller reports outdoors with snow coverage above 0.001. The controller
 * is found lazily on the clock's GameObject, and renderers are touched only when the wanted state
 * changes.
 */
using DradeRa.Atmosphere;
using UnityEngine;

namespace DradeRa.Weather
{
    /// <summary>Hides and reveals named snow surfaces from the same contract as the continent fields.</summary>
    public sealed class HavenSeasonalSnowGround : MonoBehaviour
    {
        [SerializeField] private FantasyDayNightController clock;

        private HavenWeatherController weather;
        private MeshRenderer[] surfaces;
        private bool visible;

        public void Configure(FantasyDayNightController owner)
        {
            clock = owner;
        }

        private void Awake()
        {
            // Collected once, so renderers added later are not managed; all start hidden, which
            // matches visible starting false.
            surfaces = GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer surface in surfaces)
            {
                surface.enabled = false;
            }
        }

        private void LateUpdate()
        {
            // Looked up every frame until found, so a clock set by Configure after Awake still
            // works.
            if (!weather && clock)
            {
                weather = clock.GetComponent<HavenWeatherController>();
            }
            bool shouldShow = weather && weather.IsOutdoors && weather.SnowState.Coverage > 0.001f;
            if (shouldShow == visible)
            {
                return;
            }

            foreach (MeshRenderer surface in surfaces)
            {
                // Skips renderers destroyed since Awake.
                if (surface)
                {
                    surface.enabled = shouldShow;
                }
            }
            visible = shouldShow;
        }
    }
}
