/*
 * Procedurally poses a dragon's wings, tail and body pitch each LateUpdate from the Animator's
 * "Flying" and "Swimming" bools. CacheBones sorts the animator's child transforms into left and
 * right wing, left and right source-wing and tail lists, and records each bone's rest rotation.
 * That rest is a configured neutral pose, matched by relative path or bone name, or else the
 * current local rotation. Each pose is written as rest rotation times an offset, so offsets never
 * build up across frames. ApplyAppendagePose eases a flight blend, pitches the animator's
 * transform, flaps the first Wing_ bone on each side and sways the tail with a lag per segment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(90)]
public sealed class DragonAppendageMotion : MonoBehaviour
{
    public Animator targetAnimator;

    [Header("Flight")]
    public float wingAmplitude = 26f;
    public float wingSpeed = 9.6f;
    public float flyingBodyPitch = 62f;
    public float flightPoseTransitionSeconds = 0.3f;
    public float swimTailAmplitude = 4.5f;
    public float swimTailSpeed = 2f;
    public float idleTailAmplitude = 1.5f;

    [Header("Swimming")]
    public float swimWingTuckPitch;
    public float swimWingTuckYaw;
    public float swimWingTuckRoll;

    [Header("Idle")]
    public float idleWingFoldPitch;
    public float idleWingAmplitude;

    [Header("Tail")]
    public float tailAmplitude = 3.5f;
    public float tailSpeed = 1.8f;
    public float tailPhaseOffset = 0.35f;
    /// <summary>
    /// Each entry is keyed by a path relative to the animator (for example "Body/Wing_L_01") or by
    /// a bare bone name.
    /// </summary>
    [SerializeField] private BoneNeutralPose[] neutralWingPoses = Array.Empty<BoneNeutralPose>();

    private readonly List<Transform> leftWingBones = new List<Transform>();
    private readonly List<Transform> rightWingBones = new List<Transform>();
    private readonly List<Transform> leftSourceWingBones = new List<Transform>();
    private readonly List<Transform> rightSourceWingBones = new List<Transform>();
    private readonly List<Transform> tailBones = new List<Transform>();
    /// <summary>
    /// Baseline for every written pose; a bone missing from this map is skipped by all pose
    /// methods.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> restRotations = new Dictionary<Transform, Quaternion>();
    private readonly Dictionary<string, Quaternion> neutralWingRotations = new Dictionary<string, Quaternion>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> animatorParameters = new HashSet<int>();
    private Quaternion restVisualLocalRotation = Quaternion.identity;
    /// <summary>
    /// Linear progress from 0 to 1 toward the flight pose; ApplyAppendagePose eases it with
    /// SmoothStep before use.
    /// </summary>
    private float flightPoseBlend;

    [Serializable]
    public struct BoneNeutralPose
    {
        public string path;
        public Quaternion localRotation;
    }

    private void Awake()
    {
        if (targetAnimator == null)
        {
            // The search includes inactive children.
            targetAnimator = GetComponentInChildren<Animator>(true);
        }

        CacheAnimatorParameters();
        CacheBones();
    }

    private void OnEnable()
    {
        CacheAnimatorParameters();
        CacheBones();
    }

    private void OnDisable()
    {
        // Restores the body pitch, every cached bone and the blend, so the rig keeps no procedural
        // offset while this component is disabled.
        ApplyVisualBodyPose(0f);
        ResetBones(leftWingBones);
        ResetBones(rightWingBones);
        ResetBones(leftSourceWingBones);
        ResetBones(rightSourceWingBones);
        ResetBones(tailBones);
        flightPoseBlend = 0f;
    }

    private void LateUpdate()
    {
        if (targetAnimator == null)
        {
            return;
        }

        // While no bones were found, the scan is repeated every frame.
        if (leftWingBones.Count == 0 && rightWingBones.Count == 0 && leftSourceWingBones.Count == 0 && rightSourceWingBones.Count == 0 && tailBones.Count == 0)
        {
            CacheBones();
        }

        ApplyAppendagePose(GetAnimatorBool("Flying"), GetAnimatorBool("Swimming"), Time.time);
    }

    public void RebuildCache()
    {
        CacheAnimatorParameters();
        CacheBones();
    }

    public void SetNeutralWingPoses(BoneNeutralPose[] poses)
    {
        neutralWingPoses = poses ?? Array.Empty<BoneNeutralPose>();
        CacheBones();
    }

    public void ForceNeutralWings()
    {
        ResetBones(leftWingBones);
        ResetBones(rightWingBones);
        ResetBones(leftSourceWingBones);
        ResetBones(rightSourceWingBones);
    }

    public void ApplyAppendagePose(bool flying, bool swimming, float time)
    {
        // Swimming wins over flying, so the blend eases back toward 0 while both bools are set.
        var targetFlight = flying && !swimming ? 1f : 0f;
        var transitionSeconds = Mathf.Max(0.01f, flightPoseTransitionSeconds);
        // Steps by deltaTime / transition each frame; with 0.3 s at 60 fps that is about 0.056 a
        // frame, so about 18 frames from 0 to 1.
        flightPoseBlend = Mathf.MoveTowards(flightPoseBlend, targetFlight, Time.deltaTime / transitionSeconds);
        var easedBlend = Mathf.SmoothStep(0f, 1f, flightPoseBlend);

        if (swimming)
        {
            // Swimming drops the body pitch at once rather than easing it, and holds every wing
            // bone at rest.
            ApplyVisualBodyPose(0f);
            ResetBones(leftWingBones);
            ResetBones(rightWingBones);
            ResetBones(leftSourceWingBones);
            ResetBones(rightSourceWingBones);
            ApplyTail(time, swimTailSpeed, swimTailAmplitude, 0.65f);
            return;
        }
        if (flying)
        {
            // Flaps at no less than a quarter of the amplitude during takeoff (26 × 0.25 = 6.5
            // degrees); one sine period is 2π/9.6, about 0.65 s.
            var flap = Mathf.Sin(time * wingSpeed) * wingAmplitude * Mathf.Max(0.25f, easedBlend);
            ApplyVisualBodyPose(easedBlend);
            // The wings are reset first, so bones that ApplyWing does not flap, and all
            // source-wing bones, stay at rest.
            ResetBones(leftWingBones);
            ResetBones(rightWingBones);
            ResetBones(leftSourceWingBones);
            ResetBones(rightSourceWingBones);
            // A side of -1 mirrors the roll for the left wing; at full blend a 26-degree flap
            // gives ±3.64 degrees of roll.
            ApplyWing(leftWingBones, flap, -1f, easedBlend);
            ApplyWing(rightWingBones, flap, 1f, easedBlend);
            ApplyTail(time, tailSpeed, tailAmplitude, 0.35f);
            return;
        }

        ApplyVisualBodyPose(0f);
        ResetBones(leftWingBones);
        ResetBones(rightWingBones);
        ResetBones(leftSourceWingBones);
        ResetBones(rightSourceWingBones);
        // Idle sway runs at 0.8× tail speed with a smaller amplitude and yaw scale.
        ApplyTail(time, tailSpeed * 0.8f, idleTailAmplitude, 0.28f);
    }

    private void ApplyVisualBodyPose(float flightBlend)
    {
        if (targetAnimator == null)
        {
            return;
        }

        // Pitch is applied about local X relative to the cached rest rotation; a blend of 1 gives
        // 62 degrees with the default.
        targetAnimator.transform.localRotation = restVisualLocalRotation
            * Quaternion.Euler(flyingBodyPitch * Mathf.Clamp01(flightBlend), 0f, 0f);
    }

    private void ApplyTail(float time, float speed, float amplitude, float yawScale)
    {
        for (var i = 0; i < tailBones.Count; i++)
        {
            var bone = tailBones[i];
            if (bone == null || !restRotations.TryGetValue(bone, out var restRotation))
            {
                continue;
            }

            // Weights run from 0 at the first sorted tail bone to 1 at the last; with 5 bones, i =
            // 2 gives 0.5, which Lerp maps to 0.625.
            var segmentWeight = tailBones.Count <= 1 ? 1f : i / (float)(tailBones.Count - 1);
            var localWeight = Mathf.Lerp(0.25f, 1f, segmentWeight);
            // Each further segment lags by tailPhaseOffset radians, so the wave travels down the
            // tail.
            var phase = time * speed - i * tailPhaseOffset;
            var yaw = Mathf.Sin(phase) * amplitude * yawScale * localWeight;
            // Pitch uses cosine at 0.85× the frequency and a quarter of the amplitude, so it stays
            // out of step with the yaw.
            var pitch = Mathf.Cos(phase * 0.85f) * amplitude * 0.25f * localWeight;
            bone.localRotation = restRotation * Quaternion.Euler(pitch, yaw, 0f);
        }
    }

    private void ApplyTuckedWing(List<Transform> bones, float side)
    {
        for (var i = 0; i < bones.Count; i++)
        {
            var bone = bones[i];
            if (bone == null || !restRotations.TryGetValue(bone, out var restRotation))
            {
                continue;
            }

            var segmentWeight = 1f + i * 0.35f;
            bone.localRotation = restRotation * Quaternion.Euler(
                swimWingTuckPitch * segmentWeight,
                side * swimWingTuckYaw * segmentWeight,
                side * swimWingTuckRoll * segmentWeight);
        }
    }

    private void ResetBones(List<Transform> bones)
    {
        for (var i = 0; i < bones.Count; i++)
        {
            var bone = bones[i];
            if (bone != null && restRotations.TryGetValue(bone, out var restRotation))
            {
                bone.localRotation = restRotation;
            }
        }
    }

    private void ApplyWing(List<Transform> bones, float flap, float side, float spreadScale)
    {
        for (var i = 0; i < bones.Count; i++)
        {
            var bone = bones[i];
            if (bone == null || !restRotations.TryGetValue(bone, out var restRotation))
            {
                continue;
            }

            // Only the first bone in name order flaps; the others are set back to rest.
            if (i == 0)
            {
                bone.localRotation = restRotation * Quaternion.Euler(flap, 0f, side * flap * 0.14f * spreadScale);
                continue;
            }

            bone.localRotation = restRotation;
        }
    }

    private void CacheBones()
    {
        leftWingBones.Clear();
        rightWingBones.Clear();
        leftSourceWingBones.Clear();
        rightSourceWingBones.Clear();
        tailBones.Clear();
        restRotations.Clear();
        // Neutral rotations are rebuilt first, because the rest lookup below reads them.
        CacheNeutralWingRotations();

        if (targetAnimator == null)
        {
            return;
        }
        // Captured on every cache, so RebuildCache or SetNeutralWingPoses during flight records
        // the pitched rotation as rest.
        restVisualLocalRotation = targetAnimator.transform.localRotation;

        foreach (var child in targetAnimator.GetComponentsInChildren<Transform>(true))
        {
            if (child == targetAnimator.transform)
            {
                continue;
            }

            // Prefix tests come first, then exact arm, forearm and hand names, then the Tail_
            // prefix; any other bone gets no rest rotation.
            if (child.name.StartsWith("Wing_L_", StringComparison.OrdinalIgnoreCase))
            {
                leftWingBones.Add(child);
            }
            else if (child.name.StartsWith("Wing_R_", StringComparison.OrdinalIgnoreCase))
            {
                rightWingBones.Add(child);
            }
            else if (IsSourceWingBone(child.name, true))
            {
                leftSourceWingBones.Add(child);
            }
            else if (IsSourceWingBone(child.name, false))
            {
                rightSourceWingBones.Add(child);
            }
            else if (child.name.StartsWith("Tail_", StringComparison.OrdinalIgnoreCase))
            {
                tailBones.Add(child);
            }
            else
            {
                continue;
            }

            if (child.name.StartsWith("Wing_", StringComparison.OrdinalIgnoreCase)
                || child.name.StartsWith("Tail_", StringComparison.OrdinalIgnoreCase)
                || IsSourceWingBone(child.name, true)
                || IsSourceWingBone(child.name, false))
            {
                // A configured neutral pose takes priority over the pose the bone has at cache
                // time.
                restRotations[child] = GetNeutralWingRotation(child, out var restRotation) ? restRotation : child.localRotation;
            }
        }

        // Ordinal name order, so "Tail_10" sorts before "Tail_2"; this order picks the flapping
        // wing bone and the tail weights.
        leftWingBones.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        rightWingBones.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        // Source bones are ordered arm, forearm, hand by SourceWingOrder, not alphabetically.
        leftSourceWingBones.Sort(CompareSourceWingBones);
        rightSourceWingBones.Sort(CompareSourceWingBones);
        tailBones.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
    }

    private void CacheNeutralWingRotations()
    {
        neutralWingRotations.Clear();
        for (var i = 0; i < neutralWingPoses.Length; i++)
        {
            // Blank paths are skipped; for duplicate paths the last entry wins, and keys ignore
            // case.
            if (string.IsNullOrWhiteSpace(neutralWingPoses[i].path))
            {
                continue;
            }

            neutralWingRotations[neutralWingPoses[i].path] = neutralWingPoses[i].localRotation;
        }
    }

    private bool GetNeutralWingRotation(Transform bone, out Quaternion neutralRotation)
    {
        neutralRotation = Quaternion.identity;
        if (bone == null || targetAnimator == null)
        {
            return false;
        }

        // The path lookup is tried first; the bare bone name is the fallback.
        var path = GetRelativePath(targetAnimator.transform, bone);
        if (!string.IsNullOrEmpty(path) && neutralWingRotations.TryGetValue(path, out neutralRotation))
        {
            return true;
        }

        return neutralWingRotations.TryGetValue(bone.name, out neutralRotation);
    }

    private static string GetRelativePath(Transform root, Transform transform)
    {
        if (root == null || transform == null || transform == root)
        {
            return string.Empty;
        }

        var names = new List<string>();
        var current = transform;
        while (current != null && current != root)
        {
            names.Add(current.name);
            current = current.parent;
        }

        // Returns empty when the transform is not under root, so only the name lookup can match
        // it.
        if (current != root)
        {
            return string.Empty;
        }

        names.Reverse();
        return string.Join("/", names);
    }

    private static bool IsSourceWingBone(string boneName, bool left)
    {
        var side = left ? "Left" : "Right";
        return string.Equals(boneName, side + "Arm", StringComparison.OrdinalIgnoreCase)
            || string.Equals(boneName, side + "ForeArm", StringComparison.OrdinalIgnoreCase)
            || string.Equals(boneName, side + "Hand", StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareSourceWingBones(Transform first, Transform second)
    {
        return SourceWingOrder(first.name).CompareTo(SourceWingOrder(second.name));
    }

    private static int SourceWingOrder(string boneName)
    {
        // "LeftArm" ends in "Arm" but not "ForeArm", so it gets 0; "LeftForeArm" gets 1.
        if (boneName.EndsWith("Arm", StringComparison.OrdinalIgnoreCase)
            && !boneName.EndsWith("ForeArm", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (boneName.EndsWith("ForeArm", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (boneName.EndsWith("Hand", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        return 3;
    }

    private void CacheAnimatorParameters()
    {
        animatorParameters.Clear();
        if (targetAnimator == null)
        {
            return;
        }

        foreach (var parameter in targetAnimator.parameters)
        {
            // Hashes are cached, so a change to the controller's parameters needs RebuildCache
            // before the new ones are read.
            animatorParameters.Add(parameter.nameHash);
        }
    }

    private bool GetAnimatorBool(string parameterName)
    {
        var hash = Animator.StringToHash(parameterName);
        // A parameter the controller lacks reads as false, and GetBool is not called for it.
        return animatorParameters.Contains(hash) && targetAnimator.GetBool(hash);
    }
}
