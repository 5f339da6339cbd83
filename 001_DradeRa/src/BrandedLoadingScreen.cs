/*
 * Runs the start menu. Start wires the slot, resume, new-game and quit buttons, fades the panel
 * in, and can jump straight to gameplay or the animation gallery when given command-line flags.
 * Update reads keyboard and controller menu input each frame while nothing else owns input. OnGUI
 * draws immediate-mode buttons, the audio strip and the controller settings, raw reader and
 * calibration views over the uGUI menu. Both methods branch on the same shared flags (loading,
 * controllerPanelOpen, rawControllerReaderOpen, bindingStep), so only one mode reacts to input at
 * a time. Resuming or starting a game ends in LoadGame, which hides the menu, shows progress and
 * activates the loaded scene after a short fade.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DradeRa.Audio;
using DradeRa.Creatures.Dragonettes;

/// <summary>
/// The first scene: a start menu with save-slot selection, controller
/// settings and calibration, then fade into gameplay.
/// </summary>
public sealed class BrandedLoadingScreen : MonoBehaviour
{
    /// <summary>
    /// Scene name LoadGame tries first; if it cannot be streamed, build index 1 is used instead,
    /// but only when the build holds more than one scene.
    /// </summary>
    [Header("Scene")]
    public string targetSceneName = "CartoonDargonVerySmall";
    /// <summary>
    /// Lower bound on how long the progress bar is shown, in unscaled seconds so a zero time scale
    /// does not stall it; zero or less removes the time cap on displayed progress.
    /// </summary>
    public float minimumDisplaySeconds = 1.25f;
    /// <summary>
    /// Duration of the SmoothStep fade-in started from Start; zero or less snaps the panel to full
    /// opacity and makes it interactable at once.
    /// </summary>
    public float fadeInSeconds = 0.8f;

    [Header("Progress")]
    public Slider progressBar;

    [Header("Panel")]
    public CanvasGroup fadeGroup;
    public Text loadingLabel;
    /// <summary>
    /// Hidden when loading starts and shown again only if the scene load cannot begin.
    /// </summary>
    public GameObject menuRoot;
    public Button resumeButton;
    public Button newGameButton;
    public Button quitButton;
    public Text resumeButtonLabel;
    public Text statusLabel;
    /// <summary>
    /// While focused, Update ignores all input and RefreshMenuText leaves its text alone so typing
    /// is not overwritten; edits are committed on end-edit.
    /// </summary>
    public InputField slotNameInput;
    /// <summary>
    /// Five entries match the five save slots used throughout; missing or null entries are skipped
    /// when wiring listeners.
    /// </summary>
    public Button[] slotButtons = new Button[5];
    /// <summary>
    /// Optional per-slot labels; when this array is null or shorter than a slot index, the label is
    /// looked up in that slot button's children.
    /// </summary>
    public Text[] slotButtonLabels = new Text[5];

    /// <summary>
    /// Set when LoadGame begins and cleared only if the load fails to start; while true, Update,
    /// slot selection and OnGUI drawing are all suppressed.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Two-press guard for overwriting an existing slot: the first NewGame call sets it and the
    /// second actually starts. Selecting a slot, backing out or a cloud refresh clears it.
    /// </summary>
    private bool confirmNewGame;
    /// <summary>
    /// Shared by Update and OnGUI; while true, the slot-navigation and confirm shortcuts are
    /// replaced by settings shortcuts.
    /// </summary>
    private bool controllerPanelOpen;
    /// <summary>
    /// Sub-view of the settings panel; while it is open, Update only listens for Escape.
    /// </summary>
    private bool rawControllerReaderOpen;
    /// <summary>
    /// Index into BindingSteps of the action being calibrated. -1 means the wizard is idle, and any
    /// value of 0 or more routes Update into the wizard alone.
    /// </summary>
    private int bindingStep = -1;
    /// <summary>
    /// Feedback text for the most recent capture, shown under the current calibration prompt.
    /// </summary>
    private string lastCapturedBinding = string.Empty;
    private Vector2 rawControllerScroll;
    private Vector2 controllerSettingsScroll;
    /// <summary>
    /// Unscaled time before which a held stick is ignored, giving auto-repeat: 0.25 s between slot
    /// moves and 0.18 s between dead-zone steps.
    /// </summary>
    private float nextControllerNavigationTime;
    /// <summary>
    /// Last controller name written into the status text; a mismatch in Update triggers a refresh,
    /// so connecting or disconnecting a controller shows up.
    /// </summary>
    private string displayedControllerName;
    /// <summary>
    /// Slot the menu displays and acts on; it starts from the save system's active slot.
    /// </summary>
    private int selectedSlotIndex;
    /// <summary>
    /// Created from a Resources prefab the first time the gallery opens successfully, then reused.
    /// </summary>
    private DragonetteAnimationGallery animationGallery;

    /// <summary>
    /// Fixed order in which the calibration wizard asks for controls; its length of 15 is the
    /// wizard's step total, shown as "n / 15".
    /// </summary>
    private static readonly FantasyControllerAction[] BindingSteps =
    {
        FantasyControllerAction.Forward,
        FantasyControllerAction.Back,
        FantasyControllerAction.TurnLeft,
        FantasyControllerAction.TurnRight,
        FantasyControllerAction.SidestepLeft,
        FantasyControllerAction.SidestepRight,
        FantasyControllerAction.LookLeft,
        FantasyControllerAction.LookRight,
        FantasyControllerAction.LookUp,
        FantasyControllerAction.LookDown,
        FantasyControllerAction.JumpAscend,
        FantasyControllerAction.Descend,
        FantasyControllerAction.Interact,
        FantasyControllerAction.Fire,
        FantasyControllerAction.RunBoost
    };
    /// <summary>
    /// True while a capture is open for the current step; false during the settle pause before it
    /// opens.
    /// </summary>
    private bool bindingCaptureArmed;
    /// <summary>
    /// Unscaled time the current settle pause began; 0 means it has not begun, so the next wizard
    /// frame stamps it.
    /// </summary>
    private float bindingNeutralSince;

    /// <summary>World rebuild verification is a gameplay scene, not product
    /// UI.  It is honored only by the dedicated -worldRebuildVerify flag and
    /// consumed once so returning to Start still presents the real menu.</summary>
    private static bool standaloneVerificationBypassConsumed;

    /// <summary>
    /// One-line snapshot of the flags that gate menu input, for logging; null references report
    /// false, and -1 stands for the alpha when there is no fade group.
    /// </summary>
    public string InputDiagnosticState =>
        $"loading={loading} menuActive={menuRoot != null && menuRoot.activeInHierarchy} " +
        $"fadeInteractable={fadeGroup != null && fadeGroup.interactable} " +
        $"fadeAlpha={(fadeGroup == null ? -1f : fadeGroup.alpha):F2} " +
        $"settings={controllerPanelOpen} nameFocused={slotNameInput != null && slotNameInput.isFocused}";

    void Start()
    {
        // Start transparent and inert, so clicks cannot land on the menu until FadeIn finishes.
        if (fadeGroup != null)
        {
            fadeGroup.alpha = 0f;
            fadeGroup.interactable = false;
            StartCoroutine(FadeIn());
        }

        // Loading widgets stay hidden until LoadGame shows them.
        if (progressBar != null) progressBar.gameObject.SetActive(false);
        if (loadingLabel != null) loadingLabel.gameObject.SetActive(false);

        // Open on the save system's active slot so the menu starts on the last-used save.
        selectedSlotIndex = DradeRaSave.ActiveSlotIndex;
        for (int index = 0; index < 5; index++)
        {
            if (slotButtons == null || index >= slotButtons.Length || slotButtons[index] == null) continue;

            // Copy the loop variable so each listener selects its own slot rather than the value
            // the shared loop variable ends with.
            int capturedIndex = index;
            slotButtons[index].onClick.AddListener(() => SelectSlot(capturedIndex));
        }

        if (slotNameInput != null)
            slotNameInput.onEndEdit.AddListener(CommitSlotName);
        if (resumeButton != null) resumeButton.onClick.AddListener(ResumeGame);
        if (newGameButton != null) newGameButton.onClick.AddListener(NewGame);
        if (quitButton != null) quitButton.onClick.AddListener(QuitGame);

        // Text is built before the default selection, so labels and the resume button's
        // interactable state already match the slot.
        RefreshMenuText();
        SelectDefaultButton();

        // Either gallery verification flag opens the gallery, deferred one frame by the coroutine.
        if (System.Array.Exists(System.Environment.GetCommandLineArgs(),
            argument => argument == "-animationGalleryVerify"
                        || argument == "-midnightAdultGalleryVerify"))
        {
            StartCoroutine(OpenAnimationGalleryAfterFrame());
        }

        // Loads gameplay directly, without MarkProgress or StartNewGame touching any save slot;
        // the static flag keeps this to once per process across scene reloads.
        if (!standaloneVerificationBypassConsumed &&
            System.Array.Exists(System.Environment.GetCommandLineArgs(),
                argument => argument == "-worldRebuildVerify"))
        {
            standaloneVerificationBypassConsumed = true;
            Debug.Log("WORLD_REBUILD_STANDALONE_VERIFY loadingGameplay=True menuBypassedByExplicitFlag=True");
            StartCoroutine(LoadGame());
        }
    }

    void Update()
    {
        // Each guard returns before any input is read: the account modal or a sync in progress, an
        // ongoing load, an open gallery, or typing in the name field all take priority.
        if (FantasyAccountSync.ModalOpen || FantasyAccountSync.Busy) return;
        if (loading) return;
        if (animationGallery != null && animationGallery.IsOpen) return;
        if (slotNameInput != null && slotNameInput.isFocused) return;

        // Polled every frame so a controller connecting or disconnecting updates the status line
        // even when no input arrives.
        string currentControllerName = DradeRaControls.ConnectedControllerName;
        if (currentControllerName != displayedControllerName)
        {
            displayedControllerName = currentControllerName;
            RefreshMenuText();
        }

        // Calibration consumes all input until it finishes or is cancelled, so even the settings
        // toggle is ignored.
        if (bindingStep >= 0)
        {
            UpdateControllerBindingWizard();
            return;
        }

        // F1 or the controller's settings button flips the panel; returning here keeps the same
        // press from also acting on the panel this frame.
        bool toggleSettings = Input.GetKeyDown(KeyCode.F1) ||
            DradeRaControls.MenuSettingsPressed;
        if (toggleSettings)
        {
            controllerPanelOpen = !controllerPanelOpen;
            return;
        }

        if (controllerPanelOpen)
        {
            if (rawControllerReaderOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                    rawControllerReaderOpen = false;
                return;
            }

            // Either confirm or back closes the panel, matching the CLOSE [A / B] button drawn in
            // OnGUI.
            if (DradeRaControls.MenuBackPressed ||
                DradeRaControls.MenuConfirmPressed)
            {
                controllerPanelOpen = false;
                return;
            }

            if (DradeRaControls.MenuSecondaryPressed)
            {
                DradeRaControls.InvertControllerLookY =
                    !DradeRaControls.InvertControllerLookY;
                return;
            }

            // Holding the stick past half deflection nudges the dead-zone by ±0.02 every 0.18 s;
            // for example, three repeats held right from 0.20 reach 0.26.
            if (Time.unscaledTime >= nextControllerNavigationTime &&
                Mathf.Abs(DradeRaControls.MenuHorizontal) > 0.5f)
            {
                DradeRaControls.ControllerDeadzone +=
                    Mathf.Sign(DradeRaControls.MenuHorizontal) * 0.02f;
                nextControllerNavigationTime = Time.unscaledTime + 0.18f;
                return;
            }

            // Any other input is swallowed while the panel is open, so menu shortcuts do not fire
            // behind it.
            return;
        }

        // Confirm starts a new game when a restart is pending or there is no save, and otherwise
        // resumes. With a save and nothing pending, it never restarts.
        if (DradeRaControls.MenuConfirmPressed)
        {
            if (confirmNewGame || !DradeRaSave.HasSave) NewGame();
            else ResumeGame();
            return;
        }

        // Back first cancels a pending restart; only a Back with nothing pending quits.
        if (DradeRaControls.MenuBackPressed)
        {
            if (confirmNewGame)
            {
                confirmNewGame = false;
                RefreshMenuText();
            }
            else
            {
                QuitGame();
            }
            return;
        }

        // Wraps across the five slots: adding 5 before % 5 keeps the result non-negative, so
        // moving left from slot 0 gives (0 - 1 + 5) % 5 = 4.
        if (Time.unscaledTime >= nextControllerNavigationTime &&
            Mathf.Abs(DradeRaControls.MenuHorizontal) > 0.5f)
        {
            int direction = DradeRaControls.MenuHorizontal > 0f ? 1 : -1;
            SelectSlot((selectedSlotIndex + direction + 5)
                       % 5);
            nextControllerNavigationTime = Time.unscaledTime + 0.25f;
            return;
        }

        // N goes through NewGame's confirmation, so on an existing save it takes two presses; R
        // resumes only when a save exists.
        if (Input.GetKeyDown(KeyCode.N)) NewGame();
        else if (Input.GetKeyDown(KeyCode.R) && DradeRaSave.HasSave) ResumeGame();
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape mirrors Back: it cancels a pending restart and refocuses the default button,
            // and otherwise quits.
            if (confirmNewGame)
            {
                confirmNewGame = false;
                RefreshMenuText();
                SelectDefaultButton();
            }
            else QuitGame();
        }
        else
        {
            for (int slot = 0; slot < 5; slot++)
            {
                // KeyCode.Alpha1 + slot maps keys 1..5 to slots 0..4, relying on Alpha1..Alpha5
                // being consecutive enum values.
                if (Input.GetKeyDown(KeyCode.Alpha1 + slot))
                {
                    SelectSlot(slot);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Enables the controller and resets the bindings profile before step 0, so calibration
    /// rebuilds every action from scratch; OnGUI's calibrate button calls it.
    /// </summary>
    private void StartControllerBindingWizard()
    {
        DradeRaControls.ControllerEnabled = true;
        FantasyControllerBindings.ResetProfile();
        bindingStep = 0;
        bindingCaptureArmed = false;
        bindingNeutralSince = 0f;
        lastCapturedBinding = string.Empty;
    }

    /// <summary>
    /// Each step has two phases: a settle pause of at least 0.45 s, then an armed capture that
    /// TryCapture polls until it reports an input for the current action. Escape leaves the wizard
    /// without calling FinishProfile.
    /// </summary>
    private void UpdateControllerBindingWizard()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            bindingStep = -1;
            return;
        }

        // Without a controller, the wizard disarms and restarts the settle pause, so capture
        // resumes from a fresh pause after reconnecting.
        if (!DradeRaControls.HasConnectedController)
        {
            bindingCaptureArmed = false;
            bindingNeutralSince = 0f;
            return;
        }

        if (bindingCaptureArmed)
        {
            // A failed capture returns, and polling continues on later frames until an input is
            // recorded for this action.
            if (!FantasyControllerBindings.TryCapture(BindingSteps[bindingStep],
                out string bindingToken))
            {
                return;
            }

            lastCapturedBinding = "Captured " +
                FantasyControllerBindings.Label(BindingSteps[bindingStep]) + ": " +
                bindingToken;
            // Advance and drop back to the settle phase, so the next action gets its own pause
            // before its capture opens.
            bindingStep++;
            bindingCaptureArmed = false;
            bindingNeutralSince = 0f;
            // After the fifteenth capture, the profile is finalised and the wizard closes.
            if (bindingStep >= BindingSteps.Length)
            {
                FantasyControllerBindings.FinishProfile();
                bindingStep = -1;
            }
            return;
        }

        // A zero timestamp means the pause has not started; for example, if stamped at 10.00,
        // capture opens on the first frame at or after 10.45.
        if (bindingNeutralSince <= 0f) bindingNeutralSince = Time.unscaledTime;
        if (!bindingCaptureArmed && Time.unscaledTime - bindingNeutralSince >= 0.45f)
        {
            FantasyControllerBindings.BeginCapture();
            bindingCaptureArmed = true;
        }
    }

    /// <summary>
    /// Shared by the slot buttons, number keys and stick navigation. It is ignored during account
    /// work, during loading, or for indices outside 0..4. Changing slot cancels any pending restart
    /// and tells the save system which slot is active before the text is rebuilt.
    /// </summary>
    public void SelectSlot(int slotIndex)
    {
        if (FantasyAccountSync.ModalOpen || FantasyAccountSync.Busy) return;
        if (loading || slotIndex < 0 || slotIndex >= 5) return;

        selectedSlotIndex = slotIndex;
        confirmNewGame = false;
        DradeRaSave.SelectSlot(slotIndex);
        // Overwrites the name field even while it is focused, unlike RefreshMenuText.
        if (slotNameInput != null)
            slotNameInput.text = DradeRaSave.GetSlotInfo(slotIndex).Name;
        RefreshMenuText();
    }

    /// <summary>
    /// Does nothing without a save; otherwise marks progress on the save before loading.
    /// </summary>
    public void ResumeGame()
    {
        if (FantasyAccountSync.ModalOpen || FantasyAccountSync.Busy) return;
        if (loading || !DradeRaSave.HasSave) return;
        DradeRaSave.MarkProgress();
        StartCoroutine(LoadGame());
    }

    /// <summary>
    /// When a save exists, the first call only arms confirmation and relabels the buttons. A later
    /// call, or a first call with no save, starts the new game in the selected slot and loads.
    /// </summary>
    public void NewGame()
    {
        if (FantasyAccountSync.ModalOpen || FantasyAccountSync.Busy) return;
        if (loading) return;

        if (DradeRaSave.HasSave && !confirmNewGame)
        {
            confirmNewGame = true;
            RefreshMenuText();
            return;
        }

        // Uses the name field's current text even if end-edit has not committed it yet, falling
        // back to the active slot name when no field is wired.
        string requestedSlotName = slotNameInput == null
            ? DradeRaSave.ActiveSlotName
            : slotNameInput.text;
        DradeRaSave.StartNewGame(selectedSlotIndex, requestedSlotName);
        StartCoroutine(LoadGame());
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    /// <summary>
    /// Runs until scene activation; loading stays true throughout unless the load cannot start, so
    /// no second load can begin from input or buttons.
    /// </summary>
    private System.Collections.IEnumerator LoadGame()
    {
        loading = true;

        if (menuRoot != null) menuRoot.SetActive(false);
        if (progressBar != null) progressBar.gameObject.SetActive(true);
        if (loadingLabel != null) loadingLabel.gameObject.SetActive(true);

        // The configured target is deliberately separate from Startup. If that
        // scene was not copied into a freshly created Mac build, load the known
        // gameplay scene at index 1 rather than throwing a null AsyncOperation.
        string resolvedTargetScene = targetSceneName;
        // With only one scene in the build, the configured name is kept and the null check below
        // handles the failure.
        if (!Application.CanStreamedLevelBeLoaded(resolvedTargetScene) &&
            SceneManager.sceneCountInBuildSettings > 1)
        {
            resolvedTargetScene = SceneUtility.GetScenePathByBuildIndex(1);
            Debug.LogWarning("BrandedLoadingScreen target '" + targetSceneName +
                "' is unavailable; loading build scene 1: " + resolvedTargetScene);
        }

        AsyncOperation operation = SceneManager.LoadSceneAsync(resolvedTargetScene);
        // Restore the menu and clear loading so the player can try again.
        if (operation == null)
        {
            loading = false;
            if (menuRoot != null) menuRoot.SetActive(true);
            if (progressBar != null) progressBar.gameObject.SetActive(false);
            if (loadingLabel != null) loadingLabel.gameObject.SetActive(false);
            Debug.LogError("BrandedLoadingScreen could not load scene: " +
                resolvedTargetScene);
            yield break;
        }
        // Holding activation lets the progress bar and fade finish first; while activation is
        // held, Unity reports progress no higher than 0.9.
        operation.allowSceneActivation = false;

        float elapsed = 0f;
        // The loop ends only when the load is ready and the minimum display time has passed.
        while (operation.progress < 0.9f || elapsed < minimumDisplaySeconds)
        {
            elapsed += Time.unscaledDeltaTime;

            // Shown progress is the smaller of load progress (0.9 rescaled to 1) and the elapsed
            // share of the minimum time; for example, a load at 0.45 after 1.0 s of a 1.25 s
            // minimum gives min(0.5, 0.8) = 0.5.
            float targetProgress = Mathf.Clamp01(operation.progress / 0.9f);
            float minimumTimeProgress = minimumDisplaySeconds <= 0f
                ? 1f
                : Mathf.Clamp01(elapsed / minimumDisplaySeconds);
            SetProgress(Mathf.Min(targetProgress, minimumTimeProgress));
            yield return null;
        }

        SetProgress(1f);

        // Fades the panel from full opacity toward zero over 0.25 s of unscaled time before
        // activating the scene.
        if (fadeGroup != null)
        {
            const float fadeDuration = 0.25f;
            for (float t = 0f; t < fadeDuration; t += Time.unscaledDeltaTime)
            {
                fadeGroup.alpha = 1f - (t / fadeDuration);
                yield return null;
            }
        }

        operation.allowSceneActivation = true;
    }

    /// <summary>
    /// Uses unscaled time and SmoothStep easing. The assignments after the loop set exact full
    /// alpha and interactivity, because the loop exits before reaching 1.
    /// </summary>
    private System.Collections.IEnumerator FadeIn()
    {
        if (fadeGroup == null) yield break;

        if (fadeInSeconds <= 0f)
        {
            fadeGroup.alpha = 1f;
            fadeGroup.interactable = true;
            yield break;
        }

        for (float elapsed = 0f; elapsed < fadeInSeconds; elapsed += Time.unscaledDeltaTime)
        {
            fadeGroup.alpha = Mathf.SmoothStep(0f, 1f, elapsed / fadeInSeconds);
            yield return null;
        }

        fadeGroup.alpha = 1f;
        fadeGroup.interactable = true;
    }

    /// <summary>
    /// Called after a cloud sync: reselects whichever slot the save system now reports active and
    /// drops any pending restart before rebuilding the text.
    /// </summary>
    public void RefreshAfterCloudSync()
    {
        selectedSlotIndex = DradeRaSave.ActiveSlotIndex;
        confirmNewGame = false;
        RefreshMenuText();
    }

    /// <summary>
    /// Rebuilds all menu text from the save system, for the selected slot and for every slot
    /// button, and adds the current controller name. It reads state only and does not change the
    /// selection.
    /// </summary>
    private void RefreshMenuText()
    {
        DradeRaSave.SaveSlotInfo selectedInfo = DradeRaSave.GetSlotInfo(selectedSlotIndex);
        if (slotNameInput != null && !slotNameInput.isFocused)
            slotNameInput.text = selectedInfo.Name;

        if (slotButtons != null)
        {
            // Caps at five slots even if more buttons are wired.
            for (int slot = 0; slot < Mathf.Min(slotButtons.Length, 5); slot++)
            {
                DradeRaSave.SaveSlotInfo info = DradeRaSave.GetSlotInfo(slot);
                // Prefers the explicit label array and falls back to the button's child Text only
                // when the array is null or too short, not when a single entry is null.
                Text label = slotButtonLabels != null && slot < slotButtonLabels.Length
                    ? slotButtonLabels[slot]
                    : slotButtons[slot] == null ? null : slotButtons[slot].GetComponentInChildren<Text>();
                if (label != null)
                {
                    // For example, a selected slot 1 with 3 residents reads "◆  2   name     3/7
                    // friends", while an empty unselected slot 3 reads "   4   name     EMPTY".
                    label.text =
                        (slot == selectedSlotIndex ? "◆" : " ") + "  " + (slot + 1) +
                        "   " + info.Name +
                        (info.Exists ?
                            "     " + info.ResidentCount + "/" + 7 + " friends" :
                            "     EMPTY");
                }
            }
        }

        if (resumeButtonLabel != null)
            resumeButtonLabel.text = selectedInfo.Exists
                ? "RESUME " + selectedInfo.Name.ToUpperInvariant()
                : "EMPTY SLOT";
        // Resume is clickable only on a slot that already exists.
        if (resumeButton != null) resumeButton.interactable = selectedInfo.Exists;

        if (newGameButton != null)
        {
            Text newGameLabel = newGameButton.GetComponentInChildren<Text>();
            if (newGameLabel != null)
            {
                // The label follows the two-press flow: START NEW GAME on an empty slot, RESTART
                // SLOT on an existing one, and CONFIRM RESTART after the first press.
                newGameLabel.text = confirmNewGame
                    ? "CONFIRM RESTART"
                    : selectedInfo.Exists ? "RESTART SLOT" : "START NEW GAME";
            }
        }

        if (statusLabel != null)
        {
            statusLabel.text =
                (confirmNewGame
                    ? "This clears only " + selectedInfo.Name + ". Select Confirm Restart again."
                    : selectedInfo.Exists
                        ? "Selected slot " + (selectedSlotIndex + 1) +
                            "  •  Haven friends " + selectedInfo.ResidentCount +
                            "/" + 7
                        : "Name slot " + (selectedSlotIndex + 1) +
                            ", then begin a new friendship journey") +
                "\nController: " + DradeRaControls.ConnectedControllerName +
                "  •  F1 settings";
        }
    }

    private void OnGUI()
    {
        // Account registration/login owns all input while it is visible.
        // The main menu keeps rendering behind it, but its shortcuts and
        // buttons must not compete with the modal.
        if (FantasyAccountSync.ModalOpen) return;
        if (loading) return;
        if (animationGallery != null && animationGallery.IsOpen) return;
        // Scales with screen height relative to 900 px, clamped to 1..1.5 so small screens never
        // shrink the UI; for example, 1080 px gives 1.2.
        float uiScale = Mathf.Clamp(Screen.height / 900f, 1f, 1.5f);

        GUIStyle galleryStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = Mathf.RoundToInt(18f * uiScale),
            fontStyle = FontStyle.Bold
        };
        // The bottom-left gallery button and bottom-right settings button are drawn even while the
        // settings panel is open.
        if (GUI.Button(new Rect(30f * uiScale, Screen.height - 80f * uiScale,
                300f * uiScale, 50f * uiScale), "ANIMATION GALLERY", galleryStyle))
        {
            OpenAnimationGallery();
        }
        if (GUI.Button(new Rect(Screen.width - 330f * uiScale,
                Screen.height - 80f * uiScale, 300f * uiScale, 50f * uiScale),
                "CONTROLLER SETTINGS  [F1]", galleryStyle))
        {
            controllerPanelOpen = !controllerPanelOpen;
        }
        DrawAudioControls(uiScale, galleryStyle);

        // Everything below is the settings overlay: a dimming full-screen tint, then a centred
        // panel capped at 920×680 scaled units and kept at least 40 px from each edge, holding one
        // of three views.
        if (!controllerPanelOpen) return;

        // GUI.color tints the white texture drawn by DrawTexture; the previous colour is restored
        // so later widgets are not tinted.
        Color previousColor = GUI.color;
        GUI.color = new Color(0.015f, 0.055f, 0.11f, 0.72f);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height),
            Texture2D.whiteTexture);
        float panelWidth = Mathf.Min(920f * uiScale, Screen.width - 80f);
        float panelHeight = Mathf.Min(680f * uiScale, Screen.height - 80f);
        Rect panel = new Rect((Screen.width - panelWidth) * 0.5f,
            (Screen.height - panelHeight) * 0.5f, panelWidth, panelHeight);
        GUI.color = new Color(0.025f, 0.1f, 0.19f, 1f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = previousColor;

        GUIStyle title = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(28f * Mathf.Min(uiScale, 1.1f)),
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white }
        };
        GUIStyle body = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(18f * Mathf.Min(uiScale, 1.1f)),
            wordWrap = true,
            normal = { textColor = new Color(0.91f, 0.96f, 1f) }
        };
        GUIStyle toggle = new GUIStyle(GUI.skin.toggle)
        {
            fontSize = Mathf.RoundToInt(18f * Mathf.Min(uiScale, 1.1f)),
            fixedHeight = 34f * uiScale,
            normal = { textColor = Color.white },
            onNormal = { textColor = Color.white }
        };
        GUIStyle controllerButton = new GUIStyle(GUI.skin.button)
        {
            fontSize = Mathf.RoundToInt(20f * Mathf.Min(uiScale, 1.1f)),
            fontStyle = FontStyle.Bold
        };

        GUILayout.BeginArea(new Rect(panel.x + 48f * uiScale, panel.y + 30f * uiScale,
            panel.width - 96f * uiScale, panel.height - 60f * uiScale));
        GUILayout.Label("CONTROLLER SETTINGS", title, GUILayout.Height(54f * uiScale));

        // Raw reader view; it closes the layout area before returning early, so BeginArea and
        // EndArea stay paired.
        if (rawControllerReaderOpen)
        {
            GUILayout.Label("RAW CONTROLLER READER", title, GUILayout.Height(48f * uiScale));
            GUILayout.Label(FantasyControllerRawReader.DeviceSummary, body);
            GUILayout.Label("No mappings are applied here. Press the D-pad and watch for literal path/value transitions.", body);
            GUILayout.Space(8f * uiScale);
            var rawReaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(16f * uiScale),
                wordWrap = false,
                normal = { textColor = new Color(0.82f, 0.94f, 1f) }
            };
            rawControllerScroll = GUILayout.BeginScrollView(rawControllerScroll,
                GUI.skin.box, GUILayout.ExpandHeight(true));
            // Polled from OnGUI, so the description refreshes on every GUI event while this view
            // is open.
            GUILayout.Label(FantasyControllerRawReader.PollAndDescribe(), rawReaderStyle);
            GUILayout.EndScrollView();
            GUILayout.Space(8f * uiScale);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("CLEAR EVENTS", controllerButton,
                GUILayout.Height(54f * uiScale)))
                FantasyControllerRawReader.Reset();
            if (GUILayout.Button("BACK TO SETTINGS  [ESC]", controllerButton,
                GUILayout.Height(54f * uiScale)))
                rawControllerReaderOpen = false;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            return;
        }

        // Calibration view mirrors the wizard state that Update advances; steps are shown counting
        // from 1.
        if (bindingStep >= 0)
        {
            GUILayout.Space(28f * uiScale);
            GUILayout.Label("CALIBRATION  " + (bindingStep + 1) + " / " + BindingSteps.Length, title);
            GUILayout.Space(24f * uiScale);
            GUILayout.Label(DradeRaControls.HasConnectedController
                    ? bindingCaptureArmed
                        ? FantasyControllerBindings.Instruction(BindingSteps[bindingStep])
                        : "Preparing the next control…"
                    : "Connect the controller in macOS Bluetooth settings, then press any button. Calibration will continue automatically.",
                body);
            GUILayout.Space(20f * uiScale);
            if (!string.IsNullOrEmpty(lastCapturedBinding))
                GUILayout.Label(lastCapturedBinding, body);
            GUILayout.FlexibleSpace();
            GUILayout.Label("Move or press only the control requested. The game records its exact HID path and direction.", body);
            if (GUILayout.Button("CANCEL CALIBRATION", controllerButton,
                GUILayout.Height(58f * uiScale)))
                bindingStep = -1;
            GUILayout.EndArea();
            return;
        }

        // Normal settings view; the vertical scrollbar is always shown so the text fits small
        // panels.
        controllerSettingsScroll = GUILayout.BeginScrollView(
            controllerSettingsScroll, false, true, GUILayout.ExpandHeight(true));
        GUILayout.Space(6f * uiScale);
        GUILayout.Label("Detected controller:  " +
                        DradeRaControls.ConnectedControllerName, body);
        GUILayout.Label("Device layout:  " + DradeRaControls.ConnectedControllerLayout,
                        body);

        GUILayout.Label(DradeRaControls.HasConnectedController
                ? "Nimbus is connected and ready."
                : "No controller detected. Connect it in macOS Bluetooth settings, then press a button.",
                body);
        GUILayout.Space(8f * uiScale);

        if (GUILayout.Button(DradeRaControls.ControllerEnabled
                ? "CONTROLLER ENABLED  —  CLICK TO DISABLE"
                : "ENABLE CONTROLLER", controllerButton, GUILayout.Height(46f * uiScale)))
        {
            DradeRaControls.ControllerEnabled =
                !DradeRaControls.ControllerEnabled;
        }

        // Writes the setting back only when the toggle changed, so the setter is not called on
        // every GUI event.
        bool invert = GUILayout.Toggle(DradeRaControls.InvertControllerLookY,
            "  Invert camera Y", toggle);
        if (invert != DradeRaControls.InvertControllerLookY)
            DradeRaControls.InvertControllerLookY = invert;

        GUILayout.Space(8f * uiScale);
        GUILayout.Label("Stick dead-zone:  " +
                        DradeRaControls.ControllerDeadzone.ToString("0.00"), body);
        float deadzone = GUILayout.HorizontalSlider(
            DradeRaControls.ControllerDeadzone, 0.05f, 0.45f,
            GUILayout.Height(32f * uiScale));
        // Writes back only when the slider moved by more than 0.001, avoiding setter calls on
        // every GUI event.
        if (Mathf.Abs(deadzone - DradeRaControls.ControllerDeadzone) > 0.001f)
            DradeRaControls.ControllerDeadzone = deadzone;

        if (GUILayout.Button(FantasyControllerBindings.HasProfile
                ? "RECALIBRATE ALL CONTROLS"
                : "CALIBRATE ALL CONTROLS", controllerButton,
            GUILayout.Height(48f * uiScale)))
        {
            StartControllerBindingWizard();
        }

        // Clears earlier events before opening, so the reader starts with an empty log.
        if (GUILayout.Button("OPEN RAW CONTROLLER READER", controllerButton,
            GUILayout.Height(48f * uiScale)))
        {
            FantasyControllerRawReader.Reset();
            rawControllerReaderOpen = true;
        }

        GUILayout.Space(12f * uiScale);
        GUILayout.Label("MENU   D-pad/left stick: choose slot    A: confirm    B: back    View: settings", body);
        GUILayout.Label("GAME   Left stick: move    Right stick: camera    Y: ascend / start flying    A: descend / land", body);
        GUILayout.Label("GAME   X: interact    Buttons 5 / 6: sidestep    Button 7: speed    Button 8: fireball", body);
        GUILayout.EndScrollView();

        GUILayout.Space(8f * uiScale);
        if (GUILayout.Button("CLOSE   [A / B]", controllerButton,
            GUILayout.Height(48f * uiScale)))
        {
            controllerPanelOpen = false;
        }
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws a music strip at the top right with a mute toggle, a 0..1 volume slider applied live,
    /// and a rounded percentage; for example, a volume of 0.456 shows 46%.
    /// </summary>
    private static void DrawAudioControls(float uiScale, GUIStyle buttonStyle)
    {
        const float desiredWidth = 370f;
        float panelWidth = desiredWidth * uiScale;
        Rect panel = new Rect(Screen.width - panelWidth - 30f * uiScale,
            24f * uiScale, panelWidth, 58f * uiScale);

        Color previous = GUI.color;
        GUI.color = new Color(0.025f, 0.10f, 0.19f, 0.92f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = previous;

        GUIStyle labelStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = Mathf.RoundToInt(12f * Mathf.Min(uiScale, 1.15f)),
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.82f, 0.95f, 1f) }
        };
        GUIStyle smallButton = new GUIStyle(buttonStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = Mathf.RoundToInt(12f * Mathf.Min(uiScale, 1.15f)),
            fontStyle = FontStyle.Bold,
            clipping = TextClipping.Clip,
            padding = new RectOffset(5, 5, 3, 3)
        };
        GUIStyle percentStyle = new GUIStyle(labelStyle)
        {
            fontSize = Mathf.RoundToInt(14f * Mathf.Min(uiScale, 1.15f))
        };

        GUI.Label(new Rect(panel.x + 8f * uiScale, panel.y + 9f * uiScale,
            58f * uiScale, 40f * uiScale), "MUSIC", labelStyle);

        if (GUI.Button(new Rect(panel.x + 69f * uiScale, panel.y + 8f * uiScale,
            72f * uiScale, 42f * uiScale),
            FantasyAudioSettings.MusicMuted ? "MUTED" : "MUTE", smallButton))
        {
            FantasyAudioSettings.ToggleMusicMute();
        }

        float volume = FantasyAudioSettings.MusicVolume;
        float sliderWidth = 154f * uiScale;
        float sliderX = panel.x + 153f * uiScale;
        float sliderY = panel.y + 19f * uiScale;
        // Records whether a control held the mouse before the slider ran, so a drag released
        // outside the panel is still detected below.
        int hotBeforeSlider = GUIUtility.hotControl;
        float changedVolume = GUI.HorizontalSlider(
            new Rect(sliderX, sliderY, sliderWidth, 22f * uiScale), volume, 0f, 1f);
        if (!Mathf.Approximately(volume, changedVolume))
            FantasyAudioSettings.MusicVolume = changedVolume;

        GUI.Label(new Rect(panel.x + 311f * uiScale, panel.y + 10f * uiScale,
            52f * uiScale, 38f * uiScale),
            Mathf.RoundToInt(changedVolume * 100f) + "%", percentStyle);

        // Persist slider changes once on release so normal dragging does not
        // perform a file write every rendered frame.
        if (Event.current.rawType == EventType.MouseUp &&
            (panel.Contains(Event.current.mousePosition) ||
             (hotBeforeSlider != 0 && GUIUtility.hotControl == 0)))
            FantasyAudioSettings.Save();
    }

    /// <summary>
    /// Closes settings first so the two views never overlap. The gallery is instantiated once it
    /// loads with its component and then reused; a missing resource or a prefab without the
    /// component logs an error and leaves the menu as it is.
    /// </summary>
    private void OpenAnimationGallery()
    {
        controllerPanelOpen = false;

        if (animationGallery == null)
        {
            var galleryAsset = Resources.Load<GameObject>("DragonetteAnimationGallery");
            if (galleryAsset == null) {
                Debug.LogError("Dragonette animation gallery resource is missing.", this);
                return;
            }

            animationGallery = Instantiate(galleryAsset)
                .GetComponent<DragonetteAnimationGallery>();
        }
        if (animationGallery == null) {
            Debug.LogError("Dragonette animation gallery prefab is unwired.", this);
            return;
        }
        animationGallery.Show();
    }

    /// <summary>
    /// Defers opening by one frame after Start.
    /// </summary>
    private System.Collections.IEnumerator OpenAnimationGalleryAfterFrame()
    {
        yield return null;
        OpenAnimationGallery();
    }

    /// <summary>
    /// Focuses Resume when a save exists and New Game otherwise, giving keyboard and controller
    /// navigation a starting point.
    /// </summary>
    private void SelectDefaultButton()
    {
        Button button = DradeRaSave.HasSave ? resumeButton : newGameButton;
        if (button != null) button.Select();
    }

    /// <summary>
    /// Runs on the name field's end-edit; it renames the selected slot, then rebuilds the text with
    /// whatever name the save system keeps.
    /// </summary>
    private void CommitSlotName(string requestedName)
    {
        if (FantasyAccountSync.ModalOpen || FantasyAccountSync.Busy) return;
        DradeRaSave.RenameSlot(selectedSlotIndex, requestedName);
        RefreshMenuText();
    }

    /// <summary>
    /// Does nothing when no progress bar is wired.
    /// </summary>
    private void SetProgress(float value)
    {
        if (progressBar != null) progressBar.value = value;
    }
}
