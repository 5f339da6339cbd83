/*
 * Handles three occasions on the haven controller: remembering Gale's birthday thank-you at an
 * outdoor viewpoint, gathering cool fallen stones with Violet to make a mountain keepsake, and
 * asking Blaze about the warm mountain path. State-changing calls share one pattern: they copy the
 * state through a JSON round trip, apply the change to the copy, swap it in, then call
 * SaveChanges, so a rejected change leaves the live state as it was. Keepsake and mountain lookups
 * (sites, player, Violet, Blaze) load lazily once and are shared by the availability checks. Stone
 * props, compass transforms and mission completion are driven from UpdateVolcanoKeepsake and the
 * compass getters.
 */
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Returns true only when every gate passes. The chosen route has its own condition:
        /// GroundViewpoint needs thankYouGroundSeconds to reach thankYouViewingSeconds, FlyTogether
        /// needs thankYouAirPoints to equal 62, and any other choice fails. The flight's
        /// BirthdayYear must also match the workshop's. All changes go to a JSON copy, so any
        /// failure along the way leaves the live state untouched.
        /// </summary>
        public bool TryRememberGaleBirthday()
        {
            if (Time.timeScale <= 0f || !OwnsCurrentSave || !IsGaleThankYouActive || thankYouFlight == null
                || thankYouFlight.IsFlyingRoute || !thankYouFlight.Succeeded || !IsGaleGatheringSettled
                || !GatheringPartyPresent(false) || !AtThankYouViewpoint()
                || thankYouFlight.BirthdayYear != state.Workshop.BirthdayYear
                || (thankYouChoice == GaleBirthdayRouteChoice.GroundViewpoint
                    ? thankYouGroundSeconds < thankYouViewingSeconds
                    : thankYouChoice != GaleBirthdayRouteChoice.FlyTogether || thankYouAirPoints != 62)
                || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next)
                || !next.Workshop.CompleteGaleBirthday(clock.CalendarDate.TotalDays, thankYouChoice))
            {
                return false;
            }

            // Read from the live state. The guard above has already matched this year to the
            // flight's BirthdayYear.
            int year = state.Workshop.BirthdayYear;
            // Celebrate is only attempted when Gale has not already been celebrated for this year.
            // A celebration recorded earlier therefore does not block completing the birthday.
            if (!next.HasCelebrated(HavenFriend.Gale, year)
                && !next.Celebrate(HavenFriend.Gale, year, clock.CalendarDate.TotalDays,
                    clock.DaysPerSeason))
            {
                return false;
            }

            // The copy replaces the live state only after every change applied to it has
            // succeeded.
            state = next;
            if (!SaveChanges())
            {
                return false;
            }

            // The response is shown and the gathering ended only after the save succeeds. A false
            // return leaves the gathering running.
            FindCommunityFriend(HavenFriend.Gale).GetComponent<DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse("The best part was coming back to all of you. Let's keep this day.", 6f);
            EndGaleGathering();
            return true;
        }

        /// <summary>
        /// The compass is destroyed and the field cleared, so the next
        /// TryGetGaleThankYouCompassTarget call creates a fresh transform.
        /// </summary>
        private void ClearGaleThankYouCompass()
        {
            if (thankYouCompass)
            {
                Destroy(thankYouCompass.gameObject);
            }

            thankYouCompass = null;
        }

        /// <summary>
        /// A journey party controller must exist, own the save and be idle (no camp activity,
        /// swimming practice or return from it), and no other occasion or story may be running. A
        /// camp visit that is away blocks guidance only while the thank-you has not yet become
        /// active. Once it is active, the camp state no longer matters.
        /// </summary>
        private bool CanGuideGaleThankYou()
        {
            HavenJourneyPartyController journey = HavenJourneyPartyController.Active;
            HavenCampVisitController camp = HavenCampVisitController.Active;
            return !IsSharingFamilyGift
                && !IsSharingIslandPicnic
                && !HavenJourneyPartyController.HasActiveStory()
                && !IsCraftingGift
                && !IsSharingQuietCompany
                && !IsPlantingGarden
                && journey
                && journey.OwnsCurrentSave
                && !journey.IsCampActivityActive
                && !journey.IsPractisingSwimming
                && !journey.IsReturningFromSwimmingPractice
                && (IsGaleThankYouActive
                    || camp == null
                    || !camp.OwnsCurrentSave
                    || !camp.State.IsAway);
        }

        /// <summary>
        /// Static entry point that reads the Active controller. It outputs null and an empty label
        /// whenever the thank-you is not in its offered phase or guidance is blocked. The compass
        /// transform is created on first use and parented to the controller. While Gale is flying
        /// and the choice is FlyTogether, it tracks the flight's position. Otherwise it sits on the
        /// viewpoint for the saved birthday place.
        /// </summary>
        public static bool TryGetGaleThankYouCompassTarget(out Transform target, out string label)
        {
            target = null;
            label = "";
            HavenOccasionController controller = Active;
            if (!controller || !controller.isActiveAndEnabled || !controller.OwnsCurrentSave
                || controller.state.Workshop.BirthdayPhase != GaleBirthdayPhase.ThankYouOffered
                || !controller.CanGuideGaleThankYou())
            {
                return false;
            }

            if (!controller.thankYouCompass)
            {
                controller.thankYouCompass = new GameObject("Gale's outdoor viewpoint guidance").transform;
                controller.thankYouCompass.SetParent(controller.transform, false);
            }

            bool shared = controller.IsGaleThankYouFlying
                && controller.thankYouChoice == GaleBirthdayRouteChoice.FlyTogether;
            controller.thankYouCompass.position = shared
                ? controller.thankYouFlight.transform.position
                : controller.GaleViewpointPoint(controller.state.Workshop.BirthdayPlace);
            target = controller.thankYouCompass;
            label = shared ? "GALE · SOAR TOGETHER" : "GALE · OUR OUTDOOR VIEWPOINT";
            return true;
        }

        /// <summary>
        /// Prompt sources are tried in a fixed order and the first that yields a prompt wins.
        /// Gale's thank-you prompt is reached only when none of the nine earlier sources returns
        /// one. The text depends on three situations: a flight is under way (split by route
        /// choice), the gathering is active but not flying, or the thank-you is only offered.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            if (TryGetCommunityTraditionsHudPrompt(out prompt)) return true;
            if (TryGetFamilyGiftHudPrompt(out prompt)) return true;
            if (TryGetIslandPicnicHudPrompt(out prompt)) return true;
            if (TryGetPersonalTraditionHudPrompt(out prompt)) return true;
            if (TryGetVolcanoKeepsakeHudPrompt(out prompt)) return true;
            if (TryGetMountainMarkerHudPrompt(out prompt)) return true;
            if (TryGetWarmMountainHudPrompt(out prompt)) return true;
            if (TryGetIslandRestorationHudPrompt(out prompt)) return true;
            if (TryGetIslandMeetingHudPrompt(out prompt)) return true;
            prompt = default;
            if (!isActiveAndEnabled || !OwnsCurrentSave
                || state.Workshop.BirthdayPhase != GaleBirthdayPhase.ThankYouOffered)
            {
                return false;
            }

            if (!CanGuideGaleThankYou())
            {
                return false;
            }

            string text = IsGaleThankYouFlying
                ? thankYouChoice == GaleBirthdayRouteChoice.FlyTogether
                    ? "Follow Gale through her short flight. Then land at our viewpoint and compare what we saw."
                    : "Enjoy Gale's flight with our friends at the viewpoint. Close the calendar to share this time."
                : IsGaleThankYouActive
                    ? "Let everyone settle. Choose to fly with Gale or watch with the company below, then remember our day together."
                    : "Follow the compass to our outdoor viewpoint with the same invited company. Gale's meal and present are already remembered.";
            prompt = new GameplayHudPrompt("Gale's thank-you", text, "K",
                "Choose or remember our shared route", 139, new Color(0.65f, 0.88f, 1f));
            return true;
        }

        /// <summary>
        /// Mountain resources load first because the keepsake route is built from the mountain
        /// sites. The flag is set before loading, so the lookups run once until
        /// ClearVolcanoKeepsake resets it. A missing Violet or an invalid mountain site asset
        /// leaves keepsakeViolet or keepsakeRoute null, and later getters check for that.
        /// </summary>
        private void EnsureKeepsakeResources()
        {
            EnsureMountainResources();
            if (keepsakeResourcesLoaded)
            {
                return;
            }

            keepsakeResourcesLoaded = true;
            keepsakeSites = Resources.Load<HavenVolcanoKeepsakeSites>("HavenVolcanoKeepsakeSites");
            DragonetteIdentity violet = FindCommunityFriend(HavenFriend.Violet);
            keepsakeViolet = violet ? violet.GetComponent<DragonetteRecoveryController>() : null;
            if (mountainSites != null && mountainSites.IsValid)
            {
                // The keepsake route is the None route followed by the ShadedMeadow route with
                // that second route's first point dropped.
                keepsakeRoute = mountainSites.Route(HavenMountainRest.None)
                    .Concat(mountainSites.Route(HavenMountainRest.ShadedMeadow).Skip(1)).ToArray();
            }
        }

        /// <summary>
        /// Keepsake choices need the warm mountain approach to be learned and no other occasion,
        /// reading or journey story in progress.
        /// </summary>
        private bool KeepsakeAvailable => !IsSharingFamilyGift && !IsSharingIslandPicnic && OwnsCurrentSave
            && isActiveAndEnabled && state.WarmMountain.LearnedApproach && !mountainReading
            && !markerReading && !IsReadingIslandMark && !IsSharingFernPicnic && !IsGaleGatheringActive
            && !IsGaleThankYouActive && !IsSharingQuietCompany && !IsPlantingGarden
            && !IsRestoringIsland && !HavenJourneyPartyController.HasActiveStory();

        /// <summary>
        /// Returns the index of the stone site the player is standing near, or -1. Violet must be
        /// in the party, following the player, free of assignments and tree traversal, on supported
        /// ground and within 7 units of the journey company. Both the player and Violet must be
        /// grounded. Sites are tested in order 0 then 1, and the first site that the state allows
        /// considering today and that lies within 3 units of the player wins.
        /// </summary>
        public int NearbyFallenStone
        {
            get
            {
                EnsureKeepsakeResources();
                if (!KeepsakeAvailable || IsCraftingGift || keepsakeSites == null || !keepsakeSites.IsValid
                    || keepsakeFindRoot == null || !MountainPlayerGrounded
                    || !MountainParty || !MountainParty.OwnsCurrentSave
                    || !MountainParty.State.Contains(HavenFriend.Violet)
                    || MountainParty.IsCampActivityActive || MountainParty.IsPractisingSwimming
                    || MountainParty.IsReturningFromSwimmingPractice || keepsakeViolet == null
                    || !keepsakeViolet.HasSavedResidence || !keepsakeViolet.IsFollowingPlayer
                    || keepsakeViolet.HasActiveAssignment || keepsakeViolet.IsTreeTraversalActive
                    || !MountainSupported(keepsakeViolet.transform)
                    || !MountainParty.IsWithinJourneyCompany(HavenFriend.Violet, 7f))
                {
                    return -1;
                }

                // Violet sharing a flight or a swim with her leader also disqualifies the find,
                // even when every state check above passes.
                FollowMyLeader follower = keepsakeViolet.GetComponent<FollowMyLeader>();
                if (follower && (follower.IsSharingFlight || follower.IsSharingSwimming))
                {
                    return -1;
                }

                for (int site = 0; site < 2; site++)
                {
                    if (state.VolcanoKeepsake.CanConsider(clock.CalendarDate.TotalDays, site)
                        && NearMountainPoint(keepsakeSites.Point(site), 3f))
                    {
                        return site;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Builds a company bit mask for the keepsake. It starts from 17 and adds bit 1 &lt;&lt;
        /// friend for each non-Violet companion who is present, following, on supported ground
        /// within 7 units, and not sharing flight or swimming. For example, a qualifying companion
        /// whose enum value is 3 adds 8, giving 25.
        /// </summary>
        private int ActualKeepsakeCompany()
        {
            int mask = 17;
            foreach (HavenFriend friend in MountainParty.State.Companions)
            {
                if (friend == HavenFriend.Violet)
                {
                    continue;
                }

                DragonetteIdentity identity = FindCommunityFriend(friend);
                DragonetteRecoveryController resident = identity ? identity.GetComponent<DragonetteRecoveryController>() : null;
                FollowMyLeader follower = resident ? resident.GetComponent<FollowMyLeader>() : null;
                if (resident && resident.IsFollowingPlayer && MountainSupported(resident.transform)
                    && MountainParty.IsWithinJourneyCompany(friend, 7f)
                    && (!follower || (!follower.IsSharingFlight && !follower.IsSharingSwimming)))
                {
                    mask |= 1 << (int)friend;
                }
            }

            return mask;
        }

        /// <summary>
        /// The fallen-stone site is resolved before the save copy is made and before Violet's
        /// journey activity starts. If that activity cannot start, nothing changes. Keeping gathers
        /// the stone with the current company mask. Declining records that the stone was
        /// considered.
        /// </summary>
        public bool TryChooseFallenStone(bool keep)
        {
            int site = NearbyFallenStone;
            if (Time.timeScale <= 0f || site < 0
                || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next)
                || !keepsakeViolet.TryBeginJourneyActivity(this, keepsakeViolet.transform))
            {
                return false;
            }

            // The finally block ends Violet's journey activity on every path after it began,
            // including when the gather or consider call is rejected or the save fails.
            try
            {
                int date = clock.CalendarDate.TotalDays;
                if (keep ? !next.GatherFallenStone(date, site, ActualKeepsakeCompany())
                         : !next.ConsiderFallenStone(date, site))
                {
                    return false;
                }

                state = next;
                keepsakeViolet.GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse(keep
                        ? "A fallen stone, away from the lava.\nWe could make a memory to take home."
                        : "Let's leave this one here.\nWe have time to choose another.", 5f);
                return SaveChanges();
            }
            finally
            {
                keepsakeViolet.EndJourneyActivity(this, true);
            }
        }

        /// <summary>
        /// Making a keepsake requires Violet to be near her home with the player grounded there,
        /// able to share company with the player, and the state to allow this friend and design on
        /// the current day.
        /// </summary>
        public bool CanMakeVolcanoKeepsake(HavenFriend friend, HavenGiftDesign form)
        {
            EnsureKeepsakeResources();
            return KeepsakeAvailable
                && !IsCraftingGift
                && keepsakeViolet
                && KeepsakeAtHaven(HavenFriend.Violet)
                && CanShareCompany(keepsakeViolet.Identity, mountainPlayer)
                && state.CanCraftVolcanoKeepsake(friend, form, clock.CalendarDate.TotalDays);
        }

        /// <summary>
        /// Crafting starts only if every CanMakeVolcanoKeepsake condition holds. It is tagged with
        /// the SharedAdventure reason.
        /// </summary>
        public bool TryMakeVolcanoKeepsake(HavenFriend friend, HavenGiftDesign form)
        {
            return CanMakeVolcanoKeepsake(friend, form)
                && BeginGiftCrafting(friend, form, HavenGiftReason.SharedAdventure, true);
        }

        /// <summary>
        /// Giving requires a carried keepsake, its recipient at their home area, and a conversation
        /// about belonging being possible with that recipient.
        /// </summary>
        public bool CanGiveVolcanoKeepsake => OwnsCurrentSave && state.VolcanoKeepsake.IsCarrying
            && KeepsakeAtHaven(state.VolcanoKeepsake.Recipient)
            && CanTalkAboutBelonging(state.VolcanoKeepsake.Recipient);

        /// <summary>
        /// Checks the player's distance to the friend's roam centre on the horizontal plane, so
        /// height differences are ignored. The limit is the roam radius plus GreetingDistance: with
        /// a radius of 5 and a GreetingDistance of 2, the player must be within 7 units flat. The
        /// resident and the player must both be on supported ground.
        /// </summary>
        private bool KeepsakeAtHaven(HavenFriend friend)
        {
            EnsureKeepsakeResources();
            DragonetteIdentity resident = FindCommunityFriend(friend);
            DragonetteHomeAssignment home = resident
                ? resident.GetComponent<DragonetteHomeAssignment>() : null;
            return home && home.Domicile && MountainPlayerGrounded
                && MountainSupported(resident.transform)
                && Vector3.ProjectOnPlane(
                    mountainPlayer.position - home.Domicile.ResidentRoamCenter.position,
                    Vector3.up).magnitude
                <= home.Domicile.ResidentRoamRadius + GreetingDistance;
        }

        /// <summary>
        /// The choice menu opens for any of four cases: a nearby stone, a keepsake ready to give, a
        /// kept gift nearby, or Violet ready to craft at home. Midnight is the "no gift nearby"
        /// sentinel.
        /// </summary>
        public bool CanOpenVolcanoKeepsakeChoices
        {
            get
            {
                EnsureKeepsakeResources();
                return NearbyFallenStone >= 0 || CanGiveVolcanoKeepsake
                    || NearbyKeptVolcanoGift != HavenFriend.Midnight
                    || (KeepsakeAvailable && !IsCraftingGift && keepsakeViolet
                        && KeepsakeAtHaven(HavenFriend.Violet)
                        && CanShareCompany(keepsakeViolet.Identity, mountainPlayer));
            }
        }

        /// <summary>
        /// Midnight means none found. Unlike KeepsakeAtHaven, this uses full 3D distance to the
        /// anchor rather than flat distance.
        /// </summary>
        public HavenFriend NearbyKeptVolcanoGift
        {
            get
            {
                EnsureKeepsakeResources();
                if (!OwnsCurrentSave || !mountainPlayer)
                {
                    return HavenFriend.Midnight;
                }

                // This relies on the enum order from Gale to Fern, inclusive. The first friend in
                // that order within GreetingDistance of their anchor wins.
                for (HavenFriend friend = HavenFriend.Gale; friend <= HavenFriend.Fern; friend++)
                {
                    Transform anchor = KeptGiftAnchor(friend);
                    if (anchor && state.TryGetKeptVolcanoGift(friend, out _, out _)
                        && Vector3.Distance(anchor.position, mountainPlayer.position) <= GreetingDistance)
                    {
                        return friend;
                    }
                }

                return HavenFriend.Midnight;
            }
        }

        /// <summary>
        /// Returns an empty string when no kept gift is nearby or the state has no record for the
        /// recipient. Otherwise every enum value whose bit is set in the saved company mask is
        /// listed by name. For example, a mask of 25 lists the values 0, 3 and 4, including the
        /// bits the mask started with.
        /// </summary>
        public string KeptVolcanoGiftRecall
        {
            get
            {
                HavenFriend recipient = NearbyKeptVolcanoGift;
                if (recipient == HavenFriend.Midnight
                    || !state.TryGetKeptVolcanoGift(recipient, out _, out int company))
                {
                    return string.Empty;
                }

                IEnumerable<HavenFriend> members = System.Enum.GetValues(typeof(HavenFriend))
                    .Cast<HavenFriend>()
                    .Where(friend => (company & (1 << (int)friend)) != 0);
                return recipient + " keeps this gift from our mountain expedition. Made with Violet, it remembers the cool outer path and our company: " + string.Join(", ", members) + ".";
            }
        }

        /// <summary>
        /// Runs as part of the controller's upkeep. Losing ownership of the save tears down every
        /// keepsake object. The two stone props are created once under mountainRoot when it exists,
        /// and each is then shown only while the state still lets it be considered today. Mission
        /// completion is reported only when the game is not paused and the mission is satisfied,
        /// accepted and not already complete.
        /// </summary>
        private void UpdateVolcanoKeepsake()
        {
            if (!OwnsCurrentSave)
            {
                ClearVolcanoKeepsake();
                return;
            }

            EnsureKeepsakeResources();
            if (keepsakeSites == null || !keepsakeSites.IsValid)
            {
                return;
            }

            if (mountainRoot != null && keepsakeFindRoot == null)
            {
                keepsakeFindRoot = new GameObject("Violet · safely fallen mountain stones");
                keepsakeFindRoot.transform.SetParent(mountainRoot.transform, false);
                for (int index = 0; index < 2; index++)
                {
                    keepsakeFinds[index] = Instantiate(keepsakeSites.FallenStone,
                        keepsakeSites.Point(index), keepsakeSites.Rotation(index),
                        keepsakeFindRoot.transform);
                    keepsakeFinds[index].name = "Cool outer rest · fallen stone " + index;
                }
            }

            for (int index = 0; index < 2; index++)
            {
                if (keepsakeFinds[index])
                {
                    keepsakeFinds[index].SetActive(state.VolcanoKeepsake.CanConsider(
                        clock.CalendarDate.TotalDays, index));
                }
            }

            if (Time.timeScale > 0f
                && HavenIslandMissions.Satisfied("haven-carry-warmth-home", state)
                && MissionTimelineController.IsAccepted("haven-carry-warmth-home")
                && !MissionTimelineController.IsComplete("haven-carry-warmth-home"))
            {
                MissionTimelineController.NotifyMissionCompleted("haven-carry-warmth-home");
            }
        }

        /// <summary>
        /// Target priority: the recipient while a keepsake is carried, then Violet while stones are
        /// available, otherwise a compass on the route toward site 0. It returns null when no save
        /// is owned or the route data is missing.
        /// </summary>
        public Transform VolcanoKeepsakeTarget
        {
            get
            {
                EnsureKeepsakeResources();
                if (!OwnsCurrentSave)
                {
                    return null;
                }

                if (state.VolcanoKeepsake.IsCarrying)
                {
                    return FindCommunityFriend(state.VolcanoKeepsake.Recipient)?.transform;
                }

                if (state.VolcanoKeepsake.AvailableStones > 0)
                {
                    return keepsakeViolet ? keepsakeViolet.transform : null;
                }

                if (keepsakeSites == null || !keepsakeSites.IsValid || !mountainPlayer || keepsakeRoute == null)
                {
                    return null;
                }

                if (!keepsakeCompass)
                {
                    keepsakeCompass = new GameObject("Violet's cool outer stone guidance").transform;
                    keepsakeCompass.SetParent(transform, false);
                }

                // The compass points at the route point after the one nearest the player, clamped
                // to the last point. For example, with 5 route points and the nearest at index 4,
                // it stays on index 4. Once the player is within 6 units of site 0, it points
                // straight at the site.
                Vector3 target = keepsakeSites.Point(0);
                int nearest = 0;
                float best = float.MaxValue;
                for (int i = 0; i < keepsakeRoute.Length; i++)
                {
                    // Squared distances are enough to compare points and avoid a square root per
                    // point.
                    float distance = (keepsakeRoute[i] - mountainPlayer.position).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = i;
                    }
                }

                keepsakeCompass.position = Vector3.Distance(mountainPlayer.position, target) < 6f
                    ? target : keepsakeRoute[Mathf.Min(nearest + 1, keepsakeRoute.Length - 1)];
                return keepsakeCompass;
            }
        }

        /// <summary>
        /// The text is checked in the same order as CanOpenVolcanoKeepsakeChoices: a nearby stone
        /// first, then giving, then a kept gift, then crafting with Violet.
        /// </summary>
        private bool TryGetVolcanoKeepsakeHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!CanOpenVolcanoKeepsakeChoices)
            {
                return false;
            }

            prompt = new GameplayHudPrompt("Carry the Warmth Home",
                NearbyFallenStone >= 0
                    ? "Violet: This fallen stone is cool. Shall we keep it for a gift?"
                    : CanGiveVolcanoKeepsake
                        ? "A gift to remember our mountain trip. Give it when you are ready."
                        : NearbyKeptVolcanoGift != HavenFriend.Midnight
                            ? "This kept gift remembers our mountain expedition and the friends who came along."
                            : "Violet: Who shall we make a mountain keepsake for?",
                "K", "Choose our keepsake", 98, new Color(1f, 0.88f, 0.72f));
            return true;
        }

        /// <summary>
        /// Destroys the spawned objects and resets the loaded flag so the next
        /// EnsureKeepsakeResources reloads keepsake data. Mountain resources stay loaded because
        /// their own flag is left set.
        /// </summary>
        private void ClearVolcanoKeepsake()
        {
            if (keepsakeFindRoot) Destroy(keepsakeFindRoot);
            if (keepsakeCompass) Destroy(keepsakeCompass.gameObject);
            keepsakeFindRoot = null;
            keepsakeCompass = null;
            for (int index = 0; index < keepsakeFinds.Length; index++)
            {
                keepsakeFinds[index] = null;
            }
            keepsakeSites = null;
            keepsakeViolet = null;
            keepsakeRoute = null;
            keepsakeResourcesLoaded = false;
        }

        public bool IsReadingMountainWarnings => mountainReading;

        /// <summary>
        /// Only Blaze counts as a participant, and only while a warnings reading is running, Blaze
        /// is performing a resident activity and is in the active party.
        /// </summary>
        public bool IsWarmMountainParticipant(DragonetteRecoveryController resident)
        {
            return OwnsCurrentSave && mountainReading && resident
                && resident == mountainBlaze && resident.IsPerformingResidentActivity
                && MountainParty && MountainParty.OwnsCurrentSave
                && MountainParty.State.Contains(HavenFriend.Blaze);
        }

        private HavenJourneyPartyController MountainParty => HavenJourneyPartyController.Active;

        /// <summary>
        /// The warm mountain occasion also needs the "first-family-empty-nests" mission complete,
        /// no reading of an island mark or mountain marker in progress, and an idle journey party
        /// that owns the save.
        /// </summary>
        private bool MountainAvailable => !IsSharingFamilyGift
            && !IsSharingIslandPicnic && OwnsCurrentSave
            && isActiveAndEnabled && MissionTimelineController.IsComplete("first-family-empty-nests")
            && !HavenJourneyPartyController.HasActiveStory() && !IsSharingFernPicnic
            && !IsGaleGatheringActive && !IsGaleThankYouActive && !IsSharingQuietCompany
            && !IsCraftingGift && !IsPlantingGarden && !IsRestoringIsland
            && !IsReadingIslandMark && !IsReadingMountainMarker && MountainParty
            && MountainParty.OwnsCurrentSave && !MountainParty.IsCampActivityActive
            && !MountainParty.IsPractisingSwimming && !MountainParty.IsReturningFromSwimmingPractice;

        /// <summary>
        /// Loads once per controller lifetime. The player is found by the "Player" tag. If the site
        /// asset is missing or invalid, a warning is logged but the flag stays set, so the load is
        /// not retried and mountain checks keep failing.
        /// </summary>
        private void EnsureMountainResources()
        {
            if (mountainResourcesLoaded)
            {
                return;
            }

            mountainResourcesLoaded = true;
            mountainSites = Resources.Load<HavenWarmMountainSites>("HavenWarmMountainSites");
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            mountainPlayer = player ? player.transform : null;
            DragonetteIdentity blaze = FindCommunityFriend(HavenFriend.Blaze);
            mountainBlaze = blaze ? blaze.GetComponent<DragonetteRecoveryController>() : null;
            if (mountainSites == null || !mountainSites.IsValid)
            {
                Debug.LogWarning("Mountain route sites are unavailable; no shared route can be awarded.",
                    this);
            }
        }

        /// <summary>
        /// True only after the warm mountain has been asked about, while the Emberreach scene is
        /// loaded and the actor lies within the given radius of the route corridor.
        /// </summary>
        public bool IsNearWarmMountainRoute(Transform actor, float radius)
        {
            EnsureMountainResources();
            return OwnsCurrentSave && state.WarmMountain.Asked && actor && mountainSites != null
                && mountainSites.IsValid
                && SceneManager.GetSceneByName("Emberreach").isLoaded
                && mountainSites.ContainsRouteCorridor(actor.position, radius);
        }

        /// <summary>
        /// Blaze's ground probe stands in for anyone's footing, so this is false whenever Blaze is
        /// missing. The ground must be within 0.4 units of the actor's height and a water surface
        /// must be found there. The ground must also sit more than 0.2 units above that surface.
        /// For example, ground at 3.0 over water at 2.9 fails because 3.0 is not above 3.1.
        /// </summary>
        private bool MountainSupported(Transform actor)
        {
            return actor
                && mountainBlaze
                && mountainBlaze.TryGetActivityGround(actor.position, out Vector3 ground, 0.35f)
                && Mathf.Abs(ground.y - actor.position.y) < 0.4f
                && LocalWaterSurface.TryGetSurfaceAt(ground, out float surface)
                && ground.y > surface + 0.2f;
        }

        /// <summary>
        /// The player counts as grounded only when on the ground, neither flying nor swimming, and
        /// on supported ground as tested above.
        /// </summary>
        private bool MountainPlayerGrounded
        {
            get
            {
                WowDragonController controller;
                return mountainPlayer
                    && mountainPlayer.TryGetComponent(out controller)
                    && controller.IsOnGround && !controller.IsFlying
                    && !controller.IsSwimming && MountainSupported(mountainPlayer);
            }
        }

        /// <summary>
        /// Every companion must pass, and one failure returns false. When reading, Blaze must be
        /// performing a resident activity while each other companion must be following the player.
        /// Without reading, all of them, Blaze included, must be following.
        /// </summary>
        private bool MountainCompanyPresent(bool reading)
        {
            if (!MountainAvailable || !MountainPlayerGrounded
                || !MountainParty.State.Contains(HavenFriend.Blaze))
            {
                return false;
            }
            foreach (HavenFriend friend in MountainParty.State.Companions)
            {
                DragonetteIdentity identity = FindCommunityFriend(friend);
                DragonetteRecoveryController resident = identity
                    ? identity.GetComponent<DragonetteRecoveryController>() : null;
                FollowMyLeader follower = resident
                    ? resident.GetComponent<FollowMyLeader>() : null;
                if (!resident || !resident.HasSavedResidence || resident.HasActiveAssignment
                    || resident.IsTreeTraversalActive
                    || !MountainSupported(resident.transform)
                    || !MountainParty.IsWithinJourneyCompany(friend, 7f)
                    || (follower && (follower.IsSharingFlight || follower.IsSharingSwimming))
                    || (reading && friend == HavenFriend.Blaze
                        ? !resident.IsPerformingResidentActivity
                        : !resident.IsFollowingPlayer))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The distance is measured in 3D with a default radius of 4. It is false when no player
        /// transform was found.
        /// </summary>
        private bool NearMountainPoint(Vector3 point, float radius = 4f)
        {
            return mountainPlayer && Vector3.Distance(mountainPlayer.position, point) <= radius;
        }

        /// <summary>
        /// Asking is possible once, before the Asked flag is set, near the journey planning anchor
        /// within journeyPlanningRadius, while Blaze can share company with the player and is free
        /// of assignments, tree traversal and resident activities.
        /// </summary>
        public bool CanAskWarmMountain
        {
            get
            {
                EnsureMountainResources();
                return MountainAvailable && mountainSites != null && mountainSites.IsValid
                    && !state.WarmMountain.Asked && JourneyPlanningAnchor
                    && NearMountainPoint(JourneyPlanningAnchor.position, journeyPlanningRadius)
                    && mountainBlaze
                    && CanShareCompany(mountainBlaze.Identity, mountainPlayer)
                    && !mountainBlaze.HasActiveAssignment
                    && !mountainBlaze.IsTreeTraversalActive
                    && !mountainBlaze.IsPerformingResidentActivity;
            }
        }

        /// <summary>
        /// The ask is recorded on a copy before Blaze is engaged. Blaze's activity type depends on
        /// whether he is following the player: journey activity if so, resident activity if not. If
        /// the activity cannot begin, false is returned and the live state is left unchanged.
        /// </summary>
        public bool TryAskWarmMountain()
        {
            if (Time.timeScale <= 0f || !CanAskWarmMountain
                || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next)
                || !next.WarmMountain.Ask(clock.CalendarDate.TotalDays))
            {
                return false;
            }

            // Captured before the activity begins so the finally block ends the same kind of
            // activity that was started.
            bool followerActivity = mountainBlaze.IsFollowingPlayer;
            if (!(followerActivity
                ? mountainBlaze.TryBeginJourneyActivity(this, mountainBlaze.transform)
                : mountainBlaze.TryBeginResidentActivity(this, mountainBlaze.transform)))
            {
                return false;
            }

            try
            {
                state = next;
                mountainBlaze.GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("I'll show you the cool outer path.\nWe can leave the hot ground alone.", 6f);
                return SaveChanges();
            }
            finally
            {
                if (followerActivity) mountainBlaze.EndJourneyActivity(this, true);
                else mountainBlaze.EndResidentActivity(this);
            }
        }
    }
}
