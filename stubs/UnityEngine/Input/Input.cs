// Stand-in for the engine: the legacy Input class and touches, written from the game's calls. Nothing is
// attached here: no key or mouse button is pressed, axes rest at 0 and there are no touches.
using System;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static partial class Input
    {
        public static bool multiTouchEnabled { get; set; } = true;
        public static Vector3 mousePosition => Vector3.zero;
        public static int touchCount => 0;

        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxisRaw(string axisName) => 0f;
    }
}
