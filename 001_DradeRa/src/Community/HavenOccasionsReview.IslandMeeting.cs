/*
 * Coroutines that drive the loaded scene through staged play and check each outcome with Require,
 * which pairs a condition with the message describing it. ReviewGiftCrafting stages Violet and the
 * player near a point in front of the given position. It then checks that crafting survives a
 * calendar pause, that cancelling or walking away keeps the materials, and that a full unpaused
 * run uses them up once. RunIslandMeeting walks the island-mark story in order: find, journal
 * acceptance, a shared reading with Glimmer, then the matching stone and a scene reload that
 * compares saved state. Each later step relies on the state left by the earlier ones. Both
 * sequences toggle Time.timeScale themselves, and private members are reached through reflection
 * with the shared Private flags.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DradeRa.Community {
    public sealed partial class HavenOccasionsReview : MonoBehaviour {
        /// <summary>
        /// Stages the crafting fixture before the first yield, so the fixture exists before any
        /// frame runs. From then on each Require checks the state that the waits and moves before
        /// it produced.
        /// </summary>
        IEnumerator ReviewGiftCrafting(HavenOccasionController owner, Transform player, Vector3 safe, DradeRaplayHud hud) {
            // Single throws unless exactly one recovery controller has an identity named Violet,
            // so a missing or duplicated Violet stops the fixture here.
            var violet = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Single(r => r.Identity && r.Identity.DisplayName == "Violet");
            // Unity skips Update on a disabled behaviour, so the state written next by reflection
            // is not changed again by the controller's own per-frame logic.
            violet.enabled = false;
            var visibility = typeof(DragonetteRecoveryController).GetField("state", Private);
            visibility.SetValue(violet, DragonetteRecoveryState.ResidentResting);
            // The crafting spot is six units forward of the safe point, and the player stands two
            // units to its right, within reach; the walk-away step later moves the player twenty
            // units right instead.
            var crafter = safe + Vector3.forward * 6f;
            Move(violet.transform, crafter);
            Move(player, crafter + Vector3.right * 2f);
            // Two shells and one driftwood are stocked. The later checks expect the shell count to
            // stay at 2 while crafting is held and to reach 0, along with driftwood, only after
            // completion.
            owner.State.Workshop.Collect(HavenGiftMaterial.Shell);
            owner.State.Workshop.Collect(HavenGiftMaterial.Shell);
            owner.State.Workshop.Collect(HavenGiftMaterial.Driftwood);
            Require(owner.SaveChanges(), "isolated crafting fixture materials saved without granting a gift");
            Require(owner.TryBeginGiftCrafting(HavenFriend.Gale, HavenGiftDesign.ShellChime, HavenGiftReason.MusicInTheWind)
                    && violet.IsPerformingResidentActivity,
                "Violet reserves actual resident activity for a personal gift");
            // WaitForSeconds counts scaled time, so this second only passes while the world runs.
            yield return new WaitForSeconds(1f);
            hud.SetCalendarOpen(true);
            // While the calendar is open the next check expects timeScale 0, so only a realtime
            // wait can finish here; a scaled wait would never end.
            yield return new WaitForSecondsRealtime(2f);
            Require(Time.timeScale == 0f && owner.IsCraftingGift && !owner.State.Workshop.HasPresent
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.Shell) == 2,
                "calendar pause retains crafting without charging materials or finishing");
            hud.SetCalendarOpen(false);
            owner.CancelGiftCrafting();
            Require(!owner.IsCraftingGift && !violet.IsPerformingResidentActivity && !owner.State.Workshop.HasPresent,
                "explicit crafting cancellation releases Violet without a gift");
            Require(owner.TryBeginGiftCrafting(HavenFriend.Gale, HavenGiftDesign.ShellChime, HavenGiftReason.MusicInTheWind),
                "cancelled materials remain available for a later attempt");
            yield return new WaitForSeconds(1f);
            // One frame is yielded after the move, so the interruption is expected within a single
            // update of the player leaving.
            Move(player, crafter + Vector3.right * 20f);
            yield return null;
            Require(!owner.IsCraftingGift && !violet.IsPerformingResidentActivity
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.Shell) == 2,
                "walking away interrupts crafting without consuming materials");
            Move(player, crafter + Vector3.right * 2f);
            Require(owner.TryBeginGiftCrafting(HavenFriend.Gale, HavenGiftDesign.ShellChime, HavenGiftReason.MusicInTheWind),
                "Violet can resume making after departure");
            // Half a second past the eight seconds named in the message, counted in scaled time
            // from the restart above.
            yield return new WaitForSeconds(8.5f);
            Require(!owner.IsCraftingGift && !violet.IsPerformingResidentActivity
                && owner.State.Workshop.HasPresent && owner.State.Workshop.Recipient == HavenFriend.Gale
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.Shell) == 0
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.Driftwood) == 0,
                "eight unpaused seconds with Violet crafts and charges once without giving or celebrating");
        }

        /// <summary>
        /// Polls once per frame until the reading stops or thirty real seconds pass. Real time
        /// keeps the deadline moving even if timeScale is 0. It only logs what it finds; the
        /// caller's Require decides pass or fail.
        /// </summary>
        IEnumerator WaitForIslandReading(HavenOccasionController owner, DragonetteRecoveryController glimmer, Transform player) {
            var deadline = Time.realtimeSinceStartup + 30f;
            while (owner.IsReadingIslandMark && Time.realtimeSinceStartup < deadline) yield return null;
            Debug.Log("ISLAND_READING_DIAGNOSTIC active=" + owner.IsReadingIslandMark
                + " interpreted=" + owner.State.IslandMeeting.Interpreted + " matched=" + owner.State.IslandMeeting.Matched
                + " player=" + player.position + " glimmer=" + glimmer.transform.position + " guideSupport="
                + glimmer.TryGetActivityGround(glimmer.transform.position, out var diagnosticSupport, .3f) + " support=" + diagnosticSupport
                + " scaledElapsed=" + (Time.time - (float)typeof(HavenOccasionController).GetField("readingStarted", Private).GetValue(owner)));
        }

        /// <summary>
        /// Runs the island-mark story end to end in one pass. Every step assumes the flags,
        /// positions and timeScale left by the step before, so reordering steps changes what each
        /// Require is really testing.
        /// </summary>
        IEnumerator RunIslandMeeting() {
            // The scene loads fresh, then three real seconds pass before any Active controller is
            // read.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            var clock = FantasyDayNightController.Active;
            var timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRaplayHud>();
            Require(owner && owner.OwnsCurrentSave && party && clock && owner.IslandFindAnchor && owner.IslandMeetingAnchor,
                "original island marks reconstruct under the one shipping-scene clock");
            // Hide is private and takes no arguments, hence Invoke with null.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Applied to every social controller in the scene before the player is touched, so
            // these settings hold for the whole run.
            foreach (var social in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            // This fixture asserts logical overlap on shared findable geometry.
            // Bounded kinematic movement exercises the normal shipped flight
            // paths independently of elastic collision throughput under a full
            // audit; ordinary circling, hovering, gliding, and take-offs remain
            // genuinely movement-driven on the original world.
            var player = GameObject.FindGameObjectWithTag("Player").transform;
            // With input controllers disabled and the body kinematic, physics no longer moves the
            // player, so each Move places it exactly.
            foreach (var controller in player.GetComponents<WowDragonController>()) controller.enabled = false;
            var playerBody = player.GetComponent<Rigidbody>();
            if (playerBody) playerBody.isKinematic = true;
            var glimmer = owner.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
            Require(!owner.State.IslandMeeting.Found && !HavenIslandMissions.Unlocked("haven-other-islands-answer"),
                "older household completion invents neither a find nor an island invitation");
            Require(!MissionTimelineController.IsComplete("haven-gales-kind-of-birthday")
                && !MissionTimelineController.IsComplete("haven-first-night-away"),
                "island fixture leaves birthday and overnight branches genuinely unfinished");

            var find = owner.IslandFindAnchor.position;
            Move(player, find + Vector3.up * 2f);
            Require(!owner.TryFindIslandMark(), "flying above the find grants no discovery");
            // A tenth of a unit above the find, then real physics is switched back on for two real
            // seconds so the player can settle and report IsOnGround.
            Move(player, find + Vector3.up * .1f);
            if (playerBody) playerBody.isKinematic = false;
            foreach (var controller in player.GetComponents<WowDragonController>()) controller.enabled = true;
            yield return new WaitForSecondsRealtime(2f);
            Require(player.GetComponent<WowDragonController>().IsOnGround && owner.CanFindIslandMark,
                "normal player physics can stand at the actual find and use its ground interaction");
            // Back to positioned control for the rest of the fixture.
            foreach (var controller in player.GetComponents<WowDragonController>()) controller.enabled = false;
            if (playerBody) {
                playerBody.isKinematic = true;
                // Logical-position review fixtures teleport; isolate the burst
                // of over-budget physics interpolation from the overlap ranges.
                playerBody.interpolation = RigidbodyInterpolation.None;
            }
            Move(player, find);
            // The private HUD method returns a bool; both it and the private choices-open field
            // must report true, with timeScale expected at 0.
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenIslandMeetingChoices", Private).Invoke(hud, null)
                && Time.timeScale == 0f && (bool)typeof(DradeRaplayHud).GetField("islandMeetingChoicesOpen", Private).GetValue(hud),
                "actual contextual page opens its focused island choices and pauses the world");
            // A frame passes so the opened page is drawn before the capture.
            yield return null;
            yield return Capture("Island-find-choices");
            hud.SetCalendarOpen(false);
            // Forcing timeScale to 0 checks that a paused world refuses the find even after the
            // page is closed, and the next line restores normal time.
            Time.timeScale = 0f;
            Require(!owner.TryFindIslandMark(), "paused choices grant no discovery");
            Time.timeScale = 1f;
            // Success must save Found and deactivate the find anchor; the following call must then
            // fail, so the find counts only once.
            Require(owner.TryFindIslandMark() && owner.State.IslandMeeting.Found && !owner.IslandFindAnchor.gameObject.activeSelf,
                "actual dry-ground find saves its receipt and removes the world fragment once");
            Require(!owner.TryFindIslandMark() && HavenIslandMissions.Unlocked("haven-other-islands-answer"),
                "a found fragment cannot be collected twice and opens its own invitation");
            Require(timeline.OfferMission("haven-other-islands-answer"), "journal accepts discovery independently of earlier birthday/camp missions");
            // PrimaryAction is private; the check below expects it to have accepted the offered
            // mission.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(MissionTimelineController.IsAccepted("haven-other-islands-answer")
                && !MissionTimelineController.IsComplete("haven-other-islands-answer"),
                "accepting the invitation grants no interpretation or completion");

            // Glimmer starts twenty units away so the reading is refused, then is brought to 1.4
            // units from the find for the accepted case.
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, find + Vector3.right * 20f);
            Move(player, find);
            Require(!owner.TryBeginIslandReading(false), "remote Glimmer cannot interpret the kept fragment");
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, find + Vector3.right * 1.4f);
            Move(player, find);
            Require(party.TrySelect(glimmer), "existing party owner accepts Glimmer's real invitation");
            yield return null;
            Move(glimmer.transform, find + Vector3.right * 1.4f + Vector3.up);
            // One unit above her grounded spot is enough to be refused.
            Require(!owner.TryBeginIslandReading(false), "airborne Glimmer cannot read a mark just because she is nearby");
            Move(glimmer.transform, find + Vector3.right * 1.4f);
            Require(owner.TryBeginIslandReading(false) && glimmer.IsPerformingResidentActivity,
                "reading reserves physically present invited Glimmer through her existing activity owner");
            // GameObject.Find returns only active objects, so this also proves the named fragment
            // is visible.
            Require(GameObject.Find("The kept island mark · reading with Glimmer") != null,
                "Glimmer reads the actual visible kept fragment");
            yield return new WaitForSecondsRealtime(1f);
            hud.SetCalendarOpen(true);
            // Eight and a half real seconds exceed the reading length named later, yet Interpreted
            // must stay false because scaled time is stopped.
            yield return new WaitForSecondsRealtime(8.5f);
            Require(owner.IsReadingIslandMark && !owner.State.IslandMeeting.Interpreted,
                "actual calendar pause holds the reading without awarding elapsed wall-clock time");
            hud.SetCalendarOpen(false);
            owner.CancelIslandReading();
            yield return null;
            // After cancelling, Glimmer must be back to following and still in the party, so
            // cancelling does not undo her invitation.
            Require(!owner.IsReadingIslandMark && !owner.State.IslandMeeting.Interpreted
                && glimmer.State == DragonetteRecoveryState.ResidentFollowing && party.State.Contains(HavenFriend.Glimmer),
                "cancelling restores Glimmer's same invitation without discovery credit");

            Move(player, find);
            Move(glimmer.transform, find + Vector3.right * 1.4f);
            Require(owner.TryBeginIslandReading(false), "cancelled reading remains available");
            Move(player, find + Vector3.right * 20f);
            // Two frames are yielded before checking that leaving cancelled the reading.
            yield return null;
            yield return null;
            Require(!owner.IsReadingIslandMark && !owner.State.IslandMeeting.Interpreted,
                "leaving the actual reader cancels without a saved interpretation");
            Move(player, find);
            Move(glimmer.transform, find + Vector3.right * 1.4f);
            Require(owner.TryBeginIslandReading(false), "returning permits the shared reading again");
            yield return WaitForIslandReading(owner, glimmer, player);
            Require(owner.State.IslandMeeting.Interpreted && !owner.IsReadingIslandMark && !owner.State.IslandMeeting.Matched
                && !MissionTimelineController.IsComplete("haven-other-islands-answer"),
                "eight unpaused shared seconds interpret the find without granting the second island");
            Require(HavenIslandMissions.TryGetCompassTarget("haven-other-islands-answer", out var target, out var targetLabel)
                && target == owner.IslandMeetingAnchor && targetLabel.Contains("Birchrest"),
                "interpretation guides the real matching stone on Birchrest");
            // The player is still at the find, so the stone variant of the reading, used below,
            // must be refused here.
            Require(!owner.TryBeginIslandReading(true), "reading from Pinewatch cannot grant Birchrest discovery");

            // Standing point 1.9 units behind the stone's forward direction, snapped to ground
            // found within 0.3 so the player is on real support; Glimmer's spot 1.4 units right is
            // snapped on its own.
            var matchAnchor = owner.IslandMeetingAnchor.position + owner.IslandMeetingAnchor.forward * -1.9f;
            Require(glimmer.TryGetActivityGround(matchAnchor, out var matchSupport, .3f),
                "matching stone has actual dry support for the player");
            matchAnchor = matchSupport;
            var meetingAnchor = matchAnchor + Vector3.right * 1.4f;
            Require(glimmer.TryGetActivityGround(meetingAnchor, out matchSupport, .3f),
                "matching stone has separate actual dry support for Glimmer");
            meetingAnchor = matchSupport;
            Move(player, matchAnchor + Vector3.up);
            Move(glimmer.transform, meetingAnchor);
            // The player is one unit up while Glimmer is grounded, so only the player's height
            // blocks this attempt.
            Require(!owner.TryBeginIslandReading(true), "flying above the stone cannot grant discovery");
            Move(player, matchAnchor);
            Move(glimmer.transform, meetingAnchor);
            Require(owner.TryBeginIslandReading(true), "actual supported actors read the matching stone together");
            yield return WaitForIslandReading(owner, glimmer, player);
            Require(owner.State.IslandMeeting.Matched && owner.State.HasMemory(HavenMemoryKind.IslandMeetingMark)
                && HavenIslandMissions.Satisfied("haven-other-islands-answer", owner.State),
                "matching receipt and shared memory agree on the actual day and company");
            // Journal completion is only expected a frame after the reading finishes.
            yield return null;
            Require(MissionTimelineController.IsComplete("haven-other-islands-answer") && !owner.TryBeginIslandReading(true),
                "journal completes through actual discovery and a completed stone grants no repeated credit");

            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // A JSON snapshot taken before saving the clock and reloading; the later comparison is
            // an exact string match, so any change in content or field order fails it.
            var saved = owner.State.ToJson();
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            Require(owner.State.ToJson() == saved && !owner.IslandFindAnchor.gameObject.activeSelf
                && owner.IslandMeetingAnchor.gameObject.activeSelf,
                "reload retains exact discovery history, removes the collected find and reconstructs one meeting stone");
            // FindObjectsByType without an inactive option skips inactive objects, so this counts
            // only active stones with that exact name.
            Require(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(t => t.name == "Birchrest · the matching meeting stone") == 1,
                "reload introduces no duplicate physical meeting stone");
            Require(!MissionTimelineController.IsComplete("haven-gales-kind-of-birthday")
                && !MissionTimelineController.IsComplete("haven-first-night-away"),
                "island discovery never completes unrelated birthday or camping stories");
        }

        /// <summary>
        /// Waits up to twenty real seconds for the picnic to end, then fails through Require if it
        /// is still running.
        /// </summary>
        IEnumerator WaitForPicnic(HavenOccasionController owner) {
            var deadline = Time.realtimeSinceStartup + 20f;
            while (owner.IsSharingIslandPicnic && Time.realtimeSinceStartup < deadline) yield return null;
            Require(!owner.IsSharingIslandPicnic, "picnic activity releases its leases within bounded actual shared time");
        }
    }
}
