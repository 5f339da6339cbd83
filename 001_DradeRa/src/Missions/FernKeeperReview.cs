/*
 * Drives a scripted run of Fern's care progression and both cat recoveries inside the real game
 * scene. It runs only when the player is launched with the review flag followed by an output
 * folder. Install seeds save state before the first scene loads and spawns a persistent object.
 * That object's Start steps Run through a hand-managed enumerator stack, so nested steps such as
 * Accept and Capture run inline and any exception is caught in one place. Run shares the timeline,
 * arc, fern and player fields and re-fetches them after its reloads. Results go to the output
 * folder as Result.txt or Failure.txt plus PNG captures, and the process quits with exit code 0 or
 * 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Creatures.Moonlight;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Missions
{
    /// <summary>Temporary shipping-scene anti-fake review of Fern's two genuine stages.</summary>
    public sealed class FernKeeperReview : MonoBehaviour
    {
        /// <summary>
        /// The argument right after this flag is taken as the output directory.
        /// </summary>
        const string Argument = "-fernKeeperReview";
        /// <summary>
        /// Static because Install sets it before any instance exists; Start and Capture later write
        /// their files under it.
        /// </summary>
        static string output;
        /// <summary>
        /// These scene references are found in Run and looked up again after reloads, because a
        /// scene load destroys the old instances.
        /// </summary>
        MissionTimelineController timeline;
        FernKeeperArc arc;
        DragonetteRecoveryController fern;
        Transform player;
        /// <summary>
        /// Used for every reflection lookup here. It matches only non-public instance members, so a
        /// lookup that finds nothing returns null and the Invoke or SetValue that follows throws.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Every check goes through here. A false condition throws, and Start catches it, writes
        /// Failure.txt and exits with code 1. A true condition logs a PASS line, so Player.log
        /// shows how far the run got.
        /// </summary>
        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            Debug.Log("FERN_KEEPER_REVIEW PASS " + message);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // For example, with the arguments game, -fernKeeperReview and out, i is 1 and output
            // becomes out.
            string[] a = System.Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, Argument);
            // Without the flag, or with the flag as the last argument and no folder after it,
            // nothing is installed and the game starts normally.
            if (i < 0 || i + 1 >= a.Length) return;
            output = a[i + 1]; Directory.CreateDirectory(output);
            // The order matters: the save context is set first, then known progress is cleared,
            // and only then is the seed data written.
            DradeRaSave.BeginIsolatedContractTest("FernKeeper");
            DradeRaSave.ClearKnownProgress();
            // Every mission under Resources/Missions is marked complete except Fern's two stages
            // and the two cat missions, so only those four are left open.
            foreach (MissionDefinition d in Resources.LoadAll<MissionDefinition>("Missions"))
                if (!new[] { "fern-safe-to-grow", "fern-learning-to-care", "fern-moonlight-recovery", "gale-island-cat" }.Contains(d.MissionId))
                    SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + d.MissionId), 1);
            // The indices run from 0 to 6. That includes index 6, which Run later passes to
            // ResolveStage and matches as Fern's RecoveryOrder.
            for (int f = 0; f < 7; f++)
            { SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + f, 1); SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + f, 1); }
            // The hearth is pre-lit because the second Fern stage inspects a lit hearth.
            SyncedPlayerPrefs.SetInt(DradeRaSave.ColdHearthLitKey, 1);
            GameObject g = new GameObject("Fern Keeper Review");
            // DontDestroyOnLoad keeps this driver alive through the scene loads that Run performs.
            DontDestroyOnLoad(g); g.AddComponent<FernKeeperReview>();
        }

        IEnumerator Start()
        {
            // This keeps frames and real-time waits advancing when the window loses focus.
            Application.runInBackground = true;
            // A Unity coroutine disposes any nested Run enumerator when its
            // scene reload fails. Keep the whole test in one manual stack so
            // the real failure reaches Player.log before world unload.
            var stack = new System.Collections.Generic.Stack<IEnumerator>();
            // Run is the root. Any IEnumerator it yields, such as Accept or Capture, is pushed and
            // stepped here. Other yields (waits, AsyncOperation, null) are passed on to Unity.
            stack.Push(Run());
            bool failed = false;
            while (stack.Count > 0)
            {
                object yielded = null; bool moved = false;
                // MoveNext and Current both sit inside the try, so an exception at any nesting
                // depth reaches the single catch below.
                try { moved = stack.Peek().MoveNext(); if (moved) yielded = stack.Peek().Current; }
                catch (Exception ex)
                {
                    failed = true;
                    // Failure.txt is written before logging. The loop then breaks and the rest of
                    // the stack is abandoned.
                    File.WriteAllText(Path.Combine(output, "Failure.txt"), ex.ToString());
                    Debug.LogException(ex); break;
                }
                // When an enumerator finishes it is popped, so its caller resumes on the next
                // pass.
                if (!moved) { stack.Pop(); continue; }
                if (yielded is IEnumerator nested) stack.Push(nested); else yield return yielded;
            }
            // Result.txt is written only when no Require or other step threw.
            if (!failed)
                File.WriteAllText(Path.Combine(output, "Result.txt"), "PASS: actual shipping-scene Fern Newborn/Hatchling/Young progression, real meal consumption and shared rest; cats locked before Young, independent in both orders after Young; patient Moonlight greeting, fish/settle/carry/home; Sunny progress retained; reset clears both cats and care arc; HUD selection/claim for Fern actions and older Haven state with Sunny already complete. Controlled player/resident positioning, not manual travel.\n");
            Debug.Log("FERN_KEEPER_REVIEW " + (failed ? "FAIL" : "PASS"));
            // The exit code reports the outcome to whatever launched the player: 1 for a failure,
            // 0 for a pass.
            Application.Quit(failed ? 1 : 0);
        }

        /// <summary>
        /// Calls a parameterless non-public method on the current timeline by name, so it depends
        /// on timeline having been refreshed after the latest scene load.
        /// </summary>
        void Invoke(string method) { typeof(MissionTimelineController).GetMethod(method, Private).Invoke(timeline, null); }

        IEnumerator Accept(string id)
        {
            // Time.timeScale is forced back to 1 after Hide so that the scaled WaitForSeconds
            // calls later in Run keep advancing.
            Invoke("Hide"); Time.timeScale = 1f;
            Require(timeline.OfferMission(id), "offer " + id);
            Invoke("PrimaryAction");
            // The wait uses real time so it elapses regardless of timeScale before acceptance is
            // checked.
            yield return new WaitForSecondsRealtime(.65f);
            Require(MissionTimelineController.IsAccepted(id), "accept " + id);
        }

        /// <summary>
        /// Asserts that the HUD currently selects the arc and that the arc claims the context
        /// click, then returns the raw interaction result. Callers decide whether a false result
        /// counts as a failure.
        /// </summary>
        bool InteractThroughHud()
        {
            IGameplayHudSource source; GameplayHudPrompt prompt;
            Require(DradeRaplayHud.TryGetSelectedContext(out source, out prompt) && source == (IGameplayHudSource)arc, "HUD selects Fern keeper interaction");
            Require(DradeRaplayHud.TryClaimContextAction(arc), "Fern claims the HUD context click");
            return arc.TryInteract();
        }

        /// <summary>
        /// Disabling the controller components and making the body kinematic keeps the player where
        /// Move puts it.
        /// </summary>
        void HoldPlayer()
        {
            foreach (var c in player.GetComponents<WowDragonController>()) c.enabled = false;
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb) rb.isKinematic = true;
        }

        void Move(Transform actor, Vector3 position)
        {
            // Both the transform and the rigidbody are written and velocity is zeroed.
            // SyncTransforms then lets physics queries in the same frame see the new position.
            actor.position = position;
            Rigidbody rb = actor.GetComponent<Rigidbody>();
            if (rb) { rb.position = position; rb.linearVelocity = Vector3.zero; }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Poses the main camera at an offset from subject and renders a 1280x720 PNG, then puts
        /// everything back. With no viewOffset and distance 4, the camera sits at subject plus (4,
        /// 2.4, 4) and looks at a point 0.5 above it.
        /// </summary>
        IEnumerator Capture(string name, Transform subject, float distance, Vector3? viewOffset = null)
        {
            Camera camera = Camera.main;
            // With no main camera, no image is written and the step ends quietly.
            if (!camera) yield break;
            // All other behaviours on the camera are paused so they cannot move it during the
            // shot. UniversalAdditionalCameraData is left alone.
            var drivers = camera.GetComponents<MonoBehaviour>().Where(b => !(b is UniversalAdditionalCameraData)).ToArray();
            // Each driver's enabled state is saved so the finally block restores exactly what was
            // on before.
            bool[] enabled = drivers.Select(b => b.enabled).ToArray();
            Vector3 position = camera.transform.position; Quaternion rotation = camera.transform.rotation;
            foreach (var b in drivers) b.enabled = false;
            camera.transform.position = subject.position + (viewOffset ?? new Vector3(distance, distance * .6f, distance));
            camera.transform.LookAt(subject.position + Vector3.up * .5f);
            RenderTexture target = RenderTexture.GetTemporary(1280, 720, 24);
            Texture2D texture = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            RenderTexture previous = camera.targetTexture; RenderTexture active = RenderTexture.active;
            try
            {
                camera.targetTexture = target; camera.Render();
                RenderTexture.active = target; texture.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); texture.Apply();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), texture.EncodeToPNG());
                // In a built player a native screenshot is also taken. The camera's normal target
                // is restored first so the screen shows the posed view. Extra end-of-frame waits
                // give CaptureScreenshot time to write its file.
                if (!Application.isEditor)
                {
                    camera.targetTexture = previous; RenderTexture.active = active;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, name + "-Native.png"));
                    yield return new WaitForEndOfFrame(); yield return new WaitForEndOfFrame();
                }
            }
            finally
            {
                // Release the render target before any scene-load yield can escape Capture()'s finally block.
                camera.targetTexture = previous; RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(target); Destroy(texture);
                camera.transform.SetPositionAndRotation(position, rotation);
                // Drivers are null-checked because one may be destroyed during the yields above.
                for (int i = 0; i < drivers.Length; i++) if (drivers[i]) drivers[i].enabled = enabled[i];
            }
            yield return null;
        }

        IEnumerator Run()
        {
            // The scene is loaded only if it is not already active. The yielded AsyncOperation is
            // passed to Unity, which resumes Run once the load is done.
            if (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall") yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            float deadline = Time.realtimeSinceStartup + 60f;
            // Polls every frame for up to 60 real seconds until both the arc and a Player-tagged
            // object exist.
            while (!FindFirstObjectByType<FernKeeperArc>() || !GameObject.FindGameObjectWithTag("Player")) { if (Time.realtimeSinceStartup > deadline) throw new Exception("Fern scene startup timeout"); yield return null; }
            yield return new WaitForSecondsRealtime(2f);
            timeline = FindFirstObjectByType<MissionTimelineController>(); arc = FindFirstObjectByType<FernKeeperArc>();
            // Single throws unless exactly one recovery controller has RecoveryOrder 6.
            fern = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).Single(f => f.RecoveryOrder == 6);
            player = GameObject.FindGameObjectWithTag("Player").transform; HoldPlayer();
            // The same automation settings are applied to every social activity controller here
            // and again after the last reload.
            foreach (var kit in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None)) kit.ConfigureAutomation(false, 30, .4f, 12, 10);
            // While Fern is a Newborn, both cat missions must still be locked.
            Require(!MissionTimelineController.IsMissionUnlocked("gale-island-cat") && !MissionTimelineController.IsMissionUnlocked("fern-moonlight-recovery"), "both cats locked for Newborn Fern");
            Transform hearth = FindFirstObjectByType<HavenHearthProject>().LegacyHearthTransform;
            Vector3 spot = hearth.position + Vector3.right * 5f;
            // The spot is 5 units right of the hearth. It is snapped to the first non-trigger
            // surface within 30 units below a point 10 above it. If the ray misses, the unsnapped
            // spot is used.
            if (Physics.Raycast(spot + Vector3.up * 10, Vector3.down, out RaycastHit hit, 30, ~0, QueryTriggerInteraction.Ignore)) spot = hit.point + Vector3.up * .005f;
            // Fern's controller is disabled before she is moved and her private state is set
            // directly to ResidentResting.
            fern.enabled = false; Move(fern.transform, spot);
            typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(fern, DragonetteRecoveryState.ResidentResting);
            // The player stands 2 units beyond Fern, which is 7 units from the hearth.
            Move(player, spot + Vector3.right * 2f);
            yield return Accept("fern-safe-to-grow");
            // One fish is added and cooked so the first keeper interaction has a cooked meal to
            // serve.
            DradeRaSave.AddFish(1); Require(DradeRaSave.TryCookFish(), "cook Fern's welcome meal");
            Require(InteractThroughHud(), "feed Fern through her keeper story interaction"); yield return new WaitForSeconds(.5f);
            // The first HUD interaction fed Fern and this second one starts the shared rest. The
            // 13-second real-time wait covers the rest.
            Require(InteractThroughHud(), "start shared rest"); yield return new WaitForSecondsRealtime(13f);
            // The rest must both complete the mission and move stage 6 to Hatchling.
            Require(MissionTimelineController.IsComplete("fern-safe-to-grow") && DragonetteStageResolver.ResolveStage(6) == DragonetteDevelopmentStage.Hatchling, "rest grows Fern to Hatchling");
            Invoke("Hide"); Time.timeScale = 1f;
            // A Hatchling Fern must still keep the Sunny cat locked.
            Require(!MissionTimelineController.IsMissionUnlocked("gale-island-cat"), "Hatchling is not Young");
            yield return Accept("fern-learning-to-care");
            typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(fern, DragonetteRecoveryState.ResidentFollowing);
            // For the hearth inspection, Fern stands 2 units and the player 3 units right of the
            // hearth.
            Move(fern.transform, hearth.position + Vector3.right * 2f); Move(player, hearth.position + Vector3.right * 3f);
            Require(InteractThroughHud() && FernKeeperArc.HasCheckedWarmth, "inspect lit hearth with Fern");
            // This calls TryInteract directly, without the HUD, and expects it to fail while no
            // cooked fish is held.
            Require(!arc.TryInteract(), "shared meal requires actual cooked fish");
            // One frame is allowed to pass after cooking before the HUD-driven interaction.
            DradeRaSave.AddFish(1); Require(DradeRaSave.TryCookFish(), "cook shared meal"); yield return null;
            Require(InteractThroughHud() && MissionTimelineController.IsComplete("fern-learning-to-care"), "shared meal grows Fern to Young");
            Invoke("Hide"); Time.timeScale = 1f; yield return new WaitForSecondsRealtime(.65f);
            Require(DragonetteStageResolver.ResolveStage(6) == DragonetteDevelopmentStage.Young, "canonical Young stage reached");
            yield return Capture("Fern-Young", fern.transform, 4);

            // Three Haven missions are marked incomplete again to show that the cat unlocks do not
            // depend on them.
            foreach (string done in new[] { "haven-teach-wood-harvest", "haven-build-wood-rack", "haven-fallen-timber" })
                SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key("DradeRa.Mission.Complete." + done));
            Require(MissionTimelineController.IsMissionUnlocked("gale-island-cat") && MissionTimelineController.IsMissionUnlocked("fern-moonlight-recovery"), "both cats ready independently with unfinished hearth and wood campaigns");
            // Sunny runs first and then Moonlight. The Moonlight branch is recognised by the
            // MoonlightLife component on the cat.
            foreach (string id in new[] { "gale-island-cat", "fern-moonlight-recovery" })
            {
                yield return Accept(id);
                CabinCat cat = FindObjectsByType<CabinCat>(FindObjectsSortMode.None).Single(c => c.RecoveryMissionId == id);
                var life = cat.GetComponent<MoonlightLife>();
                // This is captured as a plain bool now. After the reload below, life still points
                // at the destroyed old component, and Unity's null check then treats it as false.
                bool moonlightRecovery = life;
                typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(fern, DragonetteRecoveryState.ResidentResting);
                if (life)
                {
                    Require(life.enabled, "native Moonlight life remains active before trust");
                    // These private fields on MoonlightLife are overwritten before the player is
                    // placed.
                    typeof(MoonlightLife).GetField("target", Private).SetValue(life, -1);
                    typeof(MoonlightLife).GetField("nextChoice", Private).SetValue(life, float.MaxValue);
                    // The first greeting from 7 units away must be refused. After an 8.5-second
                    // scaled wait, the greeting from the same spot must succeed.
                    Move(player, cat.Cat.position + Vector3.right * 7);
                    Require(!cat.TryInteract(), "Moonlight rejects impatient greeting");
                    yield return new WaitForSeconds(8.5f);
                }
                else Move(player, cat.Cat.position + Vector3.right * 2);
                Require(cat.TryInteract(), "greet " + id + " without travelling Fern"); yield return Capture(id + "-Greeting", cat.Cat, 2);
                yield return new WaitForSeconds(3.5f);
                // After the greeting, an interaction from 2 units away must fail while no fish is
                // held.
                Move(player, cat.Cat.position + Vector3.right * 2); Require(!cat.TryInteract(), "fish required before carrying " + id);
                // One frame passes after adding the fish so the HUD can update its selection.
                DradeRaSave.AddFish(1); yield return null;
                Require(DradeRaplayHud.TryGetSelectedContext(out IGameplayHudSource actionSource, out GameplayHudPrompt actionPrompt) && actionSource == (IGameplayHudSource)cat && actionPrompt.HasActionKey, "HUD selects actual cat feeding action " + id);
                Require(DradeRaplayHud.TryClaimContextAction(cat), "cat claims exclusive feed input " + id);
                // The fish count is recorded first so the check can prove exactly one fish was
                // used.
                int fish = DradeRaSave.FishInventory;
                Require(cat.TryInteract() && DradeRaSave.FishInventory == fish - 1, "one recovery fish consumed " + id);
                Require(cat.HasVisibleMeal, "species-matched visible recovery fish " + id);
                Require(!cat.TryInteract(), "eating wait enforced " + id);
                yield return Capture(id + "-Eating", cat.Cat, 1.5f);
                // Meal progress is recorded, then the private pause menu is opened for half a real
                // second. Progress may move by less than 0.001.
                float progress = cat.MealProgress;
                DradeRaplayHud pauseHud = FindFirstObjectByType<DradeRaplayHud>();
                pauseHud.GetType().GetMethod("SetPauseMenuOpen", Private).Invoke(pauseHud, new object[] { true });
                yield return new WaitForSecondsRealtime(.5f);
                Require(cat.HasVisibleMeal && Mathf.Abs(cat.MealProgress - progress) < .001f, "meal pauses with game " + id);
                pauseHud.GetType().GetMethod("SetPauseMenuOpen", Private).Invoke(pauseHud, new object[] { false });
                // After unpausing, the 4.5 scaled seconds must be enough for the meal to finish
                // and its visible fish to be removed.
                yield return new WaitForSeconds(4.5f);
                Require(!cat.HasVisibleMeal, "finished recovery fish removed " + id);
                Move(player, cat.Cat.position + Vector3.right * 2); Require(cat.TryInteract(), "pickup " + id); yield return null;
                yield return new WaitForEndOfFrame();
                // The camera offset is built from the player's axes so the carried cat is framed
                // from beside the player.
                yield return Capture(id + "-Carried", cat.Cat, 1.25f, player.right * 1.8f - player.forward * .5f + Vector3.up * .7f);
                if (life)
                {
                    // Moonlight only: the scene is reloaded mid-carry. MoonlightStage 2 and a
                    // disabled MoonlightLife must survive, so player and cat are fetched again.
                    yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                    yield return new WaitForSecondsRealtime(2f);
                    player = GameObject.FindGameObjectWithTag("Player").transform; HoldPlayer();
                    HoldPlayer();
                    cat = FindObjectsByType<CabinCat>(FindObjectsSortMode.None).Single(c => c.RecoveryMissionId == id);
                    Require(CabinCat.MoonlightStage == 2 && !cat.GetComponent<MoonlightLife>().enabled, "Moonlight carry and island-life handoff survive reload");
                }
                // Standing 2 units from the haven position and interacting must complete the
                // recovery mission.
                Move(player, cat.HavenPosition + Vector3.right * 2); Require(cat.TryInteract() && MissionTimelineController.IsComplete(id), "physical home arrival completes " + id); yield return Capture(id + "-Home", cat.Cat, 3);
                Invoke("Hide"); Time.timeScale = 1f; yield return new WaitForSecondsRealtime(.65f);
                if (moonlightRecovery)
                {
                    // Hunger is reset and raw fish set to 0 so the only food on hand is the cooked
                    // guppy. Cooked inventory must drop by exactly one.
                    typeof(CabinCat).GetField("hungerSeconds", Private).SetValue(cat, 0f);
                    SyncedPlayerPrefs.SetInt(DradeRaSave.FishInventoryKey, 0);
                    DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Guppy);
                    Move(player, cat.Cat.position + Vector3.right * 2);
                    yield return null;
                    int cooked = DradeRaSave.CookedFishInventory;
                    Require(cat.TryInteract() && cat.HasVisibleMeal && DradeRaSave.CookedFishInventory == cooked - 1, "Moonlight home cooked guppy is visible and paid once");
                    Require(!cat.TryInteract(), "Moonlight home repeat feed rejected");
                    yield return Capture("Moonlight-Home-Eating", cat.Cat, 1.5f, cat.Cat.forward * 1.5f + cat.Cat.right * .9f + Vector3.up * .65f);
                    yield return new WaitForSeconds(4f);
                    Require(!cat.HasVisibleMeal && !cat.IsHungry, "Moonlight home fish finishes and hunger clears");
                }
                // Finishing Sunny first must leave Moonlight unlocked.
                if (id == "gale-island-cat") Require(MissionTimelineController.IsMissionUnlocked("fern-moonlight-recovery"), "Sunny completion does not block Moonlight");
            }
            Invoke("Hide"); Time.timeScale = 1f;
            // After 12 real seconds, each cat must be active, within 31 units of its haven
            // position and have all skinned renderers drawing.
            yield return new WaitForSecondsRealtime(12f);
            foreach (CabinCat cat in FindObjectsByType<CabinCat>(FindObjectsSortMode.None))
            {
                Require(cat.Cat.gameObject.activeInHierarchy, "recovered cat active: " + cat.RecoveryMissionId);
                Require(Vector3.Distance(cat.Cat.position, cat.HavenPosition) < 31f, "both recovered cats remain at Haven: " + cat.RecoveryMissionId + " actual=" + cat.Cat.position);
                SkinnedMeshRenderer[] renderers = cat.Cat.GetComponentsInChildren<SkinnedMeshRenderer>();
                Require(renderers.Length > 0 && renderers.All(r => r.enabled && !r.forceRenderingOff), "recovered cat renderers enabled: " + cat.RecoveryMissionId);
                yield return Capture(cat.RecoveryMissionId + "-BothCatsHome", cat.Cat, 3);
            }
            // The scene is reloaded again and the shared references are fetched fresh.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            timeline = FindFirstObjectByType<MissionTimelineController>(); arc = FindFirstObjectByType<FernKeeperArc>();
            fern = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).Single(f => f.RecoveryOrder == 6);
            player = GameObject.FindGameObjectWithTag("Player").transform; HoldPlayer();
            foreach (CabinCat cat in FindObjectsByType<CabinCat>(FindObjectsSortMode.None))
            {
                Vector3 point = cat.Cat.position;
                // Picks the first heightmap-drawing terrain whose XZ bounds contain the cat. First
                // throws if there is none. The cat's height must lie within 0.04 of that terrain's
                // height.
                Terrain terrain = Terrain.activeTerrains.First(t => t.drawHeightmap && point.x >= t.transform.position.x && point.z >= t.transform.position.z && point.x <= t.transform.position.x + t.terrainData.size.x && point.z <= t.transform.position.z + t.terrainData.size.z);
                float expected = terrain.SampleHeight(point) + terrain.transform.position.y;
                Require(Mathf.Abs(point.y - expected) < .04f, "both cats reload on terrain instead of branches: " + cat.RecoveryMissionId + " heightError=" + Mathf.Abs(point.y - expected));
                yield return Capture(cat.RecoveryMissionId + "-BothCatsReload", cat.Cat, 2);
            }
            GameObject wharf = GameObject.Find("Generated/Shoreline/Haven Coral Patchwork");
            // The patchwork must be active and have exactly three children.
            Require(wharf && wharf.activeInHierarchy && wharf.transform.childCount == 3, "wharf newer coral retained after both recoveries and reload");
            // A temporary empty object 7 units up and 7 units back serves as the camera subject.
            // Distance 30 gives an offset of (30, 18, 30).
            GameObject aerial = new GameObject("Wharf aerial review"); aerial.transform.position = wharf.transform.position + new Vector3(0, 7f, 7f);
            yield return Capture("Wharf-Aerial", aerial.transform, 30); Destroy(aerial);
            foreach (Renderer coral in wharf.GetComponentsInChildren<Renderer>())
            {
                Require(coral.enabled && !coral.forceRenderingOff, "wharf coral renderer enabled: " + coral.transform.parent.name);
                // Casts 60 units down from 30 above the renderer's centre and ignores the
                // patchwork's own colliders. The nearest remaining hit is the floor, and First
                // throws if nothing is hit.
                RaycastHit floor = Physics.RaycastAll(coral.bounds.center + Vector3.up * 30, Vector3.down, 60, ~0, QueryTriggerInteraction.Ignore).Where(h => !h.collider.transform.IsChildOf(wharf.transform)).OrderBy(h => h.distance).First();
                Vector3 point = floor.point;
                Terrain terrain = Terrain.activeTerrains.First(t => t.drawHeightmap && point.x >= t.transform.position.x && point.z >= t.transform.position.z && point.x <= t.transform.position.x + t.terrainData.size.x && point.z <= t.transform.position.z + t.terrainData.size.z);
                // The floor may sit at most 0.03 above the terrain height, and the coral's top
                // must stand more than 0.25 above that floor.
                Require(floor.point.y <= terrain.SampleHeight(point) + terrain.transform.position.y + .03f, "wharf sand preserves authored reef floor: " + coral.transform.parent.name);
                Require(coral.bounds.max.y - floor.point.y > .25f, "wharf coral exposed above sand: " + coral.transform.parent.name);
                GameObject view = new GameObject("Wharf coral review view"); view.transform.position = coral.bounds.center;
                yield return Capture("Wharf-" + coral.transform.parent.name, view.transform, 2f);
                Destroy(view);
            }
            // Accepted and complete flags are cleared for both cats so they can be redone in the
            // reverse order. A mission counts as done if it is already complete or if
            // CompleteMission returns true.
            foreach (var done in new[] { "gale-island-cat", "fern-moonlight-recovery" })
            {
                SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key("DradeRa.Mission.Accepted." + done));
                SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key("DradeRa.Mission.Complete." + done));
            }
            yield return Accept("fern-moonlight-recovery"); Require(MissionTimelineController.IsComplete("fern-moonlight-recovery") || timeline.CompleteMission("fern-moonlight-recovery"), "Moonlight completion permitted before Sunny"); Invoke("Hide"); Time.timeScale = 1f;
            yield return Accept("gale-island-cat"); Require(MissionTimelineController.IsComplete("gale-island-cat") || timeline.CompleteMission("gale-island-cat"), "Sunny completion permitted after Moonlight"); Invoke("Hide"); Time.timeScale = 1f;
            // Return to truly fresh t0 before exercising care-first reset.
            DradeRaSave.ClearKnownProgress();
            // After the clear, both cats and Fern's rest and meal flags must read as not done.
            Require(!CabinCat.IsHome && !CabinCat.MoonlightIsHome && !FernKeeperArc.HasRested && !FernKeeperArc.HasServedMeal, "new game clears separate cat and care progress");
            // Simulate a mature returning Haven state: older cats remain complete
            // while Fern is rebuilt through her own care requirements.
            foreach (MissionDefinition d in Resources.LoadAll<MissionDefinition>("Missions"))
                if (!new[] { "fern-safe-to-grow", "fern-learning-to-care", "fern-moonlight-recovery" }.Contains(d.MissionId))
                    SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + d.MissionId), 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete.gale-island-cat"), 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"), 3);
            // Fern's first stage is pre-accepted, so the rest of the run needs no Accept call.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted.fern-safe-to-grow"), 1);
            // Starting at 180 cooked fish, a single welcome meal should leave exactly 179.
            SyncedPlayerPrefs.SetInt(DradeRaSave.CookedFishInventoryKey, 180);
            for (int f = 0; f < 7; f++)
            { SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + f, 1); SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + f, 1); }
            // After this reload, the same placement as at the start is repeated against the seeded
            // older state.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            timeline = FindFirstObjectByType<MissionTimelineController>(); arc = FindFirstObjectByType<FernKeeperArc>();
            fern = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).Single(r => r.RecoveryOrder == 6);
            player = GameObject.FindGameObjectWithTag("Player").transform; HoldPlayer();
            foreach (var kit in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None)) kit.ConfigureAutomation(false, 30, .4f, 12, 10);
            Invoke("Hide"); Time.timeScale = 1f;
            hearth = FindFirstObjectByType<HavenHearthProject>().LegacyHearthTransform;
            spot = hearth.position + Vector3.right * 5f;
            if (Physics.Raycast(spot + Vector3.up * 10, Vector3.down, out hit, 30, ~0, QueryTriggerInteraction.Ignore)) spot = hit.point + Vector3.up * .005f;
            fern.enabled = false; Move(fern.transform, spot);
            typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(fern, DragonetteRecoveryState.ResidentResting);
            Move(player, spot + Vector3.right * 2f); yield return new WaitForSecondsRealtime(.65f);
            // Fern's first keeper interaction must spend exactly one cooked fish and record her
            // arrival feeds under index 6.
            Require(InteractThroughHud() && DradeRaSave.CookedFishInventory == 179 && DradeRaSave.HasCompletedArrivalFeeds(6), "older Haven state feeds Fern with exactly one cooked fish");
            Require(CabinCat.IsHome && MissionTimelineController.IsComplete("gale-island-cat"), "Fern welcome meal preserves already completed Sunny recovery");
            yield return null;
            // The second interaction starts the rest. After 13 real seconds Fern's stage must be
            // complete while Sunny stays home and complete.
            Require(InteractThroughHud(), "older Haven state can rest after Fern's meal"); yield return new WaitForSecondsRealtime(13f);
            Require(MissionTimelineController.IsComplete("fern-safe-to-grow") && CabinCat.IsHome && MissionTimelineController.IsComplete("gale-island-cat"), "older Haven state completes Fern's rest without rolling back Sunny");
        }
    }
}
