/*
 * Coroutine review checks and a manual play harness for the haven journey party. The culvert check
 * walks an adult Tide across a bridge behind a repositioned player in two legs. The fishing meal
 * check confirms that a household meal request leaves invitations, following states and fish stock
 * untouched. RunManualControls loads the scene, refuses to continue unless play is isolated, muted
 * and normally controlled, seeds progress and then sets manualReady. From then on, Update handles
 * Alt+Shift hotkeys that call ManualPlace, and it appends a JSON snapshot to ManualTrace.jsonl at
 * most once per real second.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        private IEnumerator VerifyCulvertCrossing(
            DragonetteRecoveryController gale,
            DragonetteRecoveryController rosie,
            DragonetteRecoveryController tide)
        {
            // The && short-circuits, so rosie is only selected when gale's selection succeeded;
            // both must succeed for the condition to hold.
            Require(
                gale.TrySelectFromHud() && rosie.TrySelectFromHud(),
                "crossing fixture keeps one explicitly invited walking companion");
            // Single throws unless exactly one transform in the scene has this name.
            Transform bridge = FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Single(t => t.name == "Haven Camp Culvert Bridge");
            // Flattening the bridge's forward axis and normalizing it makes each later Dot a
            // horizontal distance in metres along the crossing, whatever the bridge's slope.
            Vector3 direction = Vector3.ProjectOnPlane(
                bridge.forward,
                Vector3.up).normalized;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // With input disabled and the body kinematic, the player stays where Move puts it, so
            // the only motion measured is Tide's own.
            player.GetComponent<WowDragonController>().enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            global::DradeRaSave.TryAdvanceDragonetteDevelopmentStage(
                tide.RecoveryOrder,
                DragonetteDevelopmentStage.Adult);
            // GetMethod returns null if the private method is absent, and Invoke on null then
            // throws; the same holds for every reflected call below.
            typeof(DragonetteRecoveryController)
                .GetMethod("CancelTreeTraversal", Private)
                .Invoke(tide, null);
            var movement = tide.GetComponent<global::FollowMyLeader>();
            // With swimming and flight off, walking is the only way Tide can cover the distance.
            movement.allowSwimming = false;
            movement.allowFlight = false;
            // Tide starts 12 units ahead of the bridge's centre and the player 15 units behind it,
            // facing away. In leg 0 Tide's projection of +12 gives a signed value of -12, so Tide
            // must walk back past -10 to end the wait.
            Move(tide.transform, bridge.position + direction * 12f + Vector3.up);
            Move(player.transform, bridge.position - direction * 15f + Vector3.up);
            player.transform.rotation = Quaternion.LookRotation(-direction);
            movement.BeginFollowing(player.transform, true);
            yield return new WaitForSeconds(2f);
            for (int leg = 0; leg < 2; leg++)
            {
                // Leg 0 uses sign -1 to measure progress toward the player's side. Leg 1 moves the
                // player to +15, flips the sign and requires Tide to reach +10 again.
                float sign = leg == 0 ? -1f : 1f;
                if (leg == 1)
                {
                    Move(player.transform, bridge.position + direction * 15f + Vector3.up);
                    player.transform.rotation = Quaternion.LookRotation(direction);
                }
                // The 45-second limit uses scaled game time, so it stretches or freezes with
                // Time.timeScale.
                float until = Time.time + 45f;
                while (Time.time < until
                       && sign * Vector3.Dot(
                           tide.transform.position - bridge.position,
                           direction) < 10f)
                    yield return null;
                Debug.Log("HAVEN_CULVERT_CROSSING leg=" + leg
                          + " follower=" + tide.transform.position
                          + " leader=" + player.transform.position
                          + " state=" + tide.State);
                // The log and capture happen whether the loop ended by arrival or by timeout. The
                // Require below then re-tests the same distance condition.
                yield return Capture("culvert-crossing-" + leg);
                Require(
                    sign * Vector3.Dot(
                               tide.transform.position - bridge.position,
                               direction) >= 10f,
                    "adult Tide walks across the authored culvert leg " + leg
                    + " using actual follower locomotion");
            }
        }

        private IEnumerator VerifyFishingMealParty(
            DragonetteRecoveryController[] roster,
            HavenJourneyPartyController owner)
        {
            var service = FindFirstObjectByType<HavenHouseholdMealService>();
            Require(service, "shipping household meal owner exists");
            // The saved party string, raw and cooked fish counts, and served mask are taken before
            // any request, as baselines for the equality checks.
            global::DradeRaSave.MarkCanonicalActivity(10);
            string saved = global::DradeRaSave.LoadHavenJourneyPartyState();
            int raw = global::DradeRaSave.FishInventory;
            int cooked = global::DradeRaSave.CookedFishInventory;
            int served = global::DradeRaSave.GaleFishingMealServedMask;
            // Enum.Parse throws if a roster display name is not a HavenFriend member, unlike the
            // TryParse used in ManualPlace.
            var invited = roster.Where(r => owner.State.Contains(
                System.Enum.Parse<HavenFriend>(r.Identity.DisplayName))).ToArray();
            Require(
                invited.Length == 3,
                "three actual invited fishing guests reproduce the competing household request");
            // Each of the three requests must be refused. The yield of one frame lets any deferred
            // reaction run before the saved state and following states are compared.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Require(
                    !service.RequestFishingMissionMeal(roster),
                    "background fishing meal waits for the player's invited company");
                yield return null;
                Require(
                    global::DradeRaSave.LoadHavenJourneyPartyState() == saved
                    && invited.All(r => r.State == DragonetteRecoveryState.ResidentFollowing),
                    "background meal preserves all saved invitations and physical following states");
            }
            Require(
                global::DradeRaSave.FishInventory == raw
                && global::DradeRaSave.CookedFishInventory == cooked
                && global::DradeRaSave.GaleFishingMealServedMask == served,
                "deferred household meal consumes no fish and invents no served guests");
            // Release goes through the HUD selection path with an explicit source, unlike the
            // background meal request.
            Require(
                invited[0].TrySelectFromHudWithSource("fishing-meal-party-review"),
                "the player can still explicitly release one invited guest");
            // Skip(1) assumes invited[0] is the guest just released. The other two must stay in
            // the party and keep following after another meal request.
            var remaining = invited.Skip(1).ToArray();
            Require(
                !service.RequestFishingMissionMeal(roster)
                && remaining.All(r => owner.State.Contains(
                    System.Enum.Parse<HavenFriend>(r.Identity.DisplayName))
                    && r.State == DragonetteRecoveryState.ResidentFollowing),
                "one explicit dismissal cannot let the background meal dismiss the remaining friends");
        }

        private IEnumerator RunManualControls()
        {
            Application.targetFrameRate = 60;
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // Real-time waiting still advances when a modal has set timeScale to 0; timeScale is
            // only restored when no modal is open.
            yield return new WaitForSecondsRealtime(2f);
            if (!MissionTimelineController.IsModalOpen) Time.timeScale = 1f;
            manualPlayer = GameObject.FindGameObjectWithTag("Player");
            manualMovement = manualPlayer.GetComponent<WowDragonController>();
            manualCamera = Camera.main;
            // Any one failed condition aborts the run. The save-key prefix check keeps manual play
            // on the contract-test key rather than the normal save.
            if (!manualMovement.enabled || manualPlayer.GetComponent<Rigidbody>().isKinematic
                || !HavenJourneyPartyController.Active.OwnsCurrentSave
                || AudioListener.volume != 0f
                || (MissionTimelineController.IsModalOpen && Time.timeScale != 0f)
                || !global::DradeRaSave.HavenJourneyPartyStateKey.StartsWith(
                    "DradeRa.ContractTest.", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Manual review requires isolated, muted, normally controlled gameplay.");
            // The bound is inclusive, so activities 0 through 26 are marked: 27 calls. Cooking
            // fish is then completed four times.
            for (int evidence = 0; evidence <= 26; evidence++)
                global::DradeRaSave.MarkCanonicalActivity(evidence);
            for (int i = 0; i < 4; i++) global::DradeRaSave.CompleteCookingFish();
            manualReady = true;
            File.WriteAllText(
                Path.Combine(output, "ManualReady.txt"),
                "ISOLATED MANUAL REVIEW. Earlier progress/food and optional scenario placements are controlled. No automated success verdict. Normal movement/camera/context/party controls remain active. Alt+Shift+P pavilion; I island camp approach; T personal tipi; H cabin; F12 save the rendered frame. Close the mission modal before changing scenario. Quit normally when finished.\n");
            // Writing an empty string truncates any earlier trace, so Update's appends start from
            // an empty file.
            File.WriteAllText(Path.Combine(output, "ManualTrace.jsonl"), "");
            // The endless yield keeps the coroutine alive for as long as manual play lasts.
            Debug.Log("HAVEN_MANUAL_REVIEW ready=True automatedVerdict=False isolated=True normalControls=True.");
            while (true) yield return null;
        }

        private void Update()
        {
            // This runs every frame, before the manualReady gate, so it also runs during automated
            // checks.
            CloseContinuousJourneyCompletion();
            if (!manualReady) return;
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (alt && shift)
            {
                // Pre-increment advances the counter before naming; a counter at 0 yields
                // ManualFrame-001.png.
                if (Input.GetKeyDown(KeyCode.F12))
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, $"ManualFrame-{++manualFrame:D3}.png"));
                if (Input.GetKeyDown(KeyCode.P)) ManualPlace("Haven Rain Pavilion", false);
                if (Input.GetKeyDown(KeyCode.I)) ManualPlace("Pinewatch Communal Camp", true);
                if (Input.GetKeyDown(KeyCode.T)) ManualPlace("Moon and Wave Tipi", false);
                if (Input.GetKeyDown(KeyCode.H)) ManualPlace("Whispering Timber Cabin", false);
            }
            // realtimeSinceStartup keeps the one-second trace cadence running while timeScale is 0
            // under a modal.
            if (Time.realtimeSinceStartup < nextManualTrace) return;
            nextManualTrace = Time.realtimeSinceStartup + 1.0f;
            var party = HavenJourneyPartyController.Active;
            var mission = FindFirstObjectByType<MissionTimelineController>();
            var residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            // The array holds the arguments for TryGetCameraShelterRoof: the computed camera
            // target, then a slot for its out parameter. Reflection writes the out value back into
            // cameraRoof[1], which is read only when the call returns true.
            object[] cameraRoof = {
                (Vector3)typeof(WowDragonController)
                    .GetMethod("CalculateCameraTarget", Private)
                    .Invoke(manualMovement, null),
                null
            };
            bool roofFound = (bool)typeof(WowDragonController)
                .GetMethod("TryGetCameraShelterRoof", Private)
                .Invoke(manualMovement, cameraRoof);
            var snapshot = new ManualSnapshot {
                seconds = Time.realtimeSinceStartup,
                timeScale = Time.timeScale,
                site = manualSite,
                player = manualPlayer.transform.position,
                camera = manualCamera.transform.position,
                grounded = manualMovement.IsOnGround,
                normalMovement = manualMovement.enabled && !manualPlayer.GetComponent<Rigidbody>().isKinematic,
                muted = AudioListener.volume == 0f,
                partyMask = party.State?.ParticipantMask ?? 0,
                campActive = party.IsCampActivityActive,
                campSettled = party.IsSettledAtCamp,
                visitStage = HavenCampVisitController.Active.State.Stage.ToString(),
                roof = roofFound ? ((Collider)cameraRoof[1]).name : "none",
                missionMode = mission ? mission.Mode.ToString() : "none",
                missionId = mission && mission.CurrentMission ? mission.CurrentMission.MissionId : string.Empty,
                briefingScroll = mission
                    ? (Vector2)typeof(MissionTimelineController)
                        .GetField("briefingScroll", Private).GetValue(mission)
                    : Vector2.zero,
                residents = residents.Select(r => r.Identity.DisplayName + ":"
                    + r.State + ":" + r.transform.position.ToString("F3")).ToArray()
            };
            // Each snapshot is one JSON object per line, so the file can be read line by line.
            File.AppendAllText(
                Path.Combine(output, "ManualTrace.jsonl"),
                JsonUtility.ToJson(snapshot) + "\n");
        }

        private void ManualPlace(string name, bool campApproach)
        {
            var party = HavenJourneyPartyController.Active;
            // A rejected placement is only logged; neither the player nor manualSite changes.
            if (Time.timeScale <= 0 || MissionTimelineController.IsModalOpen || party.IsCampActivityActive)
            {
                Debug.Log($"HAVEN_MANUAL_REVIEW placementRejected=closeModalOrFinishCamp site={name}");
                return;
            }
            Transform anchor = FindObjectsByType<DradeRa.CameraSystem.ShelterCameraBoundary>(
                    FindObjectsSortMode.None)
                .Single(b => b.name == name).transform;
            // TryParse skips residents whose names are not HavenFriend members instead of
            // throwing.
            var invited = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Where(r => Enum.TryParse<HavenFriend>(r.Identity.DisplayName, out var friend)
                    && party.State.Contains(friend)).ToArray();
            // Placement waits until every invited guest is following the player and out of tree
            // traversal.
            if (invited.Any(r => !r.IsFollowingPlayer || r.IsTreeTraversalActive))
            {
                Debug.Log($"HAVEN_MANUAL_REVIEW placementRejected=waitForInvitedHomeDeparture site={name}");
                return;
            }
            // For the camp approach, the start is 5 units to the anchor's right of its "Ramp foot"
            // child; Find returns null if that child is absent.
            Vector3 point = campApproach
                ? anchor.Find("Ramp foot").position + anchor.right * 5f
                : anchor.position;
            // The ray runs from 3 units above the point to 5 below it, ignores triggers and hits
            // all layers. Kept hits have a normal with y above 0.8, which is a slope under about
            // 37 degrees, lie no higher than 2.5 above the point and are not character colliders.
            // The highest kept surface wins.
            var hits = Physics.RaycastAll(point + Vector3.up * 3f, Vector3.down, 8f, ~0,
                    QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > .8f && h.point.y <= point.y + 2.5f
                    && !CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                .OrderByDescending(h => h.point.y).ToArray();
            if (hits.Length == 0) throw new InvalidOperationException("No actual supported manual start at " + name);
            // The 0.04 lift places the player just above the chosen surface.
            Move(manualPlayer.transform, hits[0].point + Vector3.up * .04f);
            if (campApproach)
            {
                Vector3 foot = anchor.Find("Ramp foot").position;
                Vector3 d = anchor.Find("Camp entry").position - foot;
                // Only the yaw from the ramp foot toward the camp entry is kept. The controller's
                // private yaw field is set to match, so its stored heading agrees with the new
                // rotation.
                manualPlayer.transform.rotation =
                    Quaternion.Euler(0f, Quaternion.LookRotation(d).eulerAngles.y, 0f);
                var yaw = typeof(WowDragonController).GetField("yaw", Private);
                yaw.SetValue(manualMovement, manualPlayer.transform.eulerAngles.y);
                for (int i = 0; i < invited.Length; i++)
                {
                    // Guests sit 2 units forward of the ramp foot and 2 units apart sideways:
                    // index 0 at -2, 1 at 0, 2 at +2. A fourth guest would continue at +4.
                    Vector3 guestSpot = foot + anchor.right * (i - 1) * 2f + anchor.forward * 2f;
                    // A radius of 0.35 is passed for the ground search; any guest without ground
                    // aborts the placement with an exception.
                    if (!invited[i].TryGetActivityGround(guestSpot, out Vector3 ground, 0.35f))
                        throw new InvalidOperationException("No dry manual approach for " + invited[i].Identity.DisplayName);
                    Move(invited[i].transform, ground);
                    // After each Move, the guest's private hook is called to accept the new
                    // position as an authorized relocation.
                    typeof(DragonetteRecoveryController)
                        .GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(invited[i], null);
                }
            }
            // The site name is recorded only after a successful placement and appears in later
            // trace snapshots.
            manualSite = name;
            Debug.Log($"HAVEN_MANUAL_REVIEW controlledPlacement=True site={name} position={manualPlayer.transform.position.ToString("F3")}");
        }
    }
}
