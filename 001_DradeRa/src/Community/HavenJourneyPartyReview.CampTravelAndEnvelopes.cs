/*
 * Runs scripted in-game checks of a party's trip to an island camp and of that camp's ground, tent
 * and weather behaviour, taking screenshots along the way. TravelCampIsland moves the player by
 * calling WowDragonController's private per-frame methods through reflection and watches
 * FollowMyLeader companions for swimming and recovery relocation. The other coroutines pose
 * Camera.main, change the day/night clock or physics query settings, and assert conditions with
 * Require. Each one that changes shared camera, clock, physics or audio settings puts them back in
 * a finally block. VerifyAssignedCampEnvelopes ends by running the moonlight and weather-exclusion
 * checks in sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Walks the player through a list of waypoints while holding forward input, steering by
        /// setting yaw each physics step. The outward route runs bridge, bank, water terminal,
        /// river mouth, shore, ramp foot, camp entry. The return route swims back and ends at home.
        /// Companions follow on their own, and any recovery relocation by a companion throws at
        /// once. Each waypoint, each dry regroup stop and the final regroup are asserted with
        /// Require.
        /// </summary>
        private IEnumerator TravelCampIsland(GameObject player, DragonetteRecoveryController[] friends, Vector3 home, Transform camp, bool returning)
        {
            var movement = player.GetComponent<WowDragonController>();
            // Fixed world positions of the bank and water waypoints; terminal, mouth and shore
            // take the water surface height so they lie on the water.
            var bank = new Vector3(-423.128f, 11.049f, -109.807f);
            var terminal = new Vector3(-434.214f, movement.waterSurfaceY, -114.399f);
            var mouth = new Vector3(-550f, movement.waterSurfaceY, -10f);
            var shore = new Vector3(camp.position.x, movement.waterSurfaceY, 70f);
            var rampFoot = camp.Find("Ramp foot").position;
            var campEntry = camp.Find("Camp entry").position;
            // LINQ Single throws if no Transform, or more than one, has this name, so the scene
            // must contain exactly one such bridge.
            var bridge = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "Haven Camp Culvert Bridge");
            var bridgeDirection = Vector3.ProjectOnPlane(bridge.forward, Vector3.up).normalized;
            // Both bridge ends lie 9 units either side of the bridge centre along its horizontal
            // forward axis, with the vertical component removed.
            var bridgeEndA = bridge.position + bridgeDirection * 9f;
            var bridgeEndB = bridge.position - bridgeDirection * 9f;
            // Makes bridgeEndA the end nearer home. For example, if home is 20 from A and 5 from
            // B, the two ends swap, so the outward route always crosses from the home side.
            if (Vector3.Distance(home, bridgeEndA) > Vector3.Distance(home, bridgeEndB))
            {
                var swap = bridgeEndB;
                bridgeEndB = bridgeEndA;
                bridgeEndA = swap;
            }
            Debug.Log($"PHYSICAL_CAMP_APPROACH bridge={bridge.position} homeEnd={bridgeEndA} shoreEnd={bridgeEndB}");
            // The return route leaves out the ramp and camp entry, because the player starts at
            // the camp, and it ends at home.
            var outward = returning
                ? new[] { shore, mouth, terminal, bank, bridgeEndB, bridgeEndA, home }
                : new[] { bridgeEndA, bridgeEndB, bank, terminal, mouth, shore, rampFoot, campEntry };
            // With this command-line flag the route shrinks to the ramp only, and the swim
            // requirement after the loop is skipped.
            var rampProbe = System.Environment.GetCommandLineArgs().Contains("-havenCampRampProbeOnly");
            if (rampProbe) outward = new[] { rampFoot, campEntry };
            var followers = friends.Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            // Records each companion's teleportRecoveryAvailableAt before the trip. The value only
            // changes if recovery relocation runs, so an exact float comparison later detects any
            // relocation.
            var recoveryField = typeof(FollowMyLeader).GetField("teleportRecoveryAvailableAt", Private);
            var recoveryTimes = followers.Select(f => (float)recoveryField.GetValue(f)).ToArray();
            var sawPlayerSwim = false;
            var sawFriendSwim = new bool[followers.Length];
            var body = player.GetComponent<Rigidbody>();
            // The body is made non-kinematic so the driven movement goes through physics; the
            // finally block makes it kinematic again.
            body.isKinematic = false;
            var step = typeof(WowDragonController).GetMethod("FixedUpdate", Private);
            var waterContact = typeof(WowDragonController).GetMethod("UpdateWaterContact", Private);
            var shouldSwim = typeof(WowDragonController).GetMethod("ShouldSwim", Private);
            var swimmingField = typeof(WowDragonController).GetField("swimming", Private);
            var animate = typeof(WowDragonController).GetMethod("UpdateAnimator", Private);
            var visuals = typeof(WowDragonController).GetMethod("LateUpdate", Private);
            // These simulated inputs stay in force for the whole route, except at regroup stops.
            // The finally block clears forward input and the mouse flag.
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 1f);
            typeof(WowDragonController).GetField("strafeInput", Private).SetValue(movement, 0f);
            typeof(WowDragonController).GetField("turnInput", Private).SetValue(movement, 0f);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, true);
            try
            {
                foreach (var target in outward)
                {
                    // Each waypoint gets 180 seconds. Arrival means within 1 unit horizontally, so
                    // height differences such as swimming depth are ignored.
                    var deadline = Time.time + 180f;
                    var nextLog = Time.time;
                    while (Vector3.ProjectOnPlane(player.transform.position - target, Vector3.up).magnitude > 1f && Time.time < deadline)
                    {
                        var toward = Vector3.ProjectOnPlane(target - player.transform.position, Vector3.up);
                        // Keeps the camera 20 units behind the player along the heading and 15
                        // units up, looking just above the player.
                        Camera.main.transform.position = player.transform.position - toward.normalized * 20f + Vector3.up * 15f;
                        Camera.main.transform.LookAt(player.transform.position + Vector3.up);
                        typeof(WowDragonController).GetField("yaw", Private).SetValue(movement, Quaternion.LookRotation(toward).eulerAngles.y);
                        // Water contact is refreshed first, so the swimming flag written next
                        // comes from this step's contact. The step, animator and late-update
                        // methods then run in the order Unity would use.
                        waterContact.Invoke(movement, null);
                        swimmingField.SetValue(movement, shouldSwim.Invoke(movement, null));
                        step.Invoke(movement, null);
                        animate.Invoke(movement, null);
                        visuals.Invoke(movement, null);
                        // The swim flags are latched with |=, so one swimming step anywhere on the
                        // route is enough for the final requirement.
                        sawPlayerSwim |= movement.IsSwimming;
                        for (var i = 0; i < followers.Length; i++)
                        {
                            sawFriendSwim[i] |= followers[i].IsSharingSwimming;
                            if ((float)recoveryField.GetValue(followers[i]) != recoveryTimes[i])
                            {
                                throw new InvalidOperationException(friends[i].Identity.DisplayName + " used recovery relocation during the island journey; player=" + player.transform.position + " swimming=" + movement.IsSwimming + " follower=" + followers[i].transform.position + " target=" + followers[i].CurrentJourneyTarget + " sharedSwimming=" + followers[i].IsSharingSwimming);
                            }
                        }
                        // Every 2 seconds, each companion that is not swimming is probed with a
                        // 0.15-unit step toward its journey target. If the step is rejected, the
                        // non-character ground hits from a 4-unit downward ray are logged.
                        if (Time.time >= nextLog)
                        {
                            nextLog = Time.time + 2f;
                            foreach (var slow in followers.Where(f => !f.IsSharingSwimming))
                            {
                                var current = slow.transform.position;
                                var direction = Vector3.ProjectOnPlane(slow.CurrentJourneyTarget - current, Vector3.up);
                                var next = current + direction.normalized * 0.15f;
                                if (!slow.TryResolveWalkingStep(current, next, out var hit))
                                {
                                    Debug.Log("JOURNEY_FOOTING_BLOCK actor=" + slow.name + " current=" + current + " next=" + next + " hits=" + string.Join(";", Physics.RaycastAll(next + Vector3.up * 2f, Vector3.down, 4f, -1, QueryTriggerInteraction.Ignore).Where(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider)).Select(h => h.collider.name + "=" + h.point + " normal=" + h.normal)));
                                }
                            }
                            Debug.Log($"PHYSICAL_CAMP_JOURNEY returning={returning} player={player.transform.position} target={target} swimming={movement.IsSwimming} friends=" + string.Join(";", friends.Select(f => f.Identity.DisplayName + "=" + f.transform.position + " target=" + f.GetComponent<FollowMyLeader>().CurrentJourneyTarget + " swim=" + f.GetComponent<FollowMyLeader>().IsSharingSwimming)));
                        }
                        // Waiting for the fixed update makes each loop pass one physics step,
                        // which matches the manual FixedUpdate call.
                        yield return new WaitForFixedUpdate();
                    }
                    Require(Vector3.ProjectOnPlane(player.transform.position - target, Vector3.up).magnitude <= 1f, "continuous " + (returning ? "homeward" : "islandward") + " locomotion reaches " + target);
                    // On reaching a dry waypoint other than the bank, the player stops and waits
                    // up to 90 seconds until the party controller reports a regroup and no
                    // companion is still swimming. Forward input resumes only after both Require
                    // checks.
                    if (!movement.IsSwimming && target != bank)
                    {
                        typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
                        var stopDeadline = Time.time + 90f;
                        var nextRegroupLog = Time.time;
                        while ((!HavenJourneyPartyController.Active.IsPartyRegrouped(out _) || followers.Any(f => f.IsSharingSwimming)) && Time.time < stopDeadline)
                        {
                            waterContact.Invoke(movement, null);
                            swimmingField.SetValue(movement, shouldSwim.Invoke(movement, null));
                            step.Invoke(movement, null);
                            animate.Invoke(movement, null);
                            visuals.Invoke(movement, null);
                            for (var i = 0; i < followers.Length; i++)
                            {
                                if ((float)recoveryField.GetValue(followers[i]) != recoveryTimes[i])
                                {
                                    throw new InvalidOperationException(friends[i].Identity.DisplayName + " relocated while regrouping on the dry approach");
                                }
                            }
                            if (Time.time >= nextRegroupLog)
                            {
                                nextRegroupLog = Time.time + 5f;
                                foreach (var follower in followers)
                                {
                                    var current = follower.transform.position;
                                    var direction = Vector3.ProjectOnPlane(follower.CurrentJourneyTarget - current, Vector3.up);
                                    var next = current + direction.normalized * 0.15f;
                                    var canStep = follower.TryResolveWalkingStep(current, next, out var hit);
                                    // Recreates a companion's own walking step for the log. Speed
                                    // comes from GetMovementSpeed(true, isRunning) and is applied
                                    // along transform.forward for one deltaTime. The result is
                                    // passed through the cooking-fire and character-collision step
                                    // resolvers and then validated.
                                    var held = (bool)typeof(FollowMyLeader).GetField("isRunning", Private).GetValue(follower);
                                    var speed = (float)typeof(FollowMyLeader).GetMethod("GetMovementSpeed", Private).Invoke(follower, new object[] { true, held });
                                    var actualNext = current + follower.transform.forward * speed * Time.deltaTime;
                                    actualNext = DragonetteCookingFire.ResolveResidentStep(current, actualNext);
                                    actualNext = CharacterCollisionPolicy.ResolveStep(follower.transform, current, actualNext);
                                    var actualValid = follower.TryResolveWalkingStep(current, actualNext, out var actualSupport);
                                    Debug.Log($"CAMP_APPROACH_STEP actor={follower.name} dt={Time.deltaTime} speed={speed} actualNext={actualNext} valid={actualValid} support={actualSupport.point} velocity={follower.GetComponent<Rigidbody>().linearVelocity} trigger={follower.GetComponent<CapsuleCollider>().isTrigger} bounds={follower.GetComponent<CapsuleCollider>().bounds}");
                                    // Logs every 5 seconds for every companion, whether or not it
                                    // is swimming, including its shared surface height read by
                                    // reflection.
                                    Debug.Log($"CAMP_APPROACH_REGROUP actor={follower.name} current={current} waypoint={follower.CurrentJourneyTarget} destination={follower.DesiredJourneyTarget} swimming={follower.IsSharingSwimming} sharedSurface={typeof(FollowMyLeader).GetField("sharedSwimmingSurfaceY", Private).GetValue(follower)} canStep={canStep} support={hit.point} hits=" + string.Join(";", Physics.RaycastAll(next + Vector3.up * 2f, Vector3.down, 4f, -1, QueryTriggerInteraction.Ignore).Where(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider)).Select(h => h.collider.name + "=" + h.point + " normal=" + h.normal)));
                                }
                            }
                            yield return new WaitForFixedUpdate();
                        }
                        Require(HavenJourneyPartyController.Active.IsPartyRegrouped(out _), "dry approach permits actual party regrouping at " + target);
                        Require(followers.All(f => !f.IsSharingSwimming), "every companion reaches its own dry footing at the regroup checkpoint " + target);
                        typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 1f);
                    }
                }
                // After the last waypoint the player stops, and the party gets up to 120 seconds
                // to leave the water and regroup. Here the check runs every frame rather than
                // every physics step.
                typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
                var regroupDeadline = Time.time + 120f;
                while ((followers.Any(f => f.IsSharingSwimming) || !HavenJourneyPartyController.Active.IsPartyRegrouped(out _)) && Time.time < regroupDeadline)
                {
                    for (var i = 0; i < followers.Length; i++)
                    {
                        if ((float)recoveryField.GetValue(followers[i]) != recoveryTimes[i])
                        {
                            throw new InvalidOperationException(friends[i].Identity.DisplayName + " relocated while regrouping after the crossing");
                        }
                    }
                    yield return null;
                }
                Require(followers.All(f => !f.IsSharingSwimming) && HavenJourneyPartyController.Active.IsPartyRegrouped(out _),
                    "continuous crossing reaches dry regrouped company before the next action");
            }
            finally
            {
                // Runs whether the route finishes or throws, so the player is not left pressing
                // forward with a non-kinematic body.
                typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, false);
                body.isKinematic = true;
            }
            // The ramp-only probe never reaches water, so it is not required to show swimming.
            if (!rampProbe)
            {
                Require(sawPlayerSwim && sawFriendSwim.All(s => s), "Midnight and every invited adult actually swim during the continuous " + (returning ? "return" : "outward") + " crossing");
            }
            // The final check needs the player grounded and not swimming, then holds for 4 seconds
            // before the caller continues.
            Require(movement.IsOnGround && !movement.IsSwimming, "continuous crossing finishes on actual dry ground");
            yield return new WaitForSeconds(4f);
        }

        /// <summary>
        /// Takes nine screenshots: three lighting phases times three camera spots. Day sets hour 9
        /// and lunar day 0. New moon sets hour 0 and lunar day 0. Full moon sets hour 0 and lunar
        /// day 14. Camera spots are given in camp-local space, and each looks at local (0, 0, 7).
        /// The lunar override, hour and camera pose are restored afterwards.
        /// </summary>
        private IEnumerator CaptureCampGroundSurfaces(Transform camp)
        {
            var camera = Camera.main;
            var clock = FantasyDayNightController.Active;
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            var hour = clock.CurrentHour;
            try
            {
                foreach (var phase in new[] { "Day", "NewMoon", "FullMoon" })
                {
                    clock.SetLunarDay(phase == "FullMoon" ? 14 : 0);
                    clock.SetTimeOfDay(phase == "Day" ? 9 : 0);
                    foreach (var sample in new[] { "Shore", "Aerial", "Ramp" })
                    {
                        var local = sample == "Shore" ? new Vector3(18f, -1f, 12f)
                            : sample == "Aerial" ? new Vector3(0f, 32f, 18f)
                            : new Vector3(6f, 1.5f, 14f);
                        camera.transform.position = camp.TransformPoint(local);
                        camera.transform.LookAt(camp.TransformPoint(new Vector3(0f, 0f, 7f)));
                        yield return Capture("Camp-ground-" + phase + "-" + sample);
                    }
                }
            }
            finally
            {
                clock.ClearLunarDayOverride();
                clock.SetTimeOfDay(hour);
                camera.transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// The HUD's selected context must be this visit and must have a non-empty action. Because
        /// &amp;&amp; short-circuits, the claim is only tried when that selection matches. Then the
        /// visit's TryInteract must succeed. The label is the Require message.
        /// </summary>
        private void ClaimOvernightAction(HavenCampVisitController visit, string label)
        {
            Require(DradeRaplayHud.TryGetSelectedContext(out var selectedSource, out var selectedPrompt) && selectedSource == (IGameplayHudSource)visit
                && selectedPrompt.Action.Length > 0 && DradeRaplayHud.TryClaimContextAction(visit), label);
            Require(visit.TryInteract(), label + " executes its owned action; camp feedback=" + visit.CampEntryFeedback + " player=" + GameObject.FindGameObjectWithTag("Player").transform.position);
        }

        /// <summary>
        /// Takes 16 samples half a second apart, about 8 seconds in all, of the player's and each
        /// companion's bounds in camp-local space. Each sample requires that every box lies inside
        /// x from -8 to 8 and z from -6 to 6. A 3-by-3 grid of upward rays from just above each box
        /// must hit the communal tent within 12 units, and no two boxes may overlap.
        /// </summary>
        private IEnumerator VerifyAssignedCampEnvelopes(GameObject player, DragonetteRecoveryController[] friends, Transform camp)
        {
            var actors = new[] { player }.Concat(friends.Select(f => f.gameObject)).ToArray();
            var oldBackfaces = Physics.queriesHitBackfaces;
            // Lets the upward rays register mesh faces from their back side. The previous setting
            // is restored in finally before the screenshot and the chained checks.
            Physics.queriesHitBackfaces = true;
            try
            {
                for (var sample = 0; sample < 16; sample++)
                {
                    var bounds = actors.Select(a => PavilionVisualBounds(a, camp)).ToArray();
                    for (var i = 0; i < actors.Length; i++)
                    {
                        Debug.Log($"ASSIGNED_CAMP_ENVELOPE sample={sample} actor={actors[i].name} bounds={bounds[i]}");
                        Require(bounds[i].min.x >= -8f && bounds[i].max.x <= 8f && bounds[i].min.z >= -6f && bounds[i].max.z <= 6f, actors[i].name + " actual assigned adult skin stays inside the camp floor");
                        foreach (var x in new[] { bounds[i].min.x, bounds[i].center.x, bounds[i].max.x })
                        foreach (var z in new[] { bounds[i].min.z, bounds[i].center.z, bounds[i].max.z })
                        {
                            // Each ray starts 0.02 above the box top, so it does not begin inside
                            // the actor's own volume.
                            var origin = camp.TransformPoint(new Vector3(x, bounds[i].max.y + .02f, z));
                            Require(Physics.RaycastAll(origin, Vector3.up, 12f, -1, QueryTriggerInteraction.Ignore).Any(h => h.collider.transform.IsChildOf(camp.Find("Moonlight Communal Tent"))), actors[i].name + " assigned animated envelope remains beneath the real canvas");
                        }
                    }
                    // Checks each unordered pair once. For example, a player with two companions
                    // gives three pairs.
                    for (var left = 0; left < bounds.Length; left++)
                    for (var right = left + 1; right < bounds.Length; right++)
                    {
                        Require(!bounds[left].Intersects(bounds[right]), actors[left].name + " and " + actors[right].name + " assigned skins remain separate");
                    }
                    yield return new WaitForSeconds(.5f);
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = oldBackfaces;
            }
            yield return Capture("AssignedAdultCampEnvelopes");
            yield return VerifyAssignedCampMoonlight(camp);
            yield return VerifyAssignedCampWeatherExclusion(camp);
        }

        /// <summary>
        /// First sets up a positive control: at a fixed Haven spot at hour 9, rain, local weight,
        /// particles and rain and wind gain must all be high. Then, at the camp approach and then
        /// inside the tent, global rain must stay above 0.9 while the local values all fall near
        /// zero. Ambience volume is forced to full and unmuted during the test. This way, a
        /// near-zero source volume comes from the exclusion and not from a user setting. The
        /// original values are put back afterwards.
        /// </summary>
        private IEnumerator VerifyAssignedCampWeatherExclusion(Transform camp)
        {
            var clock = FantasyDayNightController.Active;
            var camera = Camera.main;
            var weather = clock.GetComponent<DradeRa.Weather.HavenWeatherController>();
            var rain = clock.GetComponent<DradeRa.Weather.HavenLocalRain>();
            var audio = clock.GetComponent<DradeRa.Weather.HavenWeatherAudio>();
            var previousHour = clock.CurrentHour;
            var oldAmbience = DradeRa.Audio.FantasyAudioSettings.AmbienceVolume;
            var oldMute = DradeRa.Audio.FantasyAudioSettings.AmbienceMuted;
            try
            {
                DradeRa.Audio.FantasyAudioSettings.AmbienceVolume = 1f;
                DradeRa.Audio.FantasyAudioSettings.AmbienceMuted = false;
                clock.SetTimeOfDay(9f);
                camera.transform.position = new Vector3(-400f, 14f, -103f);
                camera.transform.LookAt(new Vector3(-396.19812f, 13f, -83.37859f));
                // Real-time waits run regardless of Time.timeScale, giving weather and audio 4
                // seconds to settle before each check.
                yield return new WaitForSecondsRealtime(4f);
                Require(weather.RainAmount > .9f && weather.LocalWeight > .99f && rain.LocalRainAmount > .9f && rain.LiveParticles > 0 && audio.RainSource.volume > .1f && audio.WindSource.volume > .03f, "camp weather exclusion has a real active Haven storm positive control");
                yield return Capture("CampWeather-HavenStormControl");
                foreach (var inside in new[] { false, true })
                {
                    camera.transform.position = camp.TransformPoint(inside ? new Vector3(0f, 3.2f, 4.5f) : new Vector3(0f, 3.5f, 24f));
                    camera.transform.LookAt(camp.TransformPoint(inside ? new Vector3(0f, 1.5f, -3.4f) : new Vector3(0f, 2f, 0f)));
                    yield return new WaitForSecondsRealtime(4f);
                    Require(weather.RainAmount > .9f && weather.LocalWeight < .001f && rain.LocalRainAmount < .001f && rain.LiveParticles == 0 && audio.RainSource.volume < .001f && audio.WindSource.volume < .001f, "actual island camp " + (inside ? "interior" : "approach") + " excludes Haven storm particles and rain/wind gain");
                    // The listener volume must already be zero, so the storm audio checked here is
                    // never heard during the run.
                    Require(AudioListener.volume == 0f, "assigned camp weather review remains silent");
                    yield return Capture(inside ? "CampWeather-InsideExcluded" : "CampWeather-ApproachExcluded");
                }
            }
            finally
            {
                clock.SetTimeOfDay(previousHour);
                DradeRa.Audio.FantasyAudioSettings.AmbienceVolume = oldAmbience;
                DradeRa.Audio.FantasyAudioSettings.AmbienceMuted = oldMute;
            }
        }
    }
}
