/*
 * Computes skinned vertex positions on the CPU by linear blend skinning. The constructor reads the
 * mesh data and bone list once. Measure rebuilds each bone's matrix from its current transform and
 * blends up to four weighted matrices per vertex into world space. Bounds wraps the result in an
 * axis-aligned box.
 */
using UnityEngine;

namespace DradeRa.Creatures.Rabbits
{
    // Evaluates the current skinned deformation without adding renderers to gameplay.
    public sealed class RabbitSkinProbe
    {
        /// <summary>
        /// world is reused, so each Measure call overwrites the array returned by the previous one.
        /// </summary>
        private readonly Vector3[] vertices, world;
        private readonly BoneWeight[] weights;
        private readonly Matrix4x4[] bindposes;
        private readonly Matrix4x4[] matrices;
        private readonly Transform[] bones;
        public RabbitSkinProbe(SkinnedMeshRenderer renderer)
        {
            vertices = renderer.sharedMesh.vertices;
            weights = renderer.sharedMesh.boneWeights;
            bindposes = renderer.sharedMesh.bindposes;
            bones = renderer.bones; matrices = new Matrix4x4[bones.Length];
            world = new Vector3[vertices.Length];
        }
        public Vector3[] Measure()
        {
            // Bone world matrix times bind pose maps a mesh-space vertex to world space for that
            // bone; bones and bindposes share indices.
            for (var i = 0; i < matrices.Length; i++) matrices[i] = bones[i].localToWorldMatrix * bindposes[i];
            for (var i = 0; i < vertices.Length; i++)
            {
                var weight = weights[i]; var v = vertices[i];
                world[i] = matrices[weight.boneIndex0].MultiplyPoint3x4(v) * weight.weight0 +
                           matrices[weight.boneIndex1].MultiplyPoint3x4(v) * weight.weight1 +
                           matrices[weight.boneIndex2].MultiplyPoint3x4(v) * weight.weight2 +
                           matrices[weight.boneIndex3].MultiplyPoint3x4(v) * weight.weight3;
            }
            return world;
        }
        public Bounds Bounds()
        {
            // Seeding the box with the first point keeps the origin out of the bounds.
            var points = Measure(); var bounds = new Bounds(points[0], Vector3.zero);
            foreach (var point in points) bounds.Encapsulate(point);
            return bounds;
        }
    }
}
