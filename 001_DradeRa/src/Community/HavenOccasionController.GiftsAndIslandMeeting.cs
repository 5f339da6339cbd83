/*
 * Keeps the haven's saved gifts and island meeting story in step with the scene. Gift displays are
 * rebuilt per friend only when the latest saved gift changes. Crafting and island-mark reading are
 * timed sessions: a Begin method reserves a dragonette and records session fields, the per-frame
 * Update method ends the session as soon as its conditions fail, and after eight seconds it
 * applies the change to a JSON copy of the state. That copy replaces the live state and is saved
 * only if the change succeeds. End and Cancel methods release the dragonette in the same mode it
 * was reserved in, and the picnic properties gate picnics on every other occasion being idle.
 */
using System;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Friend slots 1 to 7 are matched against the latest saved gift; slot 0 of the visual
        /// arrays is never used. Art and sites load only once, because the flag is set before
        /// loading, so a missing asset logs one warning and is not reloaded on each call.
        /// </summary>
        private void UpdateGiftDisplays() {
            // Destroying the shared root also destroys every kept visual under it, so no per-slot
            // removal is needed.
            if (!OwnsCurrentSave) {
                ClearGiftDisplays();
                return;
            }
            if (!giftDisplayResourcesLoaded) {
                giftDisplayResourcesLoaded = true;
                giftDisplaySites = Resources.Load<HavenGiftDisplaySites>("HavenGiftDisplaySites");
                giftDisplayArt = Resources.Load<HavenGiftArtProfile>("HavenGiftArt");
                if (giftDisplaySites == null || !giftDisplaySites.IsValid || giftDisplayArt == null)
                    Debug.LogWarning("Haven kept-gift display sites/art missing; saved gifts remain intact.", this);
            }
            // The check repeats on every call because the load above runs only once.
            if (giftDisplaySites == null || !giftDisplaySites.IsValid || giftDisplayArt == null) return;
            for (int i = 1; i <= 7; i++) {
                var friend = (HavenFriend)i;
                var identity = FindCommunityFriend(friend);
                var recovery = identity == null ? null : identity.GetComponent<DragonetteRecoveryController>();
                var assignment = identity == null ? null : identity.GetComponent<DragonetteHomeAssignment>();
                HavenGiftDesign gift;
                // A friend with no saved residence, no niche, a niche index outside 0 to 6 or no
                // saved gift loses any visual in that slot.
                if (recovery == null || !recovery.HasSavedResidence ||
                    assignment == null || assignment.Domicile == null || assignment.Niche == null ||
                    assignment.NicheIndex < 0 || assignment.NicheIndex >= 7 ||
                    !state.TryGetLatestGift(friend, out _) ||
                    !state.TryGetLatestGift(friend, out gift)) {
                    RemoveKeptGift(i);
                    continue;
                }
                // Skipping a slot that already shows the same design keeps unchanged gifts from
                // being rebuilt on every call.
                if (keptGiftVisuals[i] != null && keptGiftDesigns[i] == gift) continue;
                RemoveKeptGift(i);
                var model = giftDisplayArt.Gift(gift);
                // With no model for this design the slot stays empty, and because its visual is
                // null the next call tries again.
                if (model == null) continue;
                // The root is created lazily. It goes under "Generated/Sanctuary" when the first
                // root named "Generated" has that child; otherwise it stays at the scene root.
                if (giftDisplayRoot == null) {
                    giftDisplayRoot = new GameObject("Kept community gifts");
                    SceneManager.MoveGameObjectToScene(giftDisplayRoot, gameObject.scene);
                    foreach (var root in gameObject.scene.GetRootGameObjects())
                        if (root.name == "Generated") {
                            var sanctuary = root.transform.Find("Sanctuary");
                            if (sanctuary != null) giftDisplayRoot.transform.SetParent(sanctuary, false);
                            break;
                        }
                }
                // Support gives a point in niche-local space. Its horizontal x and z, turned into
                // world space, become the outward direction the gift faces.
                var anchor = assignment.Niche.TransformPoint(giftDisplaySites.Support(assignment.NicheIndex));
                var localSupport = giftDisplaySites.Support(assignment.NicheIndex);
                var outward = assignment.Niche.TransformDirection(new Vector3(localSupport.x, 0f, localSupport.z));
                var visual = Instantiate(model, giftDisplayRoot.transform);
                visual.name = $"{friend} · kept {gift}";
                FitKeptGift(visual.transform, anchor, outward, gift, giftDisplayArt.ChimeDisplayStand, giftDisplayArt.DisplayShelf);
                keptGiftVisuals[i] = visual;
                keptGiftDesigns[i] = gift;
            }
        }

        /// <summary>
        /// Moves 0.8 along the flattened outward direction and 0.16 up. Example: anchor at the
        /// origin and outward (3,0,4) normalise to (0.6,0,0.8), giving (0.48,0.16,0.64). A purely
        /// vertical outward flattens to zero, and Unity normalises that to zero, so the result is
        /// anchor plus (0,0.16,0).
        /// </summary>
        public static Vector3 KeptGiftPoint(Vector3 anchor, Vector3 outward) {
            return anchor + Vector3.ProjectOnPlane(outward, Vector3.up).normalized * .8f + Vector3.up * .16f;
        }

        /// <summary>
        /// Takes the union of world-space renderer bounds, inactive ones included, while leaving
        /// out the "Gift display support" subtree so the shelf and stand never affect sizing.
        /// Throws when no other renderer exists.
        /// </summary>
        public static Bounds KeptArtworkBounds(Transform gift) {
            var support = gift.Find("Gift display support");
            var found = false; var bounds = new Bounds();
            foreach (var rendered in gift.GetComponentsInChildren<Renderer>(true)) {
                if (support != null && rendered.transform.IsChildOf(support)) continue;
                if (!found) { bounds = rendered.bounds; found = true; } else bounds.Encapsulate(rendered.bounds);
            }
            if (!found) throw new InvalidOperationException("Kept gift needs visible art.");
            return bounds;
        }

        /// <summary>
        /// Place, measure, shrink, re-measure, then shift. The artwork's largest side is capped at
        /// 0.65 and centred horizontally over the display point. Most gifts rest with their lowest
        /// bound 0.012 above that point, while a wind chime hangs with its top at 0.012 plus 0.72.
        /// The shelf and any stand are then added under a counter-scaled child, and all colliders
        /// are turned off.
        /// </summary>
        public static void FitKeptGift(Transform gift, Vector3 anchor, Vector3 outward,
            HavenGiftDesign design, GameObject chimeStand, GameObject shelf) {
            // Missing supports throw before the gift is moved at all.
            if (shelf == null || (design == HavenGiftDesign.WindChime && chimeStand == null))
                throw new InvalidOperationException("Kept gift needs its original display support.");
            var point = KeptGiftPoint(anchor, outward);
            // LookRotation needs a non-zero direction, so an outward vector shorter than 0.1
            // (squared length 0.01) leaves the rotation unset.
            gift.SetPositionAndRotation(point, outward.sqrMagnitude > .01f ? Quaternion.LookRotation(outward) : Quaternion.identity);
            var bounds = KeptArtworkBounds(gift);
            var maxSpan = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Example: a largest side of 1.3 multiplies the scale by 0.5, so that side becomes
            // 0.65.
            if (maxSpan > .65f) gift.localScale *= .65f / maxSpan;
            // Scaling happens about the pivot and moves the bounds, so they are measured again
            // before the offset is computed.
            bounds = KeptArtworkBounds(gift);
            // Example for a non-chime: point.y 1 and bounds.min.y 0.9 give a lift of 0.112, which
            // puts the bottom at 1.012.
            gift.position += new Vector3(point.x - bounds.center.x, point.y + .012f + (design == HavenGiftDesign.WindChime ? .72f : 0f) - (design == HavenGiftDesign.WindChime ? bounds.max.y : bounds.min.y), point.z - bounds.center.z);
            var support = new GameObject("Gift display support").transform;
            support.SetParent(gift, false);
            support.SetPositionAndRotation(anchor, gift.rotation);
            // Only the x component of lossy scale is divided out, so the shelf keeps its authored
            // size when the gift is scaled uniformly.
            support.localScale = Vector3.one / gift.lossyScale.x;
            Instantiate(shelf, support);
            if (design == HavenGiftDesign.WindChime) {
                var stand = Instantiate(chimeStand, support);
                // The stand is placed at the shelf height first, then raised or lowered so its
                // lowest renderer bound sits exactly at point.y plus 0.012.
                stand.transform.SetPositionAndRotation(point + Vector3.up * .012f, gift.rotation);
                var standBounds = stand.GetComponentsInChildren<Renderer>()[0].bounds;
                foreach (var rendered in stand.GetComponentsInChildren<Renderer>()) standBounds.Encapsulate(rendered.bounds);
                stand.transform.position += Vector3.up * (point.y + .012f - standBounds.min.y);
            }
            // Passing true also reaches inactive children, so colliders on the art, shelf and
            // stand are all disabled.
            foreach (var collision in gift.GetComponentsInChildren<Collider>(true)) collision.enabled = false;
        }

        private void RemoveKeptGift(int index) {
            // Deactivating before Destroy hides the object in the current frame, because Unity
            // destroys it only at the end of the frame. The stored design is left in place, but
            // the reuse check also needs a live visual, so it cannot skip a rebuild.
            if (keptGiftVisuals[index]) { keptGiftVisuals[index].SetActive(false); Destroy(keptGiftVisuals[index]); }
            keptGiftVisuals[index] = null;
        }

        private void ClearGiftDisplays() {
            // Kept visuals are children of the root, so one Destroy removes them; the slots are
            // then nulled.
            if (giftDisplayRoot) { giftDisplayRoot.SetActive(false); Destroy(giftDisplayRoot); }
            giftDisplayRoot = null;
            for (int i = 0; i < keptGiftVisuals.Length; i++) keptGiftVisuals[i] = null;
        }

        /// <summary>
        /// True only during a volcano session that was begun as a journey activity, and only for
        /// the dragonette that was reserved.
        /// </summary>
        public bool IsKeepsakeCraftingParticipant(DragonetteRecoveryController resident) => IsCraftingGift && craftingVolcano && craftingJourney && craftingRecovery == resident;

        public bool IsCraftingGift => craftingFriend != null;

        /// <summary>
        /// Public requests always take the workshop path; the volcano flag is false here.
        /// </summary>
        public bool TryBeginGiftCrafting(HavenFriend recipient, HavenGiftDesign design, HavenGiftReason reason) {
            return BeginGiftCrafting(recipient, design, reason, false);
        }

        /// <summary>
        /// Any active occasion, a paused game, an undefined friend or reason, a None reason or an
        /// active journey story refuses the request. On the workshop path StonePath is always
        /// refused, and WarmStone is accepted only when the FirstVolcanoTrip memory exists and no
        /// stones are available. The volcano path defers to the state's own check for today's date.
        /// </summary>
        private bool BeginGiftCrafting(HavenFriend recipient, HavenGiftDesign design, HavenGiftReason reason, bool volcano) {
            if (!OwnsCurrentSave || IsSharingFamilyGift || IsSharingIslandPicnic || Time.timeScale <= 0f ||
                IsGaleGatheringActive || IsSharingQuietCompany || IsCraftingGift ||
                IsPlantingGarden || !Enum.IsDefined(typeof(HavenFriend), recipient) ||
                !Enum.IsDefined(typeof(HavenGiftReason), reason) || reason == HavenGiftReason.None ||
                (volcano ? !state.CanCraftVolcanoKeepsake(recipient, design, clock.CalendarDate.TotalDays)
                    : !state.Workshop.CanCraft(design) ||
                      (design == HavenGiftDesign.StonePath || (design == HavenGiftDesign.WarmStone && (!state.HasMemory(HavenMemoryKind.FirstVolcanoTrip) || state.VolcanoKeepsake.AvailableStones > 0)))) ||
                HavenJourneyPartyController.HasActiveStory()) return false;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return false;
            foreach (var root in gameObject.scene.GetRootGameObjects())
                foreach (var friendIdentity in root.GetComponentsInChildren<DragonetteIdentity>(false)) {
                    // Every active identity in the scene is scanned. One named "Violet" who cannot
                    // share company is skipped and the search continues.
                    if (friendIdentity.DisplayName != "Violet") continue;
                    if (!CanShareCompany(friendIdentity, player.transform)) continue;
                    var friendRecovery = friendIdentity.GetComponent<DragonetteRecoveryController>();
                    // A journey reservation is used only for volcano crafting while she is
                    // following the player; otherwise she is reserved as a resident.
                    var journey = volcano && friendRecovery.IsFollowingPlayer;
                    if (!(journey ? friendRecovery.TryBeginJourneyActivity(this, friendIdentity.transform)
                                  : friendRecovery.TryBeginResidentActivity(this, friendIdentity.transform))) return false;
                    craftingFriend = friendIdentity; craftingRecovery = friendRecovery; craftingPlayer = player.transform;
                    craftingRecipient = recipient; craftingDesign = design; craftingReason = reason;
                    craftingVolcano = volcano;
                    craftingJourney = journey;
                    craftingStarted = Time.time;
                    friendIdentity.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Let's make this together.", 8f);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Each frame, the session ends if the save changes hands, a story starts, company is lost,
        /// a volcano keepsake leaves the haven or the reservation cannot hold near the player.
        /// After eight seconds the craft runs on a JSON copy, and only success replaces and saves
        /// the state. The session ends either way.
        /// </summary>
        private void UpdateGiftCrafting() {
            if (!IsCraftingGift) return;
            if (!OwnsCurrentSave || HavenJourneyPartyController.HasActiveStory() ||
                !CanShareCompany(craftingFriend, craftingPlayer) ||
                (craftingVolcano && !KeepsakeAtHaven(HavenFriend.Violet)) ||
                craftingRecovery == null || !craftingRecovery.HoldWithinResidentActivity(this, craftingPlayer.position)) {
                EndGiftCrafting();
                return;
            }
            if (Time.timeScale <= 0f || Time.time - craftingStarted < 8f) return;
            HavenOccasionsState updated;
            // If the round trip fails, nothing is crafted, yet the session still ends below.
            if (HavenOccasionsState.TryRead(state.ToJson(), out updated)) {
                if (craftingVolcano ? updated.CraftVolcanoKeepsake(craftingRecipient, craftingDesign, clock.CalendarDate.TotalDays)
                        : updated.Workshop.Craft(craftingRecipient, craftingDesign, craftingReason)) {
                    state = updated; SaveChanges();
                    craftingFriend.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Made with someone in mind.", 3f);
                }
            }
            EndGiftCrafting();
        }

        public void CancelGiftCrafting() {
            EndGiftCrafting();
        }

        /// <summary>
        /// Releases the reservation in the same mode it was taken. A journey release passes true
        /// only when this controller and the mountain party own the save and that party still
        /// contains Violet. Recipient, design and reason are not cleared; IsCraftingGift turns
        /// false once craftingFriend is null.
        /// </summary>
        private void EndGiftCrafting() {
            if (craftingRecovery) {
                if (craftingJourney)
                    craftingRecovery.EndJourneyActivity(this, OwnsCurrentSave && MountainParty != null &&
                        MountainParty.OwnsCurrentSave && MountainParty.State.Contains(HavenFriend.Violet));
                else
                    craftingRecovery.EndResidentActivity(this);
            }
            craftingFriend = null; craftingRecovery = null; craftingPlayer = null;
            craftingVolcano = craftingJourney = false;
        }

        public bool IsReadingIslandMark => readingIslandMark;

        public Transform IslandFindAnchor => markedFind == null ? null : markedFind.transform;
        public Transform IslandMeetingAnchor => meetingStone == null ? null : meetingStone.transform;

        private bool IslandStoriesAvailable => OwnsCurrentSave && MissionTimelineController.IsComplete("first-family-empty-nests");

        /// <summary>
        /// While the story is locked everything is torn down. The first call loads the sites and
        /// looks up the player, the friends and Glimmer's controller. The shoreline root, with the
        /// find and the stone, is built once. The find hides after it is found. An active reading
        /// is checked every frame and committed after eight seconds. The mission completion check
        /// runs on every call.
        /// </summary>
        private void UpdateIslandMeeting() {
            if (!IslandStoriesAvailable) {
                ClearIslandMeeting();
                return;
            }
            if (!meetingResourcesLoaded) {
                meetingResourcesLoaded = true;
                meetingSites = Resources.Load<HavenIslandMeetingSites>("HavenIslandMeetingSites");
                var player = GameObject.FindGameObjectWithTag("Player");
                meetingPlayer = player ? player.transform : null;
                // Index 0 is skipped, so each slot matches its HavenFriend value.
                for (int i = 1; i < meetingFriends.Length; i++) meetingFriends[i] = FindCommunityFriend((HavenFriend)i);
                var glimmer = meetingFriends[(int)HavenFriend.Glimmer];
                meetingGlimmer = glimmer ? glimmer.GetComponent<DragonetteRecoveryController>() : null;
                if (meetingSites == null || !meetingSites.IsValid)
                    Debug.LogWarning("Island meeting artwork/sites are unavailable; no discovery can be awarded.", this);
            }
            if (meetingSites == null || !meetingSites.IsValid || !meetingPlayer) return;
            if (!meetingRoot) {
                meetingRoot = new GameObject("Island meeting marks");
                SceneManager.MoveGameObjectToScene(meetingRoot, gameObject.scene);
                Transform generated = null;
                foreach (var root in gameObject.scene.GetRootGameObjects())
                    if (root.name == "Generated") { generated = root.transform; break; }
                // A missing "Generated" root or "Shoreline" child is created so the marks always
                // have a parent.
                if (!generated) { generated = new GameObject("Generated").transform; SceneManager.MoveGameObjectToScene(generated.gameObject, gameObject.scene); }
                var shoreline = generated.Find("Shoreline");
                if (!shoreline) { shoreline = new GameObject("Shoreline").transform; shoreline.SetParent(generated, false); }
                meetingRoot.transform.SetParent(shoreline, false);
                markedFind = Instantiate(meetingSites.MarkedFind, meetingSites.FindPoint, meetingSites.FindRotation, meetingRoot.transform);
                meetingStone = Instantiate(meetingSites.MeetingStone, meetingSites.StonePoint, meetingSites.StoneRotation, meetingRoot.transform);
                markedFind.name = "Pinewatch · the weathered meeting mark";
                meetingStone.name = "Birchrest · the matching meeting stone";
            }
            markedFind.SetActive(!state.IslandMeeting.Found);
            if (readingIslandMark) {
                // Glimmer is held at the stone when matching, at the spawned copy of the find when
                // interpreting, or at the player's position if that copy is gone.
                if (!ReadingCompanyPresent() || !meetingGlimmer.HoldWithinResidentActivity(this, readingMatch ? meetingSites.StonePoint : (readingFind ? readingFind.transform.position : meetingPlayer.position))) {
                    CancelIslandReading();
                    return;
                } else {
                    if (Time.timeScale <= 0f) return;
                    if (Time.time - readingStarted >= 8f) {
                        HavenOccasionsState updated;
                        if (HavenOccasionsState.TryRead(state.ToJson(), out updated)) {
                            // Only a match adds the IslandMeetingMark memory; an interpretation
                            // only updates the meeting progress.
                            if (readingMatch ? updated.IslandMeeting.Match(readingDay, readingCompany) : updated.IslandMeeting.Interpret(readingDay, readingCompany)) {
                                if (readingMatch) updated.Remember(HavenMemoryKind.IslandMeetingMark, readingDay, readingCompany);
                                state = updated; SaveChanges();
                                meetingGlimmer.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(
                                    readingMatch ? "The same welcome, across the water. Dragons came here to meet their friends."
                                                 : "Two shores, one welcome. Let us look for its other half on Birchrest.", 5f);
                            }
                        }
                        // The reading ends once the timer passes, whether or not the change was
                        // saved.
                        CancelIslandReading();
                    }
                }
            }
            // The IsComplete guard keeps the completion notice from being sent again on later
            // frames.
            if (state.IslandMeeting.Matched && MissionTimelineController.IsAccepted("haven-other-islands-answer") &&
                !MissionTimelineController.IsComplete("haven-other-islands-answer"))
                MissionTimelineController.NotifyMissionCompleted("haven-other-islands-answer");
        }

        /// <summary>
        /// The player must be within the given distance of the point. The point must lie more than
        /// 0.2 above the local water surface, and a point with no surface reading fails. The ground
        /// sampled under the player must be within 0.18 vertically. Example: surface 1.0 and
        /// point.y 1.15 fail, because 1.2 ≥ 1.15. With the player's own position and 0.01, the
        /// distance test always passes.
        /// </summary>
        private bool AtDrySupportedPoint(Vector3 point, float distance) {
            float surface;
            if (meetingPlayer == null || Vector3.Distance(meetingPlayer.position, point) > distance ||
                !LocalWaterSurface.TryGetSurfaceAt(point, out surface) || surface + .2f >= point.y) return false;
            Vector3 ground;
            return meetingGlimmer && meetingGlimmer.TryGetActivityGround(meetingPlayer.position, out ground, .3f) &&
                Mathf.Abs(ground.y - meetingPlayer.position.y) < .18f;
        }

        private bool FreeToRead => !IsSharingFamilyGift && !IsSharingIslandPicnic && !IsRestoringIsland && IslandStoriesAvailable && !IsGaleGatheringActive && !IsGaleThankYouActive &&
            !IsReadingMountainMarker && !IsCraftingGift && !IsSharingQuietCompany && !IsPlantingGarden && !HavenJourneyPartyController.HasActiveStory();
        /// <summary>
        /// The find must still be unfound, and the player must be standing dry within
        /// GreetingDistance of its site.
        /// </summary>
        public bool CanFindIslandMark => FreeToRead && !readingIslandMark && meetingSites && markedFind && !state.IslandMeeting.Found &&
            AtDrySupportedPoint(meetingSites.FindPoint, GreetingDistance);

        /// <summary>
        /// Returns a bitmask with bit 0 always set for the player and bit n set for HavenFriend
        /// value n. Journey companions count within 6 m, and Glimmer counts within GreetingDistance
        /// when includeGuide is true. Example: companions with values 2 and 5 nearby give 1 | 4 |
        /// 32 = 37.
        /// </summary>
        private int ActualMeetingCompany(bool includeGuide = true) {
            int company = 1;
            var journey = HavenJourneyPartyController.Active;
            if (journey && journey.OwnsCurrentSave)
                foreach (var friend in journey.State.Companions) {
                    var identity = meetingFriends[(int)friend];
                    if (identity && Vector3.Distance(identity.transform.position, meetingPlayer.position) <= 6f) company |= 1 << (int)friend;
                }
            if (includeGuide && meetingGlimmer && Vector3.Distance(meetingGlimmer.transform.position, meetingPlayer.position) <= GreetingDistance)
                company |= 1 << (int)HavenFriend.Glimmer;
            return company;
        }

        public bool TryFindIslandMark() {
            HavenOccasionsState updated;
            // The find is applied to a JSON copy, so a refused find leaves the live state
            // untouched.
            if (Time.timeScale <= 0f || !CanFindIslandMark || !HavenOccasionsState.TryRead(state.ToJson(), out updated)) return false;
            // The find is recorded without counting Glimmer as company.
            if (!updated.IslandMeeting.Find(clock.CalendarDate.TotalDays, ActualMeetingCompany(false))) return false;
            state = updated; SaveChanges(); markedFind.SetActive(false);
            return true;
        }

        /// <summary>
        /// Glimmer must be reachable, unassigned, not moving through trees and grounded within
        /// 0.18. With reserved true she must already be in a resident activity, as during a
        /// reading; with false she must be free, as before one starts.
        /// </summary>
        private bool GlimmerPresent(bool reserved) {
            Vector3 ground;
            if (!meetingGlimmer || !CanShareCompany(meetingGlimmer.Identity, meetingPlayer) ||
                meetingGlimmer.HasActiveAssignment || meetingGlimmer.IsTreeTraversalActive ||
                !meetingGlimmer.TryGetActivityGround(meetingGlimmer.transform.position, out ground, .3f) ||
                Mathf.Abs(ground.y - meetingGlimmer.transform.position.y) > .18f) return false;
            return reserved ? meetingGlimmer.IsPerformingResidentActivity : !meetingGlimmer.IsPerformingResidentActivity;
        }

        /// <summary>
        /// Counts bits 1 to 7 only, so the player's bit 0 is ignored. Example: mask 0b10110111 has
        /// bits 1, 2, 4, 5 and 7 set, making 5, which is over the limit of 3.
        /// </summary>
        private bool ReadingCompanyFits() {
            int company = ActualMeetingCompany(true), count = 0;
            for (int i = 1; i <= 7; i++) if ((company & (1 << i)) != 0) count++;
            return count <= 3;
        }

        /// <summary>
        /// Interpreting needs the find collected and not yet interpreted. Matching needs it
        /// interpreted but not matched, with the player standing dry near the stone. Both need the
        /// player on dry ground, a small enough party and a free, grounded Glimmer.
        /// </summary>
        public bool CanReadIslandMark(bool match) {
            return meetingPlayer && meetingGlimmer && meetingSites && FreeToRead && !readingIslandMark && state.IslandMeeting.Found &&
                ReadingCompanyFits() && AtDrySupportedPoint(meetingPlayer.position, .01f) &&
                (match ? state.IslandMeeting.Interpreted && !state.IslandMeeting.Matched && meetingSites &&
                         AtDrySupportedPoint(meetingSites.StonePoint, GreetingDistance) : !state.IslandMeeting.Interpreted) &&
                GlimmerPresent(false);
        }

        /// <summary>
        /// The step is first tried on a throwaway JSON copy to confirm it would succeed. The real
        /// commit happens in UpdateIslandMeeting after eight seconds, using the day and company
        /// recorded here. A match is refused while the last meeting memory is dated after today.
        /// Interpreting also needs ground midway between the player and Glimmer for the spawned
        /// copy of the find.
        /// </summary>
        public bool TryBeginIslandReading(bool match) {
            HavenOccasionsState updated;
            if (Time.timeScale <= 0f) return false;
            if (match && state.LastMemoryDay(HavenMemoryKind.IslandMeetingMark) > clock.CalendarDate.TotalDays) return false;
            if (!CanReadIslandMark(match) || !HavenOccasionsState.TryRead(state.ToJson(), out updated)) return false;
            int company = ActualMeetingCompany(); int day = clock.CalendarDate.TotalDays;
            if (!(match ? updated.IslandMeeting.Match(day, company) : updated.IslandMeeting.Interpret(day, company))) return false;
            var between = Vector3.Lerp(meetingPlayer.position, meetingGlimmer.transform.position, .5f);
            Vector3 drySpot;
            if (!match && !meetingGlimmer.TryGetActivityGround(between, out drySpot, .3f)) return false;
            // This records which release CancelIslandReading must use.
            readingInvitedGlimmer = meetingGlimmer.State == DragonetteRecoveryState.ResidentFollowing;
            if (!(readingInvitedGlimmer ? meetingGlimmer.TryBeginJourneyActivity(this, meetingGlimmer.transform)
                                        : meetingGlimmer.TryBeginResidentActivity(this, meetingGlimmer.transform))) return false;
            if (!match) {
                readingFind = Instantiate(meetingSites.MarkedFind, meetingRoot.transform);
                readingFind.name = "The kept island mark · reading with Glimmer";
                Vector3 floor; meetingGlimmer.TryGetActivityGround(between, out floor, .3f);
                // The copy takes only the player's yaw, so it lies flat facing the same way.
                readingFind.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, meetingPlayer.eulerAngles.y, 0f));
            }
            readingMatch = match; readingDay = day; readingCompany = company; readingStarted = Time.time; readingIslandMark = true;
            return true;
        }

        /// <summary>
        /// The reading stays valid only on the same day, with Glimmer still reserved, exactly the
        /// same company mask, the player on dry ground and, when matching, still near the stone.
        /// Any change cancels it.
        /// </summary>
        private bool ReadingCompanyPresent() {
            return OwnsCurrentSave && FreeToRead && clock.CalendarDate.TotalDays == readingDay && GlimmerPresent(true) &&
                ActualMeetingCompany() == readingCompany && AtDrySupportedPoint(meetingPlayer.position, .01f) &&
                (!readingMatch || AtDrySupportedPoint(meetingSites.StonePoint, GreetingDistance));
        }

        /// <summary>
        /// With no reading active, this only destroys any spawned copy and clears the flags.
        /// </summary>
        public void CancelIslandReading() {
            if (readingIslandMark && meetingGlimmer) {
                if (readingInvitedGlimmer) {
                    var journey = HavenJourneyPartyController.Active;
                    // The journey release passes true only when the active journey owns the save
                    // and still contains Glimmer.
                    meetingGlimmer.EndJourneyActivity(this, OwnsCurrentSave && journey && journey.OwnsCurrentSave &&
                        journey.State.Contains(HavenFriend.Glimmer));
                }
                else meetingGlimmer.EndResidentActivity(this);
            }
            if (readingFind) { readingFind.SetActive(false); Destroy(readingFind); readingFind = null; }
            readingIslandMark = false; readingInvitedGlimmer = false;
        }

        /// <summary>
        /// Restoration is cleared before the reading is cancelled and the root destroyed.
        /// Destroying the root also removes the find, the stone and any spawned copy. The loaded
        /// sites and the load flag are kept.
        /// </summary>
        private void ClearIslandMeeting() {
            ClearIslandRestoration();
            CancelIslandReading();
            if (meetingRoot) { meetingRoot.SetActive(false); Destroy(meetingRoot); }
            meetingRoot = null; markedFind = null; meetingStone = null;
        }

        public bool HasIslandMeetingContext => CanFindIslandMark || CanReadIslandMark(false) || CanReadIslandMark(true) || IsReadingIslandMark;

        /// <summary>
        /// Reading text is checked first, so it shows even before ownership is checked. Otherwise
        /// the text follows progress: not found, found, interpreted, matched.
        /// </summary>
        public string IslandMeetingText {
            get {
                if (IsReadingIslandMark) return readingMatch
                    ? "Glimmer: The arcs meet, just like the ones on your find. Stay with me while we read what the travelling dragons left."
                    : "Glimmer: These curves are two shores reaching toward each other. Give me a moment to read their story with you.";
                if (!OwnsCurrentSave) return string.Empty;
                if (!state.IslandMeeting.Matched) {
                    if (!state.IslandMeeting.Interpreted)
                        return state.IslandMeeting.Found
                            ? "A weathered piece from Pinewatch carries two curved marks. Bring it to nearby Glimmer and read it together."
                            : "A weathered piece bears a deliberate pair of curved marks. Keep it to ask Glimmer what they mean.";
                    return "Bring Glimmer to the matching stone on Birchrest. The journal compass keeps its direction.";
                }
                return "Glimmer remembers dragons crossing between these islands to meet. Violet and Rosie could help make this a place to return to.";
            }
        }

        private bool TryGetIslandMeetingHudPrompt(out GameplayHudPrompt prompt) {
            prompt = default;
            // A prompt is produced only while finding, reading or a reading in progress applies.
            if (!HasIslandMeetingContext) return false;
            prompt = new GameplayHudPrompt("The other island's answer", IslandMeetingText, "K", "Read together", 93, new Color(.8f, .91f, 1f));
            return true;
        }

        public bool IsSharingIslandPicnic => picnicAction != PicnicAction.None;

        public bool IsIslandPicnicParticipant(DragonetteRecoveryController resident) {
            return OwnsCurrentSave && IsSharingIslandPicnic && resident && picnicGuests.Contains(resident) && resident.IsPerformingResidentActivity;
        }

        /// <summary>
        /// Needs at least one completed restoration, valid restoration sites with their root built,
        /// and the camp party owning the save. Every other haven activity must be idle.
        /// </summary>
        private bool PicnicAvailable => OwnsCurrentSave && isActiveAndEnabled &&
            IslandStoriesAvailable && state.IslandRestoration.CompletedCount > 0 && restorationSites != null &&
            restorationSites.IsValid &&
            restorationRoot != null && FernParty != null && FernParty.OwnsCurrentSave &&
            !HavenJourneyPartyController.HasActiveStory() && !FernParty.IsCampActivityActive &&
            !FernParty.IsPractisingSwimming && !FernParty.IsReturningFromSwimmingPractice && !IsSharingPersonalTradition &&
            !IsGaleGatheringActive && !IsGaleThankYouActive && !IsRestoringIsland && !IsSharingFernPicnic &&
            !IsSharingQuietCompany && !IsCraftingGift && !IsPlantingGarden && !IsReadingIslandMark &&
            !mountainReading && !markerReading;

        /// <summary>
        /// The player must be within 9 m of the restoration centre, on supported ground, and
        /// grounded without swimming or flying.
        /// </summary>
        private bool NearPicnic => meetingPlayer != null && restorationSites != null && Vector3.Distance(meetingPlayer.position, restorationSites.Centre) <= 9f &&
            RestorationSupported(meetingPlayer) && meetingPlayer.TryGetComponent<WowDragonController>(out var player) &&
            player.IsOnGround && !player.IsSwimming && !player.IsFlying;
    }
}
