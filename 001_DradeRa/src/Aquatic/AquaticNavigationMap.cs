/*
 * Stores a rectangular grid of cells, each with a ground height and a bitmask of which movers may
 * use it, and answers navigation queries over that grid. Index and Point convert between world
 * positions and row-major cell indices, CanUse and Segment test cells and straight lines, and
 * Nearest snaps positions to usable cells. Regions labels connected areas per mask and
 * DolphinPenalty marks water near its edges; both are built lazily and cached until
 * InvalidateNavigationCaches runs. FindPath combines these: it rejects unreachable goals by
 * region, runs A* with the penalties as extra cost, then shortens the cell chain into straight
 * legs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Aquatic
{
    [CreateAssetMenu(menuName = "DradeRa/Aquatic/Navigation Map")]
    public sealed class AquaticNavigationMap : ScriptableObject
    {
        /// <summary>
        /// Bit flags for access; a cell may carry several, and a query mask matches a cell when
        /// they share any bit, so TurtleWater | TurtleBeach accepts either kind.
        /// </summary>
        public const byte TurtleWater = 1, DolphinWater = 2, TurtleBeach = 4;
        public Vector2 origin;
        [Min(1f)] public float cellSize = 3f;
        public int width, height;
        /// <summary>
        /// ground and access are indexed y * width + x and are expected to hold width * height
        /// entries; Count is taken from access alone.
        /// </summary>
        public float[] ground;
        public byte[] access;
        public Habitat[] habitats;
        public float waterLevel = 10.25f;
        public Vector3 beachRest;
        /// <summary>
        /// 0 while access is unassigned, which makes every CanUse call return false.
        /// </summary>
        public int Count => access?.Length ?? 0;
        private float[] dolphinPenalties;
        void OnEnable() => InvalidateNavigationCaches();
        void OnValidate() => InvalidateNavigationCaches();
        /// <summary>
        /// Must be called after ground, access or the grid size change at runtime, because the
        /// region labels and penalties derived from them are otherwise reused unchanged.
        /// </summary>
        public void InvalidateNavigationCaches() { regions.Clear(); dolphinPenalties = null; }
        /// <summary>
        /// Flood-fills the cells usable under mask with a breadth-first search over eight
        /// neighbours, giving each connected area a label from 1 upward; 0 marks cells no region
        /// covers. A diagonal step counts only when both orthogonal cells beside it are usable, so
        /// regions never join through a corner.
        /// </summary>
        private int[] Regions(byte mask)
        {
            if (regions.TryGetValue(mask, out var result)) return result;
            result = new int[Count];
            int next = 0;
            Queue<int> pending = new Queue<int>();
            for (int start = 0; start < Count; start++)
            {
                if (result[start] != 0 || !CanUse(start, mask)) continue;
                result[start] = ++next; pending.Enqueue(start);
                while (pending.Count > 0)
                {
                    int node = pending.Dequeue(); int x = node % width, y = node / width;
                    for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0 || x + ox < 0 || y + oy < 0 || x + ox >= width || y + oy >= height) continue;
                        int other = (y + oy) * width + x + ox;
                        if (result[other] != 0 || !CanUse(other, mask) || ox != 0 && oy != 0 && (!CanUse(y * width + x + ox, mask) || !CanUse((y + oy) * width + x, mask))) continue;
                        // Moving onto a cell with bit 4 set fails if its ground differs from the
                        // current cell by more than half a cell. With cellSize 3 the limit is 1.5.
                        // Cells join a region when a step is allowed in either direction.
                        if ((access[other] & access[node] & 4) != 0 && Mathf.Abs(ground[other] - ground[node]) > cellSize * .5f) continue;
                        result[other] = next; pending.Enqueue(other);
                    }
                }
            }
            // Cached per mask, so each distinct mask builds its own array.
            regions[mask] = result; return result;
        }
        public int Index(Vector3 p)
        {
            // Rounds to the nearest cell point, so with origin (0,0) and cellSize 3 an x of 4.4
            // gives column 1 and 4.6 gives column 2; origin.y is matched against world z.
            int x = Mathf.RoundToInt((p.x - origin.x) / cellSize), y = Mathf.RoundToInt((p.z - origin.y) / cellSize);
            return x < 0 || y < 0 || x >= width || y >= height ? -1 : y * width + x;
        }
        /// <summary>
        /// Uses the cell's ground height as y, so returned points sit on the terrain.
        /// </summary>
        public Vector3 Point(int i) => new Vector3(origin.x + i % width * cellSize, ground[i], origin.y + i / width * cellSize);
        public bool CanUse(int i, byte mask) => i >= 0 && i < Count && (access[i] & mask) != 0;
        public bool Clear(Vector3 p, byte mask) => CanUse(Index(p), mask);
        public float Floor(Vector3 p)
        {
            // Treats the cell points as corners and blends the four around p bilinearly; an fx of
            // 1.25 mixes columns 1 and 2 a quarter of the way. Positions on or past the last row
            // or column have no full square and return positive infinity.
            float fx = (p.x - origin.x) / cellSize, fz = (p.z - origin.y) / cellSize;
            int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fz);
            if (x < 0 || y < 0 || x + 1 >= width || y + 1 >= height) return float.PositiveInfinity;
            int i = y * width + x;
            return Mathf.Lerp(Mathf.Lerp(ground[i], ground[i + 1], fx - x), Mathf.Lerp(ground[i + width], ground[i + width + 1], fx - x), fz - y);
        }
        public bool Segment(Vector3 a, Vector3 b, byte mask)
        {
            // Samples every 0.3 cells of horizontal distance, so 9 units at cellSize 3 gives 10
            // steps and 11 sampled points; height differences are not checked here.
            int samples = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) / (cellSize * .3f)));
            int previous = -1;
            for (int i = 0; i <= samples; i++)
            {
                int cell = Index(Vector3.Lerp(a, b, (float)i / samples));
                if (!CanUse(cell, mask)) return false;
                // When consecutive samples change both row and column, both corner cells must also
                // be usable, matching the no-corner-cutting rule of Regions and FindPath.
                if (previous >= 0 && previous % width != cell % width && previous / width != cell / width && (!CanUse(previous / width * width + cell % width, mask) || !CanUse(cell / width * width + previous % width, mask))) return false;
                previous = cell;
            }
            return true;
        }
        public int Nearest(Vector3 p, byte mask, float maximum = 30f)
        {
            int x = Mathf.RoundToInt((p.x - origin.x) / cellSize), y = Mathf.RoundToInt((p.z - origin.y) / cellSize);
            // Scans a square of ceil(maximum / cellSize) cells each way, 10 with the defaults, but
            // accepts only cells whose squared horizontal distance is under maximum squared;
            // returns -1 if none qualifies, and ties keep the first cell in row order.
            int radius = Mathf.CeilToInt(maximum / cellSize); int best = -1; float bestDistance = maximum * maximum;
            for (int cy = Mathf.Max(0, y - radius); cy <= Mathf.Min(height - 1, y + radius); cy++)
                for (int cx = Mathf.Max(0, x - radius); cx <= Mathf.Min(width - 1, x + radius); cx++)
                {
                    int i = cy * width + cx; if (!CanUse(i, mask)) continue;
                    Vector3 point = Point(i); float distance = (point.x - p.x) * (point.x - p.x) + (point.z - p.z) * (point.z - p.z);
                    if (distance < bestDistance) { bestDistance = distance; best = i; }
                }
            return best;
        }
        private float DolphinPenalty(int node)
        {
            // Built once for all cells: a dolphin cell gets 16 if any of its eight neighbours is
            // non-dolphin or off the grid, 4 if the nearest such cell is two steps away, otherwise
            // 0. Other cells stay 0.
            if (dolphinPenalties == null)
            {
                dolphinPenalties = new float[Count];
                for (int i = 0; i < Count; i++)
                {
                    if (!CanUse(i, DolphinWater)) continue;
                    int x = i % width, y = i / width;
                    for (int oy = -2; oy <= 2; oy++) for (int ox = -2; ox <= 2; ox++)
                    {
                        if (x + ox >= 0 && y + oy >= 0 && x + ox < width && y + oy < height && CanUse((y + oy) * width + x + ox, DolphinWater)) continue;
                        dolphinPenalties[i] = Mathf.Max(dolphinPenalties[i], Mathf.Max(Mathf.Abs(ox), Mathf.Abs(oy)) <= 1 ? 16f : 4f);
                    }
                }
            }
            return dolphinPenalties[node];
        }
        public int NearestDolphinDestination(Vector3 p, float maximum = 15f, System.Func<Vector3, bool> validArrival = null, Vector3? connectedTo = null)
        {
            int x = Mathf.RoundToInt((p.x - origin.x) / cellSize), y = Mathf.RoundToInt((p.z - origin.y) / cellSize);
            int radius = Mathf.CeilToInt(maximum / cellSize), best = -1; float bestDistance = maximum * maximum;
            // With connectedTo set, candidates are limited to the region of the dolphin cell
            // nearest it within 25 units, and finding no such cell gives -1; without it component
            // stays 0, which no region label uses, so every region is allowed.
            int connection = connectedTo == null ? -1 : Nearest(connectedTo.Value, DolphinWater, 25f), component = connection < 0 ? 0 : Regions(DolphinWater)[connection]; if (connectedTo != null && connection < 0) return -1;
            for (int cy = Mathf.Max(0, y - radius); cy <= Mathf.Min(height - 1, y + radius); cy++)
                for (int cx = Mathf.Max(0, x - radius); cx <= Mathf.Min(width - 1, x + radius); cx++)
                {
                    int i = cy * width + cx;
                    // Penalty 16 marks cells directly beside the edge of the water, and those are
                    // never chosen.
                    if (!CanUse(i, DolphinWater) || DolphinPenalty(i) > 4f) continue;
                    if (component != 0 && Regions(DolphinWater)[i] != component) continue;
                    Vector3 point = Point(i);
                    float distance = (point.x - p.x) * (point.x - p.x) + (point.z - p.z) * (point.z - p.z);
                    // validArrival runs only for cells closer than the current best, so it is
                    // skipped for most candidates.
                    if (distance >= bestDistance || validArrival != null && !validArrival(point)) continue;
                    bestDistance = distance; best = i;
                }
            return best;
        }
        private bool PathSegment(Vector3 from, Vector3 to, byte mask)
        {
            // A dolphin leg must also stay in open water: samples about one cell apart in 3D
            // distance must have zero penalty, meaning no non-dolphin cell within two cells.
            if (!Segment(from, to, mask)) return false;
            if (mask != DolphinWater) return true;
            int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / cellSize));
            for (int i = 0; i <= samples; i++) if (DolphinPenalty(Index(Vector3.Lerp(from, to, (float)i / samples))) > 0f) return false;
            return true;
        }
        public bool FindPath(Vector3 start, int destination, byte mask, List<Vector3> result)
        {
            // The start position is snapped to a usable cell within 12 units, and the search runs
            // from that cell.
            result.Clear(); int first = Nearest(start, mask, 12f);
            if (first < 0 || !CanUse(destination, mask)) return false;
            int[] component = Regions(mask);
            // Different region labels mean no connection, so the search is skipped.
            if (component[first] != component[destination]) return false;
            Vector3 destinationPoint = Point(destination);
            if (first == destination || PathSegment(start, destinationPoint, mask)) { result.Add(destinationPoint); return true; }
            // A* with lazy deletion: a cell may be pushed several times, and stale entries are
            // dropped when popped because closed already holds them.
            var open = new MinHeap(); var cost = new Dictionary<int, float> { [first] = 0 }; var parent = new Dictionary<int, int>(); var closed = new HashSet<int>();
            open.Push(first, 0f);
            // Gives up and reports failure after Count pops.
            for (int iteration = 0; open.Count > 0 && iteration++ < Count; )
            {
                int node = open.Pop(); if (!closed.Add(node)) continue;
                if (node == destination)
                {
                    List<Vector3> reversed = new List<Vector3>();
                    // Walks parents back to first; first's own point is left out, since the path
                    // begins at start.
                    while (node != first) { reversed.Add(Point(node)); node = parent[node]; }
                    reversed.Reverse(); int start2 = 0; Vector3 from = start;
                    while (start2 < reversed.Count)
                    {
                        // Greedy shortening: from the current position, jump to the furthest later
                        // waypoint that PathSegment can still reach, then continue from there; the
                        // last point added is always the destination.
                        int next = start2;
                        while (next + 1 < reversed.Count && PathSegment(from, reversed[next + 1], mask)) next++;
                        result.Add(reversed[next]); from = reversed[next]; start2 = next + 1;
                    }
                    return result.Count > 0;
                }
                int x = node % width, y = node / width;
                for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                {
                    if (ox == 0 && oy == 0 || x + ox < 0 || y + oy < 0 || x + ox >= width || y + oy >= height) continue;
                    int other = (y + oy) * width + x + ox;
                    if (!CanUse(other, mask) || closed.Contains(other) || ox != 0 && oy != 0 && (!CanUse(y * width + x + ox, mask) || !CanUse((y + oy) * width + x, mask))) continue;
                    // A step onto a cell with bit 4 is refused when the height change exceeds half
                    // a cell; only the target cell's bit is tested here.
                    if ((access[other] & 4) != 0 && Mathf.Abs(ground[other] - ground[node]) > cellSize * .5f) continue;
                    // Orthogonal steps cost 1 and diagonal ones about 1.414; for dolphins the cost
                    // is multiplied by 1 + penalty, so a diagonal onto a cell beside the shore
                    // costs 1.414 × 17 ≈ 24.
                    float step = (ox == 0 || oy == 0 ? 1f : 1.414214f) * (mask == DolphinWater ? 1f + DolphinPenalty(other) : 1f), candidate = cost[node] + step;
                    if (cost.TryGetValue(other, out float current) && current <= candidate) continue;
                    cost[other] = candidate; parent[other] = node;
                    // The heuristic is straight-line distance in cell units, never more than the
                    // remaining cost, since every step costs at least its length.
                    float remaining = Vector2.Distance(new Vector2(x + ox, y + oy), new Vector2(destination % width, destination / width));
                    open.Push(other, candidate + remaining);
                }
            }
            return false;
        }
        /// <summary>
        /// Binary min-heap of (node, cost) kept in a list, with the children of i at 2i+1 and 2i+2;
        /// Pop must only be called while Count is above 0.
        /// </summary>
        private sealed class MinHeap
        {
            private readonly List<(int node, float cost)> entries = new List<(int, float)>();
            public int Count => entries.Count;
            public void Push(int node, float cost)
            {
                entries.Add((default, default)); int child = entries.Count - 1;
                // Sifts up by moving parents down into the hole and writing the new entry once; an
                // equal cost stops the climb.
                while (child > 0) { int parent = (child - 1) / 2; if (entries[parent].cost <= cost) break; entries[child] = entries[parent]; child = parent; }
                entries[child] = (node, cost);
            }
            public int Pop()
            {
                // The last entry fills the root hole and sinks toward its cheaper child until no
                // child is cheaper.
                int result = entries[0].node; var last = entries[entries.Count - 1]; entries.RemoveAt(entries.Count - 1); if (entries.Count == 0) return result;
                int parent = 0; while (parent * 2 + 1 < entries.Count) { int child = parent * 2 + 1; if (child + 1 < entries.Count && entries[child + 1].cost < entries[child].cost) child++; if (entries[child].cost >= last.cost) break; entries[parent] = entries[child]; parent = child; }
                entries[parent] = last; return result;
            }
        }
        /// <summary>
        /// Serializable so Unity can store the habitat array inside the asset and show it in the
        /// inspector.
        /// </summary>
        [System.Serializable] public struct Habitat { public string name; public Vector3 centre; public float radius; public bool feeding; public byte speciesMask; }
        /// <summary>
        /// Region labels per mask, filled by Regions and cleared by InvalidateNavigationCaches.
        /// </summary>
        private readonly Dictionary<byte, int[]> regions = new Dictionary<byte, int[]>();
    }
}
