/*
 * Flies this object around a looping list of waypoints. Each frame it moves at a fixed speed
 * toward the current waypoint, with a sine bob added to the target height. It turns only around
 * the vertical axis toward its horizontal motion, and moves on to the next waypoint once inside
 * the arrival radius. On Awake it finds a legacy Animation on itself or a child and loops one of
 * its clips, which stays independent of the movement.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Authored bat animation and flight. The animation clip owns wing and body
/// deformation; these transforms only place the already-rigged root on the
/// fixed cave route.
/// </summary>
[DisallowMultipleComponent]
public sealed class CatBatFlightPath : MonoBehaviour
{
    public Vector3[] waypoints = System.Array.Empty<Vector3>();
    public float speed = 7.5f;
    public float turnSpeed = 4.5f;
    public float waypointRadius = 1.4f;
    public float bobAmplitude = 0.35f;
    public float bobFrequency = 1.3f;
    public bool faceTravelDirection = true;
    /// <summary>
    /// Index of the current target. It wraps to 0 after the last waypoint and is clamped when read.
    /// </summary>
    int waypointIndex;
    float bobSeed;
    Animation legacyAnimation;

    void Awake()
    {
        legacyAnimation = GetComponentInChildren<Animation>();
        // Gives bats placed at different spots a different bob phase. For example, x = 10 and z =
        // 20 give 1.7 + 1.8 = 3.5 seconds of offset added to Time.time.
        bobSeed = transform.position.x * 0.17f + transform.position.z * 0.09f;
        PlayFlyAnimation();
    }

    void Update()
    {
        if (waypoints == null || waypoints.Length == 0) return;
        // The clamp keeps the index valid if the waypoints array is replaced with a shorter one
        // while flying.
        Vector3 target = waypoints[Mathf.Clamp(waypointIndex, 0, waypoints.Length - 1)];
        float bob = Mathf.Sin((Time.time + bobSeed) * bobFrequency) * bobAmplitude;
        target.y += bob;

        Vector3 oldPosition = transform.position;
        transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
        Vector3 delta = transform.position - oldPosition;
        // Vertical motion from the bob is dropped so the facing only changes yaw and never pitches
        // the root.
        delta.y = 0f;
        // This skips frames with under about 0.01 units of horizontal motion, where LookRotation
        // would get a zero or unstable direction.
        if (faceTravelDirection && delta.sqrMagnitude > 0.0001f)
        {
            Quaternion look = Quaternion.LookRotation(delta.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, look, turnSpeed * Time.deltaTime);
        }
        // The test uses the bobbed target. With 4 waypoints, index 3 advances to (3 + 1) % 4 = 0.
        if (Vector3.Distance(transform.position, target) <= waypointRadius)
            waypointIndex = (waypointIndex + 1) % waypoints.Length;
    }

    /// <summary>Loops the first clip named like "fly", or any clip if none is.</summary>
    void PlayFlyAnimation()
    {
        if (legacyAnimation == null) return;

        AnimationState fly = legacyAnimation.Cast<AnimationState>()
            .FirstOrDefault(state => state != null
                && state.name.IndexOf("fly", System.StringComparison.OrdinalIgnoreCase) >= 0);
        // Falls back to the first state in the component when no state name contains "fly".
        if (fly == null) fly = legacyAnimation.Cast<AnimationState>().FirstOrDefault();
        if (fly == null) return;

        fly.wrapMode = WrapMode.Loop;
        // Sets the default clip as well, so later plain Play calls use the same looping state.
        legacyAnimation.clip = fly.clip;
        legacyAnimation.Play(fly.name);
    }
}
