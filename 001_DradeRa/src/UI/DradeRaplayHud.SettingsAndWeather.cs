/*
 * Draws several pages of the HUD with Unity's immediate-mode GUI: the pause menu and its settings
 * tabs, a testing panel for changing dragon ages and jumping between islands, two occasion choice
 * pages, and a five-day weather forecast. It also exposes static queries that report whether the
 * HUD is active, paused or wants a pointer position. Every Draw method rebuilds its controls on
 * each GUI event and acts on a click in the same pass. State kept between passes lives in instance
 * fields: settingsPage, adminDragon, the scroll vectors, the chosen keepsake recipient and form,
 * and the saved styles used by the journal theme. The Try methods open the calendar and raise a
 * page flag. The matching Draw methods close the calendar again when their controller is missing
 * or does not own the current save.
 */
using System;
using System.Linq;
using DradeRa.Community;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        /// <summary>
        /// Lays out a left column of section tabs and a content area to their right. settingsPage
        /// picks the content: 0 is Game, 1 is Audio, 2 is Controls and 4 is Super admin. Any other
        /// value, including 3, falls to the Accessibility branch.
        /// </summary>
        private void DrawSharedSettings(float width, float height)
        {
            Rect menu = SharedHudPresentation.MenuRect(width, height);
            SharedHudPresentation.DrawMenu(menu, "Paused · " + DradeRaSave.ActiveSlotName, "Menu");
            // Closing the menu here does not stop this pass, so the rest of the menu is still
            // drawn for this event.
            if (SharedHudPresentation.CloseButton(menu)) SetPauseMenuOpen(false);

            // The page checks below compare settingsPage against these array positions, so
            // reordering the array changes which content each tab shows.
            string[] sections = { "Game", "Audio", "Controls", "Accessibility", "Super admin" };
            for (int i = 0; i < sections.Length; i++)
            {
                // Tabs are stacked 58 px apart, so tab 2 starts at menu.y + 80 + 116 = menu.y +
                // 196.
                Rect section = new Rect(menu.x + 24f, menu.y + 80f + i * 58f, 172f, 48f);
                // The first tab passes "Controls" as its second argument, while the other tabs
                // pass their own section name. Clicking a tab stores its index, and the tab drawn
                // with the selected style is the one whose index matches settingsPage.
                if (SharedHudPresentation.IconButton(section, i == 0 ? "Controls" : sections[i], sections[i],
                    i == settingsPage ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button)) settingsPage = i;
            }
            // The content column starts 220 px inside the menu. Its width subtracts 244 px, which
            // is that offset plus a 24 px right margin.
            float x = menu.x + 220f, top = menu.y + 82f, contentWidth = menu.width - 244f;
            if (settingsPage == 0)
            {
                GUI.Label(new Rect(x, top, contentWidth, 64f), "Take your time. Your journey continues when you resume.", SharedHudPresentation.Ink);
                if (SharedHudPresentation.IconButton(new Rect(x, top + 86f, contentWidth, 48f), "Play", "Resume", SharedHudPresentation.SelectedButton))
                    SetPauseMenuOpen(false);
                if (SharedHudPresentation.IconButton(new Rect(x, top + 146f, contentWidth, 48f), "Home", "Main menu", SharedHudPresentation.Button))
                    ExitToMainMenu();
                // On mobile platforms the Quit button is not drawn at all, so it cannot be clicked
                // there.
                if (!Application.isMobilePlatform && GUI.Button(new Rect(x, top + 206f, contentWidth, 48f), "Quit game", SharedHudPresentation.Button))
                    QuitGame();
                GUI.Label(new Rect(x, top + 270f, contentWidth, 52f), "Progress is saved before leaving.", SharedHudPresentation.InkSmall);
            }
            else if (settingsPage == 1)
            {
                SharedHudPresentation.Icon(new Rect(x, top, 28f, 28f), "Audio", new Color(0.2f, 0.3f, 0.22f));
                GUI.Label(new Rect(x + 40f, top, contentWidth - 40f, 36f), "Music", SharedHudPresentation.InkHeading);
                // Each volume slider reads the stored value and draws the slider from it. The
                // result is written back only when it differs by more than Mathf.Approximately, so
                // passes where the slider does not move leave the setting alone.
                float previous = DradeRa.Audio.FantasyAudioSettings.MusicVolume;
                float next = GUI.HorizontalSlider(new Rect(x, top + 52f, contentWidth - 130f, 44f), previous, 0f, 1f,
                    SharedHudPresentation.Slider, SharedHudPresentation.SliderThumb);
                if (!Mathf.Approximately(next, previous)) DradeRa.Audio.FantasyAudioSettings.MusicVolume = next;
                // The music button goes through ToggleMusicMute, while the ambience button below
                // flips AmbienceMuted directly.
                if (GUI.Button(new Rect(x + contentWidth - 118f, top + 36f, 118f, 48f), DradeRa.Audio.FantasyAudioSettings.MusicMuted ? "Unmute" : "Mute", SharedHudPresentation.Button))
                    DradeRa.Audio.FantasyAudioSettings.ToggleMusicMute();

                SharedHudPresentation.Icon(new Rect(x, top + 112f, 28f, 28f), "Audio", new Color(0.2f, 0.3f, 0.22f));
                GUI.Label(new Rect(x + 40f, top + 112f, contentWidth - 40f, 36f), "Sea & ambience", SharedHudPresentation.InkHeading);
                previous = DradeRa.Audio.FantasyAudioSettings.AmbienceVolume;
                next = GUI.HorizontalSlider(new Rect(x, top + 164f, contentWidth - 130f, 44f), previous, 0f, 1f,
                    SharedHudPresentation.Slider, SharedHudPresentation.SliderThumb);
                if (!Mathf.Approximately(next, previous)) DradeRa.Audio.FantasyAudioSettings.AmbienceVolume = next;
                if (GUI.Button(new Rect(x + contentWidth - 118f, top + 148f, 118f, 48f), DradeRa.Audio.FantasyAudioSettings.AmbienceMuted ? "Unmute" : "Mute", SharedHudPresentation.Button))
                    DradeRa.Audio.FantasyAudioSettings.AmbienceMuted = !DradeRa.Audio.FantasyAudioSettings.AmbienceMuted;
                // Saving waits for a mouse-up so that dragging a slider does not save on every
                // event. rawType is used because it keeps the original event type even after a
                // control has consumed the event. Any mouse release while this page is shown
                // triggers a save.
                if (Event.current.rawType == EventType.MouseUp) DradeRa.Audio.FantasyAudioSettings.Save();
            }
            else if (settingsPage == 2)
            {
                // The touch layout and the keyboard-and-mouse layout each get their own fixed help
                // text.
                string guidance = SharedHudPresentation.Touch
                    ? "Left pad: drag to move; centre tap performs Action.\n\nRight pad: drag to look; up/down changes altitude while flying or swimming. Centre tap toggles Fly; top-arrow tap jumps on the ground.\n\nFire and Boost are separate. + / − zoom the camera; Talk performs your emote."
                    : "W/S move · A/D turn · Q/R strafe\nShift boost · Alt slow\nSpace jump/ascend · Ctrl/C/X descend\nZ flight · Left click action · F/G/right click fire\nMouse drag look · Wheel zoom · O talk\nM journal · Tab party · K calendar · Escape menu\n\nPhysical controllers retain their configured bindings.";
                GUI.Label(new Rect(x, top, contentWidth, menu.height - 170f), guidance, SharedHudPresentation.Ink);
                // The toggle returns the new state, and the setter is called only when that state
                // actually changes.
                bool persistent = GUI.Toggle(new Rect(x, menu.yMax - 76f, contentWidth, 48f), SharedHudPresentation.PersistentGuidance,
                    "Keep touch instructions visible", SharedHudPresentation.Button);
                if (persistent != SharedHudPresentation.PersistentGuidance)
                    SharedHudPresentation.SetPersistentGuidance(persistent);
            }
            else if (settingsPage == 4)
            {
                // The admin panel receives the content area from the top of the page down to 24 px
                // above the bottom of the menu.
                DrawSuperAdmin(new Rect(x, top, contentWidth, menu.yMax - top - 24f));
            }
            else
            {
                GUI.Label(new Rect(x, top, contentWidth, 40f), "Text size", SharedHudPresentation.InkHeading);
                string[] sizes = { "Standard", "Larger", "Largest" };
                // Each button is a third of the content width minus an 8 px gap. The loop index is
                // passed to SetTextSize and compared with TextSize, so array order must match the
                // stored values 0, 1 and 2.
                for (int i = 0; i < sizes.Length; i++)
                    if (GUI.Button(new Rect(x + i * contentWidth / 3f, top + 54f, contentWidth / 3f - 8f, 48f), sizes[i],
                        i == SharedHudPresentation.TextSize ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button))
                        SharedHudPresentation.SetTextSize(i);
                bool high = GUI.Toggle(new Rect(x, top + 128f, contentWidth, 48f), SharedHudPresentation.HighContrast,
                    "Stronger gameplay text backing", SharedHudPresentation.Button);
                if (high != SharedHudPresentation.HighContrast) SharedHudPresentation.SetHighContrast(high);
            }
        }

        /// <summary>
        /// Swaps nine style fields to the shared ink and button styles and later restores them. The
        /// early return on an unchanged flag is required: enabling twice in a row would copy the
        /// ink styles into the old fields, and the original styles would be lost.
        /// </summary>
        private void SetFieldJournalTheme(bool enabled)
        {
            if (fieldJournalTheme == enabled) return;
            fieldJournalTheme = enabled;
            if (enabled)
            {
                oldTitle = titleStyle; oldBody = bodyStyle; oldSmall = smallStyle;
                oldWrappedBody = wrappedBodyStyle; oldWrappedSmall = wrappedSmallStyle;
                oldRow = rowButtonStyle; oldMuted = mutedGlassStyle; oldCyan = cyanGlassStyle; oldCentered = centeredStyle;
                titleStyle = SharedHudPresentation.InkHeading; bodyStyle = SharedHudPresentation.Ink;
                smallStyle = SharedHudPresentation.InkSmall; wrappedBodyStyle = SharedHudPresentation.Ink;
                wrappedSmallStyle = SharedHudPresentation.InkSmall; rowButtonStyle = SharedHudPresentation.Button;
                mutedGlassStyle = SharedHudPresentation.Button; cyanGlassStyle = SharedHudPresentation.SelectedButton;
                centeredStyle = SharedHudPresentation.Ink;
            }
            else
            {
                titleStyle = oldTitle; bodyStyle = oldBody; smallStyle = oldSmall;
                wrappedBodyStyle = oldWrappedBody; wrappedSmallStyle = oldWrappedSmall;
                rowButtonStyle = oldRow; mutedGlassStyle = oldMuted; cyanGlassStyle = oldCyan; centeredStyle = oldCentered;
            }
        }

        /// <summary>
        /// Static entry point that does nothing when there is no HUD instance. It opens the pause
        /// menu and then selects page 4, which is the Super admin tab.
        /// </summary>
        public static void OpenSuperAdmin()
        {
            if (!instance) return;
            instance.SetPauseMenuOpen(true);
            instance.settingsPage = 4;
        }

        /// <summary>
        /// Draws the age and island-jump testing controls inside a scroll view. If no
        /// SuperAdminTools is active, only a notice is shown.
        /// </summary>
        private void DrawSuperAdmin(Rect viewport)
        {
            Testing.SuperAdminTools admin = Testing.SuperAdminTools.Active;
            if (!admin)
            {
                GUI.Label(viewport, "Testing controls are available in the main world.", SharedHudPresentation.Ink);
                return;
            }
            // Only dragonettes that carry a DragonetteStageResolver are listed. adminDragon 0
            // means the player, and values 1 to Length map to companions[adminDragon - 1].
            var companions = dragonettes.Where(d => d.GetComponent<Creatures.Dragonettes.DragonetteStageResolver>()).ToArray();
            // Clamping keeps the stored index valid if the companion list shrinks. For example,
            // with 3 companions the index stays within 0 to 3.
            adminDragon = Mathf.Clamp(adminDragon, 0, companions.Length);
            const float scrollBarWidth = 28f;
            float width = viewport.width - scrollBarWidth;
            adminScroll = SharedHudPresentation.BeginScrollView(viewport, adminScroll,
                new Rect(0f, 0f, width, 828f), false, true);
            GUI.Label(new Rect(0f, 0f, width, 50f), "SUPER ADMIN · Desktop and iOS", SharedHudPresentation.InkHeading);
            GUI.Label(new Rect(0f, 50f, width, 66f), "Age overrides last for this session. Saved growth is unchanged. Land before changing Midnight’s age.", SharedHudPresentation.InkSmall);

            string companionName = adminDragon == 0 ? "Midnight · Player" : companions[adminDragon - 1].Identity.DisplayName;
            // Steps backwards with wrap-around over Length + 1 entries. Adding Length instead of
            // subtracting 1 avoids a negative remainder. With 3 companions, 0 becomes (0+3)%4 = 3,
            // and 2 becomes 5%4 = 1.
            if (GUI.Button(new Rect(0f, 120f, 48f, 48f), "‹", SharedHudPresentation.Button)) adminDragon = (adminDragon + companions.Length) % (companions.Length + 1);
            GUI.Label(new Rect(56f, 120f, width - 112f, 48f), companionName, SharedHudPresentation.InkHeading);
            // Steps forwards with wrap-around. With 3 companions, 3 becomes 4%4 = 0, which is the
            // player again.
            if (GUI.Button(new Rect(width - 48f, 120f, 48f, 48f), "›", SharedHudPresentation.Button)) adminDragon = (adminDragon + 1) % (companions.Length + 1);

            // The current stage of the selected dragon decides which age button is drawn with the
            // selected style.
            Creatures.Dragonettes.DragonetteDevelopmentStage current = adminDragon == 0 ? admin.PlayerStage
                : companions[adminDragon - 1].GetComponent<Creatures.Dragonettes.DragonetteStageResolver>().CurrentStage;
            for (int i = 0; i < adminAges.Length; i++)
            {
                var age = adminAges[i];
                // Age buttons form a three-column grid with rows 58 px apart. Index 4 lands in
                // column 1 at y = 180 + 58 = 238.
                if (GUI.Button(new Rect(i % 3 * width / 3f, 180f + i / 3 * 58f, width / 3f - 8f, 48f), age.ToString(),
                    age == current ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button))
                {
                    if (adminDragon == 0) admin.SetPlayerAge(age);
                    else companions[adminDragon - 1].GetComponent<Creatures.Dragonettes.DragonetteStageResolver>().SetAdminReviewStage(age);
                }
            }
            // Reset sets the player to Adolescent, while for a companion it passes null to
            // SetAdminReviewStage instead of a stage.
            if (GUI.Button(new Rect(2f * width / 3f, 238f, width / 3f - 8f, 48f), "Reset age", SharedHudPresentation.Button))
            {
                if (adminDragon == 0) admin.SetPlayerAge(Creatures.Dragonettes.DragonetteDevelopmentStage.Adolescent);
                else companions[adminDragon - 1].GetComponent<Creatures.Dragonettes.DragonetteStageResolver>().SetAdminReviewStage(null);
            }

            GUI.Label(new Rect(0f, 300f, width, 40f), "Jump to an island", SharedHudPresentation.InkHeading);
            GUI.Label(new Rect(0f, 344f, width, 66f), "Moves the player to supported ground. Friends stay where they are. Travel and mission receipts still need to be earned.", SharedHudPresentation.InkSmall);
            // The current GUI.enabled value is saved so the destination buttons can be disabled
            // while a jump is in progress. It is restored afterwards so later controls are not
            // greyed out.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !admin.IsJumping;
            // Destinations are laid out two per row, 58 px apart, starting at y 420.
            for (int i = 0; i < Testing.SuperAdminTools.Destinations.Length; i++)
                if (GUI.Button(new Rect(i % 2 * width / 2f, 420f + i / 2 * 58f, width / 2f - 8f, 48f),
                    Testing.SuperAdminTools.Destinations[i], SharedHudPresentation.Button))
                    admin.JumpTo(Testing.SuperAdminTools.Destinations[i]);
            GUI.enabled = enabled;
            GUI.Label(new Rect(0f, 720f, width, 86f), admin.Status, SharedHudPresentation.InkSmall);
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Returns false when there is no controller or it refuses to open. Otherwise it opens the
        /// calendar, raises the keepsake page flag and resets the scroll so the page starts at the
        /// top.
        /// </summary>
        private bool TryOpenVolcanoKeepsakeChoices()
        {
            HavenOccasionController occasions = HavenOccasionController.Active;
            if (!occasions || !occasions.CanOpenVolcanoKeepsakeChoices) return false;
            SetCalendarOpen(true);
            volcanoKeepsakeChoicesOpen = true;
            keepsakeScroll = Vector2.zero;
            return true;
        }

        /// <summary>
        /// Shows one of four states in priority order: a nearby fallen stone, a keepsake being
        /// carried, a nearby kept gift, or otherwise the controls for choosing and making a gift.
        /// </summary>
        private void DrawVolcanoKeepsakeChoices(Rect panel)
        {
            HavenOccasionController occasions = HavenOccasionController.Active;
            if (!occasions || !occasions.OwnsCurrentSave) { SetCalendarOpen(false); return; }
            HavenOccasionsState occasion = occasions.State;
            // The content width is the panel width minus an 84 px inset. The half and quarter
            // widths size the two-column and four-column button rows.
            float width = panel.width - 84f, halfWidth = width / 2f, quarterWidth = width / 4f;
            keepsakeScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32f, panel.y + 86f, panel.width - 64f, panel.height - 170f),
                keepsakeScroll, new Rect(0f, 0f, width, 560f), false, true);
            // Branches below change GUI.enabled for single buttons. The value saved here is
            // restored at the end, so the state never leaks out of this page.
            bool enabled = GUI.enabled;
            GUI.Label(new Rect(0f, 0f, width, 72f), "Violet: A little stone can hold a whole adventure. Who shall we bring the memory home to?", OccasionBodyStyle);

            // A non-negative NearbyFallenStone selects this branch ahead of every other state.
            if (occasions.NearbyFallenStone >= 0)
            {
                GUI.Label(new Rect(0f, 90f, width, 84f), "This stone has already fallen beside our cool resting place, clear of the lava. We can keep it, or leave it here.", OccasionBodyStyle);
                // Keeping the stone is disabled once the workshop already holds 12 fallen stones.
                // Leaving it stays available.
                GUI.enabled = enabled && occasion.Workshop.MaterialCount(HavenGiftMaterial.FallenStone) < 12;
                // Each action closes the calendar before asking the controller to carry out the
                // choice.
                if (GUI.Button(new Rect(0f, 192f, halfWidth - 6f, 44f), "Keep this fallen stone", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryChooseFallenStone(true); }
                GUI.enabled = enabled;
                if (GUI.Button(new Rect(halfWidth, 192f, halfWidth - 6f, 44f), "Leave it here", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryChooseFallenStone(false); }
                GUI.Label(new Rect(0f, 258f, width, 120f), "When we return to Haven, visit Violet to choose the gift's form and its recipient. There is no birthday deadline, and we can take our time.", OccasionBodyStyle);
            }
            else if (occasion.VolcanoKeepsake.IsCarrying)
            {
                HavenFriend recipient = occasion.VolcanoKeepsake.Recipient;
                GUI.Label(new Rect(0f, 96f, width, 100f), GiftDesignName(occasion.VolcanoKeepsake.Design) + " for " + recipient + ". A reminder of our shared mountain expedition.", OccasionBodyStyle);
                GUI.enabled = enabled && occasions.CanGiveVolcanoKeepsake;
                if (GUI.Button(new Rect(0f, 216f, width, 44f), "Give our keepsake to " + recipient, OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryGivePersonalGift(recipient); }
                GUI.enabled = enabled;
                GUI.Label(new Rect(0f, 282f, width, 90f), "Visit your friend at Haven when they are free. They will keep the gift at their home, with the expedition remembered.", OccasionBodyStyle);
            }
            else if (occasions.NearbyKeptVolcanoGift != HavenFriend.Midnight)
            {
                GUI.Label(new Rect(0f, 100f, width, 150f), occasions.KeptVolcanoGiftRecall, OccasionBodyStyle);
                GUI.Label(new Rect(0f, 276f, width, 110f), "A little memory brought home. Other friends and different forms can hold another shared adventure.", OccasionBodyStyle);
            }
            else
            {
                GUI.Label(new Rect(0f, 88f, width, 64f), string.Format("Collected: {0} fallen stones · {1} driftwood\nVisit Violet at Haven to make the gift together.", occasion.VolcanoKeepsake.AvailableStones, occasion.Workshop.MaterialCount(HavenGiftMaterial.Driftwood)), OccasionSmallStyle);
                // Seven friend buttons are built from enum values 1 to 7, skipping value 0, four
                // per row. For example, i = 5 is friend 6, drawn in column 1 at y = 168 + 44 =
                // 212.
                for (int i = 0; i < 7; i++)
                {
                    HavenFriend friend = (HavenFriend)(i + 1);
                    if (GUI.Button(new Rect(i % 4 * quarterWidth, 168f + i / 4 * 44f, quarterWidth - 6f, 38f), (keepsakeRecipient == friend ? "• " : "") + friend, OccasionButtonStyle)) keepsakeRecipient = friend;
                }
                // WarmStone always takes the left half and StonePath the right half, whatever
                // order the array lists them in.
                HavenGiftDesign[] designs = { HavenGiftDesign.WarmStone, HavenGiftDesign.StonePath };
                for (int i = 0; i < designs.Length; i++)
                    if (GUI.Button(new Rect(designs[i] == HavenGiftDesign.WarmStone ? 0f : halfWidth, 272f, halfWidth - 6f, 44f), (keepsakeForm == designs[i] ? "• " : "") + GiftDesignName(designs[i]), OccasionButtonStyle)) keepsakeForm = designs[i];
                GUI.Label(new Rect(0f, 332f, width, 60f), keepsakeForm == HavenGiftDesign.WarmStone
                    ? "One fallen stone and one driftwood: a smooth, linen-wrapped reminder of our quiet rest."
                    : "One fallen stone and two driftwood: carve the two curves that welcome travelling friends.", OccasionSmallStyle);
                // already only chooses the hint text. Whether the Make button is enabled is
                // decided by CanMakeVolcanoKeepsake.
                bool already = occasion.VolcanoKeepsake.HasGift(keepsakeRecipient, keepsakeForm);
                GUI.enabled = enabled && occasions.CanMakeVolcanoKeepsake(keepsakeRecipient, keepsakeForm);
                if (GUI.Button(new Rect(0f, 404f, width, 44f), "Make for " + keepsakeRecipient + " with Violet", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryMakeVolcanoKeepsake(keepsakeRecipient, keepsakeForm); }
                GUI.enabled = enabled;
                // The hint checks in order: a gift this friend already keeps, then no available
                // stones, then the default message.
                GUI.Label(new Rect(0f, 466f, width, 84f), already ? "Your friend already keeps this design. Choose another form or another friend."
                    : occasion.VolcanoKeepsake.AvailableStones == 0 ? "Invite Violet to the mountain's cool outer rest to choose a fallen stone. The journal compass can guide us."
                    : "We can make a different keepsake on another visit. No deadline; the memory stays with us.", OccasionSmallStyle);
            }
            GUI.enabled = enabled;
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Same pattern as the volcano page: refuse without a willing controller, otherwise open
        /// the calendar with the scroll reset and raise the mountain page flag.
        /// </summary>
        private bool TryOpenWarmMountainChoices()
        {
            HavenOccasionController occasions = HavenOccasionController.Active;
            if (!occasions || !occasions.CanOpenWarmMountainChoices) return false;
            SetCalendarOpen(true);
            warmMountainScroll = Vector2.zero;
            warmMountainChoicesOpen = true;
            return true;
        }

        /// <summary>
        /// Lists the outing's steps in order: hear the invitation, read the warnings, then pick a
        /// rest. Each button is enabled by its own controller gate, and every action closes the
        /// calendar before calling the controller.
        /// </summary>
        private void DrawWarmMountainChoices(Rect panel)
        {
            HavenOccasionController occasions = HavenOccasionController.Active;
            if (!occasions || !occasions.OwnsCurrentSave) { SetCalendarOpen(false); return; }
            // Every row is placed relative to markerStart, so moving the whole block only needs
            // this one value changed.
            const float x = 0f, markerStart = 0f;
            float width = panel.width - 84f;
            warmMountainScroll = SharedHudPresentation.BeginScrollView(new Rect(panel.x + 32f, panel.y + 82f, panel.width - 64f, panel.height - 104f),
                warmMountainScroll, new Rect(0f, 0f, width, 650f), false, true);
            GUI.Label(new Rect(x, markerStart, width, 112f), "Blaze: The mountain has a cool outer path. We can learn it together and leave the lava alone. Invite me with TAB and bring up to two other willing friends. Meet at the eastern landing and stay together on dry ground.", OccasionBodyStyle);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && occasions.CanAskWarmMountain;
            if (GUI.Button(new Rect(x, markerStart + 122f, width, 42f), "Hear Blaze's invitation", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryAskWarmMountain(); }
            GUI.enabled = enabled;
            GUI.Label(new Rect(x, markerStart + 180f, width, 78f), "Follow the journal compass along the outer path. At the warning board, read together before choosing a rest. We can return home whenever we wish; no dangerous area needs to be entered.", OccasionBodyStyle);
            GUI.enabled = enabled && occasions.CanReadMountainWarnings;
            if (GUI.Button(new Rect(x, markerStart + 268f, width, 42f), "Read the outer-path warnings with Blaze", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryReadMountainWarnings(); }
            // Both rest buttons share the CanChooseMountainRest gate, which stays in force until
            // it is restored after the second button.
            GUI.enabled = enabled && occasions.CanChooseMountainRest;
            if (GUI.Button(new Rect(x, markerStart + 318f, width, 42f), "Rest in the shaded meadow", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryChooseMountainRest(HavenMountainRest.ShadedMeadow); }
            if (GUI.Button(new Rect(x, markerStart + 368f, width, 42f), "Rest on the cool rock terrace", OccasionButtonStyle)) { SetCalendarOpen(false); occasions.TryChooseMountainRest(HavenMountainRest.RockTerrace); }
            GUI.enabled = enabled;
            // The footer shows, in priority order, a note while the warnings are being read, then
            // the chosen rest, then the default pause note.
            GUI.Label(new Rect(x, markerStart + 428f, width, 80f), occasions.IsReadingMountainWarnings
                ? "Close this page to share time reading. Leaving or changing the invited company stops the reading."
                : occasions.State.WarmMountain.HasChosenRest
                    ? "Our choice: " + (occasions.State.WarmMountain.ChosenRest == HavenMountainRest.ShadedMeadow ? "shaded meadow" : "cool terrace") + ". Follow Blaze's route and arrive together."
                    : "The world is paused while you choose. Close this page to spend time together.", OccasionBodyStyle);
            if (GUI.Button(new Rect(x, markerStart + 518f, width, 42f), "Open the Haven calendar", OccasionButtonStyle)) SetCalendarOpen(true);
            // Because of the && order, the Fern button is not drawn or clickable unless
            // CanOpenFernOutingChoices is true.
            if (occasions.CanOpenFernOutingChoices && GUI.Button(new Rect(x, markerStart + 568f, width, 42f), "Hear Fern's nearby invitation", OccasionButtonStyle))
            {
                TryOpenFernOutingChoices();
            }
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>
        /// Looks for the weather controller on the same object as the active day-night clock. It
        /// shows a notice instead when either the controller or its state is missing.
        /// </summary>
        private void DrawSharedWeather(Rect viewport)
        {
            Atmosphere.FantasyDayNightController clock = Atmosphere.FantasyDayNightController.Active;
            Weather.HavenWeatherController weather = clock ? clock.GetComponent<Weather.HavenWeatherController>() : null;
            if (weather?.State == null)
            {
                GUI.Label(viewport, "The Haven forecast will return with the overworld.", SharedHudPresentation.Ink);
                return;
            }
            const float scrollBarWidth = 24f;
            float width = viewport.width - scrollBarWidth;
            // Rows are taller on touch screens, and that height drives both the row positions and
            // the scroll content height.
            float rowHeight = SharedHudPresentation.Touch ? 176f : 148f;
            // The content height is a 154 px header, five rows and a 100 px footer. On touch that
            // is 154 + 880 + 100 = 1134 px, and otherwise 994 px.
            sharedPageScroll = SharedHudPresentation.BeginScrollView(viewport, sharedPageScroll,
                new Rect(0f, 0f, width, 154f + 5f * rowHeight + 100f), false, true);
            GUI.Label(new Rect(16f, 4f, width - 32f, 40f), "HAVEN SKIES · FIVE DAYS", SharedHudPresentation.InkHeading);
            GUI.Label(new Rect(16f, 48f, width - 32f, 44f), string.Format("Now · {0}   |   {1}", weather.CurrentWeatherName, clock.CalendarDate), SharedHudPresentation.Ink);
            GUI.Label(new Rect(16f, 94f, width - 32f, 54f), "Storms ebb and surge. Heavy spells can become downpours; snowfall leaves a brief, melting dusting.", SharedHudPresentation.InkSmall);
            for (int i = 0; i < 5; i++)
            {
                // Each row uses the absolute day, today plus i, so both the date and the summary
                // refer to that future day.
                int day = clock.ElapsedGameDays + i;
                Calendar.HavenDate date = new Calendar.HavenDate(day, clock.DaysPerSeason);
                float y = 154f + i * rowHeight;
                SharedHudPresentation.Line(new Rect(16f, y, width - 32f, 1f), new Color(0.38f, 0.55f, 0.55f, 0.45f));
                // The accent bar uses a paler blue for winter days and teal for every other
                // season.
                SharedHudPresentation.Line(new Rect(16f, y + 16f, 4f, rowHeight - 32f), date.Season == Calendar.HavenSeason.Winter ? new Color(0.45f, 0.72f, 0.85f) : new Color(0.25f, 0.6f, 0.6f));
                string message = i == 0 ? "TODAY" : i == 1 ? "TOMORROW" : "IN " + i + " DAYS";
                GUI.Label(new Rect(34f, y + 10f, width - 52f, 36f), message + "   ·   " + date,
                    SharedHudPresentation.InkHeading);
                // The summary is requested from the schedule with the state's seed, the absolute
                // day and the season length.
                GUI.Label(new Rect(34f, y + 52f, width - 52f, rowHeight - 60f),
                    Weather.HavenWeatherSchedule.ForecastDaySummary(weather.State.seed, day, clock.DaysPerSeason), SharedHudPresentation.Ink);
            }
            GUI.Label(new Rect(16f, 154f + 5f * rowHeight, width - 32f, 90f), "Times follow your Haven clock. Weather stays near Haven; roofs shelter you. The forecast resumes from your saved day.", SharedHudPresentation.InkSmall);
            SharedHudPresentation.EndScrollView();
        }

        /// <summary>True while the HUD exists and is active and enabled.</summary>
        public static bool IsActive
        {
            get { return instance != null && instance.isActiveAndEnabled; }
        }

        /// <summary>True when an overlay, not only the live cursor, would receive this pointer position.</summary>
        public static bool IsPointerOverlayOpen
        {
            // Checks the same two flags as IsGameplayPaused, so the two properties currently
            // always agree.
            get { return instance != null && (instance.nearbyChooserOpen || instance.pauseMenuOpen); }
        }

        /// <summary>True while modal menus or pointer-driven interactions deliberately pause simulation.</summary>
        public static bool IsGameplayPaused
        {
            get { return instance != null && (instance.pauseMenuOpen || instance.nearbyChooserOpen); }
        }

        /// <summary>True only when the supplied position is over a visible HUD surface.</summary>
        public static bool WantsPointerAtScreenPosition(Vector2 position)
        {
            // Returns false when no HUD instance exists. Otherwise it defers to the instance's own
            // hit test for the given position.
            return instance != null && instance.WantsPointerAt(position);
        }

        /// <summary>Legacy compatibility for callers without their own pointer position.</summary>
        public static bool WantsPointerInput
        {
            // Uses the legacy Input.mousePosition as the position to test.
            get { return instance != null && instance.WantsPointerAt(Input.mousePosition); }
        }

        /// <summary>
        /// Counts the non-null entries in newbornHeadshots. A null collection counts as 0.
        /// </summary>
        public int ConfiguredHeadshotCount
        {
            get
            {
                return newbornHeadshots == null
                    ? 0 : newbornHeadshots.Count(item => item != null);
            }
        }

        /// <summary>
        /// Requires exactly 7 configured newborn headshots plus all five named stage headshots.
        /// Having 8 newborn entries also returns false.
        /// </summary>
        public bool HasAllStageHeadshots
        {
            get
            {
                return ConfiguredHeadshotCount == 7
                    && galeHatchlingHeadshot != null
                    && galeYoungHeadshot != null
                    && galeAdolescentHeadshot != null
                    && rosieYoungHeadshot != null
                    && glimmerYoungHeadshot != null;
            }
        }
    }
}
