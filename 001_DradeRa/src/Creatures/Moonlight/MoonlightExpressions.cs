using System;
using UnityEngine;

namespace DradeRa.Creatures.Moonlight
{
    /// <summary>
    /// Shows Moonlight's mood on his face: each <see cref="MoonlightLife.Mood"/> is a face blend
    /// shape of the same name, eased toward full weight while that mood lasts and toward zero
    /// otherwise. A mood the mesh has no shape for is skipped. Disabling the component leaves the
    /// face as it is, which the reviews rely on while they sample poses.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(MoonlightLife))]
    public sealed class MoonlightExpressions : MonoBehaviour
    {
        [SerializeField] private SkinnedMeshRenderer faceRenderer;
        [SerializeField, Min(0.1f)] private float blendSpeed = 4f;
        private MoonlightLife life;
        private int[] shapeIndices;

        private void Awake()
        {
            life = GetComponent<MoonlightLife>();
            if (faceRenderer == null) faceRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
            var moods = (MoonlightLife.Mood[])Enum.GetValues(typeof(MoonlightLife.Mood));
            shapeIndices = new int[moods.Length];
            for (int i = 0; i < moods.Length; i++)
            {
                shapeIndices[i] = faceRenderer == null || faceRenderer.sharedMesh == null
                    ? -1
                    : faceRenderer.sharedMesh.GetBlendShapeIndex(moods[i].ToString());
            }
        }

        /// <summary>Runs after animation so the mood weights are not overwritten.</summary>
        private void LateUpdate()
        {
            if (life == null || faceRenderer == null) return;
            float step = blendSpeed * 100f * Time.deltaTime;
            for (int i = 0; i < shapeIndices.Length; i++)
            {
                if (shapeIndices[i] < 0) continue;
                float goal = (int)life.CurrentMood == i ? 100f : 0f;
                float weight = faceRenderer.GetBlendShapeWeight(shapeIndices[i]);
                faceRenderer.SetBlendShapeWeight(shapeIndices[i], Mathf.MoveTowards(weight, goal, step));
            }
        }
    }
}
