// Stand-in for the Input System package: controls, written from the game's calls. A control belongs to a device
// and has a path under it; no hardware is attached, so a control reads its resting value (0) until a test sets one
// with InputState.Change.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal InputControl m_Parent;
        internal InputDevice m_Device;

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string layout { get; internal set; }
        public bool noisy { get; internal set; }
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public string path => m_Parent == null ? "/" + name : m_Parent.path + "/" + name;

        public abstract object ReadValueAsObject();

        // A path such as "leftStick/x", relative to this control; null when there is none.
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            InputControl current = this;
            foreach (string part in path.Split('/'))
            {
                InputControl next = null;
                foreach (InputControl child in current.m_Children)
                    if (string.Equals(child.name, part, StringComparison.OrdinalIgnoreCase)) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current as TControl;
        }

        // Adds a child control of this one (building a device's control tree).
        internal T AddChild<T>(string childName, string childLayout, string childDisplayName = null) where T : InputControl, new()
        {
            var control = new T { name = childName, layout = childLayout, displayName = childDisplayName ?? childName, m_Parent = this };
            m_Children.Add(control);
            control.AttachTo(m_Device);
            return control;
        }

        void AttachTo(InputDevice owner)
        {
            m_Device = owner;
            foreach (InputControl child in m_Children) child.AttachTo(owner);
        }

        internal void Collect(List<InputControl> into)
        {
            into.Add(this);
            foreach (InputControl child in m_Children) child.Collect(into);
        }
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // An axis holds the value last given to it by InputState.Change (0 at rest). A change counts as new input in
    // the next frame the player loop runs (Time.frameCount + 1), as queued input events do.
    public partial class AxisControl : InputControl<float>
    {
        float m_Value, m_ValueBeforeFrame;
        int m_ChangedFrame = -1;

        public override float ReadValue() => m_Value;

        internal float valueBeforeFrame => m_ChangedFrame == Time.frameCount ? m_ValueBeforeFrame : m_Value;
        // A delta (mouse motion, scroll) counts only in the frame it was given.
        internal float givenThisFrame => m_ChangedFrame == Time.frameCount ? m_Value : 0f;

        internal void SetValue(float value)
        {
            int frame = Time.frameCount + 1;
            if (m_ChangedFrame != frame) m_ValueBeforeFrame = m_Value;
            m_Value = value;
            m_ChangedFrame = frame;
            if (m_Device != null) m_Device.m_UpdatedFrame = frame;
        }
    }

    public partial class ButtonControl : AxisControl
    {
        public bool isPressed => ReadValue() >= 0.5f;
        // True in the one frame in which the button went from released to pressed.
        public bool wasPressedThisFrame => isPressed && valueBeforeFrame < 0.5f;
        internal bool wasReleasedThisFrame => !isPressed && valueBeforeFrame >= 0.5f;
    }

    public partial class KeyControl : ButtonControl { }

    public partial class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }

        public Vector2Control()
        {
            x = AddChild<AxisControl>("x", "Axis", "X");
            y = AddChild<AxisControl>("y", "Axis", "Y");
        }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
    }

    // The four direction buttons that sticks and d-pads share.
    public abstract class DirectionalControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        protected DirectionalControl()
        {
            up = AddChild<ButtonControl>("up", "Button", "Up");
            down = AddChild<ButtonControl>("down", "Button", "Down");
            left = AddChild<ButtonControl>("left", "Button", "Left");
            right = AddChild<ButtonControl>("right", "Button", "Right");
        }
    }

    public class StickControl : DirectionalControl { }

    public partial class DpadControl : DirectionalControl
    {

        public override Vector2 ReadValue() =>
            new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}
