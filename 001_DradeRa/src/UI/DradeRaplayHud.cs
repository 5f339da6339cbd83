using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using UnityInput = UnityEngine.Input;

#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif

namespace DradeRa.UI
{
    [DisallowMultipleComponent]
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        private bool calendarOpen;
        private Vector2 calendarScroll;
        private GUIStyle calendarDayStyle;
        private GUIStyle calendarTodayStyle;
        private bool campfireChoicesOpen;
        private Vector2 campfireScroll;
        private bool communityTraditionsChoicesOpen;
        private Vector2 communityTraditionsScroll;
        private bool crystalSelectorOpen;
        private DradeRa.Community.RememberedDestination? selectedCrystalIsland;
        private Vector2 crystalScroll;
        private GUIStyle crystalHeading;
        private GUIStyle crystalBody;
        private GUIStyle crystalSmall;
        private GUIStyle crystalButton;
        private GUIStyle crystalSelected;
        private GUIStyle crystalCentred;
        private GUIStyle crystalTitle;
        private GUIStyle crystalTravelButton;
        private Font crystalSerif;
        private Texture2D crystalStarTexture;
        private GUIStyle crystalSubtitle;
        private GUIStyle crystalSelectedLabel;
        private GUIStyle crystalCentredButton;
        private bool dawnBreakfastChoicesOpen;
        private Vector2 dawnBreakfastChoiceScroll;
        private bool familyGiftChoicesOpen;
        private Vector2 familyGiftScroll;
        private bool fernOutingChoicesOpen;
        private Vector2 fernOutingScroll;
        private DradeRa.Community.HavenGiftDesign giftDesign;
        private bool halloweenEveningOpen;
        private bool islandMeetingChoicesOpen;
        private bool islandRestorationChoicesOpen;
        private bool islandPicnicChoicesOpen;
        private Vector2 islandPicnicScroll;
        private bool mountainMarkerChoicesOpen;
        private bool occasionsOpen;
        private DradeRa.Community.HavenFriend occasionFriend;
        private DradeRa.Community.HavenOccasionKind occasionKind;
        private DradeRa.Calendar.HavenSeason occasionSeason;
        private bool occasionDraftLoaded;
        private Vector2 occasionScroll;
        private GUIStyle occasionButtonStyle;
        private GUIStyle occasionBodyStyle;
        private GUIStyle occasionSmallStyle;
        private bool personalTraditionChoicesOpen;
        private Vector2 personalTraditionScroll;
        private JournalPage journalPage;
        private bool journalPageOpen;
        private Vector2 sharedPageScroll;
        private int settingsPage;
        private IGameplayHudSource queuedContextSource;
        private WowDragonController sharedDragon;
        private CometTalkEmoteDriver sharedTalk;
        private GUIStyle oldTitle;
        private GUIStyle oldBody;
        private GUIStyle oldSmall;
        private GUIStyle oldWrappedBody;
        private GUIStyle oldWrappedSmall;
        private GUIStyle oldRow;
        private GUIStyle oldMuted;
        private GUIStyle oldCyan;
        private GUIStyle oldCentered;
        private bool fieldJournalTheme;
        private Vector2 calendarPageScroll;
        private bool calendarEmbedded;
        private int journalCalendarSeason;
        private Vector2 adminScroll;
        private int adminDragon;
        private bool volcanoKeepsakeChoicesOpen;
        private Vector2 keepsakeScroll;
        private bool warmMountainChoicesOpen;
        private Vector2 warmMountainScroll;
        private const string ResidentNameLabelsPreference = "DradeRa.ResidentNameLabels";
        [SerializeField] private Texture2D galeHatchlingHeadshot;
        [SerializeField] private Texture2D galeYoungHeadshot;
        [SerializeField] private Texture2D galeAdolescentHeadshot;
        [SerializeField] private Texture2D rosieYoungHeadshot;
        [SerializeField] private Texture2D glimmerYoungHeadshot;
        private static DradeRaplayHud instance;
        private Texture2D panelTexture;
        private Texture2D panelStrongTexture;
        private Texture2D cyanTexture;
        private Texture2D mutedTexture;
        private Texture2D successTexture;
        private Texture2D glassBorderTexture;
        private Texture2D hoverTexture;
        private Texture2D[] dragonIcons;
        private Texture2D fishIcon;
        private Texture2D cookedFishIcon;
        private Texture2D feedIcon;
        private Texture2D nestIcon;
        private Texture2D woodIcon;
        private Texture2D celestialDiscTexture;
        private GUIStyle titleStyle;
        private GUIStyle bodyStyle;
        private GUIStyle smallStyle;
        private GUIStyle missionSummaryStyle;
        private string missionSummarySource;
        private string missionSummaryText;
        private float missionSummaryWidth;
        private GUIStyle wrappedBodyStyle;
        private GUIStyle wrappedSmallStyle;
        private GUIStyle countStyle;
        private GUIStyle keyStyle;
        private GUIStyle centeredStyle;
        private GUIStyle glassStyle;
        private GUIStyle strongGlassStyle;
        private GUIStyle borderStyle;
        private GUIStyle mutedGlassStyle;
        private GUIStyle audioButtonStyle;
        private GUIStyle successGlassStyle;
        private GUIStyle cyanGlassStyle;
        private GUIStyle rowButtonStyle;
        private GUIStyle compassCardinalStyle;
        private GUIStyle compassTickStyle;
        private GUIStyle compassTargetStyle;
        private GUIStyle compassTargetFitStyle;
        private Transform player;
        private Camera gameplayCamera;
        private float nextRefresh;
        private bool nearbyChooserOpen;
        private Vector2 companionChooserScroll;
        private bool pauseMenuOpen;
        private bool foundCountInitialized;
        private int previousFoundCount;
        private float allFoundToastUntil;
        private string campFeedback;
        private float campFeedbackUntil;
        private float eventTrackingStartsAt;
        private CursorLockMode cursorLockBeforeChooser;
        private bool cursorVisibleBeforeChooser;
        private CursorLockMode cursorLockBeforePause;
        private bool cursorVisibleBeforePause;

