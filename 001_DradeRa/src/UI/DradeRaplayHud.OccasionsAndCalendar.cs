/*
 * Draws the occasion, calendar and tradition pages of the gameplay HUD with immediate-mode GUI,
 * and routes context-prompt keys to HUD actions. The occasion page keeps a per-friend draft (kind,
 * season, day) loaded from HavenOccasionsState. Buttons edit the draft, then ChooseDate, Plan or
 * ArrangeBelatedThisYear commit it, each followed by SaveChanges. DrawSharedCalendar shows either
 * the plain date grid or, when occasionsOpen or any choice-page flag is set, an embedded
 * DrawCalendar in a scaled scroll view. Calendar and Party prompts act at once. Other prompts are
 * queued with a frame number and read back through the Queued*Pressed properties. Occasion styles
 * are built lazily and rebuilt whenever the shared text size changes.
 */
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Community;
using DradeRa.Halloween;
using DradeRa.Missions;
using DradeRa.Weather;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        /// <summary>
        /// One link in the OpenContextCalendar chain: it returns false without touching any state
        /// when there is no active controller, or when the marker can neither be read nor is being
        /// read, so the chain moves on to the next page. Otherwise it opens the calendar and flags
        /// the mountain-marker page.
        /// </summary>
        private bool TryOpenMountainMarkerChoices()
        {
            var controller = HavenOccasionController.Active;
            if (!controller || (!controller.CanReadMountainMarker && !controller.IsReadingMountainMarker)) return false;
            SetCalendarOpen(true);
            mountainMarkerChoicesOpen = true;
            return true;
        }

        /// <summary>
        /// Draws the marker page inside the calendar panel at fixed offsets from its top-left
        /// corner. If the controller is gone or does not own the current save, it closes the
        /// calendar and draws nothing.
        /// </summary>
        private void DrawMountainMarkerChoices(Rect panel)
        {
            var controller = HavenOccasionController.Active;
            if (!controller || !controller.OwnsCurrentSave)
            {
                SetCalendarOpen(false);
                return;
            }

            var columnWidth = panel.width - 64f;
            GUI.Label(new Rect(panel.x + 32f, panel.y + 86f, columnWidth, 105f), controller.MountainMarkerText, OccasionBodyStyle);
            GUI.Label(new Rect(panel.x + 32f, panel.y + 204f, columnWidth, 112f),
                controller.State.MountainMarker.Interpreted
                    ? "Travelling friends left these welcome carvings overlooking the sea. The same two curves connect the mountain to the island meeting places."
                    : "The weathered stone carries two shoreline curves, just like a welcome waiting for someone far away. Its clue follows the cool outer path to the terrace.",
                OccasionBodyStyle);

            // GUI.enabled is saved so that only the read button is greyed out when reading is not
            // possible; the saved value is restored right after the button.
            var interactive = GUI.enabled;
            GUI.enabled = interactive && controller.CanReadMountainMarker;
            if (GUI.Button(new Rect(panel.x + 32f, panel.y + 332f, columnWidth, 44f), "Read the welcome with Glimmer", OccasionButtonStyle))
            {
                // The calendar is closed before TryReadMountainMarker is called, so the page
                // closes whether or not the read starts.
                SetCalendarOpen(false);
                controller.TryReadMountainMarker();
            }
            GUI.enabled = interactive;

            GUI.Label(new Rect(panel.x + 32f, panel.y + 396f, columnWidth, 100f),
                "Close this page to share a little time. You can leave and return; the discovery stays remembered. Friends may change between visits.",
                OccasionBodyStyle);

            if (GUI.Button(new Rect(panel.x + 32f, panel.y + 514f, columnWidth, 44f), "Open the Haven calendar", OccasionButtonStyle)) SetCalendarOpen(true);
        }

        /// <summary>
        /// Rebuilds the three occasion styles as fresh copies of the shared button and ink styles
        /// whenever SharedHudPresentation.TextSize differs from the size they were built for. The
        /// styles are also built on first use, while occasionButtonStyle is still null. All three
        /// are assigned together, so checking one of them for null is enough.
        /// </summary>
        private void EnsureOccasionStyles()
        {
            if (occasionStyleSize == SharedHudPresentation.TextSize && occasionButtonStyle != null) return;
            occasionStyleSize = SharedHudPresentation.TextSize;
            occasionButtonStyle = new GUIStyle(SharedHudPresentation.Button);
            occasionBodyStyle = new GUIStyle(SharedHudPresentation.Ink);
            occasionSmallStyle = new GUIStyle(SharedHudPresentation.InkSmall);
        }

        /// <summary>
        /// Each occasion style property calls EnsureOccasionStyles before returning, so a draw call
        /// never receives a null style or one sized for an old text size.
        /// </summary>
        private GUIStyle OccasionButtonStyle
        {
            get
            {
                EnsureOccasionStyles();
                return occasionButtonStyle;
            }
        }

        private GUIStyle OccasionBodyStyle
        {
            get
            {
                EnsureOccasionStyles();
                return occasionBodyStyle;
            }
        }

        private GUIStyle OccasionSmallStyle
        {
            get
            {
                EnsureOccasionStyles();
                return occasionSmallStyle;
            }
        }

        /// <summary>
        /// Fills the editing draft for occasionFriend. If the friend already has a chosen date, the
        /// draft copies its kind, season and day. If not, the kind defaults to WelcomeDay, and the
        /// season and day come from the friend's first welcome, or from today's date when the
        /// welcome total is negative (unknown). Setting occasionDraftLoaded stops DrawOccasions
        /// from reloading every frame, so edits survive between frames. Clearing the feedback keeps
        /// an old message from showing against a different friend.
        /// </summary>
        private void LoadOccasionDraft(HavenOccasionsState state, FantasyDayNightController clock)
        {
            var welcome = state.WelcomeTotalDays(occasionFriend);
            var currentDate = welcome >= 0
                ? new HavenDate(welcome, clock.DaysPerSeason)
                : clock.CalendarDate;
            occasionKind = state.HasChosenDate(occasionFriend) ? state.Kind(occasionFriend) : HavenOccasionKind.WelcomeDay;
            occasionSeason = state.HasChosenDate(occasionFriend) ? state.Season(occasionFriend) : currentDate.Season;
            occasionDay = state.HasChosenDate(occasionFriend) ? state.Day(occasionFriend, clock.DaysPerSeason) : currentDate.Day;
            occasionDraftLoaded = true;
            occasionFeedback = string.Empty;
        }

        /// <summary>
        /// Draws the occasions page: friend picker, date editor, anniversary planning and
        /// quiet-company buttons, then the birthday and gift section, all inside one scroll view
        /// with a fixed 3220-unit content height. With no state it only shows a notice and returns
        /// before opening the scroll view.
        /// </summary>
        private void DrawOccasions(Rect panel, FantasyDayNightController clock)
        {
            var occasions = HavenOccasionController.Active;
            var state = occasions == null ? null : occasions.State;
            if (state == null)
            {
                GUI.Label(new Rect(panel.x + 32f, panel.y + 120f, panel.width - 64f, 80f),
                    "Occasions are unavailable for this save. Its existing record has been preserved.", OccasionSmallStyle);
                return;
            }
            // The draft is loaded once and then only when the friend changes, so unsaved edits to
            // kind, season and day persist across frames.
            if (!occasionDraftLoaded) LoadOccasionDraft(state, clock);

            // The column is never narrower than 300, even on small panels; extra width is handled
            // by the scroll view.
            var columnWidth = Mathf.Max(300f, panel.width - 90f);
            var viewport = new Rect(panel.x + 32f, panel.y + 112f, panel.width - 64f, panel.height - 190f);
            occasionScroll = SharedHudPresentation.BeginScrollView(viewport, occasionScroll,
                new Rect(0f, 0f, columnWidth, 3220f), false, true);
            foreach (HavenFriend friend in Enum.GetValues(typeof(HavenFriend)))
            {
                // Friend buttons form a four-column grid by enum value. For value 5, 5 % 4 = 1
                // places it in the second column, and 5 / 4 = 1 (integer division) places it on
                // the second row at y = 42.
                var index = (int)friend;
                if (GUI.Button(new Rect(index % 4 * (columnWidth / 4f), index / 4 * 42,
                    columnWidth / 4f - 6f, 36f), friend == occasionFriend ? "• " + friend : friend.ToString(),
                    OccasionButtonStyle))
                {
                    // Switching friend reloads the draft, discarding any unsaved edits made for
                    // the previous friend.
                    occasionFriend = friend;
                    LoadOccasionDraft(state, clock);
                }
            }
            var welcomeTotal = state.WelcomeTotalDays(occasionFriend);
            var firstMeeting = welcomeTotal < 0
                ? "First welcome: date unknown"
                : "First welcome: " + new HavenDate(welcomeTotal, clock.DaysPerSeason);
            GUI.Label(new Rect(0f, 92f, columnWidth, 30f), firstMeeting, OccasionSmallStyle);
            GUI.Label(new Rect(0f, 126f, columnWidth, 32f),
                "Choose " + occasionFriend + "'s yearly occasion", titleStyle);
            if (GUI.Button(new Rect(0f, 168f, columnWidth / 2f - 6f, 36f),
                occasionKind == HavenOccasionKind.Birthday ? "• Birthday" : "Birthday", OccasionButtonStyle))
                occasionKind = HavenOccasionKind.Birthday;
            if (GUI.Button(new Rect(columnWidth / 2f, 168f, columnWidth / 2f - 6f, 36f),
                occasionKind == HavenOccasionKind.WelcomeDay ? "• Welcome day" : "Welcome day", OccasionButtonStyle))
                occasionKind = HavenOccasionKind.WelcomeDay;
            // Season buttons are placed by enum value in quarter-width slots on one row, matching
            // the four seasons the calendar pages step through.
            foreach (HavenSeason season in Enum.GetValues(typeof(HavenSeason)))
                if (GUI.Button(new Rect((int)season * (columnWidth / 4f), 214f, columnWidth / 4f - 6f, 36f),
                    season == occasionSeason ? "• " + season : season.ToString(), OccasionButtonStyle)) occasionSeason = season;
            // The day is clamped to 1 at the bottom and to clock.DaysPerSeason by the plus button,
            // so the saved day stays within a season.
            if (GUI.Button(new Rect(0f, 260f, 46f, 36f), "−", OccasionButtonStyle)) occasionDay = Mathf.Max(1, occasionDay - 1);
            GUI.Label(new Rect(54f, 260f, 160f, 36f), "Day " + occasionDay, OccasionBodyStyle);
            if (GUI.Button(new Rect(210f, 260f, 46f, 36f), "+", OccasionButtonStyle)) occasionDay = Mathf.Min(clock.DaysPerSeason, occasionDay + 1);
            if (GUI.Button(new Rect(columnWidth - 200f, 260f, 194f, 36f),
                "Save chosen date", OccasionButtonStyle))
            {
                // The draft is written with today's total days and the season length, and only the
                // SaveChanges result decides which feedback message appears.
                state.ChooseDate(occasionFriend, occasionKind, occasionSeason, occasionDay,
                    clock.CalendarDate.TotalDays, clock.DaysPerSeason);
                occasionFeedback = occasions.SaveChanges() ? "Chosen date saved. Completed years are kept." : "Save changed; reopen the calendar.";
            }
            // The anniversary, planning and company controls appear only once the friend has a
            // chosen date; before that, only the editor and feedback are shown.
            if (state.HasChosenDate(occasionFriend))
            {
                var nextAnniversary = state.NextUncelebratedAnniversary(occasionFriend,
                    clock.CalendarDate.TotalDays, clock.DaysPerSeason);
                GUI.Label(new Rect(0f, 308f, columnWidth, 30f),
                    "Next yearly date: " + new HavenDate((int)nextAnniversary, clock.DaysPerSeason), OccasionBodyStyle);
                // A positive belatedYear means some occasion year is currently open for a
                // celebration; it drives both the second planning button and the quiet-company
                // button.
                var belatedYear = state.AvailableCelebrationYear(occasionFriend, clock.CalendarDate.TotalDays,
                    clock.DaysPerSeason);
                GUI.Label(new Rect(0f, 342f, columnWidth, 24f),
                    state.HasCelebrated(occasionFriend, clock.CalendarDate.Year)
                        ? "This year's occasion has been celebrated."
                        : "Belated gatherings are welcome. Choose a day that suits you.", OccasionSmallStyle);
                if (GUI.Button(new Rect(0f, 410f, columnWidth / 2f - 6f, 36f),
                    "Plan on next yearly date", OccasionButtonStyle))
                {
                    var anniversaryDate = new HavenDate((int)nextAnniversary, clock.DaysPerSeason);
                    // Because && short-circuits, SaveChanges runs only when Plan succeeds. Either
                    // a refused plan or a failed save shows the already-celebrated message.
                    occasionFeedback = state.Plan(occasionFriend, anniversaryDate.Year, (int)nextAnniversary,
                        clock.CalendarDate.TotalDays, clock.DaysPerSeason) && occasions.SaveChanges()
                        ? "Gathering planned." : "That year's occasion has already been celebrated.";
                }
                // The second button appears when a year is open for celebration, or when this
                // calendar year has not been celebrated yet. With an open year it plans that year
                // for today (today's total days as the planned day). Otherwise it asks
                // ArrangeBelatedThisYear.
                if (belatedYear > 0 || !state.HasCelebrated(occasionFriend, clock.CalendarDate.Year))
                    if (GUI.Button(new Rect(columnWidth / 2f, 410f, columnWidth / 2f - 6f, 36f),
                        belatedYear > 0 ? "Plan a gathering today" : "Arrange a belated gathering", OccasionButtonStyle))
                    {
                        var planned = belatedYear > 0
                            ? state.Plan(occasionFriend, belatedYear, clock.CalendarDate.TotalDays,
                                clock.CalendarDate.TotalDays, clock.DaysPerSeason)
                            : state.ArrangeBelatedThisYear(occasionFriend, clock.CalendarDate.TotalDays, clock.DaysPerSeason);
                        // As above, the save runs only if planning succeeded, and any failure
                        // shows the once-per-year message.
                        occasionFeedback = planned && occasions.SaveChanges()
                            ? "Gathering planned for today." : "A belated gathering is available after the chosen day, once per year.";
                    }
                // A negative planned total means no gathering is planned; otherwise the date and
                // the occasion year it counts toward are shown.
                var plannedTotal = state.PlannedTotalDays(occasionFriend);
                GUI.Label(new Rect(0f, 458f, columnWidth, 34f),
                    plannedTotal < 0 ? "No gathering planned."
                        : "Planned: " + new HavenDate(plannedTotal, clock.DaysPerSeason) + " · occasion year " + state.PlannedYear(occasionFriend),
                    OccasionBodyStyle);
                var glimmerTraditionKnown = occasionFriend == HavenFriend.Glimmer && state.PersonalTradition.Chosen;
                // The quiet-company button needs an open celebration year and a friend other than
                // the enum's default value. For Glimmer, once a personal tradition is chosen, the
                // button opens that tradition page instead of starting company.
                if (belatedYear > 0 && occasionFriend != default(HavenFriend))
                    if (GUI.Button(new Rect(0f, 368f, columnWidth - 6f, 36f),
                        glimmerTraditionKnown ? "View Glimmer's chosen tradition" : "Share quiet birthday / welcome-day company",
                        OccasionButtonStyle))
                    {
                        if (glimmerTraditionKnown)
                        {
                            // If the tradition page cannot open, the calendar stays as it is and
                            // an explanatory message is shown instead.
                            if (!TryOpenPersonalTraditionChoices())
                                occasionFeedback = "Visit Glimmer nearby to enjoy her chosen tradition. A welcome gathering uses our usual Haven supper.";
                        }
                        else if (occasions.TryBeginQuietCelebration(occasionFriend)) SetCalendarOpen(false);
                        else occasionFeedback = "Visit your settled friend nearby, after welcome meals, when they are free. Their occasion must be due or belated.";
                    }
            }
            // Feedback persists across frames until another action replaces it or a draft reload
            // clears it.
            GUI.Label(new Rect(0f, 532f, columnWidth, 60f), occasionFeedback, OccasionSmallStyle);
            GUI.Label(new Rect(0f, 602f,
                columnWidth, 60f), "Quiet company: stay nearby for eight seconds. Leaving interrupts it; you can return later.",
                OccasionSmallStyle);
            // The birthday and gift section is drawn inside the same scroll view, so it must come
            // before EndScrollView.
            DrawBirthdayAndGiftChoices(columnWidth, occasions, state);
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Builds the label for one calendar day. The festival name comes first when the day is the
        /// autumn festival day, followed by each friend whose chosen date falls on that season and
        /// day. For example, a festival day shared with two friends gives "Moonlight’s Lantern
        /// Night, " plus the two friend names joined by a comma. An empty result means nothing
        /// happens that day, and callers test Length for this. Without occasion state, only the
        /// festival can appear.
        /// </summary>
        private string CalendarOccasionNames(HavenSeason season, int day, int daysPerSeason)
        {
            var state = HavenOccasionController.Active?.State;
            var names = season == HavenSeason.Autumn && day == HalloweenEvening.FestivalDay(daysPerSeason)
                ? "Moonlight’s Lantern Night" : string.Empty;
            if (state == null) return names;
            foreach (HavenFriend friend in Enum.GetValues(typeof(HavenFriend)))
            {
                if (!state.HasChosenDate(friend) || state.Season(friend) != season
                    || state.Day(friend, daysPerSeason) != day) continue;
                // A separator is added only when something is already in the list, so the result
                // never starts with a comma.
                names += names.Length == 0 ? string.Empty : ", ";
                names += friend.ToString();
            }
            return names;
        }

        /// <summary>
        /// Another link in the OpenContextCalendar chain; on success it also resets the tradition
        /// page scroll to the top.
        /// </summary>
        private bool TryOpenPersonalTraditionChoices()
        {
            var controller = HavenOccasionController.Active;
            if (!controller || !controller.CanOpenPersonalTraditionChoices) return false;
            SetCalendarOpen(true);
            personalTraditionChoicesOpen = true;
            personalTraditionScroll = Vector2.zero;
            return true;
        }

        /// <summary>
        /// Draws the personal tradition page in three stages, each returning early. Before
        /// listening, it shows only the listen button. After listening but before a choice, it
        /// shows the three choices. Once chosen, it shows the summary, the company and cancel
        /// buttons, and the completion note. Losing the controller or save ownership closes the
        /// calendar.
        /// </summary>
        private void DrawPersonalTraditionChoices(Rect panel)
        {
            var controller = HavenOccasionController.Active;
            if (!controller || !controller.OwnsCurrentSave)
            {
                SetCalendarOpen(false);
                return;
            }
            var state = controller.State.PersonalTradition;
            var columnWidth = panel.width - 84f;
            var viewport = new Rect(panel.x + 32f, panel.y + 86f, panel.width - 64f, panel.height - 170f);
            personalTraditionScroll = SharedHudPresentation.BeginScrollView(viewport, personalTraditionScroll,
                new Rect(0f, 0f, columnWidth, 470f), false, true);
            GUI.Label(new Rect(0f, 0f, columnWidth, 120f), controller.PersonalTraditionText, OccasionBodyStyle);
            // The incoming GUI.enabled is restored before every EndScrollView, including each
            // early return, so later HUD drawing is not left disabled.
            var interactive = GUI.enabled;
            if (!state.Listened)
            {
                if (GUI.Button(new Rect(0f, 148f, columnWidth, 44f), "I'm here. Tell me what you would enjoy.", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    controller.TryListenPersonalTradition();
                }
                GUI.enabled = interactive;
                SharedHudPresentation.EndScrollView();
                return;
            }
            if (!state.Chosen)
            {
                var choices = new[] { "A welcome-day gathering with our family", "A quiet walk to watch the water", "Simply a little time together" };
                for (var choice = 0; choice < choices.Length; choice++)
                    if (GUI.Button(new Rect(0f, 144f + choice * 54f, columnWidth, 44f), choices[choice], OccasionButtonStyle))
                    {
                        SetCalendarOpen(false);
                        // Button index 0 maps to enum value 1, and so on, so value 0 is never
                        // chosen from this page.
                        controller.TryChoosePersonalTradition((HavenPersonalTradition)(choice + 1));
                    }
                GUI.enabled = interactive;
                SharedHudPresentation.EndScrollView();
                return;
            }
            GUI.Label(new Rect(0f, 134f, columnWidth, 80f), "Our chosen welcome day stays on the Haven calendar. We can enjoy this tradition again in later years, without a party deadline.", OccasionSmallStyle);
            // The company button is skipped for WelcomeGathering; that tradition is handled as a
            // gathering rather than quiet company.
            if (state.Choice != HavenPersonalTradition.WelcomeGathering)
            {
                GUI.enabled = interactive && controller.CanBeginPersonalCompany;
                if (GUI.Button(new Rect(0f, 230f, columnWidth, 44f), "Enjoy this time with Glimmer", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    controller.TryBeginPersonalCompany();
                }
                GUI.enabled = interactive;
            }
            // The && short-circuit means the cancel button is only drawn, and can only be clicked,
            // while a tradition is being shared.
            if (controller.IsSharingPersonalTradition && GUI.Button(new Rect(0f, 292f, columnWidth, 44f), "We can continue another time", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                controller.CancelPersonalCompany();
            }
            if (state.Completed)
                GUI.Label(new Rect(0f, 354f, columnWidth, 100f), "Our first welcome-day memory stays with us. Shared occasions: " + state.Visits + ". Different company can join us next year.", OccasionSmallStyle);
            GUI.enabled = interactive;
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Maps a prompt key to a route, ignoring case. Any other key, including null (static
        /// string.Equals returns false), falls through to Interact.
        /// </summary>
        public static ContextActionRoute RouteForKey(string key)
        {
            if (string.Equals(key, "K", StringComparison.OrdinalIgnoreCase)) return ContextActionRoute.Calendar;
            if (string.Equals(key, "TAB", StringComparison.OrdinalIgnoreCase)) return ContextActionRoute.Party;
            if (string.Equals(key, "Fire", StringComparison.OrdinalIgnoreCase)) return ContextActionRoute.Fire;
            return ContextActionRoute.Interact;
        }

        /// <summary>
        /// True only during the frame stored by PerformPromptAction, with no pointer overlay open,
        /// for the same route, and while the same source object is still selected with a prompt of
        /// that route. For example, queuing on frame 100 stores 101: the check can pass on frame
        /// 101 and fails on 100 and 102.
        /// </summary>
        private static bool QueuedAction(ContextActionRoute route)
        {
            return instance != null && !IsPointerOverlayOpen && instance.queuedContextFrame == Time.frameCount
                && instance.queuedActionRoute == route && TryGetSelectedContext(out var source, out var prompt)
                && ReferenceEquals(source, instance.queuedContextSource) && RouteForKey(prompt.Key) == route;
        }

        public static bool QueuedContextActionPressed { get { return QueuedAction(ContextActionRoute.Interact); } }

        public static bool QueuedFireActionPressed { get { return QueuedAction(ContextActionRoute.Fire); } }

        /// <summary>
        /// A touch action press counts as Interact when nothing is selected or the selected prompt
        /// routes to Interact; Fire, Calendar and Party prompts are left to their own handlers.
        /// </summary>
        public static bool TouchContextActionPressed
        {
            get
            {
                return DradeRa.InputControls.FantasyTouchControls.ActionPressed
                    && (!TryGetSelectedContext(out _, out var prompt) || RouteForKey(prompt.Key) == ContextActionRoute.Interact);
            }
        }

        /// <summary>
        /// Unlike the interact check, this needs a selected context whose prompt routes to Fire.
        /// </summary>
        public static bool TouchFireActionPressed
        {
            get
            {
                return DradeRa.InputControls.FantasyTouchControls.ActionPressed
                    && TryGetSelectedContext(out _, out var prompt)
                    && RouteForKey(prompt.Key) == ContextActionRoute.Fire;
            }
        }

        /// <summary>
        /// Calendar and Party prompts act immediately. Other routes are stored with the source and
        /// the next frame number, so QueuedAction reports them during the following frame only.
        /// </summary>
        private void PerformPromptAction(IGameplayHudSource selected, GameplayHudPrompt prompt)
        {
            var route = RouteForKey(prompt.Key);
            if (route == ContextActionRoute.Calendar)
            {
                OpenContextCalendar();
                return;
            }
            if (route == ContextActionRoute.Party)
            {
                SetNearbyChooserOpen(true);
                return;
            }
            queuedContextSource = selected;
            queuedContextFrame = Time.frameCount + 1;
            queuedActionRoute = route;
        }

        /// <summary>
        /// Tries each choice page in this fixed order; &amp;&amp; short-circuits, so the first page
        /// that opens stops the chain and earlier entries take priority. If none opens, the plain
        /// calendar is shown.
        /// </summary>
        private void OpenContextCalendar()
        {
            if (!TryOpenFirstCommunityTraditionChoices() && !TryOpenFamilyGiftChoices()
                && !TryOpenIslandPicnicChoices() && !TryOpenPersonalTraditionChoices()
                && !TryOpenVolcanoKeepsakeChoices() && !TryOpenMountainMarkerChoices()
                && !TryOpenWarmMountainChoices()
                && !TryOpenFernOutingChoices() && !TryOpenDawnBreakfastChoices()
                && !TryOpenCampfireChoices() && !TryOpenGaleThankYouChoices()
                && !TryOpenIslandMeetingChoices() && !TryOpenCommunityTraditionsChoices())
                SetCalendarOpen(true);
        }

        /// <summary>
        /// Does nothing without a HUD instance. It closes the nearby chooser and pause menu first,
        /// then sends Invitations to the mission timeline and Calendar to the calendar view. Any
        /// other page reopens the pause menu on that journal page with its scroll reset.
        /// </summary>
        public static void OpenJournalPage(JournalPage page)
        {
            if (instance == null) return;
            instance.SetNearbyChooserOpen(false);
            instance.SetPauseMenuOpen(false);
            if (page == JournalPage.Invitations)
            {
                MissionTimelineController.OpenJournalFromHud();
                return;
            }
            if (page == JournalPage.Calendar)
            {
                instance.SetCalendarOpen(true);
                return;
            }
            instance.SetPauseMenuOpen(true);
            instance.journalPage = page;
            instance.journalPageOpen = true;
            instance.sharedPageScroll = Vector2.zero;
        }

        /// <summary>
        /// Input is blocked through the frame recorded by BlockMenuTransition, and while the
        /// festival evening or crystal travel reports Busy; a missing active instance counts as not
        /// busy.
        /// </summary>
        public static bool MenuTransitionBlocksInput
        {
            get
            {
                return Time.frameCount <= menuTransitionFrame
                    || (DradeRa.Halloween.HalloweenEvening.Active?.Busy ?? false)
                    || (DradeRa.Community.IslandCrystalTravel.Active?.Busy ?? false);
            }
        }

        /// <summary>
        /// Records the next frame: called on frame 200, MenuTransitionBlocksInput stays true
        /// through frame 201.
        /// </summary>
        private static void BlockMenuTransition() => menuTransitionFrame = Time.frameCount + 1;

        /// <summary>
        /// When any of these flags is set, DrawSharedCalendar uses the embedded DrawCalendar view
        /// instead of the date grid.
        /// </summary>
        private bool CalendarChoicePageOpen { get { return halloweenEveningOpen || communityTraditionsChoicesOpen || familyGiftChoicesOpen || islandPicnicChoicesOpen || personalTraditionChoicesOpen || volcanoKeepsakeChoicesOpen || mountainMarkerChoicesOpen || warmMountainChoicesOpen || fernOutingChoicesOpen || dawnBreakfastChoicesOpen || campfireChoicesOpen || islandMeetingChoicesOpen; } }
        /// <summary>
        /// Draws the journal's calendar tab. The plain date grid is used unless the occasions page
        /// or a choice page is open, in which case DrawCalendar is drawn inside a scroll view.
        /// </summary>
        private void DrawSharedCalendar(float width, float height)
        {
            var rect = SharedHudPresentation.MenuRect(width, height);
            SharedHudPresentation.DrawMenu(rect, "Journal", "Journal");
            DrawJournalTabs(rect, JournalPage.Calendar, null);
            if (SharedHudPresentation.CloseButton(rect)) SetCalendarOpen(false);
            var viewport = new Rect(rect.x + 16f, rect.y + 122f, rect.width - 32f, rect.height - 138f);
            if (!CalendarChoicePageOpen && !occasionsOpen)
            {
                DrawJournalCalendarDates(viewport);
                return;
            }
            // On touch, everything is drawn 1.35 times larger. The width passed to DrawCalendar is
            // divided by the scale so that it fills the viewport after scaling. With a viewport
            // 800 wide, 776 / 1.35 ≈ 574.8 logical units scale back to 776. The content height of
            // 720 * scale matches the scaled 720-unit page.
            var scale = SharedHudPresentation.Touch ? 1.35f : 1f;
            calendarPageScroll = SharedHudPresentation.BeginScrollView(viewport, calendarPageScroll,
                new Rect(0f, 0f, viewport.width - 24f, 720f * scale), false, true);
            // The previous GUI matrix is restored after drawing, and calendarEmbedded is true only
            // during the DrawCalendar call, so neither leaks into the rest of the HUD.
            var previousMatrix = GUI.matrix;
            GUI.matrix = previousMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            calendarEmbedded = true;
            DrawCalendar((viewport.width - 24f) / scale, 720f);
            calendarEmbedded = false;
            GUI.matrix = previousMatrix;
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Draws the season grid on the left, about 55% of the width, and the selected-day panel on
        /// the right. Without an active clock it returns before opening a scroll view, so no
        /// EndScrollView is owed.
        /// </summary>
        private void DrawJournalCalendarDates(Rect viewport)
        {
            var clock = FantasyDayNightController.Active;
            if (clock == null) return;
            var days = clock.DaysPerSeason;
            var gridWidth = (viewport.width - 32f) * .55f;
            // Each row holds four days and is 100 units tall, below a 112-unit header, with at
            // least 600 units and at least the viewport height. For 28 days: ceil(28 / 4) = 7
            // rows, giving 112 + 700 = 812.
            var contentHeight = Mathf.Max(viewport.height - 4f,
                Mathf.Max(600f, 112f + Mathf.Ceil(days / 4f) * 100f));
            calendarPageScroll = SharedHudPresentation.BeginScrollView(viewport, calendarPageScroll,
                new Rect(0f, 0f, viewport.width - 24f, contentHeight), false, true);

            // Going back past the first season wraps to season 3 of the previous year; at year 1,
            // season 0 it stops.
            if (GUI.Button(new Rect(8f, 8f, 52f, 48f), "‹", SharedHudPresentation.SelectedButton))
            {
                if (journalCalendarSeason > 0) journalCalendarSeason--;
                else if (calendarYear > 1) { calendarYear--; journalCalendarSeason = 3; }
            }
            GUI.Label(new Rect(76f, 8f, gridWidth - 148f, 48f), ((HavenSeason)journalCalendarSeason) + " · Year " + calendarYear, SharedHudPresentation.InkHeading);
            // Going forward past season 3 wraps to season 0 of the next year. The year is capped
            // at int.MaxValue / DaysPerYear so that the year times DaysPerYear still fits in an
            // int.
            if (GUI.Button(new Rect(gridWidth - 60f, 8f, 52f, 48f), "›", SharedHudPresentation.SelectedButton))
            {
                if (journalCalendarSeason < 3) journalCalendarSeason++;
                else if (calendarYear < int.MaxValue / clock.DaysPerYear) { calendarYear++; journalCalendarSeason = 0; }
            }
            var cell = (gridWidth - 32f) / 4f;
            for (var day = 1; day <= days; day++)
            {
                // Days fill the grid four per row. Day 6 gives (6 − 1) % 4 = 1 for the second
                // column and (6 − 1) / 4 = 1 for the second row, at y = 180.
                var rect = new Rect(8f + ((day - 1) % 4) * cell, 80f + ((day - 1) / 4) * 100f, cell - 10f, 90f);
                var selected = journalCalendarDay == day;
                var names = CalendarOccasionNames((HavenSeason)journalCalendarSeason, day, days);
                if (GUI.Button(rect, day.ToString(), selected ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button))
                {
                    journalCalendarDay = day;
                }
                // The icon marks any day with a festival or friend occasion, in white on the
                // selected cell so it stays visible.
                if (names.Length > 0) SharedHudPresentation.Icon(new Rect(rect.xMax - 25f, rect.yMax - 25f, 18f, 18f), "Calendar", selected ? Color.white : new Color(.4f, .5f, .25f));
                // Today's cell is underlined only when the displayed year and season match the
                // clock as well, so the same day number in other seasons or years is not marked.
                if (calendarYear == clock.CalendarDate.Year && journalCalendarSeason == (int)clock.CalendarDate.Season && day == clock.CalendarDate.Day)
                    SharedHudPresentation.Line(new Rect(rect.x + 16f, rect.yMax - 12f, rect.width - 32f, 3f), new Color(.3f, .8f, .84f));
            }
            var panelX = gridWidth + 24f;
            var panelWidth = viewport.width - panelX - 32f;
            SharedHudPresentation.Line(new Rect(gridWidth + 8f, 8f, 1f, contentHeight - 28f), new Color(.5f, .45f, .3f, .4f));
            GUI.Label(new Rect(panelX, 8f, panelWidth, 52f), ((HavenSeason)journalCalendarSeason) + " " + journalCalendarDay, SharedHudPresentation.InkHeading);
            var selectedDayNames = CalendarOccasionNames((HavenSeason)journalCalendarSeason, journalCalendarDay, days);
            GUI.Label(new Rect(panelX, 76f, panelWidth, 130f), selectedDayNames.Length > 0 ? selectedDayNames : "A quiet Haven day. Shared invitations and special dates live in Occasions.", SharedHudPresentation.Ink);
            // Setting occasionsOpen makes DrawSharedCalendar switch to the embedded occasions view
            // on its next draw; the scroll is reset because that view reuses calendarPageScroll.
            if (SharedHudPresentation.IconButton(new Rect(panelX, 228f, panelWidth, 52f), "Calendar", "Occasions & gatherings", SharedHudPresentation.SelectedButton))
            {
                occasionsOpen = true;
                calendarPageScroll = Vector2.zero;
            }
            // The festival shortcut appears only while a HalloweenEvening instance is active.
            if (HalloweenEvening.Active && SharedHudPresentation.IconButton(new Rect(panelX, 292f, panelWidth, 52f), "Calendar", "Moonlight’s Lantern Night", SharedHudPresentation.SelectedButton))
                OpenHalloweenEvening();
            GUI.Label(new Rect(panelX, 366f, panelWidth, 80f), "Today: " + clock.CalendarDate, SharedHudPresentation.Ink);
            // The weather section appears only when the clock's object has a weather controller
            // with state; the forecast button opens the Weather journal page.
            var weather = clock.GetComponent<HavenWeatherController>();
            if (weather?.State != null)
            {
                GUI.Label(new Rect(panelX, 460f, panelWidth, 54f), "Haven weather: " + weather.CurrentWeatherName, SharedHudPresentation.InkSmall);
                if (GUI.Button(new Rect(panelX, 524f, panelWidth, 52f), "Five-day forecast", SharedHudPresentation.SelectedButton))
                    OpenJournalPage(JournalPage.Weather);
            }
            SharedHudPresentation.EndScrollView();
        }
    }
}
