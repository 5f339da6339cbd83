// Stand-in for the engine: the legacy Input class and touches, written from the game's calls. It reads the Input
// System stand-in's current Keyboard, Mouse and Touchscreen, as a player with both input back-ends does: with no
// device nothing is pressed, axes rest at 0 and there are no touches. "Down" and "Up" are the press and release
// edges of the current frame, as the devices' wasPressedThisFrame counts them.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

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
        // The default input settings scale a pixel of mouse motion or a wheel notch to 0.1 of an axis.
        const float MouseAxisScale = 0.1f;

        public static bool multiTouchEnabled { get; set; } = true;
        public static Vector3 mousePosition => Mouse.current is { } mouse ? (Vector3)mouse.position.ReadValue() : Vector3.zero;
        public static int touchCount => Touches().Count;

        public static Touch GetTouch(int index)
        {
            List<(int finger, TouchControl control)> touches = Touches();
            if (index < 0 || index >= touches.Count) throw new ArgumentException("Index out of bounds.");
            (int finger, TouchControl touch) = touches[index];
            var delta = new Vector2(touch.position.x.ReadValue() - touch.position.x.valueBeforeFrame,
                touch.position.y.ReadValue() - touch.position.y.valueBeforeFrame);
            TouchPhase phase = touch.press.wasPressedThisFrame ? TouchPhase.Began
                : touch.press.wasReleasedThisFrame ? TouchPhase.Ended
                : delta != Vector2.zero ? TouchPhase.Moved : TouchPhase.Stationary;
            return new Touch { fingerId = finger, position = touch.position.ReadValue(), deltaPosition = delta, phase = phase };
        }

        public static bool GetKey(KeyCode key) => Key(key)?.isPressed == true;
        public static bool GetKeyDown(KeyCode key) => Key(key)?.wasPressedThisFrame == true;
        public static bool GetMouseButton(int button) => MouseButton(button)?.isPressed == true;
        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame == true;
        public static bool GetMouseButtonUp(int button) => MouseButton(button)?.wasReleasedThisFrame == true;

        // Horizontal and Vertical from the arrows and WASD; the mouse axes from its motion and wheel this frame.
        public static float GetAxisRaw(string axisName)
        {
            Mouse mouse = Mouse.current;
            switch (axisName)
            {
                case "Horizontal": return KeyAxis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return KeyAxis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return mouse == null ? 0f : mouse.delta.x.givenThisFrame * MouseAxisScale;
                case "Mouse Y": return mouse == null ? 0f : mouse.delta.y.givenThisFrame * MouseAxisScale;
                case "Mouse ScrollWheel": return mouse == null ? 0f : mouse.scroll.y.givenThisFrame * MouseAxisScale;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float KeyAxis(KeyCode positive, KeyCode positiveAlt, KeyCode negative, KeyCode negativeAlt) =>
            (GetKey(positive) || GetKey(positiveAlt) ? 1f : 0f) - (GetKey(negative) || GetKey(negativeAlt) ? 1f : 0f);

        // A KeyCode's key on the current keyboard, by its Input System control name: Alpha1 is "1", Keypad1 "numpad1",
        // Return "enter", LeftControl "leftCtrl", and the rest their own name starting in lower case (W "w", F1 "f1").
        static KeyControl Key(KeyCode key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || key == KeyCode.None) return null;
            string name = key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? (key - KeyCode.Alpha0).ToString()
                : key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9 ? "numpad" + (key - KeyCode.Keypad0)
                : key == KeyCode.Return ? "enter"
                : key == KeyCode.LeftControl ? "leftCtrl"
                : char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1);
            return keyboard.TryGetChildControl<KeyControl>(name);
        }

        static ButtonControl MouseButton(int button) =>
            button == 0 ? Mouse.current?.leftButton : button == 1 ? Mouse.current?.rightButton : null;

        // The fingers down now or lifted this frame (a lifted finger is reported once, as Ended).
        static List<(int finger, TouchControl control)> Touches()
        {
            var touches = new List<(int, TouchControl)>();
            if (Touchscreen.current is { } screen)
                for (int i = 0; i < screen.touches.Count; i++)
                    if (screen.touches[i].press.isPressed || screen.touches[i].press.wasReleasedThisFrame) touches.Add((i, screen.touches[i]));
            return touches;
        }
    }
}
