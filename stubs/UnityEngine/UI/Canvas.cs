// Stand-in for the Unity engine: canvases, written from the game's calls. They hold settings and draw nothing.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        private float alpha_ = 1f;

        public float alpha { get => alpha_; set => alpha_ = Mathf.Clamp01(value); }
        public bool interactable = true;
    }
}
