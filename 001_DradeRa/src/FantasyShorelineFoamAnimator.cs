/*
 * Scrolls the foam texture offset from absolute time, setting `_BaseMap` and `_MainTex` only when
 * the material has those properties.
 */
using UnityEngine;

/// Scrolls the foam texture offset across its shoreline plane over time.
[DisallowMultipleComponent]
public sealed class FantasyShorelineFoamAnimator : MonoBehaviour
{
    public Renderer foamRenderer;
    public Vector2 scrollSpeed = new Vector2(0.16f, 0.025f);

    private Material runtimeMaterial;

    private void Awake()
    {
        ResolveMaterial();
    }

    private void OnEnable()
    {
        ResolveMaterial();
    }

    private void ResolveMaterial()
    {
        if (foamRenderer == null) foamRenderer = GetComponent<Renderer>();
        // Renderer.material returns a per-renderer instance, so the scrolling leaves the shared
        // material asset unchanged.
        if (foamRenderer != null) runtimeMaterial = foamRenderer.material;
    }

    private void Update()
    {
        if (runtimeMaterial == null) return;

        // The offset is derived from Time.time and never accumulated; with the default speed, 10 s
        // gives (1.6, 0.25).
        Vector2 offset = scrollSpeed * Time.time;
        if (runtimeMaterial.HasProperty("_BaseMap")) runtimeMaterial.SetTextureOffset("_BaseMap", offset);
        if (runtimeMaterial.HasProperty("_MainTex")) runtimeMaterial.SetTextureOffset("_MainTex", offset);
    }
}
