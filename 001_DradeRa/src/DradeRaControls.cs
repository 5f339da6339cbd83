/*
 * Reads player input for menus, gameplay context actions, pause and companion shortcuts, mixing
 * the legacy Input class (mouse and keyboard) with Input System gamepads and joysticks. Controller
 * settings (enabled flag, deadzone, inverted look) are stored through SyncedPlayerPrefs under keys
 * that include the active save slot, so each slot keeps its own values. Most controller reads
 * first check ControllerEnabled, then ask FantasyControllerBindings for a custom-bound action, and
 * fall back to fixed gamepad buttons only when no custom profile exists. Edge-triggered properties
 * use wasPressedThisFrame, so they report true only during the frame the press happens.
 */
using DradeRa.InputControls;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

public static class DradeRaControls
{
    /// <summary>
    /// Suffixes appended by PreferenceKey; changing one makes values already saved under the old
    /// key unreachable.
    /// </summary>
    private const string ControllerDeadzoneSuffix = ".Controller.Deadzone";
    private const string ControllerInvertLookYSuffix = ".Controller.InvertLookY";
    private const string ControllerEnabledSuffix = ".Controller.Enabled";

    /// <summary>
    /// Reports the context control that is currently relevant.
    /// </summary>
    public static string ContextActionLabel
    {
        get
        {
            // Checks run in priority order: visible touch controls first, then a gamepad with a
            // custom profile, then a plain active gamepad ("X"), otherwise the mouse ("LMB").
            // IsGamepadActive needs input on this frame, so the label returns to "LMB" on frames
            // when the controller sends nothing.
            if (DradeRa.InputControls.FantasyTouchControls.Visible) return "ACTION";
            if (FantasyControllerBindings.HasProfile && IsGamepadActive) return "Controller";
            return IsGamepadActive ? "X" : "LMB";
        }
    }

    public static bool ControllerEnabled
    {
        // A missing key defaults to 1 (enabled); any stored value other than 1 reads as disabled.
        get { return DradeRa.Persistence.SyncedPlayerPrefs.GetInt(PreferenceKey(ControllerEnabledSuffix), 1) == 1; }
        // Each setter calls Save straight after writing, so no separate save step is needed.
        set { DradeRa.Persistence.SyncedPlayerPrefs.SetInt(PreferenceKey(ControllerEnabledSuffix), value ? 1 : 0); DradeRa.Persistence.SyncedPlayerPrefs.Save(); }
    }
    public static float ControllerDeadzone
    {
        // Clamped on both read and write to 0.05–0.45 with default 0.16, so an out-of-range stored
        // value still yields a usable deadzone.
        get { return Mathf.Clamp(DradeRa.Persistence.SyncedPlayerPrefs.GetFloat(PreferenceKey(ControllerDeadzoneSuffix), 0.16f), 0.05f, 0.45f); }
        set { DradeRa.Persistence.SyncedPlayerPrefs.SetFloat(PreferenceKey(ControllerDeadzoneSuffix), Mathf.Clamp(value, 0.05f, 0.45f)); DradeRa.Persistence.SyncedPlayerPrefs.Save(); }
    }
    public static bool InvertControllerLookY
    {
        get { return DradeRa.Persistence.SyncedPlayerPrefs.GetInt(PreferenceKey(ControllerInvertLookYSuffix), 0) == 1; }
        set { DradeRa.Persistence.SyncedPlayerPrefs.SetInt(PreferenceKey(ControllerInvertLookYSuffix), value ? 1 : 0); DradeRa.Persistence.SyncedPlayerPrefs.Save(); }
    }
    public static string ConnectedControllerName
    {
        get
        {
            // The first gamepad takes precedence over any joystick, and only index 0 of each list
            // is reported.
            if (UnityEngine.InputSystem.Gamepad.all.Count > 0) return UnityEngine.InputSystem.Gamepad.all[0].displayName;
            if (UnityEngine.InputSystem.Joystick.all.Count > 0) return UnityEngine.InputSystem.Joystick.all[0].displayName;
            return "No controller detected";
        }
    }
    public static string ConnectedControllerLayout
    {
        get
        {
            if (UnityEngine.InputSystem.Gamepad.all.Count > 0) return "Gamepad (" + UnityEngine.InputSystem.Gamepad.all[0].layout + ")";
            if (UnityEngine.InputSystem.Joystick.all.Count > 0) return "Joystick (" + UnityEngine.InputSystem.Joystick.all[0].layout + ")";
            return "None";
        }
    }
    public static bool HasConnectedController
    {
        get { return UnityEngine.InputSystem.Gamepad.all.Count > 0 || UnityEngine.InputSystem.Joystick.all.Count > 0; }
    }
    public static bool IsGamepadActive
    {
        get {
            UnityEngine.InputSystem.InputDevice device = FantasyControllerBindings.Device;
            // True only on frames where the bound device received a state update, so a connected
            // but idle controller does not count as active.
            return ControllerEnabled && device != null && device.wasUpdatedThisFrame;
        }
    }

