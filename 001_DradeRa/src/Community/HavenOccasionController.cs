/*
 * Runs two household occasions: choosing and inviting community traditions after a shared supper
 * at the Haven table, and asking residents for favours towards a family gift, plus birthday talks
 * and gift giving. Every saved change follows the same pattern: copy the state by reading back its
 * own JSON, change the copy, assign it to state only on success, then call SaveChanges. Meal
 * company is a bitmask in which bit 0 stands for the player and bits 1 to 7 for the HavenFriend
 * values cast from those numbers. The chosen invitation lives only in fields on this component and
 * is cleared once play records that tradition again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Community
{
    [DisallowMultipleComponent]
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        public const string CommunityTraditionsMissionId = "haven-our-own-traditions";
        /// <summary>
        /// Null means no invitation is planned, so TryGetCommunityInvitationCompassTarget reports
        /// nothing.
        /// </summary>
        HavenCommunityTradition? communityInvitation;
        /// <summary>
        /// Snapshot of the day and the tradition's count when the invitation was set;
        /// UpdateCommunityTraditions compares against these to tell when the invitation has been
        /// fulfilled.
        /// </summary>
        int communityInvitationDay, communityInvitationCount;
        /// <summary>
        /// Distance in world units used both for the player and for each resident around the dining
        /// anchor.
        /// </summary>
        const float CommunityMealRadius = 7f;
        /// <summary>
        /// Set the first time FindCommunityFriend runs, so the scene is scanned only once and
        /// identities that appear later are never added.
        /// </summary>
        bool communityFriendsResolved;

        public const string FamilyGiftMissionId = "haven-family-gift-midnight";
        const float FamilyFavourSeconds = 8f;
        /// <summary>
        /// Non-null while a resident is helping with a favour; IsSharingFamilyGift and
        /// IsFamilyGiftParticipant both read it.
        /// </summary>
        DragonetteRecoveryController familyHelper;
        HatchlingLocomotionAnimator[] familyHelperAnimators;
        HavenFriend familyFriend;
        bool familyHelperFollowing;
        float familyFavourElapsed;
        int familyFavourDay;
        GameObject familyContributionVisual;
        HavenFamilyGiftSites familySites;
        bool familyPresentationActive, familyPresentationSettled;
        float familyPresentationElapsed;
        int familyVoice;
        GameObject familyPresentationRoot, familyKeptRoot;
        Transform familyCompass;

        /// <summary>
        /// Community traditions stay closed until a family gift invitation day has been recorded (a
        /// negative day means none yet).
        /// </summary>
        bool CommunityAvailable => PersonalAvailable && !IsSharingPersonalTradition && state.FamilyGiftInvitationDay >= 0;
        public Transform CommunityTraditionMealTarget => HavenHouseholdMealService.DiningAnchor;
        public int PresentCommunityMealCompany
        {
            get
            {
                var table = CommunityTraditionMealTarget;
                // Returns 0 when the player is not grounded within range of the table; otherwise
                // bit 0 is always set for the player.
                if (!CommunityAvailable || !table || !FernPlayerGrounded || Vector3.Distance(FernPlayer.position, table.position) > CommunityMealRadius) return 0;
                var company = 1;
                // Only friends already listed in the saved MealCompany are tested. Example: if
                // kinds 2 and 5 are in range, company is 1 | 4 | 32 = 37.
                for (var kind = 1; kind <= 7; ++kind)
                    if ((state.CommunityTraditions.MealCompany & (1 << kind)) != 0)
                    {
                        var resident = FernResident((HavenFriend)kind);
                        if (resident && resident.HasSavedResidence && !resident.HasActiveAssignment && !resident.IsTreeTraversalActive && FernSupported(resident.transform) && Vector3.Distance(resident.transform.position, table.position) <= CommunityMealRadius) company |= 1 << kind;
                    }
                return company;
            }
        }
        /// <summary>
        /// Records a supper for the guests the caller reports, but only those still standing in
        /// range of the table count; this check is looser than PresentCommunityMealCompany and
        /// ignores assignments and tree traversal.
        /// </summary>
        void RecordCommunityMeal(int day, int actualGuests)
        {
            var table = CommunityTraditionMealTarget;
            // Rejects paused time, a day other than today, and a player away from the table.
            // Because the working copy is built from JSON, a rejected record leaves state
            // untouched.
            if (Time.timeScale <= 0f || !CommunityAvailable || !table || day != clock.CalendarDate.TotalDays || !FernPlayerGrounded || Vector3.Distance(FernPlayer.position, table.position) > CommunityMealRadius || !HavenOccasionsState.TryRead(state.ToJson(), out var working)) return;
            var company = 1;
            for (var kind = 1; kind <= 7; ++kind)
                if ((actualGuests & (1 << kind)) != 0)
                {
                    var resident = FernResident((HavenFriend)kind);
                    if (resident && resident.HasSavedResidence && FernSupported(resident.transform) && Vector3.Distance(resident.transform.position, table.position) <= CommunityMealRadius)
                        company |= 1 << kind;
                }
            // If the state refuses the meal, nothing is saved and no one responds.
            if (!working.RecordCommunitySharedMeal(day, company)) return;
            state = working;
            SaveChanges();
            // The wording depends on whether a first tradition has already been chosen.
            ShowCommunityResponse(company, state.CommunityTraditions.Chosen ? "Another supper to remember together." : "Could we make one of our favourite days a tradition?");
        }
        /// <summary>
        /// Before the first choice, the menu opens only on the recorded meal day while at least one
        /// friend is present (company above 1 means more than the player bit); after it, standing
        /// near the journey planning anchor at home is enough.
        /// </summary>
        public bool CanOpenCommunityTraditionsChoices => CommunityAvailable && (!state.CommunityTraditions.Chosen
            ? state.CommunityTraditions.MealDay == clock.CalendarDate.TotalDays && PresentCommunityMealCompany > 1
            : FernPlayerGrounded && JourneyPlanningAnchor && Vector3.Distance(FernPlayer.position, JourneyPlanningAnchor.position) <= FernHomeRadius);
        public bool CanChooseCommunityTradition(HavenCommunityTradition kind)
        {
            return CanOpenCommunityTraditionsChoices && MissionTimelineController.IsAccepted(CommunityTraditionsMissionId) && state.CommunityTraditions.CanChoose(kind, clock.CalendarDate.TotalDays, PresentCommunityMealCompany, state.FamilyGiftInvitationDay);
        }
        public bool TryChooseCommunityTradition(HavenCommunityTradition kind)
        {
            // The choice is applied to a copy; state is replaced only if ChooseCommunityTradition
            // accepts it for today's company.
            if (Time.timeScale <= 0f || !CanChooseCommunityTradition(kind) || !HavenOccasionsState.TryRead(state.ToJson(), out var working) || !working.ChooseCommunityTradition(kind, clock.CalendarDate.TotalDays, PresentCommunityMealCompany)) return false;
            state = working;
            SaveChanges();
            ShowCommunityResponse(state.CommunityTraditions.ChosenCompany, "Let's make room for more days like that.");
            // Choosing a tradition that can be planned straight away also sets it as the current
            // invitation.
            if (CanPlanCommunityInvitation(kind)) SetCommunityInvitation(kind);
            MissionTimelineController.NotifyMissionCompleted(CommunityTraditionsMissionId);
            return true;
        }
        /// <summary>
        /// The loop starts at 1, so bit 0 (the player) never gets a speech bubble.
        /// </summary>
        void ShowCommunityResponse(int company, string words)
        {
            for (var kind = 1; kind <= 7; ++kind)
                if ((company & (1 << kind)) != 0) FernResident((HavenFriend)kind)?.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(words, 5f);
        }
        public bool CanPlanCommunityInvitation(HavenCommunityTradition kind)
        {
            // A Haven meal can always be planned once a tradition is chosen; the Pinewatch
            // traditions also need the camp visit's project to be complete.
            return CanOpenCommunityTraditionsChoices && state.CommunityTraditions.Chosen && Enum.IsDefined(typeof(HavenCommunityTradition), kind) &&
                   (kind == HavenCommunityTradition.HavenMeal || (HavenCampVisitController.Active && HavenCampVisitController.Active.CampProject && HavenCampVisitController.Active.CampProject.IsComplete));
        }
        public bool TryPlanCommunityInvitation(HavenCommunityTradition kind)
        {
            if (Time.timeScale <= 0f || !CanPlanCommunityInvitation(kind)) return false;
            SetCommunityInvitation(kind);
            return true;
        }
        /// <summary>
        /// Counts are captured now so a later increase proves the invitation was acted on.
        /// </summary>
        void SetCommunityInvitation(HavenCommunityTradition kind)
        {
            communityInvitation = kind;
            communityInvitationDay = clock.CalendarDate.TotalDays;
            communityInvitationCount = state.CommunityTraditions.Count(kind);
        }
        public void ClearCommunityInvitation() { communityInvitation = null; }
        void UpdateCommunityTraditions()
        {
            // Dropping the invitation when another save is active keeps its compass target from
            // leaking across saves.
            if (!OwnsCurrentSave) { ClearCommunityInvitation(); return; }
            // Example: invited on day 40 with count 2; a meal on day 41 raises the count to 3 with
            // latest day 41, so the invitation clears.
            if (communityInvitation is { } invitation && state.CommunityTraditions.LatestDay(invitation) >= communityInvitationDay && state.CommunityTraditions.Count(invitation) > communityInvitationCount)
                ClearCommunityInvitation();
            // Checked each update, so the mission completes even if the tradition was chosen
            // without the completion call succeeding.
            if (Time.timeScale > 0f && state.CommunityTraditions.Chosen && MissionTimelineController.IsAccepted(CommunityTraditionsMissionId) && !MissionTimelineController.IsComplete(CommunityTraditionsMissionId))
                MissionTimelineController.NotifyMissionCompleted(CommunityTraditionsMissionId);
        }
        public static bool TryGetCommunityInvitationCompassTarget(out Transform target, out string label)
        {
            target = null;
            label = string.Empty;
            var controller = Active;
            // No target while a journey story, a camp activity or an away trip is running, so the
            // compass does not compete with those.
            if (!controller || !controller.OwnsCurrentSave || !controller.communityInvitation.HasValue || HavenJourneyPartyController.HasActiveStory() || HavenJourneyPartyController.Active?.IsCampActivityActive == true || HavenCampVisitController.Active?.State?.IsAway == true) return false;
            var invitation = controller.communityInvitation.Value;
            // For Pinewatch traditions the target is the camp project, which may be missing;
            // returning target converts it to bool, so a missing object yields false.
            target = invitation == HavenCommunityTradition.HavenMeal ? controller.CommunityTraditionMealTarget : HavenCampVisitController.Active?.CampProject?.transform;
            // Any invitation other than HavenMeal or DawnBreakfast gets the story night label.
            label = invitation == HavenCommunityTradition.HavenMeal ? "Haven · another meal together" : invitation == HavenCommunityTradition.DawnBreakfast ? "Pinewatch · dawn breakfast with Tide" : "Pinewatch · another story night";
            return target;
        }
        public string CommunityTraditionsText
        {
            get
            {
                if (!OwnsCurrentSave) return string.Empty;
                var memories = new List<string>();
                if (state.HasActualBirthday) memories.Add("the birthday we celebrated");
                if (state.HasActualWelcomeCelebration) memories.Add("our chosen welcome day");
                if (state.HasMemory(HavenMemoryKind.FirstCamp)) memories.Add("our night away");
                if (state.HasMemory(HavenMemoryKind.IslandMeetingMark)) memories.Add("the old island meeting marks");
                if (state.HasMemory(HavenMemoryKind.FirstVolcanoTrip)) memories.Add("our warm mountain adventure");
                if (state.HasMemory(HavenMemoryKind.IslandPicnic)) memories.Add("our picnic across the water");
                if (state.HasMemory(HavenMemoryKind.MidnightFamilyGift)) memories.Add("the surprise our family made");
                // Example: with a birthday and a first camp remembered, this reads "Remember the
                // birthday we celebrated, our night away?".
                var remembered = memories.Count == 0 ? "It's good to share this meal." : "Remember " + string.Join(", ", memories) + "?";
                return remembered + (state.CommunityTraditions.Chosen
                    ? "\nOur first tradition is " + CommunityTraditionName(state.CommunityTraditions.FirstTradition) + ". Choose another invitation whenever you like; later meals, breakfasts and stories become traditions through play."
                    : "\nWhich day shall we make room for again? Choose one first tradition. The others can grow in their own time.");
            }
        }
        public static string CommunityTraditionName(HavenCommunityTradition kind)
        {
            // The default arm covers HavenMeal and any undefined value.
            return kind switch { HavenCommunityTradition.DawnBreakfast => "a dawn breakfast with Tide", HavenCommunityTradition.StoryNight => "a story night in our island tent", _ => "a gathering over supper at Haven" };
        }
        public string CommunityInvitationSuggestion(HavenCommunityTradition kind)
        {
            return kind switch
            {
                HavenCommunityTradition.DawnBreakfast => "Invite Tide and up to two other willing friends with TAB. Travel to Pinewatch, settle at camp and choose breakfast before dawn. Our fresh catch and shared breakfast are remembered when we enjoy them.",
                HavenCommunityTradition.StoryNight => "Invite up to three willing friends with TAB. Travel to Pinewatch and share a meal. After dusk, press K at camp to follow a friend's curiosity. Different company brings different stories.",
                _ => "Join our household at the Haven table for its next cooked supper. Whoever shares it with you becomes part of that day's memory.",
            };
        }
        bool TryGetCommunityTraditionsHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // Before the first choice the prompt follows CanOpenCommunityTraditionsChoices alone;
            // after it, the prompt also needs today to be the meal day with at least one friend
            // present, so standing at home is not enough.
            if (!CanOpenCommunityTraditionsChoices || (state.CommunityTraditions.Chosen && (state.CommunityTraditions.MealDay != clock.CalendarDate.TotalDays || PresentCommunityMealCompany <= 1))) return false;
            prompt = new GameplayHudPrompt("Our Own Traditions", CommunityTraditionsText, "K", "Choose our next shared day", 103, new Color(.95f, .85f, .64f));
            return true;
        }
        public DragonetteIdentity FindCommunityFriend(HavenFriend friend)
        {
            // Undefined enum values are refused before the lookup.
            if (!OwnsCurrentSave || !Enum.IsDefined(typeof(HavenFriend), friend)) return null;
            if (!communityFriendsResolved)
            {
                communityFriendsResolved = true;
                // Searches every root object including inactive children; a DisplayName that
                // parses as a HavenFriend name maps to that friend, and TryAdd keeps the first
                // identity found when names repeat.
                foreach (var root in gameObject.scene.GetRootGameObjects())
                    foreach (var identity in root.GetComponentsInChildren<DragonetteIdentity>(true))
                        if (Enum.TryParse(identity.DisplayName, out HavenFriend parsed) && Enum.IsDefined(typeof(HavenFriend), parsed)) communityFriends.TryAdd(parsed, identity);
            }
            return communityFriends.TryGetValue(friend, out var resident) ? resident : null;
        }
        public bool CanTalkAboutBelonging(HavenFriend friend)
        {
            // Belonging talks are blocked while any other occasion, crafting, gardening or journey
            // story is running.
            if (!OwnsCurrentSave || IsSharingFamilyGift || IsSharingIslandPicnic || IsCraftingGift || IsSharingQuietCompany || IsPlantingGarden || HavenJourneyPartyController.HasActiveStory()) return false;
            // The player is found by tag each call; no tagged player means no conversation.
            var player = GameObject.FindGameObjectWithTag("Player");
            return player && CanShareCompany(FindCommunityFriend(friend), player.transform);
        }
        public bool TryBirthdayConversation(HavenFriend friend, bool aboutGift)
        {
            // The gift topic and the belonging topic each require their own birthday mission to be
            // unlocked.
            if (!CanTalkAboutBelonging(friend) || !HavenBirthdayMissions.Unlocked(aboutGift ? "haven-secret-for-gale" : "haven-something-worth-celebrating")) return false;
            var identity = FindCommunityFriend(friend);
            var controller = identity.GetComponent<DragonetteRecoveryController>();
            // The resident is claimed for the activity; the finally block releases it even when a
            // later step returns false.
            if (!controller.TryBeginResidentActivity(this, identity.transform)) return false;
            try
            {
                if (!HavenOccasionsState.TryRead(state.ToJson(), out var working) || !(aboutGift ? working.Workshop.RecordGiftConversation(friend) : working.Workshop.RecordBelongingConversation(friend))) return false;
                state = working;
                identity.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(aboutGift ? "Something that sounds like us." : "A day that feels like belonging.", 4f);
                // State has already been replaced, so the result only reports whether saving
                // succeeded.
                return SaveChanges();
            }
            finally { controller.EndResidentActivity(this); }
        }
        public bool TryGivePersonalGift(HavenFriend recipient)
        {
            // A present must be in hand from the workshop.
            if (!CanTalkAboutBelonging(recipient) || !state.Workshop.HasPresent) return false;
            var carryingMountainGift = state.VolcanoKeepsake.IsCarrying;
            // While the mountain keepsake is carried, only the keepsake can be given, and only
            // when CanGiveVolcanoKeepsake allows it.
            if (carryingMountainGift && !CanGiveVolcanoKeepsake) return false;
            var identity = FindCommunityFriend(recipient);
            var controller = identity.GetComponent<DragonetteRecoveryController>();
            // A resident following the player on a journey is claimed as a journey activity
            // instead of a resident one, so it stays in the party.
            var journeyCompanion = carryingMountainGift && controller.IsFollowingPlayer;
            if (!(journeyCompanion ? controller.TryBeginJourneyActivity(this, identity.transform) : controller.TryBeginResidentActivity(this, identity.transform))) return false;
            try
            {
                if (!HavenOccasionsState.TryRead(state.ToJson(), out var working)) return false;
                var today = clock.CalendarDate.TotalDays;
                // A positive scheduled year from the state is used; otherwise the gift falls into
                // the current calendar year.
                var scheduled = working.AvailableCelebrationYear(recipient, today, clock.DaysPerSeason);
                var year = scheduled > 0 ? scheduled : clock.CalendarDate.Year;
                var given = carryingMountainGift ? working.GiveVolcanoKeepsake(recipient, today) : working.GiveCarriedGift(recipient, year, today, clock.DaysPerSeason);
                if (!given) return false;
                state = working;
                identity.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(carryingMountainGift ? "A little of our mountain adventure.\nI will keep it here with me." : "You made this for me. Thank you.", 4f);
                return SaveChanges();
            }
            finally
            {
                // The journey activity ends with whether the recipient still belongs to the
                // mountain party that owns this save.
                if (journeyCompanion) controller.EndJourneyActivity(this, OwnsCurrentSave && MountainParty && MountainParty.OwnsCurrentSave && MountainParty.State.Contains(recipient));
                else controller.EndResidentActivity(this);
            }
        }
        /// <summary>
        /// Completes at most one satisfied birthday mission per call, because it returns after the
        /// first.
        /// </summary>
        void ReconcileBirthdayMissions()
        {
            if (!OwnsCurrentSave || Time.timeScale <= 0f) return;
            foreach (var id in BirthdayMissionIds)
            {
                if (!MissionTimelineController.IsAccepted(id) || MissionTimelineController.IsComplete(id) || !HavenBirthdayMissions.Satisfied(id, state)) continue;
                MissionTimelineController.NotifyMissionCompleted(id);
                return;
            }
        }
        public bool IsSharingFamilyGift => familyHelper || familyPresentationActive;
        /// <summary>
        /// A resident counts while it is the favour helper, or while it is a guest who has arrived
        /// at an active presentation.
        /// </summary>
        public bool IsFamilyGiftParticipant(DragonetteRecoveryController resident) => OwnsCurrentSave && resident && resident.IsPerformingResidentActivity && (familyHelper == resident || (familyPresentationActive && familyGuests.Any(g => g != null && g.Resident == resident && g.Arrived)));
        /// <summary>
        /// Family gifts need the invitation day, the accepted mission and no other occasion,
        /// reading, restoration, camp activity or swimming practice in progress.
        /// </summary>
        bool FamilyGiftFree => OwnsCurrentSave && isActiveAndEnabled && IslandStoriesAvailable && state.FamilyGiftInvitationDay >= 0 && MissionTimelineController.IsAccepted(FamilyGiftMissionId) && !HavenJourneyPartyController.HasActiveStory() && !IsSharingIslandPicnic && !IsSharingPersonalTradition && !IsSharingFernPicnic && !IsGaleGatheringActive && !IsGaleThankYouActive && !IsSharingQuietCompany && !IsCraftingGift && !IsPlantingGarden && !IsReadingIslandMark && !IsRestoringIsland && !mountainReading && !markerReading && FernParty && FernParty.OwnsCurrentSave && !FernParty.IsCampActivityActive && !FernParty.IsPractisingSwimming && !FernParty.IsReturningFromSwimmingPractice;
        bool FamilyNearHome => FernPlayerGrounded && JourneyPlanningAnchor && Vector3.Distance(FernPlayer.position, JourneyPlanningAnchor.position) <= FernHomeRadius;
        /// <summary>
        /// A friend counts as present only when free, standing on supported ground near the player
        /// at home and able to share company.
        /// </summary>
        bool FamilyFriendPresent(HavenFriend friend)
        {
            // Midnight can never be asked for a family favour.
            if (!FamilyGiftFree || !FamilyNearHome || friend == HavenFriend.Midnight || !Enum.IsDefined(typeof(HavenFriend), friend)) return false;
            var resident = FernResident(friend);
            return resident && resident.HasSavedResidence && !resident.HasActiveAssignment && !resident.IsTreeTraversalActive && !resident.IsPerformingResidentActivity && FernSupported(resident.transform) && CanShareCompany(resident.Identity, FernPlayer);
        }
        /// <summary>
        /// Only one favour can be in progress, and the state decides whether this friend may be
        /// asked today.
        /// </summary>
        public bool CanAskFamilyFavour(HavenFriend friend) => !IsSharingFamilyGift && FamilyFriendPresent(friend) && state.CanAskFamilyFavour(friend, clock.CalendarDate.TotalDays);
        public bool TryAskFamilyFavour(HavenFriend friend)
        {
            // The favour is recorded on a copy first; if claiming the resident below fails, the
            // copy is discarded and nothing is saved.
            if (Time.timeScale <= 0f || !CanAskFamilyFavour(friend) || !HavenOccasionsState.TryRead(state.ToJson(), out var working) || !working.AskFamilyFavour(friend, clock.CalendarDate.TotalDays)) return false;
            var resident = FernResident(friend);
            var journey = resident.IsFollowingPlayer;
            // Following residents are claimed as a journey activity so they are not pulled out of
            // the party.
            if (!(journey ? resident.TryBeginJourneyActivity(this, resident.transform) : resident.TryBeginResidentActivity(this, resident.transform))) return false;
            try
            {
                state = working;
                resident.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(FamilyRequestWords(friend), 5f);
                return SaveChanges();
            }
            finally { ReleaseFamilyHelper(resident, journey); }
        }
        /// <summary>
        /// A contribution also needs the art for the friend's requested material to load; a missing
        /// asset blocks it.
        /// </summary>
        public bool CanContributeFamilyFavour(HavenFriend friend) => !IsSharingFamilyGift && FamilyFriendPresent(friend) && state.CanContributeFamilyFavour(friend, clock.CalendarDate.TotalDays) && FamilyMaterialArt(friend);
        /// <summary>
        /// Each material comes from a different Resources asset that is loaded on every call; any
        /// other material returns null.
        /// </summary>
        GameObject FamilyMaterialArt(HavenFriend friend) => HavenOccasionsState.FamilyRequestedMaterial(friend) switch
        {
            HavenGiftMaterial.Shell => Resources.Load<HavenGiftArtProfile>("HavenGiftArt")?.Shell,
            HavenGiftMaterial.Driftwood => Resources.Load<HavenGiftArtProfile>("HavenGiftArt")?.Driftwood,
            HavenGiftMaterial.WindFlower => Resources.Load<HavenWindFlowerSites>("HavenWindFlowerSites")?.Flower,
            HavenGiftMaterial.FallenStone => Resources.Load<HavenVolcanoKeepsakeSites>("HavenVolcanoKeepsakeSites")?.FallenStone,
            _ => null,
        };
    }
}
