/*
 * Defines the ids of eight mission steps and, for each, when it unlocks, when it counts as done,
 * and where the compass should point next. Unlocked forms a chain. The campfire step depends on an
 * outside camp mission, and the calendar step depends on "first-family-empty-nests". The secret
 * step follows the calendar, and all the rest follow the secret. Satisfied and TryGetCompassTarget
 * read live controller singletons and the shared occasions state. Each id is handled by its own
 * branch, with NextFriend covering the calendar and secret steps.
 */
using DradeRa.Missions;
using DradeRa.Atmosphere;
using System;
using UnityEngine;

namespace DradeRa.Community
{
    public static class HavenBirthdayMissions
    {
        public const string CalendarId = "haven-something-worth-celebrating";
        public const string SecretId = "haven-secret-for-gale";
        public const string JourneyId = "haven-whos-coming";
        public const string ShoreId = "haven-what-the-tide-leaves";
        public const string FlowersId = "haven-flowers-that-hear-the-wind";
        public const string GiftId = "haven-made-for-someone";
        public const string BirthdayId = "haven-gales-kind-of-birthday";
        public const string CampfireId = "haven-around-the-campfire";
        public static bool Contains(string id) => id == CalendarId || id == SecretId || id == JourneyId || id == ShoreId || id == FlowersId || id == GiftId || id == BirthdayId || id == CampfireId;
        /// <summary>
        /// Ids outside the set fall to the final branch, where Contains returns false. The campfire
        /// step needs both the timeline completion and the camp project's saved completion.
        /// </summary>
        public static bool Unlocked(string id) => id == CampfireId ? MissionTimelineController.IsComplete("moonlight-communal-camp") && MoonlightCommunalCampProject.HasSavedCompletion : id == CalendarId ? MissionTimelineController.IsComplete("first-family-empty-nests") : id == SecretId ? MissionTimelineController.IsComplete(CalendarId) : Contains(id) && MissionTimelineController.IsComplete(SecretId);
        public static bool Satisfied(string id, HavenOccasionsState state)
        {
            // The campfire step is checked before the null-state guard because it reads the active
            // camp visit, not the passed state.
            if (id == CampfireId) return HavenCampVisitController.Active && HavenCampVisitController.Active.State != null && HavenCampVisitController.Active.State.HasCampfireStory;
            if (state == null) return false;
            // A zero LatestBirthdayYear means no birthday has been recorded yet. Only then is
            // Gale's celebration looked up for that year.
            if (id == BirthdayId) return state.Workshop.LatestBirthdayYear > 0 && state.HasCelebrated(HavenFriend.Gale, state.Workshop.LatestBirthdayYear);
            if (id == JourneyId) return state.Workshop.HasJourneyChoice;
            if (id == GiftId) return state.HasPersonalGift;
            if (id == ShoreId) return state.Workshop.HasShoreOuting;
            if (id == FlowersId) return state.Workshop.WindFlowersDiscovered;
            if (id == CalendarId) return state.Workshop.HasBelongingConversation(HavenFriend.Fern) && state.Workshop.HasBelongingConversation(HavenFriend.Gale) && state.HasChosenDate(HavenFriend.Gale);
            // The secret step needs Gale's gift conversation plus at least one of Rosie, Tide or
            // Violet. Any unknown id returns false here.
            return id == SecretId && state.Workshop.HasGiftConversation(HavenFriend.Gale) && (state.Workshop.HasGiftConversation(HavenFriend.Rosie) || state.Workshop.HasGiftConversation(HavenFriend.Tide) || state.Workshop.HasGiftConversation(HavenFriend.Violet));
        }
        /// <summary>
        /// For the calendar the order is Fern, then Gale. For every other id it is Gale, then Tide.
        /// The state is dereferenced without a check, so it must not be null.
        /// </summary>
        public static HavenFriend NextFriend(string id, HavenOccasionsState state) => id == CalendarId ? (state.Workshop.HasBelongingConversation(HavenFriend.Fern) ? HavenFriend.Gale : HavenFriend.Fern) : (state.Workshop.HasGiftConversation(HavenFriend.Gale) ? HavenFriend.Tide : HavenFriend.Gale);
        public static bool TryGetCompassTarget(string id, out Transform target, out string label)
        {
            target = null; label = string.Empty; HavenOccasionController hub = HavenOccasionController.Active;
            // Label and target may already be set when false is returned later. A return of target
            // uses Unity's Transform-to-bool conversion, which is false when the transform is
            // missing or destroyed.
            if (!Contains(id) || !hub || hub.State == null) return false;
            if (id == CampfireId)
            {
                var camp = HavenCampVisitController.Active;
                if (!camp || !camp.OwnsCurrentSave) return false;
                // The camp controller's own target takes priority. The fallback depends on whether
                // the party is away at Pinewatch or still at Haven.
                if (HavenCampVisitController.TryGetCompassTarget(out target, out label)) return true;
                if (camp.State.IsAway) { target = camp.CampProject.transform; label = "Pinewatch · our campfire company"; }
                else { target = hub.JourneyPlanningAnchor; label = "Haven · invite friends for a camping night"; }
                return target;
            }
            if (id == BirthdayId)
            {
                // A pending thank-you target from the occasion controller overrides pointing at
                // Gale.
                if (HavenOccasionController.TryGetGaleThankYouCompassTarget(out target, out label)) return true;
                target = hub.FindCommunityFriend(HavenFriend.Gale)?.transform; label = "Gale · our birthday gathering · K"; return target;
            }
            if (id == JourneyId)
            {
                target = hub.JourneyPlanningAnchor; label = "Haven · choose our company and destination";
                // Until the keeper's offer has been heard, the compass sends the player to Fern
                // instead of the planning anchor.
                if (!hub.State.Workshop.KeeperOfferHeard) { target = hub.FindCommunityFriend(HavenFriend.Fern)?.transform; label = "Fern · a gentle outing"; }
                return target;
            }
            if (id == GiftId)
            {
                // Before a present exists, the gift step leads to Violet. Afterwards it leads to
                // whoever the workshop records as recipient.
                HavenFriend recipient = hub.State.Workshop.HasPresent ? hub.State.Workshop.Recipient : HavenFriend.Violet;
                target = hub.FindCommunityFriend(recipient)?.transform; label = hub.State.Workshop.HasPresent ? recipient + " · give your personal present" : "Violet · make a gift together"; return target;
            }
            if (id == FlowersId)
            {
                HavenJourneyPartyController party = HavenJourneyPartyController.Active;
                // The flowers step moves through three stages: invite Rosie into the party, plant
                // at home once the garden is learned, then follow the island anchor.
                if (!party || party.State == null || !party.State.Contains(HavenFriend.Rosie)) { target = hub.FindCommunityFriend(HavenFriend.Rosie)?.transform; label = "Rosie · invite to the island breeze"; }
                else if (hub.State.Workshop.GardenLearned && !hub.State.Workshop.GardenPlanted) { target = hub.HomeFlowerAnchor; label = "Haven · plant with Rosie"; }
                else { target = hub.IslandFlowerAnchor; label = "Pinewatch · follow the windflowers"; }
                return target;
            }
            if (id == ShoreId)
            {
                HavenJourneyPartyController party = HavenJourneyPartyController.Active;
                // With Tide in the party, the first of three shore anchors that exists and that
                // the workshop allows for today's calendar day wins. The day comes from the active
                // day-night controller.
                if (party && party.State != null && party.State.Contains(HavenFriend.Tide))
                    for (int i = 0; i < 3; i++)
                        if (hub.ShoreFindAnchor(i) && hub.State.Workshop.CanConsiderShoreFind(FantasyDayNightController.Active.CalendarDate.TotalDays, i))
                        { target = hub.ShoreFindAnchor(i); label = "Shoreline · explore with Tide"; return true; }
                target = hub.FindCommunityFriend(HavenFriend.Tide)?.transform; label = "Tide · invite to the shoreline"; return target;
            }
            // Only the calendar and secret ids reach this point, and hub.State is non-null because
            // of the earlier guard.
            HavenFriend friend = NextFriend(id, hub.State);
            target = hub.FindCommunityFriend(friend)?.transform;
            label = id == CalendarId ? friend + " · belonging and chosen day" : friend + " · Gale's favourite things"; return target;
        }
    }
}
