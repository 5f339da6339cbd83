using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// What the canopy row helpers share: the canopy's visual object, its local vertices
        /// (13 a row), the row count and, per row, whether a segment links it to the next row.
        /// </summary>
        private struct CanopyMesh
        {
            public GameObject visual;
            public Vector3[] v;
            public int rows;
            public bool[] links;
        }
    }
}
