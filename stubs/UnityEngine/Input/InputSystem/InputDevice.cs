// Stand-in for the Input System package: devices, written from the game's calls. No device is attached by itself:
// a device is there only once a test adds it with InputSystem.AddDevice; until then every current device is null
// and every device list is empty.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public partial class InputDevice : InputControl
    {
        public InputDevice() { m_Device = this; }

        // A device kind named by its layout ("Gamepad", "Keyboard" ...).
        internal InputDevice(string kind) : this() { name = layout = displayName = kind; }

        internal int m_UpdatedFrame = -1;

        public InputDeviceDescription description { get; internal set; }
        public bool wasUpdatedThisFrame => m_UpdatedFrame == Time.frameCount;

        public IReadOnlyList<InputControl> allControls
        {
            get
            {
                var all = new List<InputControl>();
                foreach (InputControl child in m_Children) child.Collect(all);
                return all;
            }
        }

        public override object ReadValueAsObject() => null;
    }

    public partial class Gamepad : InputDevice
    {
        /// <summary>
        /// Here the current Gamepad is simply the one added last. In the Input System, a device
        /// also becomes current when it receives input, so current can move between pads without
        /// any device being added or removed.
        /// </summary>
        public static Gamepad current => InputSystem.Current<Gamepad>();
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(InputSystem.All<Gamepad>());

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }

        public Gamepad() : base("Gamepad")
        {
            dpad = AddChild<DpadControl>("dpad", "Dpad", "D-Pad");
            buttonSouth = AddChild<ButtonControl>("buttonSouth", "Button", "Button South");
            buttonEast = AddChild<ButtonControl>("buttonEast", "Button", "Button East");
            buttonWest = AddChild<ButtonControl>("buttonWest", "Button", "Button West");
            buttonNorth = AddChild<ButtonControl>("buttonNorth", "Button", "Button North");
            leftShoulder = AddChild<ButtonControl>("leftShoulder", "Button", "Left Shoulder");
            rightShoulder = AddChild<ButtonControl>("rightShoulder", "Button", "Right Shoulder");
            leftTrigger = AddChild<ButtonControl>("leftTrigger", "Button", "Left Trigger");
            rightTrigger = AddChild<ButtonControl>("rightTrigger", "Button", "Right Trigger");
            startButton = AddChild<ButtonControl>("start", "Button", "Start");
            selectButton = AddChild<ButtonControl>("select", "Button", "Select");
            leftStick = AddChild<StickControl>("leftStick", "Stick", "Left Stick");
            rightStick = AddChild<StickControl>("rightStick", "Stick", "Right Stick");
        }
    }

    public partial class Joystick : InputDevice
    {
        public static Joystick current => InputSystem.Current<Joystick>();
        public static ReadOnlyArray<Joystick> all => new ReadOnlyArray<Joystick>(InputSystem.All<Joystick>());

        public StickControl stick { get; }
        public ButtonControl trigger { get; }

        public Joystick() : base("Joystick")
        {
            trigger = AddChild<ButtonControl>("trigger", "Button", "Trigger");
            stick = AddChild<StickControl>("stick", "Stick", "Stick");
        }
    }

    // A key for each key the game names, by Input System control name ("a", "1", "numpad1", "f1", "space" ...).
    public partial class Keyboard : InputDevice
    {
        /// <summary>
        /// This stub has only these keys, plus letters, digits, numpad digits and f1 to f12.
        /// Looking up any other key, such as rightCtrl or backspace, finds no control. The Input
        /// System keyboard has a control for every key.
        /// </summary>
        static readonly string[] s_NamedKeys =
        {
            "space", "enter", "escape", "tab", "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl",
            "pageUp", "pageDown", "upArrow", "downArrow", "leftArrow", "rightArrow"
        };

        public static Keyboard current => InputSystem.Current<Keyboard>();

        public KeyControl pageUpKey => TryGetChildControl<KeyControl>("pageUp");
        public KeyControl pageDownKey => TryGetChildControl<KeyControl>("pageDown");
        public KeyControl rKey => TryGetChildControl<KeyControl>("r");
        public KeyControl sKey => TryGetChildControl<KeyControl>("s");
        public KeyControl uKey => TryGetChildControl<KeyControl>("u");
        public KeyControl wKey => TryGetChildControl<KeyControl>("w");

        public Keyboard() : base("Keyboard")
        {
            foreach (string key in s_NamedKeys) AddChild<KeyControl>(key, "Key");
            for (char letter = 'a'; letter <= 'z'; letter++) AddChild<KeyControl>(letter.ToString(), "Key", char.ToUpperInvariant(letter).ToString());
            for (int digit = 0; digit <= 9; digit++)
            {
                AddChild<KeyControl>(digit.ToString(), "Key");
                AddChild<KeyControl>("numpad" + digit, "Key");
            }
            for (int f = 1; f <= 12; f++) AddChild<KeyControl>("f" + f, "Key", "F" + f);
        }
    }
}
