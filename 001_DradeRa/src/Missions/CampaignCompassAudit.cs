/*
 * Audits compass routing across the campaign by building a list of snapshot rows, each pairing a
 * mission id with a setup action and optional expected guidance text. For each row it rewrites
 * saved progress to a fixed baseline, applies the row's setup, waits two frames, reapplies it,
 * then asks three compass providers in turn for a target. A row passes when a provider routes to
 * an active target whose guidance contains the expected text, or, for paused rows, when no
 * provider routes but paused guidance resolves. Activity rows must also route to the activity's
 * own objective. Results go to Coverage.txt, Summary.txt and optional screenshots, and Run throws
 * at the end if any row failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Missions
{
    /// <summary>Routes count-gated scene activity, then requires the authored paused/active
    /// near-path suite to resolve; fully automatic stages may leave paused guidance absent.</summary>
    public static class CampaignCompassAudit
    {
        /// <summary>
        /// Reflection handle on the controller's private "state" field, which Follow writes
        /// directly; if the field is renamed, GetField returns null and the first Follow throws
        /// NullReferenceException.
        /// </summary>
        static readonly FieldInfo State = typeof(DragonetteRecoveryController)
            .GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Active recovery controllers in the loaded scene; refetched after the nest-0 scene reload
        /// because Follow must act on the new scene's instances.
        /// </summary>
        static DragonetteRecoveryController[] friends;

        /// <summary>
        /// One snapshot: apply may be null (baseline only), an empty expected skips the guidance
        /// text check, and paused inverts the routing rule so a passing row must have no active
        /// target.
        /// </summary>
        sealed class Row
        {
            public string mission, name, expected;
            public Action apply;
            public bool paused;
        }

        /// <summary>
        /// Keys are prefixed with "DradeRa." and passed through DradeRaSave.Key, so
        /// Set("Mission.Complete.x", 1) writes the save-scoped form of
        /// "DradeRa.Mission.Complete.x".
        /// </summary>
        static void Set(string key, int value) =>
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa." + key), value);

        /// <summary>
        /// Single throws unless exactly one active controller has the requested recovery order, so
        /// every order a row names must be present once in the scene.
        /// </summary>
        static void Follow(int order,
                           DragonetteRecoveryState state = DragonetteRecoveryState.ResidentFollowing) =>
            State.SetValue(friends.Single(f => f.RecoveryOrder == order), state);

        /// <summary>
        /// Rows pass int.MaxValue with one bit cleared; int.MaxValue &amp; ~(1 &lt;&lt; 16) leaves
        /// bits 0 to 30 set except bit 16, isolating activity 16 as the only cleared one.
        /// </summary>
        static void Mask(int mask) => SyncedPlayerPrefs.SetInt(
            DradeRaSave.CanonicalActivityMaskKey, mask);

        /// <summary>
        /// Both species queues are deleted so the two counts alone describe the fish inventory for
        /// the row.
        /// </summary>
        static void Food(int raw, int cooked)
        {
            SyncedPlayerPrefs.SetInt(DradeRaSave.FishInventoryKey, raw);
            SyncedPlayerPrefs.SetInt(DradeRaSave.CookedFishInventoryKey, cooked);
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.RawFishSpeciesQueueKey);
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.CookedFishSpeciesQueueKey);
        }

        /// <summary>Call only after LoadScene(CartoonDargonVerySmall).</summary>
        public static IEnumerator Run(string directory, bool screenshots)
        {
            // Every row overwrites acceptance, completion, inventory and companion keys, so the
            // run refuses any save whose active-mission key does not contain "ContractTest".
            if (!DradeRaSave.Key("DradeRa.Mission.Active")
                .Contains("ContractTest"))
                throw new InvalidOperationException(
                    "Campaign compass audit requires an isolated contract save.");
            Directory.CreateDirectory(directory);
            var timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            if (timeline == null)
                throw new InvalidOperationException("Mission timeline missing");
            // Disabling the timeline stops its Unity frame callbacks while rows force state; it is
            // re-enabled just before the final failure check.
            timeline.enabled = false;
            friends = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsInactive.Exclude);
            // Mission definitions supply the ids whose Accepted and Complete flags are rewritten
            // for every row.
            var defs = Resources.LoadAll<MissionDefinition>("Missions");
            // MissionOrder is a private static array; a mission's index in it is its campaign
            // position, and IndexOf gives -1 for ids not listed.
            var missionOrder = (string[])typeof(MissionTimelineController)
                .GetField("MissionOrder",
                    BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var rows = new List<Row>();
            void add(string mission, string name, Action apply = null,
                     string expected = "", bool paused = false) =>
                rows.Add(new Row { mission = mission, name = name,
                    apply = apply, expected = expected, paused = paused });
            // One row per activity id, each clearing only that id's mask bit; for id 3 the mask is
            // 0x7FFFFFF7.
            void addActivities(string mission, int[] ids) {
                foreach (int id in ids) { int captured = id;
                    add(mission, $"activity-{id}", () => Mask(int.MaxValue & ~(1 << captured))); }
            }
            // Coverage is authored mechanics, not repeated placeholder names
            // such as stage-0..stage-169.
            add("gale-find", "find-gale",
                () => Follow(0, DragonetteRecoveryState.Lost), "FIND GALE");
            // With Gale in the default following state the guidance must switch from finding to
            // returning her.
            add("gale-find", "return-gale",
                () => Follow(0), "RETURN GALE");
            // Six rows with 0 to 5 nest materials: (1 << count) - 1 gives 0, 0b1, 0b11 up to
            // 0b11111, the full mask the baseline restores, and Young and NestDelivered are
            // cleared.
            for (int count = 0; count <= 5; count++) { int captured = count;
                add("midnight-nest", "nest-" + count,
                    () => { Set("Dragonette.Gale.Young", 0);
                            Set("Dragonette.Gale.NestDelivered", 0);
                            Set("Dragonette.Gale.NestMaterialMask",
                                (1 << captured) - 1); }); }
            // The three inventory states select the next care step: no fish expects CATCH, one raw
            // fish COOK, one cooked fish FEED GALE.
            foreach (string stage in new[] { "gale-care", "gale-feast" }) {
                add(stage, "catch", () => Food(0, 0), "CATCH");
                add(stage, "cook", () => Food(1, 0), "COOK");
                add(stage, "feed",
                    () => Food(0, 1), "FEED GALE");
            }
            // Each family covers two consecutive recovery orders, 1 and 2 then 3 and 4, and the
            // name array is indexed by order, so order 3 is Blaze and order 4 Tide.
            foreach (var family in new (string world, int start)[] {
                ("gale-hatchling-friends", 1), ("gale-young-friends", 3)
            }) {
                for (int order = family.start; order <= family.start + 1; order++) {
                    int captured = order;
                    var name = new[] { "Gale", "Rosie", "Glimmer", "Blaze", "Tide" }[captured];
                    add(family.world, $"find-{name}", () => {
                        Follow(captured, DragonetteRecoveryState.Lost);
                        // Clears the resident flag under the assignment's niche index, while the
                        // baseline sets resident flags keyed by recovery order.
                        SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix +
                            friends.Single(f => f.RecoveryOrder == captured)
                                .Assignment.NicheIndex, 0); }, $"FIND {name.ToUpperInvariant()}");
                    add(family.world, $"return-{name}", () => {
                        Follow(captured);
                        SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix +
                            friends.Single(f => f.RecoveryOrder == captured)
                                .Assignment.NicheIndex, 0); }, $"RETURN {name.ToUpperInvariant()}");
                    // Feeding needs every activity done, a zero arrival feed count for this order,
                    // and one cooked fish in inventory.
                    add(family.world, $"feed-{name}", () => {
                        Mask(int.MaxValue);
                        Set($"Dragonette.ArrivalFeedCount.{captured}", 0);
                        Food(0, 1); }, $"FEED {name.ToUpperInvariant()}");
                }
                // Hatchling friends (start 1) own activities 0 and 1; young friends (start 3) own
                // 2 and 3.
                addActivities(family.world, family.start == 1 ? new[] { 0, 1 } : new[] { 2, 3 });
            }
            addActivities("rosie-glimmer-first-morning", new[] { 20, 21 });
            addActivities("rosie-glimmer-growth", new[] { 4, 5, 6, 7, 8, 9 });
            addActivities("rosie-glimmer-first-path", new[] { 22, 23, 24 });
            addActivities("rosie-glimmer-storm-night", new[] { 25, 26 });
            // Three storm-night rows step through the meal: table unplaced with activity 16
            // outstanding, table placed at the baseline hour as a paused DUSK visit, and table
            // placed at hour 19.
            add("rosie-glimmer-storm-night", "place-table", () => {
                Mask(int.MaxValue & ~(1 << 16)); SyncedPlayerPrefs.SetInt(
                    DradeRaSave.RosieGlimmerStormMealTablePlacedKey, 0); });
            add("rosie-glimmer-storm-night", "wait-dusk", () => {
                Mask(int.MaxValue & ~(1 << 16)); SyncedPlayerPrefs.SetInt(
                    DradeRaSave.RosieGlimmerStormMealTablePlacedKey, 1);
            }, "DUSK", true);
            add("rosie-glimmer-storm-night", "evening-meal", () => {
                Mask(int.MaxValue & ~(1 << 16)); SyncedPlayerPrefs.SetInt(
                    DradeRaSave.RosieGlimmerStormMealTablePlacedKey, 1);
                UnityEngine.Object.FindFirstObjectByType<FantasyDayNightController>()
                    .SetTimeOfDay(19f); });
            // Invite uses the baseline only, where every dragonette is resting and none is
            // following.
            add("gale-first-flight", "invite", null, "INVITE GALE");
            // Ring index 0 to 4 expects WIND RING 1 to 5; index 5 expects TRAINING PERCH, with
            // Gale following in every row.
            for (int index = 0; index <= 5; index++) { int captured = index;
                add("gale-first-flight", $"ring-or-perch-{index}", () => {
                    Follow(0); Set(
                        "Mission.FirstFlight.WindRing", captured); },
                    index >= 5 ? "TRAINING PERCH" : $"WIND RING {index + 1}"); }
            // Catch count 0 with Gale resting expects an invite; counts 0 to 2 with Gale following
            // expect CATCH FISH.
            add("gale-fishing-friends", "invite",
                () => Set("Dragonette.Gale.FishingLessonCatchCount", 0), "INVITE GALE");
            for (int count = 0; count < 3; count++) { int captured = count;
                add("gale-fishing-friends", $"catch-{count}",
                    () => { Follow(0); Set("Dragonette.Gale.FishingLessonCatchCount",
                        captured); }, "CATCH FISH"); }
            // At three catches the guidance depends on activity 10: outstanding expects BASKET,
            // every bit set expects HEARTH.
            add("gale-fishing-friends", "basket", () => {
                Set("Dragonette.Gale.FishingLessonCatchCount", 3);
                Mask(int.MaxValue & ~(1 << 10)); }, "BASKET");
            add("gale-fishing-friends", "meal", () => {
                Set("Dragonette.Gale.FishingLessonCatchCount", 3);
                Mask(int.MaxValue); }, "HEARTH");
            addActivities("first-family-empty-nests", new[] { 11, 12, 13, 14, 15 });
            // Orders 5 and 6 are lost then following with every activity done; FIND and RETURN are
            // the expected texts.
            foreach (int order in new[] { 5, 6 }) {
                add("first-family-empty-nests", $"find-{order}",
                    () => { Mask(int.MaxValue); Follow(
                        order, DragonetteRecoveryState.Lost);
                        SyncedPlayerPrefs.SetInt(DradeRaSave
                            .DragonetteResidentKeyPrefix + friends.Single(
                                f => f.RecoveryOrder == order)
                                .Assignment.NicheIndex, 0); }, "FIND");
                add("first-family-empty-nests", $"return-{order}",
                    () => { Mask(int.MaxValue); Follow(order);
                            SyncedPlayerPrefs.SetInt(DradeRaSave
                                .DragonetteResidentKeyPrefix + friends.Single(
                                    f => f.RecoveryOrder == order)
                                    .Assignment.NicheIndex, 0); }, "RETURN");
            }
            // Domestic work is exhaustive: every asset, every count-gated
            // stage (including the potentially active delivery pair), and the
            // two authored service turns verified in-engine.
            var columns = new[] {
                ("haven-fallen-timber", 1, 0, 3),
                ("haven-round-and-ready", 2, 3, 3),
                ("haven-hearth-we-share", 3, 6, 5)
            };
            // Each tuple is (mission, tier, first item, item count): items 0-2, 3-5 and 6-10 make
            // eleven, matching the 0x7ff delivered mask.
            foreach (var stage in columns) {
                // Tier 1 makes Gale follow and expects TRAVEL ALONE; later tiers keep everyone
                // resting and expect INVITE.
                add(stage.Item1, "companion", () => {
                    if (stage.Item2 == 1) Follow(0);
                }, stage.Item2 == 1 ? "TRAVEL ALONE" : "INVITE");
                for (int i = 0; i < stage.Item4; i++) {
                    // Item indices are global across tiers, so the third tier's first item is 6.
                    int item = stage.Item3 + i;
                    foreach (bool carrying in new[] { false, true })
                        // Carrying means the next visible turn is delivery even
                        // if the bundle count was just reached.
                        add(stage.Item1,
                        (carrying ? "deliver-" : "collect-") + item, () => {
                        // Tier 2 makes order 5 follow and tier 3 order 6.
                        if (stage.Item2 > 1) Follow(stage.Item2 == 2 ? 5 : 6);
                        SyncedPlayerPrefs.SetInt(
                            DradeRaSave.HearthObservationMaskKey,
                            stage.Item2 == 3 ? 0b1110000 : 0);
                        SyncedPlayerPrefs.SetInt(
                            DradeRaSave.HearthDeliveredMaskKey,
                            0x7ff & ~(1 << item));
                        SyncedPlayerPrefs.SetInt(
                            DradeRaSave.HearthCarriedItemKey,
                            carrying ? item : -1);
                    }, carrying ? "RETURN CARRIED" : "");
                }
                // Observation rows run with all eleven items delivered: tier 1 checks observation
                // 0, tier 2 checks 1 to 3, tier 3 checks 4 to 7, each clearing one bit of 0xff.
                foreach (int observation in stage.Item2 == 1 ? new[] { 0 } :
                    stage.Item2 == 2 ? new[] { 1, 2, 3 } : new[] { 4, 5, 6, 7 }) {
                    int captured = observation;
                    add(stage.Item1, "observe-or-fire-" + captured, () => {
                        if (stage.Item2 > 1) Follow(stage.Item2 == 2 ? 5 : 6);
                        SyncedPlayerPrefs.SetInt(
                            DradeRaSave.HearthDeliveredMaskKey, 0x7ff);
                        SyncedPlayerPrefs.SetInt(
                            DradeRaSave.HearthObservationMaskKey,
                            0xff & ~(1 << captured));
                    });
                }
                // Only tier 3 ends with a feast row, where everything is delivered and observed
                // and FEAST is expected.
                if (stage.Item2 == 3) add(stage.Item1, "serve-feast", () => {
                    Follow(6);
                    SyncedPlayerPrefs.SetInt(
                        DradeRaSave.HearthDeliveredMaskKey, 0x7ff);
                    SyncedPlayerPrefs.SetInt(
                        DradeRaSave.HearthObservationMaskKey, 0xff);
                }, "FEAST");
            }
            // Each wood mission is checked empty-handed (BUNDLE) and carrying (WOOD); the rack
            // counts as built only for the fill mission.
            foreach (string mission in new[] {
                "haven-ground-wood-pile", "haven-fill-wood-rack" })
                foreach (bool carry in new[] { false, true })
                    add(mission, carry ? "deliver" : "collect", () => {
                        Set("HavenDomestic.WoodCarried", carry ? 1 : 0);
                        Set("HavenDomestic.WoodRackBuilt",
                            mission == "haven-fill-wood-rack" ? 1 : 0);
                    }, carry ? "WOOD" : "BUNDLE");
            // Both Violet missions expect INVITE VIOLET with nobody following and have a row with
            // order 5 following; the teaching mission adds a post-lesson row expecting WOOD RACK.
            foreach (var mission in new[] {
                "haven-build-wood-rack", "haven-teach-wood-harvest"
            }) {
                add(mission, "invite", null, "INVITE VIOLET");
                add(mission, "with-violet", () => Follow(5));
                if (mission == "haven-teach-wood-harvest")
                    add(mission, "return-after-lesson", () => {
                        Follow(5); Set("HavenDomestic.WoodCollectedWithVioletCount", 1);
                        Set("HavenDomestic.TeachMissionVioletBaseline", 0);
                        Set("HavenDomestic.WoodRackBuilt", 1);
                    }, "WOOD RACK");
            }
            var review = new List<string>();
            int failed = 0;
            var cameraRef = Camera.main;
            // Every row starts from the same baseline, so rows stay independent of the order they
            // run in.
            foreach (var stage in rows) {
                foreach (var def in defs) {
                    // Missions before the row's mission are accepted and complete, its own is
                    // accepted only, and later ones neither; for a row at index 4, missions 0-3
                    // are complete and 4 is accepted.
                    int d = Array.IndexOf(missionOrder, def.MissionId);
                    int f = Array.IndexOf(missionOrder, stage.mission);
                    Set("Mission.Accepted." + def.MissionId, d <= f ? 1 : 0);
                    Set("Mission.Complete." + def.MissionId, d < f ? 1 : 0);
                }
                SyncedPlayerPrefs.SetString(
                    DradeRaSave.Key("DradeRa.Mission.Active"), stage.mission);
                // Baseline companions: every dragonette resting, resident and fed once, the nest
                // full and delivered.
                foreach (var f in friends) {
                    Follow(f.RecoveryOrder, DragonetteRecoveryState.ResidentResting);
                    SyncedPlayerPrefs.SetInt(
                        DradeRaSave.DragonetteResidentKeyPrefix +
                            f.RecoveryOrder, 1);
                    Set("Dragonette.ArrivalFeedCount." + f.RecoveryOrder, 1); }
                Set("Dragonette.Gale.NestDelivered", 1);
                Set("Dragonette.Gale.NestMaterialMask", 0b11111);
                // The all-celebrated flag is set only for missions placed after
                // first-family-empty-nests.
                SyncedPlayerPrefs.SetInt(DradeRaSave.AllDragonettesCelebratedKey,
                    Array.IndexOf(missionOrder, stage.mission) >
                        Array.IndexOf(missionOrder,
                            "first-family-empty-nests") ? 1 : 0);
                // Baseline inventory is five raw and five cooked fish, no activity done, nothing
                // carried, delivered or observed.
                Food(5, 5); Mask(0); SyncedPlayerPrefs.SetInt(
                    DradeRaSave.HearthCarriedItemKey, -1);
                SyncedPlayerPrefs.SetInt(DradeRaSave.HearthDeliveredMaskKey, 0);
                SyncedPlayerPrefs.SetInt(DradeRaSave.HearthObservationMaskKey, 0);
                foreach (string suffix in new[] {
                    "WoodCarried", "WoodRackBuilt", "WoodStock", "WoodDelivered",
                    "GroundMissionStartDelivered", "FillMissionStartDelivered",
                    "FillMissionStartingCredit", "WoodCollectedWithVioletCount",
                    "TeachMissionVioletBaseline", "WoodHarvestTaught" })
                    Set("HavenDomestic." + suffix, 0);
                Set("Dragonette.Gale.FishingLessonStarted", 1);
                Set("Dragonette.Gale.FishingMealServedMask", 0);
                SyncedPlayerPrefs.SetInt(DradeRaSave
                    .RosieGlimmerStormMealTablePlacedKey, 0);
                // Baseline hour is 11; only the evening-meal row moves the clock, to 19.
                UnityEngine.Object.FindFirstObjectByType<FantasyDayNightController>()
                    .SetTimeOfDay(11f);
                // Setup runs before the frame waits so scene objects read the forced keys, then
                // again after them so controller states stay forced once the scene has updated.
                stage.apply?.Invoke();
                // Only the nest-0 row reloads the scene, refetching the friends and camera that
                // the old scene owned.
                if (stage.mission == "midnight-nest" && stage.name == "nest-0") {
                    yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                    friends = UnityEngine.Object.FindObjectsByType<
                        DragonetteRecoveryController>(FindObjectsInactive.Exclude);
                    cameraRef = Camera.main;
                }
                // Two frames let scene components react to the rewritten keys before routing is
                // queried.
                yield return null;
                yield return null;
                stage.apply?.Invoke();
                // The flight course's private marker index is synced from saved progress and its
                // markers refreshed by reflection; a missing method still throws at Invoke.
                if (stage.mission == "gale-first-flight") {
                    var course = UnityEngine.Object.FindFirstObjectByType<GaleFirstFlightCourse>();
                    typeof(GaleFirstFlightCourse).GetField("currentMarkerIndex",
                        BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(course, GaleFirstFlightCourse.GetSavedProgress());
                    typeof(GaleFirstFlightCourse).GetMethod("RefreshMarkerVisibility",
                        BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(course, null);
                }
                GaleNestVisual.RefreshAll();
                // FindGameObjectWithTag returns null without a tagged Player, making this line
                // throw.
                var playerPosition = GameObject.FindGameObjectWithTag("Player")
                    .transform.position;
                // Providers are tried in order and || stops at the first success; when all fail,
                // target and guidance hold the last provider's outputs.
                bool routed =
                    MissionTimelineController.TryGetCompassTarget(out var target, out var guidance) ||
                    HavenDomesticLifeController.TryGetNextMissionTarget(
                        playerPosition, out target, out guidance) ||
                                HavenHearthProject.TryGetNextMissionTarget(
                                    playerPosition, out target, out guidance);
                bool pass = routed && target != null && target.gameObject.activeInHierarchy;
                // Paused visits intentionally have no active compass target.
                // The authored Near Path must still be visible and point at the
                // exact marker the completing action will reveal next.
                if (stage.paused) pass = !routed &&
                    MissionTimelineController.TryGetPausedCompassGuidance(out guidance);
                // Expected text is matched as a case-insensitive substring, so "RETURN GALE"
                // passes inside longer guidance.
                if (pass && !string.IsNullOrEmpty(stage.expected))
                    pass = guidance.IndexOf(stage.expected,
                        StringComparison.OrdinalIgnoreCase) >= 0;
                // Activity rows must route to that activity's own object: the id is parsed after
                // the nine-character "activity-" prefix ("activity-22" gives 22), and the activity
                // component, then a fire target, then the Rosie and Glimmer arc is consulted.
                if (pass && routed && stage.name.StartsWith("activity-")) {
                    int id = int.Parse(stage.name.Substring(9));
                    var activity = UnityEngine.Object.FindObjectsByType<CanonicalMissionActivity>(
                        FindObjectsInactive.Include).FirstOrDefault(a => a.ActivityId == id);
                    var fireTarget = UnityEngine.Object.FindObjectsByType<DragonFireTarget>(
                        FindObjectsInactive.Include).FirstOrDefault(a => a.ActivityId == id);
                    if (activity != null) pass =
                        activity.ObjectiveTarget == target;
                    else if (fireTarget != null) pass =
                        fireTarget.ObjectiveTarget == target;
                    else pass = RosieGlimmerHatchlingArc.TryGetCompassTarget(
                        new[] { id }, playerPosition, out var owner, out _) &&
                        owner == target;
                }
                string path = target == null ? "<none>" : PathOf(target);
                string line = $"{(pass ? "PASS" : "FAIL")} | {stage.mission} | {stage.name} | {guidance} | {path}";
                review.Add(line);
                Debug.Log($"CAMPAIGN_COMPASS {line}");
                // A failing row also logs every cooking fire's hierarchy path and active state.
                if (!pass) {
                    failed++;
                    foreach (var fire in UnityEngine.Object.FindObjectsByType<
                        DragonetteCookingFire>(FindObjectsInactive.Include))
                        Debug.Log($"COMPASS_FIRE_DIAGNOSTIC {stage.name} {PathOf(fire.transform)} active={fire.gameObject.activeInHierarchy}");
                }
                // Screenshots are taken for passing rows only; routed rows place the camera at
                // offset (8, 5, -8) looking at the target, paused rows keep the current view.
                if (screenshots && pass) {
                    if (routed) UnityEngine.Object.FindFirstObjectByType<ShippingHavenCompositionReview>()
                        .SetCompassReviewView(cameraRef, target.position + new Vector3(8, 5, -8),
                            target.position);
                    yield return new WaitForEndOfFrame();
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory,
                        $"{stage.mission}--{stage.name}.png"));
                }
            }
            // Coverage gets one line per row; Summary counts distinct missions, total rows and
            // failures.
            File.WriteAllLines(Path.Combine(directory, "Coverage.txt"), review);
            File.WriteAllText(Path.Combine(directory, "Summary.txt"),
                $"Missions={rows.Select(r=>r.mission).Distinct().Count()} snapshots={rows.Count} failures={failed}. Snapshot routing against actual scene providers, not a full player-input playthrough.\n");
            timeline.enabled = true;
            if (failed > 0) throw new InvalidOperationException(
                $"Campaign compass audit: {failed}/{rows.Count} failed; see Coverage.txt");
        }

        /// <summary>
        /// Builds a slash-separated path by recursing to the root, e.g. "Haven/Hearth/Marker".
        /// </summary>
        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
