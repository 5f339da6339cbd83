/*
 * Turns each terrain's tree instances into instanced canopy meshes. On enable, every tree is
 * converted to a matrix that uses its prototype's authored Shape offset and size. The matrices are
 * grouped per prototype into batches, each with its own colour property block, and all batches are
 * drawn each LateUpdate. Batches are rebuilt only in OnEnable, and any failed check disables the
 * component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradeRa.Environments
{
    /// <summary>Renders terrain tree instances as instanced canopy meshes; terrain collision stays untouched.</summary>
    public sealed class DistantForestCover : MonoBehaviour
    {
        /// <summary>
        /// Centre is an offset in tree-local space and size is the mesh scale; both are multiplied
        /// by each instance's width and height scales. The two colours go to the shader.
        /// </summary>
        [System.Serializable] public struct Shape { public Vector3 centre; public Vector3 size; public Color top, bottom; public bool conifer; }
        [System.Serializable] public struct Forest
        {
            public Terrain terrain;
            public Shape[] prototypes;
        }
        [SerializeField] private Forest[] forests;
        [SerializeField] private Mesh roundCanopy, coniferCanopy;
        [SerializeField] private Material canopyMaterial;
        [SerializeField] private ShaderVariantCollection canopyVariants;
        private sealed class Batch { public Matrix4x4[] matrices; public Mesh mesh; public MaterialPropertyBlock properties; }
        private readonly List<Batch> batches = new List<Batch>();
        public int TreeCount { get; private set; }
        public int BatchCount => batches.Count;

        /// <summary>
        /// Only stores the references; nothing is rebuilt until the next OnEnable.
        /// </summary>
        public void Configure(Forest[] source, Mesh round, Mesh conifer, Material material, ShaderVariantCollection variants)
        {
            forests = source; roundCanopy = round; coniferCanopy = conifer; canopyMaterial = material; canopyVariants = variants;
        }

        private void OnEnable()
        {
            batches.Clear(); TreeCount = 0;
            // Without meshes, material, variants, forests or GPU instancing support the component
            // turns itself off and draws nothing.
            if (roundCanopy == null || coniferCanopy == null || canopyMaterial == null || canopyVariants == null || forests == null || !SystemInfo.supportsInstancing)
            {
                Debug.LogError("Distant forest cover needs canopy meshes, instancing and its URP material.", this);
                enabled = false;
                return;
            }
            canopyVariants.WarmUp();
            foreach (Forest forest in forests)
            {
                if (forest.terrain == null || forest.terrain.terrainData == null || forest.prototypes == null
                    || forest.prototypes.Length != forest.terrain.terrainData.treePrototypes.Length)
                {
                    Debug.LogError("Distant forest source references changed; regenerate cover.", this);
                    enabled = false;
                    return;
                }
                TreeInstance[] instances = forest.terrain.terrainData.treeInstances;
                for (int prototypeIndex = 0; prototypeIndex < forest.prototypes.Length; prototypeIndex++)
                {
                    Shape shape = forest.prototypes[prototypeIndex];
                    List<Matrix4x4> matrices = new List<Matrix4x4>();
                    foreach (TreeInstance instance in instances)
                    {
                        if (instance.prototypeIndex != prototypeIndex) continue;
                        Vector3 scale = new Vector3(instance.widthScale, instance.heightScale, instance.widthScale);
                        // Terrain stores tree rotation in radians.
                        Quaternion rotation = Quaternion.Euler(0f, instance.rotation * Mathf.Rad2Deg, 0f);
                        // Instance positions are normalised to the terrain, so (0.5, 0.2, 0.25) on
                        // a 1000 by 600 by 1000 terrain lands 500, 120, 250 from its origin, plus
                        // the shape's rotated and scaled centre.
                        Vector3 position = forest.terrain.transform.position + Vector3.Scale(instance.position, forest.terrain.terrainData.size)
                            + rotation * Vector3.Scale(shape.centre, scale);
                        matrices.Add(Matrix4x4.TRS(position, rotation, Vector3.Scale(shape.size, scale)));
                        TreeCount++;
                        // A single instanced draw takes at most 1023 matrices, so 2500 trees of
                        // one prototype become batches of 1023, 1023 and 454.
                        if (matrices.Count == 1023) { AddBatch(matrices, shape); matrices.Clear(); }
                    }
                    if (matrices.Count > 0) AddBatch(matrices, shape);
                }
            }
        }

        private void AddBatch(List<Matrix4x4> matrices, Shape shape)
        {
            // Each batch gets its own block, so colours from different shapes do not overwrite one
            // another.
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            properties.SetColor("_TopColor", shape.top);
            properties.SetColor("_BottomColor", shape.bottom);
            batches.Add(new Batch { matrices = matrices.ToArray(), mesh = shape.conifer ? coniferCanopy : roundCanopy, properties = properties });
        }

        /// <summary>
        /// A null camera submits the batches to every camera.
        /// </summary>
        private void LateUpdate() => DrawForCamera(null);

        /// <summary>Draws all batches for the given camera, or for every camera when it is null.</summary>
        public void DrawForCamera(Camera camera)
        {
            // Uses submesh 0, casts and receives no shadows, uses no light probes, and draws on
            // this object's layer.
            foreach (Batch batch in batches)
                Graphics.DrawMeshInstanced(batch.mesh, 0, canopyMaterial, batch.matrices, batch.matrices.Length, batch.properties,
                    ShadowCastingMode.Off, false, gameObject.layer, camera, LightProbeUsage.Off);
        }
    }
}
