/*
 * Runs the communal camp mission at one site. It loads the camp record for the active save slot
 * and walks the player through each step: collecting and delivering a timber pack, choosing the
 * site with Violet, two timed shared-work stages and a quiet-space check with Fern. It also keeps
 * the camp's scene art in step with the record. Update checks save ownership, runs the work timer
 * and routes the context button into TryInteract. TryGetHudPrompt and TryGetCompassTarget read the
 * same stage to show what comes next.
 */
using System;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed class MoonlightCommunalCampProject : MonoBehaviour, IGameplayHudSource
    {
        public const string MissionId = "moonlight-communal-camp";
        [SerializeField, Min(1f)] private float interactionDistance = 5f;
        [SerializeField, Min(1f)] private float sharedWorkSeconds = 8f;
        [SerializeField] private GameObject completedPrefab, timberPrefab, previewPrefab;
        [SerializeField] private Transform woodStore, quietSpace;
        /// <summary>
        /// The key and slot recorded at load time. OwnsCurrentSave compares them with the save's
        /// current values, so a slot switch idles this instance until ReloadCurrentSave runs again.
        /// </summary>
        private MoonlightCommunalCampState state; private string loadedKey; private int loadedSlot;
        private Transform player; private DragonetteRecoveryController violet, fern;
        /// <summary>
        /// placed, timbers, preview and deliveredPack are scene objects this component spawns and
        /// destroys. workStarted is the Time.time at which the current shared work began.
        /// </summary>
        private GameObject placed, timbers, preview, deliveredPack; private bool working; private float workStarted;
        public static MoonlightCommunalCampProject Active { get; private set; }
        public MoonlightCommunalCampState State => OwnsCurrentSave ? state : null;
        /// <summary>
        /// False whenever the record failed to load, so the entry points that check it do nothing
        /// for an unreadable record.
        /// </summary>
        public bool OwnsCurrentSave => state != null && loadedKey == DradeRaSave.MoonlightCommunalCampStateKey && loadedSlot == DradeRaSave.ActiveSlotIndex;
        /// <summary>
        /// Also requires Fern's recovery mission, so a complete record shows no finished camp until
        /// that mission is done.
        /// </summary>
        public bool IsComplete => OwnsCurrentSave && state.IsComplete && MissionTimelineController.IsComplete("fern-moonlight-recovery");
        public HavenActivityProp CampActivity => IsComplete && placed ? placed.GetComponent<HavenActivityProp>() : null;
        public Transform CampRoot => IsComplete && placed ? placed.transform : null;
        public bool IsSharingWork => working;
        public GameObject CompletedSource => completedPrefab;
        /// <summary>
        /// Prefers the live record when the active instance owns the save. Otherwise it reads the
        /// save directly, falling back to Unstarted when the record cannot be read.
        /// </summary>
        public static MoonlightCampBuildStage SavedStage => Active && Active.OwnsCurrentSave ? Active.state.Stage : MoonlightCommunalCampState.TryRead(DradeRaSave.LoadMoonlightCommunalCampState(), out var saved) ? saved.Stage : MoonlightCampBuildStage.Unstarted;
        public static bool HasQuietSpaceCheck => Active && Active.OwnsCurrentSave ? Active.state.QuietSpaceChecked : MoonlightCommunalCampState.TryRead(DradeRaSave.LoadMoonlightCommunalCampState(), out var saved) && saved.QuietSpaceChecked;
        public static bool HasSavedCompletion => SavedStage == MoonlightCampBuildStage.Complete;

        public void Configure(GameObject complete, GameObject frame, GameObject marker, Transform supplies, Transform quiet)
        {
            completedPrefab = complete; timberPrefab = frame; previewPrefab = marker; woodStore = supplies; quietSpace = quiet;
        }

        private IEnumerator Start()
        {
            // Validation and lookup happen one frame after Start begins, so references assigned
            // through Configure during that frame are seen.
            yield return null;
            if (!completedPrefab || !timberPrefab || !previewPrefab || !woodStore || !quietSpace) { Debug.LogError("Communal camp requires its validated art, frame, placement marker and Haven wood store.", this); enabled = false; yield break; }
            Active = this;
            var scene = gameObject.scene;
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            // Violet and Fern are this scene's recovery controllers with order 5 and 6, inactive
            // ones included. SingleOrDefault yields null when none matches and throws if several
            // do.
            violet = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<DragonetteRecoveryController>(true)).SingleOrDefault(r => r.RecoveryOrder == 5);
            fern = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<DragonetteRecoveryController>(true)).SingleOrDefault(r => r.RecoveryOrder == 6);
            ReloadCurrentSave();
        }

        public void ReloadCurrentSave()
        {
            // Running work and all spawned art are dropped first, so nothing from the previous
            // record survives the reload.
            EndSharedWork(); ClearVisuals();
            loadedKey = DradeRaSave.MoonlightCommunalCampStateKey; loadedSlot = DradeRaSave.ActiveSlotIndex;
            // On failure TryRead leaves state null, so OwnsCurrentSave turns false and the
            // component stays idle without writing the record back.
            if (!MoonlightCommunalCampState.TryRead(DradeRaSave.LoadMoonlightCommunalCampState(), out state)) { Debug.LogWarning("Unsupported communal camp record; preserving it without rebuilding or spending timber.", this); return; }
            RefreshVisuals();
        }

        private bool MissionActive => MissionTimelineController.IsAccepted(MissionId) && !MissionTimelineController.IsComplete(MissionId);
        private bool NearSite => player && Vector3.Distance(player.position, transform.position) <= interactionDistance;
        private bool NearWoodStore => player && woodStore && Vector3.Distance(player.position, woodStore.position) <= interactionDistance;
        private bool NeedsQuietCheck => OwnsCurrentSave && state.Stage == MoonlightCampBuildStage.TimberRaised && !state.QuietSpaceChecked;
        private bool NearQuietSpace => player && quietSpace && Vector3.Distance(player.position, quietSpace.position) <= interactionDistance;
        /// <summary>
        /// Fern counts only if settled, following, within two units of height and within
        /// interaction distance. Violet's check below does not require following.
        /// </summary>
        private bool FernNear => fern && fern.HasSavedResidence && fern.IsFollowingPlayer && player && Mathf.Abs(fern.transform.position.y - player.position.y) < 2f && Vector3.Distance(fern.transform.position, player.position) <= interactionDistance;
        private bool CompanionNear => violet && violet.HasSavedResidence && player && Mathf.Abs(violet.transform.position.y - player.position.y) < 2f && Vector3.Distance(violet.transform.position, player.position) <= interactionDistance;

        private void Update()
        {
            // A slot switch or unreadable record ends work and removes the art on every frame
            // until a reload.
            if (!OwnsCurrentSave) { if (working) EndSharedWork(); ClearVisuals(); return; }
            RefreshVisuals();
            // While paused, neither the work timer nor input is handled.
            if (Time.timeScale <= 0f) return;
            if (working)
            {
                // Work breaks off if the mission ends, the player leaves the site, Violet drifts
                // away or can no longer be held. Nothing is saved then.
                if (!MissionActive || !NearSite || !CompanionNear || !violet.HoldWithinResidentActivity(this, player.position)) { EndSharedWork(); return; }
                // With the default eight seconds, work begun at Time.time 10 finishes on the first
                // unpaused frame at or after 18.
                if (Time.time - workStarted >= sharedWorkSeconds) FinishSharedWork();
                return;
            }
            // Interaction fires only when the current prompt offers an action, so the prompt and
            // TryInteract must agree on what is possible.
            if (!MissionTimelineController.BlocksContextInput && DradeRaControls.ContextActionPressed && TryGetHudPrompt(out var prompt) && !string.IsNullOrEmpty(prompt.Action) && DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
        }

        public bool TryInteract()
        {
            if (!OwnsCurrentSave || !MissionActive || working || !MissionTimelineController.IsComplete("fern-moonlight-recovery")) return false;
            if (state.Stage == MoonlightCampBuildStage.SiteChosen && !state.TimberPackCollected)
            {
                // The change is made by DradeRaSave, so the record is reloaded from the save
                // rather than edited here.
                if (!NearWoodStore || !DradeRaSave.TryCollectCommunalCampTimberPack()) return false;
                ReloadCurrentSave(); return true;
            }
            if (state.Stage == MoonlightCampBuildStage.SiteChosen && !state.TimberPackDelivered)
            {
                if (!NearSite || !DradeRaSave.TryDeliverCommunalCampTimberPack()) return false;
                ReloadCurrentSave(); return true;
            }
            if (NeedsQuietCheck)
            {
                // Needs the player at the quiet space with Fern beside them. TryAdvance from
                // TimberRaised refuses until this check is saved.
                if (!NearQuietSpace || !FernNear || !state.TryConfirmQuietSpace()) return false;
                SaveState();
                fern.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("His little tipi stays his own. There is still room here to rest quietly.", 4f);
                return true;
            }
            if (!NearSite || !CompanionNear || !violet.IsFollowingPlayer) return false;
            if (state.Stage == MoonlightCampBuildStage.Unstarted)
            {
                // From Unstarted no extra condition applies, so this moves the record one stage on
                // before saving.
                state.TryAdvance(MoonlightCampBuildStage.Unstarted);
                SaveState();
                violet.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Room for everyone, and quiet for Moonlight.", 4f);
                return true;
            }
            if (state.Stage == MoonlightCampBuildStage.SiteChosen && !state.TimberPackDelivered) return false;
            // Violet must accept the journey activity before the timer starts. The stage at this
            // point selects her line.
            if (state.IsComplete || !violet.TryBeginJourneyActivity(this, transform)) return false;
            working = true; workStarted = Time.time;
            violet.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(state.Stage == MoonlightCampBuildStage.SiteChosen ? "Let's raise these timbers together." : "Help me spread the canvas.", sharedWorkSeconds);
            return true;
        }

        private void FinishSharedWork()
        {
            // A JSON round trip makes a separate copy, so the live record stays unchanged unless
            // the commit below succeeds.
            MoonlightCommunalCampState.TryRead(state.ToJson(), out var updated);
            var before = state.Stage;
            if (!updated.TryAdvance(before)) { EndSharedWork(); return; }
            // Leaving SiteChosen hands the advanced record to
            // DradeRaSave.TryCommitCommunalCampTimber and adopts it only if that returns true. A
            // refusal ends the work with the stage unchanged.
            if (before == MoonlightCampBuildStage.SiteChosen) { if (!DradeRaSave.TryCommitCommunalCampTimber(updated.ToJson())) { EndSharedWork(); return; } state = updated; }
            else if (before == MoonlightCampBuildStage.TimberRaised) { state = updated; SaveState(); }
            EndSharedWork(); RefreshVisuals();
            if (state.IsComplete) MissionTimelineController.NotifyMissionCompleted(MissionId);
        }

        /// <summary>
        /// ToJson throws InvalidOperationException for an inconsistent record, so in that case
        /// nothing is written.
        /// </summary>
        private void SaveState() { DradeRaSave.SaveMoonlightCommunalCampState(state.ToJson()); DradeRaSave.MarkProgress(); RefreshVisuals(); }
        /// <summary>
        /// Violet ends the journey activity normally while the save is still owned, and is
        /// otherwise released from the resident activity. When idle, this only resets the timer
        /// fields.
        /// </summary>
        private void EndSharedWork() { if (working && violet) { if (OwnsCurrentSave) violet.EndJourneyActivity(this, true); else violet.EndResidentActivity(this); } working = false; workStarted = 0f; }

        private void RefreshVisuals()
        {
            // The pack is refreshed before the ownership return, so it is also removed once the
            // save is no longer owned.
            RefreshDeliveredPack();
            if (!Application.isPlaying || !OwnsCurrentSave) return;
            // The local fern is the Fern-recovery-mission flag, not the controller field. The
            // finished camp, timber frame and preview all depend on it.
            bool fern = MissionTimelineController.IsComplete("fern-moonlight-recovery"), complete = IsComplete, inProgress = fern && state.Stage == MoonlightCampBuildStage.TimberRaised, showPreview = fern && MissionActive && !complete;
            // Because this runs every frame, each spawn is guarded by its null check and each
            // object is destroyed once its condition turns false.
            if (complete && !placed) { placed = Instantiate(completedPrefab, transform); placed.name = "Pinewatch Communal Camp"; }
            if (!complete && placed) { Destroy(placed); placed = null; }
            if (inProgress && !timbers) { timbers = Instantiate(timberPrefab, transform); timbers.name = "Shared Timber Frame"; }
            if (!inProgress && timbers) { Destroy(timbers); timbers = null; }
            if (showPreview && !preview) { preview = Instantiate(previewPrefab, transform); preview.name = "Communal Camp Placement Preview"; preview.GetComponent<MissionPreviewVisual>().ConfigureRuntimeMarker(-1, "A Camp We Make Together", MissionId, new Color(.45f, .85f, 1f)); }
            if (!showPreview && preview) { Destroy(preview); preview = null; }
        }

        private void ClearVisuals()
        {
            if (deliveredPack) Destroy(deliveredPack);
            deliveredPack = null;
            if (placed) Destroy(placed);
            if (timbers) Destroy(timbers);
            if (preview) Destroy(preview);
            placed = timbers = preview = null;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!OwnsCurrentSave || !MissionActive || state.IsComplete) return false;
            if (NeedsQuietCheck)
            {
                if (!NearQuietSpace) return false;
                prompt = new GameplayHudPrompt("Moonlight's quiet space", "Check his original small tipi and resting space with Fern.", FernNear ? DradeRaControls.ContextActionLabel : "", FernNear ? "Check the quiet space with Fern" : "", 136, new Color(.75f, .6f, .95f));
                return true;
            }
            if (state.Stage == MoonlightCampBuildStage.SiteChosen && !state.TimberPackCollected && NearWoodStore)
            {
                // Example: with 4 bundles stored, the prompt shows the stock but offers no action,
                // since 6 are needed. Carrying Haven wood also blocks collection.
                bool canCollect = !DradeRaSave.IsHavenWoodCarried && DradeRaSave.HavenWoodStock >= MoonlightCommunalCampState.TimberCost;
                string how = DradeRaSave.IsHavenWoodCarried ? "Stack the bundle you're carrying, then collect the camp timber pack." : $"Tie {MoonlightCommunalCampState.TimberCost} stored dry bundles into one pack for a single trip to Pinewatch. Stored: {DradeRaSave.HavenWoodStock}.";
                prompt = new GameplayHudPrompt("Timber for Pinewatch", how, canCollect ? DradeRaControls.ContextActionLabel : "", canCollect ? "Collect the timber pack" : "", 136, new Color(.75f, .6f, .95f));
                return true;
            }
            if (!NearSite) return false;
            string message, action = "";
            // Countdown example: eight-second work started 2.3 s ago shows ceil(5.7) = 6s.
            if (working) message = $"Stay beside Violet while we work together. {Mathf.CeilToInt(sharedWorkSeconds - (Time.time - workStarted))}s";
            else if (state.Stage == MoonlightCampBuildStage.SiteChosen && !state.TimberPackCollected) message = "Collect one timber pack from the Haven rack and bring it here in a single trip.";
            else if (state.Stage == MoonlightCampBuildStage.SiteChosen && !state.TimberPackDelivered) { message = "The timber pack is ready to place at the campsite."; if (DradeRaSave.IsCommunalCampTimberPackCarried) action = "Place the timber pack"; }
            else if (!CompanionNear || !violet.IsFollowingPlayer) message = "Invite Violet and meet her at the separate clearing. Moonlight's small tipi stays his own.";
            else if (state.Stage == MoonlightCampBuildStage.Unstarted) { message = "Violet found a clear site with room for the family and a quiet space for Moonlight."; action = "Choose the shared campsite with Violet"; }
            else if (state.Stage == MoonlightCampBuildStage.SiteChosen) { message = "Your timber pack is here. Stay beside Violet while you raise the platform and poles together."; action = "Raise the timbers with Violet"; }
            else { message = "The timbers are ready. Spread the large canvas together; Fern has kept Moonlight's quiet retreat comfortable."; action = "Spread the canvas with Violet"; }
            // An empty action yields an empty button label, which Update treats as nothing to do.
            prompt = new GameplayHudPrompt("A Camp We Make Together", message, action.Length > 0 ? DradeRaControls.ContextActionLabel : "", action, 136, new Color(.75f, .6f, .95f));
            return true;
        }

        public static bool TryGetCompassTarget(out Transform target, out string label)
        {
            target = null; label = "";
            if (!Active || !Active.OwnsCurrentSave || !Active.MissionActive) return false;
            if (Active.NeedsQuietCheck)
            {
                // Points to the quiet space once Fern is following, otherwise to Fern, or to
                // nothing when she is missing.
                target = Active.fern && Active.fern.IsFollowingPlayer ? Active.quietSpace : Active.fern ? Active.fern.transform : null;
                label = "FERN · MOONLIGHT'S QUIET SPACE";
            }
            else if (Active.state.Stage == MoonlightCampBuildStage.SiteChosen && !Active.state.TimberPackCollected)
            {
                target = Active.woodStore;
                label = "HAVEN RACK · COLLECT TIMBER PACK";
            }
            else if (Active.state.Stage == MoonlightCampBuildStage.SiteChosen && !Active.state.TimberPackDelivered)
            {
                target = Active.transform;
                label = "PINEWATCH · PLACE TIMBER PACK";
            }
            else if (!Active.violet || !Active.violet.IsFollowingPlayer)
            {
                target = Active.violet ? Active.violet.transform : null;
                label = "INVITE VIOLET · SHARED CAMP";
            }
            else
            {
                target = Active.preview ? Active.preview.transform : Active.transform;
                label = "PINEWATCH · OUR SHARED CAMP";
            }
            // Converts through UnityEngine.Object's bool operator, so a null or destroyed target
            // reports false.
            return target;
        }

        private void RefreshDeliveredPack()
        {
            // The pack lies at the site only between delivery and raising the timbers. After that,
            // the timber frame takes its place.
            bool wanted = OwnsCurrentSave && state.Stage == MoonlightCampBuildStage.SiteChosen && state.TimberPackDelivered;
            if (!wanted) { if (deliveredPack) Destroy(deliveredPack); deliveredPack = null; return; }
            if (deliveredPack) return;
            var art = HavenDomesticLifeController.StoredBundleArt;
            // Missing art only skips the visual. The saved delivery is left untouched and the next
            // refresh tries again.
            if (!art) { Debug.LogWarning("Delivered camp pack art is missing; preserve the saved delivery.", this); return; }
            deliveredPack = Instantiate(art, transform); deliveredPack.name = "Delivered Pinewatch Timber Pack";
            // Colliders are switched off so the decorative pack collides with nothing.
            foreach (var c in deliveredPack.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            var origin = transform.position - transform.right * 2f;
            // Casts 6 units down from 3 units above a point 2 units left of the site. It keeps
            // hits facing mostly upward (normal y over 0.7), within 1.5 units of the site's height
            // and not on characters, and takes the highest.
            var hit = Physics.RaycastAll(origin + Vector3.up * 3f, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore).Where(h => h.normal.y > .7f && Mathf.Abs(h.point.y - transform.position.y) < 1.5f && !CharacterCollisionPolicy.IsCharacterCollider(h.collider)).OrderByDescending(h => h.point.y).FirstOrDefault();
            // Without such ground the pack is removed. Since RefreshVisuals runs every frame,
            // placement is retried on the next one.
            if (!hit.collider) { Destroy(deliveredPack); deliveredPack = null; Debug.LogWarning("Delivered timber pack needs solid campsite ground; preserve the saved delivery.", this); return; }
            origin = hit.point;
            HavenCarriedWoodVisual.SeatOnGround(deliveredPack, origin, Quaternion.Euler(0f, transform.eulerAngles.y + 90f, 0f));
            deliveredPack.SetActive(true);
        }

        private void OnDisable() => EndSharedWork();
        private void OnDestroy() { EndSharedWork(); ClearVisuals(); if (Active == this) Active = null; }
    }
}
