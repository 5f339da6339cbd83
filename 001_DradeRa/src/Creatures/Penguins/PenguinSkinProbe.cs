using UnityEngine;

namespace DradeRa.Creatures.Penguins
{
    // Evaluates an imported skinned mesh's four-bone vertex influences without
    // baking or altering the shared animation asset. This review-only measurement
    // lets the exact walking pose prove that no foot point is below its cavern.
    public sealed class PenguinSkinProbe
    {
        readonly Vector3[] vertices;
        readonly BoneWeight[] weights;
        readonly Matrix4x4[] bindposes;
        readonly Matrix4x4[] matrices;
        readonly Transform[] bones;

        public PenguinSkinProbe(SkinnedMeshRenderer renderer)
        {
            // Read once at construction, so later changes to the mesh are not seen.
            vertices = renderer.sharedMesh.vertices;
            weights = renderer.sharedMesh.boneWeights;
            bindposes = renderer.sharedMesh.bindposes;
            bones = renderer.bones;
            // One matrix per bindpose; renderer.bones must line up with the bindposes by index.
            matrices = new Matrix4x4[bindposes.Length];
        }

        public Bounds Measure()
        {
            // Bone world matrix times bindpose maps a bind-pose vertex to its current world
            // position.
            for (int i = 0; i < matrices.Length; i++)
                matrices[i] = bones[i].localToWorldMatrix * bindposes[i];
            // Starts from vertex 0, so a mesh with no vertices throws here.
            var result = new Bounds(Point(0), Vector3.zero);
            for (int i = 1; i < vertices.Length; i++) result.Encapsulate(Point(i));
            return result;
        }

        Vector3 Point(int i)
        {
            var weight = weights[i]; var value = vertices[i];
            // Weights sum to 1, so this is a weighted blend; unused slots carry weight 0.
            return matrices[weight.boneIndex0].MultiplyPoint3x4(value) * weight.weight0 +
                matrices[weight.boneIndex1].MultiplyPoint3x4(value) * weight.weight1 +
                matrices[weight.boneIndex2].MultiplyPoint3x4(value) * weight.weight2 +
                matrices[weight.boneIndex3].MultiplyPoint3x4(value) * weight.weight3;
        }
    }
}
