using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// A soft shadow kept on the ground under a character. Alpha 0 hides it; callers save and
    /// restore the authored alpha while the character is carried.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DragonGroundShadow : MonoBehaviour
    {
        [Range(0f, 1f)] public float alpha = 0.45f;
        [SerializeField] private Renderer shadowRenderer;
        [SerializeField, Min(0.1f)] private float probeDistance = 20f;

        private void LateUpdate()
        {
            if (shadowRenderer == null) return;
            bool grounded = Physics.Raycast(transform.position + Vector3.up * 0.05f, Vector3.down, out RaycastHit hit,
                probeDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            shadowRenderer.enabled = grounded && alpha > 0f;
            if (!grounded) return;
            shadowRenderer.transform.position = hit.point + hit.normal * 0.02f;
            Color color = shadowRenderer.material.color;
            color.a = alpha;
            shadowRenderer.material.color = color;
        }
    }
}
