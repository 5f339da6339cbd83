/*
 * Runs a fixed campaign of story missions: it stores each mission's accepted and complete flags
 * and the tracked mission id in SyncedPlayerPrefs, judges unlocking and completion from state in
 * DradeRaSave and other systems, and draws briefing, completion and journal panels with Unity's
 * immediate-mode GUI. One persistent instance is created after scene load; Start waits for the
 * player, migrates older saves, then completes one satisfied mission or offers the next. Gameplay
 * code reports progress through static Notify methods that end in CompleteMission, which checks
 * acceptance, order and objectives before saving. Every panel pauses time and frees the cursor
 * until Hide restores them.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Halloween;
using DradeRa.Persistence;
using DradeRa.Performance;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// Only one controller survives: Bootstrap adds a host object when none exists and Awake
    /// destroys any later copy, so the static instance field names the single live controller; the
    /// static Notify methods read it and skip completing missions while it is null.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MissionTimelineController : MonoBehaviour
    {
        /// <summary>
        /// These strings form the saved keys through DradeRaSave.Key. Changing any of them
        /// makes existing saves read as not accepted and not complete.
        /// </summary>
        private const string LegacyCompleteKeyPrefix = "DradeRa.Mission.Complete.";
        private const string LegacyAcceptedKeyPrefix = "DradeRa.Mission.Accepted.";
        private const string LegacyActiveMissionKey = "DradeRa.Mission.Active";
        /// <summary>
        /// A one-shot marker for RepairFirstMorningInputBleed; once it reads 1 that repair never
        /// runs again for this save, and ClearSavedProgress deletes it so a reset save gets the
        /// check again.
        /// </summary>
        private const string FirstMorningInputBleedRepairKey =
            "DradeRa.MissionRepair.FirstMorningInputBleedV1";

        /// <summary>
        /// Mission ids are compared ordinally against MissionDefinition.MissionId, the MissionOrder
        /// entries and the switch arms below, so each must match the asset's id exactly, including
        /// case.
        /// </summary>
        private const string FindGaleId = "gale-find";
        public const string MidnightNestId = "midnight-nest";
        private const string GaleCareId = "gale-care";
        private const string HatchlingFriendsId = "gale-hatchling-friends";
        public const string RosieGlimmerFirstMorningId = "rosie-glimmer-first-morning";
        public const string RosieGlimmerGrowthId = "rosie-glimmer-growth";
        public const string RosieGlimmerFirstPathId = "rosie-glimmer-first-path";
        public const string RosieGlimmerStormNightId = "rosie-glimmer-storm-night";
        private const string GaleFeastId = "gale-feast";
        private const string YoungFriendsId = "gale-young-friends";
        private const string FirstFlightId = "gale-first-flight";
        private const string FishingFriendsId = "gale-fishing-friends";
        private const string EmptyNestsId = "first-family-empty-nests";
        private const string FallenTimberId = "haven-fallen-timber";
        private const string RoundReadyId = "haven-round-and-ready";
        private const string HearthWeShareId = "haven-hearth-we-share";
        private const string GroundWoodPileId = "haven-ground-wood-pile";
        private const string BuildWoodRackId = "haven-build-wood-rack";
        private const string FillWoodRackId = "haven-fill-wood-rack";
        private const string TeachWoodHarvestId = "haven-teach-wood-harvest";
        /// <summary>
        /// Unscaled seconds a brand-new player gets to explore before the first mission is offered;
        /// lighting the cold hearth ends this wait early through NotifyColdHearthLit.
        /// </summary>
        private const float InitialMissionLookAroundSeconds = 90f;

        /// <summary>
        /// Definitions keyed by MissionId with ordinal comparison; Register lets a later asset with
        /// the same id replace an earlier one.
        /// </summary>
        private readonly Dictionary<string, MissionDefinition> missions = new Dictionary<string, MissionDefinition>(System.StringComparer.Ordinal);
        private static MissionTimelineController instance;
        /// <summary>
        /// Frame in which an open panel last handled keys in Update. BlocksPauseInput compares it
        /// with the current frame, so a key that closes the panel, such as Escape, still counts as
        /// consumed for other readers in that same frame even though the mode is already Hidden.
        /// </summary>
        private static int lastModalInputFrame = -1;
        /// <summary>
        /// Unscaled time until which BlocksContextInput stays true; Hide sets it half a second
        /// ahead so the press that dismissed a panel does not also trigger a world interaction.
        /// </summary>
        private static float contextInputBlockedUntil;
        private MissionDefinition current;
        private MissionPanelMode mode;
        /// <summary>
        /// Set when the player chooses Later; it lives only in memory, so automatic offers resume
        /// in the next session, and explicit offers ignore it.
        /// </summary>
        private bool deferredThisSession;
        /// <summary>
        /// False until Start has found the player in the expected scene and reconciled saves;
        /// Update, the journal hotkey, the HUD summary and the mission-based compass targets stay
        /// inert before then.
        /// </summary>
        private bool presentationReady;
        /// <summary>
        /// Limits the stale-pause warning in Update to one log per instance.
        /// </summary>
        private bool repairedHiddenPause;
        /// <summary>
        /// Unscaled time after which OfferPendingMission may show the first mission to a fresh
        /// player.
        /// </summary>
        private float firstMissionOfferAvailableAt;
        /// <summary>
        /// Time scale and cursor state captured by Show or OpenMissionJournal just before pausing,
        /// so RestoreGameplay can put them back.
        /// </summary>
        private float previousTimeScale;
        private CursorLockMode previousCursorLock;
        private bool previousCursorVisible;
        private Vector2 journalDetailsScroll, journalMissionScroll, briefingScroll;
        /// <summary>
        /// Mission whose details the journal last drew; when focus moves to a different mission the
        /// details scroll position resets to the top.
        /// </summary>
        private string journalDetailsMissionId;
        /// <summary>
        /// Textures built in CreateRuntimeArt; fallbackWing stands in for a missing portrait or
        /// icon, and OnDestroy releases all six.
        /// </summary>
        private Texture2D glass, button, dim, fallbackFish, fallbackNest, fallbackWing;
        private GUIStyle panelStyle, buttonStyle, secondaryButtonStyle, eyebrowStyle, titleStyle,
            sectionStyle, bodyStyle, smallStyle, centeredStyle, keyStyle;
        /// <summary>
        /// Campaign order. For ids without a dedicated unlock rule, a mission unlocks only after
        /// the entry just before it is complete, and CompleteMission refuses to finish a linear
        /// mission earlier. The journal lists rows in this order, and ids with no loaded definition
        /// are skipped when drawing and offering.
        /// </summary>
        private static readonly string[] MissionOrder =
        {
            "gale-find", "midnight-nest", "gale-care", "gale-hatchling-friends", "rosie-glimmer-first-morning",
            "rosie-glimmer-growth", "rosie-glimmer-first-path", "rosie-glimmer-storm-night",
            "gale-feast", "gale-young-friends", "gale-first-flight", "gale-fishing-friends",
            "first-family-empty-nests", "haven-fallen-timber", "haven-round-and-ready",
            "haven-hearth-we-share", "haven-ground-wood-pile", "haven-build-wood-rack", "haven-fill-wood-rack", "haven-teach-wood-harvest", "fern-safe-to-grow", "fern-learning-to-care", "gale-island-cat", "fern-moonlight-recovery", "moonlight-communal-camp", "haven-first-night-away",
            "haven-something-worth-celebrating", "haven-secret-for-gale", "haven-whos-coming",
            "haven-what-the-tide-leaves", "haven-flowers-that-hear-the-wind",
            "haven-made-for-someone", "haven-gales-kind-of-birthday", "haven-around-the-campfire",
            "haven-other-islands-answer", "haven-place-to-return-to", "haven-breakfast-before-world-wakes",
            "haven-fern-deserves-day-out",
            "haven-warm-mountain", "haven-stone-with-story", "haven-carry-warmth-home",
            "haven-birthday-we-didnt-know", "haven-invitation-across-water", "haven-family-gift-midnight",
            "haven-our-own-traditions", "haven-little-spook",
            "bamboohush-01", "bamboohush-02", "bamboohush-03", "bamboohush-04", "bamboohush-05", "bamboohush-06", "bamboohush-07", "bamboohush-08", "bamboohush-09", "bamboohush-10",
            "lagoonveil-01", "lagoonveil-02", "lagoonveil-03", "lagoonveil-04", "lagoonveil-05", "lagoonveil-06", "lagoonveil-07", "lagoonveil-08", "lagoonveil-09", "lagoonveil-10",
            "cloudfern-01", "cloudfern-02", "cloudfern-03", "cloudfern-04", "cloudfern-05", "cloudfern-06", "cloudfern-07", "cloudfern-08", "cloudfern-09", "cloudfern-10",
        };

        /// <summary>
        /// One row of the journal progress checklist: a label and a count toward a target,
        /// normalised on construction so every row can be drawn.
        /// </summary>
        private readonly struct MissionProgressStep
        {
            public readonly string Label;
            public readonly int Current;
            public readonly int Target;

            /// <summary>
            /// A yes/no step becomes a count of 0 or 1 out of 1, which leaves CountText blank.
            /// </summary>
            public MissionProgressStep(string label, bool complete)
                : this(label, complete ? 1 : 0, 1)
            {
            }

            public MissionProgressStep(string label, int current, int target)
            {
                Label = label;
                // Target is raised to at least 1 and Current is clamped into 0..Target, so (label,
                // 7, 5) stores 5/5 and counts as complete, and a zero target from data cannot
                // produce an empty fraction.
                Target = Mathf.Max(1, target);
                Current = Mathf.Clamp(current, 0, Target);
            }

            public bool IsComplete => Current >= Target;

            /// <summary>
            /// Single-step targets show no fraction, so plain checklist items do not read 1/1; a
            /// count of 2 toward 5 shows as 2/5.
            /// </summary>
            public string CountText => Target > 1 ? $"{Current}/{Target}" : string.Empty;
        }

        /// <summary>
        /// Draws the briefing or completion panel in the shared HUD look. The style fields that
        /// DrawBriefing and DrawCompletion read are swapped to shared styles for the duration and
        /// restored afterwards, so the styles built by EnsureStyles survive for the other layouts.
        /// GUI.depth -1000 puts this pass above GUI drawn at higher depth values.
        /// </summary>
        private void DrawSharedMissionModal()
        {
            SharedHudPresentation.Ensure();
            var safe = SharedHudPresentation.SafeArea(Screen.width, Screen.height, Screen.safeArea);
            var scale = SharedHudPresentation.Scale(safe);
            var previousMatrix = GUI.matrix;
            var previousColor = GUI.color;
            var previousDepth = GUI.depth;
            GUI.depth = -1000;
            // Everything below is laid out in a virtual space scaled into the rectangle from
            // SharedHudPresentation.SafeArea: with a width of 2000 pixels and a scale of 2, the
            // code sees a width of 1000 units.
            GUI.matrix = Matrix4x4.TRS(new Vector3(safe.x, safe.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            var width = safe.width / scale;
            var height = safe.height / scale;
            var previousBody = bodyStyle;
            var previousSmall = smallStyle;
            var previousTitle = titleStyle;
            var previousSection = sectionStyle;
            var previousCentered = centeredStyle;
            var previousButton = buttonStyle;
            var previousSecondary = secondaryButtonStyle;
            bodyStyle = SharedHudPresentation.Ink;
            smallStyle = SharedHudPresentation.InkSmall;
            titleStyle = SharedHudPresentation.InkHeading;
            sectionStyle = SharedHudPresentation.Ink;
            centeredStyle = SharedHudPresentation.Ink;
            buttonStyle = SharedHudPresentation.SelectedButton;
            secondaryButtonStyle = SharedHudPresentation.Button;
            // The 680-unit-wide panel is centred in the virtual space; for a 1000-unit width its
            // left edge lands at 500 - 340 = 160.
            var panelHeight = mode == MissionPanelMode.Complete ? 690f : 700f;
            var panel = new Rect(width * 0.5f - 340f, height * 0.5f - panelHeight * 0.5f, 680f, panelHeight);
            SharedHudPresentation.DrawMenu(panel, string.Empty, "Journal");
            if (mode == MissionPanelMode.Complete)
                DrawCompletion(panel);
            else
                DrawBriefing(panel);
            bodyStyle = previousBody;
            smallStyle = previousSmall;
            titleStyle = previousTitle;
            sectionStyle = previousSection;
            centeredStyle = previousCentered;
            buttonStyle = previousButton;
            secondaryButtonStyle = previousSecondary;
            // GUI.matrix, color and depth are global IMGUI state; putting them back stops this
            // panel's scale and tint from leaking into other OnGUI callers.
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
            GUI.depth = previousDepth;
        }

        /// <summary>
        /// Draws the two-column journal: a scrolling list of every defined mission in campaign
        /// order on the left and the focused mission's details on the right. Clicking an unlocked
        /// row both focuses and tracks that mission, which accepts it on the spot, so the journal
        /// can start a mission without going through the briefing panel.
        /// </summary>
        private void DrawSharedJournal()
        {
            SharedHudPresentation.Ensure();
            var safe = SharedHudPresentation.SafeArea(Screen.width, Screen.height, Screen.safeArea);
            var scale = SharedHudPresentation.Scale(safe);
            var previousMatrix = GUI.matrix;
            var previousColor = GUI.color;
            var previousDepth = GUI.depth;
            GUI.depth = -1000;
            GUI.matrix = Matrix4x4.TRS(new Vector3(safe.x, safe.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            var panel = SharedHudPresentation.MenuRect(safe.width / scale, safe.height / scale);
            SharedHudPresentation.DrawMenu(panel, "Journal", "Journal");
            if (SharedHudPresentation.CloseButton(panel))
                Hide();
            DradeRaplayHud.DrawJournalTabs(panel, DradeRaplayHud.JournalPage.Invitations, Hide);

            var active = GetActiveMission();
            // Focus falls back from the panel's current mission to the tracked one, then to the
            // first unlocked incomplete mission; it is null only when all three are missing.
            var focus = current ?? active ?? GetNextAvailableMission();
            var listWidth = Mathf.Min(340f, panel.width * 0.36f);
            var missionList = new Rect(panel.x + 24f, panel.y + 128f, listWidth, panel.height - 156f);
            var scrollWidth = listWidth - 24f;
            // Content height reserves an 82-unit pitch, a 74-unit row plus an 8-unit gap, for each
            // MissionOrder entry.
            journalMissionScroll = SharedHudPresentation.BeginScrollView(missionList, journalMissionScroll,
                new Rect(0f, 0f, scrollWidth, MissionOrder.Length * 82f), false, true);
            var rowY = 0f;
            foreach (var missionId in MissionOrder)
            {
                if (!missions.TryGetValue(missionId, out var mission)) continue;
                var complete = IsComplete(missionId);
                var accepted = IsAccepted(missionId);
                var unlocked = IsMissionUnlocked(missionId);
                var canFocus = CanFocusJournalMission(complete, accepted, unlocked);
                // Status precedence: Complete beats Tracked, which beats In progress, Ready and
                // Locked, so a finished mission still named in the active key shows Complete.
                var status = complete ? "Complete"
                    : active != null && active.MissionId == missionId ? "Tracked"
                    : accepted ? "In progress" : unlocked ? "Ready" : "Locked";
                var previousEnabled = GUI.enabled;
                // Locked rows are drawn disabled; GUI.enabled is combined with its previous value
                // and restored after the row so a surrounding disabled state is kept.
                GUI.enabled = previousEnabled && canFocus;
                var selectedRow = focus != null && focus.MissionId == missionId;
                var rowRect = new Rect(0f, rowY, scrollWidth, 74f);
                var pressed = GUI.Button(rowRect, GUIContent.none,
                    selectedRow ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button);
                if (mission.Portrait != null)
                    GUI.DrawTexture(new Rect(rowRect.x + 10f, rowY + 14f, 42f, 46f), mission.Portrait,
                        ScaleMode.ScaleToFit, true);
                else
                    SharedHudPresentation.Icon(new Rect(rowRect.x + 16f, rowY + 22f, 30f, 30f), "Journal",
                        selectedRow ? Color.white : new Color(0.35f, 0.42f, 0.25f));
                GUI.Label(new Rect(rowRect.x + 62f, rowY + 5f, scrollWidth - 74f, 64f),
                    mission.Title + "\n" + status, selectedRow
                        ? SharedHudPresentation.Light : SharedHudPresentation.Ink);
                // A press switches the detail pane to this mission with its scroll at the top;
                // incomplete missions are also tracked, which writes the accepted flag if it was
                // not already set.
                if (pressed)
                {
                    current = mission;
                    journalDetailsMissionId = missionId;
                    journalDetailsScroll = Vector2.zero;
                    if (!complete) TrackMission(mission, "journal");
                    // Focus changes within the same frame so the detail pane draws the pressed
                    // mission immediately.
                    focus = mission;
                }
                GUI.enabled = previousEnabled;
                rowY += 82f;
            }
            SharedHudPresentation.EndScrollView();

            // Details fill the space to the right of the list and end 64 units early, leaving room
            // for the action button drawn beneath them.
            var detail = new Rect(missionList.xMax + 20f, missionList.y, panel.xMax - missionList.xMax - 44f,
                missionList.height - 64f);
            var previousBody = bodyStyle;
            var previousSmall = smallStyle;
            var previousSection = sectionStyle;
            var previousCentered = centeredStyle;
            var previousSecondary = secondaryButtonStyle;
            bodyStyle = SharedHudPresentation.Ink;
            smallStyle = SharedHudPresentation.InkSmall;
            sectionStyle = SharedHudPresentation.Ink;
            centeredStyle = SharedHudPresentation.Ink;
            secondaryButtonStyle = SharedHudPresentation.Button;
            // The details scroll resets only when the focused mission changes, so Page Up and Page
            // Down positions persist across frames for the same mission.
            if (focus != null && journalDetailsMissionId != focus.MissionId)
            {
                journalDetailsMissionId = focus.MissionId;
                journalDetailsScroll = Vector2.zero;
            }
            var detailStatus = focus != null && IsComplete(focus.MissionId) ? "COMPLETED" : "YOUR INVITATION";
            DrawJournalDetails(detail, focus, active, detailStatus);
            bodyStyle = previousBody;
            smallStyle = previousSmall;
            sectionStyle = previousSection;
            centeredStyle = previousCentered;
            secondaryButtonStyle = previousSecondary;
            // The action button appears only for an unfinished focus and is disabled while that
            // mission is locked. It switches straight to Briefing without calling Show, so the
            // time scale and cursor captured when the journal opened are the ones restored when
            // the briefing later closes.
            if (focus != null && !IsComplete(focus.MissionId))
            {
                var previousEnabled = GUI.enabled;
                GUI.enabled = previousEnabled && IsMissionUnlocked(focus.MissionId);
                if (GUI.Button(new Rect(detail.x, detail.yMax + 12f, detail.width, 48f),
                    IsAccepted(focus.MissionId) ? "Continue this invitation" : "Read invitation", SharedHudPresentation.SelectedButton))
                {
                    current = focus;
                    mode = MissionPanelMode.Briefing;
                }
                GUI.enabled = previousEnabled;
            }
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
            GUI.depth = previousDepth;
        }

        /// <summary>
        /// Save keys are the legacy prefix plus the mission id passed through DradeRaSave.Key; the
        /// complete flag for gale-care is built from DradeRa.Mission.Complete.gale-care.
        /// </summary>
        private static string CompleteKey(string missionId) => DradeRaSave.Key(LegacyCompleteKeyPrefix + missionId);
        private static string AcceptedKey(string missionId) => DradeRaSave.Key(LegacyAcceptedKeyPrefix + missionId);
        private static string ActiveMissionKey => DradeRaSave.Key(LegacyActiveMissionKey);

        /// <summary>
        /// True whenever any panel, the journal included, is showing.
        /// </summary>
        public static bool IsModalOpen => instance != null && instance.mode != MissionPanelMode.Hidden;
        /// <summary>
        /// Pause input is refused while a panel is open, for the rest of the frame in which a panel
        /// consumed keys, and while the Halloween evening reports itself busy.
        /// </summary>
        public static bool BlocksPauseInput =>
            IsModalOpen || lastModalInputFrame == Time.frameCount ||
            HalloweenEvening.Active?.Busy == true;
        /// <summary>
        /// Context actions stay blocked while a panel is open, for half a second after Hide, and
        /// while the Halloween evening is busy.
        /// </summary>
        public static bool BlocksContextInput =>
            IsModalOpen || Time.unscaledTime < contextInputBlockedUntil ||
            HalloweenEvening.Active?.Busy == true;
        public MissionPanelMode Mode => mode;
        public MissionDefinition CurrentMission => current;
        public IReadOnlyCollection<MissionDefinition> Missions => missions.Values;

        /// <summary>
        /// Runs once after the first scene loads and adds a persistent host only when no active
        /// controller already exists in the loaded scenes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindFirstObjectByType<MissionTimelineController>() != null) return;
            var host = new GameObject("Mission Timeline");
            host.AddComponent<MissionTimelineController>();
            DontDestroyOnLoad(host);
        }

        private void Awake()
        {
            // A second copy destroys its whole GameObject and stops, leaving the first instance in
            // charge; its OnDestroy does not clear instance because instance is not this copy.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            // DontDestroyOnLoad is applied only to a root object, since Unity honours it only on
            // roots; a controller placed under a parent lives and dies with that parent's scene.
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            // Every MissionDefinition asset under a Resources folder named Missions is registered
            // here, before Start runs, so the dictionary is filled before any offer or completion
            // is evaluated.
            foreach (var mission in Resources.LoadAll<MissionDefinition>("Missions")) Register(mission);
            CreateRuntimeArt();
        }

        /// <summary>
        /// A coroutine: it polls each frame until an object tagged Player exists, then destroys
        /// this controller unless the player sits in the expected gameplay scene. After migrating
        /// saves it completes at most one accepted mission whose condition already holds; that
        /// completion panel's Continue then offers the next mission. Only when nothing completes
        /// does it move on to offering a mission.
        /// </summary>
        private IEnumerator Start()
        {
            while (GameObject.FindGameObjectWithTag("Player") == null) yield return null;
            var player = GameObject.FindGameObjectWithTag("Player");
            // Destroying here runs OnDestroy, which clears the static instance, so every static
            // query afterwards reports no controller.
            if (player == null || player.scene.path != "Assets/CartoonDargonVerySmall.unity")
            {
                Debug.Log("MISSION_TIMELINE Skipping modal presentation outside the authored gameplay scene.", this);
                Destroy(gameObject);
                yield break;
            }
            ReconcileLegacyProgress();
            // A fishing mission accepted but never started as a lesson gets its lesson begun here,
            // so catches made before this point are not counted toward it.
            if (IsAccepted(FishingFriendsId) && !IsComplete(FishingFriendsId) &&
                !DradeRaSave.IsGaleFishingLessonStarted)
            {
                DradeRaSave.BeginGaleFishingLesson(10);
                Debug.Log("MISSION_TIMELINE Initialised the active Gale fishing lesson at 0/3; earlier catches do not count.", this);
            }
            // Set before the checks below so that Update, the journal hotkey and
            // OfferPendingMission start working as soon as a panel can appear.
            presentationReady = true;
            // This chain stops at its first match, so one launch shows at most one completion
            // panel. The first test reads the saved resident flag for niche index 6 directly, but
            // CompleteMission still re-checks the live objective before anything is saved.
            if (SyncedPlayerPrefs.GetInt(DradeRaSave.DragonetteResidentKeyPrefix + 6, 0) == 1 && IsAccepted(FindGaleId) && !IsComplete(FindGaleId)) CompleteMission(FindGaleId);
            else if (DradeRaSave.IsGaleNestDelivered && IsAccepted(MidnightNestId) && !IsComplete(MidnightNestId)) CompleteMission(MidnightNestId);
            else if (DradeRaSave.IsGaleHatchling && IsAccepted(GaleCareId) && !IsComplete(GaleCareId)) CompleteMission(GaleCareId);
            else if (AreRecoveryOrdersWelcomed(1, 2) && HasAllActivities(0, 1) &&
                     IsAccepted(HatchlingFriendsId) && !IsComplete(HatchlingFriendsId)) CompleteMission(HatchlingFriendsId);
            else if (IsRosieGlimmerFirstMorningComplete() && IsAccepted(RosieGlimmerFirstMorningId) && !IsComplete(RosieGlimmerFirstMorningId)) CompleteMission(RosieGlimmerFirstMorningId);
            else if (AreFriendsHatchlings(1, 2) && IsAccepted(RosieGlimmerGrowthId) && !IsComplete(RosieGlimmerGrowthId)) CompleteMission(RosieGlimmerGrowthId);
            else if (IsRosieGlimmerFirstPathComplete() && IsAccepted(RosieGlimmerFirstPathId) && !IsComplete(RosieGlimmerFirstPathId)) CompleteMission(RosieGlimmerFirstPathId);
            else if (IsRosieGlimmerStormNightComplete() && IsAccepted(RosieGlimmerStormNightId) && !IsComplete(RosieGlimmerStormNightId)) CompleteMission(RosieGlimmerStormNightId);
            else if (DradeRaSave.IsGaleYoung && IsAccepted(GaleFeastId) && !IsComplete(GaleFeastId)) CompleteMission(GaleFeastId);
            else if (AreRecoveryOrdersWelcomed(3, 4) && HasAllActivities(2, 3) &&
                     IsAccepted(YoungFriendsId) && !IsComplete(YoungFriendsId)) CompleteMission(YoungFriendsId);
            else if (IsEmptyNestsStoryComplete() && IsAccepted(EmptyNestsId) && !IsComplete(EmptyNestsId)) CompleteMission(EmptyNestsId);
            else if (DradeRaSave.HasCanonicalActivity(17) &&
                     IsAccepted(FallenTimberId) && !IsComplete(FallenTimberId)) CompleteMission(FallenTimberId);
            else if (DradeRaSave.HasCanonicalActivity(18) &&
                     IsAccepted(RoundReadyId) && !IsComplete(RoundReadyId)) CompleteMission(RoundReadyId);
            else if (DradeRaSave.HasCanonicalActivity(19) &&
                     IsAccepted(HearthWeShareId) && !IsComplete(HearthWeShareId)) CompleteMission(HearthWeShareId);
            else
            {
                // A fresh player, with gale-find neither accepted nor complete, is given the
                // look-around period; the loop ends when the hearth is lit, the time runs out, or
                // the first mission stops being pending.
                if (IsFreshFirstMissionPending())
                {
                    firstMissionOfferAvailableAt = Time.unscaledTime + InitialMissionLookAroundSeconds;
                    Debug.Log($"MISSION_TIMELINE First mission will be offered after {InitialMissionLookAroundSeconds:0} seconds of unobstructed gameplay.", this);
                    while (!DradeRaSave.IsColdHearthLit && Time.unscaledTime < firstMissionOfferAvailableAt &&
                           IsFreshFirstMissionPending())
                        yield return null;
                }
                // OfferPendingMission still applies its other gates, such as an already tracked
                // mission or a Later choice.
                OfferPendingMission();
            }
        }

        /// <summary>
        /// Brings older saves up to the current set of flags before any panel can appear. The two
        /// repairs run first, then each story milestone already reached in the world is recorded as
        /// accepted and complete in campaign order, so those missions never show a completion panel
        /// for past progress.
        /// </summary>
        private void ReconcileLegacyProgress()
        {
            RepairFirstMorningInputBleed();
            RepairCompletedFirstFlightGrowth();
            MarkPreviouslyReachedMission(SyncedPlayerPrefs.GetInt(DradeRaSave.DragonetteResidentKeyPrefix + 6, 0) == 1, FindGaleId);
            var galeCareClaimed = IsAccepted(GaleCareId) || IsComplete(GaleCareId) ||
                                  DradeRaSave.IsGaleHatchling;
            // The nest-related save state is brought in line through DradeRaSave before the nest
            // mission is marked reached on the same condition.
            if (galeCareClaimed) DradeRaSave.EnsureMidnightNestForLegacyProgress();
            MarkPreviouslyReachedMission(galeCareClaimed, MidnightNestId);
            MarkPreviouslyReachedMission(DradeRaSave.IsGaleHatchling, GaleCareId);
            MarkPreviouslyReachedMission(AreRecoveryOrdersWelcomed(1, 2) && HasAllActivities(0, 1), HatchlingFriendsId);
            // A save where none of the first-morning, first-path or storm-night missions was ever
            // accepted or completed, yet a later mission was, gets both friends marked as
            // hatchlings and all four Rosie and Glimmer missions marked reached; otherwise each of
            // those four is marked only from its own live condition.
            if (!(IsAccepted(RosieGlimmerFirstMorningId) || IsComplete(RosieGlimmerFirstMorningId) || IsAccepted(RosieGlimmerFirstPathId) ||
                  IsComplete(RosieGlimmerFirstPathId) || IsAccepted(RosieGlimmerStormNightId) || IsComplete(RosieGlimmerStormNightId)) &&
                (IsAccepted(GaleFeastId) || IsComplete(GaleFeastId) || IsAccepted(YoungFriendsId) || IsComplete(YoungFriendsId) ||
                 IsAccepted(FirstFlightId) || IsComplete(FirstFlightId) || IsAccepted(FishingFriendsId) || IsComplete(FishingFriendsId) ||
                 IsComplete(RosieGlimmerGrowthId) || IsAccepted(EmptyNestsId) || IsComplete(EmptyNestsId)))
            {
                DradeRaSave.MarkFriendHatchling(1);
                DradeRaSave.MarkFriendHatchling(2);
                MarkPreviouslyReachedMission(true, RosieGlimmerFirstMorningId);
                MarkPreviouslyReachedMission(true, RosieGlimmerGrowthId);
                MarkPreviouslyReachedMission(true, RosieGlimmerFirstPathId);
                MarkPreviouslyReachedMission(true, RosieGlimmerStormNightId);
            }
            else
            {
                MarkPreviouslyReachedMission(IsRosieGlimmerFirstMorningComplete(), RosieGlimmerFirstMorningId);
                MarkPreviouslyReachedMission(AreFriendsHatchlings(1, 2), RosieGlimmerGrowthId);
                MarkPreviouslyReachedMission(IsRosieGlimmerFirstPathComplete(), RosieGlimmerFirstPathId);
                MarkPreviouslyReachedMission(IsRosieGlimmerStormNightComplete(), RosieGlimmerStormNightId);
            }
            MarkPreviouslyReachedMission(DradeRaSave.IsGaleYoung, GaleFeastId);
            MarkPreviouslyReachedMission(AreRecoveryOrdersWelcomed(3, 4) && HasAllActivities(2, 3), YoungFriendsId);
            MarkPreviouslyReachedMission(IsEmptyNestsStoryComplete(), EmptyNestsId);
            MarkPreviouslyReachedMission(DradeRaSave.HasCanonicalActivity(17), FallenTimberId);
            MarkPreviouslyReachedMission(DradeRaSave.HasCanonicalActivity(18), RoundReadyId);
            MarkPreviouslyReachedMission(DradeRaSave.HasCanonicalActivity(19), HearthWeShareId);
        }

        // An interaction used to accept the First Morning mission could also complete a nearby
        // observation. Reopen those observations once while the mission is still unfinished.
        private static void RepairFirstMorningInputBleed()
        {
            // The marker is written only after the mission-state check passes: a launch where
            // First Morning is not accepted, or is already complete, writes no marker, so the
            // check repeats on later launches. Once it passes, the marker is written even when
            // neither activity needed clearing.
            const int firstMorningId = 20;
            const int innerMindId = 21;
            var key = DradeRaSave.Key(FirstMorningInputBleedRepairKey);
            if (SyncedPlayerPrefs.GetInt(key, 0) == 1) return;
            if (!IsAccepted(RosieGlimmerFirstMorningId) || IsComplete(RosieGlimmerFirstMorningId))
                return;
            var hadFirstMorning = DradeRaSave.HasCanonicalActivity(firstMorningId);
            var hadInnerMind = DradeRaSave.HasCanonicalActivity(innerMindId);
            if (hadFirstMorning || hadInnerMind)
            {
                DradeRaSave.ClearCanonicalActivity(firstMorningId);
                DradeRaSave.ClearCanonicalActivity(innerMindId);
                Debug.LogWarning("MISSION_TIMELINE Reopened the unfinished First Morning observations; " +
                                 "an interaction used to accept the mission could also complete a nearby observation.");
            }
            SyncedPlayerPrefs.SetInt(key, 1);
            SyncedPlayerPrefs.Save();
        }

        /// <summary>
        /// Needs no marker: once MarkGaleJuvenile has run, the IsGaleJuvenile check makes later
        /// calls return immediately.
        /// </summary>
        private static void RepairCompletedFirstFlightGrowth()
        {
            if (!IsComplete(FirstFlightId) || DradeRaSave.IsGaleJuvenile) return;
            DradeRaSave.MarkGaleJuvenile();
            Debug.LogWarning("MISSION_TIMELINE Repaired Gale's missing Adolescent milestone from the completed First Flight mission.");
        }

        // Record already-reached milestones as accepted and complete without replaying their event windows.
        private static void MarkPreviouslyReachedMission(bool milestoneReached, string missionId)
        {
            // Only a milestone with neither flag set is migrated. A mission already accepted but
            // unfinished is left to CompleteMission, reached through Start's chain, a Notify call
            // or the tracked-mission check in Update, all of which show a panel.
            if (!milestoneReached || IsAccepted(missionId) || IsComplete(missionId)) return;
            SyncedPlayerPrefs.SetInt(AcceptedKey(missionId), 1);
            SyncedPlayerPrefs.SetInt(CompleteKey(missionId), 1);
            SyncedPlayerPrefs.Save();
            Debug.Log($"MISSION_TIMELINE Migrated previously reached milestone '{missionId}' without replaying its event window.");
        }

        /// <summary>
        /// NotifyDragonetteReturned and NotifyDragonetteCareProgress do the same work; both hand
        /// the recovery order to EvaluateDragonetteCareMission once an instance exists.
        /// </summary>
        public static void NotifyDragonetteReturned(int recoveryOrder)
        {
            if (instance == null) return;
            EvaluateDragonetteCareMission(recoveryOrder);
        }

        public static void NotifyDragonetteCareProgress(int recoveryOrder)
        {
            if (instance != null) EvaluateDragonetteCareMission(recoveryOrder);
        }

        public static void NotifyFriendGrowthProgress(int recoveryOrder)
        {
            // Only recovery orders 1 and 2 feed the friend growth story; other orders are ignored.
            if (instance != null && recoveryOrder >= 1 && recoveryOrder <= 2) EvaluateRosieGlimmerStory();
        }

        public static void NotifyGaleGrowthProgress()
        {
            // Completes the growth-feast mission only when Gale is young and the mission is
            // accepted but unfinished.
            if (instance == null || !DradeRaSave.IsGaleYoung || !IsAccepted(GaleFeastId) || IsComplete(GaleFeastId))
            {
                return;
            }
            instance.CompleteMission(GaleFeastId);
        }

        public static void NotifyMidnightNestProgress()
        {
            if (instance != null && DradeRaSave.IsGaleNestDelivered && IsAccepted(MidnightNestId) && !IsComplete(MidnightNestId))
                instance.CompleteMission(MidnightNestId);
        }

        public static void NotifyGaleFishingProgress() { if (instance != null) EvaluateFishingLesson(); }

        /// <summary>
        /// Lighting the hearth skips the rest of the first-mission wait. StopAllCoroutines ends
        /// Start's waiting loop, and any pending OfferAfterView, before the offer time is moved to
        /// now, so the offer is made here and not again by the loop.
        /// </summary>
        public static void NotifyColdHearthLit()
        {
            if (instance == null || !instance.presentationReady || !IsFreshFirstMissionPending()) return;
            instance.StopAllCoroutines();
            instance.firstMissionOfferAvailableAt = Time.unscaledTime;
            instance.OfferPendingMission();
        }

        /// <summary>
        /// One activity can matter to several missions, so every activity-driven evaluator runs,
        /// and each checks its own mission's accepted and complete flags first. Activities 0 and 1
        /// map to recovery orders 1 and 2, and activities 2 and 3 to orders 3 and 4, to reach the
        /// matching branch of EvaluateDragonetteCareMission.
        /// </summary>
        public static void NotifyCanonicalActivityProgress(int activityId)
        {
            if (instance == null) return;
            EvaluateFishingLesson();
            EvaluateRosieGlimmerStory();
            EvaluateRosieGlimmerFirstMorning();
            EvaluateRosieGlimmerFirstPath();
            EvaluateRosieGlimmerStormNight();
            EvaluateEmptyNestsStory();
            EvaluateHearthStory();
            if (activityId == 0 || activityId == 1) EvaluateDragonetteCareMission(activityId == 0 ? 1 : 2);
            if (activityId == 2 || activityId == 3) EvaluateDragonetteCareMission(activityId == 2 ? 3 : 4);
        }

        public static void NotifyHearthProgress() => EvaluateHearthStory();

        /// <summary>
        /// Picks the branch by recovery order: 1 and 2 need that pair welcomed plus activities 0
        /// and 1, 3 and 4 need the second pair welcomed plus activities 2 and 3, and 5 and 6 defer
        /// to the empty-nests check. Acceptance is not tested here; CompleteMission refuses an
        /// unaccepted mission and logs it. Callers check instance before calling.
        /// </summary>
        private static void EvaluateDragonetteCareMission(int recoveryOrder)
        {
            if (recoveryOrder >= 1 && recoveryOrder <= 2 && AreRecoveryOrdersWelcomed(1, 2) &&
                DradeRaSave.HasCanonicalActivity(0) && DradeRaSave.HasCanonicalActivity(1))
                instance.CompleteMission(HatchlingFriendsId);
            else if (recoveryOrder >= 3 && recoveryOrder <= 4 && AreRecoveryOrdersWelcomed(3, 4) &&
                     DradeRaSave.HasCanonicalActivity(2) && DradeRaSave.HasCanonicalActivity(3))
                instance.CompleteMission(YoungFriendsId);
            else if (recoveryOrder >= 5 && recoveryOrder <= 6) EvaluateEmptyNestsStory();
        }

        /// <summary>
        /// The thresholds of 3 lesson catches and 5 served meals match the completion validator and
        /// the HUD counts.
        /// </summary>
        private static void EvaluateFishingLesson()
        {
            if (instance != null && IsAccepted(FishingFriendsId) && !IsComplete(FishingFriendsId) &&
                DradeRaSave.GaleFishingLessonCatchCount >= 3 && DradeRaSave.GaleFishingMealServedCount >= 5)
                instance.CompleteMission(FishingFriendsId);
        }

        /// <summary>
        /// Only while the growth mission is accepted and unfinished, finishing activities 4, 5 and
        /// 6 marks recovery order 1 a hatchling, and 7, 8 and 9 marks order 2; the mission
        /// completes once both are marked. The marking does not depend on instance, only the
        /// completion does.
        /// </summary>
        private static void EvaluateRosieGlimmerStory()
        {
            if (!IsAccepted(RosieGlimmerGrowthId) || IsComplete(RosieGlimmerGrowthId)) return;
            if (HasAllActivities(4, 5, 6)) DradeRaSave.MarkFriendHatchling(1);
            if (HasAllActivities(7, 8, 9)) DradeRaSave.MarkFriendHatchling(2);
            if (instance != null && AreFriendsHatchlings(1, 2)) instance.CompleteMission(RosieGlimmerGrowthId);
        }

        private static void EvaluateRosieGlimmerFirstMorning()
        {
            if (instance != null && IsAccepted(RosieGlimmerFirstMorningId) && !IsComplete(RosieGlimmerFirstMorningId) && IsRosieGlimmerFirstMorningComplete())
                instance.CompleteMission(RosieGlimmerFirstMorningId);
        }

        /// <summary>
        /// First Morning is done once activities 20 and 21 are both recorded; the input-bleed
        /// repair clears exactly these two.
        /// </summary>
        private static bool IsRosieGlimmerFirstMorningComplete() => HasAllActivities(20, 21);

        private static void EvaluateRosieGlimmerFirstPath()
        {
            if (instance != null && IsAccepted(RosieGlimmerFirstPathId) && !IsComplete(RosieGlimmerFirstPathId) && IsRosieGlimmerFirstPathComplete())
                instance.CompleteMission(RosieGlimmerFirstPathId);
        }

        private static bool IsRosieGlimmerFirstPathComplete() => HasAllActivities(22, 23, 24);

        private static void EvaluateRosieGlimmerStormNight()
        {
            if (instance != null && IsAccepted(RosieGlimmerStormNightId) && !IsComplete(RosieGlimmerStormNightId) && IsRosieGlimmerStormNightComplete())
                instance.CompleteMission(RosieGlimmerStormNightId);
        }

        /// <summary>
        /// Activity 16 belongs to this set; ResolveActivityMissionId sends it to this mission
        /// whatever mission id an activity object carries.
        /// </summary>
        private static bool IsRosieGlimmerStormNightComplete() => HasAllActivities(25, 26, 16);

        private static void EvaluateEmptyNestsStory()
        {
            if (instance != null && IsAccepted(EmptyNestsId) && !IsComplete(EmptyNestsId) && IsEmptyNestsStoryComplete())
                instance.CompleteMission(EmptyNestsId);
        }

        /// <summary>
        /// Recovery orders 5 and 6 must both be resident in the loaded scene and activities 11
        /// through 15 all recorded.
        /// </summary>
        private static bool IsEmptyNestsStoryComplete() =>
            AreRecoveryOrdersResident(5, 6) && HasAllActivities(11, 12, 13, 14, 15);

        private static void EvaluateHearthStory()
        {
            if (instance == null) return;
            if (IsAccepted(FallenTimberId) && !IsComplete(FallenTimberId) &&
                DradeRaSave.HasCanonicalActivity(17)) instance.CompleteMission(FallenTimberId);
            else if (IsAccepted(RoundReadyId) && !IsComplete(RoundReadyId) &&
                     DradeRaSave.HasCanonicalActivity(18)) instance.CompleteMission(RoundReadyId);
            else if (IsAccepted(HearthWeShareId) && !IsComplete(HearthWeShareId) &&
                     DradeRaSave.HasCanonicalActivity(19)) instance.CompleteMission(HearthWeShareId);
        }

        /// <summary>
        /// True only when every listed activity is recorded in DradeRaSave.
        /// </summary>
        private static bool HasAllActivities(params int[] activityIds) =>
            activityIds.All(DradeRaSave.HasCanonicalActivity);

        /// <summary>
        /// Scans active DragonetteRecoveryController objects, so a dragonette whose controller is
        /// inactive or not loaded counts as absent even if its saved resident flag is set. Each
        /// order needs a live controller that is also persistently resident.
        /// </summary>
        private static bool AreRecoveryOrdersResident(int firstOrder, int secondOrder)
        {
            var dragonettes = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude);
            return dragonettes.Any(item => item.RecoveryOrder == firstOrder && IsPersistentlyResident(item)) &&
                   dragonettes.Any(item => item.RecoveryOrder == secondOrder && IsPersistentlyResident(item));
        }

        // A residence act can be observed before its first meal is resolved. Keep arrival greetings
        // but unlock companion-growth objectives from the player's actual post-arrival bond only.
        private static bool AreRecoveryOrdersWelcomed(int firstOrder, int secondOrder) =>
            AreRecoveryOrdersResident(firstOrder, secondOrder) &&
            DradeRaSave.HasCompletedArrivalFeeds(firstOrder) &&
            DradeRaSave.HasCompletedArrivalFeeds(secondOrder);

        /// <summary>
        /// Reads the saved hatchling flags that EvaluateRosieGlimmerStory and the save migration
        /// set.
        /// </summary>
        private static bool AreFriendsHatchlings(int firstOrder, int secondOrder) =>
            DradeRaSave.IsFriendHatchling(firstOrder) && DradeRaSave.IsFriendHatchling(secondOrder);

        /// <summary>
        /// Activity 16 is always credited to the storm-night mission; any other activity keeps the
        /// mission id it was serialised with.
        /// </summary>
        public static string ResolveActivityMissionId(int activityId, string serializedMissionId)
        {
            if (activityId != 16) return serializedMissionId;
            return RosieGlimmerStormNightId;
        }

        /// <summary>
        /// Residence is the saved flag under the dragonette's niche index, not its position; a
        /// dragonette without an assignment never counts.
        /// </summary>
        private static bool IsPersistentlyResident(DragonetteRecoveryController dragonette) =>
            dragonette != null && dragonette.Assignment != null &&
            SyncedPlayerPrefs.GetInt(DradeRaSave.DragonetteResidentKeyPrefix + dragonette.Assignment.NicheIndex, 0) == 1;

        private void OnDestroy()
        {
            // Time.timeScale and the cursor are global, so a controller destroyed with a panel
            // open hands them back first; without this the game would stay paused.
            if (mode != MissionPanelMode.Hidden) RestoreGameplay();
            // Only the live instance clears the static field, so a duplicate destroyed in Awake
            // leaves it pointing at the survivor.
            if (instance == this) instance = null;
            // The textures were created with HideAndDontSave and are not released with the scene,
            // so they are destroyed explicitly.
            foreach (var texture in new[] { glass, button, dim, fallbackFish, fallbackNest, fallbackWing })
                if (texture != null) Destroy(texture);
        }

        /// <summary>
        /// Runs every frame. With no panel open it recovers a stray pause, completes a tracked
        /// mission whose objectives are already met, and opens the journal on M. With a panel open
        /// it records the input frame, scrolls on Page Up and Page Down, and routes Return, L,
        /// Escape and V by panel mode.
        /// </summary>
        private void Update()
        {
            if (mode == MissionPanelMode.Hidden)
            {
                // Recover only a hidden, orphaned pause; a visible pause owns its normal Continue path.
                if (Time.timeScale <= 0f && !DradeRaplayHud.IsGameplayPaused)
                {
                    // A zero time scale while the HUD reports no pause means nothing visible owns
                    // the pause, so normal speed is restored.
                    Time.timeScale = 1f;
                    if (!repairedHiddenPause)
                    {
                        repairedHiddenPause = true;
                        Debug.LogWarning("MISSION_TIMELINE Recovered gameplay from a hidden stale pause.", this);
                    }
                }
                // When the check completes a mission, its panel is now open, so the frame ends
                // before the M key can act.
                if (presentationReady && ReconcileSatisfiedActiveMission()) return;
                if (presentationReady && !DradeRaplayHud.IsPointerOverlayOpen &&
                    Input.GetKeyDown(KeyCode.M)) OpenMissionJournal();
                return;
            }
            // Panel-only keys; pause input stays blocked while the modal is open.
            lastModalInputFrame = Time.frameCount;
            // Page Down adds 120 units with no upper bound here; DrawBriefing clamps the value to
            // the content height on its next pass.
            if (mode == MissionPanelMode.Briefing)
            {
                if (Input.GetKeyDown(KeyCode.PageDown))
                    briefingScroll.y += 120f;
                else if (Input.GetKeyDown(KeyCode.PageUp))
                    briefingScroll.y = Mathf.Max(0f, briefingScroll.y - 120f);
            }
            // The journal treats M, Return and Escape as close keys and returns, so none of the
            // briefing or completion keys below apply to it.
            if (mode == MissionPanelMode.Journal)
            {
                if (Input.GetKeyDown(KeyCode.PageDown))
                    journalDetailsScroll.y += 120f;
                else if (Input.GetKeyDown(KeyCode.PageUp))
                    journalDetailsScroll.y = Mathf.Max(0f, journalDetailsScroll.y - 120f);
                if (Input.GetKeyDown(KeyCode.M) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape)) Hide();
                return;
            }
            // Return accepts in a briefing and continues in a completion panel; L or Escape defer
            // only a briefing, and V views the friend only on a completion panel.
            if (Input.GetKeyDown(KeyCode.Return)) PrimaryAction();
            else if (mode == MissionPanelMode.Briefing && (Input.GetKeyDown(KeyCode.L) || Input.GetKeyDown(KeyCode.Escape))) DeferMission();
            else if (mode == MissionPanelMode.Complete && Input.GetKeyDown(KeyCode.V)) ViewCharacter();
        }

        /// <summary>
        /// Catches a completion event that never arrived: a tracked, accepted, unfinished mission
        /// whose validator now passes is completed through CompleteMission, which applies its
        /// remaining gates too. It runs on every hidden frame once presentation is ready.
        /// </summary>
        private bool ReconcileSatisfiedActiveMission()
        {
            var active = GetActiveMission();
            if (active == null || IsComplete(active.MissionId) || !IsAccepted(active.MissionId) ||
                !AreCompletionObjectivesSatisfied(active.MissionId, out _)) return false;
            Debug.LogWarning($"MISSION_TIMELINE Reconciled satisfied active mission '{active.MissionId}' after its completion event was missed.", this);
            return CompleteMission(active.MissionId);
        }

        /// <summary>
        /// Ignores null assets and blank ids.
        /// </summary>
        public void Register(MissionDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.MissionId)) return;
            missions[definition.MissionId] = definition;
        }

        /// <summary>
        /// Returns false when no controller exists, and otherwise whatever CompleteMission decides.
        /// </summary>
        public static bool NotifyMissionCompleted(string missionId) => instance != null && instance.CompleteMission(missionId);

        /// <summary>
        /// Gates in order: a loaded definition, not already complete (a silent false, so repeated
        /// notifications are harmless), accepted, present in MissionOrder, unlocked for branch
        /// missions, previous entry complete for linear ones, and objectives satisfied. Only then
        /// is the complete flag saved, milestones applied and the completion panel shown, which
        /// pauses the game.
        /// </summary>
        public bool CompleteMission(string missionId)
        {
            if (!missions.TryGetValue(missionId, out var definition))
            {
                Debug.LogWarning($"MISSION_TIMELINE Unknown mission '{missionId}'. Add a MissionDefinition under Resources/Missions.", this);
                return false;
            }
            if (IsComplete(missionId)) return false;
            if (!IsAccepted(missionId))
            {
                Debug.LogWarning($"MISSION_TIMELINE Rejected completion for unaccepted mission '{missionId}'.", this);
                return false;
            }
            var index = System.Array.IndexOf(MissionOrder, missionId);
            if (index < 0)
            {
                Debug.LogWarning($"MISSION_TIMELINE Mission '{missionId}' is not present in the canonical campaign order.", this);
                return false;
            }
            // Branch, birthday and island missions must currently be unlocked, with one exception:
            // the island cat mission may complete once CabinCat's saved stage is 2 or more even
            // when its unlock condition no longer holds.
            if (((IsIndependentBranch(missionId) || HavenBirthdayMissions.Contains(missionId) || HavenIslandMissions.Contains(missionId)) && !IsMissionUnlocked(missionId)) &&
                !(missionId == "gale-island-cat" && CabinCat.SavedStage >= 2))
                return false;
            // Linear missions need the MissionOrder entry just before them complete, and index 0
            // is exempt. For example gale-care, third in the order, is refused until midnight-nest
            // is complete.
            if (!IsIndependentBranch(missionId) && !HavenBirthdayMissions.Contains(missionId) && !HavenIslandMissions.Contains(missionId) && index > 0 && !IsComplete(MissionOrder[index - 1]))
            {
                Debug.LogWarning($"MISSION_TIMELINE Rejected out-of-order completion for '{missionId}'; previous mission '{MissionOrder[index - 1]}' is incomplete.", this);
                return false;
            }
            if (!AreCompletionObjectivesSatisfied(missionId, out var objectiveGap))
            {
                Debug.LogWarning($"MISSION_TIMELINE Rejected premature completion for '{missionId}': {objectiveGap}.", this);
                return false;
            }
            // The complete flag and the milestone effects are written before Save is called.
            SyncedPlayerPrefs.SetInt(CompleteKey(missionId), 1);
            ApplyMissionCompletionMilestones(missionId);
            SyncedPlayerPrefs.Save();
            // Show captures the current time scale and pauses; the completion panel's Continue
            // later hides it and offers the next mission.
            Show(definition, MissionPanelMode.Complete);
            Debug.Log($"MISSION_TIMELINE complete='{missionId}' next='{definition.NextMissionId}'.", this);
            return true;
        }

        /// <summary>
        /// Effects that belong to a completion itself: First Flight makes Gale juvenile, and the
        /// two fern keeper missions mark recovery order 6 a hatchling and then try to advance it to
        /// Young.
        /// </summary>
        private static void ApplyMissionCompletionMilestones(string missionId)
        {
            if (missionId == FirstFlightId) DradeRaSave.MarkGaleJuvenile();
            if (missionId == "fern-safe-to-grow") DradeRaSave.MarkFriendHatchling(6);
            if (missionId == "fern-learning-to-care")
                DradeRaSave.TryAdvanceDragonetteDevelopmentStage(6, DragonetteDevelopmentStage.Young);
        }

        /// <summary>
        /// Per-mission validator. Expedition, island and birthday missions are delegated to their
        /// own groups before the switch; the rest test save flags, activity records or live scene
        /// state. An id with no case fails with a reason that CompleteMission logs, so it cannot
        /// complete.
        /// </summary>
        private static bool AreCompletionObjectivesSatisfied(string missionId, out string reason)
        {
            reason = "required objective state is missing";
            if (IslandExpeditionMissions.Contains(missionId)) return IslandExpeditionMissions.Satisfied(missionId);
            if (HavenIslandMissions.Contains(missionId)) return HavenIslandMissions.Satisfied(missionId, HavenOccasionController.Active?.State);
            if (HavenBirthdayMissions.Contains(missionId))
                return HavenBirthdayMissions.Satisfied(missionId, HavenOccasionController.Active?.State);
            switch (missionId)
            {
                case "haven-little-spook": return HavenHalloweenMission.ObjectivesComplete;
                case FindGaleId: return IsDragonetteResident(0);
                case MidnightNestId: return DradeRaSave.IsGaleNestDelivered;
                case GaleCareId: return DradeRaSave.IsGaleHatchling;
                case HatchlingFriendsId: return AreRecoveryOrdersWelcomed(1, 2) && HasAllActivities(0, 1);
                case RosieGlimmerFirstMorningId: return IsRosieGlimmerFirstMorningComplete();
                case RosieGlimmerGrowthId: return AreFriendsHatchlings(1, 2);
                case RosieGlimmerFirstPathId: return IsRosieGlimmerFirstPathComplete();
                case RosieGlimmerStormNightId: return IsRosieGlimmerStormNightComplete();
                case GaleFeastId: return DradeRaSave.IsGaleYoung;
                case YoungFriendsId: return AreRecoveryOrdersWelcomed(3, 4) && HasAllActivities(2, 3);
                // First Flight needs 5 saved course steps, the same 5 that the journal checklist
                // counts toward.
                case FirstFlightId: return GaleFirstFlightCourse.GetSavedProgress() >= 5;
                case FishingFriendsId: return DradeRaSave.GaleFishingLessonCatchCount >= 3 &&
                                              DradeRaSave.GaleFishingMealServedCount >= 5;
                case EmptyNestsId: return IsEmptyNestsStoryComplete();
                case FallenTimberId: return DradeRaSave.HasCanonicalActivity(17);
                case RoundReadyId: return DradeRaSave.HasCanonicalActivity(18);
                case HearthWeShareId: return DradeRaSave.HasCanonicalActivity(19);
                case GroundWoodPileId: return DradeRaSave.GroundWoodMissionProgress >= 4;
                case BuildWoodRackId: return DradeRaSave.IsHavenWoodRackBuilt;
                // Filling the rack needs both 8 steps of mission progress and 8 wood in stock.
                case FillWoodRackId: return DradeRaSave.FillWoodMissionProgress >= 8 && DradeRaSave.HavenWoodStock >= 8;
                case "fern-safe-to-grow": return FernKeeperArc.CanCompleteHatchling;
                case "fern-learning-to-care": return FernKeeperArc.CanCompleteYoung;
                case "fern-moonlight-recovery": return CabinCat.MoonlightIsHome;
                case "haven-first-night-away": return MoonlightCommunalCampProject.HasSavedCompletion && HavenCampVisitController.HasFirstVisit;
                case "moonlight-communal-camp": return IsComplete("fern-moonlight-recovery") && MoonlightCommunalCampProject.HasSavedCompletion;
                case "gale-island-cat": return CabinCat.IsHome;
                case TeachWoodHarvestId: return DradeRaSave.HasFreshWoodCollectionWithViolet && DradeRaSave.IsWoodHarvestTaught;
                default:
                    reason = "no completion validator is registered";
                    return false;
            }
        }

        /// <summary>
        /// Shows a briefing only for a loaded, unlocked mission that is neither accepted nor
        /// complete; accepting happens later through TrackMission.
        /// </summary>
        public bool OfferMission(string missionId)
        {
            if (!missions.TryGetValue(missionId, out var definition) || !IsMissionUnlocked(missionId) || IsAccepted(missionId) || IsComplete(missionId)) return false;
            Show(definition, MissionPanelMode.Briefing);
            return true;
        }

        /// <summary>
        /// Blank ids read as neither complete nor accepted, and a flag counts only when its stored
        /// value is exactly 1.
        /// </summary>
        public static bool IsComplete(string missionId) => !string.IsNullOrWhiteSpace(missionId) && SyncedPlayerPrefs.GetInt(CompleteKey(missionId), 0) == 1;
        public static bool IsTracked(string missionId) => instance != null && instance.GetActiveMission()?.MissionId == missionId;
        public static bool IsAccepted(string missionId) => !string.IsNullOrWhiteSpace(missionId) && SyncedPlayerPrefs.GetInt(AcceptedKey(missionId), 0) == 1;
        /// <summary>
        /// Raw stored id; it can still name a mission that has since completed, whereas
        /// GetActiveMission filters that case out.
        /// </summary>
        public static string ActiveMissionId => SyncedPlayerPrefs.GetString(ActiveMissionKey, string.Empty);

        /// <summary>
        /// Returns true whenever a ready controller has a tracked mission. Storm night with the
        /// table placed but the meal window closed gets the wait-for-dusk text; every other case
        /// gets the generic follow text.
        /// </summary>
        public static bool TryGetPausedCompassGuidance(out string guidance)
        {
            guidance = string.Empty;
            if (instance == null || !instance.presentationReady) return false;
            var active = instance.GetActiveMission();
            if (active == null) return false;
            guidance = active.MissionId == RosieGlimmerStormNightId &&
                       DradeRaSave.IsRosieGlimmerStormMealTablePlaced &&
                       !RosieGlimmerHatchlingArc.IsStormMealWindowOpen ? "RETURN AT DUSK · WAYPOINT RESUMES THEN" : "FOLLOW THE ACTIVE MISSION";
            return true;
        }

        /// <summary>
        /// Picks one compass target. The Halloween evening takes priority, even before the ready
        /// check; then missions handled by their own systems delegate to them; then missions with
        /// activity ids collect candidates and the nearest wins. Distances are measured from the
        /// player, or from the world origin when no player exists.
        /// </summary>
        public static bool TryGetCompassTarget(out Transform target, out string label)
        {
            target = null; label = string.Empty;
            if (HalloweenEvening.TryGetCompassTarget(out target, out label)) return true;
            if (instance == null || !instance.presentationReady) return false;
            var active = instance.GetActiveMission();
            var player = GameObject.FindGameObjectWithTag("Player");
            var origin = player == null ? Vector3.zero : player.transform.position;
            if (active != null && IslandExpeditionMissions.Contains(active.MissionId))
                return IslandExpeditionMissions.TryGetCompassTarget(active.MissionId, out target, out label);
            if (active != null && HavenIslandMissions.Contains(active.MissionId))
                return HavenIslandMissions.TryGetCompassTarget(active.MissionId, out target, out label);
            if (active != null && HavenBirthdayMissions.Contains(active.MissionId))
                return HavenBirthdayMissions.TryGetCompassTarget(active.MissionId, out target, out label);
            if (active != null && active.MissionId == "haven-first-night-away")
                return HavenCampVisitController.TryGetCompassTarget(out target, out label);
            if (active != null && active.MissionId == "moonlight-communal-camp")
                return MoonlightCommunalCampProject.TryGetCompassTarget(out target, out label);
            if (active != null && (active.MissionId == "gale-island-cat" || active.MissionId == "fern-moonlight-recovery"))
                return CabinCat.TryGetCompassTarget(active.MissionId, out target, out label);
            if (active != null && (active.MissionId == "fern-safe-to-grow" || active.MissionId == "fern-learning-to-care"))
                return FernKeeperArc.TryGetCompassTarget(active.MissionId, out target, out label);
            if (active != null && active.MissionId == "haven-little-spook")
                return HavenHalloweenMission.TryGetCompassTarget(out target, out label);
            if (active != null && active.MissionId == MidnightNestId)
                return GaleNestMaterialPickup.TryGetCompassTarget(origin, out target, out label) ||
                       GaleNestVisual.TryGetCompassTarget(out target, out label);
            if (active != null && active.MissionId == FindGaleId)
                return TryGetFriendDestination(0, out target, out label);
            if (active != null && (active.MissionId == GaleCareId || active.MissionId == GaleFeastId))
                return TryGetMealPreparationTarget(origin, 0, out target, out label);
            if (active != null && active.MissionId == FirstFlightId)
                return GaleFirstFlightCourse.TryGetCompassTarget(out target, out label);
            // For the two friend-welcome missions the first of the pair that is not yet resident
            // becomes the target; when both are resident, the code falls through to the activity
            // candidates.
            if (active != null && (active.MissionId == HatchlingFriendsId || active.MissionId == YoungFriendsId))
            {
                var firstOrder = active.MissionId == HatchlingFriendsId ? 1 : 3;
                for (var order = firstOrder; order <= firstOrder + 1; order++)
                    if (!IsDragonetteResident(order) && TryGetFriendDestination(order, out target, out label)) return true;
            }
            var activityIds = active == null ? System.Array.Empty<int>() : CompassActivityIds(active.MissionId);
            // activityIds is empty whenever active is null, so from here on active is known to be
            // non-null.
            if (activityIds.Length == 0) return false;
            // Before 3 lesson catches the compass guides the lesson; once activity 10 is recorded
            // it points at the meal service.
            if (active.MissionId == FishingFriendsId &&
                DradeRaSave.GaleFishingLessonCatchCount < 3)
                return TryGetFishingLessonTarget(origin, out target, out label);
            if (active.MissionId == FishingFriendsId && DradeRaSave.HasCanonicalActivity(10))
                return HavenHouseholdMealService.TryGetFishingCompassTarget(out target, out label);
            var candidates = new List<(Transform target, string label)>();
            if (active.MissionId == EmptyNestsId) AddEmptyNestsRecoveryTargets(candidates);
            // Inactive objects are included, then filtered to unfinished, available objects for
            // this mission's activities that opt into the compass and have an objective transform.
            candidates.AddRange(FindObjectsByType<CanonicalMissionActivity>(FindObjectsInactive.Include)
                .Where(item => item != null && activityIds.Contains(item.ActivityId) && !item.IsComplete && item.IsMissionAvailable && item.OffersCompassTarget && item.ObjectiveTarget != null)
                .Select(item => (item.ObjectiveTarget, item.DisplayName)));
            candidates.AddRange(FindObjectsByType<DragonFireTarget>(FindObjectsInactive.Include)
                .Where(item => item != null && activityIds.Contains(item.ActivityId) && !item.IsLit && item.IsMissionAvailable && item.ObjectiveTarget != null)
                .Select(item => (item.ObjectiveTarget, item.DisplayName)));
            if (RosieGlimmerHatchlingArc.TryGetCompassTarget(activityIds, origin, out var arcTarget, out var arcLabel))
                candidates.Add((arcTarget, arcLabel));
            // No candidates left: a friend-welcome mission points at meal preparation for the
            // first friend of its pair with no arrival feed yet.
            if (candidates.Count == 0)
            {
                if (active.MissionId == HatchlingFriendsId || active.MissionId == YoungFriendsId)
                {
                    var firstOrder = active.MissionId == HatchlingFriendsId ? 1 : 3;
                    for (var order = firstOrder; order <= firstOrder + 1; order++)
                        if (DradeRaSave.GetArrivalFeedCount(order) < 1) return TryGetMealPreparationTarget(origin, order, out target, out label);
                }
                return false;
            }
            // Nearest by squared distance, which orders the same as real distance: targets 3 and 5
            // units away compare as 9 and 25, so the first wins.
            var selected = candidates.OrderBy(item => (item.target.position - origin).sqrMagnitude).First();
            target = selected.target; label = selected.label.ToUpperInvariant(); return true;
        }

        /// <summary>
        /// A friend already following is steered toward its domicile's arrival point when one
        /// exists; otherwise the compass points at the friend. The label uses the GameObject name
        /// when there is no identity.
        /// </summary>
        private static bool TryGetFriendDestination(int order, out Transform target, out string label)
        {
            var friend = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .FirstOrDefault(item => item.RecoveryOrder == order);
            target = null; label = string.Empty;
            if (friend == null) return false;
            var displayName = friend.Identity == null ? friend.name : friend.Identity.DisplayName;
            target = friend.IsFollowingPlayer && friend.Assignment?.Domicile?.ArrivalPoint != null
                ? friend.Assignment.Domicile.ArrivalPoint
                : friend.transform;
            label = BuildRecoveryCompassLabel(displayName, friend.IsFollowingPlayer); return true;
        }

        /// <summary>
        /// Chooses the next meal step from inventory: cooked fish points at the friend to feed, raw
        /// fish at the cooking fire, and neither at the nearest available catchable fish. Returns
        /// false when the chosen target cannot be found.
        /// </summary>
        private static bool TryGetMealPreparationTarget(Vector3 origin, int order, out Transform target, out string label)
        {
            target = null; label = string.Empty;
            if (DradeRaSave.CookedFishInventory > 0)
            {
                var friend = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                    .FirstOrDefault(item => item.RecoveryOrder == order);
                if (friend == null) return false;
                target = friend.transform; label = "FEED " + (friend.Identity == null ? friend.name : friend.Identity.DisplayName).ToUpperInvariant();
            }
            else if (DradeRaSave.FishInventory > 0)
            {
                var fire = FindFirstObjectByType<DragonetteCookingFire>(); target = fire == null ? null : fire.transform; label = "COOK A FISH AT THE HEARTH";
            }
            else
            {
                var nearest = FindObjectsByType<RespawningCatchableFish>(FindObjectsInactive.Exclude)
                    .Where(item => item.IsAvailable).OrderBy(item => (item.transform.position - origin).sqrMagnitude).FirstOrDefault();
                target = nearest == null ? null : nearest.transform; label = "SWIM IN THE SHALLOWS · CATCH A FISH";
            }
            return target != null;
        }

        /// <summary>
        /// Lesson guidance in order: invite Gale when Gale is not following, then the nearest
        /// available fish, then Gale while fish respawn. It fails only when Gale is missing and no
        /// fish is available.
        /// </summary>
        private static bool TryGetFishingLessonTarget(Vector3 origin, out Transform target, out string label)
        {
            target = null;
            label = string.Empty;
            var gale = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .FirstOrDefault(item => item.RecoveryOrder == 0);
            if (gale != null && !gale.IsFollowingPlayer)
            {
                target = gale.transform;
                label = "INVITE GALE TO GO FISHING";
                return true;
            }

            var nearestFish = FindObjectsByType<RespawningCatchableFish>(FindObjectsInactive.Exclude)
                .Where(item => item.IsAvailable)
                .OrderBy(item => (item.transform.position - origin).sqrMagnitude)
                .FirstOrDefault();
            if (nearestFish != null)
            {
                target = nearestFish.transform;
                label = "SWIM BESIDE GALE · CATCH FISH TOGETHER";
                return true;
            }
            if (gale == null) return false;
            target = gale.transform;
            label = "STAY WITH GALE · FISH WILL RETURN";
            return true;
        }

        /// <summary>
        /// Adds a target for each of recovery orders 5 and 6 not yet resident, inactive objects
        /// included; one following the player points at its domicile arrival point when that
        /// exists. Missing names fall back by order.
        /// </summary>
        private static void AddEmptyNestsRecoveryTargets(List<(Transform target, string label)> candidates)
        {
            foreach (var target in FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Include)
                         .Where(item => item != null && (item.RecoveryOrder == 5 || item.RecoveryOrder == 6) && !IsPersistentlyResident(item)))
            {
                var displayName = target.Identity == null || string.IsNullOrWhiteSpace(target.Identity.DisplayName)
                    ? (target.RecoveryOrder == 5 ? "Violet" : "Fern") : target.Identity.DisplayName;
                if (target.IsFollowingPlayer && target.Assignment?.Domicile?.ArrivalPoint != null)
                    candidates.Add((target.Assignment.Domicile.ArrivalPoint, BuildRecoveryCompassLabel(displayName, true)));
                else
                    candidates.Add((target.transform, BuildRecoveryCompassLabel(displayName, false)));
            }
        }

        /// <summary>
        /// Blank names become DRAGONETTE; the text switches from finding to returning once the
        /// dragonette follows the player.
        /// </summary>
        public static string BuildRecoveryCompassLabel(string displayName, bool followingPlayer)
        {
            var name = string.IsNullOrWhiteSpace(displayName) ? "DRAGONETTE" : displayName.Trim().ToUpperInvariant();
            return followingPlayer ? $"RETURN {name} TO THE HAVEN" : $"FIND {name} AND BRING HIM HOME";
        }

        /// <summary>
        /// Activities whose incomplete objects the compass may point at for each mission; any other
        /// mission gets an empty array, which ends TryGetCompassTarget with no target unless an
        /// earlier branch already answered.
        /// </summary>
        private static int[] CompassActivityIds(string missionId) => missionId switch
        {
            HatchlingFriendsId => new[] { 0, 1 },
            RosieGlimmerFirstMorningId => new[] { 20, 21 },
            RosieGlimmerGrowthId => new[] { 4, 5, 6, 7, 8, 9 },
            RosieGlimmerFirstPathId => new[] { 22, 23, 24 },
            RosieGlimmerStormNightId => new[] { 25, 26, 16 },
            YoungFriendsId => new[] { 2, 3 },
            FishingFriendsId => new[] { 10 },
            EmptyNestsId => new[] { 11, 12, 13, 14, 15 },
            _ => System.Array.Empty<int>(),
        };

        /// <summary>
        /// True when some mission in MissionOrder lists the activity: 16 is covered through storm
        /// night, while 17 is listed for no mission.
        /// </summary>
        public static bool HasCompassCoverageForActivity(int activityId) =>
            MissionOrder.SelectMany(CompassActivityIds).Contains(activityId);

        /// <summary>
        /// Fills the HUD mission line. It returns false only when no ready controller exists;
        /// otherwise a tracked mission gives its short title and a mission-specific detail, then
        /// the next available mission gives Ready to begin, and with neither the all-complete text
        /// is used.
        /// </summary>
        public static bool TryGetMissionHudSummary(out string title, out string detail)
        {
            title = "Missions"; detail = "Open journey journal";
            if (instance == null || !instance.presentationReady) return false;
            var active = instance.GetActiveMission();
            if (active != null)
            {
                title = active.ShortTitle;
                if (active.MissionId == FirstFlightId && GaleFirstFlightCourse.TryGetStatus(out var status)) detail = status;
                else if (active.MissionId == FishingFriendsId)
                {
                    if (DradeRaSave.GaleFishingLessonCatchCount < 3)
                        detail = string.Format("Fish caught with Gale {0}/{1}",
                            DradeRaSave.GaleFishingLessonCatchCount, 3);
                    else if (HavenHouseholdMealService.TryGetFishingMissionGuidance(out var fishingWait))
                        detail = fishingWait;
                    else
                        detail = string.Format("Shared meal {0}/{1} — return to the hearth",
                            DradeRaSave.GaleFishingMealServedCount, 5);
                }
                else if (active.MissionId == GaleFeastId) detail = BuildGrowingNestGuidance();
                else if (active.MissionId == MidnightNestId) detail = BuildMidnightNestGuidance();
                else if (active.MissionId == HatchlingFriendsId) detail = BuildFamiliarFacesGuidance();
                else if (active.MissionId == RosieGlimmerFirstMorningId) detail = BuildFirstMorningGuidance();
                else if (active.MissionId == RosieGlimmerGrowthId) detail = BuildGrowthGuidance();
                else if (active.MissionId == RosieGlimmerFirstPathId) detail = $"Safe path markers {CountActivities(22, 23, 24)}/3";
                else if (active.MissionId == RosieGlimmerStormNightId) detail = BuildStormNightGuidance();
                else if (active.MissionId == FallenTimberId || active.MissionId == RoundReadyId || active.MissionId == HearthWeShareId)
                {
                    // Hearth missions are stages 1 to 3; stage 3 needs 5 deliveries and the others
                    // 3. The detail chain runs lessons, carrying, deliveries, then the lighting
                    // step, so stage 3 with 2 warmth lessons shows the 2/3 lesson line whatever
                    // else is done. A non-negative carried-item value selects the carry text.
                    var hearthStage = active.MissionId == FallenTimberId ? 1 : active.MissionId == RoundReadyId ? 2 : 3;
                    var required = hearthStage == 3 ? 5 : 3;
                    detail = hearthStage == 3 && DradeRaSave.HearthWarmthLessonCount < 3
                        ? $"Warmth examples studied with Fern {DradeRaSave.HearthWarmthLessonCount}/3"
                        : DradeRaSave.HearthCarriedItem >= 0 ? "Carry the marked material back to the Haven hearth project"
                        : HavenHearthProject.StageDeliveryCount(hearthStage) < required ? $"Mission materials delivered {HavenHearthProject.StageDeliveryCount(hearthStage)}/{required}"
                        : hearthStage == 2 ? "Strike each of Violet's three marked bands with a fireball"
                        : hearthStage == 3 && DradeRaSave.HasHearthObservation(7)
                        ? "Return to the anchor and serve the family feast"
                        : "Strike the marked prepared bowl with a careful fireball";
                }
                else detail = active.Objective;
                return true;
            }
            if (instance.GetNextAvailableMission() is { } availableMission)
            {
                title = availableMission.ShortTitle;
                detail = "Ready to begin";
                return true;
            }
            title = "Haven Journey";
            detail = "All current missions complete";
            return true;
        }

        private static string BuildMidnightNestGuidance()
        {
            // The compass label arrives in upper case, so ToTitleCase makes it readable; distance
            // is straight-line metres from the player, or 0 with no player. Five materials are
            // needed, shown as Nest lining 3/5 partway through.
            const int needed = 5;
            var materialCount = DradeRaSave.GaleNestMaterialCount;
            if (TryGetCompassTarget(out var target, out var label))
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                var distance = player == null ? 0f : Vector3.Distance(player.transform.position, target.position);
                if (materialCount < needed)
                    return $"Gather {ToTitleCase(label)} • {distance:F0} m • Nest lining {materialCount}/{needed}";
                return $"Place {label} • {distance:F0} m • Materials ready";
            }
            if (!DradeRaSave.IsGaleNestDelivered)
                return $"Gather leaves, one twig bundle, and dark feathers • {materialCount}/{needed}";
            return "Midnight's Amethyst Nest is placed";
        }

        private static string BuildGrowthGuidance()
        {
            // While a compass target exists the line names it with a distance; otherwise it shows
            // per-friend counts such as Rosie 2/3 • Glimmer 1/3.
            if (TryGetCompassTarget(out var target, out var label))
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                var distance = player == null ? 0f : Vector3.Distance(player.transform.position, target.position);
                return $"Next: {ToTitleCase(label)} • {distance:F0} m";
            }
            return $"Rosie {CountActivities(4, 5, 6)}/3 • " +
                   $"Glimmer {CountActivities(7, 8, 9)}/3";
        }

        private static string BuildStormNightGuidance()
        {
            // Checked in story order: both preparations, then the table, then whether the dusk
            // meal window is open.
            if (!DradeRaSave.HasCanonicalActivity(25) || !DradeRaSave.HasCanonicalActivity(26))
                return "Check Rosie's shelter and Glimmer's lantern path";
            if (!DradeRaSave.IsRosieGlimmerStormMealTablePlaced)
                return "Preparations ready • Follow the compass and place the family table";
            if (RosieGlimmerHatchlingArc.IsStormMealWindowOpen)
                return $"Dusk has fallen • Bring {RosieGlimmerHatchlingArc.GetStormMealRequiredFishCount()} cooked fish — one per resident";
            return $"Family table placed • Return at dusk with {RosieGlimmerHatchlingArc.GetStormMealRequiredFishCount()} cooked fish";
        }

        /// <summary>
        /// Lower-casing first matters because TextInfo.ToTitleCase leaves words that are entirely
        /// upper case unchanged; SWIM IN THE SHALLOWS becomes Swim In The Shallows.
        /// </summary>
        private static string ToTitleCase(string value) =>
            string.IsNullOrWhiteSpace(value) ? string.Empty
                : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());

        private static string BuildGrowingNestGuidance()
        {
            // Once all 5 bundles are gathered but the nest is not delivered, the return
            // instruction replaces the counts.
            if (DradeRaSave.GaleNestMaterialCount >= 5 &&
                !DradeRaSave.IsGaleNestDelivered)
                return "All bundles gathered • Return to the Haven with Gale";
            return $"Cooked meals {DradeRaSave.GaleHatchlingFeedCount}/8 • " +
                   $"Nest bundles {DradeRaSave.GaleNestMaterialCount}/5";
        }

        private static string BuildFamiliarFacesGuidance()
        {
            // Without a player there is no distance to report, so a generic line is shown.
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return "Travel with Gale and look for Rosie and Glimmer";
            var dragonettes = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude);
            return "With Gale • " + FriendGuidance(dragonettes, player.transform, 1, "Rosie", 0, "shelter") +
                   " • " + FriendGuidance(dragonettes, player.transform, 2, "Glimmer", 1, "lantern");
        }

        private static string BuildFirstMorningGuidance()
        {
            if (!DradeRaSave.HasCanonicalActivity(20))
                return "At the Haven: stand beside Rosie and press " + DradeRaControls.ContextActionLabel + " to inspect her bedding";
            if (!DradeRaSave.HasCanonicalActivity(21))
                return "At the Haven: stand beside Glimmer and press " + DradeRaControls.ContextActionLabel + " to listen by her lantern";
            return "Rosie and Glimmer have both been understood";
        }

        private static string FriendGuidance(DragonetteRecoveryController[] targets, Transform player,
            int recoveryOrder, string displayName, int activityId, string activityLabel)
        {
            var friend = targets.FirstOrDefault(item => item != null && item.RecoveryOrder == recoveryOrder);
            // A friend with no controller in the scene gets a generic clue hint, and a resident
            // one simply shows home.
            if (friend == null) return displayName + ": seek nearby clues";
            if (friend.IsResidentAtHaven) return displayName + ": home";
            // Distance is horizontal only: an offset of (3, 10, 4) has its height zeroed and reads
            // as 5m.
            var offset = friend.transform.position - player.position; offset.y = 0f;
            // Once the friend's welcome activity is recorded, the hint changes to approach.
            var action = DradeRaSave.HasCanonicalActivity(activityId) ? "approach" : activityLabel;
            return $"{displayName} {Mathf.RoundToInt(offset.magnitude)}m ({action})";
        }

        public static void OpenJournalFromHud() { instance?.OpenMissionJournal(); }

        /// <summary>
        /// Opens the journal only when ready and no other panel is showing, then captures time
        /// scale and cursor the same way Show does before pausing, so Hide can restore them.
        /// </summary>
        public void OpenMissionJournal()
        {
            if (!presentationReady || mode != MissionPanelMode.Hidden) return;
            // Initial focus is the tracked mission, else the first unlocked incomplete one.
            current = GetActiveMission() ?? GetNextAvailableMission();
            journalDetailsMissionId = current == null ? string.Empty : current.MissionId;
            journalDetailsScroll = Vector2.zero;
            // Both scroll positions start at the top on every open.
            journalMissionScroll = Vector2.zero;
            mode = MissionPanelMode.Journal;
            previousTimeScale = Time.timeScale;
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Tells dragonette interaction code whether that dragonette is part of the tracked
        /// mission. It reads the active key directly and applies the same filters as
        /// GetActiveMission: accepted, not complete and defined.
        /// </summary>
        public static bool TryGetActiveMissionRecoveryContext(int recoveryOrder, out bool isMissionTarget,
            out string missionTitle, out string targetSummary, out string objective)
        {
            isMissionTarget = false; missionTitle = string.Empty; targetSummary = string.Empty; objective = string.Empty;
            var activeId = SyncedPlayerPrefs.GetString(ActiveMissionKey, string.Empty);
            if (instance == null || string.IsNullOrWhiteSpace(activeId) || !IsAccepted(activeId) || IsComplete(activeId) ||
                !instance.missions.TryGetValue(activeId, out var mission)) return false;
            missionTitle = mission.Title;
            objective = mission.Objective;
            isMissionTarget = IsRecoveryOrderTargetForMission(activeId, recoveryOrder);
            targetSummary = GetMissionTargetSummary(activeId);
            return true;
        }

        /// <summary>
        /// Recovery orders each mission counts as its targets; missions not listed have none.
        /// </summary>
        private static bool IsRecoveryOrderTargetForMission(string missionId, int recoveryOrder) => missionId switch
        {
            FindGaleId => recoveryOrder == 0,
            HatchlingFriendsId => recoveryOrder == 1 || recoveryOrder == 2,
            RosieGlimmerFirstMorningId or RosieGlimmerGrowthId or RosieGlimmerFirstPathId or RosieGlimmerStormNightId => recoveryOrder == 1 || recoveryOrder == 2,
            YoungFriendsId => recoveryOrder == 3 || recoveryOrder == 4,
            FirstFlightId or FishingFriendsId => recoveryOrder == 0,
            "gale-island-cat" or "fern-moonlight-recovery" or "fern-safe-to-grow" or "fern-learning-to-care" => recoveryOrder == 6,
            EmptyNestsId => recoveryOrder == 5 || recoveryOrder == 6,
            RoundReadyId => recoveryOrder == 5,
            "haven-first-night-away" => recoveryOrder == 0,
            "moonlight-communal-camp" => recoveryOrder == 5,
            HearthWeShareId => recoveryOrder == 6,
            _ => false,
        };

        /// <summary>
        /// Display text that pairs with IsRecoveryOrderTargetForMission; unlisted missions give an
        /// empty summary.
        /// </summary>
        private static string GetMissionTargetSummary(string missionId) => missionId switch
        {
            FindGaleId => "Gale",
            HatchlingFriendsId => "Rosie or Glimmer",
            RosieGlimmerFirstMorningId or RosieGlimmerGrowthId or RosieGlimmerFirstPathId or RosieGlimmerStormNightId => "Rosie and Glimmer",
            YoungFriendsId => "Blaze or Tide",
            FirstFlightId or FishingFriendsId => "Gale",
            "gale-island-cat" or "fern-moonlight-recovery" or "fern-safe-to-grow" or "fern-learning-to-care" => "Fern",
            EmptyNestsId => "Violet or Fern",
            RoundReadyId => "Violet",
            "haven-first-night-away" => "Your journey party",
            "moonlight-communal-camp" => "Violet",
            HearthWeShareId => "Fern",
            _ => string.Empty,
        };

        /// <summary>
        /// Static, so it works with no controller: it walks the definition assets in Resources
        /// rather than the dictionary, deletes both flags for each, then the active key, the repair
        /// marker and the progress held by the listed subsystems. The Halloween mission's flags are
        /// also deleted by id.
        /// </summary>
        public static void ClearSavedProgress()
        {
            foreach (var mission in Resources.LoadAll<MissionDefinition>("Missions"))
                if (mission != null && !string.IsNullOrWhiteSpace(mission.MissionId))
                {
                    SyncedPlayerPrefs.DeleteKey(CompleteKey(mission.MissionId));
                    SyncedPlayerPrefs.DeleteKey(AcceptedKey(mission.MissionId));
                }
            SyncedPlayerPrefs.DeleteKey(ActiveMissionKey);
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key(FirstMorningInputBleedRepairKey));
            FernKeeperArc.ClearProgress();
            HavenHalloweenMission.ClearProgress();
            HalloweenEvening.ClearProgress();
            SyncedPlayerPrefs.DeleteKey(CompleteKey("haven-little-spook"));
            SyncedPlayerPrefs.DeleteKey(AcceptedKey("haven-little-spook"));
            GaleFirstFlightCourse.ClearSavedProgress();
        }

        /// <summary>
        /// With no current mission the panel just closes. Hide comes before OfferPendingMission
        /// because offering requires a hidden panel, and the explicit flag lets Continue offer even
        /// after Later was chosen.
        /// </summary>
        private void PrimaryAction()
        {
            if (current == null) { Hide(); return; }
            if (mode == MissionPanelMode.Complete)
            {
                Hide();
                OfferPendingMission(true);
            }
            else
            {
                TrackMission(current, "briefing");
                Hide();
            }
        }

        /// <summary>
        /// Accepts the mission on first track and makes it the active one. Only an already accepted
        /// mission is held to the unlock rule here; a first acceptance goes ahead without it.
        /// Completed missions are refused.
        /// </summary>
        private bool TrackMission(MissionDefinition definition, string source)
        {
            if (definition == null || IsComplete(definition.MissionId)) return false;
            var index = System.Array.IndexOf(MissionOrder, definition.MissionId);
            var newlyAccepted = !IsAccepted(definition.MissionId);
            var unlocked = IsMissionUnlocked(definition.MissionId);
            if (!newlyAccepted && !unlocked) return false;
            if (newlyAccepted)
            {
                IOSMemoryTelemetry.Mark("mission-accept-before:" + definition.MissionId);
                SyncedPlayerPrefs.SetInt(AcceptedKey(definition.MissionId), 1);
                DradeRaSave.BeginHavenDomesticMission(definition.MissionId);
                // Accepting the fishing mission starts a fresh lesson, so only catches made from
                // now on count toward the 3.
                if (definition.MissionId == FishingFriendsId)
                    DradeRaSave.BeginGaleFishingLesson(10);
            }
            // The active key is overwritten, so tracking one mission stops tracking any other;
            // earlier missions keep their accepted flag.
            SyncedPlayerPrefs.SetString(ActiveMissionKey, definition.MissionId);
            DradeRaSave.MarkProgress();
            IOSMemoryTelemetry.Mark("mission-tracked:" + definition.MissionId);
            Debug.Log($"MISSION_TIMELINE tracked='{definition.MissionId}' newlyAccepted={newlyAccepted} source='{source}' objective='{definition.Objective}'.", this);
            return true;
        }

        /// <summary>
        /// Later sets a flag that stops automatic offers for the rest of the session; the journal
        /// and explicit offers still work.
        /// </summary>
        private void DeferMission()
        {
            deferredThisSession = true;
            Debug.Log($"MISSION_TIMELINE deferred='{current?.MissionId}'. Press M to reopen.", this);
            Hide();
        }

        /// <summary>
        /// Closes the completion panel, then after a 4-second wait offers the next mission
        /// explicitly; the wait uses unscaled time so it counts even while the game is paused.
        /// </summary>
        private void ViewCharacter()
        {
            if (current == null)
            {
                Hide();
                return;
            }
            Hide();
            StartCoroutine(OfferAfterView());
        }

        private IEnumerator OfferAfterView()
        {
            var until = Time.unscaledTime + 4f;
            while (Time.unscaledTime < until) yield return null;
            OfferPendingMission(true);
        }

        /// <summary>
        /// Offers nothing while not ready, while a panel is open, after Later unless explicit,
        /// during the first-mission look-around window, or while any mission is tracked. Otherwise
        /// it briefs the next unlocked incomplete mission unless that one is already accepted.
        /// </summary>
        private void OfferPendingMission(bool explicitRequest = false)
        {
            if (!presentationReady || mode != MissionPanelMode.Hidden ||
                (!explicitRequest && deferredThisSession) ||
                (IsFreshFirstMissionPending() && Time.unscaledTime < firstMissionOfferAvailableAt) ||
                GetActiveMission() != null) return;
            var next = GetNextAvailableMission();
            if (next != null && !IsAccepted(next.MissionId)) OfferMission(next.MissionId);
        }

        private static bool IsFreshFirstMissionPending() => !IsAccepted(FindGaleId) && !IsComplete(FindGaleId);

        /// <summary>
        /// Captures time scale and cursor on every call, then pauses; if called while already
        /// paused the captured scale is 0, which RestoreGameplay turns into 1.
        /// </summary>
        private void Show(MissionDefinition definition, MissionPanelMode panelMode)
        {
            if (definition == null) return;
            current = definition;
            mode = panelMode;
            briefingScroll = Vector2.zero;
            previousTimeScale = Time.timeScale;
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Hide()
        {
            mode = MissionPanelMode.Hidden;
            current = null;
            // Blocks context actions for half a second so the confirming press does not reach the
            // world.
            contextInputBlockedUntil = Time.unscaledTime + 0.5f;
            RestoreGameplay();
        }

        private void RestoreGameplay()
        {
            // A captured scale of 0 or less resumes at normal speed, so closing a panel never
            // leaves the game frozen.
            Time.timeScale = previousTimeScale <= 0f ? 1f : previousTimeScale;
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
        }

        private void OnGUI()
        {
            // Journal mode draws with no current mission; briefing and completion need one.
            if (mode == MissionPanelMode.Hidden || (current == null && mode != MissionPanelMode.Journal)) return;
            // Styles are built inside OnGUI because GUI.skin can only be read there.
            EnsureStyles();
            if (mode == MissionPanelMode.Journal)
            {
                DrawSharedJournal();
                return;
            }
            DrawSharedMissionModal();
        }

        /// <summary>
        /// Single-column journal layout: details at the top, a compact row list with a 42-unit
        /// pitch below, and Close or View buttons at the bottom that depend on whether a mission is
        /// tracked. Selecting a row tracks an incomplete mission, as in DrawSharedJournal.
        /// </summary>
        private void DrawJournal(Rect panel)
        {
            DrawPill(panel, "M   HAVEN JOURNEY");
            GUI.Label(new Rect(panel.x + 36f, panel.y + 52f, panel.width - 72f, 42f), "MISSION JOURNAL", titleStyle);
            var active = GetActiveMission();
            var focus = current ?? active ?? GetNextAvailableMission();
            var focusStatus = focus == null ? "JOURNEY"
                : IsComplete(focus.MissionId) ? "COMPLETED MISSION"
                : active != null && focus.MissionId == active.MissionId ? "TRACKED MISSION"
                : IsAccepted(focus.MissionId) ? "IN-PROGRESS MISSION" : "READY MISSION";
            if (focus != null && journalDetailsMissionId != focus.MissionId)
            {
                journalDetailsMissionId = focus.MissionId;
                journalDetailsScroll = Vector2.zero;
            }
            DrawJournalDetails(new Rect(panel.x + 40f, panel.y + 101f, panel.width - 80f, 470f), focus, active, focusStatus);
            DrawDivider(panel.x + 42f, panel.y + 584f, panel.width - 84f);
            GUI.Label(new Rect(panel.x + 48f, panel.y + 594f, 300f, 28f), "JOURNEY  •  SELECT A MISSION", sectionStyle);
            var listRect = new Rect(panel.x + 42f, panel.y + 626f, panel.width - 84f, 154f);
            var rowWidth = listRect.width - 22f;
            journalMissionScroll = SharedHudPresentation.BeginScrollView(listRect, journalMissionScroll,
                new Rect(0f, 0f, rowWidth, MissionOrder.Length * 42f + 4f), false, true);
            var rowY = 3f;
            for (var i = 0; i < MissionOrder.Length; i++)
            {
                if (!missions.TryGetValue(MissionOrder[i], out var mission)) continue;
                var complete = IsComplete(mission.MissionId);
                var tracked = active != null && active.MissionId == mission.MissionId;
                var inProgress = IsAccepted(mission.MissionId) && !complete;
                var unlocked = IsMissionUnlocked(mission.MissionId);
                // Rows use glyphs and colours with the same precedence as the shared journal:
                // complete, tracked, in progress, ready, locked.
                var status = complete ? "✓  COMPLETE" : tracked ? "◆  TRACKED" : inProgress ? "◇  IN PROGRESS" : unlocked ? "○  READY" : "—  LOCKED";
                var statusColor = complete ? new Color(0.55f, 1f, 0.72f) : tracked ? new Color(0.55f, 1f, 1f)
                    : inProgress ? new Color(0.75f, 0.93f, 1f) : unlocked ? Color.white : new Color(0.58f, 0.66f, 0.7f);
                var rowRect = new Rect(0f, rowY, rowWidth, 38f);
                var selectedRow = focus != null && focus.MissionId == mission.MissionId;
                // Rows that cannot be focused draw no button at all, only their labels.
                if (CanFocusJournalMission(complete, inProgress, unlocked) &&
                    DrawFullRectButton(rowRect, string.Empty, selectedRow ? buttonStyle : secondaryButtonStyle))
                {
                    current = mission;
                    journalDetailsMissionId = mission.MissionId;
                    journalDetailsScroll = Vector2.zero;
                    if (!complete) TrackMission(mission, "journal");
                }
                var previousColor = GUI.color;
                GUI.color = statusColor;
                GUI.Label(new Rect(12f, rowY + 1f, 145f, 34f), status, smallStyle);
                // Rows are numbered by position in MissionOrder, so the numbers keep gaps where a
                // definition is missing.
                GUI.Label(new Rect(163f, rowY + 1f, rowWidth - 175f, 34f), $"{i + 1}.  {mission.Title}", bodyStyle);
                GUI.color = previousColor;
                rowY += 42f;
            }
            SharedHudPresentation.EndScrollView();
            if (active == null && focus != null)
            {
                if (DrawFullRectButton(new Rect(panel.x + 64f, panel.y + 795f, 286f, 54f), "VIEW MISSION", buttonStyle))
                {
                    current = focus;
                    mode = MissionPanelMode.Briefing;
                }
                if (DrawFullRectButton(new Rect(panel.x + 397f, panel.y + 799f, 176f, 46f), "M   CLOSE", secondaryButtonStyle))
                {
                    Hide();
                    return;
                }
            }
            else if (DrawFullRectButton(new Rect(panel.center.x - 145f, panel.y + 795f, 290f, 54f), "M   CLOSE JOURNAL", buttonStyle))
                Hide();
        }

        /// <summary>
        /// Draws one mission's details inside a scroll view. All text heights are measured first so
        /// the content height is known; the scroll position is clamped to it before drawing, which
        /// is also what bounds the Page Up and Page Down steps from Update.
        /// </summary>
        private void DrawJournalDetails(Rect outer, MissionDefinition focus, MissionDefinition active, string focusStatus)
        {
            GUI.Box(outer, GUIContent.none, secondaryButtonStyle);
            var view = new Rect(outer.x + 10f, outer.y + 10f, outer.width - 20f, outer.height - 20f - 24f);
            if (focus == null)
            {
                GUI.Label(view, "All current Haven Journey missions are complete.", centeredStyle);
                return;
            }
            // While First Flight is both tracked and focused, the live course status is shown
            // above the hint.
            var hint = active != null && active.MissionId == FirstFlightId && focus.MissionId == FirstFlightId &&
                       GaleFirstFlightCourse.TryGetStatus(out var flightStatus)
                ? flightStatus + "\n" + focus.ObjectiveHint : focus.ObjectiveHint;
            var width = view.width - 28f;
            const float textX = 94f;
            var textWidth = width - textX - 4f;
            var titleHeight = Mathf.Max(24f, bodyStyle.CalcHeight(new GUIContent(focus.Title), textWidth));
            var objectiveHeight = Mathf.Max(24f, sectionStyle.CalcHeight(new GUIContent(focus.Objective), textWidth));
            var hintHeight = Mathf.Max(36f, smallStyle.CalcHeight(new GUIContent(hint), textWidth));
            // Sections start below the taller of a 92-unit header and the measured text: a title
            // of 24, objective of 24 and hint of 36 give 28 + 84 + 14 = 126.
            var y = Mathf.Max(92f, 28f + titleHeight + objectiveHeight + hintHeight + 14f);
            var steps = BuildMissionProgressSteps(focus);
            var stepHeights = new List<float>(steps.Count);
            var progressHeight = 0f;
            if (steps.Count > 0)
            {
                progressHeight = 43f;
                foreach (var step in steps)
                {
                    // Each step row is as tall as its wrapped label or count text, at least 24,
                    // plus 5 of spacing; the same heights are reused when drawing.
                    var labelHeight = smallStyle.CalcHeight(new GUIContent(step.Label), width - 132f);
                    var countHeight = string.IsNullOrEmpty(step.CountText) ? 0f : smallStyle.CalcHeight(new GUIContent(step.CountText), 72f);
                    var rowHeight = Mathf.Max(24f, labelHeight, countHeight) + 5f;
                    stepHeights.Add(rowHeight);
                    progressHeight += rowHeight;
                }
            }
            var storyHeight = Mathf.Max(38f, smallStyle.CalcHeight(new GUIContent(focus.Description), width));
            var reward = string.IsNullOrWhiteSpace(focus.RewardDetail) ? focus.RewardTitle : focus.RewardTitle + " — " + focus.RewardDetail;
            var rewardHeight = Mathf.Max(32f, smallStyle.CalcHeight(new GUIContent(reward), width));
            var contentHeight = y + progressHeight + 28f + storyHeight + 35f + rewardHeight + 16f;
            // The clamp range is 0 to content height minus view height, so content shorter than
            // the view clamps to 0.
            journalDetailsScroll.y = Mathf.Clamp(journalDetailsScroll.y, 0f, Mathf.Max(0f, contentHeight - view.height));
            journalDetailsScroll = SharedHudPresentation.BeginScrollView(view, journalDetailsScroll,
                new Rect(0f, 0f, width, Mathf.Max(view.height - 4f, contentHeight)), false, true);
            DrawSmallIcon(new Rect(8f, 8f, 74f, 74f), focus.ObjectiveIcon ?? focus.Portrait ?? fallbackWing);
            GUI.Label(new Rect(textX, 5f, textWidth, 20f), focusStatus, sectionStyle);
            GUI.Label(new Rect(textX, 27f, textWidth, titleHeight), focus.Title, bodyStyle);
            GUI.Label(new Rect(textX, 29f + titleHeight, textWidth, objectiveHeight), focus.Objective, sectionStyle);
            GUI.Label(new Rect(textX, 31f + titleHeight + objectiveHeight, textWidth, hintHeight), hint, smallStyle);
            if (steps.Count > 0)
            {
                var completedSteps = steps.Count(step => step.IsComplete);
                GUI.Label(new Rect(8f, y, width - 16f, 24f), $"PROGRESS  •  {completedSteps}/{steps.Count} COMPLETE", sectionStyle);
                y += 28f;
                // The first unfinished step is tinted cyan as the next thing to do; finished steps
                // are green and later ones grey.
                var nextIndex = steps.FindIndex(step => !step.IsComplete);
                for (var i = 0; i < steps.Count; i++)
                {
                    var entry = steps[i];
                    var previousColor = GUI.color;
                    GUI.color = entry.IsComplete ? new Color(0.55f, 1f, 0.72f)
                        : i == nextIndex ? new Color(0.64f, 1f, 1f) : new Color(0.62f, 0.72f, 0.75f);
                    var rowHeight = stepHeights[i];
                    var labelHeight = rowHeight - 5f;
                    GUI.Label(new Rect(14f, y, 28f, labelHeight), entry.IsComplete ? "✓" : "○", bodyStyle);
                    GUI.Label(new Rect(44f, y, width - 132f, labelHeight), entry.Label, smallStyle);
                    if (!string.IsNullOrEmpty(entry.CountText))
                        GUI.Label(new Rect(width - 86f, y, 72f, labelHeight), entry.CountText,
                            new GUIStyle(smallStyle) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold });
                    GUI.color = previousColor;
                    y += rowHeight;
                }
                y += 5f;
            }
            GUI.Label(new Rect(8f, y, width - 16f, 24f), "STORY", sectionStyle);
            y += 26f;
            GUI.Label(new Rect(8f, y, width - 16f, storyHeight), focus.Description, smallStyle);
            y += storyHeight + 8f;
            GUI.Label(new Rect(8f, y, width - 16f, 24f), "REWARD", sectionStyle);
            y += 25f;
            GUI.Label(new Rect(8f, y, width - 16f, rewardHeight), reward, smallStyle);
            SharedHudPresentation.EndScrollView();
            GUI.Label(new Rect(outer.x + 14f, view.yMax + 3f, outer.width - 28f, 18f), "SCROLL  •  PAGE UP / DOWN",
                new GUIStyle(smallStyle) { alignment = TextAnchor.MiddleRight });
        }

        /// <summary>
        /// Builds the journal checklist. Done and Count report full completion for a completed
        /// mission regardless of live state, so a finished mission shows every step ticked even
        /// after counters or inventory change. Expedition groups return early with their own steps,
        /// named missions get hand-written steps, and any other mission falls back to its
        /// requirement lines.
        /// </summary>
        private static List<MissionProgressStep> BuildMissionProgressSteps(MissionDefinition mission)
        {
            var steps = new List<MissionProgressStep>();
            if (mission == null) return steps;
            var missionComplete = IsComplete(mission.MissionId);
            bool Done(bool liveState) => missionComplete || liveState;
            int Count(int liveCount, int target) => missionComplete ? target : liveCount;

            if (LagoonveilMissions.Contains(mission.MissionId))
            {
                LagoonveilState lagoon = LagoonveilExpedition.Active ? LagoonveilExpedition.Active.State : null;
                // The Lagoonveil mission at index 3 lists two clue steps before its objective when
                // the expedition state is available.
                if (lagoon != null && LagoonveilMissions.Index(mission.MissionId) == 3)
                    for (var clue = 0; clue < 2; clue++)
                        steps.Add(new MissionProgressStep(clue == 0 ? "Read the water mark" : "Read the daylight clue", Done(lagoon.HasClue(clue))));
                steps.Add(new MissionProgressStep(mission.Objective, Done(LagoonveilMissions.Satisfied(mission.MissionId))));
                return steps;
            }

            if (IslandExpeditionMissions.Contains(mission.MissionId))
            {
                var expeditionIndex = IslandExpeditionMissions.Index(mission.MissionId);
                BamboohushState bamboo = BamboohushExpedition.Active ? BamboohushExpedition.Active.State : null;
                // Bamboohush missions at index 2 and 4 add 3 and 2 find steps; the index doubles
                // as the experience value passed to HasFind.
                if (bamboo != null && (expeditionIndex == 2 || expeditionIndex == 4))
                    for (var find = 0; find < (expeditionIndex == 2 ? 3 : 2); find++)
                        steps.Add(new MissionProgressStep((expeditionIndex == 2 ? "Distinct feeding mark " : "Crossing bank clue ") + (find + 1),
                            Done(bamboo.HasFind((BamboohushExperience)expeditionIndex, find))));
                steps.Add(new MissionProgressStep(mission.Objective, Done(IslandExpeditionMissions.Satisfied(mission.MissionId))));
                return steps;
            }

            switch (mission.MissionId)
            {
                case "haven-little-spook":
                    steps.Add(new MissionProgressStep("Plant pumpkins with Rosie", HavenHalloweenMission.Planted));
                    steps.Add(new MissionProgressStep("Water the patch", HavenHalloweenMission.Watered));
                    steps.Add(new MissionProgressStep("Harvest ripe pumpkins", HavenHalloweenMission.Harvested));
                    steps.Add(new MissionProgressStep("Carve and place lanterns with Glimmer", HavenHalloweenMission.LanternCount, 3));
                    steps.Add(new MissionProgressStep("Welcome web-weavers with Fern", HavenHalloweenMission.WebCount, 3));
                    steps.Add(new MissionProgressStep("Celebrate together after sunset", HavenHalloweenMission.Celebrated));
                    break;
                case "haven-our-own-traditions":
                    // Occasion-backed steps read optional state; when no occasion controller or
                    // state exists the nullable checks come out false, so the steps stay open
                    // until the mission is complete.
                    var traditions = HavenOccasionController.Active?.State?.CommunityTraditions;
                    steps.Add(new MissionProgressStep("Share a cooked supper with willing friends at Haven", Done(traditions?.MealDay >= 0)));
                    steps.Add(new MissionProgressStep("Choose one first tradition; let others grow through play", Done(traditions?.Chosen ?? false)));
                    break;
                case "haven-family-gift-midnight":
                    var gift = HavenOccasionController.Active?.State?.FamilyGift;
                    steps.Add(new MissionProgressStep("Hear our friends' little requests", Done(gift?.Started ?? false)));
                    steps.Add(new MissionProgressStep("Help any two friends; the family takes care of the rest", Done(gift?.SharedFavours >= 2)));
                    steps.Add(new MissionProgressStep("Come together and receive our family's gift", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case "haven-invitation-across-water":
                    var picnic = HavenOccasionController.Active?.State?.IslandPicnic;
                    steps.Add(new MissionProgressStep("Meet our invited friends at the restored grove", Done(picnic?.Active == true || picnic?.CompletedVisits > 0)));
                    steps.Add(new MissionProgressStep("Share our meal and any guest's suggestion", Done(picnic?.CompletedVisits > 0 || picnic?.MealShared == true && picnic.Activities != 0)));
                    steps.Add(new MissionProgressStep("Remember our picnic; other visits remain available", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case "haven-birthday-we-didnt-know":
                    var personalTradition = HavenOccasionController.Active?.State?.PersonalTradition;
                    steps.Add(new MissionProgressStep("Listen to Glimmer", Done(personalTradition?.Listened ?? false)));
                    steps.Add(new MissionProgressStep("Let Glimmer choose her welcome tradition", Done(personalTradition?.Chosen ?? false)));
                    steps.Add(new MissionProgressStep("Share the chosen experience and keep its memory", Done(personalTradition?.Completed ?? false)));
                    break;
                case "haven-carry-warmth-home":
                    var keepsake = HavenOccasionController.Active?.State?.VolcanoKeepsake;
                    steps.Add(new MissionProgressStep("Choose a fallen mountain stone with Violet",
                        Done(keepsake?.AvailableStones > 0 || keepsake?.IsCarrying == true || keepsake?.DistinctGifts > 0)));
                    steps.Add(new MissionProgressStep("Make a chosen keepsake for a friend", Done(keepsake?.IsCarrying == true || keepsake?.DistinctGifts > 0)));
                    steps.Add(new MissionProgressStep("Give the gift and keep our expedition remembered", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case "haven-stone-with-story":
                    var marker = HavenOccasionController.Active?.State?.MountainMarker;
                    steps.Add(new MissionProgressStep("Read the shaded-path welcome mark with Glimmer", Done(marker?.Interpreted ?? false)));
                    steps.Add(new MissionProgressStep("Discover the travellers’ terrace carvings together", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case "haven-warm-mountain":
                    var warmMountain = HavenOccasionController.Active?.State?.WarmMountain;
                    steps.Add(new MissionProgressStep("Hear Blaze's invitation at Haven", Done(warmMountain?.Asked ?? false)));
                    steps.Add(new MissionProgressStep("Follow the cool outer path together", Done(warmMountain?.LearnedApproach ?? false)));
                    steps.Add(new MissionProgressStep("Read the warning signs with Blaze", Done(warmMountain?.ReadWarnings ?? false)));
                    steps.Add(new MissionProgressStep("Choose a shaded meadow or cool terrace", Done(warmMountain?.HasChosenRest ?? false)));
                    steps.Add(new MissionProgressStep("Arrive together and remember the shared route", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case "haven-fern-deserves-day-out":
                    var outing = HavenOccasionController.Active?.State?.FernOuting;
                    steps.Add(new MissionProgressStep("Hear Fern's wish for a gentle day out", Done(outing?.Asked ?? false)));
                    steps.Add(new MissionProgressStep("Ask a willing nearby friend to keep Haven company", Done(outing?.KeeperChosen ?? false)));
                    steps.Add(new MissionProgressStep("Share a real household supper and demonstrate our care", Done(outing?.CareProven ?? false)));
                    steps.Add(new MissionProgressStep("Invite Fern and choose her nearby picnic or Pinewatch visit", Done(outing?.Planned == true || outing?.CompletedOutings > 0)));
                    steps.Add(new MissionProgressStep("Share one cooked fish each at the chosen destination", Done(outing?.HasPaidMeal == true || outing?.CompletedOutings > 0)));
                    steps.Add(new MissionProgressStep("Bring Fern home and remember our day out", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case "haven-breakfast-before-world-wakes":
                    var campVisit = HavenCampVisitController.Active;
                    // The overall result is reused so that a satisfied breakfast ticks every step,
                    // as a completed mission does.
                    var breakfastSatisfied = HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State);
                    steps.Add(new MissionProgressStep("Remember our first overnight visit", Done(campVisit?.State?.CompletedVisits > 0)));
                    steps.Add(new MissionProgressStep("Choose Tide's early outing with the settled camp party", Done(breakfastSatisfied || (campVisit?.IsDawnBreakfastActive ?? false))));
                    steps.Add(new MissionProgressStep("Gather on the dry bank and find fresh fish with Tide", Done(breakfastSatisfied || campVisit?.BreakfastStage >= HavenDawnBreakfastStage.FishFound)));
                    steps.Add(new MissionProgressStep("Return, settle and cook breakfast at our nearby fire", Done(breakfastSatisfied || campVisit?.BreakfastCooked > 0)));
                    steps.Add(new MissionProgressStep("Share breakfast at dawn and remember our company", Done(breakfastSatisfied)));
                    break;
                case "haven-place-to-return-to":
                    var occasion = HavenOccasionController.Active;
                    steps.Add(new MissionProgressStep("Discover the islands' matched meeting mark", Done(occasion?.State?.IslandMeeting.Matched == true)));
                    steps.Add(new MissionProgressStep("Choose and make one first improvement with Violet and Rosie", Done(HavenIslandMissions.Satisfied(mission.MissionId, occasion?.State))));
                    break;
                case "haven-other-islands-answer":
                    var meeting = HavenOccasionController.Active?.State?.IslandMeeting;
                    steps.Add(new MissionProgressStep("Find the weathered Pinewatch mark", Done(meeting != null && meeting.Found)));
                    steps.Add(new MissionProgressStep("Read its story with nearby Glimmer", Done(meeting != null && meeting.Interpreted)));
                    steps.Add(new MissionProgressStep("Find and read the matching Birchrest stone together", Done(HavenIslandMissions.Satisfied(mission.MissionId, HavenOccasionController.Active?.State))));
                    break;
                case FindGaleId:
                    steps.Add(new MissionProgressStep("Find and approach Gale", Done(IsDragonetteFollowingOrResident(0))));
                    steps.Add(new MissionProgressStep("Guide Gale home to her niche", Done(IsDragonetteResident(0))));
                    break;
                case MidnightNestId:
                    // Material slots 0 and 1 count as leaves, 2 as twigs, and 3 and 4 as feathers,
                    // giving targets of 2, 1 and 2.
                    steps.Add(new MissionProgressStep("Gather soft leaves", Count((DradeRaSave.IsGaleNestMaterialCollected(0) ? 1 : 0) + (DradeRaSave.IsGaleNestMaterialCollected(1) ? 1 : 0), 2), 2));
                    steps.Add(new MissionProgressStep("Gather fallen twigs", Count(DradeRaSave.IsGaleNestMaterialCollected(2) ? 1 : 0, 1), 1));
                    steps.Add(new MissionProgressStep("Gather dark feathers", Count((DradeRaSave.IsGaleNestMaterialCollected(3) ? 1 : 0) + (DradeRaSave.IsGaleNestMaterialCollected(4) ? 1 : 0), 2), 2));
                    steps.Add(new MissionProgressStep("Place Midnight's Amethyst Nest", Done(DradeRaSave.IsGaleNestDelivered)));
                    break;
                case GaleCareId:
                    // Holding raw fish, cooked fish or any recorded feed ticks the catch step, so
                    // later progress implies earlier steps.
                    steps.Add(new MissionProgressStep("Catch a fish in the shallows", Done(DradeRaSave.FishInventory > 0 || DradeRaSave.CookedFishInventory > 0 || DradeRaSave.GaleFeedCount > 0)));
                    steps.Add(new MissionProgressStep("Cook fish safely at the Haven hearth", Done(DradeRaSave.CookedFishInventory > 0 || DradeRaSave.GaleFeedCount > 0)));
                    steps.Add(new MissionProgressStep("Feed Gale warm meals", Count(DradeRaSave.GaleFeedCount, 5), 5));
                    break;
                case HatchlingFriendsId:
                    AddFriendWelcomeSteps(steps, 1, "Rosie", 0, "Prepare Rosie's wind shelter", missionComplete);
                    AddFriendWelcomeSteps(steps, 2, "Glimmer", 1, "Light Glimmer's welcome lanterns", missionComplete);
                    break;
                case RosieGlimmerFirstMorningId:
                    steps.Add(new MissionProgressStep("At Haven, stand beside Rosie and press " + DradeRaControls.ContextActionLabel + " to inspect her bedding", Done(DradeRaSave.HasCanonicalActivity(20))));
                    steps.Add(new MissionProgressStep("Stand beside Glimmer and press " + DradeRaControls.ContextActionLabel + " to listen by her lantern", Done(DradeRaSave.HasCanonicalActivity(21))));
                    break;
                case GaleFeastId:
                    steps.Add(new MissionProgressStep("Prepare Gale's cooked meals", Count(DradeRaSave.GaleHatchlingFeedCount, 8), 8));
                    break;
                case YoungFriendsId:
                    AddFriendWelcomeSteps(steps, 3, "Blaze", 2, "Relight Blaze's safe beacon", missionComplete);
                    AddFriendWelcomeSteps(steps, 4, "Tide", 3, "Complete Tide's trail", missionComplete);
                    break;
                case FirstFlightId:
                    steps.Add(new MissionProgressStep("Invite Young Gale", Done(IsDragonetteFollowing(0))));
                    steps.Add(new MissionProgressStep("Fly through the wind rings together", Count(GaleFirstFlightCourse.GetSavedProgress(), 5), 5));
                    // The landing step has no live counterpart and ticks only when the mission is
                    // complete.
                    steps.Add(new MissionProgressStep("Land together at the training perch", missionComplete));
                    break;
                case FishingFriendsId:
                    steps.Add(new MissionProgressStep("Invite Adolescent Gale", Done(IsDragonetteFollowing(0))));
                    steps.Add(new MissionProgressStep("Catch fish together in the shallows", Count(DradeRaSave.GaleFishingLessonCatchCount, 3), 3));
                    steps.Add(new MissionProgressStep("Return the catch to the Haven basket", Done(DradeRaSave.HasCanonicalActivity(10))));
                    steps.Add(new MissionProgressStep("Share the meal with the Haven friends", Count(DradeRaSave.GaleFishingMealServedCount, 5), 5));
                    break;
                case RosieGlimmerGrowthId:
                    steps.Add(new MissionProgressStep("Use " + DradeRaControls.ContextActionLabel + " at Rosie's sheltered cushion", Done(DradeRaSave.HasCanonicalActivity(4))));
                    steps.Add(new MissionProgressStep("Use " + DradeRaControls.ContextActionLabel + " at Rosie's quiet nook", Done(DradeRaSave.HasCanonicalActivity(5))));
                    steps.Add(new MissionProgressStep("Use " + DradeRaControls.ContextActionLabel + " at Rosie's group mat", Done(DradeRaSave.HasCanonicalActivity(6))));
                    steps.Add(new MissionProgressStep("Light Glimmer's cyan lantern with a fireball", Done(DradeRaSave.HasCanonicalActivity(7))));
                    steps.Add(new MissionProgressStep("Light Glimmer's violet lantern with a fireball", Done(DradeRaSave.HasCanonicalActivity(8))));
                    steps.Add(new MissionProgressStep("Light Glimmer's green lantern with a fireball", Done(DradeRaSave.HasCanonicalActivity(9))));
                    steps.Add(new MissionProgressStep("Rosie becomes a Hatchling", Done(DradeRaSave.IsFriendHatchling(1))));
                    steps.Add(new MissionProgressStep("Glimmer becomes a Hatchling", Done(DradeRaSave.IsFriendHatchling(2))));
                    break;
                case RosieGlimmerFirstPathId:
                    steps.Add(new MissionProgressStep("Meet at the soft step", Done(DradeRaSave.HasCanonicalActivity(22))));
                    steps.Add(new MissionProgressStep("Take the garden turn together", Done(DradeRaSave.HasCanonicalActivity(23))));
                    steps.Add(new MissionProgressStep("Follow the lantern home", Done(DradeRaSave.HasCanonicalActivity(24))));
                    break;
                case RosieGlimmerStormNightId:
                    steps.Add(new MissionProgressStep("Check Rosie's shared shelter", Done(DradeRaSave.HasCanonicalActivity(25))));
                    steps.Add(new MissionProgressStep("Check Glimmer's lantern path", Done(DradeRaSave.HasCanonicalActivity(26))));
                    steps.Add(new MissionProgressStep("Share the storm-night meal", Done(DradeRaSave.HasCanonicalActivity(16))));
                    break;
                case EmptyNestsId:
                    steps.Add(new MissionProgressStep("Find Violet and bring him home", Done(IsDragonetteResident(5))));
                    steps.Add(new MissionProgressStep("Repair Violet's broken crossing", Count(CountActivities(11, 12, 13), 3), 3));
                    steps.Add(new MissionProgressStep("Find Fern and bring him home", Done(IsDragonetteResident(6))));
                    steps.Add(new MissionProgressStep("Light Fern's warming bowl", Done(DradeRaSave.HasCanonicalActivity(14))));
                    steps.Add(new MissionProgressStep("Feed the creature Fern protected", Done(DradeRaSave.HasCanonicalActivity(15))));
                    break;
                case FallenTimberId:
                    // Ticked while no dragonette is following the player, so it can untick if one
                    // joins.
                    steps.Add(new MissionProgressStep("Travel without a companion", Done(!IsAnyDragonetteFollowing())));
                    steps.Add(new MissionProgressStep("Return dry fallen wood to the Haven", Count(DradeRaSave.HearthDeliveredCount(0, 3), 3), 3));
                    steps.Add(new MissionProgressStep("Light the contained test blaze", Done(DradeRaSave.HasHearthObservation(0))));
                    break;
                case RoundReadyId:
                    steps.Add(new MissionProgressStep("Invite Violet", Done(IsDragonetteFollowing(5))));
                    steps.Add(new MissionProgressStep("Return the round frame pieces together", Count(DradeRaSave.HearthDeliveredCount(3, 3), 3), 3));
                    steps.Add(new MissionProgressStep("Heat Violet's three contained bands", Count(CountHearthObservations(1, 3), 3), 3));
                    break;
                case HearthWeShareId:
                    steps.Add(new MissionProgressStep("Invite Fern", Done(IsDragonetteFollowing(6))));
                    steps.Add(new MissionProgressStep("Study three examples of safe warmth", Count(CountHearthObservations(4, 3), 3), 3));
                    steps.Add(new MissionProgressStep("Return hearthstones and herbs", Count(DradeRaSave.HearthDeliveredCount(6, 5), 5), 5));
                    steps.Add(new MissionProgressStep("Light the prepared central bowl", Done(DradeRaSave.HasHearthObservation(7))));
                    steps.Add(new MissionProgressStep("Serve the first family feast", Done(DradeRaSave.HasCanonicalActivity(19))));
                    break;
                case GroundWoodPileId:
                    steps.Add(new MissionProgressStep("Carry dry bundles to the ground stack", Count(DradeRaSave.GroundWoodMissionProgress, 4), 4));
                    break;
                case BuildWoodRackId:
                    steps.Add(new MissionProgressStep("Invite Violet", Done(IsDragonetteFollowing(5))));
                    steps.Add(new MissionProgressStep("Build the raised wood rack together", Done(DradeRaSave.IsHavenWoodRackBuilt)));
                    break;
                case FillWoodRackId:
                    steps.Add(new MissionProgressStep("Stack dry wood in the new rack", Count(DradeRaSave.FillWoodMissionProgress, 8), 8));
                    break;
                case "fern-safe-to-grow":
                    steps.Add(new MissionProgressStep("Give Fern her welcome meal", Done(DradeRaSave.HasCompletedArrivalFeeds(6))));
                    steps.Add(new MissionProgressStep("Rest beside Fern at Haven for 12 seconds", Done(FernKeeperArc.HasRested)));
                    break;
                case "fern-learning-to-care":
                    steps.Add(new MissionProgressStep("Check the Haven hearth with Fern", Done(FernKeeperArc.HasCheckedWarmth)));
                    steps.Add(new MissionProgressStep("Share one cooked fish with Fern by the hearth", Done(FernKeeperArc.HasServedMeal)));
                    break;
                case "fern-moonlight-recovery":
                    steps.Add(new MissionProgressStep("Fern is a Young keeper", Done(FernKeeperArc.IsFernYoung)));
                    steps.Add(new MissionProgressStep("Wait quietly 6–10m away, then greet Moonlight", Done(CabinCat.MoonlightStage >= 1)));
                    steps.Add(new MissionProgressStep("Offer Moonlight one raw or cooked fish", Done(CabinCat.MoonlightFed)));
                    steps.Add(new MissionProgressStep("Let him settle, then carry him safely", Done(CabinCat.MoonlightStage >= 2)));
                    steps.Add(new MissionProgressStep("Welcome Moonlight home to Haven", Done(CabinCat.MoonlightIsHome)));
                    break;
                case "haven-first-night-away":
                    HavenCampVisitState.TryRead(DradeRaSave.LoadHavenCampVisitState(), out var visit);
                    var visited = visit != null && visit.CompletedVisits > 0;
                    steps.Add(new MissionProgressStep("Build our communal camp first", Done(MoonlightCommunalCampProject.HasSavedCompletion)));
                    // A finished visit ticks every stage; otherwise each step ticks once the saved
                    // stage reaches it, since the stage values are compared as ordered.
                    steps.Add(new MissionProgressStep("Begin the night with willing friends", Done(visited || visit != null && visit.Stage >= HavenCampVisitStage.Gathered)));
                    steps.Add(new MissionProgressStep("Enter and settle at Pinewatch together", Done(visited || visit != null && visit.Stage >= HavenCampVisitStage.Arrived)));
                    steps.Add(new MissionProgressStep("Share a cooked meal, one fish each", Done(visited || visit != null && visit.Stage >= HavenCampVisitStage.MealShared)));
                    steps.Add(new MissionProgressStep("Spend the evening together", Done(visited || visit != null && visit.Stage >= HavenCampVisitStage.Evening)));
                    steps.Add(new MissionProgressStep("Rest until morning", Done(visited || visit != null && visit.Stage >= HavenCampVisitStage.Morning)));
                    steps.Add(new MissionProgressStep("Return home together and remember the night", Done(visited)));
                    break;
                case "moonlight-communal-camp":
                    var campStage = MoonlightCommunalCampProject.SavedStage;
                    steps.Add(new MissionProgressStep("Welcome Moonlight home first", Done(IsComplete("fern-moonlight-recovery"))));
                    steps.Add(new MissionProgressStep("Choose the separate clearing with Violet", Done(campStage >= MoonlightCampBuildStage.ClearingChosen)));
                    steps.Add(new MissionProgressStep("Raise the timber frame together · six dry bundles", Done(campStage >= MoonlightCampBuildStage.FrameRaised)));
                    steps.Add(new MissionProgressStep("Check Moonlight's own quiet space with Fern", Done(MoonlightCommunalCampProject.HasQuietSpaceCheck)));
                    steps.Add(new MissionProgressStep("Spread the canvas with Violet", Done(campStage == MoonlightCampBuildStage.Complete)));
                    break;
                case "gale-island-cat":
                    steps.Add(new MissionProgressStep("Fern is a Young keeper", Done(FernKeeperArc.IsFernYoung)));
                    steps.Add(new MissionProgressStep("Greet Sunny at the island cabin", Done(CabinCat.SavedStage >= 1)));
                    steps.Add(new MissionProgressStep("Feed Sunny one raw or cooked fish", Done(CabinCat.RecoveryFed)));
                    steps.Add(new MissionProgressStep("Lift Sunny for the journey home", Done(CabinCat.SavedStage >= 2)));
                    steps.Add(new MissionProgressStep("Welcome Sunny home together", Done(CabinCat.IsHome)));
                    break;
                case TeachWoodHarvestId:
                    steps.Add(new MissionProgressStep("Invite Violet and collect one bundle together", Done(DradeRaSave.HasFreshWoodCollectionWithViolet)));
                    steps.Add(new MissionProgressStep("Show Violet where the rack is filled", Done(DradeRaSave.IsWoodHarvestTaught)));
                    break;
                // Fallback for missions without a case: one counted step per requirement, parsed
                // back from the same text the briefing shows.
                default:
                    foreach (var requirement in mission.Requirements)
                    {
                        var amount = GetRequirementProgressAmount(requirement);
                        steps.Add(new MissionProgressStep(requirement.Label, Count(amount, requirement.Amount), requirement.Amount));
                    }
                    break;
            }
            return steps;
        }

        /// <summary>
        /// Three steps per friend: brought home, its welcome activity, and one arrival meal.
        /// </summary>
        private static void AddFriendWelcomeSteps(List<MissionProgressStep> steps, int recoveryOrder, string name,
            int activityId, string activityLabel, bool missionComplete)
        {
            steps.Add(new MissionProgressStep("Find " + name + " and guide them home", missionComplete || IsDragonetteResident(recoveryOrder)));
            steps.Add(new MissionProgressStep(activityLabel, missionComplete || DradeRaSave.HasCanonicalActivity(activityId)));
            steps.Add(new MissionProgressStep("Welcome " + name + " with a cooked meal", missionComplete ? 1 : DradeRaSave.GetArrivalFeedCount(recoveryOrder), 1));
        }

        private static int CountActivities(params int[] activityIds) =>
            activityIds.Count(DradeRaSave.HasCanonicalActivity);

        private static bool IsDragonetteFollowing(int recoveryOrder) =>
            FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Any(item => item.RecoveryOrder == recoveryOrder && item.IsFollowingPlayer);

        private static bool IsAnyDragonetteFollowing() =>
            FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Any(item => item.IsFollowingPlayer);

        /// <summary>
        /// Counts consecutive observation indices; (4, 3) checks 4, 5 and 6.
        /// </summary>
        private static int CountHearthObservations(int firstIndex, int count)
        {
            var observed = 0;
            for (var i = 0; i < count; i++)
                if (DradeRaSave.HasHearthObservation(firstIndex + i)) observed++;
            return observed;
        }

        private static bool IsDragonetteFollowingOrResident(int recoveryOrder) =>
            FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Any(item => item.RecoveryOrder == recoveryOrder && (item.IsFollowingPlayer || IsPersistentlyResident(item)));

        private static bool IsDragonetteResident(int recoveryOrder) =>
            FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Any(item => item.RecoveryOrder == recoveryOrder && IsPersistentlyResident(item));

        /// <summary>
        /// Parses the number before the slash in the requirement text, which is already capped at
        /// the amount: 3 / 5 gives 3, and a count of 7 against 5 arrives as 5 / 5. Text with no
        /// slash, or starting with one, gives 0.
        /// </summary>
        private static int GetRequirementProgressAmount(MissionItemLine item)
        {
            var progress = GetRequirementProgress(item);
            var separator = progress.IndexOf('/');
            if (separator <= 0) return 0;
            return int.TryParse(progress.Substring(0, separator).Trim(), out var amount) ? amount : 0;
        }

        /// <summary>
        /// The tracked mission, or null when the stored id is blank, not accepted, already complete
        /// or unknown.
        /// </summary>
        private MissionDefinition GetActiveMission()
        {
            var activeId = SyncedPlayerPrefs.GetString(ActiveMissionKey, string.Empty);
            if (string.IsNullOrWhiteSpace(activeId) || !IsAccepted(activeId) || IsComplete(activeId) ||
                !missions.TryGetValue(activeId, out var mission)) return null;
            return mission;
        }

        /// <summary>
        /// Branch missions escape the campaign-order gate and use their own unlock rules.
        /// </summary>
        private static bool IsIndependentBranch(string id) => IslandExpeditionMissions.Contains(id) || id == "haven-little-spook" ||
            id == "fern-safe-to-grow" || id == "fern-learning-to-care" || id == "gale-island-cat" || id == "fern-moonlight-recovery";

        /// <summary>
        /// Arm order matters: the Halloween id is tested first, then the three delegated groups,
        /// then the fixed ids. Everything else follows MissionOrder: an id at index 0 is unlocked,
        /// later ones need the previous entry complete, and an id missing from MissionOrder gets -1
        /// and stays locked.
        /// </summary>
        public static bool IsMissionUnlocked(string id) => id switch
        {
            "haven-little-spook" => HavenHalloweenMission.CanOffer,
            _ when IslandExpeditionMissions.Contains(id) => IslandExpeditionMissions.Unlocked(id),
            _ when HavenIslandMissions.Contains(id) => HavenIslandMissions.Unlocked(id),
            _ when HavenBirthdayMissions.Contains(id) => HavenBirthdayMissions.Unlocked(id),
            "haven-first-night-away" => IsComplete("moonlight-communal-camp") && MoonlightCommunalCampProject.HasSavedCompletion,
            "moonlight-communal-camp" => IsComplete("fern-moonlight-recovery"),
            "fern-safe-to-grow" => IsComplete(EmptyNestsId) && IsDragonetteResident(6),
            "fern-learning-to-care" => IsDragonetteResident(6) &&
                (IsComplete("fern-safe-to-grow") ||
                 DragonetteStageResolver.ResolveStage(6) >= DragonetteDevelopmentStage.Young),
            "gale-island-cat" or "fern-moonlight-recovery" => IsDragonetteResident(6) && FernKeeperArc.IsFernYoung,
            _ => System.Array.IndexOf(MissionOrder, id) is var index &&
                (index == 0 || (index > 0 && IsComplete(MissionOrder[index - 1]))),
        };

        /// <summary>
        /// First mission in campaign order that is incomplete, unlocked and defined; it can be one
        /// already accepted, which OfferPendingMission then declines to brief.
        /// </summary>
        private MissionDefinition GetNextAvailableMission()
        {
            foreach (var id in MissionOrder)
                if (!IsComplete(id) && IsMissionUnlocked(id) && missions.TryGetValue(id, out var mission)) return mission;
            return null;
        }

        /// <summary>
        /// Completion panel. The before and after portraits fall back to the mission portrait, and
        /// the View friend button is left out for branch missions and the two camp missions.
        /// </summary>
        private void DrawCompletion(Rect panel)
        {
            DrawPill(panel, "MISSION COMPLETE   ✓");
            GUI.Label(new Rect(panel.x + 36, panel.y + 52, panel.width - 72, 42), current.Title.ToUpperInvariant(), titleStyle);
            GUI.Label(new Rect(panel.x + 36, panel.y + 102, panel.width - 72, 28), "Collected", sectionStyle);
            DrawItems(new Rect(panel.x + 28, panel.y + 136, panel.width - 56, 88), current.Collected, true);
            DrawDivider(panel.x + 38, panel.y + 235, panel.width - 76);
            GUI.Label(new Rect(panel.x + 36, panel.y + 252, panel.width - 72, 38), current.CompletionHeadline.ToUpperInvariant(), titleStyle);
            var area = new Rect(panel.x, panel.y + 306, panel.width, 205);
            DrawPortrait(new Rect(area.x + 76, area.y + 28, 150, 150), current.FromStagePortrait != null ? current.FromStagePortrait : current.Portrait, false);
            GUI.Label(new Rect(area.x + 70, area.y + 180, 162, 28), current.FromStage.ToUpperInvariant(), centeredStyle);
            GUI.Label(new Rect(area.x + 264, area.y + 75, 70, 70), "→", new GUIStyle(titleStyle) { fontSize = 54 });
            DrawPortrait(new Rect(area.x + 352, area.y, 205, 205), current.ToStagePortrait != null ? current.ToStagePortrait : current.Portrait, true);
            GUI.Label(new Rect(area.x + 366, area.y + 205, 180, 28), current.ToStage.ToUpperInvariant(), centeredStyle);
            GUI.Label(new Rect(panel.x + 50, panel.y + 548, panel.width - 100, 30), current.Description, centeredStyle);
            if (DrawFullRectButton(new Rect(panel.x + 92, panel.y + 605, 250, 58), "CONTINUE", buttonStyle)) PrimaryAction();
            if (!IsIndependentBranch(current.MissionId) && current.MissionId != "moonlight-communal-camp" && current.MissionId != "haven-first-night-away" && DrawFullRectButton(new Rect(panel.x + 374, panel.y + 611, 214, 46), SharedHudPresentation.Touch ? "View friend" : "V · View friend", secondaryButtonStyle)) ViewCharacter();
        }

        /// <summary>
        /// Briefing panel. Every block's height is measured first to place the sections and size
        /// the scroll view: with a 42-unit title the welcome block starts at 54, and a 100-unit
        /// description with no stage label gives a 132-unit block, so OBJECTIVE starts at 54 + 132
        /// + 18 = 204.
        /// </summary>
        private void DrawBriefing(Rect panel)
        {
            DrawPill(panel, "✥   NEXT MISSION");
            GUI.Label(new Rect(panel.x + 72, panel.y + 52, panel.width - 144, 28), "HAVEN JOURNEY    →    ◇  " + current.ShortTitle, sectionStyle);

            var scrollRect = new Rect(panel.x + 36, panel.y + 91, panel.width - 72, 510);
            var width = scrollRect.width - 24f;
            var titleStyleWrapped = new GUIStyle(titleStyle) { wordWrap = true };
            var title = current.Title.ToUpperInvariant();
            var titleHeight = Mathf.Max(42f, titleStyleWrapped.CalcHeight(new GUIContent(title), width));

            var blurbX = 160f;
            var blurbWidth = width - blurbX;
            var blurbHeight = Mathf.Max(100f, bodyStyle.CalcHeight(new GUIContent(current.Description), blurbWidth));
            var stageLabelHeight = string.IsNullOrWhiteSpace(current.FromStage) ? 0f :
                centeredStyle.CalcHeight(new GUIContent(current.FromStage.ToUpperInvariant()), 132f) + 8f;
            var aboundedStartY = titleHeight + 12f;
            var welcomeHeight = Mathf.Max(132f + stageLabelHeight, blurbHeight);
            var objectiveStartY = aboundedStartY + welcomeHeight + 18f;

            var objectiveWidth = width - 94f;
            var objectiveHeight = Mathf.Max(24f, bodyStyle.CalcHeight(new GUIContent(current.Objective), objectiveWidth));
            var hintHeight = Mathf.Max(24f, smallStyle.CalcHeight(new GUIContent(current.ObjectiveHint), objectiveWidth));
            // The objective block takes at least 72 units: an objective of 24 and hint of 24 need
            // only 56, so in that example requirements start at 204 + 32 + 72 + 18 = 326.
            var requirementsStartY = objectiveStartY + 32f + Mathf.Max(72f, objectiveHeight + 8f + hintHeight) + 18f;

            var requirements = current.Requirements ?? System.Array.Empty<MissionItemLine>();
            var itemHeights = new float[requirements.Length];
            var totalItemsHeight = 0f;
            for (var i = 0; i < requirements.Length; i++)
            {
                // Each requirement row is at least 62 units tall: its wrapped label plus 30 for
                // the progress line beneath it.
                itemHeights[i] = Mathf.Max(62f, bodyStyle.CalcHeight(new GUIContent(requirements[i].Label), width - 86f) + 30f);
                totalItemsHeight += itemHeights[i] + 8f;
            }

            // An empty requirement list takes no space, not even its heading.
            var reqArea = requirements.Length == 0 ? 0f : 32f + totalItemsHeight;
            var rewardStartY = requirementsStartY + reqArea + 8f;
            var rewardTitleHeight = Mathf.Max(24f, bodyStyle.CalcHeight(new GUIContent(current.RewardTitle), width - 86f));
            var rewardDetailHeight = Mathf.Max(24f, smallStyle.CalcHeight(new GUIContent(current.RewardDetail), width - 86f));
            var rewardBlockHeight = 32f + Mathf.Max(62f, rewardTitleHeight + 8f + rewardDetailHeight);
            var contentHeight = rewardStartY + rewardBlockHeight + 12f;

            briefingScroll.y = Mathf.Clamp(briefingScroll.y, 0f, Mathf.Max(0f, contentHeight - scrollRect.height));
            briefingScroll = SharedHudPresentation.BeginScrollView(scrollRect, briefingScroll,
                new Rect(0f, 0f, width, Mathf.Max(scrollRect.height - 4f, contentHeight)), false, false);

            GUI.Label(new Rect(0f, 0f, width, titleHeight), title, titleStyleWrapped);

            DrawPortrait(new Rect(0, aboundedStartY, 132, 132), current.Portrait, false);
            if (stageLabelHeight > 0f)
            {
                GUI.Label(new Rect(0f, aboundedStartY + 140f, 132f, stageLabelHeight - 8f), current.FromStage.ToUpperInvariant(), centeredStyle);
            }

            GUI.Label(new Rect(160f, aboundedStartY, blurbWidth, blurbHeight), current.Description, bodyStyle);

            GUI.Label(new Rect(0, objectiveStartY, width, 28), "OBJECTIVE", sectionStyle);
            DrawSmallIcon(new Rect(0f, objectiveStartY + 32f, 72f, 72f), current.ObjectiveIcon ?? fallbackWing);
            GUI.Label(new Rect(94f, objectiveStartY + 32f, objectiveWidth, objectiveHeight), current.Objective, bodyStyle);
            GUI.Label(new Rect(94f, objectiveStartY + 40f + objectiveHeight, objectiveWidth, hintHeight), current.ObjectiveHint, smallStyle);

            if (requirements.Length != 0)
            {
                GUI.Label(new Rect(0f, requirementsStartY, width, 28f), "BRING", sectionStyle);
                var y = requirementsStartY + 32f;
                for (var i = 0; i < requirements.Length; i++)
                {
                    var item = requirements[i];
                    // Requirements without an icon use the nest fallback when the label mentions
                    // nest, and the fish fallback otherwise.
                    var icon = item.Icon != null
                        ? item.Icon
                        : item.Label.IndexOf("nest", System.StringComparison.OrdinalIgnoreCase) >= 0 ? fallbackNest : fallbackFish;
                    DrawSmallIcon(new Rect(0f, y, 58f, 58f), icon);
                    GUI.Label(new Rect(78f, y, width - 86f, itemHeights[i] - 30f), item.Label, bodyStyle);
                    var progress = GetRequirementProgress(item);
                    GUI.Label(new Rect(78f, y + itemHeights[i] - 30f, width - 86f, 26f), progress, sectionStyle);
                    y += itemHeights[i] + 8f;
                }
            }

            GUI.Label(new Rect(0f, rewardStartY, width, 28f), "REWARD", sectionStyle);
            DrawSmallIcon(new Rect(0f, rewardStartY + 32f, 62f, 62f), current.RewardIcon ?? fallbackWing);
            GUI.Label(new Rect(78f, rewardStartY + 32f, width - 86f, rewardTitleHeight), current.RewardTitle, bodyStyle);
            GUI.Label(new Rect(78f, rewardStartY + 40f + rewardTitleHeight, width - 86f, rewardDetailHeight), current.RewardDetail, smallStyle);

            SharedHudPresentation.EndScrollView();
            // The scroll hint appears only when the content is taller than the visible 510 units.
            if (contentHeight > scrollRect.height)
                GUI.Label(new Rect(scrollRect.x, scrollRect.yMax + 4f, scrollRect.width, 24f),
                    SharedHudPresentation.Touch ? "Swipe to read" : "SCROLL  •  PAGE UP / DOWN", centeredStyle);

            if (DrawFullRectButton(new Rect(panel.x + 64, panel.y + 637, 286, 54), "ACCEPT MISSION", buttonStyle)) PrimaryAction();
            if (DrawFullRectButton(new Rect(panel.x + 397, panel.y + 641, 176, 46), SharedHudPresentation.Touch ? "Later" : "L   LATER", secondaryButtonStyle)) DeferMission();
        }

        private static bool DrawFullRectButton(Rect rect, string label, GUIStyle style)
            => GUI.Button(rect, label, style);

        private static bool CanFocusJournalMission(bool complete, bool accepted, bool unlocked)
            => complete || accepted || unlocked;

        private static bool IsPointInsideButton(Rect rect, Vector2 pointerPosition)
            => rect.Contains(pointerPosition);

        /// <summary>
        /// The pill is centred on the panel and hangs 22 units above its top edge.
        /// </summary>
        private void DrawPill(Rect panel, string text)
        {
            var pill = new Rect(panel.center.x - 145, panel.y - 22, 290, 48);
            GUI.Box(pill, GUIContent.none, buttonStyle);
            GUI.Label(pill, text, eyebrowStyle);
        }

        /// <summary>
        /// Each item gets an equal share of the width; a completed panel shows +amount in place of
        /// progress.
        /// </summary>
        private void DrawItems(Rect rect, MissionItemLine[] lines, bool completed)
        {
            if (lines == null || lines.Length == 0) { GUI.Label(rect, "Nothing required — this adventure is about being together.", centeredStyle); return; }
            var count = Mathf.Max(1, lines.Length);
            var each = rect.width / count;
            for (var i = 0; i < lines.Length; i++)
            {
                var item = lines[i];
                var icon = item.Icon != null ? item.Icon : item.Label.IndexOf("nest", System.StringComparison.OrdinalIgnoreCase) >= 0 ? fallbackNest : fallbackFish;
                var iconRect = new Rect(rect.x + i * each + 8, rect.y + 4, 58, 58);
                DrawSmallIcon(iconRect, icon);
                GUI.Label(new Rect(iconRect.xMax + 8, rect.y + 8, each - 78, 25), item.Label, bodyStyle);
                var progress = completed ? "+" + item.Amount.ToString() : GetRequirementProgress(item);
                GUI.Label(new Rect(iconRect.xMax + 8, rect.y + 34, each - 78, 23), progress, sectionStyle);
            }
        }

        /// <summary>
        /// Keywords are tested in order and the first match wins, so a label containing Rosie
        /// Arrival uses that friend's arrival feeds even if it also mentions fish. A label matching
        /// none counts 1 when it names a resident dragonette. The shown amount is capped: 7 against
        /// 5 reads 5 / 5 with a tick.
        /// </summary>
        private static string GetRequirementProgress(MissionItemLine item)
        {
            var label = item.Label ?? string.Empty;
            var currentAmount = label.IndexOf("Rosie Arrival", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GetArrivalFeedCount(1)
                : label.IndexOf("Glimmer Arrival", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GetArrivalFeedCount(2)
                : label.IndexOf("Blaze Arrival", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GetArrivalFeedCount(3)
                : label.IndexOf("Tide Arrival", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GetArrivalFeedCount(4)
                : label.IndexOf("Rosie Growth", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GetFriendGrowthFeedCount(1)
                : label.IndexOf("Glimmer Growth", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GetFriendGrowthFeedCount(2)
                : label.IndexOf("fish", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.FishInventory
                : label.IndexOf("feed", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GaleFeedCount
                : label.IndexOf("nest", System.StringComparison.OrdinalIgnoreCase) >= 0 ? DradeRaSave.GaleNestMaterialCount
                : label.IndexOf("wind", System.StringComparison.OrdinalIgnoreCase) >= 0 ? GaleFirstFlightCourse.GetSavedProgress()
                : IsNamedDragonetteResident(item.Label) ? 1 : 0;
            return $"{Mathf.Min(currentAmount, item.Amount)} / {item.Amount}" + (currentAmount >= item.Amount ? "  ✓" : string.Empty);
        }

        /// <summary>
        /// The entire label must equal a display name, ignoring case.
        /// </summary>
        private static bool IsNamedDragonetteResident(string displayName) => FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
            .Any(item => item.Identity != null && string.Equals(item.Identity.DisplayName, displayName, System.StringComparison.OrdinalIgnoreCase) && IsPersistentlyResident(item));

        private void DrawPortrait(Rect rect, Texture portrait, bool glow)
        {
            var previous = GUI.color;
            // The glow draws the button texture 16 units larger on every side, tinted translucent
            // cyan, behind the portrait.
            if (glow) { GUI.color = new Color(0.36f, 1f, 1f, 0.42f); GUI.DrawTexture(new Rect(rect.x - 16, rect.y - 16, rect.width + 32, rect.height + 32), button); }
            GUI.color = Color.white;
            if (portrait != null) GUI.DrawTexture(rect, portrait, ScaleMode.ScaleToFit, true);
            else GUI.DrawTexture(rect, fallbackWing, ScaleMode.ScaleToFit, true);
            GUI.color = previous;
        }
        private void DrawSmallIcon(Rect rect, Texture texture) { GUI.DrawTexture(rect, texture != null ? texture : fallbackWing, ScaleMode.ScaleToFit, true); }
        /// <summary>
        /// Resets GUI.color to white afterwards, not to whatever it was before.
        /// </summary>
        private static void DrawDivider(float x, float y, float width) { GUI.color = new Color(0.39f, 1f, 1f, 0.62f); GUI.DrawTexture(new Rect(x, y, width, 2), Texture2D.whiteTexture); GUI.color = Color.white; GUI.Label(new Rect(x + width * 0.5f - 14, y - 14, 28, 28), "◆", GUI.skin.label); }

        private void EnsureStyles()
        {
            // titleStyle doubles as the built marker; DrawSharedMissionModal swaps it only
            // temporarily, so it stays non-null once built.
            if (titleStyle != null) return;
            panelStyle = GlassStyle(glass); buttonStyle = GlassStyle(button); secondaryButtonStyle = GlassStyle(glass);
            eyebrowStyle = Label(18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.74f, 1f, 1f));
            titleStyle = Label(28, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            sectionStyle = Label(17, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.55f, 1f, 1f)); sectionStyle.wordWrap = true;
            bodyStyle = Label(16, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white); bodyStyle.wordWrap = true;
            smallStyle = Label(14, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.84f, 0.92f, 0.93f)); smallStyle.wordWrap = true;
            centeredStyle = Label(16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white); centeredStyle.wordWrap = true;
            keyStyle = Label(16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
        }
        /// <summary>
        /// Every text style copies the current skin's label style and clips overflow, which is
        /// another reason it must run inside OnGUI.
        /// </summary>
        private static GUIStyle Label(int size, FontStyle weight, TextAnchor alignment, Color color) => new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = alignment, clipping = TextClipping.Clip, normal = { textColor = color } };
        private static GUIStyle GlassStyle(Texture2D texture)
        {
            // The 22-unit border keeps the rounded corners unstretched when the texture is scaled
            // to a rectangle.
            var style = new GUIStyle(); style.border = new RectOffset(22, 22, 22, 22); style.padding = new RectOffset(0, 0, 0, 0);
            style.normal.background = texture; style.hover.background = texture; style.active.background = texture;
            style.normal.textColor = Color.white; style.fontSize = 17; style.fontStyle = FontStyle.Bold; style.alignment = TextAnchor.MiddleCenter;
            return style;
        }
        /// <summary>
        /// All panel textures are generated in code during Awake, so no image assets are needed.
        /// </summary>
        private void CreateRuntimeArt()
        {
            glass = RoundedTexture(64, new Color(0.025f, 0.105f, 0.115f, .88f), new Color(0.38f, 1f, .98f, .96f), 2.2f);
            button = RoundedTexture(64, new Color(0.10f, 0.57f, .62f, .94f), new Color(.58f, 1f, 1f, 1f), 2.5f);
            dim = SolidTexture(new Color(.015f, .035f, .055f, .62f));
            fallbackFish = SymbolTexture(new Color(1f, .35f, .30f), 0);
            fallbackNest = SymbolTexture(new Color(.58f, .79f, .32f), 1);
            fallbackWing = SymbolTexture(new Color(.70f, .92f, 1f), 2);
        }
        private static Texture2D SolidTexture(Color color) { var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, color); t.Apply(false, true); return t; }
        /// <summary>
        /// Rounded-rectangle texture with soft edges. For each pixel, dx and dy are how far it sits
        /// inside a corner zone and d its distance from that corner's centre; alpha fades over
        /// about a pixel at the outer edge, and inner blends border into fill. With size 64 the
        /// radius is 15.36: pixel (0, 0) has d near 21.7 and alpha 0, while central pixels have d 0
        /// and take the fill colour.
        /// </summary>
        private static Texture2D RoundedTexture(int size, Color fill, Color border, float borderWidth)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var radius = size * .24f;
            for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
            {
                var dx = Mathf.Max(0f, radius - x, x - (size - 1 - radius)); var dy = Mathf.Max(0f, radius - y, y - (size - 1 - radius));
                var d = Mathf.Sqrt(dx * dx + dy * dy); var alpha = Mathf.Clamp01(radius + .75f - d); var inner = Mathf.Clamp01(radius - borderWidth + .75f - d);
                var c = Color.Lerp(border, fill, inner); c.a *= alpha; t.SetPixel(x, y, c);
            }
            t.Apply(false, true); return t;
        }
        /// <summary>
        /// Draws a small symbol over a dark disk of radius 29 centred at (31.5, 31.5); pixels
        /// outside the disk stay clear unless the symbol covers them. Symbol 0 is an ellipse with a
        /// wedge to its right, 1 a clipped ellipse with part of an inner ellipse cut away, and any
        /// other value two mirrored tapered shapes.
        /// </summary>
        private static Texture2D SymbolTexture(Color color, int symbol)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
            {
                var p = new Vector2(x - 31.5f, y - 31.5f); var circle = p.sqrMagnitude < 29f * 29f; var ink = false;
                switch (symbol)
                {
                    case 0: ink = Mathf.Pow((p.x + 4) / 18, 2) + Mathf.Pow(p.y / 10, 2) <= 1 || (p.x > 12 && Mathf.Abs(p.y) < (p.x - 10) * .8f); break;
                    case 1: ink = p.y > -13 && p.y < 10 && Mathf.Pow(p.x / 21, 2) + Mathf.Pow((p.y + 2) / 11, 2) <= 1 && (p.y <= 1 || Mathf.Pow(p.x / 15, 2) + Mathf.Pow(p.y / 7, 2) > 1); break;
                    default: ink = (p.x < 3 && p.y > -20 && p.y < 22 && Mathf.Abs(p.x + 12) < (22 - Mathf.Abs(p.y)) * .65f) || (p.x > -3 && p.y > -20 && p.y < 22 && Mathf.Abs(p.x - 12) < (22 - Mathf.Abs(p.y)) * .65f); break;
                }
                var c = circle ? new Color(.035f, .17f, .18f, .96f) : Color.clear; if (ink) c = color; t.SetPixel(x, y, c);
            }
            t.Apply(false, true); return t;
        }
    }
}
