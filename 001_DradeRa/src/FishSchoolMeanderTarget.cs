/*
 * Wanders a school target around its starting local position and fences the fish inside a
 * world-space box. Awake stores the start as the center and seeds a System.Random. It then pushes
 * the box to every FishMotion under the parent and picks the first target. Update moves toward
 * that target, and on arrival it waits a random pause before choosing the next one.
 */
using System;
using FishAlive;
using UnityEngine;

/// <summary>
/// Moves the shared FishAlive fish-school transform between random points, pausing at each.
/// </summary>
[DisallowMultipleComponent]
public sealed class FishSchoolMeanderTarget : MonoBehaviour
{
    public float horizontalRadius = 6f;
    public float verticalRadius = 0.45f;
    public float moveSpeed = 0.45f;
    public float pauseMin = 1.5f;
    public float pauseMax = 4f;
    public int seed;

    [Header("School containment")]
    [Min(1f)] public float hardLimitHorizontalRadius = 9f;
    [Min(0.2f)] public float hardLimitVerticalRadius = 0.85f;
    public float waterSurfaceY = 10.25f;
    [Min(0.1f)] public float minimumSurfaceDepth = 0.35f;

    private Vector3 centerLocalPosition;
    private Vector3 targetLocalPosition;
    private float pauseRemaining;
    private System.Random random;

    private void Awake()
    {
        centerLocalPosition = transform.localPosition;
        // With seed left at 0, the seed comes from world position, so each placed school wanders
        // differently but the same way on every run.
        int anchorSeed = Mathf.RoundToInt(transform.position.x * 738.1f + transform.position.y * 193.3f + transform.position.z * 421.7f);
        random = new System.Random(seed == 0 ? anchorSeed : seed);
        ApplySchoolBounds();
        PickNextTarget();
    }

    public void ApplySchoolBounds()
    {
        Transform schoolRoot = transform.parent != null ? transform.parent : transform;
        Vector3 center = schoolRoot.position;
        // surfaceCeiling becomes the box's minimum y and highestSafeWater its maximum; both use
        // positions read at call time, and Update does not refresh them.
        float surfaceCeiling = center.y - hardLimitVerticalRadius;
        float highestSafeWater = Mathf.Min(center.y + hardLimitVerticalRadius, waterSurfaceY - minimumSurfaceDepth);
        // Example with the defaults and center.y 11: the minimum is 10.15 and the maximum is
        // min(11.85, 9.9) = 9.9, and since 9.9 ≤ 10.4 the minimum drops to 9.65.
        if (highestSafeWater <= surfaceCeiling + 0.25f)
        {
            // Keep a non-empty volume when the water surface leaves too little room.
            surfaceCeiling = highestSafeWater - 0.25f;
        }

        Vector3 min = new Vector3(center.x - hardLimitHorizontalRadius, surfaceCeiling, center.z - hardLimitHorizontalRadius);
        Vector3 max = new Vector3(center.x + hardLimitHorizontalRadius, highestSafeWater, center.z + hardLimitHorizontalRadius);
        // Inactive fish are included, so they already carry the limits when they are enabled.
        foreach (FishMotion fish in schoolRoot.GetComponentsInChildren<FishMotion>(true)) fish.EnableHardLimits(min, max);
    }

    private void Update()
    {
        if (pauseRemaining > 0f) { pauseRemaining -= Time.deltaTime; return; }
        transform.localPosition = Vector3.MoveTowards(transform.localPosition, targetLocalPosition, moveSpeed * Time.deltaTime);
        // Arrival means being within 0.2 units of the target, since 0.2 squared is 0.04.
        if ((transform.localPosition - targetLocalPosition).sqrMagnitude <= 0.04f)
        {
            pauseRemaining = Mathf.Lerp(pauseMin, pauseMax, Next01());
            PickNextTarget();
        }
    }

    private void PickNextTarget()
    {
        float angle = Next01() * Mathf.PI * 2f;
        // Taking the square root spreads targets evenly by area over the disc instead of bunching
        // them near the center.
        float radius = Mathf.Sqrt(Next01()) * horizontalRadius;
        float y = Mathf.Lerp(-verticalRadius, verticalRadius, Next01());
        targetLocalPosition = centerLocalPosition + new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
    }

    private float Next01()
    {
        return (float)random.NextDouble();
    }
}