        public void SetCalendarOpen(bool open)
        {
            if (open && DradeRa.Atmosphere.FantasyDayNightController.Active == null) return;
            halloweenEveningOpen = false;
            communityTraditionsChoicesOpen = familyGiftChoicesOpen = false;
            islandPicnicChoicesOpen = personalTraditionChoicesOpen = volcanoKeepsakeChoicesOpen = mountainMarkerChoicesOpen = warmMountainChoicesOpen = fernOutingChoicesOpen = campfireChoicesOpen = dawnBreakfastChoicesOpen = islandMeetingChoicesOpen = islandRestorationChoicesOpen = false;
            if (open)
            {
                calendarYear = DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.Year;
                journalCalendarSeason = (int)DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.Season;
                journalCalendarDay = DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.Day;
                calendarScroll = Vector2.zero;
                occasionDraftLoaded = false;
                SetPauseMenuOpen(true);
                calendarOpen = true;
            }
            else SetPauseMenuOpen(false);
        }

        private void DrawCalendar(float width, float height)
        {
            var calendar = DradeRa.Atmosphere.FantasyDayNightController.Active;
            if (calendar == null) { SetCalendarOpen(false); return; } 
            GUI.color = new Color(0.01f, 0.04f, 0.06f, calendarEmbedded ? 0f : 0.75f);
            GUI.DrawTexture(new Rect(0, 0, width, height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            float panelWidth = Mathf.Min(860f, width - 32f);
            float panelHeight = Mathf.Min(680f, height - 32f);
            var panel = new Rect((width - panelWidth) * 0.5f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
            var contentWidth = panelWidth - 64f;
            var gridHeight = Mathf.Max(80f, panelHeight - 390f);
            var gridWidth = contentWidth - 26f;
            DrawPanel(panel, panelStrongTexture, new Color(0.62f, 0.97f, 1f, 0.92f));
            GUI.Label(new Rect(panel.x + 32, panel.y + 24, panelWidth - 310, 36), halloweenEveningOpen ? "MOONLIGHT’S LANTERN NIGHT" : communityTraditionsChoicesOpen ? "OUR OWN TRADITIONS" : familyGiftChoicesOpen ? "A GIFT FROM ALL OF US" : islandPicnicChoicesOpen ? "AN INVITATION ACROSS THE WATER" : personalTraditionChoicesOpen ? "THE BIRTHDAY WE DIDN’T KNOW" : volcanoKeepsakeChoicesOpen ? "CARRY THE WARMTH HOME" : mountainMarkerChoicesOpen ? "A STONE WITH A STORY" : warmMountainChoicesOpen ? "THE WARM MOUNTAIN" : fernOutingChoicesOpen ? "FERN DESERVES A DAY OUT" : dawnBreakfastChoicesOpen ? "BREAKFAST BEFORE THE WORLD WAKES" : campfireChoicesOpen ? "AROUND THE CAMPFIRE" : islandMeetingChoicesOpen ? islandRestorationChoicesOpen ? "A PLACE TO RETURN TO" : "THE OTHER ISLAND'S ANSWER" : "HAVEN CALENDAR", titleStyle); if (!calendarEmbedded && GUI.Button(new Rect(panel.xMax - 130f, panel.y + 20f, 100f, 44f), "Close · ESC", rowButtonStyle)) SetCalendarOpen(false); if (GUI.Button(new Rect(panel.xMax - 248f, panel.y + 20f, 110f, 40f), "Calendar", rowButtonStyle)) SetCalendarOpen(true);
            if (halloweenEveningOpen) { DrawHalloweenEvening(panel); return; }
            if (communityTraditionsChoicesOpen) { DrawCommunityTraditionsChoices(panel); return; }
            if (familyGiftChoicesOpen) { DrawFamilyGiftChoices(panel); return; }
            if (islandPicnicChoicesOpen) { DrawIslandPicnicChoices(panel); return; }
            if (personalTraditionChoicesOpen) { DrawPersonalTraditionChoices(panel); return; }
            if (volcanoKeepsakeChoicesOpen) { DrawVolcanoKeepsakeChoices(panel); return; }
            if (mountainMarkerChoicesOpen) { DrawMountainMarkerChoices(panel); return; }
            if (warmMountainChoicesOpen) { DrawWarmMountainChoices(panel); return; }
            if (fernOutingChoicesOpen) { DrawFernOutingChoices(panel); return; }
            if (campfireChoicesOpen) { DrawCampfireChoices(panel); return; }
            if (dawnBreakfastChoicesOpen) { DrawDawnBreakfastChoices(panel); return; }
            if (islandMeetingChoicesOpen) { DrawIslandMeetingChoices(panel); return; }
            GUI.Label(new Rect(panel.x + 32, panel.y + 68, contentWidth - 320, 30), $"Today: {calendar.CalendarDate}", bodyStyle);
            if (GUI.Button(new Rect(panel.xMax - 180, panel.y + 66, 148, 34), occasionsOpen ? "Dates" : "Occasions", OccasionButtonStyle)) occasionsOpen = !occasionsOpen;
            if ((DradeRa.Community.HavenOccasionController.Active?.CanOpenCommunityTraditionsChoices == true) && GUI.Button(new Rect(panel.xMax - 336, panel.y + 66, 148, 34), "Traditions", OccasionButtonStyle)) TryOpenCommunityTraditionsChoices();
            if (occasionsOpen) { DrawOccasions(panel, calendar); GUI.Label(new Rect(panel.x + 32, panel.yMax - 60, contentWidth, 28), "The game is paused while the calendar is open.", smallStyle); return; }
            if (GUI.Button(new Rect(panel.x + 32, panel.y + 112, 112, 36), "Previous", rowButtonStyle)) calendarYear = Mathf.Max(1, calendarYear - 1);
            GUI.Label(new Rect(panel.x + 160, panel.y + 112, panelWidth - 320, 36), $"Year {calendarYear}", centeredStyle);
            if (GUI.Button(new Rect(panel.xMax - 112, panel.y + 112, 80, 36), "Next", rowButtonStyle)) calendarYear = Mathf.Min(int.MaxValue / calendar.DaysPerYear, calendarYear + 1);
            if (calendarDayStyle == null) calendarDayStyle = new GUIStyle(mutedGlassStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold, padding = new RectOffset(0,0,0,0), contentOffset = Vector2.zero, normal = { textColor = new Color(0.13f, 0.16f, 0.12f) } };
            if (calendarTodayStyle == null) calendarTodayStyle = new GUIStyle(calendarDayStyle) { normal = { background = cyanGlassStyle.normal.background, textColor = new Color(1f, 0.98f, 0.9f) } };
            var daysPerWeek = 12;
            var rows = Mathf.CeilToInt(calendar.DaysPerSeason / (float)daysPerWeek);
            var seasonHeight = 42 + rows * 46;
            var contentHeight = 4 * seasonHeight;
            calendarScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32, panel.y + 166, contentWidth, gridHeight), calendarScroll, new Rect(0, 0, gridWidth, contentHeight), false, true);
            for (var season = 0; season < 4; season++) { var y = season * seasonHeight; GUI.Label(new Rect(0, y, gridWidth, 32), ((DradeRa.Calendar.HavenSeason)season).ToString(), titleStyle); for (var day = 1; day <= calendar.DaysPerSeason; day++) { var cell = new Rect((day - 1) % daysPerWeek * (gridWidth / daysPerWeek), y + 36 + (day - 1) / daysPerWeek * 46, gridWidth / daysPerWeek - 5, 40); var today = calendarYear == calendar.CalendarDate.Year && season == (int)calendar.CalendarDate.Season && day == calendar.CalendarDate.Day; var occasion = CalendarOccasionNames((DradeRa.Calendar.HavenSeason)season, day, calendar.DaysPerSeason); GUI.Box(cell, new GUIContent(day + (occasion.Length > 0 ? " •" : string.Empty), occasion), today ? calendarTodayStyle : calendarDayStyle); } }
            SharedHudPresentation.EndScrollView();
            GUI.Label(new Rect(panel.x + 32, panel.y + 182 + gridHeight, contentWidth, 28), "UPCOMING", titleStyle);
            var remaining = calendar.DaysPerSeason - calendar.CalendarDate.Day + 1;
            var next = (DradeRa.Calendar.HavenSeason)(((int)calendar.CalendarDate.Season + 1) % 4);
            GUI.Label(new Rect(panel.x + 32, panel.y + 216 + gridHeight, contentWidth, 30), $"{next} begins in {remaining} Haven day{(remaining == 1 ? "" : "s")}", bodyStyle);
            var weather = calendar.GetComponent<DradeRa.Weather.HavenWeatherController>();
            if (weather && weather.State != null) { var weatherText = weather.CurrentWeatherName; if (weather.SnowState.FlurryStrength <= 0.01f && weather.State.transition < 1 && weather.State.previous != weather.State.current) weatherText = DradeRa.Weather.HavenWeatherSchedule.WeatherName(weather.State.previous) + " → " + weatherText; GUI.Label(new Rect(panel.x + 32, panel.y + 252 + gridHeight, contentWidth, 28), "Haven weather: " + weatherText + " · weather stays near Haven", bodyStyle); GUI.Label(new Rect(panel.x + 32, panel.y + 282 + gridHeight, contentWidth, 28), DradeRa.Weather.HavenWeatherSchedule.NextRainSummary(weather.State, calendar.DaysPerSeason), bodyStyle); }
            GUI.Label(new Rect(panel.x + 32, panel.yMax - 60, contentWidth, 28), "The game is paused while the calendar is open.", smallStyle);
        }

        private ContextActionRoute queuedActionRoute;

        private bool TryOpenCampfireChoices()
        {
            var controller = DradeRa.Community.HavenCampVisitController.Active;
            if (controller == null || !controller.OwnsCurrentSave || (!controller.CanChooseCampfireStory && !controller.IsSharingCampfireStory)) return false;
            SetCalendarOpen(true); campfireChoicesOpen = true; campfireScroll = Vector2.zero; return true;
        }

        private bool TryStopCampfireFromHud()
        {
            var controller = DradeRa.Community.HavenCampVisitController.Active;
            if (controller == null || !controller.OwnsCurrentSave || !controller.IsSharingCampfireStory) return false;
            SetCalendarOpen(false); controller.StopCampfireStory(); return true;
        }

        private void DrawCampfireChoices(Rect panel)
        {
            var controller = DradeRa.Community.HavenCampVisitController.Active;
            var party = DradeRa.Community.HavenJourneyPartyController.Active;
            var contentWidth = panel.width - 64f;
            GUI.Label(new Rect(panel.x + 32, panel.y + 76, contentWidth, 68), "Each friend has something to share. Whose curiosity would you like to follow tonight? The world is paused while you choose.", OccasionBodyStyle);
            if (controller == null || !controller.OwnsCurrentSave || party == null || !party.OwnsCurrentSave) { GUI.Label(new Rect(panel.x + 32, panel.y + 160, contentWidth, 70), "Return to camp with your invited company.", OccasionBodyStyle); return; }
            if (controller.IsSharingCampfireStory) {
                GUI.Label(new Rect(panel.x + 32, panel.y + 165, contentWidth, 110), controller.CampfireStoryText, OccasionBodyStyle);
                if (GUI.Button(new Rect(panel.x + 32, panel.y + 290, contentWidth, 42), "Leave our conversation for now", OccasionButtonStyle)) TryStopCampfireFromHud();
                return;
            }
            campfireScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32, panel.y + 155, contentWidth, panel.height - 190), campfireScroll, new Rect(0f, 0f, contentWidth - 26f, party.State.Companions.Count * 150 + 80), false, true);
            var previousEnabled = GUI.enabled;
            var row = 0;
            foreach (var friend in party.State.Companions) {
                var y = row++ * 150;
                var heard = controller.State.HasHeardStory(DradeRa.Community.HavenCampfireConversation.Topic(friend));
                GUI.Label(new Rect(0, y, contentWidth - 30, 68), friend + ": " + DradeRa.Community.HavenCampfireConversation.Contribution(friend, heard), OccasionSmallStyle);
                GUI.enabled = previousEnabled && controller.CanFollowCampfireFriend(friend);
                if (GUI.Button(new Rect(0, y + 78, contentWidth - 30, 42), DradeRa.Community.HavenCampfireConversation.Curiosity(friend) + " with " + friend, OccasionButtonStyle)) {
                    SetCalendarOpen(false);
                    if (!controller.TryBeginCampfireStory(friend)) SetCalendarOpen(true);
                }
                GUI.enabled = previousEnabled;
            }
            GUI.Label(new Rect(0, row * 150, contentWidth - 30, 65), controller.State.HasCampfireStory ? "Remembered: " + DradeRa.Community.HavenCampfireConversation.Curiosity(controller.State.LatestStoryFriend) + " with " + controller.State.LatestStoryFriend + ". Later nights bring other company and questions." : "Stay together while everyone contributes and your chosen friend follows the thought. You can rest afterwards.", OccasionSmallStyle);
            SharedHudPresentation.EndScrollView();
        }

        private bool TryOpenCommunityTraditionsChoices()
        {
            var controller = DradeRa.Community.HavenOccasionController.Active;
            if (controller == null || !controller.CanOpenCommunityTraditionsChoices) return false;
            SetCalendarOpen(true); communityTraditionsChoicesOpen = true; communityTraditionsScroll = Vector2.zero; return true;
        }
        private bool TryOpenFirstCommunityTraditionChoices() { return DradeRa.Community.HavenOccasionController.Active && DradeRa.Community.HavenOccasionController.Active.State?.CommunityTraditions.Chosen == false && TryOpenCommunityTraditionsChoices(); }

        private void DrawCommunityTraditionsChoices(Rect panel)
        {
            var controller = DradeRa.Community.HavenOccasionController.Active;
            if (controller == null || !controller.OwnsCurrentSave) { SetCalendarOpen(false); return; }
            var contentWidth = panel.width - 84f;
            var textHeight = Mathf.Max(90f, OccasionBodyStyle.CalcHeight(new GUIContent(controller.CommunityTraditionsText), contentWidth));
            communityTraditionsScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32, panel.y + 86, panel.width - 64, panel.height - 166), communityTraditionsScroll, new Rect(0, 0, contentWidth, textHeight + 810), false, true);
            GUI.Label(new Rect(0, 0, contentWidth, textHeight), controller.CommunityTraditionsText, OccasionBodyStyle);
            var y = textHeight + 18;
            var previousEnabled = GUI.enabled;
            var accepted = controller.State.CommunityTraditions.Chosen;
            if (!accepted && !DradeRa.Missions.MissionTimelineController.IsAccepted("haven-our-own-traditions")) { GUI.enabled = previousEnabled && DradeRa.Community.HavenIslandMissions.Unlocked("haven-our-own-traditions"); if (GUI.Button(new Rect(0, y, contentWidth, 44), "Hear our invitation in the journal", OccasionButtonStyle)) { SetCalendarOpen(false); FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>()?.OfferMission("haven-our-own-traditions"); } GUI.enabled = previousEnabled; y += 56; }
            foreach (DradeRa.Community.HavenCommunityTradition option in Enum.GetValues(typeof(DradeRa.Community.HavenCommunityTradition))) {
                var tradition = controller.State.CommunityTraditions; var name = DradeRa.Community.HavenOccasionController.CommunityTraditionName(option);
                GUI.enabled = previousEnabled && (accepted ? controller.CanPlanCommunityInvitation(option) : controller.CanChooseCommunityTradition(option));
                if (GUI.Button(new Rect(0, y, contentWidth, 44), (accepted ? "Plan " : "Choose ") + name, OccasionButtonStyle)) { SetCalendarOpen(false); if (accepted) controller.TryPlanCommunityInvitation(option); else controller.TryChooseCommunityTradition(option); } GUI.enabled = previousEnabled; y += 52;
                var heardCount = tradition.Count(option) > 0 ? "\nShared " + tradition.Count(option) + " time(s). Last company: " + CommunityCompany(tradition.LatestCompany(option)) + "." : "";
                var note = (accepted && !controller.CanPlanCommunityInvitation(option) ? "Build our shared island camp before this invitation.\n" : "") + controller.CommunityInvitationSuggestion(option) + heardCount; var noteHeight = Mathf.Max(72f, OccasionSmallStyle.CalcHeight(new GUIContent(note), contentWidth)); GUI.Label(new Rect(0, y, contentWidth, noteHeight), note, OccasionSmallStyle); y += noteHeight + 22;
            }
            if (accepted && GUI.Button(new Rect(0, y, contentWidth, 44), "Leave this invitation for another day", OccasionButtonStyle)) { SetCalendarOpen(false); controller.ClearCommunityInvitation(); }
            SharedHudPresentation.EndScrollView(); GUI.enabled = previousEnabled; const string hint = "One first choice is enough. Other traditions grow through shared play. The world is paused while you choose."; GUI.Label(new Rect(panel.x + 32, panel.yMax - 64, panel.width - 64, 48), hint, OccasionSmallStyle);
        }
        private static string CommunityCompany(int company) { var names = new System.Collections.Generic.List<string>(); for (int i = 1; i <= 7; i++) if ((company & (1 << i)) != 0) names.Add(((DradeRa.Community.HavenFriend)i).ToString()); return "Midnight" + (names.Count > 0 ? " with " + string.Join(", ", names) : ""); }

        public static void OpenCrystalSelector() { if (!instance || !DradeRa.Community.IslandCrystalTravel.Active) return; instance.SetNearbyChooserOpen(false); instance.SetPauseMenuOpen(true); instance.calendarOpen = instance.journalPageOpen = false; instance.crystalSelectorOpen = true; instance.selectedCrystalIsland = null; instance.crystalScroll = Vector2.zero; }
        public static void CloseCrystalSelector() { if (instance && instance.crystalSelectorOpen) instance.SetPauseMenuOpen(false); }
    }
}
