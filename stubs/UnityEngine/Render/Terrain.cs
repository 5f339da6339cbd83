// Stand-in for the Unity engine: terrains, written from the game's calls. TerrainData really holds its height,
// hole, alphamap and tree data, and height queries are real bilinear samples of it. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        private TerrainData terrainData_;

        public bool drawHeightmap = true;
        public float heightmapPixelError = 5f;

        public TerrainData terrainData
        {
            get => terrainData_;
            set => terrainData_ = value;
        }

        // The enabled terrains of active objects; the first is the active one.
        public static Terrain[] activeTerrains
        {
            get
            {
                var list = new List<Terrain>();
                foreach (Terrain terrain in Object.FindObjectsByType<Terrain>(FindObjectsSortMode.None))
                {
                    if (terrain != null && terrain.isActiveAndEnabled) list.Add(terrain);
                }
                return list.ToArray();
            }
        }

        // Height of the ground under a world point, relative to the terrain's own height.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData_ == null) return 0f;
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData_.size;
            return terrainData_.GetInterpolatedHeight(Mathf.Clamp01(local.x / size.x), Mathf.Clamp01(local.z / size.z));
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which pushes pending terrain changes out at once.
        /// </summary>
        public void Flush() { }
    }

    public sealed partial class TerrainData : Object
    {
        private int heightmapResolution_ = 33;
        private float[,] heights = new float[33, 33];
        private bool[,] holes = NewHoles(32);
        private int alphamapResolution_ = 16;
        private float[,,] alphamaps = new float[16, 16, 0];
        private TerrainLayer[] terrainLayers_ = new TerrainLayer[0];
        private TreeInstance[] treeInstances_ = new TreeInstance[0];

        public Vector3 size = new Vector3(1000f, 600f, 1000f);
        public TreePrototype[] treePrototypes = new TreePrototype[0];
        public int detailResolution { get; private set; } = 1024;
        public int detailResolutionPerPatch { get; private set; } = 8;

        private static bool[,] NewHoles(int resolution)
        {
            var surface = new bool[resolution, resolution];
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                    surface[y, x] = true;
            return surface;
        }

        // Keeps the size, as a resolution change does; heights start flat.
        public int heightmapResolution
        {
            get => heightmapResolution_;
            set
            {
                // Only clamped here; Unity also snaps the value to one of 33, 65, 129, 257, 513,
                // 1025, 2049 or 4097, so a value such as 100 stays 100 in this stub.
                heightmapResolution_ = Mathf.Clamp(value, 33, 4097);
                heights = new float[heightmapResolution_, heightmapResolution_];
                holes = NewHoles(heightmapResolution_ - 1);
            }
        }

        public int holesResolution => heightmapResolution_ - 1;

        // The local box around the heightmap: the full width and depth, from the lowest to the highest sample.
        public Bounds bounds
        {
            get
            {
                float low = float.MaxValue, high = float.MinValue;
                foreach (float h in heights) { low = Mathf.Min(low, h); high = Mathf.Max(high, h); }
                var min = new Vector3(0f, low * size.y, 0f);
                var max = new Vector3(size.x, high * size.y, size.z);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = heights[yBase + y, xBase + x];
            return result;
        }

        // x and y are 0..1 across the terrain; heights between samples are blended bilinearly.
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (heightmapResolution_ - 1), fy = Mathf.Clamp01(y) * (heightmapResolution_ - 1);
            int x0 = Mathf.Min(Mathf.FloorToInt(fx), heightmapResolution_ - 2), y0 = Mathf.Min(Mathf.FloorToInt(fy), heightmapResolution_ - 2);
            float tx = fx - x0, ty = fy - y0;
            float bottom = Mathf.Lerp(heights[y0, x0], heights[y0, x0 + 1], tx);
            float top = Mathf.Lerp(heights[y0 + 1, x0], heights[y0 + 1, x0 + 1], tx);
            return Mathf.Lerp(bottom, top, ty) * size.y;
        }

        // The surface normal from the height slope one sample either side.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float stepX = 1f / (heightmapResolution_ - 1), stepY = stepX;
            float dx = (GetInterpolatedHeight(x + stepX, y) - GetInterpolatedHeight(x - stepX, y)) / (2f * stepX * size.x);
            float dz = (GetInterpolatedHeight(x, y + stepY) - GetInterpolatedHeight(x, y - stepY)) / (2f * stepY * size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // Slope in degrees at a 0..1 point.

        // Holes: true where there is ground, false where a hole is cut.
        public bool[,] GetHoles(int xBase, int yBase, int width, int height)
        {
            var result = new bool[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = holes[yBase + y, xBase + x];
            return result;
        }

        public bool IsHole(int x, int y) => !holes[Mathf.Clamp(y, 0, holesResolution - 1), Mathf.Clamp(x, 0, holesResolution - 1)];

        public int alphamapResolution
        {
            get => alphamapResolution_;
            set
            {
                alphamapResolution_ = Mathf.Clamp(value, 16, 2048);
                alphamaps = new float[alphamapResolution_, alphamapResolution_, alphamapLayers];
            }
        }

        public int alphamapWidth => alphamapResolution_;
        public int alphamapHeight => alphamapResolution_;
        public int alphamapLayers => alphamaps.GetLength(2);

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])terrainLayers_.Clone();
            set
            {
                terrainLayers_ = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                var resized = new float[alphamapResolution_, alphamapResolution_, terrainLayers_.Length];
                int keep = Mathf.Min(alphamapLayers, terrainLayers_.Length);
                for (int y = 0; y < alphamapResolution_; y++)
                    for (int x = 0; x < alphamapResolution_; x++)
                    {
                        for (int l = 0; l < keep; l++) resized[y, x, l] = alphamaps[y, x, l];
                        if (alphamapLayers == 0 && terrainLayers_.Length > 0) resized[y, x, 0] = 1f;
                    }
                alphamaps = resized;
            }
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var result = new float[height, width, alphamapLayers];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                    for (int l = 0; l < alphamapLayers; l++)
                        result[row, column, l] = alphamaps[y + row, x + column, l];
            return result;
        }

        public TreeInstance[] treeInstances
        {
            get => (TreeInstance[])treeInstances_.Clone();
            set => treeInstances_ = value != null ? (TreeInstance[])value.Clone() : new TreeInstance[0];
        }

        public int treeInstanceCount => treeInstances_.Length;

    }

    public sealed partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
        public Vector4 diffuseRemapMin = Vector4.zero;
        public Vector4 diffuseRemapMax = Vector4.one;
    }

    public partial struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public Color32 color;
        public Color32 lightmapColor;
        public int prototypeIndex;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab;
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        private int forcedLOD = -1;

        public bool enabled = true;
        public float size = 1f;

        /// <summary>
        /// Only stores the index; unlike Unity, no LOD's renderers are switched on or off and the
        /// value is never read here.
        /// </summary>
        public void ForceLOD(int index) { forcedLOD = index; }
    }
}
