/*
 * Asset holding a flower prefab and two point sets, eight island points (three guide points, then
 * five patch points) and five home points, with averaged discovery and planting positions. IsValid
 * checks the counts and spacing that Mean relies on.
 */
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class HavenWindFlowerSites : ScriptableObject
    {
        public const int GuideCount = 3, PatchCount = 5;
        [SerializeField] private GameObject flower;
        [SerializeField] private Vector3[] islandPoints, homePoints;
        public GameObject Flower => flower;
        public int IslandCount => GuideCount + PatchCount;
        public Vector3 IslandPoint(int index) => islandPoints[index];
        public Vector3 HomePoint(int index) => homePoints[index];
        public Vector3 DiscoveryPoint => Mean(islandPoints, GuideCount);
        public Vector3 PlantingPoint => Mean(homePoints, 0);
        public bool IsValid => flower && Valid(islandPoints, IslandCount) && Valid(homePoints, PatchCount);
        private static bool Valid(Vector3[] points, int count)
        {
            if (points == null || points.Length != count) return false;
            for (int i = 0; i < count; i++)
            {
                // The squared magnitude also overflows to infinity for very large coordinates, so
                // those fail along with NaN and infinite ones.
                if (!float.IsFinite(points[i].sqrMagnitude)) return false;
                for (int j = 0; j < i; j++) if (Vector3.Distance(points[i], points[j]) < 0.4f) return false;
            }
            return true;
        }
        private static Vector3 Mean(Vector3[] points, int start)
        {
            var sum = Vector3.zero;
            // Sums from start to the array's end. With eight island points and start 3, indices 3
            // to 7 are summed and divided by 5.
            for (int i = start; i < points.Length; i++) sum += points[i];
            return sum / (points.Length - start);
        }
    }
}
