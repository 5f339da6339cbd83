/*
 * Fades and bobs a mission preview object according to the player's distance, keeps child lights
 * and any renderers under a Light hidden, and logs a single diagnostic snapshot once two seconds
 * of level time have passed. PrepareActivationPreview rebuilds the shared renderer array on Awake,
 * OnEnable and ConfigureRuntimeMarker. Update then tints those renderers through a
 * MaterialPropertyBlock, and the telemetry reads the same array. ConfigureRuntimeMarker gives the
 * preview a runtime identity. That identity switches the tint source and supplies owner details
 * when no DragonFireTarget or CanonicalMissionActivity parent is found. The hover offset is
 * measured from a captured local position, which OnDisable puts back.
 */
using System.Linq;
using UnityEngine;

namespace DradeRa.Missions
{
    [DisallowMultipleComponent]
    public sealed class MissionPreviewVisual : MonoBehaviour
    {
        /// <summary>
        /// These serialized values only set a floor or starting point, because the public
        /// properties below clamp them again before Update uses them.
        /// </summary>
        [SerializeField, Min(1f)] private float solidDistance = 5f;
        [SerializeField, Min(1f)] private float wispyDistance = 80f;
        [SerializeField, Range(0f, 1f)] private float distantAlpha = 0.62f;
        [SerializeField, Range(0f, 1f)] private float nearbyAlpha = 0.95f;
        [SerializeField, Range(0f, 0.2f)] private float pulseAmount = 0.055f;
        [SerializeField, Min(0f)] private float hoverAmount = 0.035f;

        /// <summary>
        /// Stays -1 until a runtime marker is configured; a negative id makes the telemetry judge
        /// completion by mission id instead of by saved activity.
        /// </summary>
        private int runtimeActivityId = -1;
        private string runtimeDisplayName = string.Empty;
        private string runtimeMissionId = string.Empty;
        private Color runtimeTint = Color.white;
        private Renderer[] renderers;
        private MaterialPropertyBlock propertyBlock;
        private Transform player;
        private Vector3 startLocalPosition;
        /// <summary>
        /// Holds the last alpha from ApplyAlpha, so the once-only log can report it.
        /// </summary>
        private float appliedAlpha;
        /// <summary>
        /// Set after the single telemetry log; only ConfigureRuntimeMarker clears it, which allows
        /// a fresh log for the new identity.
        /// </summary>
        private bool telemetryWritten;
        private bool hasRuntimeIdentity;

        /// <summary>
        /// For example, the default distantAlpha of 0.62 gives DistantAlpha 0.6 and the default
        /// nearbyAlpha of 0.95 gives NearbyAlpha 0.68, so the faded range is 0.6 to 0.68 before the
        /// pulse is added.
        /// </summary>
        public float SolidDistance => Mathf.Max(5f, solidDistance);
        public float WispyDistance => Mathf.Max(80f, wispyDistance);
        public float DistantAlpha => Mathf.Clamp(distantAlpha, 0.52f, 0.6f);
        public float NearbyAlpha => Mathf.Clamp(nearbyAlpha, 0.55f, 0.68f);

        public void ConfigureRuntimeMarker(
            int activityId,
            string displayName,
            string missionId,
            Color tint)
        {
            hasRuntimeIdentity = true;
            runtimeActivityId = activityId;
            // A blank or whitespace name falls back to the GameObject's name, so the log never
            // shows an empty owner.
            runtimeDisplayName =
                string.IsNullOrWhiteSpace(displayName) ? name : displayName;
            runtimeMissionId = missionId ?? string.Empty;
            runtimeTint = tint;
            // ApplyAlpha overwrites this alpha every frame, so only the RGB of the tint matters.
            runtimeTint.a = 1f;
            telemetryWritten = false;
            // Renderers and lights are gathered again here, since a marker can be configured after
            // Awake has already run.
            PrepareActivationPreview();
        }

        private void Awake()
        {
            PrepareActivationPreview();
            propertyBlock = new MaterialPropertyBlock();
            // This is the rest position that the hover bob is added to.
            startLocalPosition = transform.localPosition;
            FindPlayer();
        }

        private void OnEnable()
        {
            PrepareActivationPreview();
            // The base position is captured again on each enable. OnDisable has already restored
            // it, so the bob offset never piles up across enable cycles.
            startLocalPosition = transform.localPosition;
            FindPlayer();
        }

