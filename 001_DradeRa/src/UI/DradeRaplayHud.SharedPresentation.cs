/*
 * Draws the in-game pages for the family gift favours, Fern's day out, birthday and gift
 * conversations and the gift-finding outing, using Unity's immediate-mode GUI. Each draw method
 * reads the active HavenOccasionController, places its controls at fixed pixel offsets inside a
 * scroll view, and turns each button on or off through GUI.enabled. Button clicks call a Try or
 * Cancel method on the controller, and those clicks usually call SetCalendarOpen(false) first. The
 * two TryOpen methods reset their page's scroll position and raise the open flag for that page.
 * The birthday section then hands off to further sections that draw below it.
 */
using System;
using DradeRa.Community;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud
    {
        /// <summary>
        /// Returns false and changes nothing when there is no active controller or it refuses the
        /// page. Otherwise it opens the calendar, raises the family gift flag and scrolls the list
        /// back to the top.
        /// </summary>
        private bool TryOpenFamilyGiftChoices()
        {
            var controller = HavenOccasionController.Active;
            if (controller == null || !controller.CanOpenFamilyGiftChoices)
                return false;
            SetCalendarOpen(true);
            familyGiftChoicesOpen = true;
            familyGiftScroll = Vector2.zero;
            return true;
        }

        /// <summary>
        /// If the controller has gone or no longer owns the current save, this closes the calendar
        /// and draws nothing for this frame.
        /// </summary>
        private void DrawFamilyGiftChoices(Rect panel)
        {
            var controller = HavenOccasionController.Active;
            if (controller == null || !controller.OwnsCurrentSave)
            {
                SetCalendarOpen(false);
                return;
            }
            // Inner content is 84 px narrower than the panel but only 20 px narrower than the
            // 64-px-inset view. For a 600 px panel, the view is 536 wide and the content 516,
            // which leaves room for the vertical scrollbar.
            float innerWidth = panel.width - 84f;
            // The intro height is the measured text height at the inner width, with a floor of 90
            // px. The 710 px added to the content height is a fixed allowance. Its worst case is a
            // 16 px gap, seven 56 px rows and the 112 px presentation block, which is 520 px. The
            // presentation block and the stop button exclude each other.
            float indicatorHeight = Mathf.Max(90f, OccasionBodyStyle.CalcHeight(new GUIContent(controller.FamilyGiftText), innerWidth));
            // The view starts 86 px below the panel top and ends 84 px above its bottom. That gap
            // holds the footnote drawn at yMax - 70 after the scroll view ends.
            var indicatorRect = new Rect(panel.x + 32f, panel.y + 86f, panel.width - 64f, panel.height - 170f);
            var content = new Rect(0f, 0f, innerWidth, indicatorHeight + 710f);
            familyGiftScroll = SharedHudPresentation.BeginScrollView(indicatorRect, familyGiftScroll, content, false, true);
            GUI.Label(new Rect(0f, 0f, innerWidth, indicatorHeight), controller.FamilyGiftText, OccasionBodyStyle);
            float y = indicatorHeight + 16f;
            // The incoming GUI.enabled is saved so each button's condition is ANDed with it, and
            // restored after each gated control.
            bool enabled = GUI.enabled;
            // Walks HavenFriend values 1 to 7 by casting the loop index, so value 0 never gets a
            // row.
            for (int i = 1; i <= 7; i++)
            {
                var friend = (HavenFriend)i;
                // A friend gets no row unless they can be asked now or already hold a request.
                if (!controller.CanAskFamilyFavour(friend) && !controller.State.FamilyGift.HasRequest(friend)) continue;
                // A friend whose favour is already shared gets only a 48 px status label, not a
                // button.
                if (controller.State.FamilyGift.HasSharedFavour(friend))
                {
                    GUI.Label(new Rect(0f, y, innerWidth, 40f), friend + " is looking after their contribution.", OccasionSmallStyle);
                    y += 48f;
                    continue;
                }
                // With no request yet, the row offers to hear one. Once a request exists, it
                // offers to contribute the requested material and shows how many the workshop
                // holds.
                if (!controller.State.FamilyGift.HasRequest(friend))
                {
                    GUI.enabled = enabled && controller.CanAskFamilyFavour(friend);
                    if (GUI.Button(new Rect(0f, y, innerWidth, 44f), "Hear " + friend + "'s little request", OccasionButtonStyle))
                    {
                        // The controller's bool result is ignored here, because the page closes
                        // whether or not the request succeeds.
                        SetCalendarOpen(false);
                        controller.TryAskFamilyFavour(friend);
                    }
                }
                else
                {
                    var requested = HavenOccasionsState.FamilyRequestedMaterial(friend);
                    // Two materials get spaced display names. Any other value falls back to its
                    // lowercased enum name, for example Shell becomes "shell".
                    string material = requested == HavenGiftMaterial.WindFlower ? "windflower" : requested == HavenGiftMaterial.FallenStone ? "fallen stone" : requested.ToString().ToLowerInvariant();
                    GUI.enabled = enabled && controller.CanContributeFamilyFavour(friend);
                    if (GUI.Button(new Rect(0f, y, innerWidth, 44f), "Share one " + material + " with " + friend + " · kept " + controller.State.Workshop.MaterialCount(requested), OccasionButtonStyle))
                    {
                        SetCalendarOpen(false);
                        controller.TryContributeFamilyFavour(friend);
                    }
                }
                // Button rows advance 56 px (a 44 px button plus a 12 px gap). Shared-favour
                // labels advance only 48 px.
                y += 56f;
            }
            // The presentation button appears only when at least two favours are shared and no
            // sharing is in progress. The label under it uses the restored enabled state, so it is
            // not greyed out with the button.
            if (!controller.IsSharingFamilyGift && controller.State.FamilyGift.SharedFavours >= 2)
            {
                GUI.enabled = enabled && controller.CanCallFamilyGiftPresentation;
                if (GUI.Button(new Rect(0f, y, innerWidth, 44f), "Come together for our family's surprise", OccasionButtonStyle))
                {
                    SetCalendarOpen(false);
                    controller.TryCallFamilyGiftPresentation();
                }
                y += 52f;
                GUI.enabled = enabled;
                GUI.Label(new Rect(0f, y, innerWidth, 52f), "Meet at the Haven compass point with everyone home. Friends walk over when they are free.", OccasionSmallStyle);
                y += 60f;
            }
            // Restored before the stop button, which is drawn only while sharing is in progress.
            // Because of the && short-circuit, no button is created otherwise.
            GUI.enabled = enabled;
            if (controller.IsSharingFamilyGift && GUI.Button(new Rect(0f, y, innerWidth, 44f), "Stop for now · keep our finds and shared favours", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                controller.CancelFamilyGiftActivity();
            }
            // The scroll view is closed before the footnote so the footnote stays fixed at the
            // bottom of the panel and does not scroll.
            SharedHudPresentation.EndScrollView();
            GUI.enabled = enabled;
            GUI.Label(new Rect(panel.x + 32f, panel.yMax - 70f, panel.width - 64f, 54f), "Choose which friends to help. Two shared favours are enough. The world is paused while this page is open.", OccasionSmallStyle);
        }

        /// <summary>
        /// Same pattern as the family gift opener, for Fern's outing page: it fails without side
        /// effects when the controller is missing or refuses.
        /// </summary>
        private bool TryOpenFernOutingChoices()
        {
            var controller = HavenOccasionController.Active;
            if (controller == null || !controller.CanOpenFernOutingChoices)
                return false;
            SetCalendarOpen(true);
            fernOutingScroll = Vector2.zero;
            fernOutingChoicesOpen = true;
            return true;
        }

        /// <summary>
        /// Shows Fern's outing as a sequence of steps on one fixed 1200 px scroll page. The steps
        /// are: hear the wish, pick a keeper, share supper, pick a destination, share the picnic
        /// and report back home. Cancel, journal, calendar and Blaze links come last. Each step's
        /// button is enabled by its own controller check.
        /// </summary>
        private void DrawFernOutingChoices(Rect panel)
        {
            var controller = HavenOccasionController.Active;
            if (controller == null || !controller.OwnsCurrentSave)
            {
                SetCalendarOpen(false);
                return;
            }
            var outing = controller.State.FernOuting;
            float innerWidth = panel.width - 84f;
            // The view starts 82 px below the panel top and stops 22 px above its bottom. The
            // content height is fixed at 1200 px regardless of how many rows are drawn.
            fernOutingScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32f, panel.y + 82f, panel.width - 64f, panel.height - 104f), fernOutingScroll, new Rect(0f, 0f, innerWidth, 1200f), false, true);
            GUI.Label(new Rect(0f, 0f, innerWidth, 120f), "Fern: I'd enjoy a gentle day out, but I worry about home. Let's ask a willing friend nearby to keep Haven company. Leave Fern and that friend at home for supper, and stay nearby as everyone shares the meal.", OccasionBodyStyle);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && controller.CanAskFernOuting;
            if (GUI.Button(new Rect(0f, 132f, innerWidth, 42f), "Hear Fern's wish", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryAskFernOuting(); }
            GUI.enabled = enabled;
            // Before a keeper is chosen, this label explains how to ask one. Afterwards it names
            // the keeper and, depending on CareProven, either confirms the shared meal or asks for
            // supper first.
            GUI.Label(new Rect(0f, 190f, innerWidth, 58f), outing.KeeperChosen ? $"{outing.Keeper} will keep Haven company. " + (outing.CareProven ? "We have shared the household meal together." : "Share supper together before inviting Fern to travel.") : "Walk beside a willing friend at Haven to ask them. They can continue their ordinary life at home.", OccasionBodyStyle);
            float y = 258f;
            // Unlike the 1-to-7 loop above, this walks every defined HavenFriend value and skips
            // only Midnight and Fern. Each remaining friend adds a 44 px row.
            foreach (HavenFriend friend in Enum.GetValues(typeof(HavenFriend)))
            {
                if (friend == HavenFriend.Midnight || friend == HavenFriend.Fern) continue;
                GUI.enabled = enabled && controller.CanChooseFernKeeper(friend);
                if (GUI.Button(new Rect(0f, y, innerWidth, 38f), $"Ask {friend} to keep Haven company", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryChooseFernKeeper(friend); }
                y += 44f;
            }
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, y + 8f, innerWidth, 88f), "After supper, invite Fern through TAB, with up to two other friends. Gather together near her home to choose. Bring one cooked fish each. The friend keeping Haven company stays home.", OccasionBodyStyle);
            y += 104f;
            GUI.enabled = enabled && controller.CanChooseFernDestination(HavenFernDestination.NearbyPicnic);
            if (GUI.Button(new Rect(0f, y, innerWidth, 42f), "Fern chooses a nearby Haven picnic", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryChooseFernDestination(HavenFernDestination.NearbyPicnic); }
            y += 48f;
            GUI.enabled = enabled && controller.CanChooseFernDestination(HavenFernDestination.PinewatchVisit);
            if (GUI.Button(new Rect(0f, y, innerWidth, 42f), "Fern chooses a short Pinewatch visit", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryChooseFernDestination(HavenFernDestination.PinewatchVisit); }
            y += 54f;
            GUI.enabled = enabled;
            // The label has three states. With no plan, it describes Pinewatch. With a plan but
            // the meal unpaid, it shows the destination and MealCost. With the meal paid, it sends
            // the player home.
            GUI.Label(new Rect(0f, y, innerWidth, 68f), outing.Planned ? (outing.HasPaidMeal ? "Our picnic is remembered. Bring Fern home and speak together near her home." : $"Our choice: {(outing.Destination == HavenFernDestination.NearbyPicnic ? "Haven picnic" : "Pinewatch visit")} · {outing.MealCost} cooked fish. Follow the journal compass and gather on dry ground.") : "Pinewatch welcomes a short visit after our communal camp is built. Ordinary travel with Fern remains available.", OccasionBodyStyle);
            y += 76f;
            GUI.enabled = enabled && controller.CanShareFernPicnic;
            // Only the caption changes while the picnic is being shared; whether the button is
            // enabled still depends on CanShareFernPicnic.
            if (GUI.Button(new Rect(0f, y, innerWidth, 42f), controller.IsSharingFernPicnic ? "Sharing our picnic…" : "Share our picnic together", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryShareFernPicnic(); }
            y += 48f;
            GUI.enabled = enabled && controller.CanFinishFernHomecoming;
            if (GUI.Button(new Rect(0f, y, innerWidth, 42f), "Tell our friend about Fern's day out", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryFinishFernHomecoming(); }
            y += 48f;
            // Cancelling is offered only between planning and paying for the meal.
            GUI.enabled = enabled && outing.Planned && !outing.HasPaidMeal;
            if (GUI.Button(new Rect(0f, y, innerWidth, 42f), "Choose another day instead", OccasionButtonStyle)) { SetCalendarOpen(false); controller.TryCancelFernOuting(); }
            y += 48f;
            // Enabled once the mission id is unlocked. The click looks up the first
            // MissionTimelineController in the scene, and the null-conditional call does nothing
            // when there is none.
            GUI.enabled = enabled && HavenIslandMissions.Unlocked("haven-fern-deserves-day-out");
            if (GUI.Button(new Rect(0f, y, innerWidth, 42f), "Follow this invitation in the journal", OccasionButtonStyle))
            {
                SetCalendarOpen(false);
                UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>()?.OfferMission("haven-fern-deserves-day-out");
            }
            // The remaining controls use only the outer enabled state.
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, y + 54f, innerWidth, 64f), outing.CompletedOutings > 0 ? "We remember Fern's first day out. On later days we can choose another place or different company." : "The world is paused while you choose. Close this page to share time together.", OccasionSmallStyle);
            // This is the only button here that opens the calendar rather than closing it before
            // acting.
            if (GUI.Button(new Rect(0f, y + 124f, innerWidth, 42f), "Open the Haven calendar", OccasionButtonStyle)) SetCalendarOpen(true);
            // Blaze's button is drawn only when the controller allows that page, because of the &&
            // short-circuit.
            if (controller.CanOpenWarmMountainChoices && GUI.Button(new Rect(0f, y + 172f, innerWidth, 42f), "Hear Blaze's nearby invitation", OccasionButtonStyle)) TryOpenWarmMountainChoices();
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Maps a gift design to its display label. Any value not listed, including one stored in
        /// the workshop, shows as "Personal present".
        /// </summary>
        public static string GiftDesignName(HavenGiftDesign design)
        {
            switch (design) { case HavenGiftDesign.ShellChime: return "Shell chime"; case HavenGiftDesign.FlowerKeepsake: return "Flower keepsake"; case HavenGiftDesign.CarvedOrnament: return "Carved ornament"; case HavenGiftDesign.WarmStone: return "Wrapped mountain stone"; case HavenGiftDesign.StonePath: return "Carved mountain path"; default: return "Personal present"; }
        }

        /// <summary>
        /// Maps a gift reason to its display label. Unlisted values, including the one at 0 that
        /// the reason buttons never offer, read "A remembered gift".
        /// </summary>
        public static string GiftReasonName(HavenGiftReason reason)
        {
            switch (reason) { case HavenGiftReason.SharedAdventure: return "For our adventures"; case HavenGiftReason.MusicInTheWind: return "For the sounds we enjoy"; case HavenGiftReason.GrowingTogether: return "For growing together"; case HavenGiftReason.QuietCompany: return "For our quiet company"; default: return "A remembered gift"; }
        }

        /// <summary>
        /// Gives each listed friend their own birthday line. Any other HavenFriend value gets the
        /// closing general line.
        /// </summary>
        private static string BirthdayThought(HavenFriend friend)
        {
            switch (friend)
            {
                case HavenFriend.Fern: return "We remember arriving here. We could also choose days to celebrate belonging. A birthday or a welcome day — whichever feels right.";
                case HavenFriend.Gale: return "A day with everyone sounds wonderful. Put a day on our calendar, and we'll make it ours.";
                case HavenFriend.Rosie: return "I like a little company and something growing nearby. A quiet welcome day would be lovely too.";
                case HavenFriend.Glimmer: return "A date can hold a good memory. We can choose one together, without needing every answer about the past.";
                case HavenFriend.Violet: return "A small thing made with someone in mind can say a great deal. We can make our own ways of celebrating.";
                case HavenFriend.Tide: return "I would like a day beside the water with friends. It doesn't have to be a grand party.";
                case HavenFriend.Blaze: return "A warm meal, familiar voices and a place to come home to. That is a day worth keeping.";
                default: return "Your friends can help choose a day that feels like belonging.";
            }
        }

        /// <summary>
        /// Only Gale, Tide, Rosie and Violet have their own line, the same four friends the
        /// gift-question button accepts. Everyone else gets a hint to ask them.
        /// </summary>
        private static string GiftThought(HavenFriend friend)
        {
            switch (friend)
            {
                case HavenFriend.Gale: return "My favourite part of an outing? Soaring above a route we've discovered together — then coming back to hear what everyone saw below.";
                case HavenFriend.Tide: return "Gale stops to listen when shells knock together in the breeze. A sound that remembers our shoreline might be special.";
                case HavenFriend.Rosie: return "Gale remembers who came along as much as where we went. A flower from a shared outing could carry that memory.";
                case HavenFriend.Violet: return "We could carve a little reminder of your journey. There isn't one correct present. Tell me why it is for Gale, and we'll make it personal.";
                default: return "Ask Gale about favourite outings, then ask Rosie, Tide or Violet what they have noticed.";
            }
        }

        /// <summary>
        /// Draws the birthday and gift section at fixed y offsets from 680 downward, inside a
        /// scroll view owned by the caller. It reads and writes the occasionFriend, giftDesign,
        /// giftReason and occasionFeedback fields, then draws five further sections lower on the
        /// same content.
        /// </summary>
        private void DrawBirthdayAndGiftChoices(float width, HavenOccasionController owner, HavenOccasionsState state)
        {
            GUI.Label(new Rect(0f, 680f, width, 28f), "A life together", OccasionBodyStyle);
            // Two mission unlocks gate this section: one for birthday and gift ideas, one for the
            // belonging conversation.
            bool birthdayTheme = HavenBirthdayMissions.Unlocked("haven-secret-for-gale");
            bool celebrationTheme = HavenBirthdayMissions.Unlocked("haven-something-worth-celebrating");
            GUI.Label(new Rect(0f, 715f, width, 76f), celebrationTheme ? BirthdayThought(occasionFriend) : "Once the first family has settled, Fern has a thought about days worth remembering.", OccasionSmallStyle);
            bool enabled = GUI.enabled;
            // The belonging talk needs the celebration unlock and the controller's permission, and
            // it must not have happened before with this friend.
            GUI.enabled = enabled && celebrationTheme && owner.CanTalkAboutBelonging(occasionFriend) && !state.Workshop.HasBelongingConversation(occasionFriend);
            if (GUI.Button(new Rect(0f, 795f, width - 6f, 36f), "Hear " + occasionFriend + "'s birthday thoughts", OccasionButtonStyle))
            {
                // The result goes into occasionFeedback, which is shown at y 1230 and again in the
                // journey section.
                occasionFeedback = owner.TryBirthdayConversation(occasionFriend, false)
                    ? "Conversation remembered. Choose a day together above."
                    : "Visit your friend when they are free.";
            }
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, 838f, width, 76f), birthdayTheme ? GiftThought(occasionFriend) : "After choosing Gale's day with Fern, ask what makes shared outings special. The mission journal keeps your invitations.", OccasionSmallStyle);
            // Besides the birthday unlock and permission, the gift question is limited to the four
            // friends who have GiftThought lines, and each may be asked only once.
            GUI.enabled = enabled && birthdayTheme && owner.CanTalkAboutBelonging(occasionFriend) && !state.Workshop.HasGiftConversation(occasionFriend) &&
                          (occasionFriend == HavenFriend.Gale || occasionFriend == HavenFriend.Rosie || occasionFriend == HavenFriend.Tide || occasionFriend == HavenFriend.Violet);
            if (GUI.Button(new Rect(0f, 918f, width - 6f, 36f), "Ask about Gale's favourite things", OccasionButtonStyle))
            {
                occasionFeedback = owner.TryBirthdayConversation(occasionFriend, true)
                    ? "A gift idea remembered. There is no single right present."
                    : "Visit your friend when they are free.";
            }
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, 967f, width, 28f), $"Collected: {state.Workshop.MaterialCount(HavenGiftMaterial.Shell)} shells · {state.Workshop.MaterialCount(HavenGiftMaterial.Driftwood)} driftwood · {state.Workshop.MaterialCount(HavenGiftMaterial.WindFlower)} wind flowers", OccasionSmallStyle);
            for (int i = 0; i < 3; i++)
            {
                // Button indices 0, 1 and 2 map to design values 0, 1 and 3, so value 2 and
                // anything above 3 are never offered.
                var option = (HavenGiftDesign)new[] { 0, 1, 3 }[i];
                // Each design button is a third of the width minus a 6 px gap. The current choice
                // is marked with a bullet, and clicking only changes the local selection.
                if (GUI.Button(new Rect(i * width / 3f, 1004f, width / 3f - 6f, 36f), (giftDesign == option ? "• " : "") + GiftDesignName(option), OccasionButtonStyle))
                    giftDesign = option;
            }
            for (int i = 0; i < 4; i++)
            {
                // Reason values 1 to 4 fill a 2×2 grid, with the column from i % 2 and the row
                // from i / 2 at 42 px steps. For example, i = 3 lands at x = width/2, y = 1092.
                var option = (HavenGiftReason)(i + 1);
                if (GUI.Button(new Rect((i % 2) * width / 2f, 1050f + (i / 2) * 42f, width / 2f - 6f, 36f), (giftReason == option ? "• " : "") + GiftReasonName(option), OccasionButtonStyle))
                    giftReason = option;
            }
            GUI.Label(new Rect(0f, 1140f, width, 30f), state.Workshop.HasPresent ? $"Carrying: {GiftDesignName(state.Workshop.Design)} for {state.Workshop.Recipient}" : "Visit Violet with collected materials to make a present together.", OccasionSmallStyle);
            // Crafting needs no present already carried and enough materials for the selected
            // design.
            GUI.enabled = enabled && !state.Workshop.HasPresent && state.Workshop.CanCraft(giftDesign);
            if (GUI.Button(new Rect(0f, 1180f, width / 2f - 6f, 36f), "Make for " + occasionFriend + " with Violet", OccasionButtonStyle))
            {
                // The calendar is closed before the attempt. On failure it is reopened with the
                // occasions page and the draft flag set, so the player returns to their choices
                // with an explanation.
                SetCalendarOpen(false);
                if (!owner.TryBeginGiftCrafting(occasionFriend, giftDesign, giftReason))
                {
                    SetCalendarOpen(true);
                    occasionsOpen = true;
                    occasionDraftLoaded = true;
                    occasionFeedback = "Visit Violet nearby when she is free, with the materials for your chosen gift.";
                }
            }
            // Giving needs a carried present whose recipient is the selected friend, plus the
            // controller's permission to talk with that friend.
            GUI.enabled = enabled && state.Workshop.HasPresent && state.Workshop.Recipient == occasionFriend && owner.CanTalkAboutBelonging(occasionFriend);
            if (GUI.Button(new Rect(width / 2f, 1180f, width / 2f - 6f, 36f), "Give personal present", OccasionButtonStyle))
                occasionFeedback = owner.TryGivePersonalGift(occasionFriend) ? "Given with care. Your friend keeps the present." : "Choose a due or belated occasion. A duplicate gift this year stays with you.";
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, 1230f, width, 60f), occasionFeedback, OccasionSmallStyle);
            // These sections draw at their own fixed offsets further down the same content. The
            // journey section, for example, starts at 1930.
            DrawShoreChoices(width, owner, state);
            DrawWindFlowerChoices(width, owner, state);
            DrawGiftJourneyChoices(width, owner, state);
            DrawGaleGatheringChoices(width, owner, state);
            DrawGaleThankYouChoices(width, owner, state);
        }

        /// <summary>
        /// Gives one outing line for each listed friend and a general prompt for any other value.
        /// </summary>
        private static string JourneyThought(HavenFriend friend)
        {
            switch (friend)
            {
                case HavenFriend.Fern: return "I can keep those at Haven company while you go. Choose who would enjoy the outing. You can invite me too when you want a gentle trip together.";
                case HavenFriend.Tide: return "I'd like to walk the sandy Haven shoreline. Listen to the shells and see what the water has left us. We can keep a little or leave it where it belongs.";
                case HavenFriend.Rosie: return "I'd like to visit Pinewatch and follow the flowers in the breeze. A small bunch could become a gift, or we could learn to grow them at home.";
                case HavenFriend.Gale: return "I'm curious about the route and what everyone notices. Let's use the travel we've learned and come back to compare our discoveries.";
                case HavenFriend.Glimmer: return "I like noticing little shapes and markings. I'd enjoy looking carefully with you, whichever place we choose.";
                case HavenFriend.Blaze: return "I'd enjoy the company and a comfortable place to stop. Let's choose a route we can manage together.";
                case HavenFriend.Violet: return "I'll look for shapes that might become a keepsake. Tide's shoreline or Rosie's flowers could both give us something personal to make.";
                default: return "Visit your friends to hear where they would enjoy going.";
            }
        }

        /// <summary>
        /// Draws the gift-finding outing section between y 1930 and about 2355. It reuses
        /// occasionFriend and occasionFeedback from the birthday section.
        /// </summary>
        private void DrawGiftJourneyChoices(float width, HavenOccasionController owner, HavenOccasionsState state)
        {
            GUI.Label(new Rect(0f, 1930f, width, 28f), "Who's coming?", OccasionBodyStyle);
            bool unlocked = HavenBirthdayMissions.Unlocked("haven-whos-coming");
            GUI.Label(new Rect(0f, 1965f, width, 76f), unlocked ? JourneyThought(occasionFriend) : "After finding a few ideas for Gale, choose a little company for a gift-finding outing.", OccasionSmallStyle);
            bool enabled = GUI.enabled;
            // Midnight never gets the outing-thoughts button, and each friend can share their
            // thoughts only once.
            GUI.enabled = enabled && unlocked && owner.CanTalkAboutBelonging(occasionFriend) && occasionFriend != HavenFriend.Midnight && !state.Workshop.HasJourneyInterest(occasionFriend);
            if (GUI.Button(new Rect(0f, 2050f, width - 6f, 36f), "Hear " + occasionFriend + "'s outing thoughts", OccasionButtonStyle))
            {
                occasionFeedback = owner.TryDiscussGiftJourney(occasionFriend)
                    ? "Outing thoughts remembered. Choose your companions through TAB."
                    : "Visit your friend when they are free and nearby.";
            }
            GUI.enabled = enabled;
            // The companion list comes from a separate party controller. Both it and its State are
            // null-checked before Companions is read.
            var playground = HavenJourneyPartyController.Active;
            GUI.Label(new Rect(0f, 2100f, width, 60f), playground != null && playground.State != null && playground.State.Companions.Count > 0
                ? "Invited: " + string.Join(" + ", playground.State.Companions) + ". Gather beside the Nesting Tree and choose where to go."
                : "Invite up to three willing friends through TAB, then gather beside the Nesting Tree.", OccasionSmallStyle);
            GUI.enabled = enabled && owner.CanChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline);
            if (GUI.Button(new Rect(0f, 2170f, width / 2f - 6f, 36f), "Haven shoreline with Tide", OccasionButtonStyle))
                occasionFeedback = owner.TryChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline) ? "Company chosen. Explore the shoreline treasures with Tide." : "This company and destination are already chosen for today.";
            GUI.enabled = enabled && owner.CanChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers);
            if (GUI.Button(new Rect(width / 2f, 2170f, width / 2f - 6f, 36f), "Pinewatch flowers with Rosie", OccasionButtonStyle))
                occasionFeedback = owner.TryChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers) ? "Company chosen. Follow Rosie's island flower invitation using the travel you have learned." : "This company and destination are already chosen for today.";
            GUI.enabled = enabled;
            // LatestJourneyParty is a bitmask, which GiftJourneyCompany turns into names. Any
            // destination other than the shoreline is labelled as Pinewatch flowers.
            GUI.Label(new Rect(0f, 2220f, width, 60f), state.Workshop.HasJourneyChoice
                ? "Last chosen: " + (state.Workshop.LatestJourneyDestination == HavenGiftJourneyDestination.HavenShoreline ? "Haven shoreline" : "Pinewatch flowers") + " with " + GiftJourneyCompany(state.Workshop.LatestJourneyParty) + ". Actual discoveries and camping keep their own progress."
                : "Hear Fern's offer and Tide's or Rosie's idea first. Fern may still be invited; nobody is sent home by this choice.", OccasionSmallStyle);
            GUI.Label(new Rect(0f, 2290f, width, 65f), occasionFeedback, OccasionSmallStyle);
        }

        /// <summary>
        /// Bit i of the mask stands for HavenFriend value i, for i from 1 to 7. Bit 0 and higher
        /// bits are ignored. Mask 6 (bits 1 and 2) gives the names of values 1 and 2 joined by " +
        /// ", and mask 0 returns an empty string.
        /// </summary>
        private static string GiftJourneyCompany(int mask)
        {
            string value = string.Empty;
            for (int i = 1; i <= 7; i++)
                if ((mask & (1 << i)) != 0) value += (value.Length == 0 ? string.Empty : " + ") + (HavenFriend)i;
            return value;
        }

    }
}
