/*
 * Shows one visual object per development stage, chosen from the serialized stage list, and keeps
 * it shown and positioned over the root. Apply picks the stage's entry or the nearest earlier
 * stage that has one, deactivates the rest, rescales visuals by the identity's size multiplier,
 * aligns the chosen one and records its local position as an anchor. LateUpdate runs late through
 * the high execution order. It re-applies when the resolver's stage changes, switches off legacy
 * parts, forces the active visual visible and snaps it back to its anchor. Diagnostic logs fire at
 * most once per instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    [DisallowMultipleComponent, RequireComponent(typeof(DragonetteStageResolver))]
    [DefaultExecutionOrder(10000)]
    public sealed class DragonetteLifeStageVisuals : MonoBehaviour
    {
        [Serializable]
        public struct StageVisual
        {
            public DragonetteDevelopmentStage stage;
            public GameObject visual;
        }

        [SerializeField] private StageVisual[] stages = Array.Empty<StageVisual>();
        [SerializeField] private Renderer[] legacyRenderers = Array.Empty<Renderer>();
        [SerializeField] private Animator[] legacyAnimators = Array.Empty<Animator>();

        private DragonetteStageResolver resolver;
        private GameObject activeVisual;
        /// <summary>
        /// The -1 cast marks "nothing applied", so as long as no stage has that value, the first
        /// comparison in LateUpdate differs and forces Apply.
        /// </summary>
        private DragonetteDevelopmentStage appliedStage = (DragonetteDevelopmentStage)(-1);
        private bool visibilityReported;
        private bool visibilityRepairReported;
        private bool alignmentRepairReported;
        private bool cameraStateReported;
        private Vector3 activeVisualLocalAnchor;
        private bool hasActiveVisualLocalAnchor;
        /// <summary>
        /// Holds the multiplier already baked into each visual's transform; a missing entry means
        /// 1. This lets ApplyCharacterSize scale by a ratio instead of compounding.
        /// </summary>
        private readonly Dictionary<GameObject, float> appliedSizeMultipliers = new Dictionary<GameObject, float>();

        public DragonetteDevelopmentStage AppliedStage => appliedStage;
        public GameObject ActiveVisual => activeVisual;
        public StageVisual[] Stages => stages;

        public void Configure(StageVisual[] newStages, Renderer[] replacedRenderers, Animator[] replacedAnimators)
        {
            stages = newStages ?? Array.Empty<StageVisual>();
            legacyRenderers = replacedRenderers ?? Array.Empty<Renderer>();
            legacyAnimators = replacedAnimators ?? Array.Empty<Animator>();
            // Resetting the marker makes the current stage count as new even when it matches the
            // previous one.
            appliedStage = (DragonetteDevelopmentStage)(-1);
            ApplyCurrentStage();
        }

        private void Awake()
        {
            resolver = GetComponent<DragonetteStageResolver>();
            ApplyCurrentStage();
        }

        private void LateUpdate()
        {
            // Runs every frame before the stage check, so legacy parts stay off whatever
            // re-enables them.
            DisableLegacyVisuals();
            if (resolver == null) resolver = GetComponent<DragonetteStageResolver>();
            if (resolver != null && resolver.CurrentStage != appliedStage)
            {
                Apply(resolver.CurrentStage);
            }
            EnsureActiveVisualVisible();
            StabilizeActiveVisualAnchor();
        }

        public void ApplyCurrentStage()
        {
            if (resolver == null) resolver = GetComponent<DragonetteStageResolver>();
            // Without a resolver, Newborn is applied.
            Apply(resolver == null ? DragonetteDevelopmentStage.Newborn : resolver.CurrentStage);
        }

        public void SetLocomotionState(bool walking, bool running, bool idle, bool? grounded = null)
        {
            if (activeVisual == null) return;
            // Passing false skips animators on inactive objects.
            var animators = activeVisual.GetComponentsInChildren<Animator>(false);
            foreach (var target in animators)
            {
                SetBoolIfPresent(target, "isWalking", walking);
                SetBoolIfPresent(target, "isRunning", running);
                SetBoolIfPresent(target, "isIdle", idle);
                // Each name is set only if the controller declares a Bool parameter with that
                // name, so controllers that use either naming scheme get their own names and
                // nothing else.
                SetBoolIfPresent(target, "Moving", walking || running);
                SetBoolIfPresent(target, "Running", running);
                if (grounded.HasValue) SetBoolIfPresent(target, "isGrounded", grounded.Value);
            }
        }

        private static void SetBoolIfPresent(Animator target, string parameterName, bool value)
        {
            if (target == null || target.runtimeAnimatorController == null) return;
            // This is a linear scan per name, so the cost grows with parameters times names for
            // each animator.
            foreach (var param in target.parameters)
            {
                if (param.type != AnimatorControllerParameterType.Bool) continue;
                if (param.name != parameterName) continue;
                target.SetBool(parameterName, value);
                return;
            }
        }

        public void Apply(DragonetteDevelopmentStage stage)
        {
            ApplyCharacterSize();
            GameObject selected = null;
            foreach (var visual in stages)
            {
                if (visual.stage != stage || visual.visual == null) continue;
                selected = visual.visual;
                break;
            }
            if (selected == null)
            {
                // The fallback walks down from the stage just below the requested one. For
                // example, with a request for stage 3 and visuals only for 0 and 1, it tries 2,
                // then 1, and selects 1. If nothing matches, selected stays null and every stage
                // visual ends up inactive.
                for (var fallback = (int)stage - 1; fallback >= 0 && selected == null; fallback--)
                {
                    foreach (var visual in stages)
                    {
                        if ((int)visual.stage != fallback || visual.visual == null) continue;
                        selected = visual.visual;
                        break;
                    }
                }
            }

            foreach (var visual in stages)
            {
                // Only the first entry for a stage is ever selected, so a duplicate entry pointing
                // to another object stays inactive.
                if (visual.visual != null) visual.visual.SetActive(visual.visual == selected);
            }
            // False keeps a freshly chosen visual from being logged as a visibility repair.
            EnsureVisualVisible(selected, false);
            activeVisual = selected;
            appliedStage = stage;
            if (Application.isPlaying)
            {
                // Only in play mode, the glow component rescans body renderers because the visible
                // set just changed.
                GetComponent<DradeRa.Atmosphere.DragonNightGlow>()?.RefreshBodyRenderers();
            }
            // True applies the vertical ground correction as well as the horizontal one.
            RepairActiveVisualAlignment(true);
            if (activeVisual != null)
            {
                // The anchor is taken after alignment, so StabilizeActiveVisualAnchor holds the
                // aligned position.
                activeVisualLocalAnchor = activeVisual.transform.localPosition;
                hasActiveVisualLocalAnchor = true;
            }
            ReportVisibilityOnce();
        }

        private void ApplyCharacterSize()
        {
            // Skipped outside play mode, so transforms stay as authored in the editor.
            if (!Application.isPlaying) return;
            var identity = GetComponent<DragonetteIdentity>();
            if (identity == null) return;
            foreach (var visual in stages)
            {
                if (visual.visual == null) continue;
                var multiplier = DragonetteVisualSize.Multiplier(identity.Palette, visual.stage);
                var applied = appliedSizeMultipliers.TryGetValue(visual.visual, out var value) ? value : 1f;
                if (Mathf.Approximately(multiplier, applied)) continue;
                // Scaling by new over applied makes repeat calls harmless. For example, with 1.2
                // applied and 1.5 wanted, the ratio is 1.25; afterwards 1.5 is stored and the next
                // call skips this visual.
                var ratio = multiplier / applied;
                var transform = visual.visual.transform;
                // The visual's world offset from the root scales by the same ratio, so it grows
                // about the root's pivot rather than its own.
                transform.position = base.transform.position + (transform.position - base.transform.position) * ratio;
                transform.localScale *= ratio;
                appliedSizeMultipliers[visual.visual] = multiplier;
            }
        }

        private void StabilizeActiveVisualAnchor()
        {
            if (activeVisual == null || !hasActiveVisualLocalAnchor) return;
            // Restores the local position every LateUpdate, undoing any displacement since Apply.
            activeVisual.transform.localPosition = activeVisualLocalAnchor;
        }

        public void RepairActiveVisualAlignment(bool immediate = false)
        {
            if (activeVisual == null || !TryCalculateActiveBounds(out var bounds)) return;
            var rootPosition = transform.position;
            // Measured from the XZ center of the combined renderer bounds to the root.
            var horizontalOffset = new Vector2(bounds.center.x - rootPosition.x, bounds.center.z - rootPosition.z);
            // Visuals carrying this profile are measured by their own pivot instead of the bounds
            // center.
            if (activeVisual.GetComponent<DradeRa.CharacterReview.MidnightStageMotionProfile>() != null)
            {
                horizontalOffset = new Vector2(activeVisual.transform.position.x - rootPosition.x,
                    activeVisual.transform.position.z - rootPosition.z);
            }
            var distalFeetReady = TryGetLowestTerminalFootY(out var footY);
            var groundReference = distalFeetReady ? footY : bounds.min.y;
            var groundOffset = groundReference - rootPosition.y;
            // The tolerance is 8% of bounds height, clamped to 0.05–0.35; a 2-unit visual gives
            // 0.16, and a 0.4-unit visual gives 0.05.
            var tolerance = Mathf.Clamp(bounds.size.y * 0.08f, 0.05f, 0.35f);
            var follower = GetComponent<FollowMyLeader>();
            var recovery = GetComponent<DragonetteRecoveryController>();
            var sharingFlight = follower != null && (follower.IsSharingFlight || follower.IsSharingSwimming);
            // There is no vertical correction while sharing flight or swimming with the leader, or
            // during tree traversal, and offsets within 0.004 are ignored. Otherwise the
            // correction moves the lowest foot point to the root's height; feet 0.1 above the root
            // give −0.1.
            var correctionAxis = sharingFlight || recovery != null && recovery.IsTreeTraversalActive
                ? 0f
                : Mathf.Abs(groundOffset) <= 0.004f ? 0f : -groundOffset;
            if (horizontalOffset.magnitude <= tolerance && Mathf.Approximately(correctionAxis, 0f)) return;

            // The vertical part is used only when immediate is true; otherwise only the horizontal
            // correction applies.
            var vertical = immediate ? correctionAxis : 0f;
            // Horizontal correction happens only past the tolerance, and then it cancels the whole
            // offset to center the visual.
            activeVisual.transform.position += new Vector3(
                horizontalOffset.magnitude > tolerance ? -horizontalOffset.x : 0f,
                vertical,
                horizontalOffset.magnitude > tolerance ? -horizontalOffset.y : 0f);
            if (!alignmentRepairReported)
            {
                alignmentRepairReported = true;
                Debug.Log($"DRAGONETTE_STAGE_ALIGNMENT_REPAIRED resident='{name}' stage={appliedStage} " +
                          $"horizontalOffset={horizontalOffset.magnitude:F3} groundOffset={groundOffset:F3} " +
                          $"groundSource={(distalFeetReady ? "terminalPaws" : "rendererBounds")}.", this);
            }
        }

        // Terminal paw bones give the grounding height; renderer bounds are only the fallback.
        private bool TryGetLowestTerminalFootY(out float lowestY)
        {
            // Starts at infinity so the first matching bone sets the value; with no match, it
            // returns false and the caller uses bounds.min.y.
            lowestY = float.PositiveInfinity;
            var found = false;
            // Passing true includes inactive bones.
            foreach (var transform in activeVisual.GetComponentsInChildren<Transform>(true))
            {
                if (!IsTerminalFootBone(transform.name)) continue;
                lowestY = Mathf.Min(lowestY, transform.position.y);
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Contact bones are matched by ordinal prefix, and leg bones by case-insensitive suffix.
        /// </summary>
        private static bool IsTerminalFootBone(string boneName) =>
            boneName.StartsWith("ForeContact.", StringComparison.Ordinal) ||
            boneName.StartsWith("HindContact.", StringComparison.Ordinal) ||
            boneName.EndsWith("frontleg2", StringComparison.OrdinalIgnoreCase) ||
            boneName.EndsWith("backleg2", StringComparison.OrdinalIgnoreCase);

        private bool TryCalculateActiveBounds(out Bounds bounds)
        {
            bounds = default;
            if (activeVisual == null) return false;
            var found = false;
            foreach (var renderer in activeVisual.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers and inactive objects are excluded, so the bounds cover only
                // what is drawn; with none, the method returns false and default bounds.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return found;
        }

        private void EnsureActiveVisualVisible()
        {
            EnsureVisualVisible(activeVisual, true);
        }

        private void EnsureVisualVisible(GameObject visual, bool reportRepair)
        {
            if (visual == null) return;
            // The visual counts as repaired if it, or any renderer or animator under it, was off.
            var repaired = !visual.activeSelf;
            visual.SetActive(true);
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                repaired |= !renderer.enabled;
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            }
            foreach (var animator in visual.GetComponentsInChildren<Animator>(true))
            {
                repaired |= !animator.enabled;
                animator.enabled = true;
                // Root motion is turned off so the animator cannot move the visual away from its
                // anchor; AlwaysAnimate keeps poses updating off screen.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            if (reportRepair && repaired && !visibilityRepairReported)
            {
                visibilityRepairReported = true;
                Debug.Log($"DRAGONETTE_STAGE_VISIBILITY_REPAIRED resident='{name}' stage={appliedStage} visual='{visual.name}'.", this);
            }
            ReportCameraStateOnce(visual);
        }

        private void ReportCameraStateOnce(GameObject visual)
        {
            // The flag is set only after these checks pass, so missing a main camera or bounds
            // just defers the single log to a later call.
            if (cameraStateReported || visual == null || Camera.main == null || !TryCalculateActiveBounds(out var bounds)) return;
            var camera = Camera.main;
            var planes = GeometryUtility.CalculateFrustumPlanes(camera);
            var renderers = visual.GetComponentsInChildren<Renderer>(true);
            var screen = camera.WorldToScreenPoint(bounds.center);
            cameraStateReported = true;
            Debug.Log($"DRAGONETTE_CAMERA_RENDER_STATE resident='{name}' stage={appliedStage} " +
                      $"root={transform.position} boundsCenter={bounds.center} boundsSize={bounds.size} " +
                      $"screen={screen} inFrustum={GeometryUtility.TestPlanesAABB(planes, bounds)} " +
                      $"cameraMask={camera.cullingMask} layers={string.Join(",", Array.ConvertAll(renderers, item => item.gameObject.layer))} " +
                      $"forceOff={string.Join(",", Array.ConvertAll(renderers, item => item.forceRenderingOff))} " +
                      $"shadowModes={string.Join(",", Array.ConvertAll(renderers, item => item.shadowCastingMode.ToString()))}.", this);
        }

        private void ReportVisibilityOnce()
        {
            // Retried on each Apply until the active visual is shown with at least one enabled,
            // active renderer.
            if (visibilityReported || activeVisual == null || !activeVisual.activeInHierarchy) return;
            var enabled = 0;
            foreach (var renderer in activeVisual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.enabled && renderer.gameObject.activeInHierarchy) enabled++;
            }
            if (enabled == 0) return;
            visibilityReported = true;
            Debug.Log($"DRAGONETTE_STAGE_VISIBLE resident='{name}' stage={appliedStage} " +
                      $"visual='{activeVisual.name}' enabledRenderers={enabled}.", this);
        }

        private void DisableLegacyVisuals()
        {
            foreach (var renderer in legacyRenderers)
            {
                // Legacy parts under the active visual are spared, so an overlap with a stage
                // visual does not hide it.
                if (renderer != null && (activeVisual == null || !renderer.transform.IsChildOf(activeVisual.transform)))
                    renderer.enabled = false;
            }
            foreach (var animator in legacyAnimators)
            {
                if (animator != null && (activeVisual == null || !animator.transform.IsChildOf(activeVisual.transform)))
                    animator.enabled = false;
            }
        }

        private void OnValidate()
        {
            var seen = 0;
            foreach (var visual in stages)
            {
                // Each stage sets one bit of an int, so stage values must stay within 0–31 for the
                // bits to be distinct.
                var bit = 1 << (int)visual.stage;
                if ((seen & bit) != 0) Debug.LogWarning($"Duplicate {visual.stage} visual on '{name}'.", this);
                seen |= bit;
            }
        }
    }
}
