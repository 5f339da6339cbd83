/*
 * Runs the in-game HUD as a single-instance IMGUI overlay. Awake registers the instance, and
 * duplicates destroy themselves. Update turns key, touch and pause presses into changes of the
 * shared open flags (pause menu, companion chooser, calendar, crystal selector) and re-scans the
 * scene every half second of unscaled time. OnGUI reads those flags to choose one screen, drawn
 * under a scaled safe-area matrix. Opening the pause menu saves the time scale and cursor state
 * and freezes time. Closing it, or destroying the HUD while paused, restores that state.
 */
using System;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Audio;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.InputControls;
using DradeRa.Missions;
using DradeRa.Persistence;
using UnityEngine;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        /// <summary>
        /// Always leaves newbornHeadshots with exactly seven slots. A three-texture array becomes
        /// those three plus four nulls, a nine-texture array keeps its first seven, and null gives
        /// seven empty slots.
        /// </summary>
        public void ConfigureHeadshots(Texture2D[] newborn, Texture2D hatchling, Texture2D young, Texture2D adolescent, Texture2D rosieYoung, Texture2D glimmerYoung)
        {
            newbornHeadshots = newborn == null ? new Texture2D[7] : newborn.Take(7).Concat(Enumerable.Repeat<Texture2D>(null, 7)).Take(7).ToArray();
            galeHatchlingHeadshot = hatchling;
            galeYoungHeadshot = young;
            galeAdolescentHeadshot = adolescent;
            rosieYoungHeadshot = rosieYoung;
            glimmerYoungHeadshot = glimmerYoung;
        }

        private void Awake()
        {
            // A second HUD destroys its whole GameObject and returns before any setup, so the
            // registered instance keeps its state and art.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            // The stored preference defaults to 1, so labels are shown when nothing was saved; any
            // nonzero value counts as visible.
            residentNameLabelsVisible = SyncedPlayerPrefs.GetInt(ResidentNameLabelsPreference, 1) != 0;
            CreateRuntimeArt();
            // Because this is one second ahead, the RefreshSceneReferences call just below skips
            // UpdateAllFoundEvent. Found-event checks begin on a later half-second refresh.
            eventTrackingStartsAt = Time.unscaledTime + 1f;
            RefreshSceneReferences();
        }

        private void OnDestroy()
        {
            // If the HUD is destroyed while paused, this puts the time scale and cursor back;
            // otherwise the game would stay frozen at timeScale 0.
            if (pauseMenuOpen)
            {
                RestoreFromPause();
            }

            if (nearbyChooserOpen)
            {
                RestoreCursor();
            }

            // Only the registered instance clears the static slot, so a duplicate destroyed in
            // Awake leaves the live HUD registered.
            if (instance == this)
            {
                instance = null;
            }

            SharedHudPresentation.ReleaseOwnedTextures();
            DestroyRuntimeArt();
        }

        private void Update()
        {
            // K toggles the calendar, but not while the crystal selector is open or the mission
            // timeline blocks pause input.
            if (!crystalSelectorOpen && Input.GetKeyDown(KeyCode.K) && !MissionTimelineController.BlocksPauseInput)
            {
                if (calendarOpen) SetCalendarOpen(false);
                else OpenContextCalendar();
            }

            GameplayHudPrompt prompt;
            IGameplayHudSource source;
            // A touch action press acts on the selected context prompt only when no pointer
            // overlay, context block or menu transition is active. Only the Calendar and Party
            // routes are handled here.
            if (!IsPointerOverlayOpen && !MissionTimelineController.BlocksContextInput && !MenuTransitionBlocksInput && FantasyTouchControls.ActionPressed
                && TryGetSelectedContext(out source, out prompt))
            {
                if (RouteForKey(prompt.Key) == ContextActionRoute.Calendar)
                {
                    OpenContextCalendar();
                }
                else if (RouteForKey(prompt.Key) == ContextActionRoute.Party)
                {
                    SetNearbyChooserOpen(true);
                }
            }

            // Pause presses close the innermost layer first: the companion chooser, then the pause
            // menu. Only when neither is open does a press open the pause menu, and only if the
            // timeline allows it.
            if (DradeRaControls.PausePressed)
            {
                if (nearbyChooserOpen)
                {
                    SetNearbyChooserOpen(false);
                }
                else if (pauseMenuOpen)
                {
                    SetPauseMenuOpen(false);
                }
                else if (!MissionTimelineController.BlocksPauseInput)
                {
                    SetPauseMenuOpen(true);
                }
            }
            // Runs after the pause handling, so a frame that just opened the pause menu cannot
            // also toggle the companion chooser.
            if (!pauseMenuOpen && DradeRaControls.CompanionMenuPressed)
            {
                SetNearbyChooserOpen(!nearbyChooserOpen);
            }

            if (nearbyChooserOpen && !MissionTimelineController.IsModalOpen)
            {
                HandleCompanionShortcuts();
            }

            // Unscaled time keeps this half-second refresh running while the pause menu holds
            // timeScale at 0.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.5f;
                RefreshSceneReferences();
            }
        }

        /// <summary>
        /// Rebuilds every cached scene reference from scratch: the tagged player, the main camera,
        /// the dragonette list and the HUD sources. Any of these may come back null or empty, and
        /// the draw methods check for that.
        /// </summary>
        private void RefreshSceneReferences()
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
            gameplayCamera = Camera.main;
            // Only active controllers with an Assignment are kept, sorted by RecoveryOrder and
            // capped at seven. The compass later treats this order as the visiting order.
            dragonettes = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(item => item.Assignment != null).OrderBy(item => item.RecoveryOrder).Take(7).ToArray();
            // Sources are cleared and refilled on every refresh, so destroyed or deactivated
            // behaviours drop out within half a second.
            sources.Clear();
            foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
            {
                if (behaviour is IGameplayHudSource source)
                {
                    sources.Add(source);
                }
            }

            if (Time.unscaledTime >= eventTrackingStartsAt)
            {
                UpdateAllFoundEvent();
            }
        }

        /// <summary>
        /// Nothing is drawn while a mission modal is open.
        /// </summary>
        private void OnGUI()
        {
            if (MissionTimelineController.IsModalOpen)
            {
                return;
            }

            EnsureStyles();
            SharedHudPresentation.Ensure();
            Rect uiArea = SharedHudPresentation.SafeArea(Screen.width, Screen.height, Screen.safeArea);
            float uiScale = SharedHudPresentation.Scale(uiArea);
            Matrix4x4 previousMatrix = GUI.matrix;
            // Draws in virtual units: the matrix moves the origin to the safe-area corner and
            // scales by uiScale. For example, a 1920×1080 safe area at scale 1.5 gives a 1280×720
            // canvas for every draw call below.
            GUI.matrix = Matrix4x4.TRS(new Vector3(uiArea.x, uiArea.y, 0f), Quaternion.identity, new Vector3(uiScale, uiScale, 1f));
            float width = uiArea.width / uiScale;
            float height = uiArea.height / uiScale;
            SetFieldJournalTheme(pauseMenuOpen || nearbyChooserOpen);
            // Only one main screen is drawn per pass. The chooser wins over the pause menu, and
            // inside the pause menu the order is calendar, journal page, crystal selector, then
            // settings.
            if (nearbyChooserOpen)
            {
                DrawSharedParty(width, height);
            }
            else if (pauseMenuOpen)
            {
                if (calendarOpen) DrawSharedCalendar(width, height);
                else if (journalPageOpen) DrawJournalPage(width, height);
                else if (crystalSelectorOpen) DrawCrystalSelector(width, height);
                else DrawSharedSettings(width, height);
            }
            else
            {
                DrawSharedGameplay(width, height);
            }
            // Travel progress appears only during normal gameplay. Opening the pause menu also
            // asks active travel to cancel.
            if (!pauseMenuOpen && !nearbyChooserOpen && IslandCrystalTravel.Active?.Busy == true)
            {
                DrawCrystalTravelProgress(width, height);
            }
            // The theme is reset and the previous matrix restored, so other OnGUI drawers are not
            // left with the journal theme or the HUD scale.
            SetFieldJournalTheme(false);
            GUI.matrix = previousMatrix;
        }

        private void DrawMissionPrompt(float width)
        {
            if (!MissionTimelineController.TryGetMissionHudSummary(out string objective, out string summarySource))
            {
                return;
            }
            CalculateTopHudRects(width, out Rect panel, out _);
            // The empty button covers the whole panel and is drawn first, so the labels drawn
            // afterwards sit on top while any click on the panel opens the journal.
            if (GUI.Button(panel, GUIContent.none, cyanGlassStyle))
            {
                MissionTimelineController.OpenJournalFromHud();
            }

            GUI.Box(new Rect(panel.x + 16f, panel.y + 17f, 48f, 40f), GUIContent.none, mutedGlassStyle);
            GUI.Label(new Rect(panel.x + 16f, panel.y + 17f, 48f, 40f), "M", keyStyle);
            GUI.Label(new Rect(panel.x + 78f, panel.y + 8f, 130f, 22f), "ACTIVE MISSION", smallStyle);
            GUI.Label(new Rect(panel.x + 78f, panel.y + 27f, panel.width - 98f, 24f), objective, titleStyle);

            Rect summaryRect = new(panel.x + 78f, panel.y + 50f, panel.width - 98f, 19f);
            // Live mission text is fitted once per source/width instead of allocating an
            // ellipsized string on every OnGUI pass; Unity's clipped GUI.Label remains the
            // safety net for unusually wide fonts or manually localized text.
            if (!string.Equals(missionSummarySource, summarySource, StringComparison.Ordinal)
                || !Mathf.Approximately(missionSummaryWidth, summaryRect.width))
            {
                missionSummarySource = summarySource;
                missionSummaryWidth = summaryRect.width;
                // Line breaks become spaces so the summary stays on one line before it is
                // measured.
                missionSummaryText = (summarySource ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ');
                if (missionSummaryStyle.CalcSize(new GUIContent(missionSummaryText)).x > summaryRect.width)
                {
                    string fitted = missionSummaryText;
                    const string ellipsis = "…";
                    // Drops one trailing character at a time until the text plus the ellipsis
                    // fits. If nothing fits, the text empties and only the ellipsis is shown. This
                    // runs only when the source text or width changes.
                    while (fitted.Length > 0 && missionSummaryStyle.CalcSize(new GUIContent(fitted + ellipsis)).x > summaryRect.width)
                    {
                        fitted = fitted[..^1];
                    }
                    // Trailing spaces are trimmed so the ellipsis does not follow a gap, for
                    // example "Find the …" becomes "Find the…".
                    missionSummaryText = fitted.TrimEnd() + ellipsis;
                }
            }
            GUI.Label(summaryRect, missionSummaryText, missionSummaryStyle);
        }

        private void DrawCelestialClock()
        {
            FantasyDayNightController clock = FantasyDayNightController.Active;
            if (clock == null) return;

            Rect panel = new(20f, 96f, 318f, 64f);
            DrawPanel(panel, panelStrongTexture, new Color(0.55f, 0.9f, 1f, 0.72f));
            // The invisible button covers the whole clock panel, so a click anywhere on it opens
            // the calendar.
            if (GUI.Button(panel, GUIContent.none, GUIStyle.none)) SetCalendarOpen(true);

            Vector2 orbitCenter = new(panel.x + 39f, panel.y + 32f);
            const float orbitRadius = 18f;
            Rect dialRect = new(orbitCenter.x - 24f, orbitCenter.y - 24f, 48f, 48f);
            GUI.color = new Color(0.08f, 0.16f, 0.3f, 0.92f);
            GUI.DrawTexture(dialRect, celestialDiscTexture, ScaleMode.StretchToFill, true);
            GUI.color = new Color(0.48f, 0.88f, 1f, 0.34f);
            GUI.DrawTexture(new Rect(orbitCenter.x - 19f, orbitCenter.y, 38f, 1f), Texture2D.whiteTexture);

            // Converts the normalized day fraction into an angle on the dial. Fraction 0 puts the
            // sun directly below the centre (screen y grows downward), 0.25 at the right, 0.5 at
            // the top and 0.75 at the left. The moon is always placed opposite the sun.
            float angle = (clock.NormalizedTime * 360f - 90f) * Mathf.Deg2Rad;
            Vector2 sunDirection = new(Mathf.Cos(angle), -Mathf.Sin(angle));
            Vector2 sun = orbitCenter + sunDirection * orbitRadius;
            Vector2 moon = orbitCenter - sunDirection * orbitRadius;
            float daylight = 1f - clock.NightFactor;
            // The sun fades from grey to gold as NightFactor falls, and the moon brightens with
            // its computed illumination.
            GUI.color = Color.Lerp(new Color(0.42f, 0.45f, 0.48f, 0.48f), new Color(1f, 0.77f, 0.22f, 1f), daylight);
            GUI.DrawTexture(new Rect(sun.x - 5f, sun.y - 5f, 10f, 10f), celestialDiscTexture, ScaleMode.StretchToFill, true);
            float moonBrightness = FantasyDayNightController.CalculateMoonIllumination(clock.MoonPhase);
            GUI.color = Color.Lerp(new Color(0.34f, 0.48f, 0.6f, 0.72f), new Color(0.78f, 0.94f, 1f, 1f), moonBrightness);
            GUI.DrawTexture(new Rect(moon.x - 4.5f, moon.y - 4.5f, 9f, 9f), celestialDiscTexture, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;

            // Rounds to the nearest minute and wraps at 1440. For example, 13.5 hours becomes 810
            // minutes, shown as "13:30", and 23.999 hours rounds to 1440 and shows "00:00".
            int minutes = Mathf.FloorToInt(clock.CurrentHour * 60f + 0.5f) % 1440;
            string time = string.Format("{0:00}:{1:00}", minutes / 60, minutes % 60);
            GUI.Label(new Rect(panel.x + 76f, panel.y + 7f, panel.width - 88f, 24f), clock.SolarPhaseName + "  ·  " + time, bodyStyle);
            GUI.Label(new Rect(panel.x + 76f, panel.y + 31f, panel.width - 88f, 20f),
                string.Format("{0}  ·  MOON {1}/{2}", clock.LunarPhaseName, clock.LunarDay + 1, clock.LunarCycleDays), smallStyle);
            GUI.Label(new Rect(panel.x + 76f, panel.y + 47f, panel.width - 88f, 14f), string.Format("{0}  ·  K", clock.CalendarDate), compassTickStyle);
        }

        private void DrawCompass(float width)
        {
            if (player == null)
            {
                return;
            }

            // The bearing follows the camera's flattened forward direction. When the camera points
            // almost straight up or down, that flattened vector is near zero, so the player's
            // forward is used instead.
            Vector3 bearingForward = gameplayCamera != null ? gameplayCamera.transform.forward : player.forward;
            bearingForward.y = 0f;
            if (bearingForward.sqrMagnitude < 0.001f)
            {
                bearingForward = player.forward;
            }

            // Atan2(x, z) gives 0° along +Z and 90° along +X, and Repeat wraps the result into [0,
            // 360).
            float playerBearing = Mathf.Repeat(Mathf.Atan2(bearingForward.x, bearingForward.z) * Mathf.Rad2Deg, 360f);
            CalculateTopHudRects(width, out Rect missionPanel, out Rect compassPanel);
            DrawPanel(compassPanel, panelStrongTexture, new Color(0.58f, 0.95f, 1f, 0.78f));
            GUI.Label(new Rect(compassPanel.x + 14f, compassPanel.y + 7f, 46f, 20f), string.Format("{0:000}°", Mathf.RoundToInt(playerBearing)), compassTickStyle);

            Rect strip = new(compassPanel.x + 62f, compassPanel.y + 5f, compassPanel.width - 124f, 42f);
            GUI.BeginGroup(strip);
            float center = strip.width * 0.5f;
            // Ticks are placed every 15°, starting from a multiple of 15 about 100° to the left.
            // At bearing 37, firstTick is floor(-4.2)·15 = -75, which is drawn as 285°.
            int firstTick = Mathf.FloorToInt((playerBearing - 100f) / 15f) * 15;
            for (int candidate = firstTick; candidate <= playerBearing + 100f; candidate += 15)
            {
                float bearing = Mathf.Repeat(candidate, 360f);
                float relative = Mathf.DeltaAngle(playerBearing, bearing);
                // Maps ±180° across twice the strip width, so only ticks within about ±90° land
                // inside the strip. Ticks outside it are skipped on the next line.
                float tickX = center + relative / 180f * strip.width;
                if (tickX < 0f || tickX > strip.width) continue;
                // Every 45° is a major tick: it is taller, brighter and labelled.
                bool major = Mathf.RoundToInt(bearing) % 45 == 0;
                string cardinal = CardinalLabel(bearing);
                GUI.color = major ? new Color(0.76f, 0.98f, 1f, 0.88f) : new Color(0.64f, 0.86f, 0.9f, 0.48f);
                GUI.DrawTexture(new Rect(tickX, major ? 20f : 25f, 1f, major ? 14f : 8f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (major && !string.IsNullOrEmpty(cardinal)) GUI.Label(new Rect(tickX - 22f, 0f, 44f, 22f), cardinal, compassCardinalStyle);
                else if (major) GUI.Label(new Rect(tickX - 20f, 1f, 40f, 18f), Mathf.RoundToInt(bearing).ToString(), compassTickStyle);
            }
            // The fixed triangle at the strip centre marks the player's current heading.
            GUI.Label(new Rect(center - 18f, 29f, 36f, 15f), "▲", compassCardinalStyle);
            GUI.EndGroup();

            // Gale's letter takes precedence; a selected camp visit is next, then the invitation,
            // the mission timeline and the remaining mission targets.
            bool ceremonialTarget = HavenOccasionController.TryGetGaleThankYouCompassTarget(out Transform objective, out string targetName)
                || HavenCampVisitController.TryGetCompassTarget(out objective, out targetName)
                || HavenOccasionController.TryGetCommunityInvitationCompassTarget(out objective, out targetName)
                || MissionTimelineController.TryGetCompassTarget(out objective, out targetName)
                || HavenDomesticLifeController.TryGetNextMissionTarget(player.position, out objective, out targetName)
                || HavenHearthProject.TryGetNextMissionTarget(player.position, out objective, out targetName);
            // With no target from the priority chain, paused timeline guidance is shown as text.
            // Otherwise the compass falls back to dragonettes.
            if (!ceremonialTarget)
            {
                if (MissionTimelineController.TryGetPausedCompassGuidance(out string cannotLeadUntil))
                {
                    DrawCompassTargetLabel(compassPanel, cannotLeadUntil);
                    return;
                }

                // Takes the first unfound dragonette in RecoveryOrder, not the closest one by
                // distance.
                DragonetteRecoveryController nearest = dragonettes.FirstOrDefault(item => item != null && !IsFound(item));
                if (nearest == null)
                {
                    DrawCompassTargetLabel(compassPanel, "Haven family complete");
                    return;
                }

                objective = nearest.transform;
                targetName = nearest.Identity == null ? "Dragonette" : nearest.Identity.DisplayName;
            }

            Vector3 objectiveVector = objective.position - player.position;
            objectiveVector.y = 0f;
            float objectiveBearing = Mathf.Repeat(Mathf.Atan2(objectiveVector.x, objectiveVector.z) * Mathf.Rad2Deg, 360f);
            float relativeBearing = Mathf.DeltaAngle(playerBearing, objectiveBearing);

            int meters = Mathf.RoundToInt(objectiveVector.magnitude);
            // Within ±7° only the diamond is shown. Otherwise the arrow points to the side of the
            // turn, so a relative bearing of -30° gives "◀  ◆".
            string direction = Mathf.Abs(relativeBearing) <= 7f ? "◆" : relativeBearing < 0f ? "◀  ◆" : "◆  ▶";
            DrawCompassTargetLabel(compassPanel, $"{direction}  {targetName.ToUpperInvariant()}  ·  {meters} m");
        }

        private void DrawCompassTargetLabel(Rect compassRect, string text)
        {
            Rect targetRect = new(compassRect.x + 14f, compassRect.y + 47f, compassRect.width - 28f, 26f);
            // The fit style is reset to the base font size on every call, so shrinking for one
            // long label does not carry over to the next.
            compassTargetFitStyle.fontSize = compassTargetStyle.fontSize;
            // Shrinks the font one point at a time until the text fits, but never below size 9.
            // Text that is still too wide at size 9 is clipped by the label.
            while (compassTargetFitStyle.fontSize > 9 && compassTargetFitStyle.CalcSize(new GUIContent(text)).x > targetRect.width)
            {
                compassTargetFitStyle.fontSize--;
            }
            GUI.Label(targetRect, text, compassTargetFitStyle);
        }

        private void DrawMissionObjectiveMarker(float width, float height)
        {
            if (player == null || gameplayCamera == null)
            {
                return;
            }

            // A domestic-life target suppresses the marker entirely. Only a hearth-project target
            // is drawn, and only when domestic life has none.
            if (HavenDomesticLifeController.TryGetNextMissionTarget(player.position, out Transform objective, out string objectiveName))
            {
                return;
            }

            if (!HavenHearthProject.TryGetNextMissionTarget(player.position, out objective, out objectiveName))
            {
                return;
            }

            if (objective == null)
            {
                return;
            }

            Vector3 screenPoint = gameplayCamera.WorldToScreenPoint(objective.position + Vector3.up * 1.25f);
            // A z value of zero or less means the point is behind the camera, so no marker is
            // drawn.
            if (screenPoint.z <= 0f)
            {
                return;
            }

            // Converts screen pixels into the HUD's virtual units. Y is flipped because screen
            // coordinates start at the bottom while GUI coordinates start at the top.
            float x = screenPoint.x / (Screen.width / width);
            float y = height - screenPoint.y / (Screen.height / height);
            // Markers within 80 units of either side, 105 of the top or 90 of the bottom are not
            // drawn.
            if (x < 80f || x > width - 80f || y < 105f || y > height - 90f)
            {
                return;
            }

            int meters = Mathf.RoundToInt(PlanarDistance(player.position, objective.position));
            Rect markerRect = new(x - 105f, y - 25f, 210f, 30f);
            GUI.Box(markerRect, GUIContent.none, cyanGlassStyle);
            GUI.Label(markerRect, string.Format("◆  {0}  ·  {1} m", objectiveName, meters), smallStyle);
        }

        private static string CardinalLabel(float bearing)
        {
            string[] labels = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Rounds to the nearest 45° sector, and %8 folds 360° back onto N. For example, 350°
            // gives index 8, which becomes N, and 23° gives 0.51, which rounds to 1 (NE).
            int index = Mathf.RoundToInt(Mathf.Repeat(bearing, 360f) / 45f) % 8;
            return labels[index];
        }

        private bool WantsPointerAt(Vector2 screenPosition)
        {
            // While any pointer overlay is open or a menu transition is running, the HUD claims
            // every pointer position.
            if (IsPointerOverlayOpen || MenuTransitionBlocksInput)
            {
                return true;
            }

            return SharedHudPresentation.HitTest(
                screenPosition,
                Screen.width,
                Screen.height,
                Screen.safeArea,
                TryGetSelectedContext(out _, out _),
                contextPanelHeight,
                SharedHudPresentation.Touch);
        }

        private void CompanionExtras(out bool swimming, out bool camp)
        {
            HavenJourneyPartyController walk = HavenJourneyPartyController.Active;
            // The first flag is set only when a party controller exists, owns the current save and
            // no story is active. The camp flag also needs a camp activity or a nearby camp.
            swimming = walk != null && walk.OwnsCurrentSave && !HavenJourneyPartyController.HasActiveStory();
            camp = swimming && (walk.IsCampActivityActive || walk.NearbyCamp != null);
        }

        private static Rect CompanionChooserRect(float width, float height, int rows, bool swimming, bool camp)
        {
            float w = 370f;
            // The height is 104, plus 44 for each active extra section, plus 58 per row with at
            // least one row counted, capped at the screen height minus 120. For example, three
            // rows with both flags set gives 104+44+44+174 = 366.
            return new Rect(width - w - 20f, 88f, w,
                Mathf.Min(104f + (swimming ? 44f : 0f) + (camp ? 44f : 0f) + Mathf.Max(1, rows) * 58f, height - 120f));
        }

        private static bool IsScreenPointOverInteractivePanel(Vector2 screenPosition, float screenWidth, float screenHeight, bool missionVisible)
        {
            // Non-positive screen sizes always return false. Otherwise the whole screen is used as
            // the safe area, with no context panel and no touch layout.
            return screenWidth > 0f && screenHeight > 0f
                && SharedHudPresentation.HitTest(screenPosition, screenWidth, screenHeight,
                    new Rect(0f, 0f, screenWidth, screenHeight), false, 0f, false);
        }

        private static void CalculateTopHudRects(float width, out Rect missionRect, out Rect compassRect)
        {
            const float compassInset = 552f;
            // The usable width is never counted below 1272 before the 552 left inset is removed.
            // At width 1920 the cluster is 886 wide, starting at x 552, with a mission panel of
            // about 487 and a compass of about 387. At width 1280 the mission panel is clamped to
            // 420 and the compass gets 288.
            float outerWidth = Mathf.Max(1272f, width - 482f) - compassInset;
            float clusterWidth = Mathf.Min(900f, outerWidth);
            float x = compassInset + Mathf.Max(0f, outerWidth - clusterWidth) * 0.5f;
            float missionWidth = Mathf.Clamp(clusterWidth * 0.55f, 420f, 495f);
            float compassWidth = clusterWidth - 12f - missionWidth;
            missionRect = new Rect(x, 18f, missionWidth, 82f);
            compassRect = new Rect(missionRect.xMax + 12f, 18f, compassWidth, 82f);
        }

        private void DrawAudioControls(float width)
        {
            Rect panel = new(width - 470f, 20f, 168f, 54f);
            DrawPanel(panel, panelTexture, new Color(0.7f, 1f, 1f, 0.82f));
            if (GUI.Button(new Rect(panel.x + 7f, panel.y + 8f, 52f, 38f), FantasyAudioSettings.MusicMuted ? "MUTED" : "MUTE", audioButtonStyle)) FantasyAudioSettings.ToggleMusicMute();
            float volume = FantasyAudioSettings.MusicVolume;
            float newVolume = GUI.HorizontalSlider(new Rect(panel.x + 65f, panel.y + 18f, 61f, 20f), volume, 0f, 1f);
            // The volume is written only when the slider actually moved, so idle GUI passes do not
            // touch the audio settings.
            if (!Mathf.Approximately(volume, newVolume)) FantasyAudioSettings.MusicVolume = newVolume;
            GUI.Label(new Rect(panel.x + 130f, panel.y + 10f, 32f, 34f), Mathf.RoundToInt(newVolume * 100f).ToString(), centeredStyle);
            // Settings are saved once, when the mouse is released over the panel, rather than on
            // every drag step.
            if (Event.current.type == EventType.MouseUp && panel.Contains(Event.current.mousePosition)) FantasyAudioSettings.Save();

            Rect seaPanel = new(panel.x, panel.yMax + 6f, panel.width, 54f);
            DrawPanel(seaPanel, panelTexture, new Color(0.7f, 1f, 1f, 0.82f));
            // The sea button flips the ambience mute flag directly, while music uses the toggle
            // method.
            if (GUI.Button(new Rect(seaPanel.x + 7f, seaPanel.y + 8f, 52f, 38f),
                FantasyAudioSettings.AmbienceMuted ? "SEA OFF" : "SEA", audioButtonStyle)) FantasyAudioSettings.AmbienceMuted = !FantasyAudioSettings.AmbienceMuted;
            float seaVolume = FantasyAudioSettings.AmbienceVolume;
            float newSeaVolume = GUI.HorizontalSlider(new Rect(seaPanel.x + 65f, seaPanel.y + 18f, 61f, 20f), seaVolume, 0f, 1f);
            if (!Mathf.Approximately(seaVolume, newSeaVolume)) FantasyAudioSettings.AmbienceVolume = newSeaVolume;
            GUI.Label(new Rect(seaPanel.x + 130f, seaPanel.y + 10f, 32f, 34f), Mathf.RoundToInt(newSeaVolume * 100f).ToString(), centeredStyle);
            if (Event.current.type == EventType.MouseUp && seaPanel.Contains(Event.current.mousePosition)) FantasyAudioSettings.Save();
        }

        private void DrawPauseMenu(float width, float height)
        {
            GUI.color = new Color(0.01f, 0.04f, 0.06f, 0.6f);
            // Dims the whole virtual canvas behind a fixed 490×460 panel centred on it.
            GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Rect panel = new(width * 0.5f - 245f, height * 0.5f - 230f, 490f, 460f);
            DrawPanel(panel, panelStrongTexture, new Color(0.62f, 0.97f, 1f, 0.92f));
            GUI.Label(new Rect(panel.x + 32f, panel.y + 36f, panel.width - 64f, 42f), "GAME PAUSED", new GUIStyle(centeredStyle) { fontSize = 26 });
            GUI.Label(new Rect(panel.x + 48f, panel.y + 86f, panel.width - 96f, 30f), DradeRaSave.ActiveSlotName, centeredStyle);

            if (DrawPauseAction(new Rect(panel.x + 70f, panel.y + 145f, panel.width - 140f, 64f), "ESC", "RESUME GAME", cyanGlassStyle))
            {
                SetPauseMenuOpen(false);
            }
            if (DrawPauseAction(new Rect(panel.x + 70f, panel.y + 229f, panel.width - 140f, 64f), string.Empty, "EXIT TO MAIN MENU", rowButtonStyle))
            {
                ExitToMainMenu();
            }
            if (DrawPauseAction(new Rect(panel.x + 70f, panel.y + 313f, panel.width - 140f, 58f), string.Empty, "QUIT GAME", mutedGlassStyle))
            {
                QuitGame();
            }
            GUI.Label(new Rect(panel.x + 48f, panel.y + 397f, panel.width - 96f, 26f), "Progress is saved before leaving", centeredStyle);
        }

        private bool DrawPauseAction(Rect rect, string key, string label, GUIStyle style)
        {
            // The button is drawn first and covers the whole row, so the key badge and label drawn
            // afterwards do not block clicks.
            bool pressed = GUI.Button(rect, GUIContent.none, style);
            if (!string.IsNullOrWhiteSpace(key))
            {
                Rect keyRect = new(rect.x + 16f, rect.y + 16f, 54f, rect.height - 32f);
                GUI.Box(keyRect, GUIContent.none, mutedGlassStyle);
                GUI.Label(keyRect, key, keyStyle);
            }
            GUI.Label(new Rect(rect.x + 24f, rect.y, rect.width - 48f, rect.height), label, centeredStyle);
            return pressed;
        }

        private void SetPauseMenuOpen(bool open)
        {
            // Calling with the current state does nothing. This keeps a repeated open from
            // overwriting the saved time scale with 0.
            if (pauseMenuOpen == open) return;
            BlockMenuTransition();
            if (open && IslandCrystalTravel.Active?.Busy == true)
            {
                // Opening the pause menu cancels any crystal travel in progress.
                IslandCrystalTravel.Active.RequestCancel();
            }
            pauseMenuOpen = open;
            // Every change, open or close, returns to the settings view by clearing the journal
            // page. Closing also clears the crystal selector and the calendar, and saves the audio
            // settings.
            journalPageOpen = false;
            if (!open) crystalSelectorOpen = false;
            if (!open)
            {
                calendarOpen = false;
                FantasyAudioSettings.Save();
            }
            if (open)
            {
                if (nearbyChooserOpen)
                {
                    // The chooser is closed before the cursor state is captured, so its own close
                    // runs first.
                    SetNearbyChooserOpen(false);
                }
                // The previous time scale and cursor state are captured before time is frozen and
                // the cursor freed; reversing this order would save the paused values.
                timeScaleBeforePause = Time.timeScale;
                cursorLockBeforePause = Cursor.lockState;
                cursorVisibleBeforePause = Cursor.visible;
                Time.timeScale = 0f;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                RestoreFromPause();
            }
        }

        private void RestoreFromPause()
        {
            // A saved time scale of zero or less resumes at 1, so closing the pause menu never
            // leaves the game frozen.
            Time.timeScale = timeScaleBeforePause <= 0f ? 1f : timeScaleBeforePause;
            Cursor.lockState = cursorLockBeforePause;
            Cursor.visible = cursorVisibleBeforePause;
        }
    }
}