        private void Update()
        {
            // When no "Player"-tagged object exists, FindGameObjectWithTag is retried every frame
            // until one appears.
            if (player == null)
            {
                FindPlayer();
            }

            // With no player the distance counts as WispyDistance, so nearT is 0 and the preview
            // stays at its distant alpha.
            float distance = player == null
                ? WispyDistance
                : Vector3.Distance(player.position, transform.position);
            // With the defaults (5 and 80), a distance of 42.5 gives InverseLerp 0.5 and nearT
            // 0.5, so alpha is 0.64 before the pulse. Distances under 5 clamp to nearT 1 and
            // distances over 80 clamp to nearT 0.
            float nearT = 1f - Mathf.InverseLerp(
                SolidDistance,
                WispyDistance,
                distance);

            // Adds a sine pulse with a period of about 2.86 s and an amplitude of ±0.055 at the
            // default.
            float pulse = Mathf.Sin(Time.time * 2.2f) * pulseAmount;
            float alpha = Mathf.Clamp01(
                Mathf.Lerp(DistantAlpha, NearbyAlpha, nearT) + pulse);
            ApplyAlpha(alpha);

            // The floor of 0.18 wins over the default hoverAmount of 0.035, so the bob swings
            // ±0.18 units with a period of about 4.65 s.
            float hover = Mathf.Max(0.18f, hoverAmount);
            transform.localPosition = startLocalPosition + Vector3.up
                * (Mathf.Sin(Time.time * 1.35f) * hover);
        }

        private void LateUpdate()
        {
            // Waits for two seconds since level load before taking the snapshot, and logs only
            // once per identity.
            if (telemetryWritten || Time.timeSinceLevelLoad < 2f)
            {
                return;
            }
            telemetryWritten = true;
            WriteVisibilityTelemetry();
        }

        private void OnDisable()
        {
            // Removes the current bob offset so the next OnEnable captures a clean base position.
            transform.localPosition = startLocalPosition;
        }

        private void ApplyAlpha(float alpha)
        {
            appliedAlpha = alpha;
            propertyBlock ??= new MaterialPropertyBlock();
            // A single property block is reused; GetPropertyBlock first loads each renderer's
            // existing overrides, so values other than colour survive.
            foreach (Renderer rendererItem in renderers)
            {
                if (rendererItem == null) continue;
                rendererItem.GetPropertyBlock(propertyBlock);
                // A runtime marker takes its configured tint. Otherwise the material's _BaseColor
                // is used when present, falling back to white.
                Color tint = hasRuntimeIdentity
                    ? runtimeTint
                    : Color.white;
                Material sourceMaterial = rendererItem.sharedMaterial;
                if (!hasRuntimeIdentity &&
                    sourceMaterial != null &&
                    sourceMaterial.HasProperty("_BaseColor"))
                {
                    tint = sourceMaterial.GetColor("_BaseColor");
                }
                tint.a = alpha;
                // Both colour property names are set so shaders reading either one get the alpha,
                // while the shared material asset stays unchanged.
                propertyBlock.SetColor("_BaseColor", tint);
                propertyBlock.SetColor("_Color", tint);
                rendererItem.SetPropertyBlock(propertyBlock);
            }
        }

