/*
 * Maintains a square, world-aligned mask of snow tracks that follows a target, held in two render
 * textures used ping-pong. Each frame Update scrolls the mask in texel-sized steps once the target
 * drifts far enough, fades it in whole 1/255 steps through the update material, and publishes the
 * mask and its centre and size as global shader properties. Stamp draws marks into the mask
 * through the stamp material. Textures are created lazily once a profile exists and are released
 * on disable, when the global mask reverts to black.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    /// <summary>
    /// Runs Update before scripts at the default order, so they see this frame's mask and centre.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    public sealed class SnowTrailPainter : MonoBehaviour
    {
        private static readonly int TrackMaskId = Shader.PropertyToID("_FantasySnowTrackMaskRuntime");
        private static readonly int TrackCenterSizeId = Shader.PropertyToID("_FantasySnowTrackCenterSize");
        private static readonly int UvOffsetId = Shader.PropertyToID("_UVOffset");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int StampCenterId = Shader.PropertyToID("_StampCenter");
        private static readonly int StampRadiusId = Shader.PropertyToID("_StampRadius");
        private static readonly int StampStrengthId = Shader.PropertyToID("_StampStrength");
        private static readonly int StampDirectionId = Shader.PropertyToID("_StampDirection");
        private static readonly int StampAspectId = Shader.PropertyToID("_StampAspect");

        [SerializeField] private SnowLightingProfile profile;
        [SerializeField] private Transform followTarget;
        [SerializeField] private Material updateMaterial;
        [SerializeField] private Material stampMaterial;

        /// <summary>
        /// current always holds the latest mask. scratch is only a blit destination, and the two
        /// swap after every blit.
        /// </summary>
        private RenderTexture current;
        private RenderTexture scratch;
        /// <summary>
        /// World X and Z of the mask centre; the y component holds world Z.
        /// </summary>
        private Vector2 worldCenter;
        /// <summary>
        /// Carries fade that is smaller than one 1/255 step over to later frames.
        /// </summary>
        private float fadeAccumulator;
        private bool initialized;

        public RenderTexture TrackMask => current;
        public Vector2 WorldCenter => worldCenter;

        /// <summary>
        /// Does not rebuild textures that already exist, so a new profile's resolution only takes
        /// effect after a disable/enable cycle.
        /// </summary>
        public void Configure(SnowLightingProfile value, Transform target, Material update, Material stamp)
        {
            profile = value;
            followTarget = target;
            updateMaterial = update;
            stampMaterial = stamp;
        }

        public void SetFollowTarget(Transform target)
        {
            if (target != null) followTarget = target;
        }

        private void OnEnable()
        {
            EnsureTextures();
            PublishGlobals();
        }

        private void Update()
        {
            if (profile == null) return;
            EnsureTextures();
            // Without a target the centre stays put, and only fading is applied.
            Vector2 target = followTarget != null
                ? new Vector2(followTarget.position.x, followTarget.position.z)
                : worldCenter;
            ScrollAndRefill(target, Time.deltaTime);
            PublishGlobals();
        }

        private void OnDisable()
        {
            ReleaseTextures();
            // Shaders that sample the global mask see no tracks once the painter is off.
            Shader.SetGlobalTexture(TrackMaskId, Texture2D.blackTexture);
        }

        public void Stamp(Vector3 worldPosition, float radius, float strength)
        {
            Stamp(worldPosition, radius, strength, Vector3.forward, 1f);
        }

        public void Stamp(Vector3 worldPosition, float radius, float strength, Vector3 forward, float aspect)
        {
            if (profile == null || stampMaterial == null) return;
            EnsureTextures();
            float size = Mathf.Max(0.01f, profile.TrailWorldSize);
            // Maps world position to mask UV. With size 40 and centre (100,200), world x 110 gives
            // (110−100)/40+0.5 = 0.75.
            Vector2 local = new Vector2(
                (worldPosition.x - worldCenter.x) / size + 0.5f,
                (worldPosition.z - worldCenter.y) / size + 0.5f);
            // A 5% margin past each edge still lets stamps that straddle the border draw.
            if (local.x < -0.05f || local.y < -0.05f || local.x > 1.05f || local.y > 1.05f)
                return;

            stampMaterial.SetVector(StampCenterId, new Vector4(local.x, local.y, 0f, 0f));
            // Radius is converted to UV units: a 2 m radius on a 40 m mask gives 0.05.
            stampMaterial.SetFloat(StampRadiusId, Mathf.Max(0.001f, radius / size));
            stampMaterial.SetFloat(StampStrengthId, Mathf.Clamp01(strength));
            Vector2 direction = new Vector2(forward.x, forward.z).normalized;
            // Vector2.normalized returns zero for a vertical or zero forward, so the direction
            // falls back to +Z.
            if (direction.sqrMagnitude < 0.001f) direction = Vector2.up;
            stampMaterial.SetVector(StampDirectionId, new Vector4(direction.x, direction.y, 0f, 0f));
            stampMaterial.SetFloat(StampAspectId, Mathf.Max(1f, aspect));
            // Reads current and writes scratch, because a texture cannot be both source and
            // target; the swap then makes the result current.
            Graphics.Blit(current, scratch, stampMaterial);
            SwapTextures();
            PublishGlobals();
        }

        public void Clear()
        {
            EnsureTextures();
            ClearTexture(current);
            ClearTexture(scratch);
            PublishGlobals();
        }

        /// <summary>
        /// Only the first call after creation or release does work. Resolution is clamped to
        /// 128–1024, and single-channel half float is used where supported, otherwise ARGB32.
        /// </summary>
        private void EnsureTextures()
        {
            if (profile == null || initialized) return;
            int resolution = Mathf.Clamp(profile.TrailResolution, 128, 1024);
            RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf)
                ? RenderTextureFormat.RHalf
                : RenderTextureFormat.ARGB32;

            current = CreateTexture("Fantasy Snow Tracks A", resolution, format);
            scratch = CreateTexture("Fantasy Snow Tracks B", resolution, format);
            // The centre starts on the texel grid, and later scrolls move in whole texels, so mask
            // texels stay fixed to world positions.
            worldCenter = followTarget != null
                ? SnapToTexel(new Vector2(followTarget.position.x, followTarget.position.z), profile.TrailWorldSize, resolution)
                : Vector2.zero;
            fadeAccumulator = 0f;
            initialized = true;
            // initialized must already be true here, because Clear calls EnsureTextures again and
            // would otherwise recurse.
            Clear();
        }

        private static RenderTexture CreateTexture(string name, int resolution, RenderTextureFormat format)
        {
            RenderTexture texture = new RenderTexture(resolution, resolution, 0, format, RenderTextureReadWrite.Linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                autoGenerateMips = false
            };
            texture.Create();
            return texture;
        }

        private void ScrollAndRefill(Vector2 nextCenter, float deltaTime)
        {
            // Before textures exist, or with no update material, the centre simply jumps to the
            // target and no content moves.
            if (!initialized || updateMaterial == null)
            {
                worldCenter = nextCenter;
                return;
            }

            float size = Mathf.Max(0.01f, profile.TrailWorldSize);
            int resolution = Mathf.Max(1, current.width);
            float texelSize = size / resolution;
            Vector2 delta = nextCenter - worldCenter;
            // A jump beyond 46% of the mask width, for example 18.4 m on a 40 m mask, discards the
            // old tracks: the mask is re-snapped and cleared instead of scrolled.
            float teleportDistance = size * 0.46f;
            if (delta.magnitude > teleportDistance)
            {
                worldCenter = SnapToTexel(nextCenter, size, resolution);
                Clear();
                return;
            }

            // The recentre distance is held between one texel and 35% of the mask width.
            float recentreDistance = Mathf.Clamp(profile.TrailRecentreDistance, texelSize, size * 0.35f);
            Vector2 scroll = CalculateQuantizedScroll(delta, size, resolution, recentreDistance);
            fadeAccumulator += Mathf.Max(0f, profile.TrailRefillPerSecond) * Mathf.Max(0f, deltaTime);
            // Fade is applied only in whole 1/255 steps. At 0.5 per second and 0.016 s, 0.008
            // gives floor(2.04) = 2 steps, or about 0.00784, and about 0.00016 carries over.
            float fade = Mathf.Floor(fadeAccumulator / (1f / 255f)) * (1f / 255f);
            if (fade > 0f) fadeAccumulator -= fade;

            // Skips the blit when the scroll is under a tenth of a texel and there is no fade.
            if (scroll.sqrMagnitude < texelSize * texelSize * 0.01f && fade <= 0f)
                return;

            Vector2 uvOffset = scroll / size;
            updateMaterial.SetVector(UvOffsetId, new Vector4(uvOffset.x, uvOffset.y, 0f, 0f));
            updateMaterial.SetFloat(FadeId, fade);
            Graphics.Blit(current, scratch, updateMaterial);
            SwapTextures();
            // Advances by the quantized scroll rather than to the target, which keeps the centre
            // on the texel grid.
            worldCenter += scroll;
        }

        private static Vector2 SnapToTexel(Vector2 position, float worldSize, int resolution)
        {
            float texel = Mathf.Max(0.0001f, worldSize / Mathf.Max(1, resolution));
            return new Vector2(Mathf.Round(position.x / texel) * texel, Mathf.Round(position.y / texel) * texel);
        }

        /// <summary>
        /// Returns zero while the target is within the recentre distance. Otherwise it backs off
        /// half that distance and rounds to whole texels. With size 40 and resolution 512 the texel
        /// is 0.078125; a delta of (5,0) with recentre 4 becomes 3, rounded to 38 texels, or
        /// 2.96875.
        /// </summary>
        public static Vector2 CalculateQuantizedScroll(Vector2 targetDelta, float worldSize, int resolution, float recentreDistance)
        {
            if (targetDelta.magnitude <= recentreDistance) return Vector2.zero;
            float texel = Mathf.Max(0.0001f, worldSize / Mathf.Max(1, resolution));
            Vector2 shifted = targetDelta - targetDelta.normalized * recentreDistance * 0.5f;
            return new Vector2(Mathf.Round(shifted.x / texel) * texel, Mathf.Round(shifted.y / texel) * texel);
        }

        private void PublishGlobals()
        {
            if (profile == null || current == null) return;
            float size = Mathf.Max(0.01f, profile.TrailWorldSize);
            Shader.SetGlobalTexture(TrackMaskId, current);
            // The vector is packed as xy = centre, z = size, w = 1/size.
            Shader.SetGlobalVector(TrackCenterSizeId, new Vector4(worldCenter.x, worldCenter.y, size, 1f / size));
        }

        private void SwapTextures()
        {
            RenderTexture oldCurrent = scratch;
            scratch = current;
            current = oldCurrent;
        }

        private static void ClearTexture(RenderTexture texture)
        {
            if (texture == null) return;
            // Restores the previously active target so that later rendering is not redirected into
            // the mask.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = texture;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ReleaseTextures()
        {
            ReleaseTexture(ref current);
            ReleaseTexture(ref scratch);
            // Resetting the flag lets the next EnsureTextures recreate both textures.
            initialized = false;
        }

        private static void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release();
            // Release frees the GPU memory, and Destroy then removes the RenderTexture object
            // itself.
            Destroy(texture);
            texture = null;
        }
    }
}
