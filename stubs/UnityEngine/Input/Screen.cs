// Stand-in for the engine: Screen, Display and Cursor, written from the game's calls. A 1920x1080 window on a
// 1920x1080 display; SetResolution keeps the values it is given.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        internal static void ResetState()
        {
            SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Width and height change at once in this stub. In the engine, a resolution switch takes
        /// effect only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }
    }

    public partial class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
