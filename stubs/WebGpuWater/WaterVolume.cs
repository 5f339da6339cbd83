// Stand-in for the third-party water package AbstractOcclusion.WebGpuWater: the members the game calls.
// A volume is a box of water under its transform: its surface lies at the transform's height, spans
// volumeExtent across, and moves with the volume's own sine waves. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AbstractOcclusion.WebGpuWater
{
    public partial class WaterVolume : MonoBehaviour
    {
        [Serializable]
        public class WaveSettings
        {
            public float amplitude = 0.15f;
            public float wavelength = 12f;
            public float speed = 1.2f;
            public float directionDegrees = 30f;
            public float secondaryAmplitude = 0.06f;
            public float secondaryWavelength = 5f;
        }

        [Serializable]
        public class WaterFogSettings
        {
            public Color color = new Color(0.06f, 0.28f, 0.34f, 1f);
            public float density = 0.065f;
        }

        [Serializable]
        public class BedDepthSettings
        {
            public bool surfEnabled = true;
            public float surfSwashAmplitude = 0.35f;
            public float surfSwashDepositGain = 0.5f;
            public float defaultDepth = 20f;
        }

        private static readonly List<WaterVolume> active = new List<WaterVolume>();

        [SerializeField] private Vector3 volumeExtent = new Vector3(1000f, 40f, 1000f);
        [SerializeField] private WaveSettings waveSettings = new WaveSettings();
        [SerializeField] private WaterFogSettings waterFogSettings = new WaterFogSettings();
        [SerializeField] private BedDepthSettings bedDepthSettings = new BedDepthSettings();

        private readonly List<Vector4> ripples = new List<Vector4>();
        private readonly List<Vector4> splashes = new List<Vector4>();

        private void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        private void OnDisable() { active.Remove(this); }

        private float MaxWaveHeight => Mathf.Abs(waveSettings.amplitude) + Mathf.Abs(waveSettings.secondaryAmplitude);

        private bool OverArea(float x, float z)
        {
            Vector3 centre = transform.position;
            return Mathf.Abs(x - centre.x) <= volumeExtent.x * 0.5f && Mathf.Abs(z - centre.z) <= volumeExtent.z * 0.5f;
        }

        // The surface height of the waves at a point: two sine trains along the wave direction, moving with game time.
        private float WaveHeight(float x, float z)
        {
            float radians = waveSettings.directionDegrees * Mathf.Deg2Rad;
            float along = x * Mathf.Cos(radians) + z * Mathf.Sin(radians);
            float across = -x * Mathf.Sin(radians) + z * Mathf.Cos(radians);
            float t = Time.time * waveSettings.speed;
            float primary = waveSettings.wavelength > 0f ? waveSettings.amplitude * Mathf.Sin((along - t) * 2f * Mathf.PI / waveSettings.wavelength) : 0f;
            float secondary = waveSettings.secondaryWavelength > 0f
                ? waveSettings.secondaryAmplitude * Mathf.Sin((across * 0.7f + along * 0.3f - t) * 2f * Mathf.PI / waveSettings.secondaryWavelength)
                : 0f;
            return transform.position.y + primary + secondary;
        }

        // The waves' height over this volume's area, outside any exclusion volume.
        public bool TryGetAnalyticWaterline(float x, float z, out float height)
        {
            height = transform.position.y;
            if (!isActiveAndEnabled || !OverArea(x, z) || WaterExclusionVolume.Excludes(x, z)) return false;
            height = WaveHeight(x, z);
            return true;
        }

        // The water surface height: the waves, lowered to the local bed where a fine depth patch says the water is shallower.
        public bool TryGetWaterHeight(float x, float z, out float height)
        {
            if (!TryGetAnalyticWaterline(x, z, out height)) return false;
            float depth = 0f, patchSurface = 0f;
            if (WaterLocalDepthPatch.TrySample(x, z, ref depth, ref patchSurface) && depth <= 0f) height = Mathf.Min(height, patchSurface);
            return true;
        }

        public bool Contains(Vector3 point)
        {
            if (!OverArea(point.x, point.z)) return false;
            float top = transform.position.y + MaxWaveHeight, bottom = transform.position.y - volumeExtent.y;
            return point.y <= top && point.y >= bottom;
        }

        // The enabled volume whose water box holds the point; of several, the one with the highest surface.
        public static WaterVolume BodyContaining(Vector3 point)
        {
            WaterVolume best = null;
            foreach (WaterVolume volume in active)
            {
                if (volume == null || !volume.isActiveAndEnabled || !volume.Contains(point)) continue;
                if (best == null || volume.transform.position.y > best.transform.position.y) best = volume;
            }
            return best;
        }

        // A ripple or splash is recorded on the body holding the point; false where there is no water.
        public static bool TrySpawnRippleAt(Vector3 position, float radius, float strength)
        {
            WaterVolume volume = BodyContaining(position);
            if (volume == null) return false;
            volume.ripples.Add(new Vector4(position.x, position.z, radius, strength));
            return true;
        }

        public static bool TryEmitSplashAt(Vector3 position, float size, float strength)
        {
            WaterVolume volume = BodyContaining(position);
            if (volume == null) return false;
            volume.splashes.Add(new Vector4(position.x, position.z, size, strength));
            return true;
        }
    }
}
