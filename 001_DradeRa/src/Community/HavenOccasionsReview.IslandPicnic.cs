/*
 * Runs the island picnic occasion through play mode from start to finish and checks each outcome
 * with Require, capturing screenshots at chosen points. RunIslandPicnic first runs the restoration
 * sequence and accepts the journal mission. It then takes one four-guest company through refused
 * starts, a paid meal interrupted by a calendar pause and a departure, a scene reload, the story,
 * plant and sky activities, and a second paid visit. Finally it hands off to
 * RunIslandPicnicSwimming for a visit with only HavenFriend.Tide. Progress persists in
 * HavenOccasionController.State and DradeRaSave, so later checks assume the earlier steps left
 * that state in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// The steps must run in this order because picnic state, the cooked fish inventory and the
        /// completed visit count carry over from one check to the next. For example, the reload
        /// check compares the state against JSON captured after the meal was paid.
        /// </summary>
        IEnumerator RunIslandPicnic()
        {
            yield return RunIslandRestoration();
            yield return PreparePicnicCompany();
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            var clock = FantasyDayNightController.Active;
            // Controller and HUD are found by scene search rather than a static Active property,
            // so both must exist in the loaded scene.
            var ui = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRaplayHud>();
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            HavenIslandRestorationSites sites = Resources.Load<HavenIslandRestorationSites>("HavenIslandRestorationSites");
            // The mission must already be unlocked after restoration and not yet satisfied by the
            // occasion state.
            Require(HavenIslandMissions.Unlocked("haven-invitation-across-water") && !HavenIslandMissions.Satisfied("haven-invitation-across-water", owner.State),
                    "restoration unlocks the picnic without inventing an experience or unrelated story completion");
            Require(ui.OfferMission("haven-invitation-across-water"), "journal offers the independently unlocked island picnic");
            // Private journal methods are reached by reflection: PrimaryAction accepts the offered
            // mission, then Hide closes the journal.
            ui.GetType().GetMethod("PrimaryAction", Private).Invoke(ui, null);
            ui.GetType().GetMethod("Hide", Private).Invoke(ui, null);
            // Time scale is set back to 1 so the scaled WaitForSeconds calls below can advance; at
            // 0 they would never finish.
            Time.timeScale = 1f;
            Require(!MissionTimelineController.IsComplete("haven-invitation-across-water") && !owner.State.IslandPicnic.Active,
                    "acceptance alone grants no picnic or experience");
            // Placing the player one unit above the standing point makes them airborne, and a
            // start is expected to be refused there.
            Move(player, sites.StandingPoint(0) + Vector3.up);
            Require(!owner.TryBeginIslandPicnic(), "airborne player cannot begin the picnic");
            Move(player, sites.StandingPoint(0));
            // Opening the choice page through the private HUD method must also set Time.timeScale
            // to 0, and a start is refused while it stays open.
            Require((bool)hud.GetType().GetMethod("TryOpenIslandPicnicChoices", Private).Invoke(hud, null) && Time.timeScale == 0f,
                    "real picnic choice page pauses the world");
            Require(!owner.TryBeginIslandPicnic(), "paused page cannot grant a picnic start");
            yield return Capture("Island-picnic-invitation");
            hud.SetCalendarOpen(false);
            // The expected company value 29 is the bit mask 1|4|8|16, the same mask later checked
            // for ParticipantMask.
            Require(owner.TryBeginIslandPicnic() && owner.State.IslandPicnic.Company == 29,
                    "actual four-person company begins one saved picnic");
            Require(!owner.TryFinishIslandPicnic() && !owner.TryShareIslandPicnicActivity(HavenPicnicActivity.Swimming),
                    "unfinished picnic cannot finish and absent Tide offers no swim");
            while (DradeRaSave.CookedFishInventory > 0) DradeRaSave.TryConsumeCookedFish();
            // The inventory was drained to zero just before this, so the meal must be refused.
            Require(!owner.TryShareIslandPicnicMeal(), "missing prepared food cannot reserve or pay a picnic meal");
            // Five cooked fish are added: three Guppy and two Clownfish. Later checks expect 5 to
            // remain after the interruptions and 1 after the finished meal, so the four-guest meal
            // costs four fish.
            foreach (FantasyFishSpecies species in new[] { FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish, FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish, FantasyFishSpecies.Guppy })
                DradeRaSave.CompleteCookingFishSpecies(species);
            Require(owner.TryShareIslandPicnicMeal(), "real cooked inventory starts the physical picnic meal");
            GameObject servings = GameObject.Find("Our Birchrest picnic · shared meal");
            // The shared meal object must have exactly four child servings, and exactly two of
            // their names must begin with "Guppy for".
            Require(servings && servings.transform.childCount == 4 &&
                    servings.transform.Cast<Transform>().Count(t => t.name.StartsWith("Guppy for")) == 2,
                    "four original species-matched servings are visible for the actual company");
            // The private HUD list of travelling dragonettes must still report three entries while
            // the guests are taken by the picnic.
            Require(((DragonetteRecoveryController[])hud.GetType().GetMethod("GetTravellingDragonettes", Private)
                    .Invoke(hud, null)).Length == 3,
                    "companion HUD retains all three guests while native picnic leases are reserved");
            // One frame passes before participation is checked for every companion in the party.
            yield return null;
            Require(party.State.Companions.All(f => owner.IsIslandPicnicParticipant(owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>())),
                    "every invited guest participates under the actual occasion owner");
            yield return new WaitForSeconds(0.4f);
            // After 0.4 scaled seconds, every companion needs at least one active locomotion
            // animator presenting the Eat social pose.
            Require(party.State.Companions.All(f => owner.FindCommunityFriend(f).GetComponentsInChildren<HatchlingLocomotionAnimator>()
                .Any(a => a.isActiveAndEnabled && a.IsPresentingSocialActivity && a.SocialActivityPose == HavenActivityPose.Eat)),
                    "each actual guest enters its existing social eating presentation");
            // For each companion, the first bone named "Head" is taken from its enabled skinned
            // renderers. It is null when no such bone exists, which the next check rejects.
            Transform[] eatingHeads = party.State.Companions.Select(f => owner.FindCommunityFriend(f)
                    .GetComponentsInChildren<SkinnedMeshRenderer>().Where(r => r.enabled)
                    .SelectMany(r => r.bones).FirstOrDefault(b => b && b.name == "Head")).ToArray();
            Require(eatingHeads.All(h => h), "every actual picnic guest resolves its existing animated eating head");
            // Head rotations are sampled, then after 0.35 seconds every head must have turned by
            // more than 0.1 degrees. A single still head fails the count comparison.
            Quaternion[] headRotations = eatingHeads.Select(h => h.localRotation).ToArray();
            yield return new WaitForSeconds(0.35f);
            Require(eatingHeads.Where((h, i) => Quaternion.Angle(h.localRotation, headRotations[i]) > 0.1f).Count() == eatingHeads.Length,
                    "all three actual guest head bones move while the prepared fish is visible");
            // A realtime wait is used because the open calendar is expected to hold scaled time.
            // After 8.5 real seconds the meal must still be unshared and all five fish still in
            // stock.
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(8.5f);
            Require(owner.IsSharingIslandPicnic && !owner.State.IslandPicnic.MealShared && DradeRaSave.CookedFishInventory == 5,
                    "calendar pause gives no meal credit or food charge for elapsed wall time");
            hud.SetCalendarOpen(false);
            // Moving 20 units along +x from the site centre takes the player away. Two frames then
            // allow the picnic to react before the check.
            Move(player, sites.Centre + Vector3.right * 20f);
            yield return null; yield return null;
            // A destroyed Unity object compares as false, so !servings confirms that the meal
            // object was removed.
            Require(!owner.IsSharingIslandPicnic && !servings && !owner.State.IslandPicnic.MealShared && DradeRaSave.CookedFishInventory == 5,
                    "actual departure removes transient food, releases guests and charges nothing");
            Move(player, sites.StandingPoint(0));
            // FollowMyLeader is turned off on each companion before the meal restarts, the same
            // step taken before the later meals.
            foreach (var friend in party.State.Companions) owner.FindCommunityFriend(friend).GetComponent<FollowMyLeader>().enabled = false;
            Require(owner.TryShareIslandPicnicMeal(), "same invitations restart the interrupted physical meal");
            yield return Capture("Island-picnic-shared-meal");
            yield return WaitForPicnic(owner);
            // Inventory going from 5 to 1 shows that four fish were charged. MealShared is set
            // while no picnic memory has been written yet.
            Require(owner.State.IslandPicnic.MealShared && DradeRaSave.CookedFishInventory == 1 && !owner.State.HasMemory(HavenMemoryKind.IslandPicnic),
                    "eight actual shared seconds pay exactly four fish and retain the unfinished picnic without a premature memory");
            Require(!owner.TryShareIslandPicnicMeal() && !owner.TryFinishIslandPicnic(), "paid meal cannot charge twice or finish without an experience");
            // The state JSON and world clock are saved before the scene reload so the reloaded
            // state can be compared exactly.
            string saved = owner.State.ToJson();
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            // The reload replaces the scene objects, so the Active controller is fetched again
            // rather than reusing the old reference.
            owner = HavenOccasionController.Active;
            Require(owner.State.ToJson() == saved && DradeRaSave.CookedFishInventory == 1 && !owner.IsSharingIslandPicnic,
                    "actual shipping scene reload retains exact paid picnic with no stale activity or second charge");
            yield return PreparePicnicCompany();
            owner = HavenOccasionController.Active;
            // With the company prepared again, a start succeeds but a second meal is refused
            // because this visit's meal is already paid.
            Require(owner.TryBeginIslandPicnic() && !owner.TryShareIslandPicnicMeal(),
                    "the same physical company resumes the paid session");
            Require(owner.TryShareIslandPicnicActivity(HavenPicnicActivity.Stories),
                    "actual invited guests begin their distinct story responses");
            yield return WaitForPicnic(owner);
            // Stories alone sets Activities to 1, and together with the paid meal that makes
            // CanFinishIslandPicnic true.
            Require(owner.State.IslandPicnic.Activities == 1 && owner.CanFinishIslandPicnic == true && !owner.State.HasMemory(HavenMemoryKind.IslandPicnic),
                    "one optional experience is enough with the paid meal; choosing it alone grants no finished memory");
            // Finishing records the first visit and the first memory party as 29, the same company
            // mask as at the start.
            Require(owner.TryFinishIslandPicnic() && owner.State.IslandPicnic.CompletedVisits == 1 &&
                    owner.State.FirstMemoryParty(HavenMemoryKind.IslandPicnic) == 29,
                    "explicit finish records the actual first picnic company and named memory");
            // One frame passes before the journal is expected to show the mission as complete.
            yield return null;
            Require(MissionTimelineController.IsComplete("haven-invitation-across-water") && !owner.TryFinishIslandPicnic(),
                    "journal completion follows the receipt and cannot duplicate it");
            // The journal controller is looked up again after the reload and hidden, and time
            // scale is restored so scaled waits advance.
            ui = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            ui.GetType().GetMethod("Hide", Private).Invoke(ui, null);
            Time.timeScale = 1f;
            // This starts a repeat visit. Activities reads 4 after plants rather than 1|4, so each
            // new visit starts a fresh activity mask, while the first visit's mask stays in
            // FirstActivities.
            Require(owner.TryBeginIslandPicnic() && owner.TryShareIslandPicnicActivity(HavenPicnicActivity.Plants),
                    "a repeat picnic offers Rosie's actual nearby authored vegetation");
            // The private picnicPlant field is read by reflection and its name and material names
            // are logged. "missing" is logged when the field is empty.
            Renderer plant = (Renderer)typeof(HavenOccasionController).GetField("picnicPlant", Private).GetValue(owner);
            Debug.Log("PICNIC_AUTHORED_PLANT renderer=" + plant?.name + " materials=" +
                      (plant ? string.Join(",", plant.sharedMaterials.Where(m => m).Select(m => m.name)) : "missing"));
            // The plant renderer must be enabled and must not sit under a DragonetteIdentity.
            Require(plant && plant.enabled && !plant.GetComponentInParent<DragonetteIdentity>(),
                    "plant observation uses existing living scenery rather than a replacement creature or generated project");
            yield return WaitForPicnic(owner);
            Require(owner.State.IslandPicnic.Activities == 4 && owner.State.IslandPicnic.CompletedVisits == 1,
                    "plant observation records the repeat's independent experience without completing it");
            Require(owner.TryShareIslandPicnicActivity(HavenPicnicActivity.Sky),
                    "actual Glimmer offers canonical sky watching as another optional experience");
            // Disabling the owner for one frame must end sky sharing. Activities stays at 4
            // because the sky bit (8) is not earned, and ParticipantMask keeps 29.
            owner.enabled = false;
            yield return null;
            Require(!owner.IsSharingIslandPicnic && owner.State.IslandPicnic.Activities == 4 && party.State.ParticipantMask == (1 | 4 | 8 | 16),
                    "disabling the owner releases sky-watching leases without erasing earlier plant or picnic receipts");
            // After the owner is re-enabled, two frames pass before sky watching is chosen again.
            owner.enabled = true;
            yield return null; yield return null;
            foreach (var friend in party.State.Companions) owner.FindCommunityFriend(friend).GetComponent<FollowMyLeader>().enabled = false;
            Require(owner.TryShareIslandPicnicActivity(HavenPicnicActivity.Sky),
                    "optional sky watching can restart after interruption");
            yield return WaitForPicnic(owner);
            // 4|8 is 12. The visit count stays at 1, and finishing is refused because this visit
            // has no paid meal yet.
            Require(owner.State.IslandPicnic.Activities == (4 | 8) && owner.State.IslandPicnic.CompletedVisits == 1 && !owner.TryFinishIslandPicnic(),
                    "more optional experiences retain their own receipt but cannot invent an unpaid second picnic");
            Require(!MissionTimelineController.IsComplete("haven-first-night-away") && !MissionTimelineController.IsComplete("haven-gales-kind-of-birthday"),
                    "island picnic grants no unrelated camping or birthday completion");
            // Three Guppy plus the one fish left from the first meal give four fish for this
            // company's meal.
            for (int i = 0; i < 3; i++) DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Guppy);
            foreach (var friend in party.State.Companions) owner.FindCommunityFriend(friend).GetComponent<FollowMyLeader>().enabled = false;
            Require(owner.TryShareIslandPicnicMeal(), "repeat company can share its own meal after optional experiences");
            yield return WaitForPicnic(owner);
            // The second finish sets CompletedVisits to 2 and keeps FirstActivities at 1
            // (Stories), while LastActivities becomes 12.
            Require(owner.TryFinishIslandPicnic() && owner.State.IslandPicnic.CompletedVisits == 2 &&
                    owner.State.IslandPicnic.FirstActivities == 1 && owner.State.IslandPicnic.LastActivities == (4 | 8),
                    "repeat picnic preserves its different choices and the original story visit");
            yield return RunIslandPicnicSwimming();
        }
        IEnumerator RunIslandPicnicSwimming()
        {
            // The company is prepared with only HavenFriend.Tide, whose presence is what makes the
            // Swimming activity available.
            yield return PreparePicnicCompany(HavenFriend.Tide);
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            var motion = player.GetComponent<WowDragonController>();
            var body = player.GetComponent<Rigidbody>();
            var tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            var follower = tide.GetComponent<FollowMyLeader>();
            HavenIslandRestorationSites sites = Resources.Load<HavenIslandRestorationSites>("HavenIslandRestorationSites");
            Require(owner.TryBeginIslandPicnic() && owner.TryShareIslandPicnicActivity(HavenPicnicActivity.Swimming),
                    "Tide's new actual invitation offers a swim without requiring the earlier guests");
            // A fresh visit starts with Activities at 0. Waiting 8.5 scaled seconds on dry ground
            // must leave it at 0.
            yield return new WaitForSeconds(8.5f);
            Require(owner.IsSharingIslandPicnic && owner.State.IslandPicnic.Activities == 0,
                    "choosing a swim and waiting on dry ground cannot award a swimming experience");
            // Use the shipping surface scan only to verify actual submerged ground for this native encounter.
            Vector3 waterPoint = Vector3.zero;
            bool found = false;
            // Rings from radius 20 to 85 in steps of 5 (14 rings) are sampled at 16 angles, 22.5
            // degrees apart, around the site centre. The search stops at the first accepted point.
            for (int radius = 20; radius <= 85 && !found; radius += 5)
            {
                for (int i = 0; i < 16 && !found; i++)
                {
                    float angle = i * Mathf.PI / 8f;
                    Vector3 candidate = sites.Centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (!LocalWaterSurface.TryGetSurfaceAt(candidate, out float surface)) continue;
                    // Rays are cast down from just under the water surface, ignoring triggers,
                    // over all layers and up to 100 units.
                    RaycastHit[] hits = Physics.RaycastAll(new Vector3(candidate.x, surface - .1f, candidate.z), Vector3.down,
                                                          100f, ~0, QueryTriggerInteraction.Ignore);
                    // A candidate is skipped when nothing lies below it or when the highest hit is
                    // within 2 units of the surface. For example, surface 10 with highest ground
                    // at 7 passes (7 is not above 8), and the swim point becomes y 9.5.
                    if (hits.Length == 0 || hits.Max(h => h.point.y) > surface - 2f) continue;
                    waterPoint = new Vector3(candidate.x, surface - .5f, candidate.z);
                    found = true;
                }
            }
            Require(found, "measured original Birchrest water has actual submerged ground within the picnic's nearby swim radius");
            Debug.Log("PICNIC_SWIM_SURVEY actualWaterPoint=" + waterPoint + " grove=" + sites.Centre);
            // The player is placed at the water point and Tide 2 units to its right. Following and
            // physics are then enabled.
            Move(player, waterPoint);
            Move(tide.transform, waterPoint + Vector3.right * 2f);
            follower.enabled = true;
            motion.enabled = true; body.isKinematic = false;
            // The wait runs in fixed steps for at most 25 scaled seconds, until both the player
            // and the follower report swimming.
            float deadline = Time.time + 25f;
            while ((!motion.IsSwimming || !follower.IsSharingSwimming) && Time.time < deadline) yield return new WaitForFixedUpdate();
            Require(motion.IsSwimming && follower.IsSharingSwimming && follower.allowSwimming,
                    "real water contacts put Midnight and the following Tide into their native swimming states");
            // Drive the player through the same physical swim derivation and locomotion
            // shipped gameplay uses, but with deterministic fixed-step sampling.
            motion.enabled = false;
            // The controller is disabled just above, so Unity no longer calls its FixedUpdate. The
            // loop below invokes one contact update, one swim decision and one FixedUpdate per
            // physics step, located here by reflection.
            var contact = typeof(WowDragonController).GetMethod("UpdateWaterContact", Private);
            var shouldSwim = typeof(WowDragonController).GetMethod("ShouldSwim", Private);
            var swimming = typeof(WowDragonController).GetField("swimming", Private);
            var step = typeof(WowDragonController).GetMethod("FixedUpdate", Private);
            Require(contact != null && shouldSwim != null && swimming != null && step != null,
                    "physical swim steering uses the existing water-contact derivation and locomotion");
            // Private input fields are set to full forward, no strafe or turn, and right mouse
            // held.
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(motion, 1f);
            typeof(WowDragonController).GetField("strafeInput", Private).SetValue(motion, 0f);
            typeof(WowDragonController).GetField("turnInput", Private).SetValue(motion, 0f);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(motion, true);
            Vector3 start = player.position;
            deadline = Time.time + 30f;
            while (owner.IsSharingIslandPicnic && Time.time < deadline)
            {
                // toRosie is the horizontal unit direction from the water point to the site
                // centre, and crossTrack is perpendicular to it.
                Vector3 toRosie = Vector3.ProjectOnPlane(sites.Centre - waterPoint, Vector3.up).normalized;
                Vector3 crossTrack = Vector3.Cross(Vector3.up, toRosie);
                // Once the player is more than 5 units along crossTrack from the start, the
                // heading reverses. Because crossTrack is recomputed each step, the player swings
                // back and forth around that line and stays near the water point.
                if (Vector3.Dot(player.position - start, crossTrack) > 5f) crossTrack = -crossTrack;
                typeof(WowDragonController).GetField("yaw", Private).SetValue(motion,
                    Quaternion.LookRotation(crossTrack).eulerAngles.y);
                contact.Invoke(motion, null);
                swimming.SetValue(motion, shouldSwim.Invoke(motion, null));
                step.Invoke(motion, null);
                yield return new WaitForFixedUpdate();
            }
            // The swim sets Activities to 2 and ends sharing. ParticipantMask 1|32 (33) still
            // holds the two-member invitation.
            Require(!owner.IsSharingIslandPicnic && owner.State.IslandPicnic.Activities == 2 && party.State.ParticipantMask == (1 | 32),
                    "actual nearby swimming distance and shared time with Tide record the optional swim and retain the invitation");
            Require(!owner.TryFinishIslandPicnic(), "a swimming experience alone cannot invent a paid picnic meal");
            // The body is made kinematic with no interpolation before the teleport. The player is
            // placed 0.1 units above the standing point, and Tide is placed on the second point
            // with following off.
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.None;
            Move(player, sites.StandingPoint(0) + Vector3.up * 0.1f);
            Move(tide.transform, sites.StandingPoint(1));
            follower.enabled = false;
            // One private Update call runs before physics resumes. Footing is then judged after 2
            // real seconds.
            motion.GetType().GetMethod("Update", Private).Invoke(motion, null);
            motion.enabled = true; body.isKinematic = false;
            yield return new WaitForSecondsRealtime(2f);
            Require(motion.IsOnGround && !motion.IsSwimming,
                    "normal native physics derives dry footing after returning from the controlled swim: root=" +
                    player.position + " water=" + motion.waterSurfaceY.ToString());
            // Physics is halted again and the player is placed back on the standing point before
            // the meal.
            motion.enabled = false; body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.None;
            Move(player, sites.StandingPoint(0));
            // Two cooked fish are added for the two-person meal.
            foreach (var species in new[] { FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish })
                DradeRaSave.CompleteCookingFishSpecies(species);
            Require(owner.TryShareIslandPicnicMeal(), "returned Tide and Midnight can share their own two-person meal");
            yield return WaitForPicnic(owner);
            // The third finish keeps FirstCompany at 29 and records LastCompany as 33 and
            // LastActivities as 2 for this visit.
            Require(owner.TryFinishIslandPicnic() && owner.State.IslandPicnic.CompletedVisits == 3 &&
                    owner.State.IslandPicnic.FirstCompany == 29 && owner.State.IslandPicnic.LastCompany == (1 | 32) &&
                    owner.State.IslandPicnic.LastActivities == 2,
                    "repeat swimming visit preserves first company and records its own Tide-inclusive meal and experience");
        }
        /// <summary>
        /// The check needs exactly one enabled Light with range of at least 18, intensity of at
        /// least 12 and no shadows. It also needs exactly one enabled pool whose Source is that
        /// light and whose PoolRenderer is enabled.
        /// </summary>
        void RequireRestoredPractical(GameObject art, string label)
        {
            Light[] lights = art.GetComponentsInChildren<Light>();
            StablePracticalLightPool[] pools = art.GetComponentsInChildren<StablePracticalLightPool>();
            Require(lights.Length == 1 && lights[0].enabled && lights[0].range >= 18f && lights[0].intensity >= 12f &&
                    lights[0].shadows == LightShadows.None &&
                    pools.Length == 1 && pools[0].enabled && pools[0].Source == lights[0] && pools[0].PoolRenderer.enabled,
                    label + " retains one actual enabled canonical lamp and stable fitted pool");
        }
        /// <summary>
        /// The wait polls each frame for up to 30 real seconds and logs whether restoration is
        /// still active either way. Elapsed scaled time is computed from the private
        /// restorationStarted field.
        /// </summary>
        IEnumerator WaitForRestoration(HavenOccasionController owner)
        {
            float deadline = Time.realtimeSinceStartup + 30f;
            while (owner.IsRestoringIsland && Time.realtimeSinceStartup < deadline) yield return null;
            Debug.Log("RESTORATION_READING_DIAGNOSTIC active=" + owner.IsRestoringIsland +
                      " stages=" + owner.State.IslandRestoration.CompletedCount +
                      " scaledElapsed=" + (Time.time - (float)typeof(HavenOccasionController).GetField("restorationStarted", Private).GetValue(owner)));
        }
        /// <summary>
        /// Five fixed views are rendered through the main camera and written as PNG files. Camera
        /// and clock settings are restored even if a capture throws.
        /// </summary>
        IEnumerator CaptureRestoredGrove(HavenIslandRestorationSites sites, FantasyDayNightController clock)
        {
            yield return new WaitForSeconds(4.5f);
            Camera camera = Camera.main;
            Require(camera, "native grove review uses the actual gameplay camera and canonical atmosphere");
            // The current time of day is saved in hours, so NormalizedTime 0.5 gives 12, and is
            // put back in the outer finally.
            float previousHour = clock.NormalizedTime * 24f;
            try
            {
                // A lunarDay of -1 means the lunar override is cleared. Days 0 and 14 are forced
                // for the two night views at hour 22.
                var requests = new (string label, Vector3 offsetFromRosie, float hour, int lunarDay)[]
                {
                    ("day-ground", new Vector3(-10f, 3f, -10f), 12f, -1),
                    ("day-aerial", new Vector3(12f, 18f, 12f), 12f, -1),
                    ("day-side", new Vector3(12f, 3f, 2f), 12f, -1),
                    ("new-moon", new Vector3(-10f, 3f, -10f), 22f, 0),
                    ("full-moon", new Vector3(-10f, 3f, -10f), 22f, 14)
                };
                foreach (var request in requests)
                {
                    clock.SetTimeOfDay(request.hour);
                    if (request.lunarDay < 0) clock.ClearLunarDayOverride();
                    else clock.SetLunarDay(request.lunarDay);
                    // Two frames pass after the clock changes so the atmosphere can update before
                    // rendering.
                    yield return null; yield return null;
                    Vector3 originalPosition = camera.transform.position;
                    Quaternion originalRotation = camera.transform.rotation;
                    float originalFov = camera.fieldOfView;
                    // The camera's own target and the active render texture are saved so the inner
                    // finally can restore them.
                    RenderTexture previousTarget = camera.targetTexture;
                    RenderTexture previousActive = RenderTexture.active;
                    // The temporary 1280x800 target has a 24-bit depth buffer. The texture matches
                    // its size and is created without mipmaps.
                    var target = RenderTexture.GetTemporary(1280, 800, 24, RenderTextureFormat.ARGB32);
                    var texture = new Texture2D(1280, 800, TextureFormat.RGB24, false);
                    try
                    {
                        camera.transform.position = sites.Centre + request.offsetFromRosie;
                        camera.transform.LookAt(sites.Centre + Vector3.up * 0.7f);
                        camera.fieldOfView = 52f;
                        camera.targetTexture = target;
                        // The camera is rendered twice, and the pixels read afterwards come from
                        // the second render.
                        camera.Render();
                        camera.Render();
                        RenderTexture.active = target;
                        // ReadPixels reads from RenderTexture.active, which is why the target is
                        // made active first.
                        texture.ReadPixels(new Rect(0, 0, 1280, 800), 0, 0);
                        texture.Apply(false);
                        File.WriteAllBytes(Path.Combine(output, "Restoration-" + request.label + ".png"), texture.EncodeToPNG());
                        Debug.Log("RESTORATION_NATIVE_CONTEXT_CAPTURE view=" + request.label +
                                  " actualGameplayCamera=True canonicalAtmosphere=True controlledCamera=True");
                    }
                    finally
                    {
                        // Each view restores the camera target, active texture, field of view and
                        // transform, then frees its texture and temporary target.
                        camera.targetTexture = previousTarget;
                        RenderTexture.active = previousActive;
                        camera.fieldOfView = originalFov;
                        camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
                        Destroy(texture);
                        RenderTexture.ReleaseTemporary(target);
                    }
                }
            }
            finally { clock.ClearLunarDayOverride(); clock.SetTimeOfDay(previousHour); }
            // One more frame passes after the clock is restored.
            yield return null;
        }
    }
}
