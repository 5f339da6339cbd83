/*
 * The run proof and the jump proof are coroutines with the same shape: nested loops over every
 * catalog palette and every DragonetteDevelopmentStage (and, for jumps, two scenarios) each select
 * the rig, drive it through the touch layer and record one observation. Each proof switches
 * FantasyTouchControls.Preview on and puts back the prior value in a finally block. That block
 * also releases the verification input and hands the report to WriteVerification, so a report is
 * written even when the loop throws, with completed and passed still false. Both share the
 * instance fields pilot, player, character, captureMask and captureDirectory with the rest of the
 * review class.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.InputControls;
using UnityEngine;

namespace DradeRa.CharacterReview
{
    /// <summary>
    /// The automated run and jump proofs: every catalog character at every age is driven through
    /// the touch layer's verification input (forward plus BOOST, and a queued JUMP), and what the
    /// body and its native animator actually did is written as a JSON report.
    /// </summary>
    public sealed partial class DragonLocomotionReview
    {
        /// <summary>
        /// Exact bone names on both sides, matched with LINQ Contains, so a renamed bone simply
        /// leaves its span at 0.
        /// </summary>
        private static readonly string[] ForePaws = { "frontleg2", "R_frontleg2" };
        private static readonly string[] HindPaws = { "backleg2", "R_backleg2" };

        /// <summary>
        /// A cell idles half a second and selects palette and stage. It settles another half
        /// second, then holds forward plus BOOST for three seconds of game time, sampling the base
        /// layer once per frame.
        /// </summary>
        private IEnumerator VerifyRuns()
        {
            var report = new RunVerification();
            // Kept so the finally block restores whatever Preview was before the proof started.
            bool priorPreview = FantasyTouchControls.Preview;
            FantasyTouchControls.Preview = true;
            try
            {
                for (int index = 0; index < Palettes.Length; index++)
                {
                    foreach (DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage)))
                    {
                        // Input is released before the rig switch so the previous cell's motion is
                        // not carried into the selection.
                        FantasyTouchControls.SetLocomotionVerificationInput(false);
                        yield return new WaitForSeconds(0.5f);
                        // A failed selection skips the cell without adding an observation, so it
                        // can neither pass nor fail the report.
                        if (!pilot.SelectCatalogPaletteForReview(Palettes[index]) || !pilot.SelectStage(stage)) continue;
                        character = index;
                        // Cleared per cell so the quarter count further down covers only this
                        // cell's captures.
                        captureMask = 0;
                        yield return new WaitForSeconds(0.5f);
                        var cell = new RunObservation { character = Names[index], stage = stage.ToString() };
                        Vector3 start = player.transform.position;
                        // firstPhase of -1 marks that the Run state has not been seen yet.
                        float firstPhase = -1f, lastPhase = 0f;
                        // Each min starts at MaxValue and each max at MinValue so the first sample
                        // sets both; if nothing is sampled high stays below low and the span falls
                        // back to 0.
                        float foreLow = float.MaxValue, foreHigh = float.MinValue, hindLow = float.MaxValue, hindHigh = float.MinValue, spineLow = float.MaxValue, spineHigh = float.MinValue;
                        FantasyTouchControls.SetLocomotionVerificationInput(true);
                        float until = Time.time + 3f;
                        while (Time.time < until)
                        {
                            yield return null;
                            var animator = player.visualAnimator;
                            var state = animator.GetCurrentAnimatorStateInfo(0);
                            // Frames before the animator reaches Run, such as the transition from
                            // idle, count toward neither phase nor spans.
                            if (!state.IsName("Run")) continue;
                            // For a looping state normalizedTime grows past 1 with each loop, so
                            // going from 0.2 to 2.5 gives a phaseAdvance of 2.3 cycles.
                            if (firstPhase < 0f) firstPhase = state.normalizedTime;
                            lastPhase = state.normalizedTime;
                            var bones = animator.GetComponentsInChildren<Transform>();
                            foreach (var bone in bones)
                            {
                                // Heights are taken relative to the player root, so the spans
                                // measure limb and chest swing rather than the body rising or
                                // falling.
                                float y = bone.position.y - player.transform.position.y;
                                if (ForePaws.Contains(bone.name)) { foreLow = Mathf.Min(foreLow, y); foreHigh = Mathf.Max(foreHigh, y); }
                                else if (HindPaws.Contains(bone.name)) { hindLow = Mathf.Min(hindLow, y); hindHigh = Mathf.Max(hindHigh, y); }
                                else if (bone.name == "Chest") { spineLow = Mathf.Min(spineLow, y); spineHigh = Mathf.Max(spineHigh, y); }
                            }
                        }
                        FantasyTouchControls.SetLocomotionVerificationInput(false);
                        // Stays 0 when Run was never reached, which fails the at-least-one-cycle
                        // test.
                        cell.phaseAdvance = firstPhase < 0f ? 0f : lastPhase - firstPhase;
                        // For example, a fore paw ranging from 0.10 to 0.35 gives a span of 0.25.
                        cell.foreUpperSpan = foreHigh > foreLow ? foreHigh - foreLow : 0f;
                        cell.hindUpperSpan = hindHigh > hindLow ? hindHigh - hindLow : 0f;
                        cell.spineSpan = spineHigh > spineLow ? spineHigh - spineLow : 0f;
                        // Only horizontal displacement counts, so falling or bobbing adds nothing
                        // to travel.
                        cell.travel = Vector3.ProjectOnPlane(player.transform.position - start, Vector3.up).magnitude;
                        // Counts the set bits among the four low bits of captureMask, giving 0 to
                        // 4 quarters.
                        for (int bit = 0; bit < 4; bit++) if ((captureMask & (1 << bit)) != 0) cell.capturedQuarters++;
                        // A run passes when its cycle advanced at least once, the body travelled and the
                        // paws actually moved; quarters are required only when captures were asked for.
                        cell.passed = cell.phaseAdvance >= 1f && cell.travel > 1f && cell.foreUpperSpan > 0f && cell.hindUpperSpan > 0f
                            && (captureDirectory == null || cell.capturedQuarters == 4);
                        report.cells.Add(cell);
                        Debug.Log(string.Format("LOCOMOTION_RUN_VERIFY character={0} stage={1} pass={2} phaseAdvance={3:F3} travel={4:F2} quarters={5}",
                            cell.character, cell.stage, cell.passed, cell.phaseAdvance, cell.travel, cell.capturedQuarters));
                    }
                }
                report.completed = true;
                // An empty report fails, so a run in which every selection was skipped cannot
                // pass.
                report.passed = report.cells.Count > 0 && report.cells.All(cell => cell.passed);
            }
            finally
            {
                FantasyTouchControls.SetLocomotionVerificationInput(false);
                FantasyTouchControls.Preview = priorPreview;
                WriteVerification("runs.json", JsonUtility.ToJson(report, true), report.passed);
            }
        }

        /// <summary>
        /// Each palette and stage is tried twice: once from standing, and once after one second of
        /// held leap movement. Each attempt then queues a single jump and watches it for up to six
        /// seconds.
        /// </summary>
        private IEnumerator VerifyJumps()
        {
            var report = new LeapReport();
            bool priorPreview = FantasyTouchControls.Preview;
            FantasyTouchControls.Preview = true;
            // The body and collider are fetched once before the loops and reused for every cell.
            var body = player.GetComponent<Rigidbody>();
            var ownCollider = player.GetComponent<Collider>();
            try
            {
                for (int index = 0; index < Palettes.Length; index++)
                {
                    foreach (DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage)))
                    {
                        foreach (var scenario in new[] { "standing", "running" })
                        {
                            FantasyTouchControls.SetLeapVerificationMovement(false);
                            yield return new WaitForSeconds(0.5f);
                            if (!pilot.SelectCatalogPaletteForReview(Palettes[index]) || !pilot.SelectStage(stage)) continue;
                            character = index;
                            var jump = new LeapObservation { character = Names[index], stage = stage.ToString(), scenario = scenario };
                            jump.clip = ResolveMotion(player.visualAnimator, "Jump").name;
                            if (scenario == "running")
                            {
                                FantasyTouchControls.SetLeapVerificationMovement(true);
                                yield return new WaitForSeconds(1f);
                            }
                            Vector3 start = body.position;
                            // baseY and peak both start at the collider's bottom at launch, so
                            // height is never negative; left of -1 marks that the body has not
                            // left the ground.
                            float began = Time.time, baseY = ownCollider.bounds.min.y, peak = baseY, left = -1f;
                            float groundY = baseY;
                            bool airborne = false;
                            FantasyTouchControls.QueueLeapVerificationJump();
                            // The pass test later compares Time.time with this deadline to tell a
                            // landing from a timeout.
                            float deadline = Time.time + 6f;
                            while (Time.time < deadline)
                            {
                                yield return null;
                                float bottom = ownCollider.bounds.min.y;
                                peak = Mathf.Max(peak, bottom);
                                // Only the first frame off the ground sets left, so launchDelay
                                // measures from the queued jump to that moment.
                                if (!player.IsOnGround && left < 0f) { left = Time.time; airborne = true; }
                                if (airborne)
                                {
                                    jump.maxAirborneCatchClearance = Mathf.Max(jump.maxAirborneCatchClearance, bottom - groundY);
                                    // Overwritten on every frame the leap is at phase 0.86 or
                                    // later, so it keeps the clearance of the last such frame.
                                    if (player.IsPerformingNativeLeap && player.NativeLeapPhase >= 0.86f) jump.foreCatchGap = bottom - groundY;
                                    // Counts frames from leaving the ground up to and including
                                    // the frame that ends the loop.
                                    jump.capturedPhases++;
                                }
                                // Touching the ground is not enough; the native leap must also
                                // have finished.
                                if (airborne && player.IsOnGround && !player.IsPerformingNativeLeap) break;
                            }
                            FantasyTouchControls.SetLeapVerificationMovement(false);
                            // PositiveInfinity records a jump that never left the ground.
                            jump.launchDelay = left < 0f ? float.PositiveInfinity : left - began;
                            // For example, a collider bottom rising from 0.00 to 0.45 gives a
                            // height of 0.45, above the 0.2 pass threshold.
                            jump.height = peak - baseY;
                            jump.horizontalTravel = Vector3.ProjectOnPlane(body.position - start, Vector3.up).magnitude;
                            // A jump passes when the body left the ground, rose, and landed before the deadline.
                            jump.passed = airborne && player.IsOnGround && jump.height > 0.2f && Time.time < deadline;
                            report.jumps.Add(jump);
                            Debug.Log(string.Format("LOCOMOTION_JUMP_VERIFY character={0} stage={1} scenario={2} pass={3} height={4:F3} launchDelay={5:F3}",
                                jump.character, jump.stage, scenario, jump.passed, jump.height, jump.launchDelay));
                        }
                    }
                }
                report.completed = true;
                // As with runs, a report with no jumps fails.
                report.passed = report.jumps.Count > 0 && report.jumps.All(jump => jump.passed);
            }
            finally
            {
                FantasyTouchControls.SetLeapVerificationMovement(false);
                FantasyTouchControls.Preview = priorPreview;
                WriteVerification("jumps.json", JsonUtility.ToJson(report, true), report.passed);
            }
        }

        /// <summary>
        /// The report goes into the capture directory when one was given, and to the log always.
        /// </summary>
        private void WriteVerification(string file, string json, bool passed)
        {
            // Without a capture directory nothing is written to disk.
            if (captureDirectory != null) File.WriteAllText(Path.Combine(captureDirectory, file), json);
            Debug.Log("LOCOMOTION_VERIFY report=" + file + " pass=" + passed + "\n" + json);
            // With this command-line flag the application quits with exit code 0 on a pass and 1
            // on a fail. The quit happens after the first report written.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dragonLocomotionVerifyQuit") >= 0) Application.Quit(passed ? 0 : 1);
        }
    }
}