    /// <summary>Applies the player-selected controller deadzone to a stick direction.</summary>
    public static Vector2 ApplyControllerDeadzone(Vector2 value)
    {
        float deadzone = ControllerDeadzone;
        float magnitude = value.magnitude;
        // Input inside the deadzone, or any input while controllers are disabled, is treated as
        // centred.
        if (!ControllerEnabled || magnitude <= deadzone) return Vector2.zero;
        // Keeps the direction and rescales length from the deadzone up to 1: with deadzone 0.16,
        // magnitude 0.58 gives (0.58 − 0.16) / 0.84 = 0.5, and magnitude 1.4 is capped to 1 first
        // and gives 1.
        return value.normalized * Mathf.InverseLerp(deadzone, 1f, Mathf.Min(1f, magnitude));
    }

    public static bool MenuConfirmPressed
    {
        get
        {
            // Confirm is the JumpAscend binding, the South button when there is no profile, or a
            // joystick trigger press; the whole expression is gated on ControllerEnabled.
            return ControllerEnabled && (FantasyControllerBindings.Pressed(FantasyControllerAction.JumpAscend) ||
                (!FantasyControllerBindings.HasProfile && UnityEngine.InputSystem.Gamepad.current != null &&
                UnityEngine.InputSystem.Gamepad.current.buttonSouth.wasPressedThisFrame) ||
                UnityEngine.InputSystem.Joystick.current != null &&
                UnityEngine.InputSystem.Joystick.current.trigger.wasPressedThisFrame);
        }
    }

    public static bool MenuBackPressed
    {
        get
        {
            // Back mirrors confirm: the Descend binding, the East button without a profile, or
            // joystick child control "button2", which is skipped when that control does not exist.
            return ControllerEnabled && (FantasyControllerBindings.Pressed(FantasyControllerAction.Descend) ||
                (!FantasyControllerBindings.HasProfile && UnityEngine.InputSystem.Gamepad.current != null &&
                    UnityEngine.InputSystem.Gamepad.current.buttonEast.wasPressedThisFrame) ||
                    UnityEngine.InputSystem.Joystick.current != null &&
                    UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("button2") != null &&
                    UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("button2").wasPressedThisFrame);
        }
    }

    public static bool MenuSettingsPressed
    {
        get
        {
            // Unlike confirm and back, this has no ControllerEnabled check: the gamepad Select
            // button or joystick "button9" counts either way.
            return UnityEngine.InputSystem.Gamepad.current != null &&
                UnityEngine.InputSystem.Gamepad.current.selectButton.wasPressedThisFrame ||
                UnityEngine.InputSystem.Joystick.current != null &&
                UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("button9") != null &&
                UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("button9").wasPressedThisFrame;
        }
    }

    /// <summary>
    /// Reads a named joystick button.
    /// </summary>
    public static bool JoystickButtonPressed(string controlName)
    {
        // Edge-triggered: true only in the frame the named button goes down; a name that matches
        // no control yields false.
        return ControllerEnabled && UnityEngine.InputSystem.Joystick.current != null &&
            UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>(controlName) != null &&
            UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>(controlName).wasPressedThisFrame;
    }
    public static bool JoystickButtonHeld(string controlName)
    {
        return ControllerEnabled && UnityEngine.InputSystem.Joystick.current != null &&
            UnityEngine.InputSystem.Joystick.current.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>(controlName)?.isPressed == true;
    }

    /// <summary>True when any of the named controller buttons was pressed this frame.</summary>
    public static bool AnyNamedControllerButtonPressed(params string[] controlNames)
    {
        UnityEngine.InputSystem.InputDevice device = FantasyControllerBindings.Device;
        // Uses the bindings device (gamepad first, else joystick); a null array, an empty array or
        // names matching no control all give false.
        if (!ControllerEnabled || device == null || controlNames == null) return false;
        foreach (string controlName in controlNames)
            if (device.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>(controlName)?.wasPressedThisFrame == true)
                return true;
        return false;
    }

