using System.Collections.Generic;
using DradeRa.Water;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// The 25 m cell grid an ocean route is planned on: a cell is open when its centre lies over
    /// the ocean's footprint and no native terrain rises there above the sea surface. Wet caches
    /// each cell's answer; Costs and Targets belong to the search that walks the grid.
    /// </summary>
    internal sealed class OceanRouteGrid
    {
        public const float CellSize = 25f;
        // Checks along a step are this far apart, and land must lie this far below the surface.
        const float SampleSpacing = 5f, Draught = 0.5f;

        public Vector2 Origin;
        public int Width, Height;
        public LocalWaterSurface Ocean;
        public Collider Footprint;
        public (TerrainData data, Vector3 position, Vector3 size, bool[,] solid)[] NativeFields;
        public Dictionary<Vector2Int, bool> Wet;
        public Dictionary<Vector2Int, float> Costs;
        public HashSet<Vector2Int> Targets;

        public Vector2Int CellOf(Vector3 point) => new Vector2Int(
            Mathf.FloorToInt((point.x - Origin.x) / CellSize), Mathf.FloorToInt((point.z - Origin.y) / CellSize));

        public Vector3 CellCentre(Vector2Int cell) => new Vector3(
            Origin.x + (cell.x + 0.5f) * CellSize, Ocean.SurfaceY, Origin.y + (cell.y + 0.5f) * CellSize);

        public bool IsOpen(Vector2Int cell)
        {
            if (cell.x < 0 || cell.y < 0 || cell.x >= Width || cell.y >= Height) return false;
            if (!Wet.TryGetValue(cell, out bool wet)) Wet[cell] = wet = IsWater(CellCentre(cell));
            return wet;
        }

        /// <summary>
        /// A step is clear when every point along it, every 5 m and both ends included, is water.
        /// </summary>
        public bool HasClearance(Vector3 from, Vector3 to)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / SampleSpacing));
            for (int i = 0; i <= steps; i++)
                if (!IsWater(Vector3.Lerp(from, to, i / (float)steps))) return false;
            return true;
        }

        /// <summary>
        /// The search order: the cost so far plus the straight cell distance to the nearest
        /// target, so the search heads for the landing first.
        /// </summary>
        public float Priority(Vector2Int cell)
        {
            float nearest = float.PositiveInfinity;
            foreach (Vector2Int target in Targets) nearest = Mathf.Min(nearest, Vector2Int.Distance(cell, target));
            return (Costs.TryGetValue(cell, out float cost) ? cost : float.PositiveInfinity) + nearest;
        }

        bool IsWater(Vector3 point)
        {
            if (!Ocean || !Footprint) return false;
            Bounds area = Footprint.bounds;
            if (point.x < area.min.x || point.x > area.max.x || point.z < area.min.z || point.z > area.max.z) return false;
            float surface = Ocean.SurfaceY;
            foreach (var field in NativeFields)
            {
                float u = (point.x - field.position.x) / field.size.x, v = (point.z - field.position.z) / field.size.z;
                if (u < 0f || v < 0f || u > 1f || v > 1f) continue;
                // A hole in the terrain leaves the water open there.
                int hx = Mathf.Min(field.solid.GetLength(1) - 1, Mathf.FloorToInt(u * field.solid.GetLength(1)));
                int hz = Mathf.Min(field.solid.GetLength(0) - 1, Mathf.FloorToInt(v * field.solid.GetLength(0)));
                if (field.solid.Length > 0 && !field.solid[hz, hx]) continue;
                if (field.position.y + field.data.GetInterpolatedHeight(u, v) > surface - Draught) return false;
            }
            return true;
        }
    }
}
