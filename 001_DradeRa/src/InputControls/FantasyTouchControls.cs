/*
 * Turns touch or left-mouse input into movement, camera, vertical and button signals that other
 * code reads through static accessors, and draws the matching pads and buttons with immediate-mode
 * GUI. Update clears one-frame presses each frame and decides whether a gamepad has taken over. It
 * then passes each touch, or the mouse as pointer -1 when there are no touches, to ProcessPointer.
 * ProcessPointer gives a finger a role when it begins, then updates sticks, look deltas, held
 * buttons and tap presses until the finger lifts. OnGUI draws from the same state, and every input
 * accessor goes through the static instance and returns zero or false while the controls are
 * hidden or blocked.
 */
using System.Collections.Generic;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.InputSystem;
using DradeRa.UI;

namespace DradeRa.InputControls
{
    /// <summary>
    /// The negative execution order runs Update before default-order scripts, so anything reading
    /// the accessors in the same frame sees this frame's presses.
    /// </summary>
    [DefaultExecutionOrder(-200), DisallowMultipleComponent]
    public sealed class FantasyTouchControls : MonoBehaviour
    {
        /// <summary>
        /// Pixel sizes are given at a 1024x768 reference and multiplied by scale, so PadRadius 86
        /// becomes 172 pixels at scale 2. TapSeconds is measured in unscaled time, and
        /// HintMaximumFrameStep caps how much one long frame can advance the hint fade.
        /// </summary>
        const float PadRadius = 86f, StickTravel = 70f, TapSlop = 12f, TapSeconds = .35f, LookDegreesPerSecond = 100f, HintSeconds = 5f, HintMaximumFrameStep = .1f;
        /// <summary>
        /// Set by the most recently enabled component; OnDisable clears it only if it still points
        /// at that component.
        /// </summary>
        static FantasyTouchControls instance;
        public static bool Preview { get; set; }
        /// <summary>
        /// The controls show only for a live, enabled instance with no recent gamepad use, and then
        /// only on a mobile platform, with Preview set, or with the -touchControls launch argument.
        /// </summary>
        public static bool Visible => instance != null && instance.isActiveAndEnabled && !instance.gamepadInUse && (Application.isMobilePlatform || Preview || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-touchControls") >= 0);
        static bool Blocked => Time.timeScale == 0f || DradeRaplayHud.IsPointerOverlayOpen || MissionTimelineController.IsModalOpen;
        public static Vector2 Movement => Visible && !Blocked ? instance.movement : Vector2.zero;
        /// <summary>
        /// In vertical mode the right pad's y goes to Vertical instead of camera pitch, so only its
        /// x turns the camera.
        /// </summary>
        public static Vector2 CameraStick => Visible && !Blocked ? new Vector2(instance.rightStick.x, instance.verticalMode ? 0f : instance.rightStick.y) : Vector2.zero;
        /// <summary>
        /// Adds drag look from this frame to a rate from the right pad; a full right stick (x = 1)
        /// at a 0.02 s frame adds 100 * 0.02 = 2 on x.
        /// </summary>
        public static Vector2 Look => Visible && !Blocked ? instance.look + CameraStick * LookDegreesPerSecond * Time.deltaTime : Vector2.zero;
        public static float Vertical => Visible && !Blocked && instance.verticalMode ? instance.rightStick.y : 0f;
        public static bool FlyPressed => WasPressed(Role.Fly);
        public static bool FirePressed => WasPressed(Role.Fire);
        public static bool JumpPressed => WasPressed(Role.Jump);
        public static bool ActionPressed => WasPressed(Role.Action);
        /// <summary>
        /// The ±0.01 band keeps tiny stick offsets from counting as ascend or descend.
        /// </summary>
        public static bool AscendHeld => Vertical > .01f;
        public static bool DescendHeld => Vertical < -.01f;
        // True while the BOOST toggle is on.
        public static bool BoostHeld => Visible && !Blocked && instance.boostEnabled;

        // Drives forward movement and BOOST only under the -dragonLocomotionVerifyRuns launch mode.
        internal static void SetLocomotionVerificationInput(bool running)
        {
            // This does nothing without an instance or without the named launch argument.
            if (!instance || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dragonLocomotionVerifyRuns") < 0) return;
            instance.movement = running ? Vector2.up : Vector2.zero;
            instance.boostEnabled = running;
        }
        // Drives forward movement and BOOST only under the -dragonLocomotionVerifyJumps launch mode.
        internal static void SetLeapVerificationMovement(bool running)
        {
            if (!instance || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dragonLocomotionVerifyJumps") < 0) return;
            instance.movement = running ? Vector2.up : Vector2.zero;
            instance.boostEnabled = running;
        }
        // Queues a JUMP press for the leap and jump verification launch modes.
        internal static void QueueLeapVerificationJump()
        {
            // Only sets a flag; Update turns it into a JUMP press after its per-frame clear.
            if (instance && (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dragonLocomotionVerifyLeap") >= 0 || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dragonLocomotionVerifyJumps") >= 0)) instance.verificationJumpQueued = true;
        }
        /// <summary>
        /// None (-1) marks a finger with no role or no tap target.
        /// </summary>
        enum Role { None = -1, Move, Look, Fly, Fire, Jump, Action, Down, Boost, RightPad }
        /// <summary>
        /// role is fixed for the finger's lifetime; tap is the role pressed if the finger lifts as
        /// a tap. dragged starts true when there is no tap target, so those fingers act as drags at
        /// once.
        /// </summary>
        struct Finger { internal Role role, tap; internal Vector2 start; internal float started; internal bool dragged; }
        /// <summary>
        /// Keyed by touch fingerId, with -1 for the mouse.
        /// </summary>
        readonly Dictionary<int, Finger> fingers = new Dictionary<int, Finger>();
        /// <summary>
        /// held lasts while a finger stays down; pressed lasts one frame because Update clears it
        /// first.
        /// </summary>
        readonly HashSet<Role> held = new HashSet<Role>(), pressed = new HashSet<Role>();
        Vector2 rightStick;
        WowDragonController dragon;
        bool verticalMode, flying, hintsStarted, gamepadInUse, boostEnabled, verificationJumpQueued;
        float hintsShownFor;
        Vector2 movement, look, previousMouse;
        /// <summary>
        /// safe and scale are refreshed in Update; OnGUI draws nothing while scale is still zero.
        /// </summary>
        Rect safe; float scale; GUIStyle label; FantasyTouchArtwork artwork;
        static bool WasPressed(Role role) => Visible && !Blocked && instance.pressed.Contains(role);
        void OnEnable() { instance = this; dragon = GetComponent<WowDragonController>(); hintsShownFor = 0f; hintsStarted = false; Input.multiTouchEnabled = true; }
        void OnDisable()
        {
            ResetInput();
            if (instance == this) instance = null;
        }
        void OnDestroy()
        {
            artwork?.Dispose();
            artwork = null;
        }
        /// <summary>
        /// Losing focus or pausing drops every finger so no stick or button stays stuck.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (!focus) ResetInput(); }
        void OnApplicationPause(bool pause) { if (pause) ResetInput(); }
        /// <summary>
        /// Also turns the BOOST toggle off, so hiding or blocking the controls ends boost.
        /// </summary>
        void ResetInput()
        {
            fingers.Clear();
            held.Clear();
            pressed.Clear();
            movement = look = rightStick = Vector2.zero;
            boostEnabled = false;
        }
        void Update()
        {
            // Clearing first is what limits each press to a single frame.
            pressed.Clear(); look = Vector2.zero;
            var gamepad = Gamepad.current;
            // gamepadInUse stays true once set. It resets when a touch arrives, or when the
            // gamepad is missing or disabled. The 0.09 squared threshold means a stick must pass
            // 0.3 magnitude.
            if (gamepad == null || !DradeRaControls.ControllerEnabled) gamepadInUse = false;
            else if (gamepad.leftStick.ReadValue().sqrMagnitude > .09f || gamepad.rightStick.ReadValue().sqrMagnitude > .09f ||
                     gamepad.buttonSouth.wasPressedThisFrame || gamepad.buttonNorth.wasPressedThisFrame ||
                     gamepad.buttonEast.wasPressedThisFrame || gamepad.buttonWest.wasPressedThisFrame ||
                     gamepad.rightTrigger.wasPressedThisFrame || gamepad.leftTrigger.wasPressedThisFrame) gamepadInUse = true;
            if (Input.touchCount > 0) gamepadInUse = false;
            // While hidden or blocked the state is reset every frame, so nothing builds up to fire
            // later.
            if (!Visible || Blocked) { ResetInput(); return; }
            // A queued verification jump is added after the clear so readers see it this frame.
            if (verificationJumpQueued) { pressed.Add(Role.Jump); verificationJumpQueued = false; }
            // A changed safe area, as after rotation, moves the layout, so fingers hit-tested
            // against the old layout are dropped.
            if (safe != Screen.safeArea) ResetInput();
            // Scale keeps the 4:3 reference inside the safe area: 2048x1536 gives min(2, 2) = 2,
            // and 1920x1080 gives min(1.875, 1.406) ≈ 1.406.
            safe = Screen.safeArea; scale = Mathf.Min(safe.width / 1024f, safe.height / 768f);
            artwork ??= new FantasyTouchArtwork();
            // Vertical mode covers both flying and swimming; flying alone only tints the Fly
            // glyph.
            verticalMode = dragon != null && (dragon.IsFlying || dragon.IsSwimming);
            flying = dragon != null && dragon.IsFlying;
            // The hint timer only runs after OnGUI has drawn the hints once.
            if (hintsStarted) hintsShownFor += Mathf.Min(Time.unscaledDeltaTime, HintMaximumFrameStep);
            for (int i = 0; i < Input.touchCount; i++)
            {
                var t = Input.GetTouch(i);
                ProcessPointer(t.fingerId, t.position, t.deltaPosition, t.phase);
            }
            // The mouse is used only when there are no touches. previousMouse updates every frame,
            // even with the button up, so the first Moved delta is not stale.
            if (Input.touchCount == 0)
            {
                Vector2 mouse = Input.mousePosition;
                if (Input.GetMouseButtonDown(0)) ProcessPointer(-1, mouse, Vector2.zero, TouchPhase.Began);
                else if (Input.GetMouseButtonUp(0)) ProcessPointer(-1, mouse, Vector2.zero, TouchPhase.Ended);
                else if (Input.GetMouseButton(0)) ProcessPointer(-1, mouse, mouse - previousMouse, TouchPhase.Moved);
                previousMouse = mouse;
            }
        }
        /// <summary>
        /// Layout positions are in bottom-left screen space and are flipped only when drawn.
        /// </summary>
        Vector2 StickCenter => new Vector2(safe.xMin + 115f * scale, safe.yMin + 125f * scale);
        Vector2 RightCenter => new Vector2(safe.xMax - 115f * scale, safe.yMin + 125f * scale);
        Vector2 JumpCenter => RightCenter + Vector2.up * 65f * scale;
        /// <summary>
        /// BOOST is a 128x48 pill, while FIRE is a circle 68 across centred 200 right-inset and 255
        /// up.
        /// </summary>
        Rect ButtonRect(Role role) => role == Role.Boost
            ? new Rect(safe.xMax - 150f * scale, safe.yMin + 231f * scale, 128f * scale, 48f * scale)
            : CircleRect(new Vector2(safe.xMax - 200f * scale, safe.yMin + 255f * scale), 68f * scale);
        // BOOST is a pill; the circular buttons stay circular.
        bool ButtonContains(Role role, Vector2 position)
        {
            var rect = ButtonRect(role);
            return role == Role.Boost ? rect.Contains(position) : Vector2.Distance(position, rect.center) <= rect.width * .5f;
        }
        static Vector2 StickValue(Vector2 position, Vector2 center, float scale)
        {
            // Offset over travel, clamped to 1, with a 0.12 dead zone remapped to 0–1. At scale 1,
            // 35 px right gives 0.5, so InverseLerp(.12, 1, .5) ≈ 0.43 and the result is (0.43,
            // 0).
            var value = Vector2.ClampMagnitude((position - center) / (StickTravel * scale), 1f);
            return value.magnitude < .12f ? Vector2.zero : value.normalized * Mathf.InverseLerp(.12f, 1f, value.magnitude);
        }
        void ProcessPointer(int id, Vector2 position, Vector2 delta, TouchPhase phase)
        {
            if (phase == TouchPhase.Began)
            {
                // Let the HUD claim the pointer first before the touch controls take it.
                if (DradeRaplayHud.WantsPointerAtScreenPosition(position)) return;
                // Hit tests run in order and the first match wins: FIRE, BOOST, the two pads, then
                // the look area in the lower 65% of the right half. The inner 31-unit circle of a
                // pad gives a tap target.
                Role role = Role.None, tap = Role.None;
                if (ButtonContains(Role.Fire, position)) role = Role.Fire;
                else if (ButtonContains(Role.Boost, position)) role = Role.Boost;
                else if (Vector2.Distance(position, StickCenter) <= PadRadius * scale) { role = Role.Move; if (Vector2.Distance(position, StickCenter) <= 31f * scale) tap = Role.Action; }
                else if (Vector2.Distance(position, RightCenter) <= PadRadius * scale) { role = Role.RightPad; if (Vector2.Distance(position, RightCenter) <= 31f * scale) tap = Role.Fly; else if (!verticalMode && Vector2.Distance(position, JumpCenter) <= 22f * scale) tap = Role.Jump; }
                else if (position.x >= safe.center.x && position.y <= safe.yMin + safe.height * .65f) role = Role.Look;
                if (role == Role.None) return;
                // Only one finger per role; a second finger on a taken role is ignored.
                foreach (var d in fingers.Values) if (d.role == role) return;
                fingers[id] = new Finger { role = role, tap = tap, start = position, started = Time.unscaledTime, dragged = tap == Role.None };
                // BOOST flips when pressed down, so each new touch toggles it.
                if (role == Role.Boost) boostEnabled = !boostEnabled;
                if (role == Role.Fire || role == Role.Boost) { held.Add(role); pressed.Add(role); }
            }
            // Later phases only affect fingers that were claimed when they began.
            if (!fingers.TryGetValue(id, out var drag)) return;
            // Once a finger moves beyond TapSlop it counts as dragged until it lifts.
            drag.dragged |= Vector2.Distance(position, drag.start) > TapSlop * scale; fingers[id] = drag;
            if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
            {
                fingers.Remove(id); held.Remove(drag.role);
                // A tap needs a normal end, no drag, and release within 0.35 s.
                if (phase == TouchPhase.Ended && !drag.dragged && drag.tap != Role.None && Time.unscaledTime - drag.started <= TapSeconds) pressed.Add(drag.tap);
                // A cancelled BOOST touch turns boost off, but a normal lift keeps the toggle.
                if (drag.role == Role.Boost && phase == TouchPhase.Canceled) boostEnabled = false;
                if (drag.role == Role.Move) movement = Vector2.zero;
                if (drag.role == Role.RightPad) rightStick = Vector2.zero;
            }
            else
            {
                // Sticks stay at zero until the finger passes the slop, so tapping a pad centre
                // never moves.
                if (drag.role == Role.Move) movement = drag.dragged ? StickValue(position, StickCenter, scale) : Vector2.zero;
                if (drag.role == Role.RightPad) rightStick = drag.dragged ? StickValue(position, RightCenter, scale) : Vector2.zero;
                // Look is screen delta divided by scale times 0.18; 50 px at scale 1 gives 9.
                if (drag.role == Role.Look && phase == TouchPhase.Moved) look += delta / scale * .18f;
            }
        }
        /// <summary>
        /// Fully visible until 90% of HintSeconds (4.5 s), then fades to zero at 5 s; at 4.75 s
        /// opacity is 0.5. PersistentGuidance keeps it at 1.
        /// </summary>
        float HintOpacity => SharedHudPresentation.PersistentGuidance
            ? 1f : 1f - Mathf.InverseLerp(.9f * HintSeconds, HintSeconds, hintsShownFor);
        void OnGUI()
        {
            if (!Visible || Blocked || scale <= 0f) return;
            if (artwork == null) return;
            label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            label.normal.textColor = new Color(.94f, .98f, 1f);
            // GUI colour and depth are saved here and restored at the end so other OnGUI code is
            // unaffected.
            var oldColour = GUI.color; var oldDepth = GUI.depth; GUI.depth = 10; GUI.color = Color.white;
            DrawPad(StickCenter, movement, "Action", false, false);
            DrawPad(RightCenter, rightStick, "Fly", flying, true);
            var fire = ButtonRect(Role.Fire);
            // A colour above 1 brightens the disc while FIRE is held.
            GUI.color = held.Contains(Role.Fire) ? new Color(1.2f, 1.2f, 1.2f) : Color.white;
            DrawTexture(fire, artwork.Disc);
            GUI.color = new Color(1f, .6f, .22f); DrawTexture(CircleRect(fire.center + Vector2.up * 8f * scale, 35f * scale), artwork.Glyph("Fire"));
            GUI.color = Color.white; DrawLabel(new Rect(fire.x, fire.y + 8f * scale, fire.width, 17f * scale), "FIRE", 10f);
            var boost = ButtonRect(Role.Boost);
            DrawTexture(boost, artwork.Pill);
            DrawLabel(new Rect(boost.x + 6f * scale, boost.y, 64f * scale, boost.height), "BOOST", 11f);
            var track = new Rect(boost.x + 76f * scale, boost.y + TapSlop * scale, 44f * scale, 24f * scale);
            GUI.color = boostEnabled ? new Color(.2f, .92f, .48f) : new Color(.32f, .43f, .47f);
            DrawTexture(track, artwork.SwitchTrack);
            GUI.color = Color.white;
            // The knob sits at 32 or 12 units along the track to show on or off.
            DrawTexture(CircleRect(new Vector2(track.x + (boostEnabled ? 32f : 12f) * scale, track.center.y), 20f * scale), artwork.Knob);
            if (HintOpacity > 0f)
            {
                // Only a Repaint event starts the timer, so layout passes alone never start the
                // fade.
                if (Event.current.type == EventType.Repaint) hintsStarted = true;
                GUI.color = new Color(1f, 1f, 1f, HintOpacity);
                // Wider than 3:2, the left hint moves beside the pad instead of above it.
                bool wide = safe.width / safe.height > 1.5f;
                DrawHint(new Rect(safe.xMin + (wide ? 214f : 19f) * scale, safe.yMin + (wide ? 100f : 224f) * scale, 192f * scale, 46f * scale), "DRAG: MOVE\nTAP: ACTION");
                DrawHint(new Rect(safe.xMax - 246f * scale, safe.yMin + 293f * scale, 224f * scale, 64f * scale), verticalMode ? "LEFT / RIGHT: CAMERA\nUP / DOWN: CLIMB / DESCEND\nTAP: FLY ON / OFF" : "DRAG: CAMERA\nCENTRE TAP: FLY ON / OFF\nTOP TAP: JUMP");
            }
            GUI.depth = oldDepth; GUI.color = oldColour;
        }
        void DrawPad(Vector2 center, Vector2 value, string glyph, bool active, bool right)
        {
            GUI.color = Color.white; DrawTexture(CircleRect(center, 172f * scale), artwork.Disc);
            // The knob is offset 52 units per unit of stick value, so a full stick sits at the pad
            // edge.
            var stick = center + value * 52f * scale;
            DrawTexture(CircleRect(stick, 62f * scale), artwork.Disc);
            DrawTexture(CircleRect(stick, 53f * scale), artwork.Knob);
            GUI.color = active ? new Color(.32f, .85f, .96f) : new Color(.1f, .31f, .38f); DrawTexture(CircleRect(stick, 34f * scale), artwork.Glyph(glyph));
            GUI.color = new Color(.67f, .93f, 1f, right && verticalMode ? 1f : .45f);
            // On the right pad outside vertical mode the top arrow shows Jump, matching the tap
            // target at JumpCenter.
            DrawTexture(CircleRect(center + Vector2.up * 65f * scale, 22f * scale), artwork.Glyph(right && !verticalMode ? "Jump" : "Up"));
            DrawTexture(CircleRect(center - Vector2.up * 65f * scale, 22f * scale), artwork.Glyph("Down"));
            var saved = GUI.matrix;
            // RotateAroundPivot works in top-left GUI space, so the pivot's y is flipped; the
            // matrix is restored after each side arrow.
            var left = center - Vector2.right * 65f * scale; GUIUtility.RotateAroundPivot(-90, new Vector2(left.x, Screen.height - left.y)); DrawTexture(CircleRect(left, 20f * scale), artwork.Glyph("Up")); GUI.matrix = saved;
            var rightPoint = center + Vector2.right * 65f * scale; GUIUtility.RotateAroundPivot(90, new Vector2(rightPoint.x, Screen.height - rightPoint.y)); DrawTexture(CircleRect(rightPoint, 20f * scale), artwork.Glyph("Up")); GUI.matrix = saved;
            GUI.color = Color.white;
        }
        void DrawHint(Rect rect, string text) { DrawTexture(rect, artwork.Pill); DrawLabel(rect, text, 9f); }
        void DrawLabel(Rect rect, string text, float size)
        {
            // The font size scales with the layout, so 9 at scale 2 becomes 18.
            label.fontSize = Mathf.RoundToInt(size * scale);
            // GUI rectangles are top-left based, while the layout helpers above
            // use bottom-left screen space, so the rectangle is flipped here.
            rect.y = Screen.height - rect.yMax; GUI.Label(rect, text, label);
        }
        /// <summary>
        /// Builds a square that bounds a circle of the given diameter around center.
        /// </summary>
        static Rect CircleRect(Vector2 center, float diameter) => new Rect(center.x - diameter * .5f, center.y - diameter * .5f, diameter, diameter);
        // Legacy OnGUI uses top-left pixels; every visual helper above uses
        // bottom-left pixels. Flip once at this draw boundary.
        static void DrawTexture(Rect rect, Texture2D texture)
        {
            rect.y = Screen.height - rect.yMax;
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
        }
    }
}
