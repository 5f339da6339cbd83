/*
 * Lets the player build a per-save-slot controller profile by capturing, for each
 * FantasyControllerAction, which control of the current device to use and in which direction, then
 * reads those bindings during play. Capture runs as BeginCapture, which snapshots axis rest
 * values, followed by repeated TryCapture calls until a button is pressed or a control moves far
 * enough; each success stores a relative control path and a sign for the action. FinishProfile
 * sets the flag HasProfile reads, and Value, Pressed and Held return nothing until it is set and
 * controllers are enabled. Bindings are resolved against whichever device Device returns at read
 * time.
 */
using System.Collections.Generic;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// IsDirectional relies on this order (every value up to LookDown is directional), and ActionKey
/// stores bindings under each value's name, so reordering or renaming members changes behaviour or
/// loses saved bindings.
/// </summary>
public enum FantasyControllerAction
{
    Forward, Back, TurnLeft, TurnRight, SidestepLeft, SidestepRight,
    LookLeft, LookRight, LookUp, LookDown,
    JumpAscend, Descend, ToggleFlight, Interact, Fire, RunBoost, Pause
}

public static class FantasyControllerBindings
{
    const string ProfileSuffix = ".Controller.CustomProfile";
    /// <summary>
    /// Rest value of each non-button axis, keyed by relative path, taken by BeginCapture so
    /// TryCapture measures movement rather than absolute position.
    /// </summary>
    static readonly Dictionary<string, float> CaptureBaseline = new Dictionary<string, float>();
    /// <summary>
    /// Edge-detection state for Pressed: the held state last seen, the frame it was computed in and
    /// that frame's result, so repeated calls in one frame all return the same answer instead of
    /// later calls seeing no change.
    /// </summary>
    static readonly Dictionary<FantasyControllerAction, bool> PreviousHeld = new Dictionary<FantasyControllerAction, bool>();
    static readonly Dictionary<FantasyControllerAction, int> PressedFrame = new Dictionary<FantasyControllerAction, int>();
    static readonly Dictionary<FantasyControllerAction, bool> PressedResult = new Dictionary<FantasyControllerAction, bool>();

    public static bool HasProfile { get { return SyncedPlayerPrefs.GetInt(Key(ProfileSuffix), 0) == 1; } }
    /// <summary>
    /// Compares enum order, so Forward through LookDown count as directional.
    /// </summary>
    public static bool IsDirectional(FantasyControllerAction action) { return action <= FantasyControllerAction.LookDown; }
    public static string Label(FantasyControllerAction action)
    {
        switch (action)
        {
            case FantasyControllerAction.Forward: return "Move forward";
            case FantasyControllerAction.Back: return "Move backward";
            case FantasyControllerAction.TurnLeft: return "Turn left (A equivalent)";
            case FantasyControllerAction.TurnRight: return "Turn right (D equivalent)";
            case FantasyControllerAction.SidestepLeft: return "Sidestep left (Q equivalent)";
            case FantasyControllerAction.SidestepRight: return "Sidestep right (R equivalent)";
            case FantasyControllerAction.LookLeft: return "Camera left";
            case FantasyControllerAction.LookRight: return "Camera right";
            case FantasyControllerAction.LookUp: return "Camera up";
            case FantasyControllerAction.LookDown: return "Camera down";
            case FantasyControllerAction.JumpAscend: return "Jump / ascend";
            case FantasyControllerAction.Descend: return "Descend";
            case FantasyControllerAction.ToggleFlight: return "Toggle flight";
            case FantasyControllerAction.Interact: return "Interact / put down";
            case FantasyControllerAction.Fire: return "Fireball";
            case FantasyControllerAction.RunBoost: return "Run / flight boost";
            case FantasyControllerAction.Pause: return "Pause";
            default: return action.ToString();
        }
    }
    public static string Instruction(FantasyControllerAction action)
    {
        return IsDirectional(action) ? "Move the control in the direction for:  " + Label(action)
            : "Press the button for:  " + Label(action);
    }

