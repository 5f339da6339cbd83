// Stand-in for the Input System package: the InputSystem entry point, written from the game's calls. It keeps the
// layouts registered with it; no device ever arrives to match them.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        static readonly Dictionary<string, (Type type, InputDeviceMatcher? matches)> layouts = new Dictionary<string, (Type, InputDeviceMatcher?)>();

        public static void RegisterLayout<T>(string name = null, InputDeviceMatcher? matches = null) where T : InputControl
        {
            layouts[name ?? typeof(T).Name] = (typeof(T), matches);
        }

        public static IEnumerable<string> ListLayouts() => layouts.Keys;

        internal static void ResetState() => layouts.Clear();
    }
}
