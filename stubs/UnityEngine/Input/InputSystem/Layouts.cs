// Stand-in for the Input System package: layouts, device descriptions and matchers, written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class InputControlAttribute : Attribute
    {
        public string name { get; set; }
        public string layout { get; set; }
        public string format { get; set; }
        public uint offset { get; set; } = uint.MaxValue;
        public uint bit { get; set; } = uint.MaxValue;
        public string parameters { get; set; }
        public string displayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class InputControlLayoutAttribute : Attribute
    {
        public Type stateType { get; set; }
        public string displayName { get; set; }
    }

    public partial struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string product { get; set; }
    }

    // Conditions a device description must meet; each With... call returns a copy with one more condition.
    public partial struct InputDeviceMatcher
    {
        List<(string key, object value, bool regex)> m_Patterns;

        public IReadOnlyList<(string key, object value, bool regex)> patterns =>
            m_Patterns ?? new List<(string, object, bool)>();

        public InputDeviceMatcher WithInterface(string pattern, bool supportRegex = true) => With("interface", pattern, supportRegex);
        public InputDeviceMatcher WithProduct(string pattern, bool supportRegex = true) => With("product", pattern, supportRegex);
        public InputDeviceMatcher WithCapability<TValue>(string path, TValue value) => With(path, value, false);

        InputDeviceMatcher With(string key, object value, bool regex)
        {
            var copy = m_Patterns == null ? new List<(string, object, bool)>() : new List<(string, object, bool)>(m_Patterns);
            copy.Add((key, value, regex));
            return new InputDeviceMatcher { m_Patterns = copy };
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public partial struct FourCC
    {
        /// <summary>
        /// Nothing in this stub reads the packed code. The Input System's FourCC also converts to
        /// int and prints its four characters.
        /// </summary>
        private readonly int code;
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ')
        {
            code = (a << 24) | (b << 16) | (c << 8) | d;
        }
    }

    // A read-only view of an array.
    public partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array) { m_Array = array; }

        public int Count => m_Array?.Length ?? 0;
        /// <summary>
        /// An index out of range throws IndexOutOfRangeException here, and a default view with no
        /// array throws NullReferenceException. The Input System's ReadOnlyArray throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => m_Array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? new TValue[0])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
        UnityEngine.InputSystem.Utilities.FourCC format { get; }
    }
}
