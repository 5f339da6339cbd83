/*
 * Plays two scripted passes through the running game as coroutines and checks each observed
 * outcome with a Require call that pairs a condition with a message. FinishRealDawnBreakfast takes
 * the player and two friends through the dawn breakfast outing: swimming capture from a respawning
 * fish school, return to camp, three cooking rounds, a paused and then an underfunded sharing
 * attempt, a paid meal, journal acceptance, and persistence across an owner reload and a scene
 * reload. CaptureDawnBreakfast advances the player camera through reflection before each
 * screenshot. VerifyCampComfort waits for the camp services, then checks camp size and
 * furnishings, island wood collection and stoking, fixed camera views, and cooking one fish of
 * each of two species. Both routines freeze the player controller and rigidbody around teleports
 * done with Move, and read shared save values from DradeRaSave.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Needs exactly one entry in friends displayed as Tide and one as Violet, because Single
        /// throws on zero or several matches. legacy is compared with the freshly loaded camp visit
        /// state to show the outing changes nothing in the save until a meal succeeds.
        /// </summary>
        private IEnumerator FinishRealDawnBreakfast(HavenCampVisitController visit,
                                                    HavenJourneyPartyController party,
                                                    FantasyDayNightController clock,
                                                    GameObject player, DragonetteRecoveryController[] friends,
                                                    string legacy)
        {
            global::WowDragonController control = player.GetComponent<global::WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            DragonetteRecoveryController tide = friends.Single(f => f.Identity.DisplayName == "Tide");
            DragonetteRecoveryController violet = friends.Single(f => f.Identity.DisplayName == "Violet");
            // The school must exist at the visit's configured path; a null result from Find would
            // make the next line throw.
            GameObject school = GameObject.Find(visit.BreakfastSites.SchoolPath);
            RespawningCatchableFish[] fish =
                school.GetComponentsInChildren<RespawningCatchableFish>();
            // Every fish in the school must respawn after twelve seconds, so the catch loop below
            // can always wait for an empty school to refill.
            Require(fish.Length != 0 && fish.All(f => f.RespawnSeconds == 12f),
                    "breakfast uses the original school and natural twelve-second fish respawn");
            // Snapshotted so the failed remote capture can be shown to leave the raw fish count
            // untouched.
            int inventory = global::DradeRaSave.FishInventory;
            DragonFishingController fishing = player.GetComponent<DragonFishingController>();
            // The player has not been moved yet, so this capture must fail and neither the catch
            // count nor the inventory may change.
            Require(!fishing.Capture(fish[0]) && visit.BreakfastCaught == 0 &&
                    global::DradeRaSave.FishInventory == inventory,
                    "grounded bank presence cannot capture a swimming fish remotely");
            // Placing the player half a unit above the fish and Tide three units to the right lets
            // physics put both into water once the controller is enabled and the body is no longer
            // kinematic.
            Move(player.transform, fish[0].transform.position + Vector3.up * 0.5f);
            Move(tide.transform, player.transform.position + Vector3.right * 3f);
            control.enabled = true; body.isKinematic = false;
            // Polls each physics step for up to 25 seconds until the player swims and Tide's
            // follower reports shared swimming; the Require after the loop decides whether the
            // deadline or success ended it.
            float deadline = Time.time + 25f;
            while ((!control.IsSwimming || !tide.GetComponent<global::FollowMyLeader>().IsSharingSwimming) &&
                   Time.time < deadline)
            {
                yield return new WaitForFixedUpdate();
            }
            Require(control.IsSwimming &&
                    tide.GetComponent<global::FollowMyLeader>().IsSharingSwimming,
                    "actual water contacts put Midnight and the real following Tide into swimming");
            yield return CaptureDawnBreakfast("DawnBreakfast-fishing", control);
            // Violet's follower must keep allowSwimming off and she must stay in her resident
            // activity while the others fish.
            Require(violet.IsPerformingResidentActivity &&
                    !violet.GetComponent<global::FollowMyLeader>().allowSwimming,
                    "the non-swimmer remains on the dry bank without an invented swimming lesson");
            // Runs until three catches or until the stage leaves Watching. When no fish is
            // available it waits half a second and retries, so an emptied school costs at most
            // about twelve seconds of polling before a fish respawns.
            while (visit.BreakfastCaught < 3 &&
                   visit.BreakfastStage == HavenDawnBreakfastStage.Watching)
            {
                RespawningCatchableFish next = fish.FirstOrDefault(f => f.IsAvailable);
                if (next == null)
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }
                // Each catch moves the player above the chosen fish, waits up to four seconds for
                // swimming, then 0.3 seconds more before trying the capture.
                Move(player.transform, next.transform.position + Vector3.up * 0.5f);
                deadline = Time.time + 4f;
                while (!control.IsSwimming && Time.time < deadline)
                    yield return new WaitForFixedUpdate();
                yield return new WaitForSeconds(0.3f);
                // Recorded so the next checks can require exactly one increment, plus a refused
                // second capture of the now unavailable fish.
                int before = visit.BreakfastCaught;
                Require(fishing.Capture(next),
                        "real near-fish swimming capture succeeds");
                Require(visit.BreakfastCaught == before + 1 && !next.IsAvailable &&
                        !fishing.Capture(next),
                        "one real school catch advances once and cannot recapture the unavailable fish");
                yield return null;
            }
            // After the third catch the stage must be Returning and Violet must have switched from
            // her activity to following the player.
            Require(visit.BreakfastStage == HavenDawnBreakfastStage.Returning &&
                    visit.BreakfastCaught == 3 && !violet.IsPerformingResidentActivity &&
                    violet.IsFollowingPlayer,
                    "one fresh catch per participant releases the dry watcher into the retained return party");
            // Sharing is refused before any cooking, and the saved visit state still equals
            // legacy.
            Require(!visit.TryShareDawnBreakfast() &&
                    global::DradeRaSave.LoadHavenCampVisitState() == legacy,
                    "fresh catches alone cannot award an uncooked remote breakfast");
            // Friends are placed in camp space at x = (i*2-1)*7, so the first goes to x -7 and the
            // second to x 7, both at z -10.5 just above the ground.
            Transform camp = MoonlightCommunalCampProject.Active.CampRoot;
            // The controller is disabled and the body made kinematic so the teleports are not
            // fought by physics or input.
            control.enabled = false; body.isKinematic = true;
            Move(player.transform, camp.Find("Midnight camp place").position);
            for (int i = 0; i < friends.Length; i++)
                Move(friends[i].transform, camp.TransformPoint(new Vector3((i*2-1)*7, 0.025f, -10.5f)));
            // Runs the controller's private Update once through reflection so its state is
            // recomputed at the new position; the null-conditional call skips this if the method
            // is not found.
            typeof(global::WowDragonController).GetMethod("Update", Private)?.Invoke(control, null);
            control.enabled = true; body.isKinematic = false;
            // Two seconds of live physics must leave the player grounded and not swimming; the
            // message carries the position and water surface height for diagnosis.
            yield return new WaitForSeconds(2f);
            Require(!control.IsSwimming && control.IsOnGround,
                    "return placement derives actual dry player state without forcing a swimming flag; root=" +
                    player.transform.position + " water=" + control.waterSurfaceY);
            control.enabled = false; body.isKinematic = true;
            // The out message from TryBeginNearbyCamp is appended so a refusal explains itself.
            Require(party.TryBeginNearbyCamp(out string message),
                    "returned breakfast company begins its actual re-entry: " + message);
            // Waits up to 180 seconds, frame by frame, for the party to settle, and the stage must
            // still be Returning afterwards.
            deadline = Time.time + 180f;
            while (!party.IsSettledAtCamp && Time.time < deadline) yield return null;
            Require(party.IsSettledAtCamp &&
                    visit.BreakfastStage == HavenDawnBreakfastStage.Returning,
                    "returned company physically settles before fresh cooking can count");
            DragonetteCookingFire fire = visit.BreakfastCookingFire;
            // Casts down through all layers from five units above the cooking approach for ten
            // units, ignoring triggers, drops character colliders and surfaces whose normal is
            // steeper than y 0.9, and takes the highest remaining hit; First throws if nothing
            // qualifies.
            Vector3 fireground = Physics.RaycastAll(
                                        visit.BreakfastSites.CookingApproach + Vector3.up * 5f,
                                        Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore)
                                      .Where(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider) &&
                                                 h.normal.y > 0.9f)
                                      .OrderByDescending(h => h.point.y)
                                      .First().point;
            Move(player.transform, fireground + Vector3.up * 0.025f);
            yield return null;
            // After one frame the fire must detect the player while the party stays settled; the
            // message dumps both flags, the position and the stage.
            Require(fire.IsPlayerAtFire && party.IsSettledAtCamp,
                    "existing nearby fire is physically accessible while company stays settled; atFire=" +
                    fire.IsPlayerAtFire + " settled=" + party.IsSettledAtCamp + " player=" +
                    player.transform.position + " stage=" + visit.BreakfastStage);
            // One cooking round per catch: TryInteract must start cooking, the first round takes a
            // screenshot, each waits up to eight seconds for cooking to end, and each must add
            // exactly one cooked portion.
            for (int i = 0; i < 3; i++)
            {
                int before = visit.BreakfastCooked;
                Require(visit.TryInteract() && fire.IsCooking,
                        "breakfast action starts real five-second species cooking at the original fire");
                if (i == 0) yield return CaptureDawnBreakfast("DawnBreakfast-cooking", control);
                deadline = Time.time + 8f;
                while (fire.IsCooking && Time.time < deadline) yield return null;
                Require(!fire.IsCooking && visit.BreakfastCooked == before + 1,
                        "completed actual cooking advances one breakfast portion");
            }
            Move(player.transform, camp.Find("Midnight camp place").position);
            yield return null;
            // Moves the clock forward to 5.6 hours only if it is earlier; it never winds time
            // back.
            if (clock.CurrentHour < 5.6f) clock.SetTimeOfDay(5.6f);
            // cooked and day are the baselines for the food cost and the receipt date checked
            // after the meal.
            int cooked = global::DradeRaSave.CookedFishInventory;
            int day = clock.CalendarDate.TotalDays;
            Require(visit.TryShareDawnBreakfast(),
                    "actual caught, cooked and returned company can start its dawn meal");
            yield return CaptureDawnBreakfast("DawnBreakfast-sharing", control);
            DradeRaplayHud hud = UnityEngine.Object.FindFirstObjectByType<DradeRaplayHud>();
            // Opening the calendar pauses the meal; the realtime wait lets 0.6 seconds pass
            // whatever the time scale is, and neither a finished meal nor a charge may appear.
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(!visit.State.HasDawnBreakfast &&
                    global::DradeRaSave.CookedFishInventory == cooked,
                    "paused meal neither finishes nor charges food");
            // Spending two cooked portions during the pause leaves cooked - 2, so after resuming
            // the meal cannot be paid and must stay unfinished.
            Require(global::DradeRaSave.TryConsumeCookedFish(2),
                    "existing shared-food payment consumes two portions elsewhere during the paused breakfast");
            hud.SetCalendarOpen(false);
            yield return new WaitForSeconds(8.5f);
            // The failed payment must keep the stage, three catches, three cooked portions, the
            // reduced inventory and the legacy save record.
            Require(!visit.State.HasDawnBreakfast &&
                    visit.BreakfastStage == HavenDawnBreakfastStage.Returning &&
                    visit.BreakfastCaught == 3 && visit.BreakfastCooked == 3 &&
                    global::DradeRaSave.CookedFishInventory == cooked - 2 &&
                    global::DradeRaSave.LoadHavenCampVisitState() == legacy,
                    "food used elsewhere interrupts payment without discarding real catches, cooking or the original camp record");
            // Back at the cooking approach a fourth cooking action is still offered; it restores
            // one portion to cooked - 1 but BreakfastCooked stays at 3.
            Move(player.transform, visit.BreakfastSites.CookingApproach);
            yield return null;
            Require(visit.TryInteract() && fire.IsCooking,
                    "short shared supplies offer another real cooking action despite three completed portions");
            deadline = Time.time + 8f;
            while (fire.IsCooking && Time.time < deadline) yield return null;
            Require(!fire.IsCooking && visit.BreakfastCooked == 3 &&
                    global::DradeRaSave.CookedFishInventory == cooked - 1,
                    "extra real cooking replenishes shared food without inventing additional catch credit");
            Move(player.transform, camp.Find("Midnight camp place").position);
            yield return null;
            // The baseline is reset here, so the final cost is measured from this value: a
            // successful meal must leave exactly three fewer portions.
            cooked = global::DradeRaSave.CookedFishInventory;
            Require(visit.TryShareDawnBreakfast(),
                    "retained outing can retry sharing once actual food is available");
            yield return new WaitForSeconds(8.5f);
            // The committed receipt must show one breakfast, the day recorded before the first
            // attempt, and the party's participant mask.
            Require(visit.State.HasDawnBreakfast && visit.State.Breakfasts == 1 &&
                    visit.State.LatestBreakfastDay == day &&
                    visit.State.LatestBreakfastParty == party.State.ParticipantMask &&
                    global::DradeRaSave.CookedFishInventory == cooked - 3,
                    "eight unpaused seconds commit one real meal cost and exact dated company receipt");
            VerifyCommunityActivityReceipt(HavenCommunityTradition.DawnBreakfast,
                                           HavenMemoryKind.DawnBreakfastTradition,
                                           visit.State.LatestBreakfastDay,
                                           visit.State.LatestBreakfastParty, 1);
            // The mission condition is already met by the occasion state, yet the journal must not
            // mark it complete until it is tracked.
            Require(HavenIslandMissions.Satisfied("haven-breakfast-before-world-wakes",
                                                  HavenOccasionController.Active.State) &&
                    !MissionTimelineController.IsComplete("haven-breakfast-before-world-wakes"),
                    "actual spontaneous breakfast has matching receipt and memory without forging journal acceptance");
            MissionTimelineController timeline =
                UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            // Loads every mission asset under the Missions resources folder; Single requires
            // exactly one with this id.
            MissionDefinition breakfast = Resources.LoadAll<MissionDefinition>("Missions")
                .Single(d => d.MissionId == "haven-breakfast-before-world-wakes");
            // Calls the timeline's private TrackMission through reflection and unboxes its result
            // as the success flag.
            Require((bool)typeof(MissionTimelineController).GetMethod("TrackMission", Private)
                        .Invoke(timeline, new object[] { breakfast, "actual breakfast receipt review" }),
                    "real journal tracking accepts the already remembered breakfast invitation");
            yield return null;
            // One frame after tracking, the mission must count as complete and no further food may
            // be spent.
            Require(MissionTimelineController.IsComplete("haven-breakfast-before-world-wakes") &&
                    global::DradeRaSave.CookedFishInventory == cooked - 3,
                    "later journal acceptance recognises the actual receipt without a repeated meal or payment");
            // Hides the timeline through its private method, then sets the time scale back to
            // normal speed.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // A second share on the same day is refused and the state can no longer remember a
            // breakfast for this day and mask.
            Require(!visit.TryShareDawnBreakfast() &&
                    !visit.State.CanRememberDawnBreakfast(day, party.State.ParticipantMask),
                    "completed daily breakfast cannot charge or record again");
            // saved is the post-meal record that both reloads must reproduce exactly.
            string saved = global::DradeRaSave.LoadHavenCampVisitState();
            visit.ReloadCurrentSave();
            Require(visit.State.HasDawnBreakfast &&
                    global::DradeRaSave.LoadHavenCampVisitState() == saved &&
                    global::DradeRaSave.CookedFishInventory == cooked - 3,
                    "breakfast owner reload preserves receipt without repeating its payment");
            // Yielding the scene load waits until it finishes, then two realtime seconds more;
            // visit is re-read from Active afterwards instead of keeping the earlier reference.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                                                  "CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            visit = HavenCampVisitController.Active;
            Require(visit.OwnsCurrentSave && visit.State.HasDawnBreakfast &&
                    visit.State.Breakfasts == 1 && !visit.IsDawnBreakfastActive &&
                    global::DradeRaSave.LoadHavenCampVisitState() == saved &&
                    global::DradeRaSave.CookedFishInventory == cooked - 3,
                    "actual scene reload retains one breakfast receipt and food cost without resuming an unsaved outing");
            // Counts transforms by exact name across the loaded scene; each marker must exist
            // exactly once.
            Require(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                        .Count(t => t.name == "Pinewatch · dawn breakfast dry bank") == 1 &&
                    UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                        .Count(t => t.name == "Pinewatch · dawn breakfast cooking approach") == 1,
                    "actual scene reload creates exactly one owned bank and cooking approach");
            Require(HavenIslandMissions.Satisfied(
                        "haven-breakfast-before-world-wakes",
                        HavenOccasionController.Active.State),
                    "actual reloaded receipt still agrees with its remembered company and date");
            VerifyCommunityActivityReceipt(HavenCommunityTradition.DawnBreakfast,
                                           HavenMemoryKind.DawnBreakfastTradition,
                                           visit.State.LatestBreakfastDay,
                                           visit.State.LatestBreakfastParty, 1);
            // Audio must stay at zero volume through the whole run.
            Require(AudioListener.volume == 0f,
                    "real breakfast meal review stays muted");
        }

        /// <summary>
        /// Steps the controller's private UpdateCamera 120 times at 0.016666668 seconds, about two
        /// seconds of camera motion in one frame, then requires no mission modal before taking the
        /// named screenshot.
        /// </summary>
        private IEnumerator CaptureDawnBreakfast(string name,
                                                 global::WowDragonController control)
        {
            MethodInfo update = typeof(global::WowDragonController).GetMethod("UpdateCamera", Private);
            for (int i = 0; i < 120; i++)
                update.Invoke(control, new object[] { 0.016666668f });
            Require(!MissionTimelineController.IsModalOpen,
                    "breakfast view is unobscured by a mission modal: " + name);
            yield return Capture(name);
        }

        /// <summary>
        /// Checks camp comfort features with the player frozen and restores the player's original
        /// enabled and kinematic flags at the end.
        /// </summary>
        private IEnumerator VerifyCampComfort()
        {
            // Polls each frame for up to fifteen real seconds until the camp project, its root and
            // the visit controller exist.
            float readyUntil = Time.realtimeSinceStartup + 15f;
            while ((MoonlightCommunalCampProject.Active == null ||
                    MoonlightCommunalCampProject.Active.CampRoot == null ||
                    HavenCampVisitController.Active == null) &&
                   Time.realtimeSinceStartup < readyUntil)
            {
                yield return null;
            }
            Require(MoonlightCommunalCampProject.Active != null &&
                    MoonlightCommunalCampProject.Active.CampRoot != null &&
                    HavenCampVisitController.Active != null,
                    "camp and overnight services become ready after scene startup");
            MissionTimelineController timeline =
                UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            // Closes the mission timeline through its private Hide method and waits 0.6 real
            // seconds for the modal to clear.
            typeof(MissionTimelineController).GetMethod("Hide", Private)
                .Invoke(timeline, null);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(!MissionTimelineController.IsModalOpen,
                    "normal mission close leaves camp comfort views unobscured");
            Transform camp = MoonlightCommunalCampProject.Active.CampRoot;
            // The camp root must be scaled to 0.8 within a distance of 0.001, while the named tipi
            // keeps a scale of one.
            Require(camp != null && Vector3.Distance(camp.localScale, Vector3.one * 0.8f) < 0.001f,
                    "completed camp is twenty percent smaller");
            Require(GameObject.Find("Moon and Wave Tipi").transform.localScale == Vector3.one,
                    "Moonlight recovery tipi retains original size");
            // Counts are exact: eight activity slots, six side resting places and four lights
            // anywhere under the camp.
            Require(camp.GetComponentsInChildren<HavenActivitySlot>().Length == 8,
                    "smaller camp retains eight gathering places");
            Require(camp.Find("Side resting places").childCount == 6 &&
                    camp.GetComponentsInChildren<Light>().Length == 4,
                    "four familiar cushions and two chairs with entrance and interior practical lamps");
            // Only bundles flagged as island fuel count; exactly one stoker may be flagged as the
            // island fire, or Single throws.
            HavenWoodBundlePickup[] wood =
                FindObjectsByType<HavenWoodBundlePickup>(FindObjectsSortMode.None)
                    .Where(p => p.IsIslandFuel).ToArray();
            HavenHearthWoodStoker fire =
                FindObjectsByType<HavenHearthWoodStoker>(FindObjectsSortMode.None)
                    .Single(f => f.IsIslandFire);
            DragonetteCookingFire cooking =
                fire.GetComponent<DragonetteCookingFire>();
            Require(wood.Length == 3 && cooking != null &&
                    cooking.HasBothSpeciesVisuals && !cooking.RequiresColdHearthLit,
                    "three local bundles and both fish species cooking available before a completed visit");
            Require(HavenCampVisitController.Active.State.CompletedVisits == 0,
                    "fire acceptance precedes first overnight completion");
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            global::WowDragonController wow = player.GetComponent<global::WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            // Remembered so the end of the method can hand the player back in its previous state.
            bool wasEnabled = wow.enabled;
            bool wasKinematic = body.isKinematic;
            wow.enabled = false; body.isKinematic = true;
            // Repeats carry and deliver until the Haven wood stock reaches twelve, so the
            // following collection happens with the rack full.
            while (global::DradeRaSave.HavenWoodStock < 12)
                Require(global::DradeRaSave.TryCarryLooseHavenWood() &&
                        global::DradeRaSave.TryDeliverHavenWood(),
                        "controlled isolated rack filled");
            // Snapshot of the household hearth boost, which stoking the island fire must leave
            // unchanged.
            float householdBoost = global::DradeRaSave.HearthBoostUntilGameHour;
            // Standing 1.5 units behind the bundle, one frame later the HUD must select it with a
            // non-empty action and let that action be claimed.
            Move(player.transform,
                 wood[0].transform.position + Vector3.back * 1.5f);
            yield return null;
            Require(DradeRaplayHud.TryGetSelectedContext(out IGameplayHudSource fuelContext,
                                                            out GameplayHudPrompt fuelPrompt) &&
                    fuelContext == wood[0] && fuelPrompt.Action.Length > 0 &&
                    DradeRaplayHud.TryClaimContextAction(wood[0]),
                    "actual local wood HUD offers collection with the rack full");
            Require(wood[0].TryCollect() && global::DradeRaSave.IsHavenWoodCarried,
                    "island fuel collects even when Haven rack is full");
            // While a bundle is carried, a second bundle cannot be collected.
            Require(!wood[1].TryCollect(), "held bundle prevents collecting another");
            // The same HUD selection and claim checks are repeated two units behind the island
            // fire.
            Move(player.transform, fire.transform.position + Vector3.back * 2f);
            yield return null;
            Require(DradeRaplayHud.TryGetSelectedContext(out IGameplayHudSource fireContext,
                                                            out GameplayHudPrompt firePrompt) && fireContext == fire &&
                    firePrompt.Action.Length > 0 && DradeRaplayHud.TryClaimContextAction(fire),
                    "carried wood owns the actual island fire HUD action");
            // Stoking must drop the carried wood and boost the fire; a second stoke with empty
            // hands must fail.
            Require(fire.TryStoke() && !global::DradeRaSave.IsHavenWoodCarried &&
                    fire.IsBoosted,
                    "campfire consumes the held wood and visibly boosts");
            Require(!fire.TryStoke() &&
                    global::DradeRaSave.HearthBoostUntilGameHour == householdBoost,
                    "empty hands cannot stoke and island fire does not change family hearth record");
            Camera camera = Camera.main;
            // Every script on the main camera except the URP additional camera data is stopped and
            // disabled, and the camera is unparented keeping its world position, so the manual
            // placements below stay fixed.
            foreach (MonoBehaviour script in camera.GetComponents<MonoBehaviour>())
            {
                if (!(script is UnityEngine.Rendering.Universal.UniversalAdditionalCameraData))
                {
                    script.StopAllCoroutines();
                    script.enabled = false;
                }
            }
            camera.transform.SetParent(null, true);
            // The player stands at camp-local (0, 0.15, 7) while the overview camera sits at (20,
            // 16, 22) aimed two units above the camp origin.
            Move(player.transform, camp.TransformPoint(new Vector3(0, 0.15f, 7f)));
            camera.transform.position = camp.TransformPoint(new Vector3(20f, 16f, 22f));
            camera.transform.LookAt(camp.position + Vector3.up * 2f);
            yield return Capture("CampComfort-Overview");
            camera.transform.position = camp.TransformPoint(new Vector3(0, 2.4f, 3.5f));
            camera.transform.LookAt(camp.TransformPoint(new Vector3(0, 0.5f, -3.4f)));
            yield return Capture("CampComfort-Interior");
            // The lamp view is taken at hour 20, then the clock returns to noon for cooking.
            FantasyDayNightController.Active.SetTimeOfDay(20f);
            yield return Capture("CampComfort-Lamps-Night");
            FantasyDayNightController.Active.SetTimeOfDay(12f);
            Move(player.transform, fire.transform.position + Vector3.back * 2f);
            // For each species one raw fish is added and the raw and cooked counts are recorded as
            // baselines.
            foreach (FantasyFishSpecies species in new[]
                         { FantasyFishSpecies.Clownfish, FantasyFishSpecies.Guppy })
            {
                global::DradeRaSave.AddFishSpecies(species, 1);
                int raw = global::DradeRaSave.FishInventory;
                int cooked = global::DradeRaSave.CookedFishInventory;
                float cookingReadyUntil = Time.time + 4f;
                // Waits up to four seconds for the cooking fire to offer a HUD action, then one
                // more frame before reading the HUD selection.
                while (!(cooking.TryGetHudPrompt(out GameplayHudPrompt cookingPrompt) &&
                         cookingPrompt.Action.Length > 0) &&
                       Time.time < cookingReadyUntil)
                {
                    yield return null;
                }
                yield return null;
                Require(DradeRaplayHud.TryGetSelectedContext(out IGameplayHudSource cookingContext,
                                                                out GameplayHudPrompt cookingPromptResult) &&
                        cookingContext == cooking && cookingPromptResult.Action.Length > 0 &&
                        DradeRaplayHud.TryClaimContextAction(cooking),
                        "actual island fire HUD offers cooking: " + species);
                // Cooking must start and take one raw fish, and a second request during cooking
                // must be refused.
                Require(cooking.CookOneFish() && cooking.IsCooking &&
                        global::DradeRaSave.FishInventory == raw - 1,
                        "island cooking takes one raw fish: " + species);
                Require(!cooking.CookOneFish(),
                        "in-progress cooking cannot take another fish");
                // The camera looks from four units out, 2.5 up and four across at the fire's
                // cooking visual.
                camera.transform.position =
                    fire.transform.position + new Vector3(4f, 2.5f, 4f);
                camera.transform.LookAt(cooking.CookingVisualAnchor.position);
                yield return Capture("CampComfort-Cooking-" + species);
                // Waiting the fire's cooking time plus a quarter second must end cooking with
                // exactly one more cooked fish.
                yield return new WaitForSeconds(cooking.CookingSeconds + 0.25f);
                Require(!cooking.IsCooking && global::DradeRaSave.CookedFishInventory == cooked + 1,
                        "island fire finishes one cooked fish: " + species);
            }
            // Restores the controller and rigidbody flags captured before the wood checks.
            wow.enabled = wasEnabled; body.isKinematic = wasKinematic;
        }
    }
}
