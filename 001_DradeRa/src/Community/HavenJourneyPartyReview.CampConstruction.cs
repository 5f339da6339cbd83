/*
 * Drives the real scene through the shared Moonlight camp build, from an eligible but unbuilt save
 * to a finished camp, and asserts every stage with Require. VerifyCampConstruction teleports the
 * player and the two companions, fires the project's interactions and HUD context actions, stocks
 * and withdraws wood through DradeRaSave, and reloads the same scene several times to confirm what
 * persists. Wood stock, the carried-wood flag and the project record live in the save, so each
 * stage depends on the ones before it and the order can't be changed. It then yields to
 * VerifyIslandWoodPlacement for the loose-bundle placement checks. Last, it corrupts and restores
 * the project record and switches save scopes. Private members are reached by reflection using the
 * Private binding flags.
 */
namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Runs as a Unity coroutine. Each yield lets frames pass so HUD routing, physics and scene
        /// loads can settle before the next Require. It assumes a save where the Moonlight recovery
        /// is done and the camp is not built, which the first Require checks.
        /// </summary>
        private System.Collections.IEnumerator VerifyCampConstruction()
        {
            var project = DradeRa.Community.MoonlightCommunalCampProject.Active;
            // Unity objects convert implicitly to bool, so `project &&` is false when there is no
            // Active project or it has been destroyed.
            Require(project && project.OwnsCurrentSave && !project.IsComplete, "older eligible save keeps the shared camp unbuilt");
            // Enumerable.Single throws unless exactly one transform in the scene has this name.
            var tipi = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<UnityEngine.Transform>(UnityEngine.FindObjectsSortMode.None), t => t.name == "Moon and Wave Tipi");
            Require(tipi.localScale == UnityEngine.Vector3.one, "personal Moonlight recovery tipi retains original scale");
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            // The messages call the companion with RecoveryOrder 5 Violet. Single fails unless
            // exactly one controller has that order.
            var violet = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(UnityEngine.FindObjectsSortMode.None), r => r.RecoveryOrder == 5);
            // Puts the player a quarter unit above the project pivot and Violet two units to the
            // player's right, so both stand at the camp when she is invited.
            Move(player, project.transform.position + UnityEngine.Vector3.up * 0.25f);
            Move(violet.transform, player.position + UnityEngine.Vector3.right * 2f);
            Require(violet.TrySelectFromHud(), "actual companion invitation selects Violet");
            var timeline = UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>();
            var construction = System.Linq.Enumerable.Single(UnityEngine.Resources.LoadAll<DradeRa.Missions.MissionDefinition>("Missions"), d => d.MissionId == "moonlight-communal-camp");
            // TrackMission is private, so it is invoked by reflection and its boxed bool result is
            // cast and asserted. The second argument is a label string.
            Require((bool)typeof(DradeRa.Missions.MissionTimelineController)
                .GetMethod("TrackMission", Private)
                .Invoke(timeline, new object[] { construction, "construction contract review" }), "journal tracking accepts the post-recovery construction mission");
            // Hide is also private and is invoked on the same timeline instance.
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            // A real-time wait still passes if timeScale has been set to zero.
            yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
            DradeRa.UI.GameplayHudPrompt prompt;
            // A non-empty Action label shows that the project offers a usable prompt at the
            // clearing.
            Require(project.TryGetHudPrompt(out prompt) && prompt.Action.Length > 0, "real clearing exposes the construction action");
            DradeRa.UI.IGameplayHudSource source;
            DradeRa.UI.GameplayHudPrompt selectedPrompt;
            // ReferenceEquals proves that the HUD router picked this exact project instance and
            // not some other nearby source.
            Require(DradeRa.UI.DradeRaplayHud.TryGetSelectedContext(out source, out selectedPrompt)
                && object.ReferenceEquals(source, project) && selectedPrompt.Action.Length > 0,
                "construction is registered and selected by the real HUD context router");
            Require(DradeRa.UI.DradeRaplayHud.TryClaimContextAction(project),
                "construction owns the real single-press context action");
            // These outputs are declared early. storePrompt and controller are filled much later
            // in the flow.
            UnityEngine.Transform compass;
            DradeRa.UI.GameplayHudPrompt storePrompt;
            WowDragonController controller;
            string objective;
            Require(DradeRa.Community.MoonlightCommunalCampProject.TryGetCompassTarget(out compass, out objective)
                && compass, "active construction supplies a real compass target");
            // The completion fact is set to 0 and then back to 1 around TryInteract, which shows
            // that starting the build depends on this save key.
            string factId = DradeRaSave.Key("DradeRa.Mission.Complete.fern-moonlight-recovery");
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(factId, 0);
            Require(!project.TryInteract(), "construction cannot start before Moonlight recovery");
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(factId, 1);
            // With the fact restored, the first successful interaction moves the build to
            // SiteChosen.
            Require(project.TryInteract() && project.State.Stage == DradeRa.Community.MoonlightCampBuildStage.SiteChosen,
                "Violet and player choose the separate camp site");
            // No wood has been added in this flow yet, so the next step must be refused.
            Require(!project.TryInteract(), "missing timber cannot start raising the frame");
            DradeRaSave.BuildHavenWoodRack();
            Require(DradeRaSave.IsHavenWoodRackBuilt, "completed-story fixture uses the built rack with two free spaces");
            // Ten bundles go in, two rack stackings bring the stock to 12, and withdrawing the
            // pack leaves 6. The pack therefore costs six bundles.
            DradeRaSave.AddHavenWood(10);
            var domestic = UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.HavenDomesticLifeController>();
            // woodStore is read only so its position can appear in a failure message below.
            var store = (UnityEngine.Transform)typeof(DradeRa.Community.MoonlightCommunalCampProject)
                .GetField("woodStore", Private).GetValue(project);
            var rackAnchor = (UnityEngine.Transform)typeof(DradeRa.Missions.HavenDomesticLifeController)
                .GetField("interactionAnchor", Private).GetValue(domestic);
            // Standing at the rack's private interaction anchor should make the domestic
            // controller, not the project, own the HUD context.
            Move(player, rackAnchor.position + UnityEngine.Vector3.up * 0.25f);
            // Waits one frame so the HUD router can re-evaluate after the teleport.
            yield return null;
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
            // Opens the companion chooser through a private method to prove the rack action still
            // works while that panel is open.
            typeof(DradeRa.UI.DradeRaplayHud).GetMethod("SetNearbyChooserOpen", Private)
                .Invoke(hud, new object[] { true });
            // The screen centre serves as the world click point, and WantsPointerAt must return
            // false there.
            var takeClick = new UnityEngine.Vector2(UnityEngine.Screen.width * 0.5f, UnityEngine.Screen.height * 0.5f);
            Require(!(bool)typeof(DradeRa.UI.DradeRaplayHud).GetMethod("WantsPointerAt", Private)
                .Invoke(hud, new object[] { takeClick }),
                "open companion chooser leaves world clicks available");
            Require(DradeRaSave.TryCarryLooseHavenWood(), "ordinary loose bundle can be carried");
            Require(DradeRa.UI.DradeRaplayHud.TryGetSelectedContext(out source, out selectedPrompt)
                && ReferenceEquals(source, domestic), "rack action selected at actual anchor: source=" + source + ", action=" + selectedPrompt.Action + ", player=" + player.position + ", rack=" + rackAnchor.position + ", campStore=" + store.position);
            yield return Capture("RackStackWithCompanionPanel");
            // The first context action stacks the carried bundle: 10 + 1 = 11, and the carried
            // flag clears.
            Require(domestic.TryUseContextAction() && DradeRaSave.HavenWoodStock == 11
                && !DradeRaSave.IsHavenWoodCarried, "actual rack action fills first free space with chooser open");
            // A second call in the same frame must not take the bundle back off the rack, so the
            // stock stays at 11. The yield that follows moves on to a new frame.
            Require(!domestic.TryUseContextAction() && DradeRaSave.HavenWoodStock == 11,
                "same press cannot stack then take a bundle");
            yield return null;
            // Carrying and stacking again gives 11 + 1 = 12.
            Require(DradeRaSave.TryCarryLooseHavenWood() && domestic.TryUseContextAction()
                && DradeRaSave.HavenWoodStock == 12, "actual rack action fills second free space");
            typeof(DradeRa.UI.DradeRaplayHud).GetMethod("SetNearbyChooserOpen", Private)
                .Invoke(hud, new object[] { false });
            yield return null;
            // With the chooser closed, the project must offer a keyed prompt from the rack
            // approach.
            Require(project.TryGetHudPrompt(out storePrompt) && storePrompt.HasActionKey,
                "timber pack can be collected from the normal rack approach without entering the shelf");
            // Withdrawing the pack gives 12 − 6 = 6 and sets the pack flag. The next call must
            // fail because the pack is already carried.
            Require(project.TryInteract() && DradeRaSave.IsCommunalCampTimberPackCarried
                && DradeRaSave.HavenWoodStock == 6, "one physical timber pack withdraws six bundles at the rack");
            Require(!project.TryInteract(), "timber pack cannot be collected twice");
            yield return Capture("CarriedTimberPack");
            Move(player, project.transform.position + UnityEngine.Vector3.up * 0.25f);
            yield return null;
            // At the camp, the interaction delivers the pack and clears the carried state. The
            // stage stays SiteChosen, as the reload check below confirms.
            Require(project.TryInteract() && project.State.TimberPackDelivered
                && !DradeRaSave.IsHavenWoodCarried, "timber pack must be physically placed at the island camp");
            // Reloads the same scene. References from the old scene are no longer valid, so
            // project, player and violet are looked up again.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            project = DradeRa.Community.MoonlightCommunalCampProject.Active;
            player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            violet = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(UnityEngine.FindObjectsSortMode.None), r => r.RecoveryOrder == 5);
            // Delivery must survive the reload: the stage, the delivered flag, a stock of 6,
            // nothing carried, and a child named "Delivered Pinewatch Timber Pack" rebuilt under
            // the project.
            Require(project && project.State.Stage == DradeRa.Community.MoonlightCampBuildStage.SiteChosen
                && project.State.TimberPackDelivered && DradeRaSave.HavenWoodStock == 6
                && !DradeRaSave.IsHavenWoodCarried
                && System.Linq.Enumerable.Any(project.GetComponentsInChildren<UnityEngine.Transform>(), t => t.name == "Delivered Pinewatch Timber Pack"),
                "reload before raising the frame restores the paid delivered timber pack and its art");
            // Polls for up to 12 real seconds while Violet's tree traversal runs. The loop can
            // also end by timeout, so the Require after it checks the real outcome.
            float kitDepartureDeadline = UnityEngine.Time.realtimeSinceStartup + 12f;
            while (violet.IsTreeTraversalActive && UnityEngine.Time.realtimeSinceStartup < kitDepartureDeadline)
            {
                yield return null;
            }
            Require(!violet.IsTreeTraversalActive, "Violet finishes her restored departure before raising delivered timbers");
            Move(player, project.transform.position + UnityEngine.Vector3.up * 0.25f);
            Move(violet.transform, player.position + UnityEngine.Vector3.right * 2f);
            // Invites Violet only if the reload did not already restore her following the player.
            if (!violet.IsFollowingPlayer)
            {
                Require(violet.TrySelectFromHud(), "Violet rejoins delivered materials after reload");
            }
            yield return null;
            yield return Capture("DeliveredTimberPack");
            // Starting work after delivery sets IsSharingWork.
            Require(project.TryInteract() && project.IsSharingWork, "physical shared timber work begins after delivery");
            // A timeScale of 0 freezes scaled time while the real-time wait still passes. One real
            // second must bring no stage change and no extra wood spent.
            UnityEngine.Time.timeScale = 0f;
            yield return new UnityEngine.WaitForSecondsRealtime(1f);
            Require(project.State.Stage == DradeRa.Community.MoonlightCampBuildStage.SiteChosen
                && DradeRaSave.HavenWoodStock == 6, "pause neither advances construction nor spends additional wood");
            // Scaled time is restored first, then moving 12 units to the right must cancel the
            // shared work within one frame.
            UnityEngine.Time.timeScale = 1f;
            Move(player, project.transform.position + UnityEngine.Vector3.right * 12f);
            yield return null;
            Require(!project.IsSharingWork && DradeRaSave.HavenWoodStock == 6,
                "leaving work cancels without spending additional timber");
            Move(player, project.transform.position + UnityEngine.Vector3.up * 0.25f);
            Move(violet.transform, player.position + UnityEngine.Vector3.right * 2f);
            Require(project.TryInteract(), "interrupted work can restart");
            // This wait uses scaled time, so it depends on the timeScale of 1 restored above.
            // After it, the frame must stand at TimberRaised with the stock still 6.
            yield return new UnityEngine.WaitForSeconds(8.5f);
            Require(project.State.Stage == DradeRa.Community.MoonlightCampBuildStage.TimberRaised
                && DradeRaSave.HavenWoodStock == 6
                && !project.IsComplete, "shared timber work preserves the already-paid incomplete frame");
            // A second reload checks that the partly built frame is saved.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            project = DradeRa.Community.MoonlightCommunalCampProject.Active;
            Require(project && project.State.Stage == DradeRa.Community.MoonlightCampBuildStage.TimberRaised
                && DradeRaSave.HavenWoodStock == 6, "actual scene reload preserves paid partial construction");
            player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            // Violet is looked up again after the reload, and her restored departure is waited out
            // the same way.
            violet = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(UnityEngine.FindObjectsSortMode.None), r => r.RecoveryOrder == 5);
            float departureDeadline = UnityEngine.Time.realtimeSinceStartup + 12f;
            while (violet.IsTreeTraversalActive && UnityEngine.Time.realtimeSinceStartup < departureDeadline)
            {
                yield return null;
            }
            Require(!violet.IsTreeTraversalActive, "restored companion completes her actual tree departure before restarting work");
            Move(player, project.transform.position + UnityEngine.Vector3.up * 0.25f);
            Move(violet.transform, player.position + UnityEngine.Vector3.right * 2f);
            if (!violet.IsFollowingPlayer)
            {
                Require(violet.TrySelectFromHud(), "Violet rejoins after reload");
            }
            yield return null;
            // Finishing the canvas needs the quiet-space check, so the interaction must fail at
            // this point.
            Require(!project.TryInteract(), "canvas cannot finish before Fern checks Moonlight's quiet space");
            // The messages call the companion with RecoveryOrder 6 Fern.
            var fern = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(UnityEngine.FindObjectsSortMode.None), r => r.RecoveryOrder == 6);
            float fernReadyDeadline = UnityEngine.Time.realtimeSinceStartup + 20f;
            // Waits up to 20 real seconds for Fern to be idle, meaning no traversal, no resident
            // activity and no assignment. The failure message prints each flag and her state.
            while ((fern.IsTreeTraversalActive || fern.IsPerformingResidentActivity || fern.HasActiveAssignment) &&
                UnityEngine.Time.realtimeSinceStartup < fernReadyDeadline)
            {
                yield return null;
            }
            Require(!fern.IsTreeTraversalActive && !fern.IsPerformingResidentActivity && !fern.HasActiveAssignment,
                "Fern finishes resident activity before invitation (state=" + fern.State + ", traversal=" +
                fern.IsTreeTraversalActive + ", activity=" + fern.IsPerformingResidentActivity + ", assignment=" +
                fern.HasActiveAssignment + ")");
            // Fern is invited, then her tree departure gets up to 12 real seconds.
            Require(fern.TrySelectFromHud(), "Fern joins through the actual companion invitation (state=" +
                fern.State + ")");
            float fernDepartureDeadline = UnityEngine.Time.realtimeSinceStartup + 12f;
            while (fern.IsTreeTraversalActive && UnityEngine.Time.realtimeSinceStartup < fernDepartureDeadline)
            {
                yield return null;
            }
            Require(!fern.IsTreeTraversalActive, "Fern completes her tree departure before the quiet-space visit");
            // Single requires exactly one transform named "Moonlight Rest Anchor".
            var quietAnchor = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<UnityEngine.Transform>(UnityEngine.FindObjectsSortMode.None), t => t.name == "Moonlight Rest Anchor");
            Move(player, quietAnchor.position + UnityEngine.Vector3.up * 0.25f);
            Move(fern.transform, player.position + UnityEngine.Vector3.right * 2f);
            yield return null;
            // At the rest anchor, the HUD must still route to the project and the claim of the
            // context action must succeed.
            Require(DradeRa.UI.DradeRaplayHud.TryGetSelectedContext(out source, out selectedPrompt)
                && object.ReferenceEquals(source, project) && selectedPrompt.Action.Length > 0
                && DradeRa.UI.DradeRaplayHud.TryClaimContextAction(project),
                "Fern's quiet-space check owns the real HUD context action");
            // This interaction records QuietSpaceChecked in the project state.
            Require(project.TryInteract() && project.State.QuietSpaceChecked,
                "Fern physically checks the original tipi and quiet rest space");
            // Returns to the camp with Violet so the canvas work can resume.
            Move(player, project.transform.position + UnityEngine.Vector3.up * 0.25f);
            Move(violet.transform, player.position + UnityEngine.Vector3.right * 2f);
            yield return null;
            Require(project.TryInteract(), "canvas work resumes from saved timber frame and Fern's quiet-space check");
            // Polls for up to 12 real seconds until the project reports completion.
            float canvasDeadline = UnityEngine.Time.realtimeSinceStartup + 12f;
            while (!project.IsComplete && UnityEngine.Time.realtimeSinceStartup < canvasDeadline)
            {
                yield return null;
            }
            // A stock that is still 6 shows that finishing did not charge for timber again.
            Require(project.IsComplete && project.CampActivity && DradeRaSave.HavenWoodStock == 6,
                "canvas completion places the real camp without a second timber charge");
            Require(DradeRa.Missions.MissionTimelineController.IsComplete("moonlight-communal-camp"),
                "saved physical construction completes its journal objective");
            // A completed project must refuse any further interaction.
            Require(!project.TryInteract(), "once-only construction cannot repeat");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide", Private)
                .Invoke(timeline, null);
            // Resets timeScale before the reload.
            UnityEngine.Time.timeScale = 1f;
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            project = DradeRa.Community.MoonlightCommunalCampProject.Active;
            Require(project && project.IsComplete && project.CampActivity, "completed communal camp is restored after an actual reload");
            player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            // Frames the screenshot: the player is placed 14 units along the project's right and
            // 1.2 units up, turned toward the camp on the horizontal plane, with camera distance 8
            // and private yaw and pitch set to the player's heading and 15.
            Move(player, project.transform.position + project.transform.right * 14f + UnityEngine.Vector3.up * 1.2f);
            player.rotation = UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.ProjectOnPlane(
                project.transform.position - player.position, UnityEngine.Vector3.up));
            controller = player.GetComponent<WowDragonController>();
            controller.cameraDistance = 8f;
            typeof(WowDragonController).GetField("yaw", Private).SetValue(controller, player.eulerAngles.y);
            typeof(WowDragonController).GetField("pitch", Private).SetValue(controller, 15f);
            yield return Capture("CommunalCampBuilt");
            // Yielding the nested coroutine runs the island checks to completion. They reload the
            // scene, so the project is fetched again afterward.
            yield return VerifyIslandWoodPlacement(project);
            project = DradeRa.Community.MoonlightCommunalCampProject.Active;
            // Keeps the completed record as a string so it can be restored byte for byte later.
            string completedRecord = DradeRaSave.LoadMoonlightCommunalCampState();
            // A hand-built record with version 99 must be rejected: the project stops owning the
            // save, places no CampRoot, and leaves the stored string unchanged.
            string damaged = "{\"version\":99,\"stage\":3}";
            DradeRaSave.SaveMoonlightCommunalCampState(damaged);
            project.ReloadCurrentSave();
            yield return null;
            Require(!project.OwnsCurrentSave && !project.CampRoot
                && DradeRaSave.LoadMoonlightCommunalCampState() == damaged,
                "unsupported project records remain untouched and cannot place a free camp");
            // Saving the original string again and reloading must bring the completed camp back.
            DradeRaSave.SaveMoonlightCommunalCampState(completedRecord);
            project.ReloadCurrentSave();
            yield return null;
            Require(project.IsComplete, "restoring the valid record restores its completed camp");
            // Switches to a separate save scope and clears its progress. The project must own that
            // scope but show it as unbuilt.
            DradeRaSave.BeginIsolatedContractTest("CommunalCampOtherScope");
            DradeRaSave.ClearKnownProgress();
            project.ReloadCurrentSave();
            yield return null;
            Require(project.OwnsCurrentSave && !project.IsComplete && !project.CampRoot,
                "another save scope remains unbuilt");
            // Clears the other scope, then returns to reviewSaveScope, where the completed record
            // must still match the saved string.
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            project.ReloadCurrentSave();
            yield return null;
            Require(project.IsComplete
                && DradeRaSave.LoadMoonlightCommunalCampState() == completedRecord,
                "returning to the original save restores its independent completed camp");
        }

        /// <summary>
        /// Places a loose wood bundle on solid ground 12 units from the camp, refuses placement
        /// while the player is airborne, then picks the bundle up and puts it down again. It then
        /// checks the carried visual, the saved ground record, the model's tilt, the renderer
        /// height and persistence across a reload.
        /// </summary>
        private System.Collections.IEnumerator VerifyIslandWoodPlacement(
            DradeRa.Community.MoonlightCommunalCampProject project)
        {
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController controller = player.GetComponent<WowDragonController>();
            var clearing = project.transform.position + project.transform.right * 12f;
            // Casts 30 units down from 15 units above the point and ignores triggers. It keeps
            // only hits whose normal has y above 0.8 (slopes under about 37°) and that are not
            // character colliders, sorted highest first, so hits[0] is the top walkable surface.
            UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(
                clearing + UnityEngine.Vector3.up * 15f, UnityEngine.Vector3.down, 30f,
                UnityEngine.Physics.AllLayers, UnityEngine.QueryTriggerInteraction.Ignore);
            hits = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(hits, h => h.normal.y > 0.8f &&
                    !CharacterCollisionPolicy.IsCharacterCollider(h.collider)), h => h.point.y));
            Require(hits.Length != 0, "island bundle fixture locates actual solid clearing ground");
            clearing = hits[0].point;
            var domestic = UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.HavenDomesticLifeController>();
            // Six units above the ground, a 0.15-second wait leaves the player in the air.
            Move(player, clearing + UnityEngine.Vector3.up * 6f);
            yield return new UnityEngine.WaitForSecondsRealtime(0.15f);
            Require(!controller.IsOnGround && DradeRaSave.TryCarryLooseHavenWood(),
                "airborne island fixture carries ordinary wood");
            DradeRa.UI.GameplayHudPrompt airborne;
            // While airborne, the prompt must have no action key, the context action must fail,
            // and the bundle must stay carried.
            Require(domestic.TryGetHudPrompt(out airborne) && !airborne.HasActionKey
                && !domestic.TryUseContextAction() && DradeRaSave.IsHavenWoodCarried,
                "airborne wood placement explains landing and preserves the carried bundle");
            // Drops the player to 1.2 units above ground, waits up to 6 real seconds for
            // IsOnGround, then 0.6 more seconds to settle.
            Move(player, clearing + UnityEngine.Vector3.up * 1.2f);
            float deadline = UnityEngine.Time.realtimeSinceStartup + 6f;
            while (!controller.IsOnGround && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            Require(controller.IsOnGround, "real player settles on island ground before placing wood");
            Require(DradeRaSave.IsHavenWoodCarried,
                "island placement retains the ordinary carried bundle after landing");
            Require(domestic.TryUseContextAction() && !DradeRaSave.IsHavenWoodCarried,
                "actual island context action places ordinary wood on dry ground");
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            // FindObjectsInactive.Exclude counts only active bundles, and Single requires exactly
            // one.
            var bundle = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Missions.HavenDroppedWoodBundle>(
                UnityEngine.FindObjectsInactive.Exclude));
            DradeRa.UI.GameplayHudPrompt groundPrompt;
            Require(bundle.TryGetHudPrompt(out groundPrompt) && groundPrompt.HasActionKey,
                "placed wood has a real pickup action");
            string saved = DradeRaSave.LoadHavenGroundWood();
            // The final distance check after the reload compares against this first placement. The
            // second put-down must therefore land within 0.2 units of it.
            UnityEngine.Vector3 placed = bundle.transform.position;
            Require(bundle.TryUseContextAction() && DradeRaSave.IsHavenWoodCarried,
                "placed island bundle can be picked up once");
            // Calling again in the same frame must not pick up the same bundle a second time.
            Require(!bundle.TryUseContextAction(), "same click cannot pick up a bundle twice");
            yield return null;
            Require(domestic.TryUseContextAction(), "picked-up bundle can be put down again");
            // The record is read again after the second put-down, so this later string is the one
            // checked against the reload.
            saved = DradeRaSave.LoadHavenGroundWood();
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            bundle = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Missions.HavenDroppedWoodBundle>(UnityEngine.FindObjectsInactive.Exclude));
            // Reads the private visual field to confirm the carried art was hidden.
            var carriedVisual = (UnityEngine.GameObject)typeof(DradeRa.Missions.HavenCarriedWoodVisual)
                .GetField("visual", Private).GetValue(UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.HavenCarriedWoodVisual>());
            Require(!carriedVisual.activeSelf, "put-down bundle no longer appears attached to the player");
            HavenGroundWoodState state;
            // TryRead parses the saved string, and Single below requires exactly one recorded
            // bundle.
            Require(HavenGroundWoodState.TryRead(saved, out state), "placed wood has a valid persistent ground record");
            var renderers = bundle.GetComponentsInChildren<UnityEngine.Renderer>();
            // Compares only how far each forward vector points up, with a tolerance of 0.001. The
            // tilt must match the rack's stored bundle art, while yaw may differ.
            Require(UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(bundle.transform.forward, UnityEngine.Vector3.up)
                - UnityEngine.Vector3.Dot(DradeRa.Missions.HavenDomesticLifeController.StoredBundleArt.transform.forward,
                    UnityEngine.Vector3.up)) < 0.001f,
                "placed wood preserves the imported rack model orientation");
            // The lowest renderer bound must sit within 0.05 of the recorded y plus 0.02. For
            // example, a recorded y of 3.00 accepts a minimum between 2.97 and 3.07.
            Require(renderers.Length != 0 && System.Linq.Enumerable.Any(renderers, r => r.enabled && r.gameObject.activeInHierarchy)
                && UnityEngine.Mathf.Abs(System.Linq.Enumerable.Min(renderers, r => r.bounds.min.y)
                    - System.Linq.Enumerable.Single(state.Bundles).Position.y - 0.02f) < 0.05f,
                "actual placed wood renderers sit on the recorded island ground");
            yield return Capture("PlacedIslandWood");
            // After the reload, the ground record string must be unchanged and nothing should be
            // carried.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            Require(DradeRaSave.LoadHavenGroundWood() == saved && !DradeRaSave.IsHavenWoodCarried,
                "actual scene reload preserves placed island wood");
            bundle = System.Linq.Enumerable.Single(UnityEngine.Object.FindObjectsByType<DradeRa.Missions.HavenDroppedWoodBundle>(UnityEngine.FindObjectsInactive.Exclude));
            Require(UnityEngine.Vector3.Distance(bundle.transform.position, placed) < 0.2f,
                "placed wood restores its island position");
        }
    }
}