    /// <summary>
    /// A gamepad is preferred; a joystick is used only when no gamepad is current.
    /// </summary>
    public static InputDevice Device { get { return Gamepad.current != null ? (InputDevice)Gamepad.current : Joystick.current; } }
    public static bool IsNeutral()
    {
        InputDevice device = Device;
        // With no device this returns false, not true.
        if (device == null) return false;
        foreach (InputControl control in device.allControls)
        {
            ButtonControl button = control as ButtonControl;
            AxisControl axis = control as AxisControl;
            if (button != null && button.isPressed) return false;
            // Any pressed button, or any non-noisy non-button axis past 0.32, makes the device
            // non-neutral, except axes reading below -0.75, which IsRestingTrigger treats as at
            // rest.
            if (axis != null && !(axis is ButtonControl) && !control.noisy && Mathf.Abs(axis.ReadValue()) > 0.32f &&
                !IsRestingTrigger(axis)) return false;
        }
        return true;
    }
    public static bool IsReleased(FantasyControllerAction action)
    {
        InputControl control = Resolve(action);
        ButtonControl button = control as ButtonControl;
        if (button != null) return !button.isPressed;
        AxisControl axis = control as AxisControl;
        if (axis != null)
        {
            // The 0.25 release threshold sits below ReadHeld's 0.5, so a signed value between them
            // counts as neither held nor released.
            float sign = SyncedPlayerPrefs.GetFloat(ActionKey(action, ".Sign"), 1f);
            return axis.ReadValue() * sign < 0.25f;
        }
        // An unbound or unresolvable action counts as released.
        return true;
    }
    public static void BeginCapture()
    {
        // Cleared first, so with no device the baseline stays empty and TryCapture then treats
        // every axis as resting at 0.
        CaptureBaseline.Clear();
        InputDevice device = Device;
        if (device == null) return;
        foreach (InputControl control in device.allControls)
        {
            AxisControl axis = control as AxisControl;
            // Buttons are skipped; only real axes get a baseline.
            if (axis != null && !(axis is ButtonControl) && !control.noisy) CaptureBaseline[RelativePath(control)] = axis.ReadValue();
        }
    }
    public static bool TryCapture(FantasyControllerAction action, out string description)
    {
        description = string.Empty;
        InputDevice device = Device;
        if (device == null) return false;
        InputControl best = null;
        float sign = 1f;
        if (IsDirectional(action))
        {
            // A candidate must move more than 0.55 from its baseline, and each better candidate
            // raises the bar, so the largest movement wins.
            float strongest = 0.55f;
            foreach (InputControl control in device.allControls)
            {
                ButtonControl button = control as ButtonControl;
                // A button pressed this frame wins at once with sign +1.
                if (button != null && button.wasPressedThisFrame) { best = control; sign = 1f; break; }
                AxisControl axis = control as AxisControl;
                // Here, unlike the non-directional scan, buttons are not excluded, so a button
                // already held (no baseline, so 0, reading 1) can be chosen as an axis with sign
                // +1.
                if (axis == null || control.noisy) continue;
                string path = RelativePath(control);
                float baseline = CaptureBaseline.TryGetValue(path, out float seen) ? seen : 0f;
                float delta = axis.ReadValue() - baseline;
                if (Mathf.Abs(delta) <= strongest) continue;
                // E.g. baseline 0.02 and reading -0.9 give delta -0.92, which beats 0.55, so this
                // control is kept with sign -1; ReadHeld later treats -0.9 × -1 = 0.9 as held.
                strongest = Mathf.Abs(delta); best = control; sign = Mathf.Sign(delta);
            }
        }
        else
        {
            foreach (InputControl control in device.allControls)
            {
                ButtonControl button = control as ButtonControl;
                // Non-directional actions prefer any button pressed this frame; an axis is
                // accepted only if none was.
                if (button != null && button.wasPressedThisFrame) { best = control; break; }
            }
            if (best == null)
            {
                float strongest = 0.55f;
                foreach (InputControl control in device.allControls)
                {
                    AxisControl axis = control as AxisControl;
                    if (axis == null || axis is ButtonControl || control.noisy) continue;
                    string path = RelativePath(control);
                    float baseline = CaptureBaseline.TryGetValue(path, out float seen) ? seen : 0f;
                    float delta = axis.ReadValue() - baseline;
                    if (Mathf.Abs(delta) <= strongest) continue;
                    strongest = Mathf.Abs(delta); best = control; sign = Mathf.Sign(delta);
                }
            }
        }
        if (best == null) return false;
        // The path is stored relative to the device, so Resolve later looks it up under whichever
        // device is current.
        Save(action, RelativePath(best), sign);
        description = best.displayName + " (" + RelativePath(best) + ")";
        return true;
    }

