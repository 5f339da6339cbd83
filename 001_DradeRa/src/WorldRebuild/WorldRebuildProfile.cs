/*
 * Holds the world layout numbers as an editable asset and derives world size and sample spacing
 * from them. OnValidate clamps tile count, tile size, terrain height and the deep-water collar
 * when values change in the editor. Heightmap and alphamap resolutions that are not 2^n+1 or a
 * power of two only draw a warning and are left unchanged.
 */
using UnityEngine;

namespace DradeRa.WorldRebuild
{
    /// <summary>Canonical dimensions and contracts for the 1152-unit authored world.</summary>
    [CreateAssetMenu(menuName = "DradeRa/World Rebuild Profile", fileName = "WorldRebuildProfile")]
    public sealed class WorldRebuildProfile : ScriptableObject
    {
        [Header("World Footprint")]
        [SerializeField, Min(1)] private int tilesPerAxis = 3;
        [SerializeField, Min(32f)] private float tileSize = 384f;
        [SerializeField] private int heightmapResolution = 1025;
        [SerializeField] private int alphamapResolution = 1024;
        [SerializeField, Min(32f)] private float terrainHeight = 256f;
        [SerializeField] private float terrainOriginY = -32f;

        [Header("Water Boundary")]
        [SerializeField] private float waterLevel = 10.25f;
        [SerializeField, Min(512f)] private float oceanSurfaceExtent = 2500f;
        [SerializeField, Min(32f)] private float outerDeepWaterCollar = 120f;
        [SerializeField] private float deepSeabedY = -20f;

        [Header("Haven Precinct")]
        [SerializeField] private Vector2 havenWorldCentre = new Vector2(-395f, -80f);
        [SerializeField] private Vector2 havenFootprint = new Vector2(85f, 70f);

        [Header("Generation")]
        [SerializeField] private int seed = 427031;
        [SerializeField] private string profileVersion = "world-rebuild-1152-v1";

        public int TilesPerAxis => tilesPerAxis;
        public float TileSize => tileSize;
        /// <summary>
        /// Defaults give 3 tiles of 384, so 1152 across.
        /// </summary>
        public float WorldSize => tilesPerAxis * tileSize;
        public int HeightmapResolution => heightmapResolution;
        public int AlphamapResolution => alphamapResolution;
        public float TerrainHeight => terrainHeight;
        public float TerrainOriginY => terrainOriginY;
        public float WaterLevel => waterLevel;
        public float OceanSurfaceExtent => oceanSurfaceExtent;
        public float OuterDeepWaterCollar => outerDeepWaterCollar;
        public float DeepSeabedY => deepSeabedY;
        public Vector2 HavenWorldCentre => havenWorldCentre;
        public Vector2 HavenFootprint => havenFootprint;
        public int Seed => seed;
        public string ProfileVersion => profileVersion;
        /// <summary>
        /// Heightmap samples sit on both tile edges, hence resolution minus one: 384 / 1024 = 0.375
        /// at the defaults.
        /// </summary>
        public float HeightSampleSpacing => tileSize / (heightmapResolution - 1);
        /// <summary>
        /// Alphamap spacing divides by the full resolution: 384 / 1024 = 0.375 at the defaults.
        /// </summary>
        public float AlphaSampleSpacing => tileSize / alphamapResolution;

        private void OnValidate()
        {
            tilesPerAxis = Mathf.Max(1, tilesPerAxis);
            tileSize = Mathf.Max(32f, tileSize);
            terrainHeight = Mathf.Max(32f, terrainHeight);
            // The collar is kept between 32 and 40 percent of the world width, 460.8 with the
            // defaults.
            outerDeepWaterCollar = Mathf.Clamp(outerDeepWaterCollar, 32f, WorldSize * 0.4f);
            if (!IsValidHeightmapResolution(heightmapResolution))
            {
                Debug.LogWarning($"World Rebuild heightmap resolution {heightmapResolution} is invalid. Use 2^n + 1, such as 513 or 1025.", this);
            }

            if (!Mathf.IsPowerOfTwo(alphamapResolution))
            {
                Debug.LogWarning($"World Rebuild alphamap resolution {alphamapResolution} should be a power of two.", this);
            }
        }

        /// <summary>
        /// 1025 passes because 1024 is a power of two; 1024 fails because 1023 is not; anything
        /// below 33 fails.
        /// </summary>
        private static bool IsValidHeightmapResolution(int value) => value >= 33 && Mathf.IsPowerOfTwo(value - 1);
    }
}
