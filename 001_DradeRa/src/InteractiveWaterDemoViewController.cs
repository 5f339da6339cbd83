/*
 * Moves this object's transform between two configured poses, one above the water and one below,
 * and lets the keyboard nudge it up, down and along its level forward direction. Update reads the
 * keys each frame, and SetUnderwater writes the stored pose and flag. OnGUI shows help text chosen
 * by that flag.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
public sealed class InteractiveWaterDemoViewController : MonoBehaviour
{
    private const float MoveSpeed = 32f;

    [SerializeField] private Vector3 aboveWaterPosition;
    [SerializeField] private Vector3 aboveWaterEuler;
    [SerializeField] private Vector3 underwaterPosition;
    [SerializeField] private Vector3 underwaterEuler;
    private bool underwater;

    private void Start()
    {
        // Start applies the above-water pose, so Configure must run before Start for new values to
        // set the first pose.
        SetUnderwater(false);
    }

    public void Configure(
        Vector3 abovePosition,
        Vector3 aboveEuler,
        Vector3 belowPosition,
        Vector3 belowEuler)
    {
        aboveWaterPosition = abovePosition;
        aboveWaterEuler = aboveEuler;
        underwaterPosition = belowPosition;
        underwaterEuler = belowEuler;
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;

        if (keyboard.uKey.wasPressedThisFrame) SetUnderwater(!underwater);
        if (keyboard.rKey.wasPressedThisFrame) SetUnderwater(false);

        float verticalInput = (keyboard.pageUpKey.isPressed ? 1f : 0f) - (keyboard.pageDownKey.isPressed ? 1f : 0f);
        float depthInput = (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f);
        // With no movement key held, the frame does nothing more, so the pose stays put.
        if (Mathf.Approximately(verticalInput, 0f) && Mathf.Approximately(depthInput, 0f)) return;

        // Moving clears the flag, so the label switches to the above-water text even after a dive,
        // though no pose is restored.
        underwater = false;
        // Dropping the vertical part keeps W/S from changing height. If the transform faces
        // straight up or down, the projection is zero and W/S do nothing.
        Vector3 horizontalForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        // Unscaled time keeps movement working when timeScale is 0. At 60 fps a single key moves
        // about 32 × 0.0167 ≈ 0.53 units a frame. Holding both axes moves about 1.41 times as far,
        // since the sum is not normalized.
        transform.position += (Vector3.up * verticalInput + horizontalForward * depthInput) * (MoveSpeed * Time.unscaledDeltaTime);
    }

    private void SetUnderwater(bool value)
    {
        underwater = value;
        transform.SetPositionAndRotation(underwater ? underwaterPosition : aboveWaterPosition, Quaternion.Euler(underwater ? underwaterEuler : aboveWaterEuler));
    }

    private void OnGUI()
    {
        string mode = underwater ? "UNDERWATER — U: return above water" : "ABOVE WATER — U: underwater | Page Up/Down: elevation | W/S: zoom path | R: reset";
        GUI.Label(new Rect(24f, 20f, 820f, 28f), mode);
    }
}
