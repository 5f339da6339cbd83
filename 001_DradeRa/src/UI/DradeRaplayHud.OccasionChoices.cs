/*
 * Draws the calendar HUD pages for community occasions: Gale's birthday gathering and thank-you
 * flight, shoreline finds with Tide, wind flowers with Rosie, the Halloween lantern evening, and
 * the island meeting, restoration and picnic choices. Each Draw method reads state from the active
 * HavenOccasionController or HalloweenEvening and turns guard properties into GUI.enabled gates,
 * so a button can only be clicked when its condition holds. A click usually closes the calendar
 * first and then calls a Try method on the controller. When the attempt fails, or its outcome
 * should be shown, the calendar is reopened with occasionsOpen, occasionDraftLoaded and
 * occasionFeedback set. The Gale and wind-flower sections use fixed y positions inside a shared
 * occasions scroll content, which is why TryOpenGaleThankYouChoices scrolls to 2790. Each page
 * saves GUI.enabled into wasEnabled first and restores it before its closing labels.
 */
using System;
using UnityEngine;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        /// <summary>
        /// Draws the birthday gathering block from y 2400 to about 2760 of the occasions scroll
        /// content. The status line comes from a fixed priority: sharing the meal, then active but
        /// not settled, then the workshop BirthdayPhase (Missing, Invited, MealShared, anything
        /// later). Each button below has its own gate built from controller flags and that phase.
        /// </summary>
        private void DrawGaleGatheringChoices(float width, DradeRa.Community.HavenOccasionController owner, DradeRa.Community.HavenOccasionsState state)
        {
            UnityEngine.GUI.Label(new Rect(0, 2400, width, 28f), "Gale's kind of birthday", OccasionBodyStyle);
            var workshop = state.Workshop;
            bool active = owner.IsGaleGatheringActive;
            // Only HavenBirthdayPlace.Pinewatch gives the eastern-grass wording. Every other place
            // value reads as the Haven pavilion.
            string placeName = workshop.BirthdayPlace == DradeRa.Community.HavenBirthdayPlace.Pinewatch
                ? "Pinewatch's eastern grass" : "the Haven pavilion";
            // Sharing the meal is tested before the phase, so it hides the phase text while it
            // lasts. Example: a gathering that is active and settled, not sharing, with phase
            // Invited and a meal cost of 3 shows the invitation with the party list and "Bring 3
            // cooked fish".
            string status = owner.IsSharingGaleMeal
                ? "Sharing our meal. Close the calendar to enjoy this time together."
                : (active && !owner.IsGaleGatheringSettled
                    ? "Our company is finding their places. Close the calendar so they can walk over."
                    : (workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.Missing
                        ? "Choose Gale's day above. Invite Gale and up to two other friends, then meet beneath the pavilion or on Pinewatch's eastern grass near the boulder."
                        : workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.Invited
                            ? $"Our invitation: {placeName}, with {GiftJourneyCompany(workshop.BirthdayParty)}. Bring {workshop.BirthdayMealCost} cooked fish, one for each of us."
                            : (workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.MealShared
                                ? "Our meal is remembered. Give Gale the personal present, or remember the one you already gave this year."
                                : "Gale has kept the present and has a favourite route to share with the company.")));
            UnityEngine.GUI.Label(new Rect(0, 2437, width, 96f), status, OccasionSmallStyle);
            // Each gate below is ANDed with the saved value, so a caller that drew this section
            // disabled keeps every button disabled.
            bool wasEnabled = UnityEngine.GUI.enabled;
            // The place buttons work only while no gathering is active and the
            // "haven-made-for-someone" mission is unlocked.
            UnityEngine.GUI.enabled = wasEnabled && !active && DradeRa.Community.HavenBirthdayMissions.Unlocked("haven-made-for-someone");
            // Two half-width buttons share one row. Index 0 is Haven at x 0, and index 1 is
            // Pinewatch at x width/2. The 6-pixel shortfall leaves a gap between them.
            for (int index = 0; index < 2; index++)
            {
                var place = index == 0 ? DradeRa.Community.HavenBirthdayPlace.Haven : DradeRa.Community.HavenBirthdayPlace.Pinewatch;
                string label = index == 0 ? "Gather at Haven" : "Meet for the island picnic";
                if (UnityEngine.GUI.Button(new Rect(index * width / 2f, 2540, width / 2f - 6f, 36f), label, OccasionButtonStyle))
                {
                    // The calendar is closed before the attempt. On failure it is reopened on the
                    // occasions page with the draft marked as loaded, so the requirement message
                    // in occasionFeedback is visible straight away.
                    SetCalendarOpen(false);
                    if (!owner.TryBeginGaleGathering(place)) { SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true; occasionFeedback = "Meet at the chosen place with nearby, free, invited Gale and friends. After sharing the meal, we keep this company and place for our day."; }
                }
            }
            // The meal button needs a settled gathering that is not already sharing, phase
            // Invited, and enough cooked fish. The negated less-than means the inventory must be
            // at least the cost. With a cost of 3, an inventory of 3 enables the button and 2 does
            // not.
            UnityEngine.GUI.enabled = wasEnabled && owner.IsGaleGatheringSettled && !owner.IsSharingGaleMeal && workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.Invited && !(DradeRaSave.CookedFishInventory < workshop.BirthdayMealCost);
            if (UnityEngine.GUI.Button(new Rect(0, 2585, width / 2f - 6f, 36f), "Share our prepared meal", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                // Unlike a failed place choice, a failed meal share leaves the calendar closed.
                // Only occasionFeedback changes, and it shows the next time the page is drawn.
                if (!owner.TryShareGaleGatheringMeal()) occasionFeedback = "Let everyone settle nearby with one cooked fish each.";
            }
            // Giving the present needs phase MealShared and either a personal gift tracked in the
            // occasions state or a workshop present whose Recipient is Gale.
            UnityEngine.GUI.enabled = wasEnabled && owner.IsGaleGatheringSettled && workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.MealShared && (state.HasPersonalGiftForGaleGathering || (workshop.HasPresent && workshop.Recipient == DradeRa.Community.HavenFriend.Gale));
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 2585, width / 2f - 6f, 36f), "Give Gale the present", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryGiveGaleGatheringPresent()) occasionFeedback = "Bring Gale's personal present for this year's occasion.";
            }
            // Leaving is possible whenever a gathering is active. EndGaleGathering runs without
            // closing the calendar, so the new feedback shows at once.
            UnityEngine.GUI.enabled = wasEnabled && active;
            if (UnityEngine.GUI.Button(new Rect(0, 2630, width / 2f - 6f, 36f), "Leave the gathering for now", OccasionButtonStyle))
            {
                owner.EndGaleGathering();
                occasionFeedback = "Your company can follow again. A shared meal stays remembered.";
            }
            // Clearing the invitation needs phase Invited and no active gathering. The bool
            // returned by TryCancelUnpaidGaleGathering picks which message is stored.
            UnityEngine.GUI.enabled = wasEnabled && !active && workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.Invited;
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 2630, width / 2f - 6f, 36f), "Change our unpaid invitation", OccasionButtonStyle))
                occasionFeedback = owner.TryCancelUnpaidGaleGathering() ? "Invitation cleared. Choose your company and place again." : "A shared meal keeps its original company.";
            // Restored before the feedback label so that later drawing is not left disabled.
            UnityEngine.GUI.enabled = wasEnabled;
            UnityEngine.GUI.Label(new Rect(0, 2680, width, 80f), occasionFeedback, OccasionSmallStyle);
        }

        /// <summary>
        /// Jumps the HUD straight to the thank-you section of Gale's occasion page. This happens
        /// only when the active controller owns the current save, the phase is ThankYouOffered, and
        /// the controller reports a HUD prompt (the prompt value is discarded). When it returns
        /// false, no HUD field has been changed.
        /// </summary>
        private bool TryOpenGaleThankYouChoices()
        {
            var owner = DradeRa.Community.HavenOccasionController.Active;
            // Unity's bool conversion on the controller is false both for null and for a destroyed
            // object.
            if (!owner || !owner.OwnsCurrentSave ||
                owner.State.Workshop.BirthdayPhase != DradeRa.Community.GaleBirthdayPhase.ThankYouOffered)
                return false;
            if (!owner.TryGetHudPrompt(out GameplayHudPrompt _)) return false;
            SetCalendarOpen(true);
            occasionsOpen = true;
            occasionFriend = DradeRa.Community.HavenFriend.Gale;
            // This flag is cleared here, whereas the failure paths in the Draw methods set it to
            // true.
            occasionDraftLoaded = false;
            // 2790 is the y where DrawGaleThankYouChoices starts its header, so the thank-you
            // block opens at the top of the view.
            occasionScroll = new Vector2(0f, 2790f);
            return true;
        }

        /// <summary>
        /// Draws the thank-you block from y 2790. The status line follows this priority: flying
        /// (the text depends on the chosen route), then thank-you active, then phase
        /// ThankYouOffered, then a remembered earlier year (LatestBirthdayYear above 0, naming the
        /// stored route), and finally the introduction.
        /// </summary>
        private void DrawGaleThankYouChoices(float width, DradeRa.Community.HavenOccasionController owner, DradeRa.Community.HavenOccasionsState state)
        {
            UnityEngine.GUI.Label(new Rect(0, 2790, width, 28f), "A favourite route, shared", OccasionBodyStyle);
            string status = owner.IsGaleThankYouFlying
                ? (owner.GaleThankYouChoice == DradeRa.Community.GaleBirthdayRouteChoice.FlyTogether
                    ? "Soar beside Gale through the five turns of her route. Then land with our friends at the viewpoint."
                    : "Stay at the viewpoint with our friends and watch Gale's flight. Close the calendar to share this time.")
                : (owner.IsGaleThankYouActive ? "When everyone settles, choose to fly alongside Gale or enjoy the view with the company below. Both can become our birthday memory."
                : (state.Workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.ThankYouOffered ? "Follow the compass with the same company to Gale's outdoor viewpoint. The meal and personal present stay remembered."
                : (state.Workshop.LatestBirthdayYear > 0 ? "Our last birthday is remembered: " + (state.Workshop.LatestBirthdayRoute == DradeRa.Community.GaleBirthdayRouteChoice.FlyTogether ? "soaring together" : "watching with the ground company") + ". Another year can bring different preparations." : "After sharing the meal and present, Gale offers her favourite short flight. Friends who stay below have their own welcoming viewpoint.")));
            UnityEngine.GUI.Label(new Rect(0, 2825, width, 96f), status, OccasionSmallStyle);
            bool wasEnabled = UnityEngine.GUI.enabled;
            // Hearing the thank-you needs a settled gathering, no thank-you already active, and
            // phase PresentShared.
            UnityEngine.GUI.enabled = wasEnabled && owner.IsGaleGatheringSettled && !owner.IsGaleThankYouActive && state.Workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.PresentShared;
            if (UnityEngine.GUI.Button(new Rect(0, 2930, width / 2f - 6f, 36f), "Hear Gale's thank-you", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryOfferGaleThankYou()) { SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true; occasionFeedback = "Gather after the meal and present. Gale shares the flight she has learned with you."; }
            }
            // The viewpoint can be started only in phase ThankYouOffered, and only while no
            // gathering is active.
            UnityEngine.GUI.enabled = wasEnabled && !owner.IsGaleGatheringActive && state.Workshop.BirthdayPhase == DradeRa.Community.GaleBirthdayPhase.ThankYouOffered;
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 2930, width / 2f - 6f, 36f), "Settle at the viewpoint", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryBeginGaleViewpoint()) { SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true; occasionFeedback = "Meet at the compass viewpoint with the same nearby, free invited company."; }
            }
            // This gate serves both route buttons, because nothing reassigns GUI.enabled before
            // the second one. A route can be picked only while the thank-you is active and settled
            // and no route has been chosen yet (None).
            UnityEngine.GUI.enabled = wasEnabled && owner.IsGaleThankYouActive && owner.IsGaleGatheringSettled && owner.GaleThankYouChoice == DradeRa.Community.GaleBirthdayRouteChoice.None;
            if (UnityEngine.GUI.Button(new Rect(0, 2980, width / 2f - 6f, 36f), "Fly alongside Gale", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryStartGaleThankYou(DradeRa.Community.GaleBirthdayRouteChoice.FlyTogether))
                    occasionFeedback = "Stand at the viewpoint with everyone settled, then use your learned flight to follow Gale.";
            }
            // Same gate as the fly button. GroundViewpoint is passed instead of FlyTogether.
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 2980, width / 2f - 6f, 36f), "Watch with our friends", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryStartGaleThankYou(DradeRa.Community.GaleBirthdayRouteChoice.GroundViewpoint))
                    occasionFeedback = "Stand at the viewpoint with everyone settled to enjoy the flight together.";
            }
            // Remembering needs a chosen route, a flight that is no longer in progress, and a
            // settled company. A failure reopens the page with the completion rules as feedback.
            UnityEngine.GUI.enabled = wasEnabled && owner.IsGaleThankYouActive && !owner.IsGaleThankYouFlying && owner.IsGaleGatheringSettled && owner.GaleThankYouChoice != DradeRa.Community.GaleBirthdayRouteChoice.None;
            if (UnityEngine.GUI.Button(new Rect(0, 3030, width / 2f - 6f, 36f), "Remember our birthday together", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryRememberGaleBirthday()) { SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true; occasionFeedback = "Enjoy the ground view for eight shared seconds, or fly through all five turns alongside Gale, then land and gather at the viewpoint."; }
            }
            UnityEngine.GUI.enabled = wasEnabled && owner.IsGaleThankYouActive;
            // Uses the same EndGaleGathering call as the gathering's leave button.
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 3030, width / 2f - 6f, 36f), "Leave the viewpoint for now", OccasionButtonStyle))
            {
                owner.EndGaleGathering();
                occasionFeedback = "Gale will land safely. Our meal and present stay remembered. Meet again with this company.";
            }
            UnityEngine.GUI.enabled = wasEnabled;
            UnityEngine.GUI.Label(new Rect(0, 3080, width, 90f), occasionFeedback, OccasionSmallStyle);
        }
        /// <summary>
        /// Draws the shoreline block at y 1300. Only one find is offered at a time, and the two
        /// buttons act on that single index.
        /// </summary>
        private void DrawShoreChoices(float width, DradeRa.Community.HavenOccasionController owner, DradeRa.Community.HavenOccasionsState state)
        {
            UnityEngine.GUI.Label(new Rect(0, 1300, width, 28f), "What the tide leaves behind", OccasionBodyStyle);
            // Scans the three find slots and keeps the first that CanInspectShoreFind accepts.
            // Example: slot 0 is refused and slot 1 accepted, so availableFind is 1 and slot 2 is
            // never checked. If no slot is accepted, the value stays -1.
            int availableFind = -1;
            for (int index = 0; index < 3; index++)
                if (owner.CanInspectShoreFind(index)) { availableFind = index; break; }
            // With no find, the text invites Tide out. A Shell material gets the chime text, and
            // any other material gets the driftwood text.
            UnityEngine.GUI.Label(new Rect(0, 1335, width, 70f), availableFind < 0 ? "Invite Tide and explore the sandy Haven shoreline together. Come close to a shell or a piece of driftwood, then choose whether to keep it or leave it where it belongs. A new day brings different finds." : (owner.ShoreFindMaterial(availableFind) == DradeRa.Community.HavenGiftMaterial.Shell ? "Tide notices the ridges on this shell. It could sound lovely in a chime, or stay here among the little shoreline treasures." : "A small weathered branch has washed ashore. It could become a carved reminder of the outing, or stay for another wanderer to notice."), OccasionSmallStyle);
            bool wasEnabled = UnityEngine.GUI.enabled;
            // Both buttons are disabled while availableFind is -1, so a click does not send that
            // index to TryChooseShoreFind.
            UnityEngine.GUI.enabled = wasEnabled && availableFind >= 0;
            if (UnityEngine.GUI.Button(new Rect(0, 1420, width / 2f - 6f, 36f), "Keep for a personal gift", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                // true means keep the find. The calendar is reopened whether or not the choice
                // succeeds, because the outcome is reported through occasionFeedback.
                bool kept = owner.TryChooseShoreFind(availableFind, true);
                SetCalendarOpen(true);
                occasionsOpen = true; occasionDraftLoaded = true;
                occasionFeedback = kept ? "A find from your outing with Tide, kept for a gift." : "This find is unavailable, or your material pouch is full.";
            }
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 1420, width / 2f - 6f, 36f), "Leave where it belongs", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                // false means leave the find on the beach. It uses the same reopen-and-report
                // pattern as the keep button.
                bool left = owner.TryChooseShoreFind(availableFind, false);
                SetCalendarOpen(true);
                occasionsOpen = true; occasionDraftLoaded = true;
                occasionFeedback = left ? "The find stays on the beach. Tide remembers this outing too." : "Return to the find with Tide nearby.";
            }
            UnityEngine.GUI.enabled = wasEnabled;
            // The recipe line follows the giftDesign field. ShellChime and CarvedOrnament have
            // their own text, and any other design shows the flower keepsake recipe.
            UnityEngine.GUI.Label(new Rect(0, 1470, width, 65f), giftDesign == DradeRa.Community.HavenGiftDesign.ShellChime ? "Shell chime: 2 shells and 1 driftwood." : (giftDesign == DradeRa.Community.HavenGiftDesign.CarvedOrnament ? "Carved ornament: 2 driftwood." : "Flower keepsake: 1 wind flower and 1 driftwood, after discovering them with Rosie."), OccasionSmallStyle);
        }
        /// <summary>
        /// Draws the wind-flower block at y 1550. The status text follows this priority: planting
        /// in progress, then garden planted, then garden learned, then the Pinewatch introduction.
        /// </summary>
        private void DrawWindFlowerChoices(float width, DradeRa.Community.HavenOccasionController owner, DradeRa.Community.HavenOccasionsState state)
        {
            UnityEngine.GUI.Label(new Rect(0, 1550, width, 28f), "Flowers that hear the wind", OccasionBodyStyle);
            UnityEngine.GUI.Label(new Rect(0, 1588, width, 70f), owner.IsPlantingGarden ? "Stay nearby while you and Rosie plant. Calendar reading pauses your shared work." : (state.Workshop.GardenPlanted ? "Your Haven flowers remain here. Gather a small bunch with Rosie once each day, or revisit the wild island patch." : (state.Workshop.GardenLearned ? "You learned how to grow them. Return to Haven with Rosie and plant a little patch beside the gardens." : "Invite Rosie to Pinewatch using the travel abilities you have learned. Follow the moving flowers to their sheltered patch. A small bunch can become a gift; learning to grow them opens a lasting Haven planting.")), OccasionSmallStyle);
            bool wasEnabled = UnityEngine.GUI.enabled;
            // Gathering and learning both call TryDiscoverWindFlowers. The bool argument is false
            // for a bunch and true for learning, and learning is also disabled once GardenLearned
            // is set.
            UnityEngine.GUI.enabled = wasEnabled && owner.CanDiscoverWindFlowers;
            if (UnityEngine.GUI.Button(new Rect(0, 1670, width / 2f - 6f, 36f), "Gather a small bunch", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                bool discovered = owner.TryDiscoverWindFlowers(false);
                SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true;
                occasionFeedback = discovered ? "A shared discovery and a small bunch for a gift." : "Today's bunch is already gathered, or the pouch is full.";
            }
            UnityEngine.GUI.enabled = wasEnabled && owner.CanDiscoverWindFlowers && !state.Workshop.GardenLearned;
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 1670, width / 2f - 6f, 36f), "Learn to grow them at Haven", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                bool learned = owner.TryDiscoverWindFlowers(true);
                SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true;
                occasionFeedback = learned ? "Rosie's lesson remembered. Return together to plant at Haven." : "Visit the wild patch with Rosie nearby.";
            }
            // Planting uses CanPlantWindFlowers. On failure it reopens with the requirement, and
            // on success the calendar stays closed so the shared work can run.
            UnityEngine.GUI.enabled = wasEnabled && owner.CanPlantWindFlowers;
            if (UnityEngine.GUI.Button(new Rect(0, 1720, width / 2f - 6f, 36f), "Plant together at Haven", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                if (!owner.TryBeginGardenPlanting()) { SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true; occasionFeedback = "Visit the Haven planting spot with free, invited Rosie."; }
            }
            // Gathering from the home patch uses its own guard. It reopens and reports in the same
            // way as the wild bunch.
            UnityEngine.GUI.enabled = wasEnabled && owner.CanGatherHomeFlowers;
            if (UnityEngine.GUI.Button(new Rect(width / 2f, 1720, width / 2f - 6f, 36f), "Gather from the Haven patch", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                bool gathered = owner.TryGatherHomeFlowers();
                SetCalendarOpen(true); occasionsOpen = true; occasionDraftLoaded = true;
                occasionFeedback = gathered ? "A small bunch from the flowers you planted together." : "Today's bunch is already gathered, or the pouch is full.";
            }
            UnityEngine.GUI.enabled = wasEnabled && owner.IsPlantingGarden;
            // A full-width button that cancels planting. It does not change the calendar or write
            // any feedback.
            if (UnityEngine.GUI.Button(new Rect(0, 1770, width - 6f, 36f), "Stop planting for now", OccasionButtonStyle)) owner.CancelGardenPlanting();
            UnityEngine.GUI.enabled = wasEnabled;
            UnityEngine.GUI.Label(new Rect(0, 1830, width, 65f), occasionFeedback, OccasionSmallStyle);
        }


        /// <summary>
        /// True only when the calendar is open, the Halloween flag is set, and
        /// CalendarChoicePageOpen holds.
        /// </summary>
        public bool HalloweenEveningPageVisible { get { return calendarOpen && halloweenEveningOpen && CalendarChoicePageOpen; } }
        /// <summary>
        /// Clears occasionsOpen so the occasions page does not compete with the Halloween page, and
        /// resets the page scroll to the top.
        /// </summary>
        public void OpenHalloweenEvening()
        {
            SetCalendarOpen(true); halloweenEveningOpen = true; occasionsOpen = false;
            calendarPageScroll = Vector2.zero;
        }
        /// <summary>
        /// Draws the Halloween page in panel coordinates with a 32-pixel inset. There are three
        /// cases: friends still gathering, a visit under way, and idle (either scheduled or not yet
        /// planned).
        /// </summary>
        private void DrawHalloweenEvening(Rect panel)
        {
            var controller = DradeRa.Halloween.HalloweenEvening.Active;
            float pad = panel.x + 32f, width = panel.width - 64f;
            // With no active HalloweenEvening, only a notice is drawn and the method returns.
            if (!controller)
            {
                UnityEngine.GUI.Label(new Rect(pad, panel.y + 90f, width, 90f), "The lantern-night invitation is not available here.", bodyStyle);
                return;
            }
            UnityEngine.GUI.Label(new Rect(pad, panel.y + 90f, width, 100f), controller.CalendarSummary, bodyStyle);
            UnityEngine.GUI.Label(new Rect(pad, panel.y + 196f, width, 105f), "Follow Moonlight through a gentle mystery on Cloudfern. Help each dragon welcome a lonely ghost, then gather for the penguins’ treats.", bodyStyle);
            // The gathering case returns early, so the feedback and footer labels are not drawn
            // while friends assemble.
            if (controller.Gathering)
            {
                UnityEngine.GUI.Label(new Rect(pad, panel.y + 310f, width, 80f), $"{controller.GatheredFriends} of 7 friends are ready. Busy friends finish their current activity before joining.", bodyStyle);
                // Leave(false) is called here and Leave(true) in the visiting branch. Either way
                // the calendar is closed afterwards.
                if (UnityEngine.GUI.Button(new Rect(pad, panel.y + 400f, width, 52f), "Cancel gathering · keep the evening planned", rowButtonStyle)){ controller.Leave(false); SetCalendarOpen(false); }
                return;
            }
            if (controller.Visiting)
            {
                UnityEngine.GUI.Label(new Rect(pad, panel.y + 306f, width, 50f), "You can leave and resume the same evening later. Progress is saved after each shared moment.", smallStyle);
                if (UnityEngine.GUI.Button(new Rect(pad, panel.y + 370f, width, 52f), "Return home together", rowButtonStyle)) { controller.Leave(true); SetCalendarOpen(false); }
            }
            else
            {
                // A null State counts as not scheduled through the null-conditional and the false
                // default.
                bool scheduled = controller.State?.IsActive ?? false;
                if (UnityEngine.GUI.Button(new Rect(pad, panel.y + 320f, width, 52f), scheduled ? "Travel together at sunset" : "Plan this year's evening (early celebrations welcome)", rowButtonStyle))
                {
                    // When scheduled, the calendar closes only if BeginVisit succeeds. Otherwise
                    // the click plans this year and the page stays open.
                    if(scheduled){ if(controller.BeginVisit()) SetCalendarOpen(false); } else controller.PlanThisYear();
                }
                UnityEngine.GUI.Label(new Rect(pad, panel.y + 392f, width, 75f), "Meet your seven dragon friends at Haven and feed Moonlight before leaving. Busy friends can finish what they are doing before joining you.", smallStyle);
            }
            // The feedback and footer labels are placed from panel.yMax, so they sit at the bottom
            // whatever the panel height.
            UnityEngine.GUI.Label(new Rect(pad, panel.yMax - 154f, width, 76f), controller.Feedback, smallStyle);
            UnityEngine.GUI.Label(new Rect(pad, panel.yMax - 64f, width, 38f), "One celebration each Haven year. Start when you wish and finish at your own pace.", smallStyle);
        }


        /// <summary>
        /// Opens the island page when the active controller has a meeting context or a restoration
        /// context. The restoration flag copies HasIslandRestorationContext, and
        /// DrawIslandMeetingChoices checks that flag first, so restoration wins when both contexts
        /// exist. The picnic page also calls this method.
        /// </summary>
        private bool TryOpenIslandMeetingChoices()
        {
            var owner = DradeRa.Community.HavenOccasionController.Active;
            if (!owner || (!owner.HasIslandMeetingContext && !owner.HasIslandRestorationContext)) return false;
            SetCalendarOpen(true); islandMeetingChoicesOpen = true; islandRestorationChoicesOpen = owner.HasIslandRestorationContext;
            return true;
        }

        /// <summary>
        /// Hands the whole panel to DrawIslandRestorationChoices when that flag is set. Otherwise
        /// it draws the meeting page.
        /// </summary>
        private void DrawIslandMeetingChoices(Rect panel)
        {
            if (islandRestorationChoicesOpen)
            {
                DrawIslandRestorationChoices(panel);
                return;
            }

            var owner = DradeRa.Community.HavenOccasionController.Active;
            float width = panel.width - 64f;
            // Without a controller or its state, the calendar is closed instead of drawing an
            // empty page.
            if (!owner || owner.State == null)
            {
                SetCalendarOpen(false);
                return;
            }

            UnityEngine.GUI.Label(new Rect(panel.x + 32f, panel.y + 90f, width, 170f), owner.IslandMeetingText, OccasionBodyStyle);
            bool wasEnabled = UnityEngine.GUI.enabled;
            // The buttons are mutually exclusive: keep the find when it can be found, stop while a
            // reading runs, and otherwise start a reading.
            if (owner.CanFindIslandMark)
            {
                if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 285f, width, 42f), "Keep the marked find for Glimmer", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    owner.TryFindIslandMark();
                    // Reopens the meeting page after the find attempt, whatever its result, so the
                    // updated IslandMeetingText is shown.
                    SetCalendarOpen(true); islandMeetingChoicesOpen = true;
                }
            }
            else if (owner.IsReadingIslandMark)
            {
                if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 285f, width, 42f), "Stop reading for now", OccasionButtonStyle))
                {
                    owner.CancelIslandReading();
                    SetCalendarOpen(false);
                }
            }
            else
            {
                // The Interpreted flag selects both the button wording and the argument, so the
                // same button moves from reading the find to reading the matching stone.
                bool interpreted = owner.State.IslandMeeting.Interpreted;
                UnityEngine.GUI.enabled = wasEnabled && owner.CanReadIslandMark(interpreted);
                if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 285f, width, 42f),
                    interpreted ? "Read the matching stone together" : "Read the find together", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    owner.TryBeginIslandReading(interpreted);
                }
            }
            // The journal button needs the "haven-other-islands-answer" mission unlocked. The
            // null-conditional skips the offer when no MissionTimelineController exists in the
            // scene.
            UnityEngine.GUI.enabled = wasEnabled && DradeRa.Community.HavenIslandMissions.Unlocked("haven-other-islands-answer");
            if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 337f, width, 42f), "Follow this invitation in the journal", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>()?.OfferMission("haven-other-islands-answer");
            }
            UnityEngine.GUI.enabled = wasEnabled;
            UnityEngine.GUI.Label(new Rect(panel.x + 32f, panel.yMax - 90f, width, 60f), "The world is paused while you choose. Close this page to spend time reading with Glimmer.", OccasionSmallStyle);
        }

        private void DrawIslandRestorationChoices(Rect panel)
        {
            var owner = DradeRa.Community.HavenOccasionController.Active;
            float width = panel.width - 64f;
            if (!owner || owner.State == null)
            {
                SetCalendarOpen(false);
                return;
            }

            UnityEngine.GUI.Label(new Rect(panel.x + 32f, panel.y + 90f, width, 170f), owner.IslandRestorationText, OccasionBodyStyle);
            bool wasEnabled = UnityEngine.GUI.enabled;
            if (owner.IsRestoringIsland)
            {
                if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 275f, width, 42f), "Stop for now", OccasionButtonStyle))
                {
                    owner.CancelIslandRestoration();
                    SetCalendarOpen(false);
                }
            }
            else
            {
                // Label order must match the HavenIslandImprovement values 0 to 2, because the
                // loop casts the index straight to that enum.
                string[] labels = { "Make a place for picnics", "Make a quiet rest", "Make a place to watch wildlife" };
                for (int index = 0; index < 3; index++)
                {
                    var improvement = (DradeRa.Community.HavenIslandImprovement)index;
                    // "already" only changes the label prefix. Whether the button can be clicked
                    // comes from CanRestoreIsland alone.
                    bool already = owner.State.IslandRestoration.Has(improvement);
                    UnityEngine.GUI.enabled = wasEnabled && owner.CanRestoreIsland(improvement);
                    if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 265f + index * 48, width, 40f), already ? "Already made · " + labels[index] : labels[index], OccasionButtonStyle))
                    {
                        SetCalendarOpen(false);
                        owner.TryBeginIslandRestoration(improvement);
                        // Stops drawing the remaining improvement buttons in this frame once one
                        // has been chosen and the calendar has closed.
                        break;
                    }
                }
            }
            // Same journal pattern as the meeting page, gated by the "haven-place-to-return-to"
            // mission.
            UnityEngine.GUI.enabled = wasEnabled && DradeRa.Community.HavenIslandMissions.Unlocked("haven-place-to-return-to");
            if (UnityEngine.GUI.Button(new Rect(panel.x + 32f, panel.y + 415f, width, 40f), "Follow this invitation in the journal", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>()?.OfferMission("haven-place-to-return-to");
            }
            UnityEngine.GUI.enabled = wasEnabled;
            UnityEngine.GUI.Label(new Rect(panel.x + 32f, panel.yMax - 80f, width, 55f), "One first improvement makes this our destination. The others stay optional. Close this page to spend time working together.", OccasionSmallStyle);
        }

        /// <summary>
        /// Opens the picnic page only when CanOpenIslandPicnicChoices holds, and resets its scroll
        /// to the top.
        /// </summary>
        private bool TryOpenIslandPicnicChoices()
        {
            var owner = DradeRa.Community.HavenOccasionController.Active;
            if (!owner || !owner.CanOpenIslandPicnicChoices) return false;
            SetCalendarOpen(true);
            islandPicnicChoicesOpen = true;
            islandPicnicScroll = Vector2.zero;
            return true;
        }

        /// <summary>
        /// Draws the picnic page inside a scroll view. A running y cursor stacks buttons below the
        /// text, and each row adds only the space it uses.
        /// </summary>
        private void DrawIslandPicnicChoices(Rect panel)
        {
            var owner = DradeRa.Community.HavenOccasionController.Active;
            if (!owner || !owner.OwnsCurrentSave) { SetCalendarOpen(false); return; }
            var picnic = owner.State.IslandPicnic;
            float width = panel.width - 84f;
            // The text height is measured at the content width and never drops below 90. Example:
            // text measuring 60 gets 90, and text measuring 140 keeps 140.
            float textHeight = UnityEngine.Mathf.Max(90f, OccasionBodyStyle.CalcHeight(new GUIContent(owner.IslandPicnicText), width));
            // The content is 20 pixels narrower than the viewport (84 against 64 of inset), and
            // its height is the text plus a fixed 520 for the buttons.
            islandPicnicScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32f, panel.y + 86f, panel.width - 64f, panel.height - 170f), islandPicnicScroll,
                new Rect(0f, 0f, width, textHeight + 520f), false, true);
            UnityEngine.GUI.Label(new Rect(0f, 0f, width, textHeight), owner.IslandPicnicText, OccasionBodyStyle);
            float y = textHeight + 16f;
            bool wasEnabled = UnityEngine.GUI.enabled;
            // Before the picnic starts, only the begin button appears. Once it is active, this
            // page shows the meal, the offered activities, finish, and optionally stop.
            if (!picnic.Active)
            {
                UnityEngine.GUI.enabled = wasEnabled && owner.CanBeginIslandPicnic;
                if (UnityEngine.GUI.Button(new Rect(0f, y, width, 44f), "Enjoy a picnic with our invited friends", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    owner.TryBeginIslandPicnic();
                }
                y += 60f;
            }
            else
            {
                UnityEngine.GUI.enabled = wasEnabled && owner.CanShareIslandPicnicMeal;
                // The label switches once MealShared is set, while clickability follows
                // CanShareIslandPicnicMeal.
                if (UnityEngine.GUI.Button(new Rect(0f, y, width, 44f), picnic.MealShared ? "Our meal is already shared" : "Share our cooked picnic · one fish each", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    owner.TryShareIslandPicnicMeal();
                }
                y += 56f;
                string[] labels = { "Share our guests’ stories", "Enjoy a little swim with Tide", "Notice the grove plants with Rosie", "Watch the sky together" };
                // OfferedActivities returns a bitmask for the company, and bit i matches labels[i]
                // and the HavenPicnicActivity cast. Example: a mask of 0b0101 draws only the
                // stories and grove-plants buttons, and y advances twice.
                int offeredActivities = DradeRa.Community.HavenIslandPicnicState.OfferedActivities(picnic.Company);
                for (int index = 0; index < labels.Length; index++)
                {
                    int mask = 1 << index;
                    if ((offeredActivities & mask) == 0) continue;
                    var activity = (DradeRa.Community.HavenPicnicActivity)index;
                    UnityEngine.GUI.enabled = wasEnabled && owner.CanShareIslandPicnicActivity(activity);
                    // picnic.Activities is the bitmask of activities already shared. A set bit
                    // adds the "Shared ·" prefix.
                    if (UnityEngine.GUI.Button(new Rect(0f, y, width, 44f), (picnic.Activities & mask) != 0 ? "Shared · " + labels[index] : labels[index], OccasionButtonStyle))
                    {
                        SetCalendarOpen(false);
                        owner.TryShareIslandPicnicActivity(activity);
                    }
                    y += 52f;
                }
                UnityEngine.GUI.enabled = wasEnabled && owner.CanFinishIslandPicnic;
                // The extra 12 pixels separate the finish button from the activity list.
                if (UnityEngine.GUI.Button(new Rect(0f, y + 12f, width, 44f), "Remember our picnic · we can come again", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    owner.TryFinishIslandPicnic();
                }
                y += 70f;
                UnityEngine.GUI.enabled = wasEnabled;
                // Enabled is restored first, so the stop button is clickable whenever the outer
                // state allows. It is drawn, and takes up space, only while an activity is being
                // shared.
                if (owner.IsSharingIslandPicnic && UnityEngine.GUI.Button(new Rect(0f, y, width, 44f), "Stop for now · keep our shared progress", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    owner.CancelIslandPicnicActivity();
                }
                if (owner.IsSharingIslandPicnic) y += 56f;
            }
            // Switching to grove improvements is blocked during a shared activity and needs a
            // restoration context. The calendar is closed and then reopened by
            // TryOpenIslandMeetingChoices on the restoration page.
            UnityEngine.GUI.enabled = wasEnabled && !owner.IsSharingIslandPicnic && owner.HasIslandRestorationContext;
            if (UnityEngine.GUI.Button(new Rect(0f, y + 8f, width, 44f), "Improve our grove · choose another purpose", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                TryOpenIslandMeetingChoices();
            }
            UnityEngine.GUI.enabled = wasEnabled;
            // The scroll view is closed before the footer, because that label uses panel
            // coordinates outside the scrolled content.
            SharedHudPresentation.EndScrollView();
            UnityEngine.GUI.Label(new Rect(panel.x + 32f, panel.yMax - 70f, panel.width - 64f, 54f), "Choose what sounds fun. One shared experience and our meal are enough. Close this page to enjoy it together.", OccasionSmallStyle);
        }
    }
}