        private void WriteVisibilityTelemetry()
        {
            // Owner details are resolved in priority order: a DragonFireTarget ancestor, then a
            // CanonicalMissionActivity ancestor, then the runtime identity, then fallbacks.
            var target = GetComponentInParent<DragonFireTarget>();
            var canonicalActivity =
                GetComponentInParent<CanonicalMissionActivity>();
            string ownerType = target != null
                ? "DragonFireTarget"
                : canonicalActivity != null
                    ? "CanonicalMissionActivity"
                    : hasRuntimeIdentity ? "RuntimeMissionMarker" : "Unknown";
            int activityId = target != null
                ? target.ActivityId
                : canonicalActivity != null
                    ? canonicalActivity.ActivityId
                    : runtimeActivityId;
            string ownerName = target != null
                ? target.DisplayName
                : canonicalActivity != null
                    ? canonicalActivity.DisplayName
                    : hasRuntimeIdentity ? runtimeDisplayName : name;
            bool available = target != null
                ? target.IsMissionAvailable
                : canonicalActivity != null
                    ? canonicalActivity.IsMissionAvailable
                    : hasRuntimeIdentity &&
                        MissionTimelineController
                            .IsAccepted(runtimeMissionId) &&
                        !MissionTimelineController
                            .IsComplete(runtimeMissionId);
            bool complete = target != null
                ? target.IsLit
                : canonicalActivity != null
                    ? canonicalActivity.IsComplete
                    : hasRuntimeIdentity && (runtimeActivityId < 0
                        ? MissionTimelineController.IsComplete(runtimeMissionId)
                        : DradeRaSave.HasCanonicalActivity(runtimeActivityId));
            // Looks for a direct sibling named "Completed Haven Change" and reports whether that
            // branch is active.
            Transform placedRoot = transform.parent == null
                ? null
                : transform.parent.Find("Completed Haven Change");
            bool hasCompassTarget = MissionTimelineController
                .TryGetCompassTarget(out Transform compassTarget, out string label);
            // The compass counts as pointing here when its target is this transform or one of its
            // ancestors.
            bool compassTargetsThis = hasCompassTarget &&
                (compassTarget == transform ||
                transform.IsChildOf(compassTarget));
            Camera camera = Camera.main;
            bool hasBounds = false;
            Bounds previewBounds = new Bounds(transform.position, Vector3.zero);
            // The first non-null renderer's bounds seed the combined box, and each later renderer
            // is encapsulated into it. With none, hasBounds stays false and the camera check skips
            // its bounds work.
            foreach (Renderer rendererItem in renderers)
            {
                if (rendererItem == null) continue;
                if (!hasBounds)
                {
                    previewBounds = rendererItem.bounds;
                    hasBounds = true;
                }
                else
                {
                    previewBounds.Encapsulate(rendererItem.bounds);
                }
                Material material = rendererItem.sharedMaterial;
                Color baseColor = material != null &&
                    material.HasProperty("_BaseColor")
                    ? material.GetColor("_BaseColor")
                    : Color.clear;
                // One line is logged per renderer, with that renderer as context so the log entry
                // selects it in the editor.
                Debug.Log(
                    $"MISSION_PREVIEW_RENDERER ownerId={activityId} ownerName='{ownerName}' " +
                    $"path='{HierarchyPath(rendererItem.transform)}' activeSelf={rendererItem.gameObject.activeSelf} " +
                    $"activeInHierarchy={rendererItem.gameObject.activeInHierarchy} enabled={rendererItem.enabled} " +
                    $"forceRenderingOff={rendererItem.forceRenderingOff} isVisible={rendererItem.isVisible} layer={rendererItem.gameObject.layer} " +
                    $"boundsCenter={rendererItem.bounds.center:F3} boundsSize={rendererItem.bounds.size:F3} " +
                    $"material='{(material == null ? "<null>" : material.name)}' shader='{(material == null || material.shader == null ? "<null>" : material.shader.name)}' " +
                    $"renderQueue={(material == null ? -1 : material.renderQueue)} " +
                    $"baseMap='{(material == null || !material.HasProperty("_BaseMap") || material.GetTexture("_BaseMap") == null ? "<none>" : material.GetTexture("_BaseMap").name)}' " +
                    $"baseColor={baseColor} surface={MaterialFloat(material, "_Surface")} " +
                    $"srcBlend={MaterialFloat(material, "_SrcBlend")} dstBlend={MaterialFloat(material, "_DstBlend")} " +
                    $"zWrite={MaterialFloat(material, "_ZWrite")} universalForward={MaterialPass(material, "UniversalForward")} " +
                    $"lossyScale={rendererItem.transform.lossyScale:F3} appliedAlpha={appliedAlpha:F3}.",
                    rendererItem);
            }
            float playerDistance = player == null
                ? -1f
                : Vector3.Distance(player.position, transform.position);
            string cameraEvidence = CameraEvidence(
                camera,
                previewBounds,
                hasBounds,
                gameObject.layer);
            Debug.Log(
                $"MISSION_PREVIEW_STATE ownerType={ownerType} ownerId={activityId} ownerName='{ownerName}' " +
                $"ownerAvailable={available} ownerComplete={complete} " +
                $"previewRoot='{HierarchyPath(transform)}' activeSelf={gameObject.activeSelf} " +
                $"activeInHierarchy={gameObject.activeInHierarchy} placedBranchActive=" +
                $"{placedRoot != null && placedRoot.gameObject.activeInHierarchy} rendererCount={renderers.Length} " +
                $"hasCompassTarget={hasCompassTarget} compassLabel='{label}' " +
                $"compassTarget='{HierarchyPath(compassTarget)}' compassTargetsThisPreview={compassTargetsThis} " +
                $"worldPosition={transform.position:F3} playerDistance={playerDistance:F3} appliedAlpha={appliedAlpha:F3} " +
                cameraEvidence + ".",
                this);
        }

