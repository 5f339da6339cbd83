/*
 * Shows what a dragonette is doing during a Haven social activity. Each frame, Update reads the
 * sibling activity controller, switches the animator pose when an activity starts, changes phase
 * or ends, and drives one floating TextMesh cue. TryGetHudPrompt turns the same state into a HUD
 * line for a nearby player. LateUpdate keeps the cue at a steady world size, above the rendered
 * body, bobbing gently and turned toward the camera. Meal and occasion responses reuse the same
 * cue with a timed end, which Update enforces once no activity is running.
 */
using System;
using System.Linq;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Renders an explicit Haven occasion without a separate scene AI.</summary>
    [DisallowMultipleComponent, RequireComponent(typeof(DragonetteSocialActivityController)), RequireComponent(typeof(DragonetteIdentity))]
    public sealed class DragonetteSocialActivityPresentation : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Name of the child object that holds the cue; EnsureCue reuses an existing child with
        /// exactly this name before creating a new one.
        /// </summary>
        private const string CueName = "Social Activity Cue";
        /// <summary>
        /// Planar range, in world units, beyond which TryGetHudPrompt reports nothing.
        /// </summary>
        [SerializeField, Min(2f)] private float hudDistance = 10f;
        /// <summary>
        /// Seconds the "*" cue stays up after an activity ends with a Completed outcome.
        /// </summary>
        [SerializeField, Min(0.5f)] private float completionCueDuration = 1.4f;
        /// <summary>
        /// Lowest height above the pivot for the cue; rendered body bounds can push it higher.
        /// </summary>
        [SerializeField, Min(0.5f)] private float cueHeight = 1.15f;
        private DragonetteSocialActivityController activity;
        private DragonetteIdentity identity;
        private DragonetteRecoveryController recovery;
        private Transform player;
        private TextMesh cue;
        private MeshRenderer cueRenderer;
        /// <summary>
        /// Skinned renderers whose bounds lift the cue; SetCue refreshes them only when the cue
        /// goes from hidden to visible.
        /// </summary>
        private SkinnedMeshRenderer[] cueVisuals = Array.Empty<SkinnedMeshRenderer>();
        /// <summary>
        /// True only while an occasion message is showing; SetCue clears it, so LateUpdate shrinks
        /// only that kind of text.
        /// </summary>
        private bool occasionCue;
        private const float DefaultCueCharacterSize = 0.08f;
        private const float MaximumOccasionCueWidth = 2.4f;
        /// <summary>
        /// Last frame's phase and busy flag, which Update compares against to detect an activity
        /// starting, changing phase or ending.
        /// </summary>
        private DragonetteSocialActivityPhase previousPhase;
        private string[] participantNames = Array.Empty<string>();
        private bool wasBusy;
        /// <summary>
        /// Time.time after which the idle branch of Update hides a timed cue.
        /// </summary>
        private float completionCueEndsAt;
        /// <summary>
        /// Type and pose captured while busy; they stay set after the activity ends, so
        /// ApplyPose(false) and the status text use the last values.
        /// </summary>
        private HavenActivityType presentedType;
        private HavenActivityPose presentedPose;

        public bool IsPresenting => activity != null && activity.IsBusy;
        /// <summary>
        /// While travelling this reads "Going to" plus the place noun; otherwise Play uses the
        /// controller's own status and every other type uses its verb; it is empty when nothing is
        /// presented.
        /// </summary>
        public string ShortStatus => IsPresenting ? activity.Phase == DragonetteSocialActivityPhase.Travelling ? "Going to " + ActivityNoun(presentedType) : presentedType == HavenActivityType.Play ? activity.PlayStatus : ActivityVerb(presentedType) : string.Empty;
        public string StatusText => BuildStatusText();
        public bool IsWorldCueVisible => cue != null && cue.gameObject.activeSelf;

        /// <summary>Publishes a brief, non-spatial acknowledgement after SUNSET’s fire-and-forget order.</summary>
        public void ShowMealResponse(bool ate)
        {
            // The cue lasts 2.2 s after eating and 3.2 s otherwise. While an activity is busy, the
            // next Update replaces this cue.
            completionCueEndsAt = Time.time + (ate ? 2.2f : 3.2f);
            SetCue(true, ate ? "Yum!" : "No fish?", ate ? new Color(1f, 0.78f, 0.38f) : new Color(0.72f, 0.86f, 1f));
        }
        public void ShowOccasionResponse(string message, float duration)
        {
            // The duration is held between 1 and 10 s, so 0.2 becomes 1 and 15 becomes 10.
            completionCueEndsAt = Time.time + Mathf.Clamp(duration, 1f, 10f);
            SetCue(true, message, new Color(0.72f, 0.86f, 1f));
            // Set after SetCue because SetCue resets this flag.
            occasionCue = true;
        }

        private void Awake()
        {
            activity = GetComponent<DragonetteSocialActivityController>();
            identity = GetComponent<DragonetteIdentity>();
            // Recovery is not a required component and may be null; TryGetHudPrompt then never
            // offers an occasion invitation.
            recovery = GetComponent<DragonetteRecoveryController>();
        }

        private void Start()
        {
            // SetCue also calls EnsureCue when the cue is missing, so a response shown before
            // Start still gets a cue.
            EnsureCue();
        }

        private void Update()
        {
            if (activity == null) return;
            // The player is looked up again each frame until one is found.
            if (player == null) FindPlayer();
            if (activity.IsBusy)
            {
                // An activity without a prop counts as Special, which falls through to the default
                // strings and colour.
                presentedType = activity.CurrentProp == null ? HavenActivityType.Special : activity.CurrentProp.ActivityType;
                presentedPose = activity.CurrentPose;
                // Copied into an array on each busy frame; BuildStatusText filters this copy.
                participantNames = activity.CurrentParticipantNames.ToArray();
                // The pose is reapplied only when an activity starts or its phase changes, and it
                // is active only in the Performing phase.
                if (!wasBusy || activity.Phase != previousPhase)
                    ApplyPose(activity.Phase == DragonetteSocialActivityPhase.Performing);
                // The cue is visible only while Performing, so travelling hides it; Play takes its
                // text from the controller.
                SetCue(activity.Phase == DragonetteSocialActivityPhase.Performing, presentedType == HavenActivityType.Play ? activity.PlayCue : CueText(presentedType), CueColor(presentedType));
            }
            else if (wasBusy)
            {
                // This branch runs on the first idle frame after a busy one.
                ApplyPose(false);
                if (activity.LastOutcome == DragonetteSocialActivityOutcome.Completed)
                {
                    // With the default 1.4, the "*" cue is hidden by the idle branch 1.4 s later.
                    completionCueEndsAt = Time.time + completionCueDuration;
                    SetCue(true, "*", new Color(0.72f, 1f, 0.76f));
                }
                else SetCue(false, string.Empty, Color.white);
            }
            else if (cue != null && cue.gameObject.activeSelf && Time.time >= completionCueEndsAt)
                SetCue(false, string.Empty, Color.white);
            // Stored last so that the next frame compares against this frame's state.
            wasBusy = activity.IsBusy;
            previousPhase = activity.Phase;
        }

        private void LateUpdate()
        {
            if (cue == null || !cue.gameObject.activeSelf) return;
            Vector3 lossyScale = transform.lossyScale;
            // Inverts the creature's lossy scale so the text keeps the same world size: a scale of
            // 0.5 gives a local scale of 2. Abs and the 0.001 floor avoid division by zero and
            // keep mirrored scales positive.
            cue.transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, Mathf.Abs(lossyScale.x)),
                1f / Mathf.Max(0.001f, Mathf.Abs(lossyScale.y)),
                1f / Mathf.Max(0.001f, Mathf.Abs(lossyScale.z)));
            if (occasionCue && cueRenderer)
            {
                // Keep the large event line above all participant bounds in world
                // units; hatchlings are much smaller than adults.
                float worldWidth = cueRenderer.localBounds.size.x * Mathf.Abs(cue.transform.lossyScale.x);
                // Shrinks the text proportionally, for example a 4-unit line is scaled by 0.6;
                // this repeats each frame while the line is still too wide.
                if (worldWidth > MaximumOccasionCueWidth) cue.characterSize *= MaximumOccasionCueWidth / worldWidth;
            }

            // Anchor from the rendered Z-GEN hatchling bounds. The old capsule
            // bounds can be much larger for a seven-day hatchling.
            float visualTop = transform.position.y + cueHeight;
            // Takes the highest top of any enabled, active body renderer plus 0.25; hidden
            // renderers are ignored.
            foreach (SkinnedMeshRenderer visual in cueVisuals)
            {
                if (visual != null && visual.enabled && visual.gameObject.activeInHierarchy) visualTop = Mathf.Max(visualTop, visual.bounds.max.y + 0.25f);
            }
            // A sine bob of ±0.06 units with a period of about 2.4 s (2π / 2.6).
            cue.transform.position = new Vector3(transform.position.x, visualTop + Mathf.Sin(Time.time * 2.6f) * 0.06f, transform.position.z);
            Camera main = Camera.main;
            // Points the cue's forward axis away from the camera so the text reads correctly as a
            // billboard.
            if (main != null) cue.transform.rotation = Quaternion.LookRotation(cue.transform.position - main.transform.position, Vector3.up);
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // Without a found player there is no prompt.
            if (player == null) return false;
            // Height is ignored for the range check.
            float distance = PlanarDistance(transform.position, player.position);
            if (distance > hudDistance) return false;
            if (!IsPresenting)
            {
                // An invitation is offered only when the dragonette is resident at the Haven, has
                // an identity and is within 3 units of the player vertically.
                if (identity == null || recovery == null || !recovery.IsResidentAtHaven || Mathf.Abs(transform.position.y - player.position.y) > 3f) return false;
                // When no occasion controller is active this yields null, and no prompt is shown.
                string invitation = Community.HavenOccasionController.Active?.OccasionMention(identity.DisplayName);
                if (string.IsNullOrEmpty(invitation)) return false;
                // Priority 49, below any activity status prompt.
                prompt = new GameplayHudPrompt(identity.DisplayName, invitation, "K", "Calendar", 49, new Color(0.72f, 0.86f, 1f));
                return true;
            }
            string displayName = identity == null ? name : identity.DisplayName;
            // Priority is 88 minus the rounded distance clamped to 0..8, so 3.4 units gives 85 and
            // anything from 8 units out gives 80.
            prompt = new GameplayHudPrompt(displayName, BuildStatusText(), "TAB", "Choose companion", 88 - Mathf.Clamp(Mathf.RoundToInt(distance), 0, 8), CueColor(presentedType));
            return true;
        }

        private string BuildStatusText()
        {
            if (!IsPresenting) return string.Empty;
            // Drops this dragonette's own display name, or keeps every name when there is no
            // identity; others A and B produce " with A + B".
            string[] others = participantNames.Where(name => identity == null || name != identity.DisplayName).ToArray();
            string companions = others.Length == 0 ? string.Empty : " with " + string.Join(" + ", others);
            if (activity.Phase == DragonetteSocialActivityPhase.Travelling)
                return "Heading to " + ActivityNoun(presentedType) + companions;
            return presentedType == HavenActivityType.Play ? activity.PlayStatus + companions : ActivityVerb(presentedType) + companions;
        }

        private void ApplyPose(bool active)
        {
            // Includes inactive children, so a hidden body model also receives the pose.
            foreach (HatchlingLocomotionAnimator animator in GetComponentsInChildren<HatchlingLocomotionAnimator>(true))
                animator.SetSocialActivityPose(active, presentedPose);
        }

        private void EnsureCue()
        {
            // Reuses a cue child that already exists in the scene.
            Transform child = transform.Find(CueName);
            if (child == null)
            {
                GameObject go = new GameObject(CueName);
                child = go.transform;
                // Passing false keeps the new object's local values, so it starts at the pivot.
                child.SetParent(transform, false);
            }
            cue = child.GetComponent<TextMesh>();
            if (cue == null) cue = child.gameObject.AddComponent<TextMesh>();
            // Guard in case AddComponent returns no TextMesh; everything else then skips the cue.
            if (cue == null)
            {
                Debug.LogWarning(name + " could not create its social activity world cue.", this);
                return;
            }
            cue.anchor = TextAnchor.MiddleCenter;
            cue.alignment = TextAlignment.Center;
            cue.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            cue.fontSize = 44;
            // Build/export also supplies a small "Social Activity Cue" child.
            // Keep this fallback similarly modest until the scene reconciler is
            // re-run; otherwise Unity's default 13-unit TextMesh is enormous.
            cue.characterSize = DefaultCueCharacterSize;
            // Rich text is off so names and messages are shown literally.
            cue.richText = false;
            MeshRenderer renderer = child.GetComponent<MeshRenderer>();
            cueRenderer = renderer;
            if (renderer != null && cue.font != null)
            {
                // The TextMesh needs the font's material to draw glyphs; sorting order 20 draws it
                // after lower-ordered renderers.
                renderer.sharedMaterial = cue.font.material;
                renderer.sortingOrder = 20;
            }
            // The cue starts hidden until SetCue shows it.
            child.gameObject.SetActive(false);
        }

        private void SetCue(bool visible, string text, Color color)
        {
            if (cue == null) EnsureCue();
            if (cue == null) return;
            // Refreshes the body renderers only when becoming visible, since they may have changed
            // while the cue was hidden.
            if (visible && !cue.gameObject.activeSelf)
                cueVisuals = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            occasionCue = false;
            // Resets the size on every call so an earlier occasion shrink does not carry over.
            cue.characterSize = DefaultCueCharacterSize;
            cue.text = text;
            cue.color = color;
            cue.gameObject.SetActive(visible);
        }

        private void FindPlayer()
        {
            // Takes the first object tagged Player; if there is none, player stays null and Update
            // tries again.
            GameObject gameObject = GameObject.FindGameObjectWithTag("Player");
            player = gameObject == null ? null : gameObject.transform;
        }

        private void OnDisable()
        {
            // Clears the pose and hides the cue so a disabled creature keeps no activity state on
            // screen.
            ApplyPose(false);
            if (cue != null) cue.gameObject.SetActive(false);
        }

        /// <summary>
        /// Public so other code can reuse it; types not listed here, such as Special, get the
        /// fallback text.
        /// </summary>
        public static string ActivityVerb(HavenActivityType type) => type switch
        {
            HavenActivityType.IndividualRest => "Resting",
            HavenActivityType.GroupRest => "Resting together",
            HavenActivityType.Play => "Playing",
            HavenActivityType.Meal => "Sharing a meal",
            HavenActivityType.FoodCollection => "Gathering food",
            HavenActivityType.Observe => "Watching the Haven",
            _ => "Spending time together",
        };

        public static string ActivityNoun(HavenActivityType type) => type switch
        {
            HavenActivityType.IndividualRest => "a quiet resting place",
            HavenActivityType.GroupRest => "the cushioned nook",
            HavenActivityType.Play => "the play space",
            HavenActivityType.Meal => "the family table",
            HavenActivityType.FoodCollection => "the food basket",
            HavenActivityType.Observe => "a lookout",
            _ => "a Haven activity",
        };

        private static string CueText(HavenActivityType type) => type switch
        {
            HavenActivityType.IndividualRest => "Z z",
            HavenActivityType.GroupRest => "Z z",
            HavenActivityType.Play => "!",
            HavenActivityType.Meal => "Yum",
            HavenActivityType.FoodCollection => "+",
            HavenActivityType.Observe => "...",
            _ => "*",
        };

        /// <summary>
        /// Shared by the world cue and the HUD prompt so both show the same colour.
        /// </summary>
        private static Color CueColor(HavenActivityType type) => type switch
        {
            HavenActivityType.IndividualRest => new Color(0.7f, 0.82f, 1f),
            HavenActivityType.GroupRest => new Color(0.72f, 0.76f, 1f),
            HavenActivityType.Play => new Color(1f, 0.64f, 0.82f),
            HavenActivityType.Meal => new Color(1f, 0.78f, 0.38f),
            HavenActivityType.FoodCollection => new Color(0.56f, 0.94f, 0.58f),
            HavenActivityType.Observe => new Color(0.58f, 0.92f, 1f),
            _ => new Color(0.78f, 0.88f, 1f),
        };
        /// <summary>
        /// Distance in the XZ plane only; for example, (0,0,0) and (3,5,4) are 5 apart.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    }
}
