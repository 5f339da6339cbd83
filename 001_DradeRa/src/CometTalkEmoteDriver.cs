/*
 * Plays a timed talking emote on a character rig. A key press, ignored while the mission timeline,
 * a HUD overlay or a menu transition blocks input, or a call to TriggerEmote starts a countdown of
 * emoteDuration seconds. Update drains that countdown, and LateUpdate turns the elapsed time into
 * a mouth weight and a small head sway. ResolveRig finds the Animator, head, jaw and face renderer
 * and caches blend-shape indices; it runs on Awake, OnEnable, Configure, TriggerEmote and
 * HasTalkMechanism. The mouth uses one mechanism, chosen in this order: talk blend shape, the
 * closed-mouth corrective reduced, or jaw bone rotation.
 */
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

[DefaultExecutionOrder(180)]
[DisallowMultipleComponent]
public sealed class CometTalkEmoteDriver : MonoBehaviour
{
    [SerializeField] private Animator targetAnimator;
    [SerializeField] private SkinnedMeshRenderer faceRenderer;
    [SerializeField] private Transform head;
    [SerializeField] private Transform jaw;
    [SerializeField] private string talkBlendShape = "TalkOpen";
    [SerializeField] private string closedMouthBlendShape = "MouthClosedCorrective";
    [SerializeField] private KeyCode triggerKey = KeyCode.O;
    [SerializeField, Min(0.25f)] private float emoteDuration = 4.2f;
    [SerializeField, Range(0f, 100f)] private float maximumMouthWeight = 100f;
    [SerializeField, Range(0.5f, 4f)] private float syllablesPerSecond = 1.6f;
    [SerializeField, Range(0f, 8f)] private float headGestureDegrees = 3f;
    [SerializeField, Range(-30f, 0f)] private float openRigNeutralJawDegrees = -18f;
    [SerializeField, Range(0f, 20f)] private float openRigSpeechRangeDegrees = 12f;

    private float emoteRemaining;
    /// <summary>
    /// -1 means the shape is not on the face mesh, or no face renderer was found.
    /// </summary>
    private int talkBlendShapeIndex = -1;
    private int closedMouthBlendShapeIndex = -1;

    public KeyCode TriggerKey => triggerKey;
    public bool IsEmoting => emoteRemaining > 0f;
    public bool HasTalkBlendShape
    {
        get
        {
            // Resolves again only while the index is missing, so a found shape is not looked up
            // again.
            if (talkBlendShapeIndex < 0)
                ResolveRig();
            return talkBlendShapeIndex >= 0;
        }
    }
    public bool HasTalkMechanism
    {
        get
        {
            ResolveRig();
            return talkBlendShapeIndex >= 0 || closedMouthBlendShapeIndex >= 0 || jaw != null;
        }
    }

    public void Configure(Animator animator)
    {
        targetAnimator = animator;
        ResolveRig();
    }

    private void Awake() => ResolveRig();

    private void OnEnable() => ResolveRig();

    private void Update()
    {
        if (!MissionTimelineController.BlocksContextInput
            && !DradeRaplayHud.IsPointerOverlayOpen
            && !DradeRaplayHud.MenuTransitionBlocksInput
            && Input.GetKeyDown(triggerKey))
            TriggerEmote();

        // Clamped at zero so IsEmoting turns false exactly when the countdown runs out.
        if (emoteRemaining > 0f)
            emoteRemaining = Mathf.Max(0f, emoteRemaining - Time.deltaTime);
    }

