using UnityEngine;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// A steady ground glow under a practical light (a lantern, a fire, a rest light). The pool
    /// renderer shows only while this component and its source light are both on, and takes the
    /// light's colour at a fixed opacity, so it never flickers with the light's own effects.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StablePracticalLightPool : MonoBehaviour
    {
        [SerializeField] private Light source;
        [SerializeField] private Renderer poolRenderer;
        [SerializeField, Range(0f, 1f)] private float opacity = .28f;
        private MaterialPropertyBlock block;

        public Light Source => source;
        public Renderer PoolRenderer => poolRenderer;

        public void Configure(Light light, Renderer renderer, float poolOpacity)
        {
            source = light;
            poolRenderer = renderer;
            opacity = Mathf.Clamp01(poolOpacity);
            Apply();
        }

        private void OnEnable() => Apply();
        private void OnDisable() { if (poolRenderer) poolRenderer.enabled = false; }
        private void LateUpdate() => Apply();

        private void Apply()
        {
            if (!poolRenderer) return;
            bool lit = isActiveAndEnabled && source && source.enabled && source.gameObject.activeInHierarchy;
            poolRenderer.enabled = lit;
            if (!lit) return;
            block ??= new MaterialPropertyBlock();
            Color colour = source.color;
            colour.a = opacity;
            block.SetColor("_BaseColor", colour);
            poolRenderer.SetPropertyBlock(block);
        }
    }
}
