// Stand-in for the Unity engine: renderers, written from the game's calls. A renderer keeps its materials and
// settings and draws nothing; its bounds come from its mesh and transform.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private readonly HashSet<Material> instances = new HashSet<Material>();
        private MaterialPropertyBlock block;
        private bool enabled_ = true;

        public bool enabled { get => enabled_; set => enabled_ = value; }
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        /// <summary>
        /// Always false here, unlike Unity, where it is true while any camera can see the renderer.
        /// </summary>
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // As the engine does, reading material makes this renderer's own copy of a shared material once.
        public Material material
        {
            get
            {
                if (shared.Length == 0 || shared[0] == null) return null;
                shared[0] = OwnCopy(shared[0]);
                return shared[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] != null) shared[i] = OwnCopy(shared[i]);
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material OwnCopy(Material source)
        {
            if (instances.Contains(source)) return source;
            var copy = new Material(source) { name = source.name + " (Instance)" };
            instances.Add(copy);
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null ? null : new MaterialPropertyBlock(properties);
        }

        /// <summary>
        /// materialIndex is ignored, so one block stands for every material, unlike Unity, which
        /// keeps a separate block per material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) return;
            dest.Clear();
            if (block != null) dest.CopyFrom(block);
        }

        /// <summary>
        /// materialIndex is ignored here too, so the single block set above comes back for any
        /// index.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        protected virtual Bounds MeshLocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        private Bounds? localBoundsOverride;

        public Bounds localBounds
        {
            get => localBoundsOverride ?? MeshLocalBounds;
            set => localBoundsOverride = value;
        }

        // The world box around the local box's eight corners.
        public Bounds bounds
        {
            get => TransformBounds(localBounds, transform);
            set => localBoundsOverride = new Bounds(transform.InverseTransformPoint(value.center), value.size);
        }

        internal static Bounds TransformBounds(Bounds local, Transform transform)
        {
            Vector3 c = local.center, e = local.extents;
            var result = new Bounds(transform.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
                result.Encapsulate(transform.TransformPoint(corner));
            }
            return result;
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();

        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
        public SkinQuality quality = SkinQuality.Auto;

        protected override Bounds MeshLocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        public float GetBlendShapeWeight(int index) => blendShapeWeights.TryGetValue(index, out float weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) { blendShapeWeights[index] = value; }

        // Without skinning here, the baked mesh is the bind pose: a copy of the shared mesh. With
        // useScale the vertices also carry this renderer's scale, as the engine bakes them.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
            if (!useScale || sharedMesh == null) return;
            Vector3 scale = transform.lossyScale;
            var vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = Vector3.Scale(vertices[i], scale);
            mesh.vertices = vertices;
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh shared;
        private bool ownsMesh;

        public Mesh sharedMesh
        {
            get => shared;
            set { shared = value; ownsMesh = false; }
        }

        // As the engine does, reading mesh makes this filter's own copy of a shared mesh once.
        public Mesh mesh
        {
            get
            {
                if (shared == null)
                {
                    shared = new Mesh();
                    ownsMesh = true;
                }
                else if (!ownsMesh)
                {
                    var copy = new Mesh { name = shared.name + " Instance" };
                    copy.CopyFrom(shared);
                    shared = copy;
                    ownsMesh = true;
                }
                return shared;
            }
            set { shared = value; ownsMesh = true; }
        }
    }
}
