/*
 * Lets Unity's Input System read a specific HID gamepad on macOS by describing its 17-byte input
 * report. The explicit-layout state struct maps those bytes to controls: four d-pad bytes, eight
 * face, shoulder and trigger bytes, a menu bit, and two pairs of signed stick bytes. A Gamepad
 * subclass ties that struct to a layout. A static method registers the layout early in startup
 * with a device matcher, so a matching device is created as that gamepad type rather than as a
 * generic HID device.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace DradeRa.ControllerInput
{
    /// <summary>
    /// Size 17 covers offsets 0 through 16, one byte per field, so the struct lines up with the
    /// report as the control attributes read it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 17)]
    internal struct NimbusOriginalMacState : IInputStateTypeInfo
    {
        /// <summary>
        /// Declares the state format as HID, the format code this layout's state is read under.
        /// </summary>
        public FourCC format => new FourCC('H', 'I', 'D', ' ');

        /// <summary>
        /// Child offsets are relative to the dpad control at byte 0, so each d-pad direction gives
        /// its byte index as offset. BYTE normalizes 0-255 to 0..1.
        /// </summary>
        [FieldOffset(0)]
        [InputControl(name = "dpad", layout = "Dpad")]
        [InputControl(name = "dpad/up", layout = "Button", format = "BYTE", offset = 0)]
        public byte dpadUp;

        /// <summary>
        /// As with up, this offset is counted from the dpad control at byte 0, so offset 1 lands on
        /// this byte.
        /// </summary>
        [FieldOffset(1)]
        [InputControl(name = "dpad/right", layout = "Button", format = "BYTE", offset = 1)]
        public byte dpadRight;

        [FieldOffset(2)]
        [InputControl(name = "dpad/down", layout = "Button", format = "BYTE", offset = 2)]
        public byte dpadDown;

        [FieldOffset(3)]
        [InputControl(name = "dpad/left", layout = "Button", format = "BYTE", offset = 3)]
        public byte dpadLeft;

        /// <summary>
        /// The displayName values label the south, east, west and north buttons A, B, X and Y.
        /// </summary>
        [FieldOffset(4)]
        [InputControl(name = "buttonSouth", layout = "Button", format = "BYTE", displayName = "A")]
        public byte buttonSouth;

        [FieldOffset(5)]
        [InputControl(name = "buttonEast", layout = "Button", format = "BYTE", displayName = "B")]
        public byte buttonEast;

        [FieldOffset(6)]
        [InputControl(name = "buttonWest", layout = "Button", format = "BYTE", displayName = "X")]
        public byte buttonWest;

        [FieldOffset(7)]
        [InputControl(name = "buttonNorth", layout = "Button", format = "BYTE", displayName = "Y")]
        public byte buttonNorth;

        [FieldOffset(8)]
        [InputControl(name = "leftShoulder", layout = "Button", format = "BYTE")]
        public byte leftShoulder;

        [FieldOffset(9)]
        [InputControl(name = "rightShoulder", layout = "Button", format = "BYTE")]
        public byte rightShoulder;

        /// <summary>
        /// Triggers use the Button layout with BYTE format, so raw 0-255 reads as an analog 0..1
        /// value.
        /// </summary>
        [FieldOffset(10)]
        [InputControl(name = "leftTrigger", layout = "Button", format = "BYTE")]
        public byte leftTrigger;

        [FieldOffset(11)]
        [InputControl(name = "rightTrigger", layout = "Button", format = "BYTE")]
        public byte rightTrigger;

        /// <summary>
        /// Only bit 0 of byte 12 drives the menu control; the other seven bits of this byte are not
        /// mapped.
        /// </summary>
        [FieldOffset(12)]
        [InputControl(name = "startButton", layout = "Button", format = "BIT", bit = 0, displayName = "Menu")]
        public byte menu;

        /// <summary>
        /// VC2B reads two signed bytes, X at offset 0 (byte 13) and Y at offset 1 (byte 14). The
        /// direction buttons clamp one half of the range and invert the negative halves: raw -128
        /// normalizes to -1, so left reads 1 and right reads 0.
        /// </summary>
        [FieldOffset(13)]
        [InputControl(name = "leftStick", layout = "Stick", format = "VC2B")]
        [InputControl(name = "leftStick/x", offset = 0, format = "SBYT")]
        [InputControl(name = "leftStick/left", offset = 0, format = "SBYT", parameters = "clamp=1,clampMin=-1,clampMax=0,invert")]
        [InputControl(name = "leftStick/right", offset = 0, format = "SBYT", parameters = "clamp=1,clampMin=0,clampMax=1")]
        [InputControl(name = "leftStick/y", offset = 1, format = "SBYT")]
        [InputControl(name = "leftStick/up", offset = 1, format = "SBYT", parameters = "clamp=1,clampMin=0,clampMax=1")]
        [InputControl(name = "leftStick/down", offset = 1, format = "SBYT", parameters = "clamp=1,clampMin=-1,clampMax=0,invert")]
        public sbyte leftStickX;

        /// <summary>
        /// Y byte of the left stick; its controls come from the leftStick/y, up and down attributes
        /// at offset 1 above.
        /// </summary>
        [FieldOffset(14)]
        public sbyte leftStickY;

        /// <summary>
        /// Same scheme as the left stick starting at byte 15, so right-stick Y is byte 16, the last
        /// byte of the struct.
        /// </summary>
        [FieldOffset(15)]
        [InputControl(name = "rightStick", layout = "Stick", format = "VC2B")]
        [InputControl(name = "rightStick/x", offset = 0, format = "SBYT")]
        [InputControl(name = "rightStick/left", offset = 0, format = "SBYT", parameters = "clamp=1,clampMin=-1,clampMax=0,invert")]
        [InputControl(name = "rightStick/right", offset = 0, format = "SBYT", parameters = "clamp=1,clampMin=0,clampMax=1")]
        [InputControl(name = "rightStick/y", offset = 1, format = "SBYT")]
        [InputControl(name = "rightStick/up", offset = 1, format = "SBYT", parameters = "clamp=1,clampMin=0,clampMax=1")]
        [InputControl(name = "rightStick/down", offset = 1, format = "SBYT", parameters = "clamp=1,clampMin=-1,clampMax=0,invert")]
        public sbyte rightStickX;

        [FieldOffset(16)]
        public sbyte rightStickY;
    }

    /// <summary>
    /// HID layout for the original Nimbus gamepad on macOS, matched by
    /// product name, vendor ID 273 and product ID 5152.
    /// </summary>
    [InputControlLayout(stateType = typeof(NimbusOriginalMacState), displayName = "Original Nimbus Gamepad")]
    public sealed class NimbusOriginalMacGamepad : Gamepad { }

    public static class NimbusOriginalMacSupport
    {
        /// <summary>
        /// BeforeSplashScreen runs the registration early in startup, before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void RegisterLayout()
        {
            // Every clause must match. Passing false turns off regex, so "Nimbus" is compared as a
            // plain product string rather than as a pattern.
            InputSystem.RegisterLayout<NimbusOriginalMacGamepad>(matches: new InputDeviceMatcher()
                .WithInterface("HID")
                .WithProduct("Nimbus", false)
                .WithCapability("vendorId", 273)
                .WithCapability("productId", 5152));
        }
    }
}
