/*
 * Runs the Lagoonveil review steps in the CartoonDargonVerySmall scene. The invitation earns
 * Tide's first receipt through the journal, HUD and save; the nook and travellers runs are handed
 * to step objects; and bank diagnostics start the company swimming offshore, travel legs onto a
 * dry bank and swim back out. TakeVoyageControl has to run before the leg helpers, since it sets
 * voyagePlayer and voyageMovement and turns off the player controller and camera behaviours. Each
 * bank run resets the shared voyage fields before its legs read them.
 */
using System.Collections;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Controlled dry Haven placement of the player and Tide, then the actual journal offer,
        /// HUD prompt and sustained shared moment that earn and save the first receipt.
        /// </summary>
        IEnumerator RunLagoonveilInvitation()
        {
            // Loads the scene fresh, then waits 10 real seconds before acting.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(10f);
            Time.timeScale = 1f;
            var owner = HavenOccasionController.Active;
            var expedition = LagoonveilExpedition.Active;
            var sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
            // The invitation starts only on the owner of the current save, with no receipts yet.
            Require(owner && owner.OwnsCurrentSave && expedition && expedition.State.CompletedCount == 0,
                "Lagoonveil invitation starts on the isolated canonical owner without receipts");
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            var tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            Vector3 point = sites.Point(0);
            // Tide goes to the supported floor found near the first site point, and the player
            // goes to the point itself, 4 cm above it.
            Require(BamboohushNeighbourFloor(tide, point, 1, out Vector3 rest),
                "Tide's invitation has actual supported Haven footing");
            PrepareConversationFriend(owner, HavenFriend.Tide, player, rest);
            tide.enabled = true;
            Move(player, point + Vector3.up * 0.04f);
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            Require(timeline.OfferMission(LagoonveilMissions.Order[0]),
                "production journal offers Tide's Lagoonveil invitation");
            // Accepts through the private PrimaryAction, hides the journal, and restores normal
            // time before the 1 s wait.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(1f);
            Require(MissionTimelineController.IsTracked(LagoonveilMissions.Order[0]),
                "production journal accepts and tracks the Lagoonveil invitation");
            Require(expedition.TryGetHudPrompt(out GameplayHudPrompt prompt) && prompt.HasActionKey,
                "live context HUD offers Tide's actual invitation");
            Require(expedition.TryInteract(), "actual dry player and Tide begin their invitation");
            float deadline = Time.realtimeSinceStartup + 15f;
            while (expedition.State.CompletedCount < 1 && Time.realtimeSinceStartup < deadline) yield return null;
            Require(expedition.State.CompletedCount == 1 && MissionTimelineController.IsComplete(LagoonveilMissions.Order[0]),
                "actual sustained shared invitation saves its receipt and completes the mission");
            // The receipt must read back from the save with exactly one completion.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out var saved)
                    && saved.Lagoonveil.CompletedCount == 1,
                "earned Lagoonveil invitation survives canonical save readback");
            Debug.Log("LAGOONVEIL_INVITATION_PROOF controlledDryHavenPlacement=True actualJournalHudCompanySave=True " +
                      "receiptSeeds=False physicalJourney=False manualInput=False");
        }

        /// <summary>The nook steps (Violet's lesson, then the prepared nook).</summary>
        IEnumerator RunLagoonveilNook(bool shoreOnly) => new LagoonveilNookSteps(0) { review = this, shoreOnly = shoreOnly };

        /// <summary>The travellers' reading and return loop steps.</summary>
        IEnumerator RunLagoonveilTravellersAndReturn() => new LagoonveilTravellersSteps(0) { review = this };

        /// <summary>
        /// Controlled offshore start below a Lagoonveil bank (the first or second clue ledge, or
        /// the hidden landing), then continuous swimming with Tide onto the dry bank, a dry regroup
        /// and the swim back out. With party, Glimmer comes too; nothing may award a receipt.
        /// </summary>
        IEnumerator RunLagoonveilBankDiagnostics(bool party, bool hidden, bool secondClue)
        {
            // A party run skips the reload and continues in the scene already loaded.
            if (!party)
            {
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                yield return new WaitForSecondsRealtime(10f);
            }
            Time.timeScale = 1f;
            var owner = HavenOccasionController.Active;
            var expedition = LagoonveilExpedition.Active;
            var sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
            // The receipt count is recorded here, and it must still match at the end.
            int receipts = expedition.State.CompletedCount;
            string bank = hidden ? "hidden landing" : secondClue ? "second clue bank" : "first clue bank";
            // The hidden landing uses its authored points minus the first; the clue banks use
            // approach 1 or 0.
            Vector3[] approach = hidden
                ? sites.For(LagoonveilExperience.HiddenLagoon).points.Skip(1).ToArray()
                : sites.ClueApproachPoints(secondClue ? 1 : 0);
            // At least two points are needed, since the heading comes from the first two.
            Require(approach.Length >= 2, "Lagoonveil " + bank + " has an authored water approach");
            TakeVoyageControl();
            var body = voyagePlayer.GetComponent<Rigidbody>();
            // The player stays kinematic while it is placed.
            body.isKinematic = true;
            Vector3 start = approach[0];
            Move(voyagePlayer, start);
            // Single requires exactly one streamer at LagoonveilAnchor, compared with Vector3 ==.
            var streamer = FindObjectsByType<DradeRa.Environments.IslandSceneStreamer>(FindObjectsSortMode.None)
                .Single(s => s.transform.position == LagoonveilAnchor);
            float streamDeadline = Time.realtimeSinceStartup + 45f;
            // Up to 45 real seconds for detail to load and the proxy to hide.
            while ((!streamer.DetailLoaded || streamer.ProxyVisible) && Time.realtimeSinceStartup < streamDeadline)
                yield return null;
            Require(streamer.DetailLoaded && !streamer.ProxyVisible, "Lagoonveil " + bank + " approach loads ready detail");
            Vector3 heading = Vector3.ProjectOnPlane(approach[1] - start, Vector3.up).normalized;
            // Tide always swims along (the leg's pace needs a follower); the party adds Glimmer.
            voyageFriends = (party ? new[] { HavenFriend.Tide, HavenFriend.Glimmer } : new[] { HavenFriend.Tide })
                .Select(f => owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>()).ToArray();
            for (int i = 0; i < voyageFriends.Length; i++)
            {
                // Any tree traversal in progress is cancelled before the friend is positioned.
                typeof(DragonetteRecoveryController).GetMethod("CancelTreeTraversal", Private).Invoke(voyageFriends[i], null);
                // Tide starts 2 behind the player, Glimmer 1.5 to Tide's right.
                PrepareConversationFriend(owner, i == 0 ? HavenFriend.Tide : HavenFriend.Glimmer, voyagePlayer,
                    start - heading * 2f + Vector3.Cross(Vector3.up, heading) * (1.5f * i));
                // The player is put back on start after each friend is prepared.
                Move(voyagePlayer, start);
            }
            Require(LocalWaterSurface.TryGetSurfaceAt(start, out float surface),
                "controlled " + bank + " start has actual ocean contact");
            // The private swim sample height is read through reflection.
            float sample = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(voyageMovement, null);
            // Shifts the player so the sample point sits 1 cm above the water. For example,
            // surface 2.00 and sample 1.80 move it up 0.21.
            Move(voyagePlayer, voyagePlayer.position + Vector3.up * (surface + .01f - sample));
            voyagePlayer.rotation = Quaternion.LookRotation(heading);
            // Physics takes over only after all placement is done.
            body.isKinematic = false;
            foreach (var friend in voyageFriends)
            {
                Require(friend.TrySelectFromHud(), friend.Identity.DisplayName + " joins the bank setup through the ordinary invitation");
                // Each friend joins through the HUD; its current position is then accepted as an
                // authorised relocation before it is enabled.
                typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(friend, null);
                friend.enabled = true;
            }
            voyageFollowers = voyageFriends.Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            // The player is index 0, followed by the friends; one swimming flag is kept per actor.
            voyagePrevious = voyageFriends.Select(f => f.transform.position).Prepend(voyagePlayer.position).ToArray();
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[voyageFriends.Length + 1];
            voyageSteps = 0;
            // This readiness wait uses scaled Time.time, not real time.
            float ready = Time.time + 10f;
            while ((!voyageMovement.IsSwimmingAtSurface || voyageFollowers.Any(f => !f.IsSharingSwimming)) && Time.time < ready)
            {
                // Vertical input 1 is sent only while swimming below the surface, lifting the
                // player up to it.
                TickBamboohushVoyage(voyagePlayer.position, 0f,
                    voyageMovement.IsSwimming && !voyageMovement.IsSwimmingAtSurface ? 1f : 0f);
                yield return MountainPhysicsFrame();
            }
            Require(voyageMovement.IsSwimmingAtSurface && voyageFollowers.All(f => f.IsSharingSwimming),
                "every bank actor swims at the controlled offshore start");
            // The first approach point is skipped because the company already starts there.
            yield return TravelBamboohushLeg(approach.Skip(1).ToArray(), "Lagoonveil " + bank + " landing", 0.4f);
            Vector3 end = approach[approach.Length - 1];
            // Outward is the flattened direction of the last approach segment; the clearance
            // target is 2 m beyond the end.
            Vector3 outward = Vector3.ProjectOnPlane(end - approach[approach.Length - 2], Vector3.up).normalized;
            yield return TravelBamboohushLeg(new[] { end + outward * 2f }, "Lagoonveil " + bank + " dry clearance", 0.25f);
            yield return RegroupBamboohushVoyage();
            Require(!voyageMovement.IsSwimming && voyageMovement.IsOnGround && voyageFollowers.All(f => !f.IsSharingSwimming),
                "continuous swimming ends in a dry regroup on the Lagoonveil " + bank);
            // The capture name replaces spaces with hyphens, for example
            // "Lagoonveil-first-clue-bank-dry".
            yield return Capture("Lagoonveil-" + bank.Replace(' ', '-') + "-dry");
            // The reversed approach takes the company back out over the same points.
            yield return TravelBamboohushLeg(approach.Reverse().ToArray(), "Lagoonveil " + bank + " exit", 0.6f);
            // Every actor must have swum, every friend must still follow, and no recovery revision
            // may have changed.
            Require(voyageSawSwimming.All(s => s) && voyageFriends.All(f => f.IsFollowingPlayer)
                    && voyageFollowers.Select((f, i) => f.TeleportRecoveryRevision == voyageRecoveryRevisions[i]).All(v => v),
                "bank exit keeps the unrelocated company swimming");
            Require(expedition.State.CompletedCount == receipts, "bank diagnostic awards no mission experience");
            Debug.Log("LAGOONVEIL_BANK_DIAGNOSTIC_PASS party=" + party + " hidden=" + hidden + " secondClue=" + secondClue +
                      " controlledOffshoreSetup=True continuousSwimDryRegroupExit=True physicsSamples=" + voyageSteps);
        }

        /// <summary>
        /// Hides the journal at normal time and hands the player and camera to the scripted legs:
        /// the player controller and every camera behaviour except the URP camera data are off.
        /// </summary>
        void TakeVoyageControl()
        {
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<WowDragonController>();
            // The controller is disabled and its camera reference cleared, so only scripted ticks
            // move the player.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            // Every camera behaviour except the URP additional camera data is turned off.
            foreach (var behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;
        }

        /// <summary>Ground and aerial views of the loaded bank around the first clue.</summary>
        IEnumerator CapturePartyBankViews(Vector3 clue)
        {
            Camera camera = Camera.main;
            foreach (var behaviour in camera.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;
            // Seaward is the level direction from the local point (65, -10) to the clue.
            Vector3 seaward = Vector3.ProjectOnPlane(clue - LagoonLocal(65f, -10f), Vector3.up).normalized;
            // The ground view is 8 m back from the clue on the non-seaward side, at a height of
            // 1.8 m.
            camera.transform.position = clue - seaward * 8f + Vector3.up * 1.8f;
            camera.transform.LookAt(clue + Vector3.up * 0.5f);
            // One frame passes so each new camera pose renders before its capture.
            yield return null;
            yield return Capture("Lagoonveil-party-bank-ground");
            // The aerial view is 20 m back and 25 m up.
            camera.transform.position = clue - seaward * 20f + Vector3.up * 25f;
            camera.transform.LookAt(clue);
            yield return null;
            yield return Capture("Lagoonveil-party-bank-aerial");
        }

        /// <summary>
        /// Takes the player over a ledge with continuous movement onto what the ledge serves (a
        /// clue stone or the ledge's own support), turns toward it and requires dry footing and a
        /// regrouped company there.
        /// </summary>
        IEnumerator PlacePlayerSupported(Vector3 ledge, Vector3 support, string label)
        {
            // One leg goes over the ledge and then onto the support, stopping within 0.4.
            yield return TravelBamboohushLeg(new[] { ledge, support }, label, 0.4f);
            Vector3 facing = Vector3.ProjectOnPlane(support - voyagePlayer.position, Vector3.up);
            // Yaw is set only when the flat gap is over about 3 cm, since LookRotation of a
            // near-zero vector gives no useful heading.
            if (facing.sqrMagnitude > .001f)
                typeof(WowDragonController).GetField("yaw", Private)
                    .SetValue(voyageMovement, Quaternion.LookRotation(facing).eulerAngles.y);
            float deadline = Time.realtimeSinceStartup + 5f;
            // Zero inputs are sent for up to 5 real seconds until the player is grounded and not
            // swimming.
            while ((!voyageMovement.IsOnGround || voyageMovement.IsSwimming) && Time.realtimeSinceStartup < deadline)
            {
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(voyageMovement.IsOnGround && !voyageMovement.IsSwimming, label + " supports the player on dry ground");
            yield return RegroupBamboohushVoyage();
        }
    }
}
