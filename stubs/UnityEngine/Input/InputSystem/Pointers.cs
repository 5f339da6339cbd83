// Stand-in for the Input System package: the mouse and the touchscreen, the devices the legacy Input class reads
// for its mouse buttons, pointer position and touches.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // Position in screen pixels; delta (pointer motion) and scroll (wheel notches) count in the frame they are given.
    public partial class Mouse : InputDevice
    {
        public static Mouse current => InputSystem.Current<Mouse>();

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        public Mouse() : base("Mouse")
        {
            position = AddChild<Vector2Control>("position", "Vector2", "Position");
            delta = AddChild<Vector2Control>("delta", "Vector2", "Delta");
            scroll = AddChild<Vector2Control>("scroll", "Vector2", "Scroll");
            leftButton = AddChild<ButtonControl>("leftButton", "Button", "Left Button");
            rightButton = AddChild<ButtonControl>("rightButton", "Button", "Right Button");
        }
    }

    // Ten fingers; a finger touches while its press is down.
    public partial class Touchscreen : InputDevice
    {
        public static Touchscreen current => InputSystem.Current<Touchscreen>();

        readonly TouchControl[] m_Touches = new TouchControl[10];
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(m_Touches);

        public Touchscreen() : base("Touchscreen")
        {
            for (int i = 0; i < m_Touches.Length; i++) m_Touches[i] = AddChild<TouchControl>("touch" + i, "Touch", "Touch #" + i);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class TouchControl : InputControl<Vector2>
    {
        public ButtonControl press { get; }
        public Vector2Control position { get; }

        public TouchControl()
        {
            press = AddChild<ButtonControl>("press", "Button", "Press");
            position = AddChild<Vector2Control>("position", "Vector2", "Position");
        }

        public override Vector2 ReadValue() => position.ReadValue();
    }
}
