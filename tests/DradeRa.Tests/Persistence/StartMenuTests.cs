/*
 * Drives the start menu and the save layer through a full player boot to check how save slots keep
 * their progress apart. It also checks that slot names are trimmed or fall back to a default, and
 * that slot indices outside 0 to 4 throw. Each test begins with SaveEnvironment.Fresh, so slots
 * written by earlier tests cannot leak in. BootMenu is always called before any menu method
 * because the menu ignores input while the account host is busy. SaveEnvironment.Restart followed
 * by BootMenu checks what persists across a quit and reopen of the game.
 */
using System;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace DradeRa.Tests.Persistence
{
    [Collection("Engine")]
    public class StartMenuTests
    {
        /// <summary>
        /// Boots the player and returns its menu only once FantasyAccountSync is idle. It fails the
        /// test if no menu exists or if the host is still busy when the bound of 30 passed to
        /// StepUntil runs out.
        /// </summary>
        static BrandedLoadingScreen BootMenu()
        {
            global::Player.Program.Boot();
            BrandedLoadingScreen menu = UnityEngine.Object.FindFirstObjectByType<BrandedLoadingScreen>();
            Assert.NotNull(menu);
            // The account host refuses menu input until it has loaded its profiles.
            Assert.True(SaveEnvironment.StepUntil(() => !FantasyAccountSync.Busy, 30));
            return menu;
        }

        [Fact]
        public void NamedNewGameInSlotTwoKeepsItsProgressApartFromSlotZeroAndSurvivesARestart()
        {
            SaveEnvironment.Fresh();
            // Slot 0 gets canonical activity 1, so the later assertions can prove that slot 2
            // neither inherits it nor hides it.
            DradeRaSave.StartNewGame(0, "First");
            DradeRaSave.MarkCanonicalActivity(1);

            BrandedLoadingScreen menu = BootMenu();
            menu.SelectSlot(2);
            // NewGame takes the slot name from slotNameInput, so a bare InputField holding "Nest"
            // names the game started in slot 2.
            menu.slotNameInput = new GameObject("Slot name").AddComponent<InputField>();
            menu.slotNameInput.text = "Nest";
            menu.NewGame();
            // The test waits for the gameplay scene before adding fish, so that the 3 fish are
            // counted against the newly started slot 2.
            Assert.True(SaveEnvironment.StepUntil(() => SceneManager.GetActiveScene().name == menu.targetSceneName));
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Clownfish, 3);

            SaveEnvironment.Restart();
            // After the restart the last active slot, 2, comes back with its name and fish, and
            // slot 0's activity flag stays out of view.
            menu = BootMenu();
            Assert.Equal(2, DradeRaSave.ActiveSlotIndex);
            DradeRaSave.SaveSlotInfo nest = DradeRaSave.GetSlotInfo(2);
            Assert.True(nest.Exists);
            Assert.Equal("Nest", nest.Name);
            Assert.Equal(3, DradeRaSave.FishInventory);
            Assert.False(DradeRaSave.HasCanonicalActivity(1));

            // Switching back through the menu shows slot 0 unchanged: it is named "First", has no
            // fish and still has activity 1.
            menu.SelectSlot(0);
            Assert.Equal("First", DradeRaSave.ActiveSlotName);
            Assert.Equal(0, DradeRaSave.FishInventory);
            Assert.True(DradeRaSave.HasCanonicalActivity(1));
        }

        [Fact]
        public void RestartingAnExistingSlotNeedsASecondConfirmAndClearsOnlyThatSlot()
        {
            SaveEnvironment.Fresh();
            DradeRaSave.StartNewGame(1, "Other");
            DradeRaSave.AddFish(2);
            // Slot 4 is started last, so it is the slot active at boot; slot 1 and its 2 fish
            // serve as the control.
            DradeRaSave.StartNewGame(4, "Old");
            DradeRaSave.AddFish(5);

            BrandedLoadingScreen menu = BootMenu();
            Assert.Equal(4, DradeRaSave.ActiveSlotIndex);
            menu.NewGame();
            // The first NewGame on an existing slot only asks for confirmation. Three idle steps
            // later, the 5 fish and the name "Old" are still there.
            SaveEnvironment.StepUntil(() => false, 3);
            Assert.Equal(5, DradeRaSave.FishInventory);
            Assert.Equal("Old", DradeRaSave.ActiveSlotName);

            // The second NewGame resets slot 4's fish to 0 but keeps its name.
            menu.NewGame();
            Assert.Equal(0, DradeRaSave.FishInventory);
            Assert.Equal("Old", DradeRaSave.ActiveSlotName);
            // Slot 1 still holds its 2 fish, so the reset cleared only the active slot.
            DradeRaSave.SelectSlot(1);
            Assert.Equal(2, DradeRaSave.FishInventory);
        }

        [Fact]
        public void NumberKeyThreeThenNStartsANewGameInSlotThree()
        {
            SaveEnvironment.Fresh();
            BrandedLoadingScreen menu = BootMenu();
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>();
            PlayerLoopRunner.Step(2); // the account host is busy again in the first frame
            // Number keys count from one, so pressing "3" selects slot index 2, as the assertion
            // below checks.
            InputState.Change(keyboard.TryGetChildControl<KeyControl>("3"), 1f);
            PlayerLoopRunner.Step(1);
            // With a slot chosen, "n" starts a new game there, and the wait that follows needs the
            // scene change that NewGame causes.
            InputState.Change(keyboard.TryGetChildControl<KeyControl>("n"), 1f);
            Assert.True(SaveEnvironment.StepUntil(() => SceneManager.GetActiveScene().name == menu.targetSceneName));
            Assert.Equal(2, DradeRaSave.ActiveSlotIndex);
            Assert.True(DradeRaSave.GetSlotInfo(2).Exists);
        }

        [Theory]
        [InlineData("  Cove  ", "Cove")]
        [InlineData("", "Slot 4")]
        [InlineData("   ", "Slot 4")]
        public void SlotNamesAreTrimmedAndBlankNamesFallBackToTheSlotNumber(string typed, string shown)
        {
            SaveEnvironment.Fresh();
            DradeRaSave.RenameSlot(3, typed);
            Assert.Equal(shown, DradeRaSave.GetSlotInfo(3).Name);
            // Renaming a slot does not create a save in it.
            Assert.False(DradeRaSave.GetSlotInfo(3).Exists);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(5)]
        public void SlotsOutsideZeroToFourAreRefused(int slot)
        {
            // Both -1 and 5 are refused, by SelectSlot and by GetSlotInfo alike, with
            // ArgumentOutOfRangeException.
            SaveEnvironment.Fresh();
            Assert.Throws<ArgumentOutOfRangeException>(() => DradeRaSave.SelectSlot(slot));
            Assert.Throws<ArgumentOutOfRangeException>(() => DradeRaSave.GetSlotInfo(slot));
        }

        [Fact]
        public void SlotInfoCountsTheSevenHavenResidentsOfThatSlotOnly()
        {
            SaveEnvironment.Fresh();
            DradeRaSave.StartNewGame(2, "Haven");
            foreach (int niche in new[] { 0, 3, 6 })
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + niche, 1);
            DradeRaSave.SelectSlot(0);
            // Slot 2 still counts 3 after slot 0 becomes active, so GetSlotInfo reads each slot's
            // own data rather than the active slot's.
            Assert.Equal(3, DradeRaSave.GetSlotInfo(2).ResidentCount);
            Assert.Equal(0, DradeRaSave.GetSlotInfo(0).ResidentCount);
            Assert.True(DradeRaSave.HasAnySave);
            // HasAnySave is true because slot 2 exists, while HasSave is false for the active slot
            // 0, which was never started.
            Assert.False(DradeRaSave.HasSave);
        }
    }
}
