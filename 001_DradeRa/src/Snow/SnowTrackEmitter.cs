/*
 * Stamps alternating footprints into the active trail painter as an animal root moves over snow.
 * Each physics step it finds a SnowManager and can pause while a FollowMyLeader component reports
 * shared flight or swimming. Once the root has moved a step distance horizontally, it raycasts
 * down and asks the manager for snow depth at the hit. Deeper snow pushes the stamp's radius,
 * strength and elongation from their shallow values toward their deep values. With renderer
 * scaling on, step length, side offset and radius all follow the width of the visible meshes.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    /// <summary>
    /// Lightweight scene-instance emitter for mesh animals. Attach this to an animal root;
    /// each time the animal moves its step distance it writes an alternating ground mark
    /// into the active trail painter.
    /// </summary>
    public sealed class SnowTrackEmitter : MonoBehaviour
    {
        [SerializeField] private SnowManager manager;
        /// <summary>
        /// All layers by default.
        /// </summary>
        [SerializeField] private LayerMask groundLayers = ~0;
        [SerializeField, Min(0.05f)] private float stepDistance = 0.42f;
        [SerializeField, Min(0.02f)] private float shallowStampRadius = 0.2f;
        [SerializeField, Min(0.02f)] private float deepStampRadius = 0.42f;
        [SerializeField, Range(0.0f, 1.0f)] private float shallowStampStrength = 0.28f;
        [SerializeField, Range(0.0f, 1.0f)] private float deepStampStrength = 0.68f;
        [SerializeField, Min(0.0f)] private float lateralOffset = 0.18f;
        [SerializeField, Range(1.0f, 3.0f)] private float shallowStampAspect = 1.4f;
        [SerializeField, Range(1.0f, 3.0f)] private float deepStampAspect = 1.75f;
        [SerializeField, Min(0.1f)] private float raycastDistance = 3.2f;

        [Header("Creature footprints")]
        [SerializeField] private bool scaleFromActiveRenderers;
        [SerializeField, Min(0.1f)] private float rendererReferenceWidth = 0.75f;
        [SerializeField, Min(0.1f)] private float minimumRendererScale = 0.65f;
        [SerializeField, Min(0.1f)] private float maximumRendererScale = 1.6f;
        [SerializeField] private bool suppressSharedTraversal;

        private Vector3 lastStampPosition;
        /// <summary>
        /// False forces a stamp on the next grounded step regardless of distance. It starts false
        /// and is reset during shared traversal, so the first step afterwards stamps at once.
        /// </summary>
        private bool hasStamped;
        /// <summary>
        /// Flips after each stamp. False puts the first stamp on the −right side.
        /// </summary>
        private bool alternateFoot;
        private FollowMyLeader follower;

        /// <summary>
        /// True only when both flags are set, as ApplyDragonetteDefaults leaves them.
        /// </summary>
        public bool IsDragonetteEmitter => scaleFromActiveRenderers && suppressSharedTraversal;

        public void Configure(SnowManager value)
        {
            manager = value;
        }

        public void ApplyComprehensiveDefaults()
        {
            // Turns renderer scaling and traversal suppression off, but leaves raycastDistance and
            // the renderer scale limits as they were.
            stepDistance = 0.42f;
            shallowStampRadius = 0.20f;
            deepStampRadius = 0.42f;
            shallowStampStrength = 0.28f;
            deepStampStrength = 0.68f;
            lateralOffset = 0.18f;
            shallowStampAspect = 1.4f;
            deepStampAspect = 1.75f;
            scaleFromActiveRenderers = false;
            suppressSharedTraversal = false;
        }

        /// <summary>
        /// Smaller footprints for the dragonette, scaled from its visible renderers
        /// and paused while it shares flight or swimming with another actor.
        /// </summary>
        public void ApplyDragonetteDefaults()
        {
            stepDistance = 0.28f;
            shallowStampRadius = 0.085f;
            deepStampRadius = 0.16f;
            shallowStampStrength = 0.24f;
            deepStampStrength = 0.56f;
            lateralOffset = 0.075f;
            shallowStampAspect = 1.35f;
            deepStampAspect = 1.65f;
            raycastDistance = 3.2f;
            scaleFromActiveRenderers = true;
            suppressSharedTraversal = true;
            rendererReferenceWidth = 0.75f;
            minimumRendererScale = 0.65f;
            maximumRendererScale = 1.6f;
        }

        private void FixedUpdate()
        {
            ResolveManagerFallback();
            if (manager == null || manager.TrailPainter == null)
            {
                return;
            }

            if (suppressSharedTraversal && IsSharingTraversal())
            {
                hasStamped = false;
                return;
            }

            float renderScale = scaleFromActiveRenderers
                ? CalculateActiveRendererScale()
                : 1.0f;
            // Example: step 0.28 at render scale 1.2 needs 0.336 horizontal units, compared
            // squared (about 0.113) to avoid a square root. Y is zeroed, so climbing or falling
            // alone never triggers a stamp.
            float requiredDistance = stepDistance * renderScale;
            Vector3 displacement = transform.position - lastStampPosition;
            displacement.y = 0.0f;
            if (hasStamped && displacement.sqrMagnitude < requiredDistance * requiredDistance)
            {
                return;
            }

            // Casting from 1.2 above the root with the default 3.2 reach finds ground down to 2.0
            // below the root.
            Vector3 origin = transform.position + Vector3.up * 1.2f;
            if (!SnowGroundProbe.RaycastIgnoringHierarchy(
                    transform,
                    origin,
                    Vector3.down,
                    raycastDistance,
                    groundLayers,
                    out RaycastHit hit))
            {
                return;
            }

            float depth = manager.GetNormalizedSnowDepth(hit.point, hit.normal);
            // Uses the same 0.12 cutoff as IsSnowAt. The last stamp position is not updated here,
            // so the stamp is retried on the next physics step.
            if (depth <= 0.12f)
            {
                return;
            }

            float side = alternateFoot ? 1.0f : -1.0f;
            // The side offset follows the root's right vector and the stamp orientation its
            // forward vector. Both are projected onto the ground plane so stamps lie flat on
            // slopes.
            Vector3 forward = Vector3.ProjectOnPlane(transform.right, hit.normal).normalized;
            Vector3 tangent = Vector3.ProjectOnPlane(transform.forward, hit.normal).normalized;
            Vector3 stampCenter = hit.point + forward * (lateralOffset * renderScale * side);
            // Example: depth 0.5 smooth-steps to 0.5, which gives radius 0.31, strength 0.48 and
            // aspect 1.575 with the default pairs. Render scale then multiplies the radius.
            float contactDepth = Mathf.SmoothStep(0.0f, 1.0f, depth);
            float stampRadius = Mathf.Lerp(
                shallowStampRadius,
                deepStampRadius,
                contactDepth) * renderScale;
            float strength = Mathf.Lerp(
                shallowStampStrength,
                deepStampStrength,
                contactDepth);
            float aspect = Mathf.Lerp(
                shallowStampAspect,
                deepStampAspect,
                contactDepth);
            manager.TrailPainter.Stamp(
                stampCenter,
                stampRadius,
                strength,
                tangent,
                aspect);
            alternateFoot = !alternateFoot;
            lastStampPosition = transform.position;
            hasStamped = true;
        }

        private void ResolveManagerFallback()
        {
            if (manager == null)
            {
                // Prefers the registered Active manager and searches the scene only when none is
                // registered. The result is kept until it becomes null.
                manager = SnowManager.Active != null
                    ? SnowManager.Active
                    : Object.FindAnyObjectByType<SnowManager>();
            }
        }

        private bool IsSharingTraversal()
        {
            if (follower == null)
            {
                // The component is cached once found. Without one, suppression never applies.
                follower = GetComponent<FollowMyLeader>();
            }

            return follower != null
                && (follower.IsSharingFlight || follower.IsSharingSwimming);
        }

        private float CalculateActiveRendererScale()
        {
            // Passing false excludes inactive children, and disabled renderers are skipped below,
            // so hidden parts don't count.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(false);
            bool found = false;
            Bounds bounds = default;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            if (!found)
            {
                return 1.0f;
            }

            // Bounds are world-space and axis-aligned, and the smaller of X and Z is used. For
            // example, 0.9 by 1.4 over the 0.75 reference gives 1.2, inside the 0.65–1.6 clamp.
            float measuredScale = Mathf.Min(
                bounds.size.x,
                bounds.size.z) / rendererReferenceWidth;
            return Mathf.Clamp(
                measuredScale,
                minimumRendererScale,
                maximumRendererScale);
        }
    }
}