        private static string CameraEvidence(
            Camera camera,
            Bounds bounds,
            bool hasBounds,
            int layer)
        {
            if (camera == null)
            {
                return "camera='<none>'";
            }
            // Tests the preview's layer bit in the culling mask; layer 8, for example, checks bit
            // value 256.
            bool layerVisible = (camera.cullingMask & (1 << layer)) != 0;
            if (!hasBounds)
            {
                return $"camera='{camera.name}' rendererBounds=False";
            }
            Vector3 centerViewport = camera.WorldToViewportPoint(bounds.center);
            bool inFrustum = GeometryUtility.TestPlanesAABB(
                GeometryUtility.CalculateFrustumPlanes(camera),
                bounds);
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            // Visits all eight box corners, with each axis sign at -1 or +1, and projects them to
            // screen pixels. The min/max of those points forms a bottom-left-origin screen
            // rectangle.
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 corner = bounds.center + Vector3.Scale(
                            bounds.extents,
                            new Vector3(x, y, z));
                        Vector3 screen = camera.WorldToScreenPoint(corner);
                        min = Vector2.Min(min, screen);
                        max = Vector2.Max(max, screen);
                    }
            Vector3 toCenter = bounds.center - camera.transform.position;
            string centerRayHit = "<none>";
            float centerRayDistance = -1f;
            // Casts from the camera toward the bounds centre, only as far as that centre, using
            // the culling mask and ignoring triggers, and reports the first collider in the way.
            if (Physics.Raycast(
                camera.transform.position,
                toCenter.normalized,
                out RaycastHit hit,
                toCenter.magnitude,
                camera.cullingMask,
                QueryTriggerInteraction.Ignore))
            {
                centerRayHit = HierarchyPath(hit.transform);
                centerRayDistance = hit.distance;
            }
            return $"camera='{camera.name}' cameraActive={camera.isActiveAndEnabled} " +
                $"centerViewport={centerViewport:F3} inFrustum={inFrustum} " +
                $"screenRectBottomLeft=({min.x:F1},{min.y:F1})-({max.x:F1},{max.y:F1}) " +
                $"screen={Screen.width}x{Screen.height} cameraCullingMask={camera.cullingMask} layerVisible={layerVisible} " +
                $"centerRayHit='{centerRayHit}' centerRayHitDistance={centerRayDistance:F3}";
        }

        private static string MaterialFloat(
            Material material,
            string property)
        {
            return material != null && material.HasProperty(property)
                ? material.GetFloat(property).ToString("F3")
                : "<none>";
        }

        private static bool MaterialPass(Material material, string pass)
        {
            return material != null && material.GetShaderPassEnabled(pass);
        }

        private void PrepareActivationPreview()
        {
            // The true argument includes inactive children, so lights under hidden branches are
            // switched off too.
            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
            Renderer[] allRenderers = GetComponentsInChildren<Renderer>(true);
            // GetComponentInParent checks the renderer's own object and every ancestor, even above
            // this object. So a Light anywhere up the chain removes that renderer from fading and
            // telemetry.
            foreach (Renderer item in allRenderers.Where(item =>
                item.GetComponentInParent<Light>(true) != null))
            {
                item.enabled = false;
            }
            renderers = allRenderers.Where(item =>
                item.GetComponentInParent<Light>(true) == null).ToArray();
        }

        private static string HierarchyPath(Transform current)
        {
            if (current == null)
            {
                return "<null>";
            }
            string path = current.name;
            // Walks up to the root, prepending each name to produce a "Root/Child/Leaf" path for
            // the logs.
            while (current.parent != null)
            {
                current = current.parent;
                path = current.name + "/" + path;
            }
            return path;
        }

        private void FindPlayer()
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }
    }
}
