// Stand-in for the Unity engine: lights, written from the game's calls. A light keeps its settings and lights nothing.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public float innerSpotAngle = 21.8f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
        public float shadowBias = 0.05f;
        public float shadowNormalBias = 0.4f;
        public float shadowNearPlane = 0.2f;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
        public float bounceIntensity = 1f;
        public float colorTemperature = 6570f;
        public bool useColorTemperature;
        public int renderingLayerMask = 1;
        public Texture cookie;
        public float cookieSize = 10f;
    }
}
