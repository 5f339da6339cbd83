/*
 * Scene-level checks for the journey party: follower formation regrouping and camp handoff, a
 * controlled swimming lesson with pause and save, natural shoreline swimming with a cancelled
 * lesson, and HUD companion panel captures. Each coroutine takes the player tag object and the
 * active HavenJourneyPartyController, places the player and followers with Move, starts following
 * through FollowMyLeader.BeginFollowing, then polls controller state and passes each outcome to
 * Require with a description. When a condition fails, a tagged Debug.Log line records positions
 * and states before Require runs. Private members of the movement, recovery, party and HUD types
 * are reached by reflection through the shared Private flags. The swimming lesson reloads the
 * scene, so any later check has to look its objects up again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        private string manualSite = "Authoritative startup";
        private readonly List<string> checks = new List<string>();
        /// <summary>
        /// Matches only non-public instance members. A GetField or GetMethod call below returns
        /// null when no member with that name has both traits, and the SetValue or Invoke that
        /// follows then throws.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Puts the following companions behind a kinematic player on a fixture cube, walks the
        /// player along two headings, and waits for regrouping after each. It then checks the camp
        /// activity handoff, including a refusal from a second owner, and runs the authored camp
        /// check.
        /// </summary>
        private IEnumerator VerifyFormationMovement()
        {
            HavenJourneyPartyController owner = HavenJourneyPartyController.Active;
            // The player's controller is switched off and its body made kinematic, so the player
            // moves only through the Move calls here and physics does not push it away.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            player.GetComponent<WowDragonController>().enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            // The fixture floor is put at a far-off position so the formation runs away from
            // authored scenery.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Temporary formation locomotion fixture floor";
            floor.transform.position = new Vector3(30000, 1000, 30000);
            floor.transform.localScale = Vector3.one * 20;
            Move(player.transform, floor.transform.position + Vector3.up);
            player.transform.rotation = Quaternion.identity;
            // Only companions already in ResidentFollowing take part. The requirement text expects
            // three, but nothing here enforces that count.
            DragonetteRecoveryController[] followers = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).Where(r => r.State == DragonetteRecoveryState.ResidentFollowing).ToArray();
            for (int i = 0; i < followers.Length; i++)
            {
                DragonetteRecoveryController r = followers[i];
                // The recovery controller is disabled and its private tree traversal mode set to
                // the enum member named "None", which leaves FollowMyLeader as the only driver.
                // Enum.Parse throws ArgumentException if the enum has no member with that name.
                r.enabled = false;
                FieldInfo traversalField = typeof(DragonetteRecoveryController).GetField("treeTraversalMode", Private);
                traversalField.SetValue(r, System.Enum.Parse(traversalField.FieldType, "None"));
                r.GetComponent<Rigidbody>().isKinematic = false;
                // Followers are spaced 4 units apart on x and 12 units back on z. With identity
                // rotation, i = 0, 1, 2 gives x offsets of -4, 0 and +4.
                Move(r.transform, player.transform.position + new Vector3((i - 1) * 4, 0, -12));
                FollowMyLeader f = r.GetComponent<FollowMyLeader>();
                f.enabled = true;
                f.BeginFollowing(player.transform, true);
            }
            // One second lets the coordinator hand out formation places before HasJourneyFormation
            // is checked.
            yield return new WaitForSeconds(1);
            Require(followers.All(r => r.GetComponent<FollowMyLeader>().HasJourneyFormation),
                "all three invited companions receive coordinator-owned formation places");

            foreach (Vector3 heading in new[] { Vector3.forward, Vector3.right })
            {
                player.transform.rotation = Quaternion.LookRotation(heading);
                // For six seconds the player is moved one unit per second along the heading, which
                // comes to about six units of travel.
                float walkUntil = Time.time + 6;
                while (Time.time < walkUntil)
                {
                    Move(player.transform, player.transform.position + heading * Time.deltaTime);
                    yield return null;
                }
                // Waits up to 30 seconds for the party to count as regrouped and stops polling as
                // soon as it does.
                float regroupUntil = Time.time + 30;
                string status;
                while (Time.time < regroupUntil && !owner.IsPartyRegrouped(out status))
                {
                    yield return null;
                }
                // The second call settles the result after a timeout and gives status a definite
                // value. The && in the loop condition can skip the first call entirely.
                bool regrouped = owner.IsPartyRegrouped(out status);
                if (!regrouped)
                {
                    Debug.Log("HAVEN_FORMATION_FAILURE " + status +
                        " leader=" + player.transform.position + " companions=" +
                        string.Join("; ", followers.Select(r => r.Identity.DisplayName + "=" +
                            r.transform.position)));
                }
                Require(regrouped, "native follower locomotion regroups three companions after heading " + heading);
            }

            GameObject campAnchor = new GameObject("Temporary journey activity anchor");
            // The activity anchor sits where the first follower stands. The && chain checks the
            // states only if TryBeginJourneyActivity returned true.
            campAnchor.transform.position = followers[0].transform.position;
            Require(followers[0].TryBeginJourneyActivity(owner, campAnchor.transform) &&
                followers[0].State == DragonetteRecoveryState.ResidentActivity &&
                followers.Skip(1).All(r => r.State == DragonetteRecoveryState.ResidentFollowing),
                "camp activity handoff settles one invited friend without dismissing the others");
            // This component is passed as the owner, so it acts as a different caller from the one
            // that began the activity, and EndJourneyActivity is expected to return false.
            Require(!followers[0].EndJourneyActivity(this, true),
                "another activity owner cannot release the camp handoff");
            // Only the original owner may end the activity. The companion count must still be 3
            // afterwards.
            Require(followers[0].EndJourneyActivity(owner, true) &&
                followers[0].State == DragonetteRecoveryState.ResidentFollowing &&
                owner.State.Companions.Count == 3,
                "the same camp owner resumes following with the invitation roster intact");
            // Gives the party up to 20 seconds to regroup before the capture. The result is waited
            // on but never asserted.
            float joinedUntil = Time.time + 20;
            string joinedStatus;
            while (Time.time < joinedUntil && !owner.IsPartyRegrouped(out joinedStatus)) yield return null;
            yield return Capture("formation-regrouped");
            yield return VerifyAuthoredCamp();
            // The anchor is destroyed only after VerifyAuthoredCamp has finished, and the same
            // capture name is then used a second time.
            Destroy(campAnchor);
            yield return Capture("formation-regrouped");
            Destroy(floor);
        }

        /// <summary>
        /// Sets up a controlled water fixture with a fixed surface height and a forced swimming
        /// flag, invites Rosie, and starts practice. It checks that a real-time pause does not
        /// advance practice seconds, then moves the player forward until Rosie's lesson is saved.
        /// Last, it reloads the scene and confirms that only Rosie's swimming bit survives.
        /// </summary>
        private IEnumerator VerifyControlledSwimmingLesson()
        {
            HavenJourneyPartyController owner = HavenJourneyPartyController.Active;
            DragonetteRecoveryController[] all = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            // Single throws if no companion, or more than one, has the given display name.
            DragonetteRecoveryController tide = all.Single(r => r.Identity.DisplayName == "Tide");
            DragonetteRecoveryController rosie = all.Single(r => r.Identity.DisplayName == "Rosie");
            // Every social activity controller gets the same positional automation settings that
            // the shore check uses.
            foreach (DragonetteSocialActivityController a in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None)) a.ConfigureAutomation(false, 30, .4f, 12, 10);
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            WowDragonController movement = player.GetComponent<WowDragonController>();
            movement.enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            GameObject bed = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bed.name = "Temporary controlled swim fixture bed";
            bed.transform.position = new Vector3(30000, 999, 30000);
            bed.transform.localScale = Vector3.one * 10;
            // The surface height is written straight to the public field, so the check does not
            // rely on any scene water trigger.
            movement.waterSurfaceY = 1000;
            Move(player.transform, new Vector3(30000, 1000, 30000));
            // The private swim sample height is read, and the player is lifted by the gap to 1000.
            // For example, a sample of 999.4 moves the player up 0.6.
            float sample = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(movement, null);
            Move(player.transform, player.transform.position + Vector3.up * (1000 - sample));
            // The fixture has no water contact, so the private swimming flag is set directly
            // before practice is attempted.
            typeof(WowDragonController).GetField("swimming", Private).SetValue(movement, true);
            Require(rosie.TrySelectFromHud(), "lesson learner is explicitly invited through the existing HUD API");
            foreach (DragonetteRecoveryController r in all.Where(r => r.State == DragonetteRecoveryState.ResidentFollowing))
            {
                r.enabled = false;
                FieldInfo mode = typeof(DragonetteRecoveryController).GetField("treeTraversalMode", Private);
                mode.SetValue(r, System.Enum.Parse(mode.FieldType, "None"));
                r.GetComponent<Rigidbody>().isKinematic = false;
                // Each follower goes 3 units behind the player: Tide 1 unit left, every other
                // follower 1 unit right.
                Move(r.transform, player.transform.position - Vector3.forward * 3 + Vector3.right * (r == tide ? -1f : 1f));
                FollowMyLeader f = r.GetComponent<FollowMyLeader>();
                f.enabled = true;
                f.BeginFollowing(player.transform, true);
            }
            yield return new WaitForSeconds(1);
            bool start = owner.TryBeginSwimmingPractice();
            if (!start)
            {
                Debug.Log("HAVEN_SWIM_LESSON_START_FAILURE message='" + owner.SwimmingPracticeMessage + "' " +
                    string.Format("playerSurface={0} waterY={1} ", movement.IsSwimmingAtSurface, movement.waterSurfaceY) +
                    string.Format("tide='{0:F3}' rosie='{1:F3}' ", tide.transform.position, rosie.transform.position) +
                    string.Format("player='{0:F3}' tideState={1} rosieState={2} ", player.transform.position, tide.State, rosie.State) +
                    string.Format("tideTree={0} rosieTree={1}", tide.IsTreeTraversalActive, rosie.IsTreeTraversalActive));
            }
            Require(start, "explicit lesson starts in a controlled shallow-bed water context");
            yield return new WaitForSeconds(0.5f);
            // Reads the controller's private practice map as a non-generic IDictionary keyed by
            // HavenFriend. For a missing key this indexer returns null rather than throwing, which
            // the next Require relies on.
            IDictionary practices = (IDictionary)typeof(HavenJourneyPartyController)
                .GetField("swimmingPractice", Private).GetValue(owner);
            object practice = practices[HavenFriend.Rosie];
            Require(practice != null, "Rosie remains in actual swimming practice before pausing");
            // Seconds is a public field on the practice entry, read through reflection because its
            // type is not visible here.
            FieldInfo secondsField = practice.GetType().GetField("Seconds");
            float beforePause = (float)secondsField.GetValue(practice);
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            // Opening the calendar is expected to set timeScale to 0. The wait therefore has to be
            // real-time, because a scaled wait would never finish while time is stopped.
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(2);
            Require(Time.timeScale == 0 &&
                Mathf.Approximately(beforePause, (float)secondsField.GetValue(practice)) &&
                !DradeRaSave.HasLearnedCommunitySwimming(2),
                "real-time pause does not advance actual lesson time or save completion");
            hud.SetCalendarOpen(false);
            // Allows up to 45 seconds for the lesson to finish. The player drifts forward 0.6
            // units per second, and a status line is logged at most once every 5 seconds.
            float deadline = Time.time + 45;
            float nextStatus = Time.time;
            while (!DradeRaSave.HasLearnedCommunitySwimming(2) && Time.time < deadline)
            {
                Move(player.transform, player.transform.position + Vector3.forward * (0.6f * Time.deltaTime));
                if (Time.time >= nextStatus)
                {
                    nextStatus = Time.time + 5;
                    Debug.Log(string.Format("HAVEN_SWIM_LESSON_STATUS practicing={0} returning={1} ",
                        owner.IsPractisingSwimming, owner.IsReturningFromSwimmingPractice) +
                        "message='" + owner.SwimmingPracticeMessage + "' " +
                        string.Format("playerSurface={0} ", movement.IsSwimmingAtSurface) +
                        string.Format("tideSwimming={0} rosieSwimming={1} ",
                            tide.GetComponent<FollowMyLeader>().IsSharingSwimming,
                            rosie.GetComponent<FollowMyLeader>().IsSharingSwimming) +
                        string.Format("player='{0:F3}' tide='{1:F3}' rosie='{2:F3}'",
                            player.transform.position, tide.transform.position, rosie.transform.position));
                }
                yield return null;
            }
            Require(DradeRaSave.HasLearnedCommunitySwimming(2) &&
                rosie.GetComponent<FollowMyLeader>().IsSharingSwimming,
                "native follower movement completes and saves Rosie's individual swimming lesson");
            Destroy(bed);
            // The reload replaces every scene object. The old Rosie reference is stale, so she is
            // looked up again after a two-second real-time wait.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2);
            rosie = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Single(r => r.Identity.DisplayName == "Rosie");
            // A mask of 4 is binary 100, meaning bit 2 alone is set. That matches the index 2
            // checked above, so no other companion has been marked as taught.
            Require(DradeRaSave.CommunitySwimmingMask == 4 &&
                rosie.GetComponent<FollowMyLeader>().allowSwimming,
                "scene reload restores only the actual learner's saved swimming capability");
        }

        /// <summary>
        /// Uses the real shoreline water and the movement controller's own physics. Gale and
        /// Glimmer are invited, practice starts from the surface, and the lesson is then stopped.
        /// The player is driven inland through the private fixed step, and the check confirms that
        /// Glimmer follows without jumps and keeps no swimming ability or saved lesson.
        /// </summary>
        private IEnumerator VerifyNaturalShoreWater()
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            WowDragonController movement = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            // Physics and the controller are switched back on, so that here the water trigger, not
            // a forced flag, sets swimming.
            body.isKinematic = false;
            movement.enabled = true;
            Move(player.transform, new Vector3(-402.162f, movement.waterSurfaceY, -109.407f));
            float sample = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(movement, null);
            // Places the swim sample 0.2 below the surface. With waterSurfaceY 10 and a sample of
            // 10.5, the player moves down 0.7.
            Move(player.transform, player.transform.position + Vector3.up * (movement.waterSurfaceY - .2f - sample));
            yield return new WaitForSeconds(1);
            Require(movement.IsSwimming, "actual Haven shoreline water trigger starts native swimming without a synthetic water-state flag");

            HavenJourneyPartyController owner = HavenJourneyPartyController.Active;
            DragonetteRecoveryController[] all = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            foreach (DragonetteSocialActivityController a in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                a.ConfigureAutomation(false, 30, .4f, 12, 10);
            DragonetteRecoveryController gale = all.Single(r => r.Identity.DisplayName == "Gale");
            DragonetteRecoveryController tide = all.Single(r => r.Identity.DisplayName == "Tide");
            DragonetteRecoveryController glimmer = all.Single(r => r.Identity.DisplayName == "Glimmer");
            // Because of the short-circuit &&, Glimmer is invited only if Gale's selection
            // succeeded.
            Require(gale.TrySelectFromHud() && glimmer.TrySelectFromHud(), "a different shore learner is explicitly invited without replacing Tide");

            Vector3 shore = new Vector3(-434.214f, movement.waterSurfaceY, -114.399f);
            Vector3 terrainBase = new Vector3(-423.128f, 11.049f, -109.807f);
            // Keeps only the horizontal direction from the shore point toward the terrain point,
            // then moves the shore point 3 units inland along it and turns the player to face
            // inland.
            Vector3 direction = terrainBase - shore;
            direction.y = 0;
            direction.Normalize();
            shore += direction * 3;
            player.transform.rotation = Quaternion.LookRotation(direction);
            Move(player.transform, shore);
            sample = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(movement, null);
            Move(player.transform, player.transform.position + Vector3.up * (movement.waterSurfaceY - .2f - sample));

            foreach (DragonetteRecoveryController r in new[] { tide, glimmer })
            {
                r.enabled = false;
                FieldInfo mode = typeof(DragonetteRecoveryController).GetField("treeTraversalMode", Private);
                mode.SetValue(r, System.Enum.Parse(mode.FieldType, "None"));
                r.GetComponent<Rigidbody>().isKinematic = false;
                // Cross(up, direction) gives a horizontal sideways axis. Tide goes 0.8 to one side
                // and Glimmer 0.8 to the other, both 1.5 units behind the player.
                Vector3 side = Vector3.Cross(Vector3.up, direction);
                Move(r.transform, player.transform.position - direction * 1.5f + side * (r == tide ? -.8f : .8f));
                FollowMyLeader f = r.GetComponent<FollowMyLeader>();
                f.enabled = true;
                f.BeginFollowing(player.transform, true);
            }
            yield return new WaitForSeconds(1);
            sample = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(movement, null);
            // Lifts the sample to 0.01 above the surface so the at-surface test can pass. One
            // frame passes before it is read.
            Move(player.transform, player.transform.position + Vector3.up * (movement.waterSurfaceY + .01f - sample));
            yield return null;
            // Practice is attempted only when the player reports being at the surface.
            bool start = movement.IsSwimmingAtSurface && owner.TryBeginSwimmingPractice();
            if (!start)
            {
                Debug.Log(string.Format("HAVEN_NATURAL_PRACTICE_FAILURE surface={0} swimming={1} ",
                    movement.IsSwimmingAtSurface, movement.IsSwimming) +
                    string.Format("waterY={0:F3} message='{1}' player='{2:F3}' ",
                        movement.waterSurfaceY, owner.SwimmingPracticeMessage, player.transform.position) +
                    string.Format("tide='{0:F3}' glimmer='{1:F3}' ", tide.transform.position, glimmer.transform.position) +
                    string.Format("tideSharing={0} glimmerState={1}", tide.GetComponent<FollowMyLeader>().IsSharingSwimming, glimmer.State));
            }
            Require(start, "practice begins at the natural eighth shore through native water contact");
            yield return new WaitForSeconds(3);
            if (!glimmer.GetComponent<FollowMyLeader>().IsSharingSwimming || !owner.IsPractisingSwimming)
            {
                Debug.Log("HAVEN_NATURAL_ENTRY_FAILURE message='" + owner.SwimmingPracticeMessage + "' " +
                    string.Format("surface={0} swimming={1} waterY={2:F3} ",
                        movement.IsSwimmingAtSurface, movement.IsSwimming, movement.waterSurfaceY) +
                    string.Format("sampleY={0:F3} ", (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(movement, null)) +
                    string.Format("player='{0:F3}' tide='{1:F3}' glimmer='{2:F3}' ",
                        player.transform.position, tide.transform.position, glimmer.transform.position) +
                    string.Format("tideSharing={0} ", tide.GetComponent<FollowMyLeader>().IsSharingSwimming) +
                    string.Format("glimmerSharing={0} ", glimmer.GetComponent<FollowMyLeader>().IsSharingSwimming) +
                    string.Format("glimmerAllowed={0} returning={1}",
                        glimmer.GetComponent<FollowMyLeader>().allowSwimming, owner.IsReturningFromSwimmingPractice));
            }
            Require(glimmer.GetComponent<FollowMyLeader>().IsSharingSwimming && owner.IsPractisingSwimming,
                "the untrained learner joins native swimming in the natural shallows");
            // Stopping practice should leave the party in its returning phase and save nothing for
            // index 3.
            owner.StopSwimmingPractice();
            Require(owner.IsReturningFromSwimmingPractice &&
                !DradeRaSave.HasLearnedCommunitySwimming(3),
                "interrupting natural-shore practice retains support without saving learning");
            float deadline = Time.time + 25;
            Vector3 previousLearner = glimmer.transform.position;
            bool continuousReturn = true;
            // The controller is disabled and its private inputs are set by hand: full forward,
            // right mouse held, and yaw facing inland. This gives fixed, repeatable input during
            // the climb out.
            movement.enabled = false;
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 1f);
            typeof(WowDragonController).GetField("strafeInput", Private).SetValue(movement, 0f);
            typeof(WowDragonController).GetField("turnInput", Private).SetValue(movement, 0f);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, true);
            typeof(WowDragonController).GetField("yaw", Private).SetValue(movement,
                Quaternion.LookRotation(direction).eulerAngles.y);
            MethodInfo refreshWater = typeof(WowDragonController).GetMethod("UpdateWaterContact", Private);
            MethodInfo shouldSwim = typeof(WowDragonController).GetMethod("ShouldSwim", Private);
            FieldInfo swimField = typeof(WowDragonController).GetField("swimming", Private);
            MethodInfo physicsStep = typeof(WowDragonController).GetMethod("FixedUpdate", Private);
            // Keeps stepping while the player swims, while the return phase is running, or while
            // the player is less than 10 units inland of the shore point, until 25 seconds have
            // passed.
            while (Time.time < deadline && (movement.IsSwimming || owner.IsReturningFromSwimmingPractice ||
                Vector3.Dot(player.transform.position - shore, direction) < 10))
            {
                // Each step mirrors one physics tick: refresh water contact, set swimming from
                // ShouldSwim, call FixedUpdate, then wait for the engine's own fixed update.
                refreshWater.Invoke(movement, null);
                swimField.SetValue(movement, (bool)shouldSwim.Invoke(movement, null));
                physicsStep.Invoke(movement, null);
                yield return new WaitForFixedUpdate();
                // Treats any learner move longer than 8 units per second of fixed time plus 0.3 as
                // a jump. At a fixed delta of 0.02 that limit is 0.46, and a single jump keeps the
                // flag false for the rest of the loop.
                continuousReturn &= Vector3.Distance(previousLearner, glimmer.transform.position) <=
                    8f * Time.fixedDeltaTime + .3f;
                previousLearner = glimmer.transform.position;
            }
            // Only forward input and the mouse flag are reset. Strafe and turn were already
            // written as 0.
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, false);
            movement.enabled = true;
            Debug.Log(string.Format("HAVEN_PHYSICS_SHORE_EXIT swimming={0} player='{1:F3}' ",
                movement.IsSwimming, player.transform.position) +
                string.Format("waterY={0:F3} velocity='{1:F3}'", movement.waterSurfaceY, body.linearVelocity));
            // The test asks for 8 units inland, which is looser than the loop's exit distance of
            // 10.
            Require(!movement.IsSwimming && Vector3.Dot(player.transform.position - shore, direction) >= 8,
                "forward movement through production dynamic physics climbs out of the natural shallows");
            Require(continuousReturn, "shore-return movement remains continuous");
            Require(!owner.IsReturningFromSwimmingPractice &&
                !glimmer.GetComponent<FollowMyLeader>().allowSwimming &&
                !DradeRaSave.HasLearnedCommunitySwimming(3),
                "native shore return restores the learner's original capability without teaching on cancellation");
        }

        /// <summary>
        /// Opens the nearby companion chooser through its private method and captures it at the
        /// current resolution. It then captures it again at 960x540 with the scroll pushed down,
        /// restores 1280x720, and closes the chooser.
        /// </summary>
        private IEnumerator CaptureCompanionPanel()
        {
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            typeof(DradeRaplayHud).GetMethod("SetNearbyChooserOpen", Private).Invoke(hud, new object[] { true });
            yield return Capture("Companion-Panel");
            // The resolution change takes effect over later frames, so each change is followed by
            // a half-second real-time wait before the next step.
            Screen.SetResolution(960, 540, false);
            yield return new WaitForSecondsRealtime(.5f);
            typeof(DradeRaplayHud).GetField("companionChooserScroll", Private).SetValue(hud, new Vector2(0, 1000));
            yield return Capture("Companion-Panel-Small-Lower");
            Screen.SetResolution(1280, 720, false);
            yield return new WaitForSecondsRealtime(.5f);
            typeof(DradeRaplayHud).GetMethod("SetNearbyChooserOpen", Private).Invoke(hud, new object[] { false });
        }

        /// <summary>
        /// Casts from 20 units above the point down through 40 units on all layers, ignoring
        /// triggers. It drops character colliders and any surface steeper than 34 degrees (normal.y
        /// below about 0.829), takes the lowest remaining hit, and returns it raised 0.025. For y =
        /// 5 the ray covers 25 down to -15. First throws InvalidOperationException when no hit
        /// qualifies.
        /// </summary>
        internal static Vector3 Sit(Vector3 point)
        {
            return Physics.RaycastAll(point + Vector3.up * 20, Vector3.down, 40, -1, QueryTriggerInteraction.Ignore)
                .Where(hit => !CharacterCollisionPolicy.IsCharacterCollider(hit.collider) &&
                    hit.normal.y >= Mathf.Cos(34 * Mathf.Deg2Rad))
                .OrderBy(hit => hit.point.y)
                .First().point + Vector3.up * .025f;
        }
    }
}
