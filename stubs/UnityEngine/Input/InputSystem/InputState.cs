// Stand-in for the Input System package: InputState.Change, the test-facing way to feed a control a value.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.LowLevel
{
    public static partial class InputState
    {
        // An axis or button takes a float, a stick or other two-axis control a Vector2. The value reads back at once;
        // as an edge (wasPressedThisFrame, wasUpdatedThisFrame) it counts in the next frame.
        public static void Change<TState>(InputControl control, TState state) where TState : struct
        {
            if (control is AxisControl axis && state is float value) axis.SetValue(value);
            else if (control is Vector2Control pair && state is Vector2 xy) { pair.x.SetValue(xy.x); pair.y.SetValue(xy.y); }
            else throw new ArgumentException("A " + control?.GetType().Name + " does not take a " + typeof(TState).Name + ".");
        }
    }
}
