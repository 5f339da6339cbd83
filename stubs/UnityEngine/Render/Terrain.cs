// Stand-in for the Unity engine: terrains, written from the game's calls. TerrainData really holds its height,
// hole, alphamap and tree data, and height queries are real bilinear samples of it. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        private TerrainData terrainData_;

        public bool drawHeightmap = true;
        public bool drawTreesAndFoliage = true;
        public bool drawInstanced;
        public float treeDistance = 5000f;
        public float treeBillboardDistance = 50f;
        public float detailObjectDistance = 80f;
        public float detailObjectDensity = 1f;
        public float heightmapPixelError = 5f;
        public float basemapDistance = 1000f;
        public Material materialTemplate;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
        public bool allowAutoConnect = true;
        public int groupingID;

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

        public static Terrain activeTerrain
        {
            get
            {
                Terrain[] terrains = activeTerrains;
                return terrains.Length > 0 ? terrains[0] : null;
            }
        }

        public Vector3 GetPosition() => transform.position;

        // Height of the ground under a world point, relative to the terrain's own height.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData_ == null) return 0f;
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData_.size;
            return terrainData_.GetInterpolatedHeight(Mathf.Clamp01(local.x / size.x), Mathf.Clamp01(local.z / size.z));
        }

        public void Flush() { }
        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom) { }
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
        public float wavingGrassStrength = 0.5f, wavingGrassAmount = 0.5f, wavingGrassSpeed = 0.5f;
        public Color wavingGrassTint = new Color(0.7f, 0.6f, 0.5f, 1f);
        public int baseMapResolution = 1024;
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
                heightmapResolution_ = Mathf.Clamp(value, 33, 4097);
                heights = new float[heightmapResolution_, heightmapResolution_];
                holes = NewHoles(heightmapResolution_ - 1);
            }
        }

        public Vector3 heightmapScale => new Vector3(size.x / (heightmapResolution_ - 1), size.y, size.z / (heightmapResolution_ - 1));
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

        public float GetHeight(int x, int y) =>
            heights[Mathf.Clamp(y, 0, heightmapResolution_ - 1), Mathf.Clamp(x, 0, heightmapResolution_ - 1)] * size.y;

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++)
                    heights[yBase + y, xBase + x] = Mathf.Clamp01(values[y, x]);
        }

        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] values) => SetHeights(xBase, yBase, values);
        public void SyncHeightmap() { }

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
        public float GetSteepness(float x, float y) => Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);

        // Holes: true where there is ground, false where a hole is cut.
        public bool[,] GetHoles(int xBase, int yBase, int width, int height)
        {
            var result = new bool[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = holes[yBase + y, xBase + x];
            return result;
        }

        public void SetHoles(int xBase, int yBase, bool[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++)
                    holes[yBase + y, xBase + x] = values[y, x];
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
        public int alphamapTextureCount => (alphamapLayers + 3) / 4;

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

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            for (int row = 0; row < map.GetLength(0); row++)
                for (int column = 0; column < map.GetLength(1); column++)
                    for (int l = 0; l < Mathf.Min(alphamapLayers, map.GetLength(2)); l++)
                        alphamaps[y + row, x + column, l] = map[row, column, l];
        }

        public TreeInstance[] treeInstances
        {
            get => (TreeInstance[])treeInstances_.Clone();
            set => treeInstances_ = value != null ? (TreeInstance[])value.Clone() : new TreeInstance[0];
        }

        public int treeInstanceCount => treeInstances_.Length;
        public TreeInstance GetTreeInstance(int index) => treeInstances_[index];
        public void SetTreeInstance(int index, TreeInstance instance) { treeInstances_[index] = instance; }
        public void RefreshPrototypes() { }

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            this.detailResolution = detailResolution;
            detailResolutionPerPatch = resolutionPerPatch;
        }
    }

    public sealed partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
        public Texture2D normalMapTexture;
        public Texture2D maskMapTexture;
        public Vector2 tileSize = new Vector2(15f, 15f);
        public Vector2 tileOffset;
        public Color specular;
        public float metallic;
        public float smoothness;
        public float normalScale = 1f;
        public Vector4 diffuseRemapMin = Vector4.zero;
        public Vector4 diffuseRemapMax = Vector4.one;
        public Vector4 maskMapRemapMin = Vector4.zero;
        public Vector4 maskMapRemapMax = Vector4.one;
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
        public float bendFactor;
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public partial class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled = true;
        public float size = 1f;
        public Vector3 localReferencePoint;
        public bool animateCrossFading;
        public int forcedLOD { get; private set; } = -1;
        public int lodCount => lods.Length;

        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) { lods = value != null ? (LOD[])value.Clone() : new LOD[0]; }
        public void ForceLOD(int index) { forcedLOD = index; }

        // The size is the largest extent of the renderers' world bounds, in this object's space.
        public void RecalculateBounds()
        {
            bool found = false;
            var total = new Bounds();
            foreach (LOD lod in lods)
            {
                if (lod.renderers == null) continue;
                foreach (Renderer renderer in lod.renderers)
                {
                    if (renderer == null) continue;
                    if (!found) { total = renderer.bounds; found = true; } else total.Encapsulate(renderer.bounds);
                }
            }
            if (!found) return;
            localReferencePoint = transform.InverseTransformPoint(total.center);
            size = Mathf.Max(total.size.x, Mathf.Max(total.size.y, total.size.z));
        }
    }
}
