/*
 * Runs the island picnic occasion: it checks whether the current party and their resident
 * dragonettes can take part, then starts a picnic, shares a meal or activity, and finishes it. It
 * also holds the ground and helper checks that island restoration shares with it. Saved changes go
 * through a copy rebuilt from state's JSON, and state is replaced only when the change on that
 * copy succeeds. The Try methods reserve guests and set picnicAction, picnicElapsed and picnicDay,
 * UpdateIslandPicnic advances that action each frame and commits it after eight seconds, and
 * CancelIslandPicnicActivity releases guests, poses and spawned servings.
 */
using System;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {

        /// <summary>
        /// With reserved false, each companion must be following the player, which is the check
        /// used before an action starts. With reserved true, each companion must already be a
        /// reserved picnic guest performing its resident activity, which is the check used while an
        /// action runs. Either way, each companion must stand on supported ground within 9 units of
        /// the restoration centre.
        /// </summary>
        bool PicnicCompanyPresent(bool reserved)
        {
            var fern = FernParty;
            // && binds tighter than ||, so the last clause reads "Active && Company != mask": an
            // unfinished picnic can only go on with exactly the company that began it.
            if (!PicnicAvailable || !NearPicnic || !HavenIslandPicnicState.SupportedCompany(
                    fern.State.ParticipantMask) || state.IslandPicnic.Active &&
                    state.IslandPicnic.Company != fern.State.ParticipantMask)
            {
                return false;
            }
            foreach (var friend in fern.State.Companions)
            {
                var resident = FernResident(friend);
                // A destroyed or missing resident yields null components here. The resident ==
                // null test below then rejects it before any member is read.
                var social = resident
                    ? resident.GetComponent<DragonetteSocialActivityController>() : null;
                var care = resident
                    ? resident.GetComponent<DragonetteCareController>() : null;
                // A missing social controller counts as not busy, and a missing care controller
                // counts as arrival care complete, because each clause only applies when the
                // component exists.
                if (resident == null || !resident.HasSavedResidence ||
                    !resident.gameObject.activeInHierarchy ||
                    resident.HasActiveAssignment || resident.IsTreeTraversalActive ||
                    social && social.IsBusy || care && !care.ArrivalCareComplete ||
                    !RestorationSupported(resident.transform) ||
                    Vector3.Distance(resident.transform.position,
                        restorationSites.Centre) > 9f ||
                    reserved && (!picnicGuests.Contains(resident) ||
                        !resident.IsPerformingResidentActivity) ||
                    !reserved && resident.State !=
                        DragonetteRecoveryState.ResidentFollowing)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// When no picnic is active this needs only the company check. An active picnic is only
        /// re-begun once the calendar day has reached its LastActionDay.
        /// </summary>
        public bool CanBeginIslandPicnic =>
            !IsSharingFamilyGift && !IsSharingIslandPicnic && PicnicCompanyPresent(false) &&
            (!state.IslandPicnic.Active ||
             clock.CalendarDate.TotalDays >= state.IslandPicnic.LastActionDay);
        public bool TryBeginIslandPicnic()
        {
            // Begin runs on a copy re-read from state's JSON, so a failed Begin leaves state
            // untouched.
            if (Time.timeScale <= 0f || !CanBeginIslandPicnic ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var updated) ||
                !updated.IslandPicnic.Begin(
                    clock.CalendarDate.TotalDays, FernParty.State.ParticipantMask,
                    updated.IslandRestoration))
            {
                return false;
            }
            // State is replaced before saving, so the result reports the save while the in-memory
            // change stands either way.
            state = updated;
            return SaveChanges();
        }
        /// <summary>
        /// The meal also needs at least MealCost cooked fish in the saved inventory. The same count
        /// decides how many servings TryShareIslandPicnicMeal places.
        /// </summary>
        public bool CanShareIslandPicnicMeal =>
            !IsSharingFamilyGift && !IsSharingIslandPicnic && PicnicCompanyPresent(false) &&
            state.IslandPicnic.Active &&
            state.IslandPicnic.CanShareMeal(clock.CalendarDate.TotalDays,
                FernParty.State.ParticipantMask) &&
            DradeRaSave.CookedFishInventory >= state.IslandPicnic.MealCost;

        /// <summary>
        /// Reserves every companion for the picnic in party order, and picnicAnimators is kept
        /// index-aligned with picnicGuests. On the first refusal it cancels the whole activity,
        /// which also releases the guests reserved earlier in the loop.
        /// </summary>
        bool ReservePicnicGuests()
        {
            foreach (var friend in FernParty.State.Companions)
            {
                var resident = FernResident(friend);
                if (!resident || !resident.TryBeginJourneyActivity(
                        this, resident.transform))
                {
                    CancelIslandPicnicActivity();
                    return false;
                }
                picnicGuests.Add(resident);
                picnicAnimators.Add(resident.GetComponentsInChildren<
                    HatchlingLocomotionAnimator>(true));
            }
            return true;
        }
        public bool TryShareIslandPicnicMeal()
        {
            if (Time.timeScale <= 0f || !CanShareIslandPicnicMeal) return false;
            // Both meal prefabs must load before any guest is reserved, so a missing resource
            // fails without touching residents.
            var clown = Resources.Load<GameObject>("HavenGatheringMeal/Clownfish");
            var guppy = Resources.Load<GameObject>("HavenGatheringMeal/Guppy");
            if (!clown || !guppy || !ReservePicnicGuests()) return false;
            picnicServings = new GameObject("Our Birchrest picnic · shared meal");
            picnicServings.transform.SetParent(restorationRoot.transform, false);
            // The servings root stays inactive while it is built and is shown only after every
            // serving is placed. A failure partway is undone by cancelling, which destroys the
            // root.
            picnicServings.SetActive(false);
            // Serving 0 belongs to the player and serving i to picnicGuests[i - 1]. With MealCost
            // 3, that means the player, the first guest and then the second guest.
            picnicSpecies = new FantasyFishSpecies[state.IslandPicnic.MealCost];
            for (int index = 0; index < picnicSpecies.Length; index++)
            {
                var source = index == 0 ? meetingPlayer :
                    picnicGuests[index - 1].transform;
                // Each serving faces horizontally from its eater toward the centre. normalized
                // gives a zero vector when the eater stands on the centre, so the eater's facing
                // is used instead.
                var direction = Vector3.ProjectOnPlane(restorationSites.Centre - source.position,
                    Vector3.up).normalized;
                if (direction.sqrMagnitude < .01f) direction = source.forward;
                // The species comes from the cooked-fish slot with the same index and is
                // remembered in picnicSpecies, so the update can detect inventory changes. Each
                // serving sits 0.9 units toward the centre on ground found within 0.35 units,
                // which must be more than 0.2 units above the water surface.
                if (!DradeRaSave.TryGetCookedFishSpeciesAt(index, out var species) ||
                    !meetingGlimmer.TryGetActivityGround(source.position + direction * .9f,
                        out var position, .35f) ||
                    !LocalWaterSurface.TryGetSurfaceAt(position, out var surface) ||
                    position.y <= surface + .2f)
                {
                    CancelIslandPicnicActivity();
                    return false;
                }
                picnicSpecies[index] = species;
                // The guppy species uses the guppy prefab, and every other species uses the
                // clownfish prefab.
                var serving = UnityEngine.Object.Instantiate(
                    species == FantasyFishSpecies.Guppy ? guppy : clown, picnicServings.transform);
                serving.name = species + " for " + (index == 0
                    ? "Midnight" : picnicGuests[index - 1].Identity.DisplayName);
                serving.transform.SetPositionAndRotation(position,
                    Quaternion.LookRotation(direction));
            }
            picnicAction = PicnicAction.Meal;
            picnicElapsed = 0f;
            picnicDay = clock.CalendarDate.TotalDays;
            picnicServings.SetActive(true);
            return true;
        }
        /// <summary>
        /// Scans the active renderers under every scene root and returns the one nearest the
        /// restoration centre that looks like foliage. A match needs a material name containing
        /// leaf, leaves, plant or foliage, ignoring case. Renderers shorter than 0.25 units and
        /// anything under a dragonette are skipped. It returns null if nothing qualifies within 15
        /// units.
        /// </summary>
        Renderer FindPicnicPlant()
        {
            Renderer best = null;
            // Distances are compared squared, so 225 is the 15-unit search limit, and each
            // accepted renderer tightens the limit.
            float bestDistance = 15f * 15f;
            foreach (var root in gameObject.scene.GetRootGameObjects())
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (!renderer.enabled || renderer.bounds.size.y < .25f ||
                        renderer.GetComponentInParent<DragonetteIdentity>()) continue;
                    float distance = (renderer.bounds.center -
                        restorationSites.Centre).sqrMagnitude;
                    // The distance test runs before the material scan so that far renderers cost
                    // no string searches.
                    if (distance >= bestDistance) continue;
                    bool plant = false;
                    foreach (var material in renderer.sharedMaterials)
                        if (material && (material.name.IndexOf("leaf", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            material.name.IndexOf("leaves", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            material.name.IndexOf("plant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            material.name.IndexOf("foliage", StringComparison.OrdinalIgnoreCase) >= 0))
                            plant = true;
                    if (!plant) continue;
                    best = renderer;
                    bestDistance = distance;
                }
            }
            return best;
        }
        /// <summary>
        /// Activities are tracked as bit flags indexed by enum value. An activity of value 2 tests
        /// bit 4, which must be offered by the picnic's company and not yet set in the Activities
        /// done so far.
        /// </summary>
        public bool CanShareIslandPicnicActivity(HavenPicnicActivity activity) =>
            Enum.IsDefined(typeof(HavenPicnicActivity), activity) && !IsSharingFamilyGift &&
            !IsSharingIslandPicnic && PicnicCompanyPresent(false) &&
            state.IslandPicnic.Active &&
            clock.CalendarDate.TotalDays >= state.IslandPicnic.LastActionDay &&
            (HavenIslandPicnicState.OfferedActivities(state.IslandPicnic.Company) &
                (1 << (int)activity)) != 0 &&
            (state.IslandPicnic.Activities & (1 << (int)activity)) == 0;
        public bool TryShareIslandPicnicActivity(HavenPicnicActivity activity)
        {
            if (Time.timeScale <= 0f || !CanShareIslandPicnicActivity(activity)) return false;
            // The Plants activity needs a nearby plant before any guest is reserved, and the
            // update keeps checking that this plant stays valid.
            if (activity == HavenPicnicActivity.Plants)
            {
                picnicPlant = FindPicnicPlant();
                if (!picnicPlant) return false;
            }
            // Swimming reserves no guests, because Tide keeps following the player and
            // PicnicSwimmingConditions checks it each frame.
            if (activity != HavenPicnicActivity.Swimming && !ReservePicnicGuests()) return false;
            picnicAction = activity == HavenPicnicActivity.Swimming
                ? PicnicAction.Swimming : PicnicAction.Company;
            picnicActivity = activity;
            picnicElapsed = picnicSwum = 0f;
            picnicDay = clock.CalendarDate.TotalDays;
            picnicVoice = 0;
            // Seeding the previous position with the player's current one makes the first frame's
            // measured swim distance start from here.
            picnicSwimPrevious = meetingPlayer.position;
            if (picnicAction == PicnicAction.Swimming)
                FernResident(HavenFriend.Tide).GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("A little swim near Birchrest?\nCome with me, then return to our picnic.", 6f);
            else ShowPicnicVoice(0);
            return true;
        }
        /// <summary>
        /// The speaker is the guest at index, clamped to the last guest. Plants always uses Rosie,
        /// and Sky uses Glimmer when in the party and Gale otherwise. Sky picks its line by whether
        /// NightFactor is above 0.5, and other activities pick by the speaker's display name, with
        /// a fallback for any other name.
        /// </summary>
        void ShowPicnicVoice(int index)
        {
            if (picnicGuests.Count == 0) return;
            var guest = picnicGuests[Mathf.Min(index, picnicGuests.Count - 1)];
            if (picnicActivity == HavenPicnicActivity.Plants) guest = FernResident(HavenFriend.Rosie);
            if (picnicActivity == HavenPicnicActivity.Sky) guest = FernParty.State.Contains(HavenFriend.Glimmer)
                ? FernResident(HavenFriend.Glimmer) : FernResident(HavenFriend.Gale);
            string line = picnicActivity == HavenPicnicActivity.Plants
                ? "Look at the leaves beside us.\nWe can enjoy them without picking them."
                : picnicActivity == HavenPicnicActivity.Sky
                    ? (clock.NightFactor > .5f
                        ? "The moon comes back to both our shores.\nStay and watch the sky with me."
                        : "That cloud could be a dragon.\nWhat can you see in it?")
                    : guest.Identity.DisplayName switch
                    {
                        "Tide" => "I once followed a silver fish around this shore.\nIt brought me right back to my friends.",
                        "Rosie" => "Even the smallest seed can find a home.\nI like that about this grove.",
                        "Glimmer" => "Those old marks welcomed travellers here.\nNow our stories belong here too.",
                        "Gale" => "From above, our two islands look close enough to hug.\nI like seeing them with you.",
                        "Violet" => "We left room for everyone when we made this place.\nI'm glad we came back to enjoy it.",
                        "Blaze" => "The mountain feels warmer when I remember who waits at home.\nThis place feels like home too.",
                        _ => "Someone else can keep Haven company today.\nIt's lovely just to be here with you."
                    };
            guest.GetComponent<DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse(line, 5f);
        }
        /// <summary>
        /// The swim counts only while the picnic is active with its original company. The player
        /// must be swimming, not flying, within PicnicSwimRadius of the centre. Tide must be
        /// following, not otherwise occupied, sharing the swim through FollowMyLeader, and within 9
        /// units of the player.
        /// </summary>
        bool PicnicSwimmingConditions()
        {
            var tide = FernResident(HavenFriend.Tide);
            var leader = tide ? tide.GetComponent<FollowMyLeader>() : null;
            return PicnicAvailable && state.IslandPicnic.Active &&
                FernParty.State.ParticipantMask == state.IslandPicnic.Company &&
                meetingPlayer && Vector3.Distance(meetingPlayer.position,
                    restorationSites.Centre) < PicnicSwimRadius &&
                meetingPlayer.TryGetComponent<WowDragonController>(out var player) &&
                player.IsSwimming && !player.IsFlying &&
                tide && tide.HasSavedResidence && tide.IsFollowingPlayer &&
                !tide.HasActiveAssignment && !tide.IsTreeTraversalActive &&
                leader && leader.IsSharingSwimming &&
                Vector3.Distance(tide.transform.position, meetingPlayer.position) <= 9f;
        }
        /// <summary>
        /// The mission step runs every frame, whether or not a picnic action is in progress. It
        /// completes the invitation mission once any picnic visit has been completed and the
        /// mission is accepted but not yet complete.
        /// </summary>
        void UpdateIslandPicnic()
        {
            if (OwnsCurrentSave && state.IslandPicnic.CompletedVisits > 0 &&
                Time.timeScale > 0f &&
                Missions.MissionTimelineController.IsAccepted("haven-invitation-across-water") &&
                !Missions.MissionTimelineController.IsComplete("haven-invitation-across-water"))
                Missions.MissionTimelineController.NotifyMissionCompleted("haven-invitation-across-water");
            if (!IsSharingIslandPicnic) return;
            // An action is bound to the day it started and to the original company, so a day
            // change or party change cancels it.
            if (!PicnicAvailable || clock.CalendarDate.TotalDays != picnicDay ||
                FernParty.State.ParticipantMask != state.IslandPicnic.Company)
            {
                CancelIslandPicnicActivity();
                return;
            }
            // A paused frame neither advances nor cancels the action.
            if (Time.timeScale <= 0f) return;
            if (picnicAction == PicnicAction.Swimming)
            {
                var position = meetingPlayer.position;
                // Only horizontal movement counts. A frame moving faster than 20 units per second,
                // with the time step capped at 0.1 seconds plus 0.3 units of slack, is treated as
                // a jump. At 0.02 seconds that limit is 0.7 units, and at 0.5 seconds it is 2.3
                // units.
                float distance = Vector3.ProjectOnPlane(position - picnicSwimPrevious,
                    Vector3.up).magnitude;
                picnicSwimPrevious = position;
                if (!PicnicSwimmingConditions() || distance >
                    20f * Mathf.Min(Time.deltaTime, .1f) + .3f)
                {
                    // Any failing frame resets both time and distance, so the swim must be
                    // continuous.
                    picnicElapsed = picnicSwum = 0f;
                    return;
                }
                picnicElapsed += Time.deltaTime;
                picnicSwum += distance;
                // Completing the swim needs both 8 seconds and 8 units swum.
                if (picnicElapsed < 8f || picnicSwum < 8f) return;
            }
            else
            {
                // While Plants runs, the chosen plant must stay enabled and within 15 units of the
                // centre.
                if (!PicnicCompanyPresent(true) ||
                    picnicActivity == HavenPicnicActivity.Plants && picnicAction == PicnicAction.Company &&
                    (!picnicPlant || !picnicPlant.enabled ||
                     Vector3.Distance(picnicPlant.bounds.center, restorationSites.Centre) > 15f))
                {
                    CancelIslandPicnicActivity();
                    return;
                }
                // Guests gather around the plant for Plants and around the player for every other
                // action.
                var anchor = picnicAction == PicnicAction.Company &&
                    picnicActivity == HavenPicnicActivity.Plants
                    ? picnicPlant.bounds.center : meetingPlayer.position;
                for (int index = 0; index < picnicGuests.Count; index++)
                {
                    if (!picnicGuests[index].HoldWithinResidentActivity(this, anchor))
                    {
                        CancelIslandPicnicActivity();
                        return;
                    }
                    // Poses are set again every frame: drinking for the meal, listening otherwise.
                    foreach (var animator in picnicAnimators[index])
                        if (animator) animator.SetSocialActivityPose(true,
                            picnicAction == PicnicAction.Meal
                                ? HavenActivityPose.ConversationDrink
                                : HavenActivityPose.ConversationListen);
                }
                // If any cooked-fish slot no longer holds the species served from it, the meal is
                // cancelled.
                if (picnicAction == PicnicAction.Meal)
                {
                    for (int index = 0; index < picnicSpecies.Length; index++)
                        if (!DradeRaSave.TryGetCookedFishSpeciesAt(index, out var species) ||
                            species != picnicSpecies[index])
                        {
                            CancelIslandPicnicActivity();
                            return;
                        }
                }
                picnicElapsed += Time.deltaTime;
                // During Stories, guest 0 speaks at the start and each following guest at
                // 2.5-second steps. With three guests, guest 1 speaks at 2.5 seconds and guest 2
                // at 5 seconds, and there is no further line after the last guest.
                if (picnicAction == PicnicAction.Company &&
                    picnicActivity == HavenPicnicActivity.Stories &&
                    picnicVoice + 1 < picnicGuests.Count &&
                    picnicElapsed >= (picnicVoice + 1) * 2.5f)
                    ShowPicnicVoice(++picnicVoice);
                if (picnicElapsed < 8f) return;
            }
            // The commit runs on a copy, as in the Try methods, and a failed read cancels without
            // saving.
            if (!HavenOccasionsState.TryRead(state.ToJson(), out var updated))
            {
                CancelIslandPicnicActivity();
                return;
            }
            // The meal replaces state only when both ShareMeal and the inventory commit succeed.
            // Other actions, swimming included, are recorded through ShareActivity and saved.
            if (picnicAction == PicnicAction.Meal)
            {
                if (updated.IslandPicnic.ShareMeal(picnicDay,
                        state.IslandPicnic.Company) &&
                    DradeRaSave.TryCommitIslandPicnicMeal(updated.ToJson()))
                    state = updated;
            }
            else if (updated.IslandPicnic.ShareActivity(
                    picnicActivity, picnicDay, state.IslandPicnic.Company))
            {
                state = updated;
                SaveChanges();
            }
            // The action ends here whether or not the commit succeeded.
            CancelIslandPicnicActivity();
        }
        public bool CanFinishIslandPicnic =>
            !IsSharingFamilyGift && !IsSharingIslandPicnic && PicnicCompanyPresent(false) &&
            state.IslandPicnic.CanFinish(clock.CalendarDate.TotalDays,
                FernParty.State.ParticipantMask);
        public bool TryFinishIslandPicnic()
        {
            if (Time.timeScale <= 0f || !CanFinishIslandPicnic ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var updated) ||
                !updated.FinishIslandPicnic(
                    clock.CalendarDate.TotalDays, FernParty.State.ParticipantMask))
            {
                return false;
            }
            state = updated;
            return SaveChanges();
        }
        /// <summary>
        /// Can be called with nothing reserved, because the loops then do nothing and the servings
        /// root is null-checked.
        /// </summary>
        public void CancelIslandPicnicActivity()
        {
            for (int index = 0; index < picnicGuests.Count; index++)
            {
                foreach (var animator in picnicAnimators[index])
                    if (animator) animator.SetSocialActivityPose(false, HavenActivityPose.Sit);
                var guest = picnicGuests[index];
                // The second argument is true only when this controller and the party own the
                // current save, the guest's display name parses to a HavenFriend still in the
                // party, and no journey story is active.
                if (guest) guest.EndJourneyActivity(this,
                    OwnsCurrentSave && FernParty && FernParty.OwnsCurrentSave &&
                    guest.Identity && Enum.TryParse<HavenFriend>(
                        guest.Identity.DisplayName, out var friend) &&
                    FernParty.State.Contains(friend) &&
                    !HavenJourneyPartyController.HasActiveStory());
            }
            picnicGuests.Clear();
            picnicAnimators.Clear();
            picnicAction = PicnicAction.None;
            if (picnicServings)
            {
                // The root is deactivated first because Destroy takes effect later in the frame,
                // so the servings vanish at once.
                picnicServings.SetActive(false);
                Destroy(picnicServings);
            }
            picnicServings = null;
            picnicSpecies = null;
            picnicPlant = null;
            picnicElapsed = picnicSwum = 0f;
        }
        public bool CanOpenIslandPicnicChoices => PicnicAvailable &&
            (IsSharingIslandPicnic || NearPicnic);
        /// <summary>
        /// The checks run in order: an active swim first, then any idle state, then the current
        /// action. An idle active picnic with a different party gets the same-friends reminder.
        /// </summary>
        public string IslandPicnicText
        {
            get
            {
                if (!OwnsCurrentSave) return string.Empty;
                // Swimming is checked before the idle branch, so its text shows while the swim is
                // running.
                if (picnicAction == PicnicAction.Swimming)
                    return "Enjoy a little swim near Birchrest with Tide, then come back to our grove to rejoin our friends.";
                if (!IsSharingIslandPicnic)
                {
                    if (state.IslandPicnic.Active && FernParty &&
                        state.IslandPicnic.Company != FernParty.State.ParticipantMask)
                        return "Our unfinished picnic and meal are remembered. Invite the same friends again to continue it.";
                    return !state.IslandPicnic.Active
                        ? "Bring a few willing friends to our restored grove. Each has something to share. We can enjoy a picnic, choose what sounds fun, and return another time with different company."
                        : "Enjoy any of our guests’ suggestions. A shared meal and one experience are enough; stay for more if you like, or remember this picnic when you're ready.";
                }
                return picnicAction == PicnicAction.Meal
                    ? "Enjoy our prepared picnic together."
                    : "Enjoy what your guest wanted to share.";
            }
        }
        bool TryGetIslandPicnicHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // The prompt is offered only while the picnic choices can be opened.
            if (!CanOpenIslandPicnicChoices) return false;
            prompt = new GameplayHudPrompt("An Invitation Across the Water",
                IslandPicnicText, "K", "Enjoy our island picnic", 101,
                new Color(.8f, .94f, .8f));
            return true;
        }
        public bool IsRestoringIsland => restoringIsland;
        public Transform IslandRestorationAnchor =>
            restorationRoot ? restorationRoot.transform : null;
        /// <summary>
        /// Restoration needs the island meeting matched, no other occasion or activity running, and
        /// an active party controller that owns the save and is not busy with camp or swimming
        /// practice.
        /// </summary>
        bool RestorationFree =>
            !IsSharingFamilyGift && !IsSharingIslandPicnic &&
            isActiveAndEnabled && IslandStoriesAvailable &&
            state.IslandMeeting.Matched && !readingIslandMark &&
            !IsGaleGatheringActive && !IsGaleThankYouActive &&
            !IsCraftingGift && !IsSharingQuietCompany && !IsPlantingGarden &&
            !HavenJourneyPartyController.HasActiveStory() &&
            HavenJourneyPartyController.Active &&
            HavenJourneyPartyController.Active.OwnsCurrentSave &&
            !HavenJourneyPartyController.Active.IsCampActivityActive &&
            !HavenJourneyPartyController.Active.IsPractisingSwimming &&
            !HavenJourneyPartyController.Active.IsReturningFromSwimmingPractice;
        /// <summary>
        /// The actor must stand within 0.18 units vertically of ground found within 0.3 units, and
        /// that ground must be more than 0.2 units above the water. Ground at 1.0 over water at 0.9
        /// fails, because 1.0 is not above 1.1.
        /// </summary>
        bool RestorationSupported(Transform actor) =>
            actor && meetingGlimmer &&
            meetingGlimmer.TryGetActivityGround(actor.position,
                out var ground, .3f) &&
            Mathf.Abs(ground.y - actor.position.y) < .18f &&
            LocalWaterSurface.TryGetSurfaceAt(ground, out var surface) &&
            ground.y > surface + .2f;
        /// <summary>
        /// The player must be standing on supported ground within RestorationInteractionRadius, not
        /// swimming or flying.
        /// </summary>
        bool NearRestoration =>
            restorationSites && meetingPlayer &&
            Vector3.Distance(meetingPlayer.position, restorationSites.Centre) <=
                RestorationInteractionRadius &&
            RestorationSupported(meetingPlayer) &&
            meetingPlayer.TryGetComponent<WowDragonController>(out var player) &&
            player.IsOnGround && !player.IsSwimming && !player.IsFlying;
        /// <summary>
        /// Helper slot 0 is Violet and any other slot is Rosie. The helper must be in the party
        /// and within 8 units of the centre on supported ground. It must be following the player
        /// unless reserved, in which case it must be performing the resident activity.
        /// </summary>
        bool RestorationHelperPresent(int index, bool reserved)
        {
            var resident = restorationHelpers[index];
            var fern = HavenJourneyPartyController.Active;
            var friend = index == 0 ? HavenFriend.Violet : HavenFriend.Rosie;
            if (!resident || !resident.Identity || !resident.gameObject.activeInHierarchy ||
                !fern || !fern.OwnsCurrentSave || !fern.State.Contains(friend) ||
                resident.HasActiveAssignment || resident.IsTreeTraversalActive ||
                !RestorationSupported(resident.transform) ||
                Vector3.Distance(resident.transform.position,
                    restorationSites.Centre) > 8f)
                return false;
            var social = resident
                ? resident.GetComponent<DragonetteSocialActivityController>() : null;
            var care = resident
                ? resident.GetComponent<DragonetteCareController>() : null;
            // A missing social or care component counts as idle, as in PicnicCompanyPresent.
            return !(social && social.IsBusy || care && !care.ArrivalCareComplete) &&
                (reserved ? resident.IsPerformingResidentActivity
                          : resident.State ==
                              DragonetteRecoveryState.ResidentFollowing);
        }
        /// <summary>
        /// Only companions counted in RestorationCompanyMask matter, meaning those near the centre
        /// on supported ground, and Violet and Rosie are skipped. Each counted companion must be
        /// following and free, and companions away from the centre do not block.
        /// </summary>
        bool RestorationGuestEligible()
        {
            var fern = HavenJourneyPartyController.Active;
            if (!fern || !fern.OwnsCurrentSave) return false;
            int mask = RestorationCompanyMask();
            foreach (var friend in fern.State.Companions)
            {
                if (friend == HavenFriend.Violet || friend == HavenFriend.Rosie ||
                    (mask & (1 << (int)friend)) == 0) continue;
                // meetingFriends is indexed by the HavenFriend value, and an entry without a
                // recovery controller fails the check.
                var resident = meetingFriends[(int)friend]
                    ?.GetComponent<DragonetteRecoveryController>();
                var social = resident
                    ? resident.GetComponent<DragonetteSocialActivityController>()
                    : null;
                if (!resident || resident.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    resident.HasActiveAssignment ||
                    resident.IsTreeTraversalActive ||
                    social && social.IsBusy)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Bit 0 is always set, and each companion standing on supported ground within 8 units of
        /// the centre adds the bit of its enum value. A companion of value 2 adds 4, giving a mask
        /// of 5.
        /// </summary>
        int RestorationCompanyMask()
        {
            int mask = 1;
            var fern = HavenJourneyPartyController.Active;
            if (!fern || !fern.OwnsCurrentSave) return mask;
            foreach (var friend in fern.State.Companions)
            {
                var resident = meetingFriends[(int)friend];
                if (!resident || !RestorationSupported(resident.transform) ||
                    Vector3.Distance(resident.transform.position,
                        restorationSites.Centre) > 8f)
                    continue;
                mask |= 1 << (int)friend;
            }
            return mask;
        }
    }
}
