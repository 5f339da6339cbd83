using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Water
{
    /// <summary>
    /// A river current over the water mesh of this object. A point is in the current when it lies
    /// over one of the mesh's triangles and no deeper than the current's depth below that
    /// triangle's surface; the flow is the local flow direction at the given speed.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter))]
    public sealed class RiverCurrentField : MonoBehaviour
    {
        private static readonly List<RiverCurrentField> activeFields = new List<RiverCurrentField>();
        [SerializeField] private Vector3 localFlowDirection = Vector3.forward;
        [SerializeField, Min(0f)] private float speed = 1.5f;
        [SerializeField, Min(0f)] private float depth = 2f;
        [SerializeField, Min(0f)] private float aboveSurface = 0.25f;
        private MeshFilter filter;

        private void OnEnable()
        {
            filter = GetComponent<MeshFilter>();
            if (!activeFields.Contains(this)) activeFields.Add(this);
        }

        private void OnDisable()
        {
            activeFields.Remove(this);
        }

        /// <summary>
        /// Samples every enabled field; the first one that holds the point gives the flow.
        /// </summary>
        public static bool TrySampleActive(Vector3 worldPosition, out Vector3 velocity)
        {
            for (int i = 0; i < activeFields.Count; i++)
            {
                RiverCurrentField field = activeFields[i];
                if (field && field.TrySample(worldPosition, out velocity)) return true;
            }

            velocity = Vector3.zero;
            return false;
        }

        public bool TrySample(Vector3 worldPosition, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (!filter) filter = GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh || localFlowDirection.sqrMagnitude < 0.000001f) return false;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 a = transform.TransformPoint(vertices[triangles[t]]);
                Vector3 b = transform.TransformPoint(vertices[triangles[t + 1]]);
                Vector3 c = transform.TransformPoint(vertices[triangles[t + 2]]);
                if (!TrySurfaceY(worldPosition, a, b, c, out float surface)) continue;
                if (worldPosition.y > surface + aboveSurface || worldPosition.y < surface - depth) continue;
                Vector3 flow = transform.TransformDirection(localFlowDirection);
                flow.y = 0f;
                if (flow.sqrMagnitude < 0.000001f) return false;
                velocity = flow.normalized * speed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Height of triangle abc above the point's x,z by barycentric weights; false when the
        /// point is outside the triangle or the triangle is vertical.
        /// </summary>
        private static bool TrySurfaceY(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float y)
        {
            y = 0f;
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(d) < 0.000001f) return false;
            float u = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / d;
            float v = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / d;
            float w = 1f - u - v;
            if (u < 0f || v < 0f || w < 0f) return false;
            y = u * a.y + v * b.y + w * c.y;
            return true;
        }
    }
}
