/*
 * Grows the object's X and Y scale from startRadius to endRadius while fading its colour alpha to
 * zero over duration. It destroys the object once done.
 */
using UnityEngine;

    public sealed class LandingShockwaveEffect : MonoBehaviour
    {
        public float duration = 0.45f;
        public float startRadius = 0.35f;
        public float endRadius = 2.6f;
        public Color color = new Color(0.64f, 0.86f, 1f, 0.72f);
        private Renderer effectRenderer;
        private Material material;
        private float age;

        private void Awake()
        {
            effectRenderer = GetComponent<Renderer>();
            if (effectRenderer != null)
                material = effectRenderer.material;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The 0.01 floor avoids dividing by zero when duration is 0 or negative.
            float progress = Mathf.Clamp01(age / Mathf.Max(0.01f, duration));
            // Quadratic ease-out: at progress 0.5 the factor is 0.75, giving 0.35 + 0.75 × 2.25 ≈
            // 2.04.
            float eased = Mathf.Lerp(startRadius, endRadius, 1f - Mathf.Pow(1f - progress, 2f));
            transform.localScale = new Vector3(eased, eased, transform.localScale.z);
            Color current = color;
            current.a *= 1f - progress;
            if (material != null)
            {
                // Both colour property names are tried, so shaders using either name fade.
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", current);
                if (material.HasProperty("_Color")) material.SetColor("_Color", current);
            }
            if (progress >= 1f) Destroy(gameObject);
        }
    }
