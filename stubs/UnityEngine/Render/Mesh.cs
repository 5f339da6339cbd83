// Stand-in for the Unity engine: meshes, written from the game's calls. A mesh holds its vertex data in arrays;
// bounds and normals are computed from it. The built-in primitives are made here with the engine's sizes.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] vertices_ = new Vector3[0];
        private Vector3[] normals_ = new Vector3[0];
        private Vector2[] uv_ = new Vector2[0];
        private Color[] colors_ = new Color[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private BoneWeight[] boneWeights_ = new BoneWeight[0];
        private Matrix4x4[] bindposes_ = new Matrix4x4[0];
        private List<string> blendShapeNames = new List<string>();

        public Bounds bounds;
        public IndexFormat indexFormat = IndexFormat.UInt16;
        /// <summary>
        /// Always true in this stub, whereas in Unity it depends on the mesh's import setting or on
        /// UploadMeshData having released the data.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => vertices_.Length;

        public Mesh() { }

        public Vector3[] vertices
        {
            get => (Vector3[])vertices_.Clone();
            set { vertices_ = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }

        /// <summary>
        /// These setters accept arrays of any length; Unity rejects normals, uv, colors or bone
        /// weights whose length differs from vertexCount.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])normals_.Clone(); set => normals_ = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])uv_.Clone(); set => uv_ = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])colors_.Clone(); set => colors_ = value != null ? (Color[])value.Clone() : new Color[0]; }
        public BoneWeight[] boneWeights { get => (BoneWeight[])boneWeights_.Clone(); set => boneWeights_ = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposes_.Clone(); set => bindposes_ = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }

        // All submeshes' indices together.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in subMeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                // Indices are not checked against the vertex count, whereas Unity refuses
                // triangles that point past the vertex array.
                subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                topologies = new List<MeshTopology> { MeshTopology.Triangles };
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                subMeshes = new List<int[]>(subMeshes);
                topologies = new List<MeshTopology>(topologies);
                while (subMeshes.Count < value) { subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); }
                while (subMeshes.Count > value && subMeshes.Count > 1) { subMeshes.RemoveAt(subMeshes.Count - 1); topologies.RemoveAt(topologies.Count - 1); }
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            vertices_ = new Vector3[0]; normals_ = new Vector3[0];
            uv_ = new Vector2[0];
            colors_ = new Color[0]; boneWeights_ = new BoneWeight[0];
            subMeshes = new List<int[]> { new int[0] };
            topologies = new List<MeshTopology> { MeshTopology.Triangles };
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public void SetTriangles(int[] inTriangles, int submesh) => SetIndices(inTriangles, MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> inTriangles, int submesh) => SetIndices(inTriangles?.ToArray(), MeshTopology.Triangles, submesh);
        /// <summary>
        /// The calculateBounds flag is ignored and the bounds are never recalculated here; Unity
        /// recalculates them when the flag is true.
        /// </summary>
        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds) => SetTriangles(inTriangles, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetIndices(indices?.ToArray(), topology, submesh);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            // The lists are replaced rather than changed in place, so a copied mesh never shares them.
            subMeshes = new List<int[]>(subMeshes);
            topologies = new List<MeshTopology>(topologies);
            // A submesh index past the end grows the submesh list here, whereas Unity reports an
            // out-of-bounds error and sets nothing.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subMeshes[submesh] = indices != null ? (int[])indices.Clone() : new int[0];
            topologies[submesh] = topology;
        }

        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices_[0], max = vertices_[0];
            foreach (Vector3 v in vertices_)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex normal is the normalized sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices_.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(vertices_[t[i + 1]] - vertices_[t[i]], vertices_[t[i + 2]] - vertices_[t[i]]);
                    sums[t[i]] += n; sums[t[i + 1]] += n; sums[t[i + 2]] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normals_ = sums;
        }

        /// <summary>
        /// Nothing here can add a blend shape, so every name gives -1; Unity gives the index of a
        /// shape with that name.
        /// </summary>
        public int GetBlendShapeIndex(string blendShapeName) => blendShapeNames.IndexOf(blendShapeName);

        /// <summary>
        /// A fixed answer: colors are UNorm8 and every other attribute is Float32, whatever the
        /// mesh holds; Unity reports the mesh's actual vertex layout.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) =>
            attribute == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;

        // A primitive as a lathe about the y axis: rings of (radius, height) turned in equal segments. A cube, a
        // plane and a quad are four-segment lathes turned by 45 degrees; a quad then stands in the xy plane.
        internal static Mesh Primitive(PrimitiveType type)
        {
            float corner = Mathf.Sqrt(0.5f);
            var profile = new List<Vector2>();
            int segments = 4;
            switch (type)
            {
                case PrimitiveType.Sphere:
                case PrimitiveType.Capsule:
                    segments = 16;
                    for (int i = 0; i <= 8; i++)
                    {
                        float a = (i / 8f - 0.5f) * Mathf.PI, r = 0.5f * Mathf.Cos(a), y = 0.5f * Mathf.Sin(a);
                        if (type == PrimitiveType.Sphere) profile.Add(new Vector2(r, y));
                        else
                        {
                            if (i <= 4) profile.Add(new Vector2(r, y - 0.5f));
                            if (i >= 4) profile.Add(new Vector2(r, y + 0.5f));
                        }
                    }
                    break;
                case PrimitiveType.Cylinder:
                    segments = 16;
                    profile.AddRange(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
                case PrimitiveType.Cube:
                    profile.AddRange(new[] { new Vector2(0f, -0.5f), new Vector2(corner, -0.5f), new Vector2(corner, 0.5f), new Vector2(0f, 0.5f) });
                    break;
                default:
                    profile.AddRange(new[] { new Vector2(type == PrimitiveType.Plane ? 10f * corner : corner, 0f), Vector2.zero });
                    break;
            }
            float turn = segments == 4 ? Mathf.PI / 4f : 0f;
            var points = new List<Vector3>();
            var triangles = new List<int>();
            for (int k = 0; k < profile.Count; k++)
                for (int s = 0; s < segments; s++)
                {
                    float a = turn + s * 2f * Mathf.PI / segments;
                    Vector3 p = new Vector3(profile[k].x * Mathf.Cos(a), profile[k].y, profile[k].x * Mathf.Sin(a));
                    points.Add(type == PrimitiveType.Quad ? new Vector3(p.x, p.z, p.y) : p);
                    if (k == 0) continue;
                    int below = (k - 1) * segments + s, next = (k - 1) * segments + (s + 1) % segments;
                    triangles.AddRange(new[] { below, below + segments, next, next, below + segments, next + segments });
                }
            // These primitives have no UVs, and RecalculateNormals averages across shared
            // vertices, so a cube's faces are not flat; Unity's built-in meshes carry UVs and
            // split vertices at hard edges.
            var mesh = new Mesh { name = type.ToString(), vertices = points.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }

        internal void CopyFrom(Mesh source)
        {
            vertices_ = (Vector3[])source.vertices_.Clone(); normals_ = (Vector3[])source.normals_.Clone();
            colors_ = (Color[])source.colors_.Clone();
            uv_ = (Vector2[])source.uv_.Clone();
            boneWeights_ = (BoneWeight[])source.boneWeights_.Clone(); bindposes_ = (Matrix4x4[])source.bindposes_.Clone();
            subMeshes = source.subMeshes.ConvertAll(indices => (int[])indices.Clone());
            topologies = new List<MeshTopology>(source.topologies);
            blendShapeNames = new List<string>(source.blendShapeNames);
            bounds = source.bounds; indexFormat = source.indexFormat;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, BlendWeight = 12, BlendIndices = 13 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11 }
}
