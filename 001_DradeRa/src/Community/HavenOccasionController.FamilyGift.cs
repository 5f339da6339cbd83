/*
 * Runs the Haven "gift from all of us" occasion and the checks the Fern outing uses. First, single
 * friends each take a player's spare find and sit with it for eight seconds; each accepted
 * contribution counts as one shared favour. After two shared favours, with all seven friends at
 * home, the player can call a presentation: each friend walks to a seat, and once everyone is
 * seated the reveal is saved, a keepsake appears and the friends speak in turn until the gift is
 * received at fourteen seconds. Every saved change is made on a JSON copy of `state` and committed
 * only if the state method accepts it. `UpdateFamilyGift` drives the presentation each time it
 * runs, and the presentation first refreshes the kept charm at the nest. The Fern helpers find the
 * player, residents and safe dry ground for these activities.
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
        public bool TryContributeFamilyFavour(HavenFriend friend)
        {
            // Nothing starts while the game is paused (time scale at or below zero) or while
            // `CanContributeFamilyFavour` refuses this friend.
            if (Time.timeScale <= 0f || !CanContributeFamilyFavour(friend))
            {
                return false;
            }

            DragonetteRecoveryController helper = FernResident(friend);
            // Horizontal unit direction from the helper to the player. Height is removed so a
            // player standing above or below does not tilt the placement or the prop's facing.
            Vector3 toPlayer = Vector3.ProjectOnPlane(FernPlayer.position - helper.transform.position, Vector3.up).normalized;
            // Looks for ground 0.8 units in front of the helper, toward the player. The
            // contribution goes only on dry ground there; otherwise nothing is claimed and the
            // call fails.
            if (!helper.TryGetActivityGround(helper.transform.position + toPlayer * 0.8f, out Vector3 placement, 0.35f)
                || !GatheringDry(placement))
            {
                return false;
            }

            bool isFollowing = helper.IsFollowingPlayer;
            // The helper is claimed in the mode it is already in, journey or resident.
            // `ReleaseFamilyHelper` later ends the same kind of activity, using
            // `familyHelperFollowing`.
            bool claimed = isFollowing
                ? helper.TryBeginJourneyActivity(this, helper.transform)
                : helper.TryBeginResidentActivity(this, helper.transform);
            if (!claimed)
            {
                return false;
            }

            // These fields hold the single running favour. `UpdateFamilyGift` reads them every
            // update until `CancelFamilyGiftActivity` clears them.
            familyHelper = helper;
            familyFriend = friend;
            familyHelperFollowing = isFollowing;
            familyHelperAnimators = helper.GetComponentsInChildren<HatchlingLocomotionAnimator>(true);
            familyFavourElapsed = 0f;
            // Records the calendar day. `FamilyFavourCompanyPresent` drops the favour if the day
            // changes before the eight seconds are up.
            familyFavourDay = clock.CalendarDate.TotalDays;
            familyContributionVisual = UnityEngine.Object.Instantiate(FamilyMaterialArt(friend));
            familyContributionVisual.name = friend + " · our family contribution";
            // The instantiated prop is moved into the controller's own scene so it lives and
            // unloads with that scene.
            SceneManager.MoveGameObjectToScene(familyContributionVisual, gameObject.scene);
            // Sets the prop on the found ground, lifted 0.015 above it and turned to face along
            // the helper-to-player direction.
            familyContributionVisual.transform.SetPositionAndRotation(
                placement + Vector3.up * 0.015f,
                Quaternion.LookRotation(toPlayer));
            // Turns off every collider, inactive children included, so the prop has no physical
            // presence.
            foreach (Collider collider in familyContributionVisual.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            // The speech line is skipped when the helper has no presentation component.
            helper.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse(FamilySharingWords(friend), 8f);
            return true;
        }
        /// <summary>
        /// Tells whether the favour may go on. The gift must still be free, the player near home
        /// and within greeting distance, and the helper still a saved resident inside its resident
        /// activity. The helper must also have no assignment, not be on a tree, stand on supported
        /// dry ground, and the day must match the start day.
        /// </summary>
        bool FamilyFavourCompanyPresent
        {
            get
            {
                if (FamilyGiftFree
                    && FamilyNearHome
                    && (bool)(UnityEngine.Object)familyHelper
                    && familyHelper.HasSavedResidence
                    && familyHelper.IsPerformingResidentActivity
                    && !familyHelper.HasActiveAssignment
                    && !familyHelper.IsTreeTraversalActive
                    && FernSupported(familyHelper.transform)
                    && Vector3.Distance(familyHelper.transform.position, FernPlayer.position) <= GreetingDistance
                    && clock.CalendarDate.TotalDays == familyFavourDay)
                {
                    // A helper claimed while following must also still belong to the journey
                    // party.
                    return !familyHelperFollowing || FernParty.State.Contains(familyFriend);
                }
                return false;
            }
        }
        void UpdateFamilyGift()
        {
            // The presentation is advanced before the helper check, so it runs even when no favour
            // is active.
            UpdateFamilyPresentation();
            if (!(bool)(UnityEngine.Object)familyHelper)
            {
                return;
            }
            // Leaving the conditions, or a failed hold that keeps the helper facing the player,
            // ends the favour without counting it.
            if (!FamilyFavourCompanyPresent || !familyHelper.HoldWithinResidentActivity(this, FernPlayer.position))
            {
                CancelFamilyGiftActivity();
                return;
            }

            // The sit pose is set again on every update, even while paused, so it stays on
            // throughout the favour.
            foreach (HatchlingLocomotionAnimator animator in familyHelperAnimators)
            {
                if ((bool)(UnityEngine.Object)animator)
                {
                    animator.SetSocialActivityPose(true, HavenActivityPose.Sit);
                }
            }
            // When paused the pose is kept, but the eight-second timer does not advance.
            if (Time.timeScale <= 0f)
            {
                return;
            }
            familyFavourElapsed += Time.deltaTime;
            // Eight seconds of scaled game time complete a favour.
            if (familyFavourElapsed >= 8f)
            {
                // Reading the serialized state gives a separate copy. It replaces `state` and is
                // saved only if `ContributeFamilyFavour` accepts this friend and day; a rejected
                // favour leaves the live state untouched.
                if (HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState advanced)
                    && advanced.ContributeFamilyFavour(familyFriend, familyFavourDay))
                {
                    state = advanced;
                    SaveChanges();
                    familyHelper.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteSocialActivityPresentation>()
                        ?.ShowOccasionResponse("Thank you. I'll look after the next part.", 4f);
                }
                // The helper is released and the prop removed whether or not the contribution was
                // recorded.
                CancelFamilyGiftActivity();
            }
        }
        /// <summary>
        /// Ends whichever activity `guest` was given. A destroyed or missing guest is ignored.
        /// </summary>
        void ReleaseFamilyHelper(DragonetteRecoveryController guest, bool following)
        {
            if (!(bool)(UnityEngine.Object)guest)
            {
                return;
            }
            if (following)
            {
                // The journey activity ends with the story flag set only when this controller and
                // the party both own the current save. The guest's display name must also parse to
                // a friend in the party, and no journey story may already be active.
                bool shareStory = OwnsCurrentSave
                    && (bool)(UnityEngine.Object)FernParty
                    && FernParty.OwnsCurrentSave
                    && (bool)(UnityEngine.Object)guest.Identity
                    && Enum.TryParse(guest.Identity.DisplayName, out HavenFriend helper)
                    && FernParty.State.Contains(helper)
                    && !HavenJourneyPartyController.HasActiveStory();
                guest.EndJourneyActivity(this, shareStory);
            }
            else
            {
                guest.EndResidentActivity(this);
            }
        }
        /// <summary>
        /// Ends the favour in progress and also cancels any family presentation, because
        /// `CancelFamilyPresentation` runs first. It is safe to call with nothing running.
        /// </summary>
        public void CancelFamilyGiftActivity()
        {
            CancelFamilyPresentation();
            if (familyHelperAnimators != null)
            {
                foreach (HatchlingLocomotionAnimator animator in familyHelperAnimators)
                {
                    if ((bool)(UnityEngine.Object)animator)
                    {
                        animator.SetSocialActivityPose(false, HavenActivityPose.Sit);
                    }
                }
            }
            // The helper is released before its reference is cleared, because the release needs
            // it.
            ReleaseFamilyHelper(familyHelper, familyHelperFollowing);
            familyHelper = null;
            familyHelperAnimators = null;
            if ((bool)(UnityEngine.Object)familyContributionVisual)
            {
                // The prop is deactivated first so it disappears at once; `Destroy` only takes
                // effect later in the frame.
                familyContributionVisual.SetActive(false);
                UnityEngine.Object.Destroy(familyContributionVisual);
            }
            familyContributionVisual = null;
            familyFavourElapsed = 0f;
        }
        /// <summary>
        /// The choices open while the gift is free and not yet received. Beyond that, either a
        /// contribution is being shared, or the player is near home and the gift is already started
        /// or a helper is nearby.
        /// </summary>
        public bool CanOpenFamilyGiftChoices
        {
            get { return FamilyGiftFree && !state.FamilyGift.Received && (IsSharingFamilyGift || (FamilyNearHome && (state.FamilyGift.Started || NearbyFamilyHelper != HavenFriend.Midnight))); }
        }
        /// <summary>
        /// `Midnight` is the "no helper" result here.
        /// </summary>
        public HavenFriend NearbyFamilyHelper
        {
            get
            {
                if (!FamilyGiftFree || !FamilyNearHome)
                {
                    return HavenFriend.Midnight;
                }
                // Checks friend values 1 through 7 in order and returns the first one present.
                // This is the first in that order, not the closest.
                for (int i = 1; i < 8; i++)
                {
                    if (FamilyFriendPresent((HavenFriend)i))
                    {
                        return (HavenFriend)i;
                    }
                }
                return HavenFriend.Midnight;
            }
        }
        /// <summary>
        /// The friend's request line. Values not listed return an empty string.
        /// </summary>
        public static string FamilyRequestWords(HavenFriend friend)
        {
            switch (friend)
            {
                case HavenFriend.Gale: return "Could you bring a little shell?\nI want to find a sound that reminds us of coming home.";
                case HavenFriend.Rosie: return "One windflower, if you have a spare?\nI want to keep a little of its colour.";
                case HavenFriend.Glimmer: return "A small fallen mountain stone?\nOur old meeting marks have given me an idea.";
                case HavenFriend.Violet: return "Could I have a little driftwood?\nI'm making something that needs a careful frame.";
                case HavenFriend.Tide: return "Have you kept a shell from the shore?\nI'd like to polish one for something special.";
                case HavenFriend.Blaze: return "A safely fallen stone from our route?\nI want to remember the mountain's warmth.";
                case HavenFriend.Fern: return "A small piece of driftwood?\nI'm thinking about a comfortable place at home.";
                default: return string.Empty;
            }
        }
        /// <summary>
        /// The line the helper says while holding the contribution, shown for eight seconds. Values
        /// not listed return an empty string.
        /// </summary>
        public static string FamilySharingWords(HavenFriend friend)
        {
            switch (friend)
            {
                case HavenFriend.Gale: return "Listen to how the shell catches the breeze.\nWe could make a homecoming chime.";
                case HavenFriend.Rosie: return "This colour will make someone smile.\nI'll keep the petals safe.";
                case HavenFriend.Glimmer: return "A meeting mark can mean 'we'll be here'.\nI'll help put that thought into our stone.";
                case HavenFriend.Violet: return "This curve makes a good frame.\nI'll fit our pieces together.";
                case HavenFriend.Tide: return "Let's turn the shell and find its bright side.\nI'll finish polishing it.";
                case HavenFriend.Blaze: return "This cool stone remembers our warm mountain.\nI'll choose a place for it.";
                case HavenFriend.Fern: return "A little backing will make it comfortable.\nI'll find its place at the nest.";
                default: return string.Empty;
            }
        }
        /// <summary>
        /// Picks the HUD text in priority order: not ready yet, presentation running, favour being
        /// shared, fewer than two favours, then the call to gather.
        /// </summary>
        public string FamilyGiftText
        {
            get
            {
                if (clock.CalendarDate.TotalDays < state.FamilyGiftReadyDay)
                {
                    // The ready day is shown as a calendar date built from the day count and the
                    // season length.
                    return "Our friends' little favours will be ready on " + new HavenDate(state.FamilyGiftReadyDay, clock.DaysPerSeason) + ". Enjoy our outings together and come back then.";
                }
                if (familyPresentationActive)
                {
                    return "Let our family come together. Their surprise is for you; shared favours and an interrupted reveal stay remembered.";
                }
                if (IsSharingFamilyGift)
                {
                    return "Share this little contribution with your friend. We can keep helping later.";
                }
                if (state.FamilyGift.SharedFavours < 2)
                {
                    return "A few friends have little requests. Help whoever you like with a spare find from our outings. Two shared favours are enough; the family will take care of the rest.";
                }
                return "Our friends have enough help. Meet in our open Haven gathering place and let the family show you their surprise. Bring any travelling friends home first.";
            }
        }
        /// <summary>
        /// Fills `prompt` only while the gift choices can open; otherwise it returns false with the
        /// default prompt.
        /// </summary>
        bool TryGetFamilyGiftHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!CanOpenFamilyGiftChoices)
            {
                return false;
            }
            prompt = new GameplayHudPrompt("A Gift from All of Us", FamilyGiftText, "K", "Our friends' little favours", 102, new Color(.94f,.82f,.95f));
            return true;
        }
        public bool IsPresentingFamilyGift { get { return familyPresentationActive; } }
        public int FamilyPresentationParticipants
        {
            // Counts arrived guests and adds one. Null slots are skipped, and the result is 0 when
            // no presentation runs; seven arrived guests give 8.
            get { return familyPresentationActive ? familyGuests.Count(g => g != null && g.Arrived) + 1 : 0; }
        }
        /// <summary>
        /// Loads the site asset on first need. It tries again on later calls while the load keeps
        /// returning nothing.
        /// </summary>
        void EnsureFamilySites()
        {
            if (!familySites)
            {
                familySites = Resources.Load<HavenFamilyGiftSites>("HavenFamilyGiftSites");
            }
        }
        bool FamilyPresentationNearby
        {
            get
            {
                // Requires valid sites and the player within 5 units of the player point, as well
                // as near home.
                return (bool)(UnityEngine.Object)familySites
                    && familySites.IsValid
                    && FamilyNearHome
                    && Vector3.Distance(FernPlayer.position, familySites.PlayerPoint) <= 5f;
            }
        }
        /// <summary>
        /// True only when each of the seven friends exists, is active, has a saved residence and is
        /// resident at Haven, within `FernHomeRadius` of the anchor measured horizontally.
        /// </summary>
        bool FamilyEveryoneAtHome()
        {
            Transform anchor = JourneyPlanningAnchor;
            for (int index = 1; index < 8; index++)
            {
                DragonetteRecoveryController resident = FernResident((HavenFriend)index);
                DragonetteCareController care = resident ? resident.GetComponent<DragonetteCareController>() : null;
                if (!resident
                    || !resident.HasSavedResidence
                    || !resident.gameObject.activeInHierarchy
                    || !resident.IsResidentAtHaven
                    || !anchor
                    || Vector3.ProjectOnPlane(resident.transform.position - anchor.position, Vector3.up).magnitude > FernHomeRadius
                    || (care && index != 1 && !care.ArrivalCareComplete))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Also reloads the sites, so `FamilyPresentationNearby` can see them.
        /// </summary>
        public bool CanCallFamilyGiftPresentation
        {
            get
            {
                EnsureFamilySites();
                return !IsSharingFamilyGift
                    && FamilyGiftFree
                    && FamilyPresentationNearby
                    && FamilyEveryoneAtHome()
                    && !state.FamilyGift.Received
                    && state.FamilyGift.SharedFavours >= 2
                    && clock.CalendarDate.TotalDays >= state.FamilyGift.LastActionDay;
            }
        }
        /// <summary>
        /// Starts the presentation. `UpdateFamilyPresentation` then does the walking, seating,
        /// reveal and speech.
        /// </summary>
        public bool TryCallFamilyGiftPresentation()
        {
            if (Time.timeScale <= 0f || !CanCallFamilyGiftPresentation)
            {
                return false;
            }
            // All seats and the revealed keepsake are children of this root, so destroying it in
            // `CancelFamilyPresentation` removes them together.
            familyPresentationRoot = new GameObject("Our family's surprise for Midnight");
            SceneManager.MoveGameObjectToScene(familyPresentationRoot, gameObject.scene);
            familyPresentationActive = true;
            familyPresentationSettled = false;
            familyPresentationElapsed = 0f;
            familyVoice = 0;
            // The residents exist because `CanCallFamilyGiftPresentation` just checked all seven
            // friends through `FamilyEveryoneAtHome`.
            for (int index = 1; index < 8; index++)
            {
                DragonetteRecoveryController resident = FernResident((HavenFriend)index);
                GameObject siteRoot = new GameObject(((HavenFriend)index) + " · family gathering place");
                Transform site = siteRoot.transform;
                site.SetParent(familyPresentationRoot.transform, false);
                // Each seat sits at that friend's gathering point and faces the player point.
                site.position = familySites.FriendPoint((HavenFriend)index);
                site.LookAt(familySites.PlayerPoint);
                // Friend i fills slot i − 1, so slot 0 is friend 1 and slot 6 is friend 7.
                // `ShowFamilyVoice` and the final responder rely on this order.
                familyGuests[index - 1] = new FamilyGuest
                {
                    Resident = resident,
                    Animators = resident.GetComponentsInChildren<HatchlingLocomotionAnimator>(true),
                    Seat = site
                };
            }
            return true;
        }
        /// <summary>
        /// A guest counts as safe while its resident exists, is active, keeps a saved residence, is
        /// off the trees and stands on supported dry ground.
        /// </summary>
        bool FamilyGuestSafe(FamilyGuest guest)
        {
            return guest != null
                && guest.Resident
                && guest.Resident.gameObject.activeInHierarchy
                && guest.Resident.HasSavedResidence
                && !guest.Resident.IsTreeTraversalActive
                && FernSupported(guest.Resident.transform);
        }
        /// <summary>
        /// Seated means safe, inside a resident activity with no assignment, within 1.2
        /// horizontally and 0.4 vertically of the seat. For example, a horizontal offset of 1.0
        /// with a height gap of 0.5 still fails.
        /// </summary>
        bool FamilyGuestSettled(FamilyGuest guest)
        {
            return FamilyGuestSafe(guest)
                && guest.Resident.IsPerformingResidentActivity
                && !guest.Resident.HasActiveAssignment
                && Vector3.ProjectOnPlane(guest.Resident.transform.position - guest.Seat.position, Vector3.up).magnitude <= 1.2f
                && Mathf.Abs(guest.Resident.transform.position.y - guest.Seat.position.y) <= 0.4f;
        }
        /// <summary>
        /// Gets one guest to its seat. It does nothing once the guest has arrived, while a walk is
        /// pending (a non-zero token) or before `RetryAt`.
        /// </summary>
        void ApproachFamilySeat(FamilyGuest guest)
        {
            if (!guest.Resident || !guest.Seat || guest.Arrived || guest.AssignmentToken != 0 || Time.time < guest.RetryAt)
            {
                return;
            }
            DragonetteRecoveryController resident = guest.Resident;
            DragonetteSocialActivityController social = resident.GetComponent<DragonetteSocialActivityController>();
            // A busy resident is checked again one second later instead of being interrupted.
            if (resident.IsTreeTraversalActive || resident.HasActiveAssignment || resident.IsPerformingResidentActivity || (social && social.IsBusy))
            {
                guest.RetryAt = Time.time + 1f;
                return;
            }
            // A following guest is claimed on the spot at its seat and counts as arrived at once.
            // It is then walked to the seat by `UpdateFamilyPresentation`.
            if (resident.IsFollowingPlayer)
            {
                // A hatchling who chooses to join a special-day walk is already
                // present.
                if (!FamilyGuestSafe(guest) || !resident.TryBeginJourneyActivity(this, guest.Seat))
                {
                    guest.RetryAt = Time.time + 1f;
                    return;
                }
                guest.Following = true;
                guest.Arrived = true;
                return;
            }
            // Other guests get a temporary walk to the seat, stopping 0.65 away and giving up
            // after 45 seconds.
            DragonetteActivityAssignment assignment = new DragonetteActivityAssignment(
                this,
                guest.Seat,
                result =>
                {
                    // Clearing the token first lets `ApproachFamilySeat` try again.
                    guest.AssignmentToken = 0;
                    // The result is ignored when the presentation has ended, since
                    // `CancelFamilyPresentation` clears the flag first, or when the resident is
                    // gone.
                    if (!familyPresentationActive || !resident)
                    {
                        return;
                    }
                    // Only a real arrival that also gets the resident activity counts. Timeouts
                    // and other results retry after two seconds.
                    if (result == DragonetteAssignmentResult.Arrived
                        && resident.TryBeginResidentActivity(this, guest.Seat))
                    {
                        guest.Arrived = true;
                    }
                    else
                    {
                        guest.RetryAt = Time.time + 2f;
                    }
                },
                stoppingDistance: 0.65f,
                timeoutSeconds: 45f);
            // If the assignment is refused, no token is kept and the walk is tried again one
            // second later.
            if (resident.TryBeginTemporaryAssignment(assignment, out int token))
            {
                guest.AssignmentToken = token;
            }
            else
            {
                guest.RetryAt = Time.time + 1f;
            }
        }
        /// <summary>
        /// Drives the presentation: seat every guest, then reveal once, speak in turn, and finish
        /// at fourteen seconds.
        /// </summary>
        void UpdateFamilyPresentation()
        {
            // The kept charm is refreshed before the active check, so it is kept up even with no
            // presentation running.
            UpdateKeptFamilyGift();
            if (!familyPresentationActive)
            {
                return;
            }
            // The player walking away, the gift no longer free, or any friend leaving home ends
            // the whole presentation.
            if (!FamilyGiftFree || !FamilyPresentationNearby || !FamilyEveryoneAtHome())
            {
                CancelFamilyPresentation();
                return;
            }
            if (Time.timeScale <= 0f)
            {
                return;
            }
            // Becomes false if any guest has not yet arrived or is not yet seated in this pass.
            bool everyoneSettled = true;
            foreach (FamilyGuest guest in familyGuests)
            {
                ApproachFamilySeat(guest);
                if (!guest.Arrived)
                {
                    everyoneSettled = false;
                    continue;
                }
                // An arrived guest that is no longer safe, has left its resident activity, or, if
                // following, has left the party ends the whole presentation.
                if (!FamilyGuestSafe(guest)
                    || !guest.Resident.IsPerformingResidentActivity
                    || (guest.Following && !FernParty.State.Contains(ParseFamilyFriend(guest.Resident))))
                {
                    CancelFamilyPresentation();
                    return;
                }
                if (!FamilyGuestSettled(guest))
                {
                    everyoneSettled = false;
                    // Settling needs 1.2 horizontally and 0.4 vertically. The sit pose stays off
                    // while walking.
                    guest.Resident.MoveWithinResidentActivity(this, guest.Seat.position);
                    foreach (HatchlingLocomotionAnimator animator in guest.Animators)
                    {
                        if ((bool)(UnityEngine.Object)animator)
                        {
                            animator.SetSocialActivityPose(false, DradeRa.Creatures.Dragonettes.HavenActivityPose.Sit);
                        }
                    }
                    continue;
                }
                // A seated guest is held facing the player in the sit pose.
                guest.Resident.HoldWithinResidentActivity(this, FernPlayer.position);
                foreach (HatchlingLocomotionAnimator animator in guest.Animators)
                {
                    if ((bool)(UnityEngine.Object)animator)
                    {
                        animator.SetSocialActivityPose(true, DradeRa.Creatures.Dragonettes.HavenActivityPose.Sit);
                    }
                }
            }
            // The timer only runs while everyone is seated. If anyone drifts off, it restarts from
            // zero; `familyVoice` is not reset, so speech picks up at the next voice.
            if (!everyoneSettled)
            {
                familyPresentationElapsed = 0f;
                return;
            }
            // Runs once per presentation, on the first update with everyone seated.
            if (!familyPresentationSettled)
            {
                // If the gift is already revealed, the reveal is not repeated. A reveal saved by
                // an earlier, interrupted presentation therefore lets a later one go on.
                if (!HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState presentationState)
                    || (!presentationState.FamilyGift.Revealed
                        && !presentationState.FamilyGift.Reveal(clock.CalendarDate.TotalDays, 255)))
                {
                    CancelFamilyPresentation();
                    return;
                }
                // The reveal is saved before the keepsake is placed. If the placement then fails,
                // the presentation is cancelled but stays revealed.
                state = presentationState;
                SaveChanges();
                familyPresentationSettled = true;
                // The keepsake point is 1.7 units along world forward from the player point, not
                // along the seats' facing.
                Vector3 keepsakePoint = familySites.PlayerPoint + Vector3.forward * 1.7f;
                // Friend 1's resident is used for the ground probe; the spot must be dry.
                if (!familyGuests[0].Resident.TryGetActivityGround(keepsakePoint, out Vector3 placement, 0.35f)
                    || !GatheringDry(placement))
                {
                    CancelFamilyPresentation();
                    return;
                }
                // Parented to the presentation root, so it is destroyed along with the seats.
                GameObject keepsake = UnityEngine.Object.Instantiate(familySites.Keepsake, familyPresentationRoot.transform);
                keepsake.name = "Seven friends' homecoming charm · revealed together";
                keepsake.transform.SetPositionAndRotation(placement, Quaternion.identity);
                ShowFamilyVoice(0);
            }
            familyPresentationElapsed += Time.deltaTime;
            // After the first voice, voice k shows once the timer reaches 2k seconds. Voice 1 is
            // at 2 s and voice 6 at 12 s.
            if (familyVoice < 6 && familyPresentationElapsed >= (familyVoice + 1) * 2f)
            {
                ShowFamilyVoice(++familyVoice);
            }
            // At 14 seconds the gift is received through the same copy-and-commit step as the
            // reveal.
            if (familyPresentationElapsed >= 14f)
            {
                if (HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState completedState)
                    && completedState.ReceiveFamilyGift(clock.CalendarDate.TotalDays, 255))
                {
                    state = completedState;
                    SaveChanges();
                    // Slot 6 holds friend 7, who speaks the closing line.
                    DragonetteRecoveryController responder = familyGuests[6].Resident;
                    responder.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteSocialActivityPresentation>()
                        ?.ShowOccasionResponse("This one is for you, Midnight.\nRest a little. We'll look after Haven.", 5f);
                }
                // The presentation is torn down even if receiving was refused.
                CancelFamilyPresentation();
                // Called again so the kept charm appears in this same update once the gift is
                // received.
                UpdateKeptFamilyGift();
            }
        }
        /// <summary>
        /// Maps the resident to a friend by matching its identity's display name to an enum member
        /// name.
        /// </summary>
        static HavenFriend ParseFamilyFriend(DragonetteRecoveryController resident)
        {
            return Enum.Parse<HavenFriend>(resident.Identity.DisplayName);
        }
        /// <summary>
        /// Guest slot `index` speaks line `index` for three seconds. Both have seven entries, so
        /// indices 0 to 6 line up.
        /// </summary>
        void ShowFamilyVoice(int index)
        {
            string[] gifts = new[]
            {
                "A note that says 'welcome home'.",
                "A little colour from our garden.",
                "A meeting mark that means 'we'll be here'.",
                "A frame to keep all our pieces together.",
                "A bright shell from our shared shore.",
                "A cool stone that remembers our warm mountain.",
                "A comfortable place beside your nest. We made this together for you."
            };
            familyGuests[index].Resident.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse(gifts[index], 3f);
        }
        void CancelFamilyPresentation()
        {
            // Cleared first, so walk callbacks that arrive later return without marking anyone
            // arrived.
            familyPresentationActive = false;
            foreach (FamilyGuest guest in familyGuests)
            {
                if (guest != null)
                {
                    // A pending walk (non-zero token) is cancelled as a requested stop.
                    if ((bool)(UnityEngine.Object)guest.Resident && guest.AssignmentToken != 0)
                    {
                        guest.Resident.CancelTemporaryAssignment(guest.AssignmentToken, DragonetteAssignmentCancelReason.Requested);
                    }
                    foreach (HatchlingLocomotionAnimator animator in guest.Animators)
                    {
                        if ((bool)(UnityEngine.Object)animator)
                        {
                            animator.SetSocialActivityPose(false, DradeRa.Creatures.Dragonettes.HavenActivityPose.Sit);
                        }
                    }
                    // Close every settled play pose, wherever the player walked.
                    if (guest.Arrived)
                    {
                        ReleaseFamilyHelper(guest.Resident, guest.Following);
                    }
                }
            }
            // Empties every slot. `FamilyPresentationParticipants` handles the resulting nulls.
            Array.Clear(familyGuests, 0, familyGuests.Length);
            if ((bool)(UnityEngine.Object)familyPresentationRoot)
            {
                // Deactivated so the seats and keepsake vanish at once; `Destroy` happens later in
                // the frame.
                familyPresentationRoot.SetActive(false);
                UnityEngine.Object.Destroy(familyPresentationRoot);
            }
            familyPresentationRoot = null;
            familyPresentationSettled = false;
            familyPresentationElapsed = 0f;
        }
        /// <summary>
        /// Keeps the received charm shown at the nest. It is spawned at most once and removed when
        /// any condition fails.
        /// </summary>
        void UpdateKeptFamilyGift()
        {
            // A controller that does not own the save, or is disabled, shows no charm.
            if (!OwnsCurrentSave || !isActiveAndEnabled)
            {
                ClearKeptFamilyGift();
                return;
            }
            EnsureFamilySites();
            // The charm needs the gift received, Gale's nest delivered and valid sites.
            if (!state.FamilyGift.Received
                || !DradeRaSave.IsGaleNestDelivered
                || !(bool)(UnityEngine.Object)familySites
                || !familySites.IsValid)
            {
                ClearKeptFamilyGift();
                return;
            }
            // An existing charm is left as is, so this can run on every update.
            if ((bool)(UnityEngine.Object)familyKeptRoot)
            {
                return;
            }
            familyKeptRoot = UnityEngine.Object.Instantiate(familySites.Keepsake);
            familyKeptRoot.name = "Midnight · our family's kept homecoming charm";
            SceneManager.MoveGameObjectToScene(familyKeptRoot, gameObject.scene);
            HavenGiftArtProfile profile = Resources.Load<HavenGiftArtProfile>("HavenGiftArt");
            // Fits the charm to the nest point, facing the nest rotation's forward, using the art
            // profile's display stand and shelf.
            FitKeptGift(familyKeptRoot.transform, familySites.NestPoint, familySites.NestRotation * Vector3.forward,
                HavenGiftDesign.CarvedOrnament, profile.ChimeDisplayStand, profile.DisplayShelf);
            // Only the first root named "Generated" is used. If it has a "Sanctuary" child, the
            // charm moves under it while keeping its world pose; otherwise it stays at the scene
            // root.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                if (root.name != "Generated")
                {
                    continue;
                }
                Transform sanctuary = root.transform.Find("Sanctuary");
                if (sanctuary)
                {
                    familyKeptRoot.transform.SetParent(sanctuary, true);
                }
                break;
            }
        }
        void ClearKeptFamilyGift()
        {
            if ((bool)(UnityEngine.Object)familyKeptRoot)
            {
                familyKeptRoot.SetActive(false);
                UnityEngine.Object.Destroy(familyKeptRoot);
            }
            familyKeptRoot = null;
        }
        /// <summary>
        /// Null when no kept charm exists.
        /// </summary>
        public Transform KeptFamilyGiftAnchor => familyKeptRoot ? familyKeptRoot.transform : null;
        /// <summary>
        /// Gives one reused transform that points guidance to the next step of the gift. It is null
        /// when this controller does not own the save, the sites are invalid or there is no home
        /// anchor.
        /// </summary>
        public Transform FamilyGiftTarget
        {
            get
            {
                EnsureFamilySites();
                if (!OwnsCurrentSave
                    || !(bool)(UnityEngine.Object)familySites
                    || !familySites.IsValid
                    || !JourneyPlanningAnchor)
                {
                    return null;
                }
                // Created once as a child of this controller, then only moved.
                if (!familyCompass)
                {
                    familyCompass = new GameObject("Our family's gift guidance").transform;
                    familyCompass.SetParent(transform, false);
                }
                // With two or more favours the target is the nest once received, and the gathering
                // point before that.
                if (state.FamilyGift.SharedFavours >= 2)
                {
                    familyCompass.position = state.FamilyGift.Received ? familySites.NestPoint : familySites.PlayerPoint;
                }
                else
                {
                    // Before that it is the first nearby helper, or the home anchor when none is
                    // nearby.
                    HavenFriend next = NearbyFamilyHelper;
                    familyCompass.position = next == HavenFriend.Midnight
                        ? JourneyPlanningAnchor.position
                        : FernResident(next).transform.position;
                }
                return familyCompass;
            }
        }
        /// <summary>
        /// True while the `fernServings` object exists.
        /// </summary>
        public bool IsSharingFernPicnic => (bool)(UnityEngine.Object)fernServings;
        /// <summary>
        /// True only for a guest of the picnic who is inside a resident activity and whose display
        /// name parses to a friend in the journey party, with both controllers owning the save.
        /// </summary>
        public bool IsFernPicnicParticipant(DragonetteRecoveryController resident)
        {
            if (!OwnsCurrentSave
                || !IsSharingFernPicnic
                || !(bool)(UnityEngine.Object)resident
                || !fernGuests.Contains(resident)
                || !resident.IsPerformingResidentActivity
                || !(bool)(UnityEngine.Object)FernParty
                || !FernParty.OwnsCurrentSave
                || !(bool)(UnityEngine.Object)resident.Identity
                || !Enum.TryParse(resident.Identity.DisplayName, out HavenFriend friend))
            {
                return false;
            }
            return FernParty.State.Contains(friend);
        }
        /// <summary>
        /// Fern's outing is offered only after the first-family mission, with activity 19 recorded.
        /// None of the other listed occasions, stories or tasks may be running.
        /// </summary>
        bool FernAvailable
        {
            get
            {
                return !IsSharingFamilyGift
                    && !IsSharingIslandPicnic
                    && OwnsCurrentSave
                    && isActiveAndEnabled
                    && MissionTimelineController.IsComplete("first-family-empty-nests")
                    && DradeRaSave.HasCanonicalActivity(19)
                    && !HavenJourneyPartyController.HasActiveStory()
                    && !IsGaleGatheringActive
                    && !IsGaleThankYouActive
                    && !IsSharingQuietCompany
                    && !IsCraftingGift
                    && !IsPlantingGarden
                    && !IsRestoringIsland;
            }
        }
        HavenJourneyPartyController FernParty
        {
            get { return HavenJourneyPartyController.Active; }
        }
        Transform FernPlayer
        {
            get
            {
                // Looks up the tagged player again whenever the cached transform is missing or
                // destroyed.
                if (!(bool)(UnityEngine.Object)fernPlayer)
                {
                    GameObject player = GameObject.FindGameObjectWithTag("Player");
                    fernPlayer = player ? player.transform : null;
                }
                return fernPlayer;
            }
        }
        /// <summary>
        /// Null when the friend or its recovery controller is not found.
        /// </summary>
        DragonetteRecoveryController FernResident(HavenFriend friend)
        {
            DragonetteIdentity resident = FindCommunityFriend(friend);
            return resident ? resident.GetComponent<DragonetteRecoveryController>() : null;
        }
        /// <summary>
        /// Home means saved, resident at Haven, not following, and within `FernHomeRadius` of the
        /// anchor in the x–z plane. A resident 3 units away horizontally but 10 units higher still
        /// counts when the radius is 3 or more.
        /// </summary>
        bool FernAtHome(HavenFriend friend)
        {
            DragonetteRecoveryController resident = FernResident(friend);
            Transform anchor = JourneyPlanningAnchor;
            return (bool)(UnityEngine.Object)resident && resident.HasSavedResidence && resident.IsResidentAtHaven
                && !resident.IsFollowingPlayer
                && (bool)(UnityEngine.Object)anchor
                && Vector2.Distance(
                    new Vector2(resident.transform.position.x, resident.transform.position.z),
                    new Vector2(anchor.position.x, anchor.position.z)) <= FernHomeRadius;
        }
        /// <summary>
        /// Unlike `FernAtHome`, this uses full 3D distance against `journeyPlanningRadius`.
        /// </summary>
        bool NearFernHome
        {
            get { return (bool)(UnityEngine.Object)FernPlayer && (bool)(UnityEngine.Object)JourneyPlanningAnchor && Vector3.Distance(FernPlayer.position, JourneyPlanningAnchor.position) <= journeyPlanningRadius; }
        }
        bool NearFern
        {
            get
            {
                return (bool)(UnityEngine.Object)FernPlayer
                    && CanShareCompany(FindCommunityFriend(HavenFriend.Fern), FernPlayer);
            }
        }
        /// <summary>
        /// Also requires the party to own the save and to have no camp activity or swimming
        /// practice running or returning.
        /// </summary>
        bool FernPartyFree
        {
            get
            {
                return FernAvailable && (bool)(UnityEngine.Object)FernParty && FernParty.OwnsCurrentSave
                    && !FernParty.IsCampActivityActive && !FernParty.IsPractisingSwimming
                    && !FernParty.IsReturningFromSwimmingPractice;
            }
        }
        /// <summary>
        /// Fern's resident does the ground probe for any actor, whether player, helper or guest.
        /// Ground must lie within 0.4 of the actor's height, a water surface must be found there,
        /// and the ground must be more than 0.2 above it. For example, ground at 1.0 over water at
        /// 0.9 fails.
        /// </summary>
        bool FernSupported(Transform actor)
        {
            DragonetteRecoveryController resident = FernResident(HavenFriend.Fern);
            return (bool)(UnityEngine.Object)actor && (bool)(UnityEngine.Object)resident
                && resident.TryGetActivityGround(actor.position, out Vector3 ground, 0.35f)
                && Mathf.Abs(ground.y - actor.position.y) < 0.4f
                && DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(ground, out float water) && ground.y > water + 0.2f;
        }
        /// <summary>
        /// The player's dragon controller must be on the ground, neither flying nor swimming, and
        /// on supported dry ground.
        /// </summary>
        bool FernPlayerGrounded
        {
            get
            {
                return (bool)(UnityEngine.Object)FernPlayer
                    && FernPlayer.TryGetComponent(out global::WowDragonController controller)
                    && controller.IsOnGround && !controller.IsFlying && !controller.IsSwimming
                    && FernSupported(FernPlayer);
            }
        }
        /// <summary>
        /// The choices open near home when Fern is close, an outing is planned, or it was asked
        /// with no outing yet completed. A planned outing also opens them near its destination.
        /// </summary>
        public bool CanOpenFernOutingChoices
        {
            get { return FernAvailable && ((NearFernHome && (NearFern || state.FernOuting.Planned || (state.FernOuting.Asked && state.FernOuting.CompletedOutings == 0))) || (state.FernOuting.Planned && NearFernDestination)); }
        }
        public bool CanAskFernOuting
        {
            // Asking is possible only once, while the party is free and the player is both near
            // home and near Fern.
            get { return FernPartyFree && NearFernHome && NearFern && !state.FernOuting.Asked; }
        }
    }
}
