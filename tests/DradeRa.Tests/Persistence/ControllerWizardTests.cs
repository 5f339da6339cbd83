/*
 * Drives the controller binding wizard with a virtual gamepad that the Input System test hooks
 * move, reading the menu's private step counter and armed flag by reflection. Each of the 15 steps
 * waits to be armed, gets one control pushed for a single frame, and must then move the step
 * forward, ending at −1. The stored path and sign keys are then read back through
 * FantasyControllerBindings.Value and Held. A second test checks that the raw reader's log holds
 * only changes made after its first poll, listed newest first.
 */
using System;
using System.Reflection;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace DradeRa.Tests.Persistence
{
    [Collection("Engine")]
    public class ControllerWizardTests
    {
        /// <summary>
        /// Instance and non-public members, used to read the loading screen's private wizard
        /// fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// bindingStep is the index of the current wizard step, and −1 once the wizard has
        /// finished.
        /// </summary>
        static int Step(BrandedLoadingScreen menu) => (int)typeof(BrandedLoadingScreen).GetField("bindingStep", Private).GetValue(menu);
        static bool Armed(BrandedLoadingScreen menu) => (bool)typeof(BrandedLoadingScreen).GetField("bindingCaptureArmed", Private).GetValue(menu);
        /// <summary>
        /// Builds a slot 0 binding key from the action's enum name and a suffix such as ".Path" or
        /// ".Sign".
        /// </summary>
        static string Binding(FantasyControllerAction action, string part) => "DradeRa.SaveSlotV2.0.Controller.Binding." + action + part;

        [Fact]
        public void TheWizardStoresOneBindingForEachOfItsFifteenStepsAndTheDragonControlsReadThem()
        {
            SaveEnvironment.Fresh();
            global::Player.Program.Boot();
            BrandedLoadingScreen menu = UnityEngine.Object.FindFirstObjectByType<BrandedLoadingScreen>();
            Assert.True(SaveEnvironment.StepUntil(() => !FantasyAccountSync.Busy, 30));
            // A software gamepad whose controls the test sets directly through InputState.Change.
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            // The menu's "CALIBRATE ALL CONTROLS" button is IMGUI, which never reports a click here.
            typeof(BrandedLoadingScreen).GetMethod("StartControllerBindingWizard", Private).Invoke(menu, null);

            // The wizard's order: ten directions, then five buttons.
            (InputControl control, float value)[] moves =
            {
                (pad.leftStick.y, 1f), (pad.leftStick.y, -1f), (pad.leftStick.x, -1f), (pad.leftStick.x, 1f),
                (pad.leftShoulder, 1f), (pad.rightShoulder, 1f),
                (pad.rightStick.x, -1f), (pad.rightStick.x, 1f), (pad.rightStick.y, 1f), (pad.rightStick.y, -1f),
                (pad.buttonSouth, 1f), (pad.buttonEast, 1f), (pad.buttonWest, 1f), (pad.rightTrigger, 1f), (pad.leftTrigger, 1f)
            };
            // For each step: wait until the step is armed, push the control, run one frame so it
            // is captured, then return the control to 0 so it is at rest before the next step
            // arms.
            for (int step = 0; step < moves.Length; step++)
            {
                Assert.True(SaveEnvironment.StepUntil(() => Armed(menu), 60), "step " + step + " never armed");
                // Step 5 is the right shoulder; the pad is unplugged there to show that losing the
                // device pauses the wizard rather than skipping or resetting the step.
                if (step == 5)
                {
                    // Unplugged, the wizard disarms and keeps its step; plugged back, it re-arms.
                    InputSystem.RemoveDevice(pad);
                    PlayerLoopRunner.Step(60);
                    Assert.Equal(5, Step(menu));
                    Assert.False(Armed(menu));
                    InputSystem.AddDevice(pad);
                    Assert.True(SaveEnvironment.StepUntil(() => Armed(menu), 60));
                }
                InputState.Change(moves[step].control, moves[step].value);
                PlayerLoopRunner.Step();
                InputState.Change(moves[step].control, 0f);
                // After the last of the 15 moves, the step reads −1 instead of 15.
                Assert.Equal(step == moves.Length - 1 ? -1 : step + 1, Step(menu));
            }

            Assert.True(FantasyControllerBindings.HasProfile);
            int stored = 0;
            foreach (FantasyControllerAction action in Enum.GetValues(typeof(FantasyControllerAction)))
                if (SyncedPlayerPrefs.HasKey(Binding(action, ".Path"))) stored++;
            Assert.Equal(15, stored);
            Assert.False(SyncedPlayerPrefs.HasKey(Binding(FantasyControllerAction.ToggleFlight, ".Path")));
            // The second move pulled the left stick's y to −1, so Back stores the path leftStick/y
            // with sign −1.
            Assert.Equal("leftStick/y", SyncedPlayerPrefs.GetString(Binding(FantasyControllerAction.Back, ".Path")));
            Assert.Equal(-1f, SyncedPlayerPrefs.GetFloat(Binding(FantasyControllerAction.Back, ".Sign")));
            // The 14th move pressed the right trigger, and that binding is stored for Fire.
            Assert.Equal("rightTrigger", SyncedPlayerPrefs.GetString(Binding(FantasyControllerAction.Fire, ".Path")));

            // The stick pulled back reads as the Back action, past the 0.16 deadzone; Forward stays 0.
            InputState.Change(pad.leftStick.y, -0.58f);
            // y at −0.58 times sign −1 gives 0.58, rescaled past the 0.16 deadzone to (0.58 −
            // 0.16) / 0.84 = 0.5; Forward was bound with the positive sign, so it reads 0.
            Assert.Equal(0.5f, FantasyControllerBindings.Value(FantasyControllerAction.Back), 4);
            Assert.Equal(0f, FantasyControllerBindings.Value(FantasyControllerAction.Forward));
            InputState.Change(pad.buttonSouth, 1f);
            // The 11th move pressed the south button, which binds JumpAscend.
            Assert.True(FantasyControllerBindings.Held(FantasyControllerAction.JumpAscend));
        }

        [Fact]
        public void TheRawReaderLogsOnlyChangesSinceItsFirstPollNewestFirst()
        {
            SaveEnvironment.Fresh();
            // Reset makes the next poll the first one, which records a baseline of control values
            // without logging them.
            FantasyControllerRawReader.Reset();
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            // The trigger is pressed before the first poll, so it becomes part of the baseline,
            // not a transition.
            InputState.Change(pad.leftTrigger, 1f);
            Assert.StartsWith("RECENT RAW TRANSITIONS\nNo transitions recorded yet.", FantasyControllerRawReader.PollAndDescribe());

            InputState.Change(pad.buttonSouth, 1f);
            InputState.Change(pad.leftStick, new Vector2(0f, 0.25f));
            // Three transitions are logged: the button, then the stick as a whole and its y axis.
            // The report's first block, split off at the blank line, lists them numbered 003 down
            // to 001.
            string report = FantasyControllerRawReader.PollAndDescribe();
            string recent = report.Split("\n\n")[0];
            Assert.Equal(new[] { "RECENT RAW TRANSITIONS",
                "003  leftStick/y  [Axis]  0.000  ->  0.250",
                "002  leftStick  [Stick]  (0.000,0.000)  ->  (0.000,0.250)",
                "001  buttonSouth  [Button]  0.000  ->  1.000" }, recent.Split('\n'));
            // The trigger still appears with its current value in the later part of the report.
            Assert.Contains("leftTrigger [Button] = 1.000", report);
        }
    }
}
