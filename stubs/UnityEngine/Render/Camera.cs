// Stand-in for the Unity engine: cameras, written from the game's calls. A camera keeps its settings and
// renders nothing; its projections are real math over its transform, field of view and the screen size.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask = -1;
        public float depth;
        public bool orthographic;
        public float orthographicSize = 5f;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture;
        public bool allowMSAA = true;
        private float aspect_ = -1f;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in allCameras)
                {
                    if (camera.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        // The enabled cameras of active objects.
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera != null && camera.isActiveAndEnabled) list.Add(camera);
                }
                return list.ToArray();
            }
        }

        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(TargetWidth * rect.width));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(TargetHeight * rect.height));
        public Rect pixelRect => new Rect(TargetWidth * rect.x, TargetHeight * rect.y, pixelWidth, pixelHeight);

        public float aspect
        {
            get => aspect_ > 0f ? aspect_ : (float)pixelWidth / pixelHeight;
            set => aspect_ = value;
        }

        /// <summary>
        /// Both reset calls do nothing here, because this stub keeps no custom projection or
        /// world-to-camera matrix; every projection is worked out from the fields. In Unity, these
        /// calls drop matrices that a script has set.
        /// </summary>
        public void ResetProjectionMatrix() { }

        private float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>
        /// Position and rotation are copied, but the layer and scene are not, unlike Unity's
        /// CopyFrom, which also moves the camera to the other camera's layer and scene.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            depth = other.depth; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            rect = other.rect; targetTexture = other.targetTexture; allowMSAA = other.allowMSAA;
            aspect_ = other.aspect_;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>
        /// Nothing is drawn, and targetTexture is left untouched, unlike Unity, where Render draws
        /// the camera's view into its target at once.
        /// </summary>
        public void Render() { }
        public void ResetWorldToCameraMatrix() { }

        // Camera space here: x right, y up, z forward along the view, from the camera's own transform (scale ignored).
        private Vector3 ToCameraSpace(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 FromCameraSpace(Vector3 local) => transform.position + transform.rotation * local;

        private Vector2 HalfExtentsAt(float distance)
        {
            float halfHeight = orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(halfHeight * aspect, halfHeight);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToCameraSpace(position);
            float distance = orthographic ? 1f : local.z;
            if (Mathf.Approximately(distance, 0f)) distance = 1e-5f;
            Vector2 half = HalfExtentsAt(distance);
            return new Vector3(local.x / half.x * 0.5f + 0.5f, local.y / half.y * 0.5f + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtentsAt(position.z);
            return FromCameraSpace(new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + position.x * pixels.width, pixels.y + position.y * pixels.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point into the view.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Vector3 p = camera.transform.position;
            Quaternion r = camera.transform.rotation;
            Vector3 forward = r * Vector3.forward;
            Vector3 NearPoint(float vx, float vy) => camera.ViewportToWorldPoint(new Vector3(vx, vy, camera.nearClipPlane));
            Vector3 FarPoint(float vx, float vy) => camera.ViewportToWorldPoint(new Vector3(vx, vy, camera.farClipPlane));
            Vector3 bl = NearPoint(0f, 0f), tl = NearPoint(0f, 1f), tr = NearPoint(1f, 1f), br = NearPoint(1f, 0f);
            Vector3 fbl = FarPoint(0f, 0f), ftl = FarPoint(0f, 1f), ftr = FarPoint(1f, 1f), fbr = FarPoint(1f, 0f);
            planes[0] = new Plane(Vector3.Cross(tl - bl, fbl - bl).normalized, bl);
            planes[1] = new Plane(Vector3.Cross(fbr - br, tr - br).normalized, br);
            planes[2] = new Plane(Vector3.Cross(fbl - bl, br - bl).normalized, bl);
            planes[3] = new Plane(Vector3.Cross(tr - tl, ftl - tl).normalized, tl);
            planes[4] = new Plane(forward, bl);
            planes[5] = new Plane(-forward, fbl);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (plane.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }
}
