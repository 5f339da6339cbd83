/*
 * Drives the island restoration feature end to end through real scene objects, as one coroutine
 * step of an in-play review. It runs the island meeting step first, then accepts the restoration
 * mission through private timeline methods reached by reflection. It places the player and three
 * friends at measured standing points and checks each guard that must refuse work: missing
 * helpers, an airborne player or helper, and the paused choice page. It then exercises each way
 * unfinished work ends without credit (cancellation, a calendar day change, disabling the owner, a
 * helper walking away) before letting all three improvements complete. Finally it saves, reloads
 * the scene and verifies that the receipts and artworks are rebuilt exactly once, with controller
 * references re-read because loading the scene replaces the old objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private IEnumerator RunIslandRestoration()
        {
            // Runs the meeting step to completion first, because the checks below expect the
            // restoration anchor to exist and no improvement to be counted yet.
            yield return RunIslandMeeting();

            HavenOccasionController owner = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            // Site data comes from a Resources asset; StandingPoint(0) is used for the player and
            // points 1 to 3 for Violet, Rosie and Glimmer throughout.
            HavenIslandRestorationSites sites = Resources.Load<HavenIslandRestorationSites>("HavenIslandRestorationSites");
            // Starting from zero completions matters because later checks expect exactly 1 and
            // then exactly 3.
            Require(owner.IslandRestorationAnchor && sites && sites.IsValid
                && owner.State.IslandRestoration.CompletedCount == 0,
                "matched island discovery reveals the measured grove without inventing an improvement");
            Require(HavenIslandMissions.Unlocked("haven-place-to-return-to")
                && !HavenIslandMissions.Satisfied("haven-place-to-return-to", owner.State),
                "restoration unlocks from the real discovery independently of birthdays and camping");

            Require(timeline.OfferMission("haven-place-to-return-to"),
                "restoration journal invitation is available on its own branch");
            // PrimaryAction is invoked as the panel's button would be, and Hide closes the panel;
            // time scale is then forced back to 1 so the scaled waits below actually advance the
            // world.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(MissionTimelineController.IsAccepted("haven-place-to-return-to")
                && !MissionTimelineController.IsComplete("haven-place-to-return-to"),
                "accepting restoration creates neither art nor a completion");

            // Automation is switched off on every social activity kit so no autonomous activity
            // moves the friends during the scripted positioning checks.
            foreach (DragonetteSocialActivityController kit in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                kit.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController motion = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The player is dropped 0.1 units above its point with normal physics for two real
            // seconds to prove it settles on the ground, not flying or swimming.
            Move(player, sites.StandingPoint(0) + Vector3.up * 0.1f);
            if (body) body.isKinematic = false;
            motion.enabled = true;
            yield return new WaitForSecondsRealtime(2f);
            Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming,
                "normal player physics supports the actual grove interaction");
            // Movement control and physics are then turned off and interpolation cleared so every
            // later Move places the player exactly, without drift between checks.
            motion.enabled = false;
            if (body)
            {
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.None;
            }
            Move(player, sites.StandingPoint(0));
            // No helpers have been selected yet, so beginning work must be refused.
            Require(!owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "a player at the grove cannot create a project without both actual invited helpers");

            DragonetteRecoveryController violet = owner.FindCommunityFriend(HavenFriend.Violet).GetComponent<DragonetteRecoveryController>();
            DragonetteRecoveryController rosie = owner.FindCommunityFriend(HavenFriend.Rosie).GetComponent<DragonetteRecoveryController>();
            DragonetteRecoveryController glimmer = owner.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();

            // Each helper is placed at its own point, selected through the party controller, then
            // has FollowMyLeader disabled so it stays put instead of trailing the player, with its
            // recovery controller enabled.
            PrepareConversationFriend(owner, HavenFriend.Violet, player, sites.StandingPoint(1));
            Require(party.TrySelect(violet), "Violet joins through the production party invitation");
            violet.GetComponent<FollowMyLeader>().enabled = false;
            violet.enabled = true;
            PrepareConversationFriend(owner, HavenFriend.Rosie, player, sites.StandingPoint(2));
            Require(party.TrySelect(rosie), "Rosie joins through the production party invitation");
            rosie.GetComponent<FollowMyLeader>().enabled = false;
            rosie.enabled = true;
            // Glimmer is not selected here; the loop polls once per frame for up to 30 real
            // seconds until its existing invitation finishes tree traversal and reaches
            // ResidentFollowing, and the Require below fails if the deadline ran out first.
            float guideDeadline = Time.realtimeSinceStartup + 30f;
            while ((glimmer.IsTreeTraversalActive || glimmer.State != DragonetteRecoveryState.ResidentFollowing)
                && Time.realtimeSinceStartup < guideDeadline) yield return null;
            Require(!glimmer.IsTreeTraversalActive && glimmer.State == DragonetteRecoveryState.ResidentFollowing,
                "saved Glimmer invitation finishes its actual home departure before grove placement");
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, sites.StandingPoint(3));
            Require(party.State.Contains(HavenFriend.Glimmer)
                && glimmer.TryBeginJourneyFollow(),
                "Glimmer retains the same existing invitation at the controlled grove position");
            glimmer.GetComponent<FollowMyLeader>().enabled = false;
            glimmer.enabled = true;
            // The player returns to the centre point and one frame passes before the company mask
            // is read.
            Move(player, sites.StandingPoint(0));
            yield return null;
            // RestorationCompanyMask is private and read by reflection; the same value 29 is
            // expected later in LastCompany once the work completes.
            Require(party.State.Companions.Count == 3
                && (int)typeof(HavenOccasionController).GetMethod("RestorationCompanyMask", Private).Invoke(owner, null) == 29
                && owner.CanRestoreIsland(HavenIslandImprovement.Wildlife),
                "actual dry-ground four-participant company allows a chosen first improvement");

            // Each guard is tested by lifting one participant one unit and then putting it back,
            // so only one condition fails at a time.
            Move(player, sites.StandingPoint(0) + Vector3.up);
            Require(!owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "flying above the grove cannot count as work");
            Move(player, sites.StandingPoint(0));
            Move(rosie.transform, sites.StandingPoint(2) + Vector3.up);
            Require(!owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "an airborne helper cannot count as present");
            Move(rosie.transform, sites.StandingPoint(2));

            // Opening the choice page must return true, set time scale to exactly 0 and set the
            // HUD's private choices-open flag.
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenIslandMeetingChoices", Private).Invoke(hud, null)
                && Time.timeScale == 0f
                && (bool)typeof(DradeRaplayHud).GetField("islandRestorationChoicesOpen", Private).GetValue(hud),
                "actual contextual page offers restoration choices and pauses the world");
            yield return null;
            yield return Capture("Restoration-first-choices");
            // While the page holds the world paused, beginning must be refused;
            // SetCalendarOpen(false) is the call used here to close the page before the real
            // attempt.
            Require(!owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "paused choice page cannot begin shared work");
            hud.SetCalendarOpen(false);

            // The out variable floor is assigned by TryGetActivityGround earlier in the same
            // concatenation, and C# evaluates operands left to right, so it is set before it is
            // appended.
            Debug.Log("RESTORATION_COMPANY_READY mask=" + typeof(HavenOccasionController).GetMethod("RestorationCompanyMask", Private).Invoke(owner, null)
                + " player=" + player.position + " violet=" + violet.transform.position + " rosie=" + rosie.transform.position
                + " glimmer=" + glimmer.transform.position + " guideState=" + glimmer.State
                + " guideGround=" + glimmer.TryGetActivityGround(glimmer.transform.position, out Vector3 floor, 0.3f)
                + " floor=" + floor);
            // The result is stored first so the diagnostic log shows it and the helper states even
            // if the following Require fails.
            bool began = owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife);
            Debug.Log("RESTORATION_COMPANY_RESERVED began=" + began + " active=" + owner.IsRestoringIsland
                + " violet=" + violet.State + " rosie=" + rosie.State + " glimmer=" + glimmer.State
                + " guest=" + typeof(HavenOccasionController).GetField("restorationGuest", Private).GetValue(owner));
            Require(began && violet.IsPerformingResidentActivity && rosie.IsPerformingResidentActivity
                && glimmer.IsPerformingResidentActivity,
                "chosen work atomically reserves both real helper leases and settles the actual invited third companion");
            // The work-in-progress art is found by its exact name, including the middle dot, so a
            // renamed object would fail this and the later absence check.
            Require(owner.State.IslandRestoration.CompletedCount == 0
                && GameObject.Find("Work in progress · Wildlife"),
                "visible work preparation grants no permanent receipt yet");
            GameObject unfinished = GameObject.Find("Work in progress · Wildlife");
            Require(unfinished.GetComponentsInChildren<Light>().All(l => !l.enabled)
                && unfinished.GetComponentsInChildren<StablePracticalLightPool>().All(p => !p.enabled && !p.PoolRenderer.enabled),
                "unfinished work does not enable permanent lamp or ground-pool lighting");
            // WaitForSeconds uses scaled time, so seven in-game seconds pass; the project must
            // still be running with its lights and ground pools still off.
            yield return new WaitForSeconds(7f);
            Require(owner.IsRestoringIsland
                && unfinished.GetComponentsInChildren<Light>().All(l => !l.enabled)
                && unfinished.GetComponentsInChildren<StablePracticalLightPool>().All(p => !p.enabled && !p.PoolRenderer.enabled),
                "late work reveal still grants neither permanent lamps nor stable ground pools");

            // With the calendar open, 8.5 real seconds pass without adding any completion, which
            // shows progress is not measured in wall-clock time.
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(8.5f);
            Require(owner.IsRestoringIsland && owner.State.IslandRestoration.CompletedCount == 0,
                "calendar pause holds the work without credit for wall-clock time");
            hud.SetCalendarOpen(false);
            // After cancelling, both party invitations must survive and all three friends must
            // return to ResidentFollowing.
            owner.CancelIslandRestoration();
            yield return null;
            Require(!owner.IsRestoringIsland && owner.State.IslandRestoration.CompletedCount == 0
                && !GameObject.Find("Work in progress · Wildlife") && party.State.Contains(HavenFriend.Violet)
                && party.State.Contains(HavenFriend.Rosie)
                && violet.State == DragonetteRecoveryState.ResidentFollowing && rosie.State == DragonetteRecoveryState.ResidentFollowing
                && glimmer.State == DragonetteRecoveryState.ResidentFollowing,
                "cancellation removes unfinished art and restores both existing invitations without credit");
            // FollowMyLeader is disabled again before each restart so released helpers stay on
            // their standing points.
            foreach (DragonetteRecoveryController friend in new[] { violet, rosie }) friend.GetComponent<FollowMyLeader>().enabled = false;

            Require(owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "unfinished work can restart before a date change");
            // Advancing the calendar by one day, plus one frame, must end the active work without
            // credit.
            clock.AdvanceCalendarDays(1);
            yield return null;
            Require(!owner.IsRestoringIsland && owner.State.IslandRestoration.CompletedCount == 0
                && violet.State == DragonetteRecoveryState.ResidentFollowing
                && rosie.State == DragonetteRecoveryState.ResidentFollowing
                && glimmer.State == DragonetteRecoveryState.ResidentFollowing,
                "crossing the actual calendar date cancels work and releases all three invitations without credit");
            // All three friends are pinned this time because the date change released Glimmer as
            // well.
            foreach (DragonetteRecoveryController friend in new[] { violet, rosie, glimmer }) friend.GetComponent<FollowMyLeader>().enabled = false;
            Require(owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "work remains available on the actual next day");
            // While the owner is disabled, a new attempt must fail, and its state must not change.
            owner.enabled = false;
            yield return null;
            Require(!owner.IsRestoringIsland && owner.State.IslandRestoration.CompletedCount == 0
                && !owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife)
                && violet.State == DragonetteRecoveryState.ResidentFollowing
                && rosie.State == DragonetteRecoveryState.ResidentFollowing
                && glimmer.State == DragonetteRecoveryState.ResidentFollowing,
                "disabling the occasion owner clears unfinished art, releases company and prevents new work");
            // Two frames are yielded after re-enabling so the anchor can be rebuilt before it is
            // checked.
            owner.enabled = true;
            yield return null;
            yield return null;
            Require(owner.IslandRestorationAnchor && owner.State.IslandRestoration.CompletedCount == 0,
                "reenabling the owner reconstructs the uncompleted destination without inventing work");
            foreach (DragonetteRecoveryController friend in new[] { violet, rosie, glimmer }) friend.GetComponent<FollowMyLeader>().enabled = false;

            // The departure setup starts Rosie 7.8 units from the centre, along the direction of
            // her own standing point, snapped to dry ground by TryGetActivityGround.
            Vector3 centre = sites.Centre;
            Vector3 awayDirection = (sites.StandingPoint(2) - sites.Centre).normalized;
            Vector3 departureStart = centre + awayDirection * 7.8f;
            Require(rosie.TryGetActivityGround(departureStart, out Vector3 dryStart, 0.3f),
                "actual dry grove approach supports the walking-departure setup");
            Move(rosie.transform, dryStart);
            yield return null;
            yield return null;
            Require(owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "unfinished restoration can be chosen again");
            // The target lies 9.5 units from the centre along Rosie's actual direction; she is
            // moved toward it each frame until the work cancels or 8 real seconds pass.
            Vector3 departureTarget = sites.Centre
                + (rosie.transform.position - sites.Centre).normalized * 9.5f;
            departureStart = rosie.transform.position;
            float departureDeadline = Time.realtimeSinceStartup + 8f;
            while (owner.IsRestoringIsland && Time.realtimeSinceStartup < departureDeadline)
            {
                rosie.MoveWithinResidentActivity(owner, departureTarget, 2f);
                yield return null;
            }
            // The elapsed value subtracts the private restorationStarted field from Time.time, so
            // it is in scaled seconds.
            Debug.Log("RESTORATION_DEPARTURE_DIAGNOSTIC active=" + owner.IsRestoringIsland
                + " count=" + owner.State.IslandRestoration.CompletedCount
                + " helper=" + rosie.transform.position
                + " moved=" + Vector3.Distance(rosie.transform.position, departureStart)
                + " elapsed=" + (Time.time - (float)typeof(HavenOccasionController).GetField("restorationStarted", Private).GetValue(owner)));
            // A movement of more than 0.2 units is required so the cancellation is shown to come
            // from the walk itself.
            Require(!owner.IsRestoringIsland && owner.State.IslandRestoration.CompletedCount == 0
                && Vector3.Distance(rosie.transform.position, departureStart) > 0.2f,
                "actual helper walking departure cancels without a project or memory");
            Move(rosie.transform, sites.StandingPoint(2));
            foreach (DragonetteRecoveryController friend in new[] { violet, rosie })
                friend.GetComponent<FollowMyLeader>().enabled = false;
            yield return null;
            yield return null;
            // With Rosie back and both helpers pinned, the same choice restarts, and
            // WaitForRestoration is awaited before the receipt is checked.
            Require(owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife), "returning with both helpers resumes the chosen project");
            yield return WaitForRestoration(owner);
            // Exactly one completion must be saved, and LastCompany must equal the mask value 29
            // checked earlier.
            Require(owner.State.IslandRestoration.Has(HavenIslandImprovement.Wildlife)
                && owner.State.IslandRestoration.CompletedCount == 1
                && owner.State.IslandRestoration.LastCompany == 29
                && HavenIslandMissions.Satisfied("haven-place-to-return-to", owner.State),
                "eight actual shared seconds save one chosen improvement with all four real participants and its matching memory");
            // One frame passes before the timeline completion is read; a finished improvement must
            // not be startable again.
            yield return null;
            Require(MissionTimelineController.IsComplete("haven-place-to-return-to")
                && !owner.TryBeginIslandRestoration(HavenIslandImprovement.Wildlife),
                "the first improvement completes the invitation without requiring the optional other two or repeating a reward");
            // The completion panel is hidden and time scale is restored so the wildlife motion can
            // be observed.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            HavenIslandWildlifePresentation wildlife = GameObject.Find("Birchrest wildlife observation")
                .GetComponent<HavenIslandWildlifePresentation>();
            RequireRestoredPractical(wildlife.gameObject, "first wildlife improvement");
            // The butterfly's local position is compared across one real second, first while
            // running, where it must move, and then with the calendar open, where it must stay
            // still.
            Transform butterfly = wildlife.transform.Find("Butterfly 0");
            Vector3 before = butterfly.localPosition;
            yield return new WaitForSecondsRealtime(1f);
            Require(wildlife.enabled && butterfly.localPosition != before,
                "restored observation place contains original bounded moving wildlife");
            hud.SetCalendarOpen(true);
            before = butterfly.localPosition;
            yield return new WaitForSecondsRealtime(1f);
            Require(butterfly.localPosition == before, "wildlife presentation pauses with the game");
            hud.SetCalendarOpen(false);

            // The remaining improvements are made in the fixed order Picnic then QuietRest, each
            // found afterwards by the name of its site artwork.
            foreach (HavenIslandImprovement improvement in new[] { HavenIslandImprovement.Picnic, HavenIslandImprovement.QuietRest })
            {
                foreach (DragonetteRecoveryController friend in new[] { violet, rosie })
                    friend.GetComponent<FollowMyLeader>().enabled = false;
                Require(owner.TryBeginIslandRestoration(improvement),
                    "optional remaining purpose can be made later in chosen order: " + improvement);
                yield return WaitForRestoration(owner);
                Require(owner.State.IslandRestoration.Has(improvement),
                    "completed optional purpose remains saved: " + improvement);
                yield return null;
                RequireRestoredPractical(GameObject.Find(sites.Artwork(improvement).name), "optional " + improvement);
            }
            // After three completions, CanRestoreIsland(Picnic) must be false, so finished
            // improvements cannot be offered again.
            Require(owner.State.IslandRestoration.CompletedCount == 3
                && !owner.CanRestoreIsland(HavenIslandImprovement.Picnic), "all three finite purposes stay complete without a repeat loop");
            yield return CaptureRestoredGrove(sites, clock);

            // The state JSON and the world clock are saved before the scene loads; the JSON is
            // compared as an exact string after the reload.
            string saved = owner.State.ToJson();
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            // The owner is re-read from Active because the earlier reference belonged to the
            // unloaded scene.
            owner = HavenOccasionController.Active;
            Require(owner.State.ToJson() == saved && owner.IslandRestorationAnchor,
                "reload retains exact receipts and reconstructs the existing grove");
            // Matches an exact name or the "(Clone)" suffix Unity gives instantiated copies;
            // exactly one match each rules out duplicate reconstruction.
            foreach (string name in new[] { "Birchrest picnic place", "Birchrest quiet bench", "Birchrest wildlife observation" })
            {
                Transform[] artifacts = FindObjectsByType<Transform>(FindObjectsSortMode.None)
                    .Where(t => t.name == name || t.name == name + "(Clone)").ToArray();
                Require(artifacts.Length == 1, "reload reconstructs exactly one permanent improvement: " + name);
                RequireRestoredPractical(artifacts[0].gameObject, "reloaded " + name);
            }
            // Restoration must not mark the birthday or overnight missions complete.
            Require(!MissionTimelineController.IsComplete("haven-gales-kind-of-birthday")
                && !MissionTimelineController.IsComplete("haven-first-night-away"),
                "restoration completes no unrelated birthday or overnight story");
        }
    }
}
