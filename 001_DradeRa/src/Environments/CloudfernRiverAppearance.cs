/*
 * Whenever enabled, in edit mode or play mode, sets the _OceanJoin shader float to 1 on this
 * object's mesh renderer through a property block.
 */
using UnityEngine;

namespace DradeRa.Environments
{
    [RequireComponent(typeof(MeshRenderer)), ExecuteAlways]
    public sealed class CloudfernRiverAppearance : MonoBehaviour
    {
        private static readonly int OceanJoin = Shader.PropertyToID("_OceanJoin");

        private void OnEnable()
        {
            var renderer = GetComponent<MeshRenderer>(); var block = new MaterialPropertyBlock();
            // The existing block is read first, so other per-renderer overrides stay in place.
            renderer.GetPropertyBlock(block); block.SetFloat(OceanJoin, 1f); renderer.SetPropertyBlock(block);
        }
    }
}
