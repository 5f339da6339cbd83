using UnityEngine;

// ScriptableObject that stores a named snow-world lighting look.
[CreateAssetMenu(fileName = "SnowLightingProfile", menuName = "DradeRa/Snow Lighting Profile")]
public sealed class SnowLightingProfile : ScriptableObject
{
    // Display label of the preset.
    public string presetName = "Clear Frost";

    // Post-processing bloom and exposure settings.
    public float bloomIntensity = 0.18f;
    /// <summary>
    /// Above 1, so only pixels brighter than white start to bloom.
    /// </summary>
    public float bloomThreshold = 1.18f;
    /// <summary>
    /// Negative exposure darkens: -0.18 EV scales brightness by about 2^-0.18 ≈ 0.88.
    /// </summary>
    public float postExposure = -0.18f;

    // Atmospheric tint and fog.
    public float fogDensity = 0.28f;
    public Color fogColor = new Color(0.48f, 0.64f, 0.74f, 1f);
    public Color skyTint = new Color(0.58f, 0.74f, 0.86f, 1f);
    public Color snowAlbedo = new Color(0.74f, 0.88f, 0.93f, 1f);
    public Color snowShadow = new Color(0.42f, 0.56f, 0.64f, 1f);

    // Ambient lighting.
    public Color ambientColor = new Color(0.42f, 0.52f, 0.6f, 1f);
    public float ambientIntensity = 0.58f;

    // Snow mist particle settings.
    public Color mistColor = new Color(0.42f, 0.58f, 0.68f, 0.14f);
    public float mistEmissionRate = 0.55f;
    /// <summary>
    /// Defaults to the same 0.14 as the alpha of mistColor.
    /// </summary>
    public float mistMaxAlpha = 0.14f;

    // Snow depth range.
    public float snowDepthMin = 0.13f;
    public float snowDepthMax = 0.48f;
}
