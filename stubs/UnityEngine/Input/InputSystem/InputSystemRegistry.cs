// Stand-in for the Input System package: the InputSystem entry point, written from the game's calls. It keeps the
// layouts registered with it and the devices a test adds (AddDevice / RemoveDevice); nothing adds a device by
// itself, and an added device is not matched against the layouts.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        static readonly Dictionary<string, (Type type, InputDeviceMatcher? matches)> layouts = new Dictionary<string, (Type, InputDeviceMatcher?)>();
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();

        public static void RegisterLayout<T>(string name = null, InputDeviceMatcher? matches = null) where T : InputControl
        {
            layouts[name ?? typeof(T).Name] = (typeof(T), matches);
        }

        public static IEnumerable<string> ListLayouts() => layouts.Keys;

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_Devices.ToArray());

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            if (name != null) device.name = name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!s_Devices.Contains(device)) s_Devices.Add(device);
        }

        public static void RemoveDevice(InputDevice device) => s_Devices.Remove(device);

        // The current device of a kind is the one of that kind added last.
        internal static TDevice Current<TDevice>() where TDevice : InputDevice
        {
            for (int i = s_Devices.Count - 1; i >= 0; i--)
                if (s_Devices[i] is TDevice device) return device;
            return null;
        }

        internal static TDevice[] All<TDevice>() where TDevice : InputDevice => s_Devices.FindAll(d => d is TDevice).ConvertAll(d => (TDevice)d).ToArray();

        internal static void ResetState()
        {
            layouts.Clear();
            s_Devices.Clear();
        }
    }
}
