/*
 * Gates and describes a fixed set of eleven optional Haven missions identified by string ids.
 * Unlocked decides from live controllers and save flags whether a mission may appear, Satisfied
 * decides from a HavenOccasionsState whether it is done, and TryGetCompassTarget picks a scene
 * transform and label to guide the player. Most completion checks require both a finished receipt
 * and a compact memory entry whose last day and party equal that receipt's day and company, so the
 * two records must be written together. Both Unlocked and TryGetCompassTarget depend on
 * HavenOccasionController.Active holding a non-null State.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>Optional mission anchors for places already established in Haven.</summary>
    public static class HavenIslandMissions
    {
        public const string TraditionsId = "haven-our-own-traditions";
        public const string FamilyGiftId = "haven-family-gift-midnight";
        public const string PicnicId = "haven-invitation-across-water";
        public const string PersonalId = "haven-birthday-we-didnt-know";
        public const string MeetingId = "haven-other-islands-answer";
        public const string KeepsakeId = "haven-carry-warmth-home";
        public const string MarkerId = "haven-stone-with-story";
        public const string MountainId = "haven-warm-mountain";
        public const string RestorationId = "haven-place-to-return-to";
        public const string FernId = "haven-fern-deserves-day-out";
        public const string BreakfastId = "haven-breakfast-before-world-wakes";

        /// <summary>
        /// Membership test that rejects foreign ids before any per-mission logic; Satisfied does
        /// not call it, but its final check on MeetingId makes unknown ids false anyway.
        /// </summary>
        public static bool Contains(string id) =>
            id == TraditionsId || id == FamilyGiftId || id == PicnicId ||
            id == PersonalId || id == KeepsakeId || id == MarkerId ||
            id == MountainId || id == MeetingId || id == RestorationId ||
            id == BreakfastId || id == FernId;

        public static bool Unlocked(string id)
        {
            // Every mission is hidden until the "first-family-empty-nests" timeline mission is
            // complete and an active occasion controller with state exists; the Unity bool test on
            // Active also treats a destroyed controller as absent.
            if (!Contains(id) ||
                !MissionTimelineController.IsComplete(
                    "first-family-empty-nests") ||
                !HavenOccasionController.Active ||
                HavenOccasionController.Active.State == null)
            {
                return false;
            }

            // Traditions needs both the canonical activity check that alone unlocks Fern and a
            // non-negative family gift invitation day.
            if (id == TraditionsId)
            {
                return DradeRaSave.HasCanonicalActivity(19) &&
                       HavenOccasionController.Active.State
                           .FamilyGiftInvitationDay >= 0;
            }

            if (id == FamilyGiftId)
            {
                return HavenOccasionController.Active.State.FamilyGiftInvitationDay >= 0;
            }

            // Picnic unlocks as soon as one restoration stage is complete, without checking the
            // meeting.
            if (id == PicnicId)
            {
                return HavenOccasionController.Active.State
                           .IslandRestoration.CompletedCount > 0;
            }

            if (id == PersonalId)
            {
                // A missing friend or missing recovery controller yields null through ?., and null
                // == true is false, so the mission stays locked rather than throwing.
                DragonetteIdentity glimmer =
                    HavenOccasionController.Active.FindCommunityFriend(
                        HavenFriend.Glimmer);
                return glimmer != null &&
                       glimmer.GetComponent<DragonetteRecoveryController>()
                           ?.HasSavedResidence == true;
            }

            if (id == KeepsakeId)
            {
                DragonetteIdentity blaze =
                    HavenOccasionController.Active.FindCommunityFriend(
                        HavenFriend.Blaze);
                return blaze != null &&
                       blaze.GetComponent<DragonetteRecoveryController>()
                           ?.HasSavedResidence == true;
            }

            // Marker and Mountain unlock on the same condition, learning the warm mountain
            // approach.
            if (id == MarkerId)
            {
                return HavenOccasionController.Active.State
                    .WarmMountain.LearnedApproach;
            }

            if (id == MountainId)
            {
                return HavenOccasionController.Active.State
                    .WarmMountain.LearnedApproach;
            }

            if (id == FernId)
            {
                return DradeRaSave.HasCanonicalActivity(19);
            }

            if (id == BreakfastId)
            {
                // Breakfast depends only on the camp's first visit beyond the shared gate above.
                return HavenCampVisitController.HasFirstVisit;
            }

            if (id == MeetingId)
            {
                return HavenOccasionController.Active.State
                    .IslandMeeting.Found;
            }

            // Contains has already passed and every other id returned above, so only RestorationId
            // reaches here; it unlocks once the island meeting is matched.
            return HavenOccasionController.Active.State.IslandMeeting.Matched;
        }

        /// <summary>
        /// Ids are compared in turn; an id that matches no branch reaches the final expression,
        /// whose id == MeetingId test returns false for it. A null state makes every mission
        /// unsatisfied.
        /// </summary>
        public static bool Satisfied(string id, HavenOccasionsState state)
        {
            if (id == TraditionsId)
            {
                return state != null && state.CommunityTraditions.Chosen;
            }

            if (id == FamilyGiftId)
            {
                // The memory's party is compared with byte.MaxValue rather than with a company
                // recorded on the gift receipt, so the memory must be written with that exact
                // value.
                return state != null && state.FamilyGift.Received &&
                       state.HasMemory(HavenMemoryKind.MidnightFamilyGift) &&
                       state.LastMemoryDay(
                           HavenMemoryKind.MidnightFamilyGift) ==
                           state.FamilyGift.ReceivedDay &&
                       state.LastMemoryParty(
                           HavenMemoryKind.MidnightFamilyGift) ==
                           byte.MaxValue;
            }

            if (id == PicnicId)
            {
                return state != null && state.IslandPicnic.CompletedVisits > 0 &&
                       state.HasMemory(HavenMemoryKind.IslandPicnic);
            }

            if (id == PersonalId)
            {
                return state != null && state.PersonalTradition.Completed;
            }

            if (id == KeepsakeId)
            {
                return state != null && state.VolcanoKeepsake.DistinctGifts > 0;
            }

            if (id == MarkerId)
            {
                // Pattern repeated below: the receipt must be complete and the latest memory of
                // the matching kind must carry the same day and company, so a receipt without its
                // memory, or a memory from a different visit, leaves the mission unsatisfied.
                return state != null && state.MountainMarker.Completed &&
                       state.HasMemory(
                           HavenMemoryKind.VolcanoMeetingMarker) &&
                       state.LastMemoryDay(
                           HavenMemoryKind.VolcanoMeetingMarker) ==
                           state.MountainMarker.ViewpointDay &&
                       state.LastMemoryParty(
                           HavenMemoryKind.VolcanoMeetingMarker) ==
                           state.MountainMarker.ViewpointCompany;
            }

            if (id == MountainId)
            {
                return state != null && state.WarmMountain.Completed &&
                       state.HasMemory(
                           HavenMemoryKind.FirstVolcanoTrip) &&
                       state.LastMemoryDay(
                           HavenMemoryKind.FirstVolcanoTrip) ==
                           state.WarmMountain.RestDay &&
                       state.LastMemoryParty(
                           HavenMemoryKind.FirstVolcanoTrip) ==
                           state.WarmMountain.RestCompany;
            }

            if (id == FernId)
            {
                return state != null && state.FernOuting.CompletedOutings > 0 &&
                       state.HasMemory(HavenMemoryKind.FernDayOut) &&
                       state.LastMemoryDay(HavenMemoryKind.FernDayOut) ==
                           state.FernOuting.LastDay &&
                       state.LastMemoryParty(HavenMemoryKind.FernDayOut) ==
                           state.FernOuting.LastCompany;
            }

            if (id == BreakfastId)
            {
                // Breakfast completion reads the camp visit controller's state instead of the
                // occasion state, and only while that controller is active and owns the current
                // save; state is still required for the memory check.
                if (state == null || !HavenCampVisitController.Active ||
                    !HavenCampVisitController.Active.OwnsCurrentSave)
                {
                    return false;
                }
                var breakfast = HavenCampVisitController.Active.State;
                return breakfast?.HasDawnBreakfast == true &&
                       state.HasMemory(HavenMemoryKind.DawnBreakfast) &&
                       state.LastMemoryDay(HavenMemoryKind.DawnBreakfast) ==
                           breakfast.LatestBreakfastDay &&
                       state.LastMemoryParty(HavenMemoryKind.DawnBreakfast) ==
                           breakfast.LatestBreakfastParty;
            }

            if (id == RestorationId)
            {
                return state != null && state.IslandRestoration.CompletedCount > 0 &&
                       state.HasMemory(
                           HavenMemoryKind.RestoredGatheringPlace) &&
                       state.LastMemoryDay(
                           HavenMemoryKind.RestoredGatheringPlace) ==
                           state.IslandRestoration.LastDay &&
                       state.LastMemoryParty(
                           HavenMemoryKind.RestoredGatheringPlace) ==
                           state.IslandRestoration.LastCompany;
            }

            // Example: a meeting matched on day 12 with company 0x0B is satisfied only if the last
            // IslandMeetingMark memory has day 12 and party 0x0B.
            return id == MeetingId && state != null &&
                   state.IslandMeeting.Matched &&
                   state.HasMemory(HavenMemoryKind.IslandMeetingMark) &&
                   state.LastMemoryDay(HavenMemoryKind.IslandMeetingMark) ==
                       state.IslandMeeting.MatchedDay &&
                   state.LastMemoryParty(HavenMemoryKind.IslandMeetingMark) ==
                       state.IslandMeeting.MatchedCompany;
        }

        public static bool TryGetCompassTarget(
            string id,
            out Transform target,
            out string label)
        {
            // Outputs are set before any early return so callers receive null and an empty label
            // on every failure path that returns here.
            target = null;
            label = string.Empty;
            HavenOccasionController haven = HavenOccasionController.Active;
            // The haven controller is required even for the breakfast branch, which otherwise uses
            // the camp controller.
            if (!Contains(id) || !haven || haven.State == null)
            {
                return false;
            }

            if (id == TraditionsId)
            {
                target = haven.CommunityTraditionMealTarget;
                label = "Haven · choose a tradition over supper";
            }
            else if (id == FamilyGiftId)
            {
                target = haven.FamilyGiftTarget;
                // Labels change with progress; here two or more shared favours switch the prompt
                // to the surprise.
                label = haven.State.FamilyGift.SharedFavours >= 2
                    ? "Haven · our family’s surprise"
                    : "Haven · our friends’ little favours";
            }
            else if (id == PicnicId)
            {
                target = haven.IslandRestorationAnchor;
                label = "Birchrest · enjoy our restored grove";
            }
            else if (id == PersonalId)
            {
                target = haven.PersonalTraditionTarget;
                label = "Glimmer · our chosen welcome tradition";
            }
            else if (id == KeepsakeId)
            {
                target = haven.VolcanoKeepsakeTarget;
                // Nested choice: carrying a keepsake comes first, then available stones, else the
                // path where a stone can be found.
                label = haven.State.VolcanoKeepsake.IsCarrying
                    ? "Haven · give our mountain keepsake"
                    : haven.State.VolcanoKeepsake.AvailableStones > 0
                        ? "Violet · make our chosen gift at Haven"
                        : "Violet · fallen stone on the cool outer path";
            }
            else if (id == MarkerId)
            {
                target = haven.MountainMarkerTarget;
                label = haven.State.MountainMarker.Interpreted
                    ? "Glimmer · the travellers’ terrace carvings"
                    : "Glimmer · the shaded-path welcome marker";
            }
            else if (id == MountainId)
            {
                target = haven.WarmMountainTarget;
                label = haven.State.WarmMountain.ReadWarnings
                    ? "Blaze · our chosen cool rest"
                    : "Blaze · learn the outer mountain path";
            }
            else if (id == FernId)
            {
                target = haven.FernOutingTarget;
                label = haven.State.FernOuting.HasPaidMeal
                    ? "Haven · bring Fern home"
                    : haven.State.FernOuting.Planned
                        ? "Fern · our chosen gentle outing"
                        : "Fern · share the care and choose a day out";
            }
            else if (id == BreakfastId)
            {
                HavenCampVisitController breakfast =
                    HavenCampVisitController.Active;
                if (!breakfast || !breakfast.OwnsCurrentSave)
                {
                    return false;
                }
                // While dawn breakfast runs, both outputs come from the camp controller's static
                // TryGetCompassTarget and its result is returned directly, skipping the final null
                // check below.
                if (breakfast.IsDawnBreakfastActive)
                {
                    return HavenCampVisitController.TryGetCompassTarget(
                        out target, out label);
                }
                target = breakfast.CampProject.transform;
                label = "Pinewatch · choose our dawn breakfast with Tide";
            }
            else if (id == RestorationId)
            {
                target = haven.IslandRestorationAnchor;
                label = "Birchrest · restore our grove with Violet and Rosie";
            }
            else if (haven.State.IslandMeeting.Interpreted)
            {
                // Contains guarantees only MeetingId reaches these last two branches; once the
                // meeting is interpreted the compass points to the meeting anchor, otherwise to
                // Glimmer, whose transform is null if that friend is not found.
                target = haven.IslandMeetingAnchor;
                label = "Birchrest · the matching meeting mark";
            }
            else
            {
                target = haven.FindCommunityFriend(HavenFriend.Glimmer)?.transform;
                label = "Glimmer · read the Pinewatch find together";
            }

            // Uses Unity's overloaded equality, so a destroyed target also counts as missing and
            // the method returns false with the label already set.
            return target != null;
        }
    }
}
