/*
 * Asset holding river reshaping settings: an applied flag and protected ground points hidden from
 * the inspector, plus bend, channel depth and bank blend values limited to slider ranges.
 */
using UnityEngine;

namespace DradeRa.Environments
{
    [CreateAssetMenu(menuName = "DradeRa/Environment/River Renewal")]
    public sealed class RiverRenewalProfile : ScriptableObject
    {
        [HideInInspector] public bool applied;
        [HideInInspector] public Vector2[] protectedGround;
        [Range(0f, 18f)] public float bendAmplitude = 11f;
        [Range(1.4f, 3f)] public float shallowChannelDepth = 1.9f;
        [Range(2f, 4f)] public float deepChannelDepth = 2.8f;
        [Range(20f, 80f)] public float bankBlendDistance = 55f;
    }
}
