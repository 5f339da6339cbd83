/*
 * Draws the IMGUI screens of the play HUD: the party chooser, the always-visible gameplay overlay,
 * and the journal pages with their tab strip. Each Draw method runs during an OnGUI pass with the
 * screen width and height and places its controls relative to SharedHudPresentation panels and
 * rects. State carries over between passes: scroll positions (all journal pages share
 * sharedPageScroll), the per-frame displayedParty cache, the measured contextPanelHeight, and the
 * camp feedback text with its expiry time. Screens switch through SetNearbyChooserOpen,
 * SetCalendarOpen, SetPauseMenuOpen and OpenJournalPage, and every BeginScrollView is closed by
 * EndScrollView inside the same method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        /// <summary>
        /// Lists found dragonettes with invite/send-home rows, then the name-label toggle and
        /// optional swimming and camp buttons below them. The list uses two columns (travelling vs.
        /// at Haven) when the content is at least 820 px wide, and a single list otherwise. Example
        /// with 3 travelling and 5 resident friends and 108 px per row: split height is 44 + 5 ×
        /// 108 = 584 and single height is 8 × 108 = 864.
        /// </summary>
        private void DrawSharedParty(float width, float height)
        {
            var panel = SharedHudPresentation.MenuRect(width, height);
            SharedHudPresentation.DrawMenu(panel, "Party", "Party");
            if (SharedHudPresentation.CloseButton(panel))
                SetNearbyChooserOpen(false);
            // Only friends passing IsFound are counted, listed or used for the header total.
            var knownFriends = dragonettes
                .Where(IsFound)
                .ToArray();
            GUI.Label(new Rect(panel.x + 24f, panel.y + 64f, panel.width - 48f, 44f), $"{knownFriends.Length} friends found · Select a friend to invite or send home", SharedHudPresentation.Ink);
            // CompanionExtras decides whether the swimming and camp buttons appear this pass, and
            // both buttons act on the active journey party.
            CompanionExtras(out bool showSwimLesson, out bool showCampLesson);
            var party = HavenJourneyPartyController.Active;
            var listArea = new Rect(panel.x + 24f, panel.y + 122f, panel.width - 48f, panel.height - 146f);

            const float companionRowHeight = 98f;
            const float rowGap = 10f;
            float rowHeight = companionRowHeight + rowGap;
            float contentWidth = listArea.width - 24f;
            // A friend counts as travelling in either following state, and every other found
            // friend falls into the resident column through Except.
            var travellingFriends = knownFriends
                .Where(friend => friend.State == DragonetteRecoveryState.ResidentFollowing ||
                                 friend.State == DragonetteRecoveryState.Following)
                .ToArray();
            var residentFriends = knownFriends.Except(travellingFriends).ToArray();
            bool twoColumns = contentWidth >= 820f;
            float singleContentHeight = knownFriends.Length * rowHeight;
            float splitContentHeight = 44f + Mathf.Max(travellingFriends.Length, residentFriends.Length) * rowHeight;
            float companionContentHeight = twoColumns ? splitContentHeight : singleContentHeight;
            const float extraButtonHeight = 64f;
            // The camp button is 76 px tall instead of 48, so it reserves 28 px more than the 64
            // px step used for other buttons.
            float ritualButtonsHeight = (showSwimLesson ? extraButtonHeight : 0f) + (showCampLesson ? extraButtonHeight + 28f : 0f);
            // The content is never shorter than the view (less 4 px), so the list fills the area
            // even with few rows. Example: a single column with 2 friends and both extras gives
            // 216 + 156 + 64 = 436.
            companionChooserScroll = SharedHudPresentation.BeginScrollView(listArea, companionChooserScroll, new Rect(0, 0, contentWidth, Mathf.Max(listArea.height - 4f, companionContentHeight + ritualButtonsHeight + extraButtonHeight)), false, true);
            if (knownFriends.Length == 0)
                GUI.Label(new Rect(12, 0, contentWidth - 24f, 52f), "No dragonettes have joined the Haven yet.", SharedHudPresentation.Ink);
            // With no friends, the actions start at 64, below the 52 px empty-list message instead
            // of at the zero row height.
            float actionsY = knownFriends.Length == 0 ? extraButtonHeight : companionContentHeight;
            if (twoColumns)
            {
                // Two equal columns share the width after a 24 px gutter.
                float columnWidth = (contentWidth - 24f) * 0.5f;
                GUI.Label(new Rect(0f, 0f, columnWidth, 36f), $"Coming along · {travellingFriends.Length}", SharedHudPresentation.InkHeading);
                GUI.Label(new Rect(columnWidth + 24f, 0f, columnWidth, 36f), "At Haven / returning", SharedHudPresentation.InkHeading);
                for (int row = 0; row < travellingFriends.Length; row++)
                    DrawCompanionRow(new Rect(0f, 44f + row * rowHeight, columnWidth, companionRowHeight), travellingFriends[row], row);
                for (int row = 0; row < residentFriends.Length; row++)
                    DrawCompanionRow(new Rect(columnWidth + 24f, 44f + row * rowHeight, columnWidth, companionRowHeight), residentFriends[row], row);
            }
            else
            {
                for (int row = 0; row < knownFriends.Length; row++)
                    DrawCompanionRow(new Rect(0, row * rowHeight, contentWidth, companionRowHeight), knownFriends[row], row);
            }
            // The toggle is stored as 1 or 0 and saved right away, so the choice persists without
            // waiting for another save.
            if (GUI.Button(new Rect(0, actionsY, contentWidth, 48f), "Name labels: " + (residentNameLabelsVisible ? "On" : "Off"), SharedHudPresentation.Button))
            {
                residentNameLabelsVisible = !residentNameLabelsVisible;
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(ResidentNameLabelsPreference, residentNameLabelsVisible ? 1 : 0);
                DradeRa.Persistence.SyncedPlayerPrefs.Save();
            }
            // Each 48 px action button advances the cursor by 64, leaving a 16 px gap.
            actionsY += extraButtonHeight;
            if (showSwimLesson)
            {
                if (GUI.Button(new Rect(0, actionsY, contentWidth, 48f), party.IsPractisingSwimming ? "End swimming practice" : "Learn swimming with Tide", SharedHudPresentation.Button))
                {
                    if (party.IsPractisingSwimming) party.StopSwimmingPractice();
                    else party.TryBeginSwimmingPractice();
                }
                actionsY += extraButtonHeight;
            }
            if (showCampLesson)
            {
                // With no camp activity, the label shows the last failure message for five seconds
                // after a failed start and the invitation otherwise. During an activity it reports
                // leaving, the settled camper count (companions plus the player, e.g. 3 companions
                // → "4 campers") or gathering.
                string campLabel = !party.IsCampActivityActive
                    ? (Time.unscaledTime < campFeedbackUntil ? campFeedback : "Settle at our shared camp")
                    : party.IsLeavingCamp ? "Leaving through the camp entrance"
                    : party.IsSettledAtCamp ? $"{party.State.Companions.Count + 1} campers · Resume travelling"
                    : "Gathering · keep the aisle clear";
                if (GUI.Button(new Rect(0, actionsY, contentWidth, 76f), campLabel, SharedHudPresentation.Button))
                {
                    // A click ends any active camp activity, or tries to start one; on failure the
                    // message stays on the button for 5 s of unscaled time, so it also counts down
                    // while game time is scaled or paused.
                    if (party.IsCampActivityActive) party.EndCampActivity(true);
                    else if (!party.TryBeginNearbyCamp(out campFeedback)) campFeedbackUntil = Time.unscaledTime + 5f;
                }
            }
            // Closes the scroll view opened for the list area.
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Draws the in-play overlay: the clock/weather, journal, party and menu buttons, the
        /// mission summary box, the row of travelling friends, and then the compass, context
        /// prompt, completion toast, nearby labels and, on touch devices, extra buttons.
        /// </summary>
        private void DrawSharedGameplay(float width, float height)
        {
            SharedHudPresentation.Ensure();
            var day = DradeRa.Atmosphere.FantasyDayNightController.Active;
            // The minutes come from the hour's fraction: CurrentHour 7.75 gives "07:45". Without a
            // day controller the button just reads "Haven".
            string clock = day == null ? "Haven" : $"{day.CalendarDate.Season} {day.CalendarDate.Day} · {Mathf.FloorToInt(day.CurrentHour):00}:{Mathf.FloorToInt((day.CurrentHour % 1) * 60f):00}";
            var weather = day != null ? day.GetComponent<DradeRa.Weather.HavenWeatherController>() : null;
            if (weather != null && weather.State != null)
                clock += " · " + weather.CurrentWeatherName;
            // The icon is the moon from 18:00 until 06:00 and the sun otherwise, including when no
            // day controller exists.
            if (SharedHudPresentation.IconButton(SharedHudPresentation.DateRect,
                    day != null && (day.CurrentHour < 6f || day.CurrentHour >= 18f) ? "Moon" : "Sun",
                    clock, SharedHudPresentation.QuietButton))
                SetCalendarOpen(true);
            if (SharedHudPresentation.IconButton(SharedHudPresentation.JournalRect, "Journal", "Journal", SharedHudPresentation.QuietButton))
                OpenJournalPage(JournalPage.Invitations);
            if (SharedHudPresentation.IconButton(SharedHudPresentation.PartyRect, "Party", "Party", SharedHudPresentation.QuietButton))
                SetNearbyChooserOpen(true);
            if (SharedHudPresentation.IconButton(SharedHudPresentation.MenuButtonRect, "Menu", "Menu", SharedHudPresentation.QuietButton))
                SetPauseMenuOpen(true);

            // cursor is the top of the friend cards: 144 by default, or 12 px below the mission
            // box when one is shown.
            float cursor = 144f;
            if (DradeRa.Missions.MissionTimelineController.TryGetMissionHudSummary(out string title, out string detail))
            {
                var rect = SharedHudPresentation.IntentRect;
                float titleHeight = SharedHudPresentation.LightHeading.CalcHeight(new GUIContent(title), rect.width - 24f);
                float detailHeight = SharedHudPresentation.Light.CalcHeight(new GUIContent(detail), rect.width - 24f);
                // The box grows to fit both texts, measured at the inner width (24 px less), plus
                // 24 px of padding.
                rect.height = titleHeight + detailHeight + 24f;
                cursor = rect.yMax + 12f;
                SharedHudPresentation.Scrim(rect);
                SharedHudPresentation.Line(new Rect(rect.x, rect.y + 4f, 3f, rect.height - 8f), new Color(0.35f, 0.9f, 0.92f));
                GUI.Label(new Rect(rect.x + 12f, rect.y + 6f, rect.width - 24f, titleHeight), title, SharedHudPresentation.LightHeading);
                GUI.Label(new Rect(rect.x + 12f, rect.y + titleHeight + 12f, rect.width - 24f, detailHeight), detail, SharedHudPresentation.Light);
            }

            // OnGUI runs more than once per frame, so the travelling list is rebuilt only on the
            // first pass of each frame and null entries are dropped.
            if (displayedPartyFrame != Time.frameCount)
            {
                displayedPartyFrame = Time.frameCount;
                displayedParty.Clear();
                foreach (var friend in GetTravellingDragonettes())
                    if (friend != null) displayedParty.Add(friend);
            }
            for (int index = 0; index < displayedParty.Count; index++)
            {
                var friend = displayedParty[index];
                // Cards are 76 px wide and spaced 82 px apart from x = 20, so the third card sits
                // at x = 184.
                var card = new Rect(20f + index * 82f, cursor, 76f, 82f);
                // An invisible button covers the whole card and opens the party chooser; the
                // portrait and name are drawn over it afterwards.
                if (GUI.Button(card, GUIContent.none, GUIStyle.none))
                    SetNearbyChooserOpen(true);
                SharedHudPresentation.Portrait(new Rect(card.x + 10f, card.y + 0f, 56f, 56f), GetHeadshot(friend), friend.RecoveryOrder);
                GUI.Label(new Rect(card.x + 5f, card.y + 49f, card.width - 10f, 28f), friend.Identity.DisplayName, SharedHudPresentation.Light);
            }

            // Later calls draw on top of earlier ones, so this order sets the overlap between
            // compass, prompt, toast and labels.
            DrawQuietNavigation(width);
            DrawQuietContext(width, height);
            DrawAllFoundToast(width);
            DrawNearbyLabels(width, height);
            if (SharedHudPresentation.Touch)
                DrawTouchUtilities(width, height);
        }


        /// <summary>
        /// Fills the top compass with the camera heading and, when a goal is tracked, its bearing
        /// and distance. The || chain stops at the first provider that returns true, so earlier
        /// providers take priority: Gale's thank-you, camp visit, community invitation, then
        /// mission.
        /// </summary>
        private void DrawQuietNavigation(float width)
        {
            if (player == null) return;
            bool tracking = HavenOccasionController.TryGetGaleThankYouCompassTarget(out var target, out string destination) ||
                            HavenCampVisitController.TryGetCompassTarget(out target, out destination) ||
                            HavenOccasionController.TryGetCommunityInvitationCompassTarget(out target, out destination) ||
                            DradeRa.Missions.MissionTimelineController.TryGetCompassTarget(out target, out destination);
            var forward = gameplayCamera != null ? gameplayCamera.transform.forward : player.forward;
            // Heading is measured clockwise from +Z in degrees: a forward of (1, 0, 0) gives 90.
            float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            float? bearing = null;
            if (tracking && target != null)
            {
                // Distance ignores height; under 6 m the text says "Here", otherwise rounded
                // metres, so 42.6 shows as "43 m".
                float distance = PlanarDistance(player.position, target.position);
                var delta = target.position - player.position;
                bearing = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                destination += distance < 6f ? " · Here" : $" · {Mathf.RoundToInt(distance)} m";
            }
            else
            {
                // With nothing tracked the bearing stays null, and the text falls back to paused
                // mission guidance (with its wording rewritten) or "Explore Haven".
                destination = DradeRa.Missions.MissionTimelineController.TryGetPausedCompassGuidance(out string paused)
                    ? paused.Replace("FOLLOW THE ACTIVE MISSION", "Follow your invitation")
                    : "Explore Haven";
            }
            // The compass is 360 px wide and centred horizontally, 18 px from the top.
            SharedHudPresentation.DrawCompass(new Rect(width * 0.5f - 180f, 18f, 360f, 88f), heading, destination, bearing);
        }

        /// <summary>
        /// Shows the title, detail and optional action button for the currently selected context
        /// prompt, and does nothing when no prompt is selected.
        /// </summary>
        private void DrawQuietContext(float width, float height)
        {
            if (!TryGetSelectedContext(out var source, out var prompt)) return;
            // The rect is computed with the previous pass's height to get the inner width for
            // measuring, then recomputed once the new height is known. The height is 48 + detail
            // (at least 26) + 54 when an action key exists: a 26 px detail with an action gives
            // 128.
            var rect = SharedHudPresentation.ContextRect(width, height, contextPanelHeight, SharedHudPresentation.Touch);
            float innerWidth = rect.width - 28f;
            float detailHeight = Mathf.Max(26f, SharedHudPresentation.Light.CalcHeight(new GUIContent(prompt.Detail), innerWidth));
            contextPanelHeight = 48f + detailHeight + (prompt.HasActionKey ? 54f : 0f);
            rect = SharedHudPresentation.ContextRect(width, height, contextPanelHeight, SharedHudPresentation.Touch);
            SharedHudPresentation.Scrim(rect);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 8f, innerWidth, 32f), prompt.Title, SharedHudPresentation.LightHeading);
            GUI.Label(new Rect(rect.x + 14f, rect.y + 42f, innerWidth, detailHeight), prompt.Detail, SharedHudPresentation.Light);
            // Touch shows only the action name; otherwise the key is prefixed, e.g. "E · Talk",
            // except that keys routed to the calendar read "Left click".
            if (prompt.HasActionKey && GUI.Button(new Rect(rect.x + 14f, rect.yMax - 50f, innerWidth, 44f), SharedHudPresentation.Touch ? prompt.Action : (RouteForKey(prompt.Key) == ContextActionRoute.Calendar ? "Left click" : prompt.Key) + " · " + prompt.Action, SharedHudPresentation.QuietButton))
                PerformPromptAction(source, prompt);
        }

        /// <summary>
        /// Touch-only camera zoom buttons and a talk emote button, placed from the bottom-right
        /// corner. The dragon controller and talk driver are looked up from the player and kept in
        /// fields.
        /// </summary>
        private void DrawTouchUtilities(float width, float height)
        {
            sharedDragon ??= player != null ? player.GetComponent<WowDragonController>() : null;
            sharedTalk ??= player != null ? player.GetComponentInChildren<CometTalkEmoteDriver>() : null;
            var zoom = new Rect(width - 218f, height - 420f, 198f, 48f);
            // "−" moves the camera one unit further out and "+" one unit closer, each clamped to
            // the controller's min and max. Clicks do nothing while no controller is found.
            if (GUI.Button(new Rect(zoom.x, zoom.y, 58f, 48f), "−", SharedHudPresentation.QuietButton) && sharedDragon != null)
                sharedDragon.cameraDistance = Mathf.Clamp(sharedDragon.cameraDistance + 1f, sharedDragon.minCameraDistance, sharedDragon.maxCameraDistance);
            if (GUI.Button(new Rect(zoom.x + 66f, zoom.y, 58f, 48f), "+", SharedHudPresentation.QuietButton) && sharedDragon != null)
                sharedDragon.cameraDistance = Mathf.Clamp(sharedDragon.cameraDistance - 1f, sharedDragon.minCameraDistance, sharedDragon.maxCameraDistance);
            // The talk button is disabled without a driver or talk mechanism, and GUI.enabled is
            // restored so the disabling does not spread to later controls.
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && sharedTalk != null && sharedTalk.HasTalkMechanism;
            if (SharedHudPresentation.IconButton(new Rect(zoom.x + 132f, zoom.y, 66f, 48f), "Talk", "", SharedHudPresentation.QuietButton)) sharedTalk.TriggerEmote();
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Draws the journal panel and its tabs, and closes through the pause-menu close. Supplies
        /// and Weather have their own pages, and every other page, Invitations included, shows
        /// memories.
        /// </summary>
        private void DrawJournalPage(float width, float height)
        {
            var panel = SharedHudPresentation.MenuRect(width, height);
            SharedHudPresentation.DrawMenu(panel, "Journal", "Journal");
            DrawJournalTabs(panel, journalPage);
            if (SharedHudPresentation.CloseButton(panel)) SetPauseMenuOpen(false);
            var content = new Rect(panel.x + 24f, panel.y + 122f, panel.width - 48f, panel.height - 146f);
            if (journalPage == JournalPage.Supplies)
                DrawSharedSupplies(content);
            else if (journalPage == JournalPage.Weather)
                DrawSharedWeather(content);
            else
                DrawSharedMemories(content);
        }

        /// <summary>
        /// Splits the tab row equally among every JournalPage value; with four values and an 848 px
        /// panel each slot is 200 px, with 192 px buttons. Invitations uses the "Journal" icon and
        /// Weather the "Sun" icon, while the tooltip text is always the enum name. Clicking the
        /// selected tab does nothing, and beforeNavigate runs just before the page opens so a
        /// caller can tidy up its own screen first.
        /// </summary>
        public static void DrawJournalTabs(Rect panel, JournalPage selected, Action beforeNavigate = null)
        {
            var pages = (JournalPage[])Enum.GetValues(typeof(JournalPage));
            float width = (panel.width - 48f) / pages.Length;
            for (int page = 0; page < pages.Length; page++)
            {
                var rect = new Rect(panel.x + 24f + page * width, panel.y + 74f, width - 8f, 44f);
                string label = pages[page] == JournalPage.Invitations ? "Journal"
                    : pages[page] == JournalPage.Weather ? "Sun"
                    : pages[page].ToString();
                if (SharedHudPresentation.IconButton(rect, label, pages[page].ToString(), pages[page] == selected ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button) && pages[page] != selected)
                {
                    beforeNavigate?.Invoke();
                    OpenJournalPage(pages[page]);
                }
            }
        }

        /// <summary>
        /// Shows save counters and workshop material counts in a two-column grid, followed by
        /// Gale's growth progress and any packed gift. The content height is the grid rows plus 190
        /// px for the growth section: 7 entries make ceil(3.5) = 4 rows, which is 336 px.
        /// </summary>
        private void DrawSharedSupplies(Rect viewport)
        {
            var entries = new List<(string Label, string Value)>
            {
                ("Raw fish", DradeRaSave.FishInventory.ToString()),
                ("Cooked fish", DradeRaSave.CookedFishInventory.ToString()),
                ("Nest bundles", DradeRaSave.GaleNestMaterialCount.ToString()),
                ("Dry wood", $"{DradeRaSave.HavenWoodStock} / {12}")
            };
            // Material rows are added only when an occasion state with a workshop exists.
            var workshop = HavenOccasionController.Active?.State;
            if (workshop?.Workshop != null)
                foreach (var material in giftMaterials)
                    entries.Add((FriendlyName(material.ToString()), workshop.Workshop.MaterialCount(material).ToString()));
            float columnWidth = (viewport.width - 40f) * 0.5f;
            float rows = Mathf.Ceil(entries.Count / 2f) * 84f;
            sharedPageScroll = SharedHudPresentation.BeginScrollView(viewport, sharedPageScroll, new Rect(0, 0, viewport.width - 24f, rows + 190f), false, true);
            for (int index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // Even indexes go left and odd ones right, so index 5 lands at x = columnWidth +
                // 16, y = 168.
                float x = (index % 2) * (columnWidth + 16f);
                float y = (index / 2) * 84f;
                GUI.Box(new Rect(x, y, columnWidth, 74f), GUIContent.none, SharedHudPresentation.Button);
                // The first four entries get SupplyIcon by index, so the order of the fixed
                // entries decides which icon each one shows. Materials get a generic icon.
                if (index < 4) SharedHudPresentation.SupplyIcon(new Rect(x + 10f, y + 12f, 50f, 50f), index);
                else SharedHudPresentation.Icon(new Rect(x + 20f, y + 22f, 30f, 30f), "Supplies", new Color(0.37f, 0.43f, 0.25f));
                GUI.Label(new Rect(x + 74f, y + 8f, columnWidth - 164f, 58f), entry.Label, SharedHudPresentation.Ink);
                GUI.Label(new Rect(x + columnWidth - 82f, y + 8f, 72f, 58f), entry.Value, SharedHudPresentation.InkHeading);
            }
            float detailY = rows + 12f;
            // Gale is the friend with RecoveryOrder 0, and the portrait is drawn only when that
            // friend is in the list.
            var gale = dragonettes.FirstOrDefault(friend => friend.RecoveryOrder == 0);
            if (gale != null)
                SharedHudPresentation.Portrait(new Rect(12f, detailY + 6f, 62f, 62f), GetHeadshot(gale), 0);
            GUI.Label(new Rect(86f, detailY, viewport.width - 122f, 40f), "Gale’s growth", SharedHudPresentation.InkHeading);
            detailY += 44f;
            string stage = DradeRa.Creatures.Dragonettes.DragonetteStageResolver.ResolveStage(0).ToString();
            // A hatchling needs 8 feeds and later stages need 5 cooked meals. Once Gale is young,
            // only the stage is shown, without a counter or bar.
            int meals = DradeRaSave.IsGaleHatchling ? DradeRaSave.GaleHatchlingFeedCount : DradeRaSave.GaleFeedCount;
            int needed = DradeRaSave.IsGaleHatchling ? 8 : 5;
            GUI.Label(new Rect(86f, detailY, viewport.width - 122f, 52f), DradeRaSave.IsGaleYoung ? $"{stage} · growth remembered" : $"{stage} · cooked meals {meals} / {needed}", SharedHudPresentation.Ink);
            if (!DradeRaSave.IsGaleYoung)
            {
                var bar = new Rect(86f, detailY + 58f, viewport.width - 122f, 12f);
                SharedHudPresentation.Line(bar, new Color(0.66f, 0.61f, 0.46f));
                // The fill is meals over needed, clamped to 0–1 (3 of 8 fills 37.5%); Max(1,
                // needed) rules out division by zero.
                bar.width *= Mathf.Clamp01(meals / (float)Mathf.Max(1, needed));
                SharedHudPresentation.Line(bar, new Color(0.26f, 0.72f, 0.76f));
            }
            // The gift line appears only when the workshop holds a packed present.
            if (workshop != null && workshop.Workshop?.HasPresent == true)
                GUI.Label(new Rect(12f, detailY + 76f, viewport.width - 48f, 46f), $"Packed gift: {FriendlyName(workshop.Workshop.Design.ToString())} for {workshop.Workshop.Recipient}", SharedHudPresentation.Ink);
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Lists each recorded memory kind and each friend's latest kept gift, 100 px per entry.
        /// The entries are counted first to size the scroll content, then drawn in the same order.
        /// </summary>
        private void DrawSharedMemories(Rect viewport)
        {
            var state = HavenOccasionController.Active?.State;
            int memoryCount = 0;
            if (state != null)
                foreach (var kind in memoryKinds)
                    if (state.HasMemory(kind)) memoryCount++;
            int presentCount = 0;
            if (state != null)
                foreach (var friend in memoryFriends)
                    if (state.TryGetLatestGift(friend, out _)) presentCount++;
            sharedPageScroll = SharedHudPresentation.BeginScrollView(viewport, sharedPageScroll, new Rect(0, 0, viewport.width - 24f, Mathf.Max(viewport.height - 4f, (memoryCount + presentCount) * 100f)), false, true);
            if (memoryCount == 0 && presentCount == 0)
                GUI.Label(new Rect(12f, 0, viewport.width - 48f, 80f), "Your shared journeys will be remembered here. Nothing has been recorded in this save yet.", SharedHudPresentation.Ink);
            float y = 0f;
            if (state != null)
            {
                foreach (var kind in memoryKinds)
                {
                    if (!state.HasMemory(kind)) continue;
                    GUI.Label(new Rect(12, y, viewport.width - 48, 40), FriendlyName(kind.ToString()), SharedHudPresentation.InkHeading);
                    // Haven days are stored from zero and shown from one, so day 0 reads "day 1".
                    GUI.Label(new Rect(12, y + 42, viewport.width - 48, 46), $"First shared on Haven day {state.FirstMemoryDay(kind) + 1} · Last shared on day {state.LastMemoryDay(kind) + 1}", SharedHudPresentation.Ink);
                    y += 100f;
                }
            }
            if (state != null)
                foreach (var friend in memoryFriends)
                {
                    if (!state.TryGetLatestGift(friend, out var design)) continue;
                    GUI.Label(new Rect(12, y, viewport.width - 48, 40), $"{friend}’s kept gift", SharedHudPresentation.InkHeading);
                    GUI.Label(new Rect(12, y + 42, viewport.width - 48, 46), FriendlyName(design.ToString()), SharedHudPresentation.Ink);
                    y += 100f;
                }
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Turns enum-style names into spaced text by inserting a space at each
        /// lowercase-to-uppercase boundary ("CookedFish" → "Cooked Fish", while "ABCd" is left
        /// unchanged). Results are cached in friendlyNames, one entry per distinct input.
        /// </summary>
        private static string FriendlyName(string text)
        {
            if (!friendlyNames.TryGetValue(text, out var value))
            {
                value = System.Text.RegularExpressions.Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
                friendlyNames.Add(text, value);
            }
            return value;
        }
    }
}
