/*
 * Carries generation metadata for a generated stage as serialized fields exposed read-only. The
 * runtime verifier fails unless exactly one such marker exists with SourceGameplayPreserved set to
 * true.
 */
using UnityEngine;

namespace DradeRa.WorldRebuild
{
    /// <summary>Declares the provenance of a generated standalone world/stage.</summary>
    [DisallowMultipleComponent]
    public sealed class WorldRebuildStageMarker : MonoBehaviour
    {
        [SerializeField] private string generatorVersion = string.Empty;
        [SerializeField] private string sourceScenePath = string.Empty;
        [SerializeField] private WorldRebuildProfile profile;
        [SerializeField] private bool sourceGameplayPreserved;

        public string GeneratorVersion => generatorVersion;
        public string SourceScenePath => sourceScenePath;
        public WorldRebuildProfile Profile => profile;
        public bool SourceGameplayPreserved => sourceGameplayPreserved;
    }
}
