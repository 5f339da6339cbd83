/*
 * Lets the player sleep by a tree at night. Update checks whether the tagged player is close
 * enough. After a settle delay, a first context-action press arms a confirmation window and a
 * second press inside that window starts the SleepUntilDawn coroutine. The coroutine records the
 * player's controller, rigidbody and visual state and freezes them. It then fades a dark overlay
 * in (drawn by OnGUI), moves the active FantasyDayNightController to the wake hour, fires the
 * callback and fades back out. RestoreRestControl undoes everything at the end. Other objects can
 * start an "away rest" with an owner and a continue predicate. Any rest stops as soon as the
 * clock, save slot or world-time key changes, or that predicate fails. TryGetHudPrompt builds its
 * prompts from the same state.
 */
using System.Collections;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Atmosphere
{
    [DisallowMultipleComponent]
    public sealed class HavenTreeSleepInteraction : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Horizontal radius around the tree. IsNearby separately caps the vertical gap at 8 units.
        /// </summary>
        [SerializeField, Min(2f)] private float interactionRadius = 9f;
        /// <summary>
        /// How long the player must stay in range before a press counts or the rest prompt appears.
        /// It is measured in unscaled time.
        /// </summary>
        [SerializeField, Min(0f)] private float settleSeconds = 1.25f;
        /// <summary>
        /// Wake hour as a fraction of a day: 5.6 h is 05:36, because .6 × 60 = 36 minutes.
        /// </summary>
        [SerializeField, Range(4f, 7f)] private float dawnHour = 5.6f;
        /// <summary>
        /// Start of the sleep window. The window runs past midnight and ends .15 h (9 minutes)
        /// before dawn. With the defaults that is 18.5 through 05:27.
        /// </summary>
        [SerializeField, Range(16f, 23.9f)] private float nightStartsAt = 18.5f;
        /// <summary>
        /// With Min(2), any value set in the Inspector keeps RequiresConfirmation true.
        /// </summary>
        [SerializeField, Min(2f)] private float confirmationSeconds = 8f;
        [SerializeField, Min(0.5f)] private float fadeOutSeconds = 2.5f;
        [SerializeField, Min(0.5f)] private float fadeInSeconds = 2.5f;

        private Transform player;
        private WowDragonController controller;
        private Rigidbody playerBody;
        /// <summary>
        /// nearbySince is -1 while the player is out of range. fade is the overlay alpha, from 0 to
        /// 1. confirmationUntil is an unscaled-time deadline, and 0 means no press is waiting for
        /// confirmation.
        /// </summary>
        private float nearbySince = -1f, fade, confirmationUntil;
        private bool sleeping;
        private Coroutine restRoutine;
        /// <summary>
        /// Away-rest state. TryBeginAwayRestAtHour sets it and RestoreRestControl clears it.
        /// </summary>
        private UnityEngine.Object awayOwner;
        private System.Func<bool> continueAwayRest;
        private System.Action onDawn;
        private bool awayRest;
        private float awayWakeHour;
        /// <summary>
        /// Priorities passed to GameplayHudPrompt. The confirmation prompt uses the highest of the
        /// three.
        /// </summary>
        private const int DaytimeInformationPriority = 20;
        private const int RestActionPriority = 90;
        private const int RestConfirmationPriority = 950;
        /// <summary>
        /// Pre-rest state of the player. It is null whenever no rest is running.
        /// </summary>
        private RestSnapshot snapshot;

        public float DawnHour { get { return dawnHour; } }
        public float InteractionRadius { get { return interactionRadius; } }
        public float TotalFadeSeconds { get { return fadeOutSeconds + fadeInSeconds; } }
        public bool RequiresConfirmation { get { return confirmationSeconds > 0f; } }
        public bool IsResting { get { return sleeping; } }
        public bool IsRestWindow { get { return isActiveAndEnabled && CanSleepNow; } }
        /// <summary>
        /// A timeScale of zero blocks starting a rest while the game is paused.
        /// </summary>
        public bool CanRestNow { get { return IsRestWindow && !sleeping && Time.timeScale > 0f; } }

        /// <summary>Rests on behalf of an owner until the configured dawn hour.</summary>
        public bool TryBeginAwayRest(UnityEngine.Object owner, System.Func<bool> canContinue, System.Action completed)
        {
            // Passing dawnHour itself satisfies the wakeHour <= dawnHour check.
            return TryBeginAwayRestAtHour(owner, dawnHour, canContinue, completed);
        }

        /// <summary>
        /// Rests on behalf of an owner until the given hour, which must not lie after dawn or already have passed before nightfall.
        /// </summary>
        public bool TryBeginAwayRestAtHour(UnityEngine.Object owner, float wakeHour, System.Func<bool> canContinue, System.Action completed)
        {
            FantasyDayNightController lifetime = FantasyDayNightController.Active;
            // && binds tighter than ||. A wake hour earlier than dawn is refused when the current
            // hour is before nightfall and already at or past it. Example with dawn 5.6 and wake
            // 3: at 04:00, 4 < 18.5 and 4 >= 3, so the call returns false. At 23:00 the rest is
            // allowed.
            if (!lifetime || float.IsNaN(wakeHour) || float.IsInfinity(wakeHour) ||
                wakeHour < 0f || wakeHour > dawnHour ||
                wakeHour < dawnHour && lifetime.CurrentHour < nightStartsAt && lifetime.CurrentHour >= wakeHour) return false;
            // The continue predicate runs once here, so a caller that cannot continue fails right
            // away.
            if (!owner || canContinue == null || completed == null || !CanRestNow || !canContinue()) return false;
            if (!player) FindPlayer();
            if (!player || !FantasyDayNightController.Active) return false;
            awayOwner = owner;
            continueAwayRest = canContinue;
            onDawn = completed;
            awayRest = true;
            awayWakeHour = wakeHour;
            // The coroutine handle is kept so CancelRest can stop it.
            restRoutine = StartCoroutine(SleepUntilDawn());
            return true;
        }

        /// <summary>
        /// Cancels the away rest only when it is held by the given owner.
        /// </summary>
        public void CancelAwayRest(UnityEngine.Object owner)
        {
            // Only the owning object can cancel, and manual rests (awayRest false) are ignored
            // here.
            if (!awayRest || awayOwner != owner) return;
            CancelRest();
        }

        /// <summary>
        /// Configures the tree's interaction radius (at least 2 m).
        /// </summary>
        public void ConfigureInteractionRadius(float radius)
        {
            interactionRadius = Mathf.Max(2f, radius);
        }

        private void Update()
        {
            if (player == null) FindPlayer();
            if (player == null || FantasyDayNightController.Active == null || sleeping) return;
            // Leaving range resets both the settle timer and any waiting confirmation.
            if (!IsNearby()) { nearbySince = -1f; confirmationUntil = 0f; return; }
            // Escape clears a waiting confirmation and skips the rest of this frame's input.
            if (confirmationUntil > 0f && Input.GetKeyDown(KeyCode.Escape)) { confirmationUntil = 0f; return; }
            if (nearbySince < 0f) nearbySince = Time.unscaledTime;
            // The first press sets a deadline and a second press before it starts the rest.
            // Example: a press at t=10 with 8 s of confirmation sets the deadline to 18, and a
            // press at t=15 starts sleeping.
            if (CanRestNow && Time.unscaledTime - nearbySince >= settleSeconds && DradeRaControls.ContextActionPressed)
            {
                if (Time.unscaledTime <= confirmationUntil)
                {
                    confirmationUntil = 0f;
                    restRoutine = StartCoroutine(SleepUntilDawn());
                }
                else confirmationUntil = Time.unscaledTime + confirmationSeconds;
            }
        }

        private bool CanSleepNow
        {
            get
            {
                // With no active clock the hour counts as noon, which is outside the window.
                float hour = FantasyDayNightController.Active == null ? 12f : FantasyDayNightController.Active.CurrentHour;
                // Example with dawn 5.6: the window closes at 5.45, so 5.5 is refused while 23 and
                // 2 are accepted.
                return hour >= nightStartsAt || hour < dawnHour - .15f;
            }
        }

        private IEnumerator SleepUntilDawn()
        {
            sleeping = true;
            // The clock, slot and key are captured at the start so IsCurrentRest can notice if any
            // of them changes mid-rest.
            var clock = FantasyDayNightController.Active; var slot = DradeRaSave.ActiveSlotIndex; var saveKey = DradeRaSave.WorldTimeKey;
            // Only the grounded animator's transform is sunk and tilted. The rigidbody itself
            // stays where it is.
            var visual = controller != null && controller.groundedVisualAnimator != null ? controller.groundedVisualAnimator.transform : null;
            snapshot = new RestSnapshot { Controller = controller, Body = playerBody, Visual = visual,
                ControllerEnabled = controller != null && controller.enabled, Kinematic = playerBody != null && playerBody.isKinematic,
                VisualPosition = visual == null ? Vector3.zero : visual.localPosition, VisualRotation = visual == null ? Quaternion.identity : visual.localRotation };
            if (controller != null) controller.enabled = false;
            // Pin the player before the fade begins so it cannot fall while resting.
            if (playerBody != null)
            {
                playerBody.linearVelocity = Vector3.zero; playerBody.angularVelocity = Vector3.zero; playerBody.isKinematic = true;
            }
            // finally runs RestoreRestControl when the coroutine completes or when any yield break
            // leaves the try block.
            try
            {
                for (float elapsed = 0f; elapsed < fadeOutSeconds; )
                {
                    if (!IsCurrentRest(clock, slot, saveKey)) yield break;
                    // While paused, elapsed does not grow, so the fade holds.
                    if (Time.timeScale <= 0f) { yield return null; continue; }
                    // Unscaled delta makes the fade last real seconds whatever timeScale is.
                    elapsed += Time.unscaledDeltaTime;
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / fadeOutSeconds));
                    if (visual != null)
                    {
                        // At full fade the visual has sunk .16 units and tilted 9 degrees around
                        // its local X axis.
                        visual.localPosition = snapshot.VisualPosition + Vector3.down * (.16f * t);
                        visual.localRotation = snapshot.VisualRotation * Quaternion.Euler(9f * t, 0f, 0f);
                    }
                    fade = t; yield return null;
                }
                if (!IsCurrentRest(clock, slot, saveKey)) yield break;
                // Waits for unpause before touching the clock.
                while (Time.timeScale <= 0f) { if (!IsCurrentRest(clock, slot, saveKey)) yield break; yield return null; }
                fade = 1f;
                // The clock moves while the screen is fully dark, to the away wake hour or to
                // dawn.
                clock.AdvanceToTimeOfDay(awayRest ? awayWakeHour : dawnHour);
                // Runs after the clock change and before the fade back. It is null for rests
                // started at the tree.
                onDawn?.Invoke();
                for (float elapsed = 0f; elapsed < fadeInSeconds; )
                {
                    if (!IsCurrentRest(clock, slot, saveKey)) yield break;
                    if (Time.timeScale <= 0f) { yield return null; continue; }
                    elapsed += Time.unscaledDeltaTime;
                    // Only the overlay fades back here. The visual stays sunk until
                    // RestoreRestControl resets it.
                    fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / fadeInSeconds)); yield return null;
                }
            }
            finally
            {
                RestoreRestControl();
            }
        }

        private bool IsCurrentRest(FantasyDayNightController clock, int slot, string saveKey)
        {
            // An away rest also needs its owner alive and its predicate true, and both are checked
            // every frame.
            return clock && clock == FantasyDayNightController.Active &&
                   slot == DradeRaSave.ActiveSlotIndex && saveKey == DradeRaSave.WorldTimeKey &&
                   (!awayRest || (awayOwner && continueAwayRest != null && continueAwayRest()));
        }

        private void CancelRest()
        {
            // The coroutine is stopped and control is restored explicitly. With no snapshot, only
            // the state fields are reset.
            if (restRoutine != null) StopCoroutine(restRoutine);
            RestoreRestControl();
        }

        private void RestoreRestControl()
        {
            if (snapshot != null)
            {
                // Unity's object comparison treats destroyed objects as null, so each part is
                // restored only if it still exists.
                if (snapshot.Visual)
                {
                    snapshot.Visual.localPosition = snapshot.VisualPosition;
                    snapshot.Visual.localRotation = snapshot.VisualRotation;
                }
                if (snapshot.Body) snapshot.Body.isKinematic = snapshot.Kinematic;
                if (snapshot.Controller) snapshot.Controller.enabled = snapshot.ControllerEnabled;
            }
            snapshot = null; restRoutine = null; awayOwner = null; continueAwayRest = null; onDawn = null; awayRest = false; awayWakeHour = 0f;
            // Setting nearbySince to now means the player must settle again before the next prompt
            // or press.
            fade = 0f; sleeping = false; nearbySince = Time.unscaledTime;
        }

        private sealed class RestSnapshot
        {
            public WowDragonController Controller;
            public Rigidbody Body;
            public Transform Visual;
            public bool ControllerEnabled;
            public bool Kinematic;
            public Vector3 VisualPosition;
            public Quaternion VisualRotation;
        }

        /// <summary>
        /// Disabling the component mid-rest hands control back to the player.
        /// </summary>
        private void OnDisable() { CancelRest(); }

        private void OnGUI()
        {
            // The overlay is skipped once it is almost transparent.
            if (fade <= .001f) return;
            // Fills the screen with dark blue at the current fade alpha, then puts GUI.color back.
            var old = GUI.color; GUI.color = new Color(.018f, .025f, .055f, fade);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = old;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default(GameplayHudPrompt);
            if (sleeping || player == null || !IsNearby()) return false;
            // The daytime notice appears as soon as the player is in range, with no settle delay.
            if (!CanSleepNow)
            {
                prompt = new GameplayHudPrompt("The Nesting Tree", "The sanctuary is awake", string.Empty,
                    "Return after dusk to sleep", DaytimeInformationPriority, new Color(.65f, .82f, 1f));
                return true;
            }
            if (nearbySince < 0f || Time.unscaledTime - nearbySince < settleSeconds) return false;
            if (Time.unscaledTime <= confirmationUntil)
                prompt = new GameplayHudPrompt("Sleep until early dawn?", "The night will pass and the dragon will wake at 05:36",
                    DradeRaControls.ContextActionLabel, "Confirm", RestConfirmationPriority, new Color(.72f, .76f, 1f));
            else
                prompt = new GameplayHudPrompt("Rest beneath the Nesting Tree", "Sit down and sleep until early dawn",
                    DradeRaControls.ContextActionLabel, "Start resting", RestActionPriority, new Color(.56f, .68f, 1f));
            return true;
        }

        private bool IsNearby()
        {
            var treePlanar = new Vector2(transform.position.x, transform.position.z);
            var playerPlanar = new Vector2(player.position.x, player.position.z);
            // Compares distance on the X–Z plane, plus a separate height limit of 8 units.
            return Vector2.Distance(treePlanar, playerPlanar) <= interactionRadius && Mathf.Abs(player.position.y - transform.position.y) <= 8f;
        }

        private void FindPlayer()
        {
            // The player is found by the "Player" tag. The controller and rigidbody may be null,
            // and every later use checks for that.
            var go = GameObject.FindGameObjectWithTag("Player"); if (go == null) return;
            player = go.transform; controller = go.GetComponent<WowDragonController>(); playerBody = go.GetComponent<Rigidbody>();
        }
    }
}
