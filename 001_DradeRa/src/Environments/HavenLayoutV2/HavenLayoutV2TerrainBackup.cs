/*
 * Asset holding saved terrain data: an asset path, a heightmap resolution, alphamap dimensions and
 * layer count, layer asset paths, two origin-and-size rectangles, flat height and alpha float
 * arrays, and two baseline hash strings. It only stores and exposes these values. Nothing here
 * fills them, checks that array lengths match the rectangle sizes, or computes the hashes.
 */
using UnityEngine;

namespace DradeRa.Environments.HavenLayoutV2
{
    public sealed class HavenLayoutV2TerrainBackup : ScriptableObject
    {
        /// <summary>
        /// The string fields have no initializer, so on a fresh asset they are null rather than
        /// empty. Callers must handle null.
        /// </summary>
        [SerializeField] private string backupVersion;
        [SerializeField] private string terrainAssetPath;
        [SerializeField] private int heightmapResolution;
        [SerializeField] private int alphamapWidth;
        [SerializeField] private int alphamapHeight;
        [SerializeField] private int alphamapLayers;
        /// <summary>
        /// Unlike the strings, the arrays default to empty, so an unfilled backup yields
        /// zero-length arrays.
        /// </summary>
        [SerializeField] private string[] terrainLayerPaths = System.Array.Empty<string>();
        [SerializeField] private int heightX;
        [SerializeField] private int heightZ;
        [SerializeField] private int heightWidth;
        [SerializeField] private int heightHeight;
        [SerializeField] private int alphaX;
        [SerializeField] private int alphaZ;
        [SerializeField] private int alphaWidth;
        [SerializeField] private int alphaHeight;
        /// <summary>
        /// The value arrays are not exposed by any property here, so only serialization reaches
        /// them.
        /// </summary>
        [SerializeField] private float[] heightValues = System.Array.Empty<float>();
        [SerializeField] private float[] alphaValues = System.Array.Empty<float>();
        [SerializeField] private string baselineHeightHash;
        [SerializeField] private string baselineAlphaHash;

        public string BackupVersion => backupVersion;
        public string TerrainAssetPath => terrainAssetPath;
        public int HeightmapResolution => heightmapResolution;
        public int AlphamapWidth => alphamapWidth;
        public int AlphamapHeight => alphamapHeight;
        public int AlphamapLayers => alphamapLayers;
        public int HeightX => heightX;
        public int HeightZ => heightZ;
        public int HeightWidth => heightWidth;
        public int HeightHeight => heightHeight;
        public int AlphaX => alphaX;
        public int AlphaZ => alphaZ;
        public int AlphaWidth => alphaWidth;
        public int AlphaHeight => alphaHeight;
        public string[] TerrainLayerPaths => terrainLayerPaths;
        public string BaselineHeightHash => baselineHeightHash;
        public string BaselineAlphaHash => baselineAlphaHash;
    }
}
