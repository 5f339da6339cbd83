// Stand-in for the Unity engine: render textures, written from the game's calls. Nothing is rendered into them:
// they keep their settings and the colour they were last cleared to.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, RFloat = 14, RHalf = 15, RGHalf = 25 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();
        private bool created;
        internal Color clearColor = new Color(0f, 0f, 0f, 0f);
        internal bool isTemporary;

        public static RenderTexture active { get; set; }

        public int depth;
        public RenderTextureFormat format;
        public bool useMipMap;
        public bool autoGenerateMips = true;
        public bool sRGB;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            width_ = width;
            height_ = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
        }

        public bool Create() { created = true; return true; }
        public void Release() { created = false; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        // Reuses a released temporary texture of the same size and format, as the pool does.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < temporaryPool.Count; i++)
            {
                RenderTexture pooled = temporaryPool[i];
                if (pooled.width == width && pooled.height == height && pooled.depth == depthBuffer && pooled.format == format)
                {
                    temporaryPool.RemoveAt(i);
                    return pooled;
                }
            }
            var texture = new RenderTexture(width, height, depthBuffer, format, readWrite) { isTemporary = true, name = "TempBuffer" };
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temp.isTemporary || temporaryPool.Contains(temp)) return;
            if (active == temp) active = null;
            temporaryPool.Add(temp);
        }
    }

    public static class Graphics
    {
        // A blit carries the source's clear colour; no material runs here.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, where dest becomes RenderTexture.active after a blit, the active
            // texture is left unchanged here.
            if (dest != null && source is RenderTexture from) dest.clearColor = from.clearColor;
        }

        public static void Blit(Texture source, RenderTexture dest, Material material) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material material, int pass) => Blit(source, dest);
        /// <summary>
        /// Every DrawMeshInstanced overload here has an empty body: nothing is drawn and no
        /// argument is checked, unlike Unity, which renders the instances.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            UnityEngine.Rendering.ShadowCastingMode castShadows) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            UnityEngine.Rendering.ShadowCastingMode castShadows, bool receiveShadows) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            UnityEngine.Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            UnityEngine.Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties,
            UnityEngine.Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera, UnityEngine.Rendering.LightProbeUsage lightProbeUsage) { }
    }

    public static class GL
    {
        // Clears the active render texture's colour; depth is not kept.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            // With no active render texture nothing happens here, unlike Unity, which then clears
            // the screen.
            if (clearColor && RenderTexture.active != null) RenderTexture.active.clearColor = backgroundColor;
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => Clear(clearDepth, clearColor, backgroundColor);
    }
}