    /// <summary>Horizontal card selection; the d-pad is available even when the left stick is centered.</summary>
    public static float MenuHorizontal
    {
        get
        {
            // Only a gamepad is read here, so a connected joystick alone yields 0.
            if (!ControllerEnabled || UnityEngine.InputSystem.Gamepad.current == null) return 0f;
            float dpad = UnityEngine.InputSystem.Gamepad.current.dpad.ReadValue().x;
            // A d-pad x beyond ±0.5 is returned as is; otherwise the left stick passes through the
            // deadzone, e.g. stick (0.58, 0) with deadzone 0.16 gives 0.5.
            return Mathf.Abs(dpad) > 0.5f ? dpad : ApplyControllerDeadzone(UnityEngine.InputSystem.Gamepad.current.leftStick.ReadValue()).x;
        }
    }
    public static bool MenuSecondaryPressed
    {
        get
        {
            // North button only, with no binding lookup or profile check.
            return ControllerEnabled && UnityEngine.InputSystem.Gamepad.current != null &&
                UnityEngine.InputSystem.Gamepad.current.buttonNorth.wasPressedThisFrame;
        }
    }

    private static string PreferenceKey(string suffix)
    {
        // Same key layout as FantasyControllerBindings.Key, e.g. slot 2 gives
        // "DradeRa.SaveSlotV2.2" followed by the suffix.
        return "DradeRa.SaveSlotV2." + DradeRaSave.ActiveSlotIndex + suffix;
    }

    /// <summary>
    /// Menu/mission/pointer suppression deliberately precedes hardware edges.
    /// </summary>
    public static bool ContextActionPressed
    {
        get
        {
            // Any of these blockers returns false before mouse, touch or controller is read, so a
            // press during a timeline, overlay or menu transition is not reported this frame.
            if (MissionTimelineController.BlocksContextInput ||
                DradeRaplayHud.IsPointerOverlayOpen ||
                DradeRaplayHud.MenuTransitionBlocksInput) return false;
            // A left click counts only when the HUD is not claiming the pointer and touch controls
            // are hidden, so clicks on HUD or touch UI do not double as the context action.
            if (Input.GetMouseButtonDown(0) && !DradeRaplayHud.WantsPointerInput &&
                !DradeRa.InputControls.FantasyTouchControls.Visible) return true;
            // Remaining sources: queued and touch actions from the HUD, the Interact binding, or
            // the West button as a fallback when no profile exists.
            return DradeRaplayHud.QueuedContextActionPressed ||
                   DradeRaplayHud.TouchContextActionPressed ||
                   FantasyControllerBindings.Pressed(FantasyControllerAction.Interact) ||
                   (!FantasyControllerBindings.HasProfile && UnityEngine.InputSystem.Gamepad.current != null &&
                    UnityEngine.InputSystem.Gamepad.current.buttonWest.wasPressedThisFrame);
        }
    }

    public static bool PausePressed
    {
        // Keyboard only; the Pause controller binding is not consulted here.
        get { return Input.GetKeyDown(KeyCode.Escape); }
    }

    public static bool CompanionMenuPressed
    {
        // Tab or the gamepad Select button; the same Select press also satisfies
        // MenuSettingsPressed in that frame.
        get { return Input.GetKeyDown(KeyCode.Tab) || UnityEngine.InputSystem.Gamepad.current != null &&
            UnityEngine.InputSystem.Gamepad.current.selectButton.wasPressedThisFrame; }
    }

    /// <summary>
    /// Companion shortcuts in recovery order, using the number keys on keyboard and numpad.
    /// </summary>
    public static bool CompanionShortcutPressed(int recoveryOrder)
    {
        // Valid orders are 0 to 6, added to consecutive KeyCode values: order 2 checks Alpha3 and
        // Keypad3; anything outside the range returns false.
        if (recoveryOrder < 0 || recoveryOrder > 6) return false;
        return Input.GetKeyDown(KeyCode.Alpha1 + recoveryOrder) ||
               Input.GetKeyDown(KeyCode.Keypad1 + recoveryOrder);
    }
}
