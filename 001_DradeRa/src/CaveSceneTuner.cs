/*
 * Restyles a cave hierarchy at runtime and switches scene fog while the dragon is inside its
 * trigger. On Awake it retints and resets gloss on the materials of child renderers, and dims and
 * cools child lights, once. Trigger callbacks from any collider under a WowDragonController apply
 * linear cave fog and a solid camera background. Exit or disable puts back the values saved at
 * apply time. A single flag makes apply and restore alternate, so repeated OnTriggerStay calls
 * neither stack changes nor overwrite the saved originals.
 */
using DradeRa.Atmosphere;
using UnityEngine;

/// <summary>
/// Runtime finish pass for imported cave environments. It unifies glossy render
/// settings and nudges imported material tints toward the cave palette without
/// changing the colliders, spawns, authored positions, or gameplay flow.
/// </summary>
[DefaultExecutionOrder(-20)]
public sealed class CaveSceneTuner : MonoBehaviour
{
    /// <summary>
    /// Materials using this shader are skipped by the tint pass.
    /// </summary>
    private const string StylizedIceCaveShader = "DradeRa/Cave/StylizedIceCaveSurface";

    public Color iceTint = new Color(0.50f, 0.64f, 0.70f, 1f);
    public Color snowTint = new Color(0.74f, 0.88f, 0.92f, 1f);
    public Color warmTint = new Color(0.72f, 0.50f, 0.34f, 1f);
    public Color crystalTint = new Color(0.08f, 0.66f, 0.78f, 1f);
    public Color caveFogColor = new Color(0.24f, 0.35f, 0.40f, 1f);
    public float fogStartDistance = 38f;
    public float fogEndDistance = 190f;
    public float smoothness = 0.24f;
    public float specular = 0.07f;
    public float emissionScale = 0.05f;
    public float lightIntensityScale = 0.72f;

    Camera tunedCamera;
    /// <summary>
    /// Scene fog and camera state captured by ApplyCaveAtmosphere and written back by
    /// RestoreAtmosphere.
    /// </summary>
    bool originalFog;
    FogMode originalFogMode;
    Color originalFogColor;
    float originalFogStart;
    float originalFogEnd;
    Color originalCameraColor;
    CameraClearFlags originalClearFlags;
    /// <summary>
    /// True only when this component changed the camera, so restore leaves alone a camera that
    /// already used SolidColor.
    /// </summary>
    bool cameraOverridden;
    /// <summary>
    /// Guards both directions. Apply snapshots only when not applied, and restore acts only when
    /// applied.
    /// </summary>
    bool atmosphereApplied;

    void Awake()
    {
        TuneRenderers();
        TuneLights();
    }

    void OnTriggerEnter(Collider other)
    {
        if (other.GetComponentInParent<WowDragonController>() != null) ApplyCaveAtmosphere();
    }

    void OnTriggerStay(Collider other)
    {
        // Reapplies on the next physics step if the atmosphere was restored while the dragon is
        // still inside.
        if (other.GetComponentInParent<WowDragonController>() != null) ApplyCaveAtmosphere();
    }

    void OnTriggerExit(Collider other)
    {
        // Exit of any one collider under the dragon restores. If another of its colliders is still
        // inside, OnTriggerStay applies again.
        if (other.GetComponentInParent<WowDragonController>() != null) RestoreAtmosphere();
    }

    public void ApplyCaveAtmosphere()
    {
        if (atmosphereApplied) return;
        // Camera.main is cached on first use and looked up again only once the cached camera is
        // destroyed.
        if (tunedCamera == null) tunedCamera = Camera.main;
        cameraOverridden = false;
        if (tunedCamera != null && tunedCamera.clearFlags != CameraClearFlags.SolidColor)
        {
            originalCameraColor = tunedCamera.backgroundColor;
            originalClearFlags = tunedCamera.clearFlags;
            tunedCamera.clearFlags = CameraClearFlags.SolidColor;
            tunedCamera.backgroundColor = new Color(0.16f, 0.25f, 0.29f, 1f);
            cameraOverridden = true;
        }
        originalFog = RenderSettings.fog;
        originalFogMode = RenderSettings.fogMode;
        originalFogColor = RenderSettings.fogColor;
        originalFogStart = RenderSettings.fogStartDistance;
        originalFogEnd = RenderSettings.fogEndDistance;
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = caveFogColor;
        RenderSettings.fogStartDistance = fogStartDistance;
        RenderSettings.fogEndDistance = fogEndDistance;
        atmosphereApplied = true;
        // The day/night controller is notified only when one is registered as Active.
        FantasyDayNightController.Active?.SetCaveOverride(true);
    }

