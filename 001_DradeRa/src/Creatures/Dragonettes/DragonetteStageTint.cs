using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Non-authoritative, instance-local material tint assigned by a container.</summary>
    public sealed class DragonetteStageTint : MonoBehaviour
    {
        [SerializeField] private Color tint = Color.white;
        public Color Tint => tint;

        public void Configure(Color newTint)
        {
            tint = newTint;
            Apply();
        }
        private void Awake() => Apply();
        private void OnEnable() => Apply();
        private void Apply()
        {
            // One temporary stage instance owns its renderers; do not rewrite a
            // shared child prefab or its external material assets.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Property blocks tint this renderer only, leaving shared materials untouched.
                // Reading the block first keeps other properties already set on it.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                // Both names are set so shaders using either colour property pick up the tint.
                block.SetColor("_BaseColor", tint);
                block.SetColor("_Color", tint);
                renderer.SetPropertyBlock(block);
            }
        }
    }
}
