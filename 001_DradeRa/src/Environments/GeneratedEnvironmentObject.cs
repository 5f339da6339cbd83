using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>
    /// Provenance marker left on an object that an environment generator placed: which generator
    /// version made it, from which source asset, in which placement role and story cluster.
    /// Reviews find generated content by these strings, compared exactly.
    /// </summary>
    public sealed class GeneratedEnvironmentObject : MonoBehaviour
    {
        public string generatorVersion;
        public string sourceAssetPath;
        public string placementRole;
        public string storyClusterId;
    }
}
