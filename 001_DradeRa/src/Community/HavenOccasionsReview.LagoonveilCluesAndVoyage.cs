/*
 * Runs three scripted Lagoonveil checks as coroutines that move the player and Tide along authored
 * site points, use the expedition's own interactions, and assert each milestone with Require.
 * RunLagoonveilHavenVoyage invites Tide, sails from the Haven dock to the lagoon landing and back,
 * and expects two completed experiences. RunLagoonveilCluesAndRest starts from three and reaches
 * five through two clue reads and the first cave passage. RunLagoonveilHiddenLagoon starts from
 * five and reaches six. All three use the shared voyage fields (voyagePlayer, voyageSteps and
 * others), which the haven voyage assigns here, and each run ends by reading back the saved
 * HavenOccasionsState and logging a proof line that includes voyageSteps.
 */
using System.Collections;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Requires exactly three completed experiences. The two distinct clues raise the count to
        /// four, and the first cave route with its breathing ledge raises it to five.
        /// </summary>
        IEnumerator RunLagoonveilCluesAndRest()
        {
            var expedition = LagoonveilExpedition.Active;
            var sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            var journal = new JournalMissionFlow { expedition = expedition, timeline = timeline, review = this };
            // BeginLagoonveilMission passes the step to the journal's AcceptMission.
            // ContinueLagoonveilClues is called directly and is also passed to legs as their
            // per-step callback.
            IEnumerator BeginLagoonveilMission(int step) => journal.AcceptMission(step);
            void ContinueLagoonveilClues() => journal.HideJournalAfterFourthMission();
            Require(expedition.State.CompletedCount == 3,
                "clue journey continues from three actually earned receipts");
            // Step 3 is the mission later checked as LagoonveilMissions.Order[3] once the second
            // clue is read.
            yield return BeginLagoonveilMission(3);

            var middle = sites.ClueApproachPoints(0);
            // Drops the first and last approach points, so five points give the middle three. With
            // two or fewer points it uses fixed lagoon-local coordinates ending at (48, 5), which
            // is where the player is placed next.
            var outbound = middle.Length > 2
                ? middle.Skip(1).Take(middle.Length - 2).ToArray()
                : new[]
                {
                    LagoonLocal(170f, -97f), LagoonLocal(163f, -80f),
                    LagoonLocal(145f, -65f), LagoonLocal(125f, -50f),
                    LagoonLocal(95f, -30f), LagoonLocal(65f, -10f),
                    LagoonLocal(58f, -4f), LagoonLocal(48f, 5f)
                };
            yield return TravelBamboohushLeg(outbound,
                "Lagoonveil landing to first water clue", 0.6f);

            var firstClue = sites.Clue(0);
            // Places the player at the outbound end, (48, 5), with the first clue as the second
            // argument.
            yield return PlacePlayerSupported(LagoonLocal(48f, 5f), firstClue,
                "Lagoonveil first clue ledge");
            Require(expedition.TryGetHudPrompt(out var firstPrompt) && firstPrompt.HasActionKey,
                "first supported clue has actual company context action");
            Require(expedition.TryInteract() && expedition.State.HasClue(0) &&
                    !expedition.State.HasClue(1) && expedition.State.CompletedCount == 3,
                "first distinct clue records without prematurely completing reading");
            // A second interaction at the same clue must fail and leave the count at three, so a
            // duplicate read cannot stand in for the second clue.
            Require(!expedition.TryInteract() && expedition.State.CompletedCount == 3,
                "re-reading first clue cannot substitute the second clue");

            // Starts on the first ledge and ends at (25, 33), the start point of the second clue
            // placement.
            var crossing = new[] { LagoonLocal(48f, 5f), LagoonLocal(36f, 17f), LagoonLocal(25f, 33f) };
            yield return TravelBamboohushLeg(crossing, "Lagoonveil distinct clue crossing", 0.6f);
            var secondClue = sites.Clue(1);
            yield return PlacePlayerSupported(LagoonLocal(25f, 33f), secondClue,
                "Lagoonveil second clue ledge");
            // Only this second distinct clue lifts the count from three to four and completes
            // Order[3].
            Require(expedition.TryInteract() && expedition.State.HasClue(1) &&
                    expedition.State.CompletedCount == 4 &&
                    MissionTimelineController.IsComplete(LagoonveilMissions.Order[3]),
                "two actual distinct clue interactions earn the reading mission");
            // The journal is hidden before mission step 4 is accepted.
            ContinueLagoonveilClues();
            yield return BeginLagoonveilMission(4);

            var route = sites.For(LagoonveilExperience.FirstCaveRest);
            // Goes back along the crossing in reverse, then on to the first point of the
            // FirstCaveRest route.
            yield return TravelBamboohushLeg(
                new[] { LagoonLocal(25f, 33f), LagoonLocal(36f, 17f), LagoonLocal(48f, 5f), route.points[0] },
                "Lagoonveil return to first passage entrance", 0.6f);

            // ProjectOnPlane drops the vertical part, leaving the horizontal direction from the
            // ledge at (48, 5) to the entrance. The next leg stops 1.5 units past the entrance
            // along it.
            Vector3 entranceOutward = Vector3.ProjectOnPlane(route.points[0] - LagoonLocal(48f, 5f), Vector3.up).normalized;
            yield return TravelBamboohushLeg(new[] { route.points[0] + entranceOutward * 1.5f },
                "Lagoonveil entrance formation clearance", 0.25f);
            float entryDeadline = Time.realtimeSinceStartup + 10f;
            bool entered = false;
            // Tries the entrance interaction every physics frame for up to ten real seconds. When
            // it succeeds, continue returns to the loop test, which then ends the loop. Otherwise
            // a zero-input tick keeps the voyage sampling while waiting.
            while (!entered && Time.realtimeSinceStartup < entryDeadline)
            {
                entered = expedition.TryInteract();
                if (entered) continue;
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(entered,
                "actual player and Tide begin the first passage at its wet entrance");
            // Skip(1).Take(Length - 2) walks indices 1 to Length - 2, leaving out both the
            // entrance and the final point. With six points it walks 1 to 4, and the placement
            // below then runs from point 4 to point 5.
            yield return TravelBamboohushLeg(route.points.Skip(1).Take(route.points.Length - 2).ToArray(),
                "Lagoonveil mission first cave", 0.5f, ContinueLagoonveilClues);

            yield return PlacePlayerSupported(route.points[route.points.Length - 2],
                route.points[route.points.Length - 1], "Lagoonveil mission breathing ledge");
            float deadline = Time.realtimeSinceStartup + 15f;
            // Polls for up to fifteen real seconds, hiding the journal on every pass, until the
            // count reaches five.
            while (expedition.State.CompletedCount < 5 && Time.realtimeSinceStartup < deadline)
            {
                ContinueLagoonveilClues();
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(expedition.State.CompletedCount == 5 &&
                    MissionTimelineController.IsComplete(LagoonveilMissions.Order[4]),
                "continuous first passage and supported breathing ledge earn the fifth mission");
            // Reads the record back from the save to confirm the count and both clue identities
            // were persisted, not just held in memory.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out var loaded) &&
                    loaded.Lagoonveil.CompletedCount == 5 &&
                    loaded.Lagoonveil.HasClue(0) && loaded.Lagoonveil.HasClue(1),
                "five actual experiences and both clue identities survive saved record readback");
            Debug.Log("LAGOONVEIL_FIRST_FIVE_PROOF separateInitialOffshoreSetup=True " +
                      "continuousAfterSetup=True actualMissionOwner=True receiptSeeds=False " +
                      "fullHavenVoyage=False manualInput=False physicsSamples=" + voyageSteps);
        }

        /// <summary>
        /// Requires five completed experiences. It accepts Order[5] through the journal, runs the
        /// hidden route from the breathing ledge, and expects six.
        /// </summary>
        IEnumerator RunLagoonveilHiddenLagoon()
        {
            var expedition = LagoonveilExpedition.Active;
            var sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            var fifth = new FifthMissionJournal { expedition = expedition, timeline = timeline };
            void ContinueHiddenLagoon() => fifth.HideJournalAfterFifthMission();
            Require(expedition.State.CompletedCount == 5,
                "hidden lagoon continues from five actually earned experiences");
            ContinueHiddenLagoon();
            // The journal's private PrimaryAction and Hide are invoked through reflection with the
            // Private binding flags. The time scale is then set back to 1 so the physics frames
            // that follow advance normally.
            Require(timeline.OfferMission(LagoonveilMissions.Order[5]),
                "journal offers the hidden lagoon expedition");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            float inwardSettle = Time.realtimeSinceStartup + 2f;
            // Waits up to two real seconds for the timeline to stop blocking context input,
            // because the route-start interaction below depends on it.
            while (MissionTimelineController.BlocksContextInput &&
                   Time.realtimeSinceStartup < inwardSettle)
            {
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(!MissionTimelineController.BlocksContextInput &&
                    MissionTimelineController.IsTracked(LagoonveilMissions.Order[5]),
                "journal tracks the actual hidden route");
            var route = sites.For(LagoonveilExperience.HiddenLagoon);
            Require(expedition.TryInteract(),
                "supported breathing company begins the hidden passage route");
            // Index 0 is where the interaction above starts, so the leg begins at index 1.
            yield return TravelBamboohushLeg(route.points.Skip(1).ToArray(),
                "Lagoonveil hidden passage", 0.4f, ContinueHiddenLagoon);

            // Continues 2 units beyond the last point along the horizontal direction of the final
            // segment, so the party ends clear of the exit.
            Vector3 exitOutward = Vector3.ProjectOnPlane(route.points[route.points.Length - 1] -
                                      route.points[route.points.Length - 2], Vector3.up).normalized;
            yield return TravelBamboohushLeg(new[] { route.points[route.points.Length - 1] + exitOutward * 2f },
                "Lagoonveil hidden dry landing clearance", 0.25f, ContinueHiddenLagoon);

            yield return RegroupBamboohushVoyage(ContinueHiddenLagoon);
            float landingSettle = Time.realtimeSinceStartup + 15f;
            // After regrouping, polls for up to fifteen real seconds for the sixth completion.
            while (expedition.State.CompletedCount < 6 &&
                   Time.realtimeSinceStartup < landingSettle)
            {
                ContinueHiddenLagoon();
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(expedition.State.CompletedCount == 6 &&
                    MissionTimelineController.IsComplete(LagoonveilMissions.Order[5]),
                "actual second passage and supported hidden landing earn the sixth experience");
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out var loaded) &&
                    loaded.Lagoonveil.CompletedCount == 6,
                "six earned experiences survive saved record readback");
            Debug.Log("LAGOONVEIL_FIRST_SIX_PROOF separateInitialOffshoreSetup=True " +
                      "continuousAfterSetup=True receiptSeeds=False actualMissionOwner=True " +
                      "fullHavenVoyage=False manualInput=False physicsSamples=" + voyageSteps);
        }

        /// <summary>
        /// The invitation runs first. Player movement and every camera behaviour except URP's
        /// camera data are then disabled, so only this coroutine moves the player.
        /// </summary>
        IEnumerator RunLagoonveilHavenVoyage()
        {
            yield return RunLagoonveilInvitation();
            var controller = HavenOccasionController.Active;
            var havenParty = HavenJourneyPartyController.Active;
            var sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            var second = new SecondMissionJournal { timeline = timeline };
            void ContinueLagoonveilVoyage() => second.HideJournalAfterSecondMission();
            bool TrackedLandingStarted() => LagoonveilExpedition.Active.TryInteract();

            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<WowDragonController>();
            // cameraTransform is cleared along with disabling the controller.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            foreach (var behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;
            foreach (var activity in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                activity.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);

            var tide = controller.FindCommunityFriend(HavenFriend.Tide)
                .GetComponent<DragonetteRecoveryController>();
            // Selecting Tide through the HUD must succeed before any voyage state is set up.
            Require(tide.TrySelectFromHud(),
                "ordinary Tide invitation begins the continuous Haven voyage");
            // The shared tracking arrays put the player at index 0 and Tide at index 1. Each
            // follower's teleport recovery revision is captured at the start, and voyageSteps
            // counts physics samples from zero.
            voyageFriends = new[] { tide };
            voyageFollowers = new[] { tide.GetComponent<FollowMyLeader>() };
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            voyagePrevious = new[] { voyagePlayer.position, tide.transform.position };
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];
            voyageSteps = 0;
            yield return MountainPhysicsFrame();

            yield return RegroupBamboohushVoyage();
            Require(havenParty.CanSwimToIsland(out var departureBlocked),
                "actual Tide company permits the Haven departure: " + departureBlocked);
            // The culvert's forward mouth gives the seaward direction of the dock.
            var culvert = FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Single(t => t.name == "Haven Camp Culvert Bridge");
            // The dock ends sit 9 units either side of the culvert along its horizontal forward.
            // If dockA is farther from site point 0 than dockB, the two are swapped: 40 against 22
            // swaps, so dockA is always the nearer end.
            var dock = Vector3.ProjectOnPlane(culvert.forward, Vector3.up);
            Vector3 seaward = dock.normalized;
            Vector3 dockA = culvert.position + seaward * 9f;
            Vector3 dockB = culvert.position - seaward * 9f;
            if (PlanarDistance(dockA, sites.Point(0)) > PlanarDistance(dockB, sites.Point(0))) { var h = dockA; dockA = dockB; dockB = h; }
            // Runs dockB, dockA, three fixed waypoints, then site point 0. Reverse().Skip(1) gives
            // the departure order without point 0, and exitBayStart is appended as the end point.
            var homeOutbound = new[] {
                dockB, dockA, new Vector3(-401f, 11.2f, -89.5f),
                new Vector3(-394.5f, 11.2f, -83f), new Vector3(-392.5f, 11.1f, -80f),
                sites.Point(0) };
            Vector3 exitBayStart = new Vector3(-450f, 10.25f, -90f);
            yield return TravelBamboohushLeg(homeOutbound.Reverse().Skip(1).Append(exitBayStart).ToArray(),
                "Lagoonveil Haven departure", 0.75f);
            // Both the player and Tide must be swimming at the surface once the departure leg
            // ends.
            Require(voyageMovement.IsSwimmingAtSurface && voyageFollowers.All(f => f.IsSharingSwimming),
                "actual Haven departure puts both invited actors in ocean contact");

            var lagoonRoute = sites.For(LagoonveilExperience.Landing);
            // The outward leg follows lagoonOceanPath from exitBayStart to the landing route's
            // start, so this planning step must run before that leg.
            yield return PlanLagoonveilOceanRoute(exitBayStart, lagoonRoute.points[0], null);
            // The landing mission Order[1] is offered and accepted mid-voyage, with the same
            // reflection calls and time-scale reset as elsewhere.
            Require(timeline.OfferMission(LagoonveilMissions.Order[1]),
                "journal offers the distant landing while still on the continuous voyage");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return TravelBamboohushLeg(lagoonOceanPath, "Lagoonveil continuous ocean outward", 1.5f);

            // Single picks the streamer positioned exactly at LagoonveilAnchor and throws if there
            // is none or more than one.
            var homeStreamer = FindObjectsByType<IslandSceneStreamer>(FindObjectsSortMode.None)
                .Single(s => s.transform.position == LagoonveilAnchor);
            Require(homeStreamer.DetailLoaded && !homeStreamer.ProxyVisible,
                "continuous approach hands off to ready detail before landing");
            Vector3 opening = Vector3.ProjectOnPlane(lagoonRoute.points[1] - lagoonRoute.points[0], Vector3.up).normalized;
            yield return TravelBamboohushLeg(new[] { lagoonRoute.points[0] + opening * 0.75f },
                "Lagoonveil route-start company staging", 0.15f);
            // Uses scaled Time.time for its twenty-second limit, since the time scale was reset to
            // 1. After each physics frame it tries the tracked landing interaction until it
            // starts.
            float landingDeadline = Time.time + 20f;
            bool landingStarted = false;
            while (!landingStarted && Time.time < landingDeadline)
            {
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
                landingStarted = TrackedLandingStarted();
            }
            Require(landingStarted, "actual tracked landing starts after natural company arrival at the offshore marker");
            yield return TravelBamboohushLeg(lagoonRoute.points.Skip(1).ToArray(),
                "Lagoonveil continuous earned landing", 0.8f, ContinueLagoonveilVoyage);

            // The clearance leg ends 2 units past the last landing point along the final segment's
            // horizontal direction.
            Vector3 landing = lagoonRoute.points[lagoonRoute.points.Length - 1];
            Vector3 landingOutward = Vector3.ProjectOnPlane(landing - lagoonRoute.points[lagoonRoute.points.Length - 2],
                Vector3.up).normalized;
            yield return TravelBamboohushLeg(new[] { landing + landingOutward * 2f },
                "Lagoonveil dry landing clearance", 0.2f, ContinueLagoonveilVoyage);
            yield return RegroupBamboohushVoyage(ContinueLagoonveilVoyage);
            // The count must be exactly two, with Order[1] complete, when the party regroups after
            // the landing.
            Require(LagoonveilExpedition.Active.State.CompletedCount == 2 &&
                    MissionTimelineController.IsComplete(LagoonveilMissions.Order[1]),
                "continuous Haven voyage earns the actual landing receipt");
            ContinueLagoonveilVoyage();
            // Retraces the landing route and the ocean path in reverse, with Skip(1) dropping the
            // point each reversed run starts on. It then passes exitBayStart and follows
            // homeOutbound forward from the dock to site point 0.
            yield return TravelBamboohushLeg(lagoonRoute.points.Reverse().Skip(1)
                    .Concat(lagoonOceanPath.Reverse().Skip(1))
                    .Append(exitBayStart)
                    .Concat(homeOutbound).ToArray(),
                "Lagoonveil continuous homeward", 1.5f);
            yield return RegroupBamboohushVoyage();

            float camp = Time.realtimeSinceStartup + 30f;
            // Waits up to thirty real seconds for the Lagoonveil detail to unload after the party
            // reaches home.
            while (homeStreamer.DetailLoaded && Time.realtimeSinceStartup < camp)
            {
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(!homeStreamer.DetailLoaded && homeStreamer.ProxyVisible,
                "actual home return releases Lagoonveil detail and restores its exterior");
            // Both voyageSawSwimming entries, for the player and Tide, must be true, and Tide must
            // still be following and in the Haven party.
            Require(voyageSawSwimming.All(v => v) && tide.IsFollowingPlayer && havenParty.State.Contains(HavenFriend.Tide),
                "continuous outward and homeward journey retains Tide and both actual swimming contacts");
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out var loaded) &&
                    loaded.Lagoonveil.CompletedCount == 2,
                "earned invitation and actual landing survive homecoming save readback");
            Debug.Log("LAGOONVEIL_HAVEN_VOYAGE_PROOF initialHavenSetupOnly=True " +
                      "continuousOutwardLandingReturn=True noRecoveryOrReceiptSeeds=True " +
                      "manualInput=False physicsSamples=" + voyageSteps);
        }
    }
}
