// Stand-in for the Unity engine: uGUI controls, written from the game's calls. Nothing is clicked or typed;
// values change only when the game sets them, and listeners run when the game invokes the events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
        public bool interactable = true;

        /// <summary>
        /// Only records the object as the event system's selection; unlike Unity, no deselect or
        /// select event reaches the old or new object.
        /// </summary>
        public virtual void Select()
        {
            if (UnityEngine.EventSystems.EventSystem.current != null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    // A listener list for the one-argument control events.
    public class ValueEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> call) { if (call != null) listeners.Add(call); }
        public void Invoke(T value) { foreach (Action<T> call in listeners.ToArray()) call(value); }
    }

    public partial class Slider : Selectable
    {
        public class SliderEvent : ValueEvent<float> { }

        private float value_;

        public float minValue;
        public float maxValue = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => value_;
            set
            {
                float next = Mathf.Clamp(value, minValue, maxValue);
                if (next == value_) return;
                value_ = next;
                onValueChanged.Invoke(next);
            }
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }
    }

    public partial class InputField : Selectable
    {
        public class OnChangeEvent : ValueEvent<string> { }
        public class SubmitEvent : ValueEvent<string> { }

        private string text_ = string.Empty;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>
        /// Always false, where Unity reports true while the field holds keyboard focus.
        /// </summary>
        public bool isFocused => false;

        public string text
        {
            get => text_;
            set
            {
                string next = value ?? string.Empty;
                if (next == text_) return;
                text_ = next;
                onValueChanged.Invoke(next);
            }
        }
    }
}