    private void LateUpdate()
    {
        // Without an Animator nothing is written, not even the blend-shape rest values.
        if (targetAnimator == null)
            return;

        if (emoteRemaining <= 0f)
        {
            // Idle pose is written every frame: talk shape at 0, or corrective fully on at 100, or
            // the jaw at its neutral angle.
            if (talkBlendShapeIndex >= 0)
            {
                faceRenderer.SetBlendShapeWeight(talkBlendShapeIndex, 0f);
            }
            else if (closedMouthBlendShapeIndex >= 0)
            {
                faceRenderer.SetBlendShapeWeight(closedMouthBlendShapeIndex, 100f);
            }
            else
            {
                ApplyOpenRigJaw(openRigNeutralJawDegrees);
            }
            return;
        }

        var elapsed = emoteDuration - emoteRemaining;
        // Entry ramps over the first 0.35 s and exit over the last 0.4 s; at elapsed 0.175 s,
        // Clamp01 gives 0.5 and SmoothStep gives 0.5.
        var entry = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.35f));
        var exit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(emoteRemaining / 0.4f));
        // |sin| peaks syllablesPerSecond times a second (1.6 gives one peak every 0.625 s), and
        // the 0.65 power widens open phases: 0.5 becomes about 0.637.
        var syllables = Mathf.Pow(Mathf.Abs(Mathf.Sin(elapsed * syllablesPerSecond * Mathf.PI)), 0.65f);
        var mouthWeight = maximumMouthWeight * entry * exit * syllables;

        if (talkBlendShapeIndex >= 0)
        {
            faceRenderer.SetBlendShapeWeight(talkBlendShapeIndex, mouthWeight);
        }
        else if (closedMouthBlendShapeIndex >= 0)
        {
            // At full mouth weight 100 the corrective drops only to 18, so it is never fully
            // removed.
            faceRenderer.SetBlendShapeWeight(closedMouthBlendShapeIndex, 100f - mouthWeight * 0.82f);
        }
        else
        {
            // With the defaults, the jaw moves from -18 degrees at rest to -6 degrees at full
            // mouth weight.
            ApplyOpenRigJaw(openRigNeutralJawDegrees + openRigSpeechRangeDegrees * (mouthWeight / 100f));
        }

        if (head != null)
        {
            // One full sine sway over the emote, scaled by the same entry and exit ramps so it
            // starts and ends at zero.
            var gesture = Mathf.Sin(elapsed / emoteDuration * Mathf.PI * 2f)
                * headGestureDegrees * entry * exit;
            // Pre-multiplied about the animator's world up axis, so the sway is added on top of
            // the head's current rotation.
            head.rotation = Quaternion.AngleAxis(gesture, targetAnimator.transform.up) * head.rotation;
        }
    }

    [ContextMenu("Trigger Talk Emote")]
    public void TriggerEmote()
    {
        ResolveRig();
        emoteRemaining = emoteDuration;
    }

    private void ResolveRig()
    {
        if (targetAnimator == null)
            targetAnimator = GetComponent<Animator>();

        if (targetAnimator == null)
            targetAnimator = GetComponentInChildren<Animator>(true);

        if (targetAnimator == null)
            return;

        // Head and jaw are looked up again when unset or when they are not under the current
        // animator.
        if (head == null || !head.IsChildOf(targetAnimator.transform))
            head = FindDescendant(targetAnimator.transform, "Bone_028");

        if (jaw == null || !jaw.IsChildOf(targetAnimator.transform))
            jaw = FindDescendant(targetAnimator.transform, "Jaw");

        if (faceRenderer == null || !faceRenderer.transform.IsChildOf(targetAnimator.transform))
        {
            foreach (var renderer in targetAnimator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Takes the first renderer whose name contains "ClosedHead"; if none matches, the
                // previous value is kept.
                if (renderer.name.Contains("ClosedHead"))
                {
                    faceRenderer = renderer;
                    break;
                }
            }
        }

        // GetBlendShapeIndex returns -1 for a name the mesh lacks, which selects the next
        // mechanism in LateUpdate.
        talkBlendShapeIndex = faceRenderer == null || faceRenderer.sharedMesh == null
            ? -1
            : faceRenderer.sharedMesh.GetBlendShapeIndex(talkBlendShape);
        closedMouthBlendShapeIndex = faceRenderer == null || faceRenderer.sharedMesh == null
            ? -1
            : faceRenderer.sharedMesh.GetBlendShapeIndex(closedMouthBlendShape);
    }

    private void ApplyOpenRigJaw(float degrees)
    {
        if (jaw == null || targetAnimator == null)
            return;

        var localLateral = targetAnimator.transform.right;
        // Rotates about the animator's right axis in world space, added on top of the jaw's
        // current rotation.
        jaw.rotation = Quaternion.AngleAxis(degrees, localLateral) * jaw.rotation;
    }

    private static Transform FindDescendant(Transform root, string targetName)
    {
        // Depth-first search that includes inactive children and returns the first name match.
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == targetName)
                return child;
        }
        return null;
    }
}
