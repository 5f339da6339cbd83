// Stand-in for the Unity engine: quality, render and graphics settings, written from the game's calls.
// They are plain static values; nothing reads them to draw.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class QualitySettings
    {
        public static SkinWeights skinWeights = SkinWeights.FourBones;
        public static int vSyncCount = 1;
        public static int globalTextureMipmapLimit;
        public static RenderPipelineAsset renderPipeline;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static float fogDensity = 0.01f;
        public static float fogStartDistance;
        public static float fogEndDistance = 300f;
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static Color ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity = 1f;
        public static Material skybox;
        public static Light sun;
        public static float reflectionIntensity = 1f;
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which updates the environment lighting after the skybox
        /// or ambient settings change.
        /// </summary>
        public static void UpdateEnvironment() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline;
    }
}
