/*
 * Runs two shared activities for the haven controller: building island improvements with Violet
 * and Rosie at Birchrest, and reading Glimmer's marker on the mountain, along with the checks for
 * planning a gift journey. Both activities follow the same pattern. A Can check gates a Try call,
 * which reserves the dragonettes and records the day, the company mask and the start time. A
 * per-frame Update method then re-checks every condition, cancels on any change, and after a fixed
 * delay applies the result to a state read back from its JSON before saving. The Cancel methods
 * release the reserved dragonettes and clear the in-progress fields, so each finished or refused
 * activity ends in them.
 */
using System;
using System.Linq;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Per-frame driver for the island work. Resources and helper lookups are loaded once. The
        /// shared root and the already-earned artwork are rebuilt from saved state when missing. An
        /// in-progress build is checked and advanced, and the mission is reported once the saved
        /// state satisfies it.
        /// </summary>
        private void UpdateIslandRestoration()
        {
            // Without the island stories or a matched meeting, everything built is torn down,
            // including any build in progress, so the scene only shows art that state backs.
            if (!IslandStoriesAvailable || !state.IslandMeeting.Matched)
            {
                ClearIslandRestoration();
                return;
            }
            if (!restorationResourcesLoaded)
            {
                // The flag is set before loading, so a missing asset is looked up and warned about
                // once rather than every frame. The helpers are cached as index 0 for Violet and
                // index 1 for Rosie, the order the rest of the code relies on.
                restorationResourcesLoaded = true;
                restorationSites = Resources.Load<HavenIslandRestorationSites>("HavenIslandRestorationSites");
                restorationHelpers[0] = meetingFriends[(int)HavenFriend.Violet] == null ? null : meetingFriends[(int)HavenFriend.Violet].GetComponent<DragonetteRecoveryController>();
                restorationHelpers[1] = meetingFriends[(int)HavenFriend.Rosie] == null ? null : meetingFriends[(int)HavenFriend.Rosie].GetComponent<DragonetteRecoveryController>();
                if (!restorationSites || !restorationSites.IsValid)
                {
                    Debug.LogWarning("Birchrest restoration sites/art are unavailable; no project can be awarded.", this);
                }
            }
            // Invalid sites or a missing meeting root leave the island untouched this frame. The
            // check repeats on every call, so the root appears once a meeting root exists.
            if (!restorationSites || !restorationSites.IsValid || !meetingRoot)
            {
                return;
            }
            if (!restorationRoot)
            {
                // The root is moved into this controller's scene, parented beside the meeting
                // root, and then placed at the sites' centre in world space.
                restorationRoot = new GameObject("Birchrest · a place to return to");
                SceneManager.MoveGameObjectToScene(restorationRoot, gameObject.scene);
                restorationRoot.transform.SetParent(meetingRoot.transform.parent, false);
                restorationRoot.transform.position = restorationSites.Centre;
            }
            // Each of the three improvements the saved state already holds gets its artwork
            // spawned once. The array entry marks it as spawned, and a destroyed object compares
            // false, so it is spawned again.
            for (int index = 0; index < 3; index++)
            {
                if (state.IslandRestoration.Has((HavenIslandImprovement)index) && !restorationArt[index])
                {
                    restorationArt[index] = Instantiate(restorationSites.Artwork((HavenIslandImprovement)index), restorationSites.PropPoint((HavenIslandImprovement)index), Quaternion.identity, restorationRoot.transform);
                }
            }
            if (restoringIsland)
            {
                // Any change since the start cancels the build: the area becoming busy, walking
                // away, a new calendar day, a different company mask, either helper leaving or
                // failing to hold at the chosen prop point, or the guest failing to hold. The
                // helpers are only dereferenced after RestorationHelperPresent has passed for
                // them.
                if (!RestorationFree || !NearRestoration || clock.CalendarDate.TotalDays != restorationDay || RestorationCompanyMask() != restorationCompany || !RestorationHelperPresent(0, true) || !RestorationHelperPresent(1, true) || !restorationHelpers[0].HoldWithinResidentActivity(this, restorationSites.PropPoint(restorationChoice)) || !restorationHelpers[1].HoldWithinResidentActivity(this, restorationSites.PropPoint(restorationChoice)) || (restorationGuest && !restorationGuest.HoldWithinResidentActivity(this, restorationSites.PropPoint(restorationChoice))))
                {
                    CancelIslandRestoration();
                    return;
                }
                // While paused nothing advances, and because Time.time is scaled time, the elapsed
                // count also stands still.
                if (Time.timeScale <= 0f)
                {
                    return;
                }
                // Work renderers appear one at a time: renderer i shows once 2 + 1.2·i seconds
                // have passed. Renderer 0 appears at 2s and renderer 3 at 5.6s, while index 5 and
                // above are first shown in the finishing frame at 8s. Renderers tied to lights
                // stay hidden until completion.
                float elapsed = Time.time - restorationStarted;
                for (int index = 0; index < restorationPreviewRenderers.Length; index++)
                {
                    restorationPreviewRenderers[index].enabled = restorationWorkRenderers[index] && elapsed >= 2f + index * 1.2f;
                }
                if (elapsed >= 8f)
                {
                    // The previous state is kept so it can be put back if saving fails. Completion
                    // is applied to the value read back from state's JSON, so state is only
                    // reassigned after Complete accepts the improvement for the recorded day and
                    // company.
                    HavenOccasionsState before = state;
                    if (HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState updated) && updated.IslandRestoration.Complete(restorationChoice, restorationDay, restorationCompany, updated.IslandMeeting))
                    {
                        updated.Remember(HavenMemoryKind.RestoredGatheringPlace, restorationDay, restorationCompany);
                        state = updated;
                        // Only after a successful save does the preview become permanent art.
                        // Every renderer, collider, light, light pool and wildlife presentation
                        // that was disabled at the start is switched on, and the object takes the
                        // artwork's name and fills its improvement's slot.
                        if (SaveChanges())
                        {
                            foreach (Renderer renderer in restorationPreviewRenderers)
                            {
                                renderer.enabled = true;
                            }
                            foreach (Collider collider in restorationPreview.GetComponentsInChildren<Collider>()) { collider.enabled = true; }
                            foreach (Light light in restorationPreview.GetComponentsInChildren<Light>()) { light.enabled = true; }
                            foreach (Atmosphere.StablePracticalLightPool pool in restorationPreview.GetComponentsInChildren<Atmosphere.StablePracticalLightPool>()) { pool.enabled = true; }
                            HavenIslandWildlifePresentation presentation = restorationPreview.GetComponent<HavenIslandWildlifePresentation>();
                            if (presentation) { presentation.enabled = true; }
                            restorationPreview.name = restorationSites.Artwork(restorationChoice).name;
                            restorationArt[(int)restorationChoice] = restorationPreview;
                            // Clearing this reference keeps the CancelIslandRestoration call below
                            // from destroying the finished art.
                            restorationPreview = null;
                            restorationHelpers[0].GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Violet: We made something we can come back to.", 4f);
                            restorationHelpers[1].GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Rosie: And left the grove room to be itself.", 4f);
                        }
                        else
                        {
                            // A failed save restores the earlier state, and the cancel that
                            // follows destroys the preview, so nothing unsaved stays visible.
                            state = before;
                        }
                    }
                    // This is reached whether or not completion succeeded. It releases the helpers
                    // and the guest and clears the in-progress fields.
                    CancelIslandRestoration();
                }
            }
            // Checked every frame rather than only at completion, so a mission accepted after the
            // work was already done is still reported.
            if (HavenIslandMissions.Satisfied("haven-place-to-return-to", state) &&
                MissionTimelineController.IsAccepted("haven-place-to-return-to") &&
                !MissionTimelineController.IsComplete("haven-place-to-return-to"))
            {
                MissionTimelineController.NotifyMissionCompleted("haven-place-to-return-to");
            }
        }

        /// <summary>
        /// Gate for starting a build. The improvement must be a defined value that is not yet
        /// built, and the area must be free and nearby with valid sites. Both helpers must be
        /// present but not yet reserved, and the guest rule must be met. The last remembered
        /// restoration must not be dated after today.
        /// </summary>
        public bool CanRestoreIsland(HavenIslandImprovement improvement)
        {
            return Enum.IsDefined(typeof(HavenIslandImprovement), improvement) &&
                RestorationFree && !restoringIsland && restorationSites && restorationSites.IsValid &&
                !state.IslandRestoration.Has(improvement) && NearRestoration &&
                RestorationHelperPresent(0, false) && RestorationHelperPresent(1, false) && RestorationGuestEligible() &&
                state.LastMemoryDay(HavenMemoryKind.RestoredGatheringPlace) <= clock.CalendarDate.TotalDays;
        }

        public bool TryBeginIslandRestoration(HavenIslandImprovement improvement)
        {
            // Completion is tried on a freshly read state that is then discarded, so a build
            // cannot start if it could not be completed with today's day and company. Paused time
            // also refuses the start.
            if (Time.timeScale <= 0f || !CanRestoreIsland(improvement) || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState before) || !before.IslandRestoration.Complete(improvement, clock.CalendarDate.TotalDays, RestorationCompanyMask(), before.IslandMeeting))
            {
                return false;
            }
            // Each helper's journey activity is reserved in order. A later failure ends the ones
            // already reserved, so no helper is left held by a refused start.
            if (!restorationHelpers[0].TryBeginJourneyActivity(this, restorationHelpers[0].transform))
            {
                return false;
            }
            if (!restorationHelpers[1].TryBeginJourneyActivity(this, restorationHelpers[1].transform))
            {
                restorationHelpers[0].EndJourneyActivity(this, true);
                return false;
            }
            int company = RestorationCompanyMask();
            // Any other companion whose bit is set in the company mask is reserved as the guest.
            // Bit positions are the HavenFriend values, so a friend with value 2 is tested against
            // 4.
            foreach (HavenFriend friend in HavenJourneyPartyController.Active.State.Companions)
            {
                if (friend != HavenFriend.Violet && friend != HavenFriend.Rosie && (company & (1 << (int)friend)) != 0)
                {
                    DragonetteRecoveryController guest = meetingFriends[(int)friend].GetComponent<DragonetteRecoveryController>();
                    if (!guest.TryBeginJourneyActivity(this, guest.transform))
                    {
                        restorationHelpers[0].EndJourneyActivity(this, true);
                        restorationHelpers[1].EndJourneyActivity(this, true);
                        return false;
                    }
                    restorationGuest = guest;
                    restorationGuestFriend = friend;
                }
            }
            // UpdateIslandRestoration compares the day, company mask and start time recorded here
            // against the live values each frame.
            restorationChoice = improvement;
            restorationDay = clock.CalendarDate.TotalDays;
            restorationCompany = RestorationCompanyMask();
            restorationStarted = Time.time;
            restoringIsland = true;
            // The preview is the real artwork spawned at its prop point, but kept hidden and
            // inert, and it is revealed piece by piece while the work runs.
            restorationPreview = Instantiate(restorationSites.Artwork(improvement), restorationSites.PropPoint(improvement), Quaternion.identity, restorationRoot.transform);
            restorationPreview.name = "Work in progress · " + improvement;
            restorationPreviewRenderers = restorationPreview.GetComponentsInChildren<Renderer>();
            restorationWorkRenderers = new bool[restorationPreviewRenderers.Length];
            for (int index = 0; index < restorationPreviewRenderers.Length; index++)
            {
                Renderer renderer = restorationPreviewRenderers[index];
                renderer.enabled = false;
                // A renderer counts as work only if it is not under a Light and carries no light
                // pool, so glows stay dark until the build completes.
                restorationWorkRenderers[index] = !renderer.GetComponentInParent<Light>() && !renderer.GetComponent<Atmosphere.StablePracticalLightPool>();
            }
            foreach (Collider collider in restorationPreview.GetComponentsInChildren<Collider>()) { collider.enabled = false; }
            foreach (Light light in restorationPreview.GetComponentsInChildren<Light>()) { light.enabled = false; }
            foreach (Atmosphere.StablePracticalLightPool pool in restorationPreview.GetComponentsInChildren<Atmosphere.StablePracticalLightPool>()) { pool.enabled = false; }
            HavenIslandWildlifePresentation presentation = restorationPreview.GetComponent<HavenIslandWildlifePresentation>();
            if (presentation) { presentation.enabled = false; }
            return true;
        }

        /// <summary>
        /// Releases every reserved dragonette and destroys any unfinished preview. The flag passed
        /// to EndJourneyActivity is true only when this controller and the active party both own
        /// the current save and that friend is still in the party.
        /// </summary>
        public void CancelIslandRestoration()
        {
            if (restoringIsland)
            {
                HavenJourneyPartyController active = HavenJourneyPartyController.Active;
                if (restorationGuest)
                {
                    restorationGuest.EndJourneyActivity(this, OwnsCurrentSave && active && active.OwnsCurrentSave && active.State.Contains(restorationGuestFriend));
                }
                for (int index = 0; index < 2; index++)
                {
                    if (restorationHelpers[index])
                    {
                        restorationHelpers[index].EndJourneyActivity(this, OwnsCurrentSave && active && active.OwnsCurrentSave && active.State.Contains(index == 0 ? HavenFriend.Violet : HavenFriend.Rosie));
                    }
                }
            }
            if (restorationPreview)
            {
                // Deactivating first hides the preview at once, since Destroy only takes effect
                // later in the frame.
                restorationPreview.SetActive(false);
                Destroy(restorationPreview);
                restorationPreview = null;
            }
            // These resets run even when no build was active, so repeated calls leave the same
            // cleared fields.
            restorationPreviewRenderers = null;
            restorationWorkRenderers = null;
            restorationGuest = null;
            restoringIsland = false;
        }

        /// <summary>
        /// Full teardown. After cancelling, the root is destroyed along with every spawned artwork
        /// child. The art slots are then cleared, so UpdateIslandRestoration respawns them from
        /// saved state if the island becomes available again.
        /// </summary>
        private void ClearIslandRestoration()
        {
            CancelIslandRestoration();
            if (restorationRoot)
            {
                restorationRoot.SetActive(false);
                Destroy(restorationRoot);
            }
            restorationRoot = null;
            for (int index = 0; index < 3; index++)
            {
                restorationArt[index] = null;
            }
        }

        public bool HasIslandRestorationContext
        {
            // True while building or while standing near the site, but only for a matched meeting
            // on a save this controller owns.
            get { return isActiveAndEnabled && OwnsCurrentSave && state.IslandMeeting.Matched && (IsRestoringIsland || NearRestoration); }
        }

        public string IslandRestorationText
        {
            get
            {
                if (IsRestoringIsland)
                {
                    return "Violet fits the timber and Rosie makes room for the grove. Stay nearby while we put your chosen improvement together. We can stop and return another time.";
                }
                if (OwnsCurrentSave)
                {
                    // The wording follows CompletedCount: nothing built yet, all three built, or
                    // anything in between.
                    return state.IslandRestoration.CompletedCount == 0
                        ? "Violet: What shall this place welcome first? Rosie: A picnic, a quiet rest, or watching the small lives around us. Bring us both here and choose what feels right."
                        : state.IslandRestoration.CompletedCount >= 3
                            ? "A place for meals, quiet rest and noticing the grove. What we made together will be here when we return."
                            : "Our first improvement remains here. We can enjoy returning, or bring Violet and Rosie to add another purpose when we feel like it. Nothing needs to be made twice.";
                }
                return string.Empty;
            }
        }
        private bool TryGetIslandRestorationHudPrompt(out GameplayHudPrompt prompt)
        {
            // The prompt is assigned a default before the early return because out parameters must
            // be set. It shares its context check with the HUD text.
            prompt = default;
            if (!HasIslandRestorationContext)
            {
                return false;
            }
            prompt = new GameplayHudPrompt(
                "A place to return to",
                IslandRestorationText,
                "K",
                IsRestoringIsland ? "Working together" : "Choose together",
                94,
                new Color(0.80f, 0.94f, 0.80f));
            return true;
        }

        /// <summary>
        /// Fern's domicile roam centre is where gift journeys are planned. It is null when Fern,
        /// the home assignment or the domicile is missing, which makes CanChooseGiftJourney refuse.
        /// </summary>
        public Transform JourneyPlanningAnchor
        {
            get
            {
                DragonetteIdentity fern = FindCommunityFriend(HavenFriend.Fern);
                DragonetteHomeAssignment assignment = fern ? fern.GetComponent<DragonetteHomeAssignment>() : null;
                return assignment && assignment.Domicile ? assignment.Domicile.ResidentRoamCenter : null;
            }
        }

        /// <summary>
        /// Lets a friend talk about the gift journey, recording their interest and, for Fern, also
        /// hearing the keeper offer.
        /// </summary>
        public bool TryDiscussGiftJourney(HavenFriend friend)
        {
            if (!HavenBirthdayMissions.Unlocked("haven-whos-coming") || !CanTalkAboutBelonging(friend))
            {
                return false;
            }
            DragonetteIdentity resident = FindCommunityFriend(friend);
            DragonetteRecoveryController controller = resident.GetComponent<DragonetteRecoveryController>();
            // A following resident is reserved with a journey activity and any other resident with
            // a resident activity. The finally block ends whichever kind was started, on every
            // return path.
            bool wasFollowing = controller.State == DragonetteRecoveryState.ResidentFollowing;
            if (wasFollowing ? !controller.TryBeginJourneyActivity(this, resident.transform) : !controller.TryBeginResidentActivity(this, resident.transform))
            {
                return false;
            }
            try
            {
                if (!HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState updated))
                {
                    return false;
                }
                // Using |= means HearKeeperOffer runs even when the interest was already recorded.
                // If neither call changed anything, nothing is saved and the method returns false.
                bool changed = updated.Workshop.RecordJourneyInterest(friend);
                if (friend == HavenFriend.Fern)
                {
                    changed |= updated.Workshop.HearKeeperOffer();
                }
                if (!changed)
                {
                    return false;
                }
                state = updated;
                resident.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(friend == HavenFriend.Fern
                    ? "I can keep Haven company. Choose who would enjoy the outing."
                    : "Let's choose somewhere we would enjoy together.", 4f);
                // The response line is shown before saving, and the method returns the save
                // result.
                return SaveChanges();
            }
            finally
            {
                if (wasFollowing)
                {
                    controller.EndJourneyActivity(this, true);
                }
                else
                {
                    controller.EndResidentActivity(this);
                }
            }
        }

        public bool CanChooseGiftJourney(HavenGiftJourneyDestination destination)
        {
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            Transform anchor = JourneyPlanningAnchor;
            // Refused while another occasion or story runs, when the party is empty or camping,
            // when the player is beyond journeyPlanningRadius from Fern's anchor, or before the
            // keeper offer has been heard.
            if (!OwnsCurrentSave || !HavenBirthdayMissions.Unlocked("haven-whos-coming") || IsCraftingGift ||
                IsSharingQuietCompany || IsPlantingGarden || HavenJourneyPartyController.HasActiveStory() ||
                !party || !party.OwnsCurrentSave || party.IsCampActivityActive || !player || !anchor ||
                Vector3.Distance(player.transform.position, anchor.position) > journeyPlanningRadius ||
                party.State.Companions.Count == 0 || !state.Workshop.KeeperOfferHeard)
            {
                return false;
            }
            // The shoreline outing needs Tide in the party, and the other accepted destination
            // needs Rosie. Each must also have shown interest first.
            HavenFriend passenger = destination == HavenGiftJourneyDestination.HavenShoreline ? HavenFriend.Tide : HavenFriend.Rosie;
            // The player must be on foot, neither flying nor swimming.
            WowDragonController playerDragon = player.GetComponent<WowDragonController>();
            if (playerDragon && (playerDragon.IsFlying || playerDragon.IsSwimming))
            {
                return false;
            }
            // Only the two known destinations pass, and the destination's passenger must be both
            // in the party and recorded as interested.
            if ((destination != HavenGiftJourneyDestination.HavenShoreline && destination != HavenGiftJourneyDestination.PinewatchFlowers) ||
                !party.State.Contains(passenger) || !state.Workshop.HasJourneyInterest(passenger))
            {
                return false;
            }
            // Every companion, not just the passenger, must be following the player on the ground
            // with no assignment, tree traversal or resident activity. A single unready companion
            // blocks the choice.
            foreach (HavenFriend friend in party.State.Companions)
            {
                DragonetteIdentity resident = FindCommunityFriend(friend);
                DragonetteRecoveryController controller = resident ? resident.GetComponent<DragonetteRecoveryController>() : null;
                FollowMyLeader follow = resident ? resident.GetComponent<FollowMyLeader>() : null;
                if (!CanShareCompany(resident, player.transform) ||
                    !controller || controller.State != DragonetteRecoveryState.ResidentFollowing ||
                    controller.IsTreeTraversalActive ||
                    controller.HasActiveAssignment ||
                    controller.IsPerformingResidentActivity ||
                    (follow && (follow.IsSharingFlight || follow.IsSharingSwimming)))
                {
                    return false;
                }
            }
            return true;
        }

        public bool TryChooseGiftJourney(HavenGiftJourneyDestination destination)
        {
            // The party's participant mask and today's day are recorded with the choice. State
            // changes only if ChooseGiftJourney accepts them, and the save result is returned.
            if (!CanChooseGiftJourney(destination) || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState updated) ||
                !updated.Workshop.ChooseGiftJourney(destination, HavenJourneyPartyController.Active.State.ParticipantMask, clock.CalendarDate.TotalDays))
            {
                return false;
            }
            state = updated;
            return SaveChanges();
        }

        public bool IsReadingMountainMarker { get { return markerReading; } }

        /// <summary>
        /// Only Glimmer's controller counts as a participant, and only while a reading runs.
        /// </summary>
        public bool IsMountainMarkerParticipant(DragonetteRecoveryController resident)
        {
            return OwnsCurrentSave && markerReading && resident == markerGlimmer;
        }

        /// <summary>
        /// Loads the marker data once. The flag is set even when the mountain sites are invalid; in
        /// that case the routes stay null and MountainMarkerTarget returns null.
        /// </summary>
        private void EnsureMarkerResources()
        {
            EnsureMountainResources();
            if (markerResourcesLoaded)
            {
                return;
            }
            markerResourcesLoaded = true;
            if (mountainSites && mountainSites.IsValid)
            {
                // Each guidance route joins two mountain routes and drops the second route's first
                // point with Skip(1). For example, a 3-point None route plus a 4-point
                // ShadedMeadow route gives 6 points. The viewpoint route walks ShadedMeadow
                // backwards and then continues along RockTerrace.
                markerFirstRoute = mountainSites.Route(HavenMountainRest.None).Concat(mountainSites.Route(HavenMountainRest.ShadedMeadow).Skip(1)).ToArray();
                markerViewpointRoute = mountainSites.Route(HavenMountainRest.ShadedMeadow).Reverse().Concat(mountainSites.Route(HavenMountainRest.RockTerrace).Skip(1)).ToArray();
            }
            markerSites = Resources.Load<HavenMountainMarkerSites>("HavenMountainMarkerSites");
            DragonetteIdentity glimmer = FindCommunityFriend(HavenFriend.Glimmer);
            markerGlimmer = glimmer ? glimmer.GetComponent<DragonetteRecoveryController>() : null;
        }

        /// <summary>
        /// The warm-mountain approach must already be learned, and every other haven occasion, any
        /// mountain reading and any party activity must be idle.
        /// </summary>
        private bool MarkerAvailable { get { return !IsSharingFamilyGift && !IsSharingIslandPicnic && OwnsCurrentSave && isActiveAndEnabled && state.WarmMountain.LearnedApproach && !mountainReading && !IsReadingIslandMark && !IsSharingFernPicnic && !IsGaleGatheringActive && !IsGaleThankYouActive && !IsSharingQuietCompany && !IsCraftingGift && !IsPlantingGarden && !IsRestoringIsland && !HavenJourneyPartyController.HasActiveStory() && MountainParty && MountainParty.OwnsCurrentSave && !MountainParty.IsCampActivityActive && !MountainParty.IsPractisingSwimming && !MountainParty.IsReturningFromSwimmingPractice; } }

        /// <summary>
        /// The reserved flag selects the phase. When false, before reading, Glimmer must be
        /// following the player; when true, during reading, Glimmer must be in a resident activity
        /// instead. Both phases need Emberreach loaded, a grounded player, and Glimmer in the party
        /// within 7 units and not sharing flight or swimming.
        /// </summary>
        private bool MarkerCompanyPresent(bool reserved)
        {
            if (!MarkerAvailable || !markerSites || !markerSites.IsValid || !markerGlimmer || !mountainPlayer || !MountainPlayerGrounded || !SceneManager.GetSceneByName("Emberreach").isLoaded || !MountainParty.State.Contains(HavenFriend.Glimmer) || !markerGlimmer.HasSavedResidence || markerGlimmer.HasActiveAssignment || markerGlimmer.IsTreeTraversalActive || !MountainSupported(markerGlimmer.transform) || !MountainParty.IsWithinJourneyCompany(HavenFriend.Glimmer, 7f) || (reserved ? !markerGlimmer.IsPerformingResidentActivity : !markerGlimmer.IsFollowingPlayer))
            {
                return false;
            }
            FollowMyLeader glimmerFollow = markerGlimmer.GetComponent<FollowMyLeader>();
            return !glimmerFollow || (!glimmerFollow.IsSharingFlight && !glimmerFollow.IsSharingSwimming);
        }

        /// <summary>
        /// Builds the company mask for the saved record. Bit 0 is always set. Each companion adds 1
        /// &lt;&lt; its HavenFriend value when it stands on supported ground within 7 units and is
        /// following, or, for Glimmer, is reading. A companion with value 3 would turn 1 into 9.
        /// </summary>
        private int ActualMarkerCompany()
        {
            int mask = 1;
            foreach (HavenFriend friend in MountainParty.State.Companions)
            {
                DragonetteIdentity resident = FindCommunityFriend(friend);
                DragonetteRecoveryController controller = resident ? resident.GetComponent<DragonetteRecoveryController>() : null;
                if (controller && MountainSupported(controller.transform) && MountainParty.IsWithinJourneyCompany(friend, 7f) && (controller.IsFollowingPlayer || (friend == HavenFriend.Glimmer && markerReading && controller.IsPerformingResidentActivity)))
                {
                    mask |= 1 << (int)friend;
                }
            }
            return mask;
        }

        /// <summary>
        /// The reading spot depends on progress: the marker point first, then the viewpoint once
        /// the marker is interpreted. The player must be within 4 units of it.
        /// </summary>
        public bool CanReadMountainMarker { get { EnsureMarkerResources(); return OwnsCurrentSave && !markerReading && markerRoot && !state.MountainMarker.Completed && MarkerCompanyPresent(false) && NearMountainPoint(state.MountainMarker.Interpreted ? markerSites.ViewpointPoint : markerSites.MarkerPoint, 4f); } }

        /// <summary>
        /// Reserves Glimmer and records the stage being read, the day and the start time, all three
        /// of which UpdateMountainMarker uses.
        /// </summary>
        public bool TryReadMountainMarker()
        {
            if (Time.timeScale <= 0f || !CanReadMountainMarker || !markerGlimmer.TryBeginJourneyActivity(this, markerGlimmer.transform))
            {
                return false;
            }
            markerReadingViewpoint = state.MountainMarker.Interpreted;
            markerReadingDay = clock.CalendarDate.TotalDays;
            markerReadingStarted = Time.time;
            markerReading = true;
            return true;
        }

        /// <summary>
        /// Per-frame driver: creates the marker props, reports the mission, and advances an active
        /// reading.
        /// </summary>
        private void UpdateMountainMarker()
        {
            if (!OwnsCurrentSave)
            {
                ClearMountainMarker();
                return;
            }
            EnsureMarkerResources();
            if (!markerSites || !markerSites.IsValid || !mountainPlayer)
            {
                return;
            }
            // The marker props live under the mountain root, so they vanish with it and are
            // rebuilt once both exist again.
            if (mountainRoot && !markerRoot)
            {
                markerRoot = new GameObject("Glimmer · the travelling community's mountain marks");
                markerRoot.transform.SetParent(mountainRoot.transform, false);
                Instantiate(markerSites.Marker, markerSites.MarkerPoint, markerSites.MarkerRotation, markerRoot.transform).name = "Shaded outer path · the old welcome marker";
                Instantiate(markerSites.Carvings, markerSites.ViewpointPoint, markerSites.ViewpointRotation, markerRoot.transform).name = "Cool terrace · the travellers' carvings";
            }
            // Checked every frame, so a mission accepted after the viewpoint was already read is
            // still reported.
            if (HavenIslandMissions.Satisfied("haven-stone-with-story", state) && MissionTimelineController.IsAccepted("haven-stone-with-story") && !MissionTimelineController.IsComplete("haven-stone-with-story"))
            {
                MissionTimelineController.NotifyMissionCompleted("haven-stone-with-story");
            }
            if (!markerReading)
            {
                return;
            }
            Vector3 anchor = markerReadingViewpoint ? markerSites.ViewpointPoint : markerSites.MarkerPoint;
            // Losing availability, a day change, leaving the spot, Glimmer leaving the party, or
            // Glimmer failing to hold position each end the reading.
            if (!MarkerAvailable || !markerRoot || clock.CalendarDate.TotalDays != markerReadingDay || !NearMountainPoint(anchor, 4f) || !MountainParty.State.Contains(HavenFriend.Glimmer) || !markerGlimmer.HoldWithinResidentActivity(this, markerGlimmer.transform.position))
            {
                CancelMountainMarkerReading();
                return;
            }
            // A brief lapse in company does not cancel the reading but restarts the clock, so the
            // 4 seconds must pass with the company present throughout.
            if (!MarkerCompanyPresent(true))
            {
                markerReadingStarted = Time.time;
                return;
            }
            if (Time.timeScale <= 0f || Time.time - markerReadingStarted < 4f)
            {
                return;
            }
            if (HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState updated))
            {
                int company = ActualMarkerCompany();
                // The first reading interprets the marker, and the second reads the viewpoint and
                // also records the memory. State is reassigned only when the state method accepts
                // the day and company.
                if (markerReadingViewpoint ? updated.MountainMarker.ReadViewpoint(markerReadingDay, company) : updated.MountainMarker.Interpret(markerReadingDay, company))
                {
                    if (markerReadingViewpoint)
                    {
                        updated.Remember(HavenMemoryKind.VolcanoMeetingMarker, markerReadingDay, company);
                    }
                    state = updated;
                    if (SaveChanges())
                    {
                        markerGlimmer.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(
                            markerReadingViewpoint
                                ? "A welcome for friends across the sea.\nThey hoped to meet here again."
                                : "These curves welcome travelling friends.\nThe next mark points to the cool terrace.", 6f);
                        // When the viewpoint is read, completion is also sent here, in addition to
                        // the per-frame check above.
                        if (markerReadingViewpoint && MissionTimelineController.IsAccepted("haven-stone-with-story"))
                        {
                            MissionTimelineController.NotifyMissionCompleted("haven-stone-with-story");
                        }
                    }
                }
            }
            // Every finished or refused reading ends here, which releases Glimmer.
            CancelMountainMarkerReading();
        }

        /// <summary>
        /// Returns a guidance transform placed one route point past the point nearest the player,
        /// or on the target itself once the player is within 6 units of it.
        /// </summary>
        public Transform MountainMarkerTarget {
            get {
                EnsureMarkerResources();
                if (!OwnsCurrentSave || !markerSites || !markerSites.IsValid || !mountainSites || !mountainSites.IsValid || !mountainPlayer)
                {
                    return null;
                }
                if (!markerCompass)
                {
                    markerCompass = new GameObject("Glimmer's welcome-mark trail guidance").transform;
                    markerCompass.SetParent(transform, false);
                }
                Vector3 target = state.MountainMarker.Interpreted ? markerSites.ViewpointPoint : markerSites.MarkerPoint;
                Vector3[] route = state.MountainMarker.Interpreted ? markerViewpointRoute : markerFirstRoute;
                if (route == null || route.Length == 0)
                {
                    return null;
                }
                // Squared distances are enough to pick the nearest point. With 6 points and the
                // player nearest index 2, the compass goes to index 3; nearest the last index, it
                // stays on the last.
                int playerIndex = 0;
                float nearest = float.MaxValue;
                for (int index = 0; index < route.Length; index++)
                {
                    float distance = (route[index] - mountainPlayer.position).sqrMagnitude;
                    if (distance < nearest)
                    {
                        nearest = distance;
                        playerIndex = index;
                    }
                }
                markerCompass.position = Vector3.Distance(mountainPlayer.position, target) < 6f ? target : route[Mathf.Min(playerIndex + 1, route.Length - 1)];
                return markerCompass;
            }
        }

        public string MountainMarkerText {
            get {
                if (markerReading)
                {
                    return "Read the welcome carvings with Glimmer. Close this page to share a little time.";
                }
                if (OwnsCurrentSave)
                {
                    return state.MountainMarker.Completed
                        ? "Glimmer remembers friends leaving welcomes here for travellers across the sea."
                        : state.MountainMarker.Interpreted
                            ? "Glimmer: The curves point to the cool terrace. Let's see whose welcome is waiting there."
                            : "Glimmer: An old welcome mark, here on the mountain! Shall we read where it leads?";
                }
                return string.Empty;
            }
        }

        private bool TryGetMountainMarkerHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!CanReadMountainMarker && !markerReading)
            {
                return false;
            }
            prompt = new GameplayHudPrompt(
                "A Stone with a Story",
                MountainMarkerText,
                "K",
                "Read the welcome together",
                97,
                new Color(1f, 0.93f, 0.70f));
            return true;
        }

        /// <summary>
        /// Releases Glimmer only if a reading was running. The flag passed is true only when both
        /// controllers own the save and Glimmer is still in the party.
        /// </summary>
        private void CancelMountainMarkerReading()
        {
            if (markerReading && markerGlimmer)
            {
                markerGlimmer.EndJourneyActivity(this, OwnsCurrentSave && MountainParty && MountainParty.OwnsCurrentSave && MountainParty.State.Contains(HavenFriend.Glimmer));
            }
            markerReading = false;
        }
    }
}
