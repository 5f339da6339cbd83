using UnityEngine;

namespace DradeRa.WorldRebuild
{
    /// <summary>Marks a mission anchor placed in the rebuilt world; the verifier counts them.</summary>
    public sealed class WorldRebuildMissionAnchor : MonoBehaviour
    {
    }
}