    public void RestoreAtmosphere()
    {
        if (!atmosphereApplied) return;
        RenderSettings.fog = originalFog;
        RenderSettings.fogMode = originalFogMode;
        RenderSettings.fogColor = originalFogColor;
        RenderSettings.fogStartDistance = originalFogStart;
        RenderSettings.fogEndDistance = originalFogEnd;
        if (tunedCamera != null && cameraOverridden)
        {
            tunedCamera.clearFlags = originalClearFlags;
            tunedCamera.backgroundColor = originalCameraColor;
        }
        cameraOverridden = false;
        atmosphereApplied = false;
        FantasyDayNightController.Active?.SetCaveOverride(false);
    }

    void OnDisable()
    {
        // Disabling or destroying the component puts scene fog and the camera back as they were
        // before entry.
        RestoreAtmosphere();
    }

    void TuneRenderers()
    {
        // Includes inactive children, so objects enabled later are already tinted.
        foreach (Renderer rendererComponent in GetComponentsInChildren<Renderer>(true))
        {
            if (rendererComponent == null) continue;
            if (rendererComponent is ParticleSystemRenderer || rendererComponent is TrailRenderer ||
                rendererComponent is LineRenderer) continue;

            string rendererPath = BuildPath(rendererComponent.transform);
            // Skips renderers with an ancestor named exactly Creatures below the root.
            if (rendererPath.Contains("/Creatures/")) continue;

            // Reading Renderer.materials gives this renderer its own material instances, so the
            // edits do not change shared material assets.
            Material[] materials = rendererComponent.materials;
            foreach (Material material in materials)
            {
                if (material == null) continue;
                // The cave's own stylized ice shader keeps its restrained specular
                // and emission, so it is left untouched.
                if (material.shader != null && material.shader.name == StylizedIceCaveShader) continue;
                Color tint = ChooseTint(rendererPath, material.name);

                // Keep the imported textures and set the diffuse colour to the
                // cave palette.
                ApplyColor(material, "_Color", tint);
                ApplyColor(material, "_BaseColor", tint);
                // Emission is the tint scaled by emissionScale on every channel, alpha included.
                // For example, crystalTint gives about (0.004, 0.033, 0.039).
                ApplyColor(material, "_EmissionColor", new Color(tint.r, tint.g, tint.b, 1f) * emissionScale);

                // Both smoothness property names are set, and HasProperty drops whichever the
                // shader lacks.
                ApplyFloat(material, "_Glossiness", smoothness);
                ApplyFloat(material, "_Smoothness", smoothness);
                ApplyFloat(material, "_Specular", specular);
                ApplyFloat(material, "_Metallic", 0f);
            }
        }
    }

    void TuneLights()
    {
        Light[] lights = GetComponentsInChildren<Light>(true);
        foreach (Light lightComponent in lights)
        {
            if (lightComponent == null) continue;
            // The scale is multiplicative and applied once per Awake. For example, an intensity of
            // 2.0 becomes 1.44.
            lightComponent.intensity *= lightIntensityScale;
            lightComponent.color = Color.Lerp(lightComponent.color,
                new Color(0.62f, 0.78f, 0.88f, 1f), 0.18f);
        }
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. For example, a path with "StonePath"
    /// gets warmTint before the floor rule, and "SnowArch" gets warm before the snow rule.
    /// </summary>
    Color ChooseTint(string rendererPath, string materialName)
    {
        string lowerPath = rendererPath.ToLowerInvariant();
        // Lowercasing first lets the lowercase Replace calls strip the prefix and Unity's "
        // (Instance)" suffix regardless of their case.
        string lowerMaterial = materialName.ToLowerInvariant()
            .Replace("crystalcave_", string.Empty)
            .Replace("(instance)", string.Empty);

        if (lowerPath.Contains("greatcrystal") || lowerPath.Contains("crystalore")
            || lowerPath.Contains("_crystal") || lowerMaterial.Contains("crystalglow"))
            return crystalTint;
        if (lowerPath.Contains("arch") || lowerPath.Contains("ruin") || lowerPath.Contains("platform")
            || lowerPath.Contains("stone") || lowerMaterial.Contains("warm"))
            return warmTint;
        if (lowerPath.Contains("snow") || lowerMaterial.Contains("snow")) return snowTint;
        if (lowerPath.Contains("ground") || lowerPath.Contains("floor") || lowerPath.Contains("path")
            || lowerMaterial.Contains("frostedground")) return Color.Lerp(iceTint, warmTint, 0.18f);
        return iceTint;
    }

    /// <summary>
    /// Builds the slash-joined name path from the root down to this transform, for example
    /// "Cave/Creatures/Bat".
    /// </summary>
    static string BuildPath(Transform transform)
    {
        string path = transform.name;
        while (transform.parent != null)
        {
            transform = transform.parent;
            path = transform.name + "/" + path;
        }
        return path;
    }

    static void ApplyColor(Material material, string propertyName, Color color)
    {
        if (material.HasProperty(propertyName)) material.SetColor(propertyName, color);
    }

    static void ApplyFloat(Material material, string propertyName, float value)
    {
        if (material.HasProperty(propertyName)) material.SetFloat(propertyName, value);
    }
}
