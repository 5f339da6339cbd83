/*
 * Tests the controller settings that live in each save slot under slot-scoped SyncedPlayerPrefs
 * keys. It covers the deadzone clamp and the stick rescaling, the binding wizard's start, and
 * profile reset. The first test boots the game and goes through the loading screen's private
 * wizard method by reflection; with no gamepad attached, the wizard must stay on step 0. Slot
 * switching goes through the menu's SelectSlot and DradeRaSave.SelectSlot, and the settings read
 * afterwards must belong to the newly selected slot.
 */
using System;
using System.Reflection;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Persistence
{
    [Collection("Engine")]
    public class ControllerSettingsTests
    {
        [Fact]
        public void TheSettingsPanelKeepsEachSlotsControllerSettingsAndTheWizardStartsFromAClearedProfile()
        {
            // Slot 1 gets a finished binding profile before boot, so the wizard later has a
            // profile to clear.
            SaveEnvironment.Fresh();
            DradeRaSave.StartNewGame(1, "Pad");
            FantasyControllerBindings.FinishProfile();
            global::Player.Program.Boot();
            BrandedLoadingScreen menu = UnityEngine.Object.FindFirstObjectByType<BrandedLoadingScreen>();
            Assert.True(SaveEnvironment.StepUntil(() => !FantasyAccountSync.Busy, 30));
            // The start registers the Nimbus layout before the splash screen; the raw reader finds no device here.
            Assert.Contains(nameof(DradeRa.ControllerInput.NimbusOriginalMacGamepad), UnityEngine.InputSystem.InputSystem.ListLayouts());
            // Besides the layout check, no gamepad has been added in this test, so the raw reader
            // has nothing to list.
            Assert.Equal("No controller controls are available.", FantasyControllerRawReader.PollAndDescribe());

            DradeRaControls.ControllerEnabled = false;
            DradeRaControls.InvertControllerLookY = true;
            // Asking for 0.9 stores 0.45, and the stored float under slot 1's key holds the
            // clamped value too.
            DradeRaControls.ControllerDeadzone = 0.9f;
            Assert.Equal(0.45f, DradeRaControls.ControllerDeadzone);
            Assert.Equal(0.45f, SyncedPlayerPrefs.GetFloat("DradeRa.SaveSlotV2.1.Controller.Deadzone"));

            // The wizard start is private, so it is invoked by reflection; it turns the controller
            // back on and clears the slot's profile.
            typeof(BrandedLoadingScreen).GetMethod("StartControllerBindingWizard", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, null);
            Assert.True(DradeRaControls.ControllerEnabled);
            Assert.False(FantasyControllerBindings.HasProfile);
            // With no controller connected the wizard waits on its first step and stores nothing.
            SaveEnvironment.StepUntil(() => false, 60);
            Assert.Equal(0, typeof(BrandedLoadingScreen).GetField("bindingStep", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu));
            Assert.False(SyncedPlayerPrefs.HasKey("DradeRa.SaveSlotV2.1.Controller.Binding.Forward.Path"));

            // Slot 0 never had settings written, so it reads the default deadzone of 0.16 and no Y
            // inversion; going back to slot 1 brings its inversion back.
            menu.SelectSlot(0);
            Assert.Equal(0.16f, DradeRaControls.ControllerDeadzone);
            Assert.False(DradeRaControls.InvertControllerLookY);
            menu.SelectSlot(1);
            Assert.True(DradeRaControls.InvertControllerLookY);
        }

        /// <summary>
        /// Values below 0.05 rise to 0.05, values above 0.45 fall to 0.45, and 0.3 is kept; the
        /// check compares to 5 decimal places.
        /// </summary>
        [Theory]
        [InlineData(0f, 0.05f)]
        [InlineData(0.049f, 0.05f)]
        [InlineData(0.3f, 0.3f)]
        [InlineData(0.46f, 0.45f)]
        [InlineData(1f, 0.45f)]
        public void TheDeadzoneIsClampedToFiveToFortyFiveHundredths(float set, float stored)
        {
            SaveEnvironment.Fresh();
            DradeRaControls.ControllerDeadzone = set;
            Assert.Equal(stored, DradeRaControls.ControllerDeadzone, 5);
        }

        [Fact]
        public void AStoredDeadzoneOutsideTheRangeIsClampedWhenRead()
        {
            // The raw stored 0.01 is written past the setter, so only clamping on read can produce
            // 0.05.
            SaveEnvironment.Fresh();
            SyncedPlayerPrefs.SetFloat("DradeRa.SaveSlotV2.0.Controller.Deadzone", 0.01f);
            Assert.Equal(0.05f, DradeRaControls.ControllerDeadzone);
        }

        /// <summary>
        /// With the default deadzone 0.16, (0.58, 0) gives (0.58 − 0.16) / (1 − 0.16) = 0.42 / 0.84
        /// = 0.5; 0.1 is inside the deadzone and gives 0; (3, 4) has magnitude 5, whose rescaled
        /// value is capped at 1.
        /// </summary>
        [Theory]
        [InlineData(0.58f, 0f, 0.5f)]
        [InlineData(0.1f, 0f, 0f)]
        [InlineData(3f, 4f, 1f)]
        public void StickDirectionsAreRescaledPastTheDeadzone(float x, float y, float magnitude)
        {
            SaveEnvironment.Fresh();
            Assert.Equal(magnitude, DradeRaControls.ApplyControllerDeadzone(new Vector2(x, y)).magnitude, 4);
            // With the controller disabled, every direction comes back as zero.
            DradeRaControls.ControllerEnabled = false;
            Assert.Equal(0f, DradeRaControls.ApplyControllerDeadzone(new Vector2(x, y)).magnitude);
        }

        [Fact]
        public void ResettingTheProfileClearsEveryActionsBindingInTheActiveSlotOnly()
        {
            SaveEnvironment.Fresh();
            // Slots 0 and 2 each get a path for every action and a finished profile; slot 2 is
            // still active when the loop ends.
            foreach (int slot in new[] { 0, 2 })
            {
                DradeRaSave.SelectSlot(slot);
                foreach (FantasyControllerAction action in Enum.GetValues(typeof(FantasyControllerAction)))
                    SyncedPlayerPrefs.SetString("DradeRa.SaveSlotV2." + slot + ".Controller.Binding." + action + ".Path", "buttonSouth");
                FantasyControllerBindings.FinishProfile();
            }
            // Resetting while slot 2 is active clears slot 2's profile and bindings, and slot 0's
            // are still present once it is selected again.
            FantasyControllerBindings.ResetProfile();
            Assert.False(FantasyControllerBindings.HasProfile);
            Assert.False(SyncedPlayerPrefs.HasKey("DradeRa.SaveSlotV2.2.Controller.Binding.Pause.Path"));
            DradeRaSave.SelectSlot(0);
            Assert.True(FantasyControllerBindings.HasProfile);
            Assert.True(SyncedPlayerPrefs.HasKey("DradeRa.SaveSlotV2.0.Controller.Binding.Pause.Path"));
        }
    }
}
