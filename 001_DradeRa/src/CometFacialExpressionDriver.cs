/*
 * Holds one named blend shape on a face renderer at a configured weight, reapplying it in
 * LateUpdate so other writes earlier in the frame are overwritten. The shape index is resolved by
 * name on Awake, OnEnable and Configure, and the weight used stays zero unless the experimental
 * flag is on.
 */
using UnityEngine;

/// <summary>
/// Keeps Comet's expression-corrective weights explicit in every inspection frame.
/// </summary>
[DisallowMultipleComponent]
public sealed class CometFacialExpressionDriver : MonoBehaviour {
    [SerializeField] private SkinnedMeshRenderer faceRenderer;
    [SerializeField] private string neutralCorrectiveName = "MouthClosedCorrective";
    /// <summary>
    /// Blend shape weights use a 0 to 100 scale.
    /// </summary>
    [SerializeField, Range(0f, 100f)] private float neutralCorrectiveWeight;
    [SerializeField, Tooltip("Keep disabled until the corrective has passed close-up topology validation.")]
    private bool enableExperimentalCorrective = false;

    /// <summary>
    /// -1 means not found yet; the property retries resolution while it stays negative.
    /// </summary>
    private int neutralCorrectiveIndex = -1;
    /// <summary>
    /// Limits the missing-shape warning to one per component.
    /// </summary>
    private bool warnedMissingCorrective;

    public SkinnedMeshRenderer FaceRenderer => faceRenderer;
    public int NeutralCorrectiveIndex {
        get {
            if (neutralCorrectiveIndex < 0) {
                ResolveCorrective();
            }
            return neutralCorrectiveIndex;
        }
    }
    /// <summary>
    /// With the flag off this returns zero, so turning it off flattens the shape on the next apply.
    /// </summary>
    public float NeutralCorrectiveWeight =>
        enableExperimentalCorrective ? neutralCorrectiveWeight : 0f;

    public void Configure(SkinnedMeshRenderer renderer) {
        faceRenderer = renderer;
        ResolveCorrective();
        ApplyNeutralCorrective();
    }

    public void Configure(
        SkinnedMeshRenderer renderer,
        bool enableCorrective,
        float correctiveWeight) {
        faceRenderer = renderer;
        enableExperimentalCorrective = enableCorrective;
        // Out-of-range weights are clamped: 150 becomes 100.
        neutralCorrectiveWeight = Mathf.Clamp(correctiveWeight, 0f, 100f);
        ResolveCorrective();
        ApplyNeutralCorrective();
    }

    private void Awake() {
        ResolveCorrective();
        ApplyNeutralCorrective();
    }

    private void OnEnable() {
        ResolveCorrective();
        ApplyNeutralCorrective();
    }

    private void LateUpdate() {
        ApplyNeutralCorrective();
    }

    private void ResolveCorrective() {
        if (faceRenderer == null) {
            // Falls back to the first skinned mesh renderer in children, inactive ones included.
            faceRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
        }
        neutralCorrectiveIndex = faceRenderer == null || faceRenderer.sharedMesh == null
            ? -1
            : faceRenderer.sharedMesh.GetBlendShapeIndex(neutralCorrectiveName);
        if (neutralCorrectiveIndex < 0 && !warnedMissingCorrective) {
            warnedMissingCorrective = true;
            Debug.LogWarning(
                $"Comet facial driver could not find blend shape '{neutralCorrectiveName}'.",
                this);
        }
    }

    private void ApplyNeutralCorrective() {
        if (faceRenderer == null || neutralCorrectiveIndex < 0) {
            return;
        }

        float weight = NeutralCorrectiveWeight;
        // Writes only when the current weight differs by more than 0.01.
        if (Mathf.Abs(
                faceRenderer.GetBlendShapeWeight(neutralCorrectiveIndex) -
                weight) > 0.01f) {
            faceRenderer.SetBlendShapeWeight(neutralCorrectiveIndex, weight);
        }
    }
}
