/*
 * Records, for each tree renderer, its original materials, its snowy materials and a snow amount,
 * and pushes per-renderer shader values through MaterialPropertyBlocks. Whenever it is enabled or
 * reconfigured, it writes each renderer's snow amount, base height and height from its world
 * bounds. RestoreOriginalMaterials puts the original shared materials back and removes the blocks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Snow
{
    [Serializable]
    public sealed class TreeSnowBinding
    {
        [SerializeField] private Renderer targetRenderer;
        [SerializeField] private Material[] originalMaterials;
        [SerializeField] private Material[] snowMaterials;
        [SerializeField, Range(0f, 1f)] private float snowAmount;
        [SerializeField] private string treeRootPath;

        public Renderer TargetRenderer => targetRenderer;
        public Material[] OriginalMaterials => originalMaterials;
        public Material[] SnowMaterials => snowMaterials;
        public float SnowAmount => snowAmount;
        public string TreeRootPath => treeRootPath;

        /// <summary>
        /// Stores the given array references as they are.
        /// </summary>
        public TreeSnowBinding(
            Renderer renderer,
            Material[] originals,
            Material[] snowy,
            float amount,
            string rootPath)
        {
            targetRenderer = renderer;
            originalMaterials = originals;
            snowMaterials = snowy;
            snowAmount = amount;
            treeRootPath = rootPath;
        }
    }

    public sealed class TreeSnowRegistry : MonoBehaviour
    {
        [SerializeField] private string sourcePack = "Idyllic Fantasy Nature";
        [SerializeField] private float snowLine = 20.5f;
        [SerializeField] private List<TreeSnowBinding> bindings = new List<TreeSnowBinding>();

        public string SourcePack => sourcePack;
        public float SnowLine => snowLine;
        public IReadOnlyList<TreeSnowBinding> Bindings => bindings;

        public void Configure(float value, List<TreeSnowBinding> values)
        {
            snowLine = value;
            // A null list becomes empty, so the loops below never see null.
            bindings = values ?? new List<TreeSnowBinding>();
            ApplyPropertyBlocks();
        }

        private void OnEnable()
        {
            ApplyPropertyBlocks();
        }

        public void ApplyPropertyBlocks()
        {
            // One block is reused for every renderer. It is first filled from the renderer's
            // existing block, so values set elsewhere survive, and it is cleared after each
            // renderer so none leak to the next.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (TreeSnowBinding binding in bindings)
            {
                Renderer renderer = binding?.TargetRenderer;
                if (renderer == null) continue;
                renderer.GetPropertyBlock(block);
                block.SetFloat("_SnowAmount", binding.SnowAmount);
                // Renderer bounds are world-space, so these values describe the tree's vertical
                // extent in the world. Height is floored at 0.1 so a flat renderer never gives
                // zero.
                block.SetFloat("_TreeMinY", renderer.bounds.min.y);
                block.SetFloat("_TreeHeight", Mathf.Max(0.1f, renderer.bounds.size.y));
                renderer.SetPropertyBlock(block);
                block.Clear();
            }
        }

        public void RestoreOriginalMaterials()
        {
            foreach (TreeSnowBinding binding in bindings)
            {
                if (binding?.TargetRenderer == null || binding.OriginalMaterials == null) continue;
                // Assigns shared materials and then drops the property block, removing the
                // per-renderer snow values as well.
                binding.TargetRenderer.sharedMaterials = binding.OriginalMaterials;
                binding.TargetRenderer.SetPropertyBlock(null);
            }
        }
    }
}