    public static float Value(FantasyControllerAction action)
    {
        // No profile or disabled controllers means no value, even if bindings were captured.
        if (!DradeRaControls.ControllerEnabled || !HasProfile) return 0f;
        InputControl control = Resolve(action);
        ButtonControl button = control as ButtonControl;
        AxisControl axis = control as AxisControl;
        float raw = button != null ? (button.isPressed ? 1f : 0f) : (axis != null ? axis.ReadValue() : 0f);
        float signed = raw * SyncedPlayerPrefs.GetFloat(ActionKey(action, ".Sign"), 1f);
        // Directional actions are rescaled from the deadzone to 1: with deadzone 0.16 a signed
        // 0.58 gives 0.5, and anything at or below 0.16, including the opposite direction, gives
        // 0. Other actions return the raw reading without the sign.
        return IsDirectional(action) && signed > DradeRaControls.ControllerDeadzone
            ? Mathf.InverseLerp(DradeRaControls.ControllerDeadzone, 1f, signed) : IsDirectional(action) ? 0f : raw;
    }
    public static bool Pressed(FantasyControllerAction action)
    {
        if (!DradeRaControls.ControllerEnabled || !HasProfile) return false;
        // A second call in the same frame returns the cached result rather than comparing against
        // the state the first call just stored.
        if (PressedFrame.TryGetValue(action, out int frame) && frame == Time.frameCount)
            return PressedResult.TryGetValue(action, out bool cached) && cached;
        bool now = ReadHeld(action);
        // The comparison is with the last call, not the last frame, so an action must be polled
        // every frame to report presses in the frame they happen.
        bool was = PreviousHeld.TryGetValue(action, out bool previous) && previous;
        bool pressed = now && !was;
        PreviousHeld[action] = now;
        PressedFrame[action] = Time.frameCount;
        PressedResult[action] = pressed;
        return pressed;
    }
    public static bool Held(FantasyControllerAction action) { return DradeRaControls.ControllerEnabled && HasProfile && ReadHeld(action); }

    /// <summary>
    /// Until this flag is written, bindings saved by TryCapture are ignored by Value, Pressed and
    /// Held.
    /// </summary>
    public static void FinishProfile() { SyncedPlayerPrefs.SetInt(Key(ProfileSuffix), 1); SyncedPlayerPrefs.Save(); }
    public static void ResetProfile()
    {
        // Removes the flag and every action's Path and Sign key for the active slot; other slots
        // are untouched.
        SyncedPlayerPrefs.DeleteKey(Key(ProfileSuffix));
        foreach (FantasyControllerAction action in System.Enum.GetValues(typeof(FantasyControllerAction)))
        { SyncedPlayerPrefs.DeleteKey(ActionKey(action, ".Path")); SyncedPlayerPrefs.DeleteKey(ActionKey(action, ".Sign")); }
        SyncedPlayerPrefs.Save();
    }
    static void Save(FantasyControllerAction action, string path, float sign)
    {
        SyncedPlayerPrefs.SetString(ActionKey(action, ".Path"), path);
        SyncedPlayerPrefs.SetFloat(ActionKey(action, ".Sign"), sign);
        SyncedPlayerPrefs.Save();
    }
    static InputControl Resolve(FantasyControllerAction action)
    {
        InputDevice device = Device;
        // Leading slashes are trimmed so the path is looked up as a child of the current device;
        // no device or no stored path gives null.
        string path = SyncedPlayerPrefs.GetString(ActionKey(action, ".Path"), string.Empty).TrimStart('/');
        return device != null && !string.IsNullOrEmpty(path) ? device.TryGetChildControl<InputControl>(path) : null;
    }
    static bool ReadHeld(FantasyControllerAction action)
    {
        InputControl control = Resolve(action);
        ButtonControl button = control as ButtonControl;
        if (button != null) return button.isPressed;
        AxisControl axis = control as AxisControl;
        // Axes count as held once the sign-corrected value exceeds 0.5; a missing sign defaults to
        // +1.
        return axis != null && axis.ReadValue() * SyncedPlayerPrefs.GetFloat(ActionKey(action, ".Sign"), 1f) > 0.5f;
    }
    static string RelativePath(InputControl control)
    {
        // Strips the device's own path prefix, e.g. "/Dev/leftStick/x" on device "/Dev" becomes
        // "leftStick/x".
        return control.path.Substring(control.device.path.Length).TrimStart('/');
    }
    static bool IsRestingTrigger(AxisControl axis)
    {
        // A reading below -0.75 is taken as an axis at rest, which IsNeutral ignores.
        return axis.ReadValue() < -0.75f;
    }
    static string ActionKey(FantasyControllerAction action, string suffix) { return Key(".Controller.Binding." + action + suffix); }
    /// <summary>
    /// Same key layout as DradeRaControls.PreferenceKey, so bindings live under the active slot's
    /// prefix.
    /// </summary>
    static string Key(string suffix) { return "DradeRa.SaveSlotV2." + DradeRaSave.ActiveSlotIndex + suffix; }
}
