/*
 * Runs an optional Halloween story at Haven in four ordered stages: grow and harvest pumpkins with
 * Rosie, place three carved lanterns with Glimmer, place three webs with Fern, then celebrate at
 * night with all three friends. One static instance holds a serializable State that is loaded from
 * SyncedPlayerPrefs under a per-save key and written back when it changes. Update advances pumpkin
 * growth, invites the friend the current stage needs, and forwards context-action presses to
 * TryInteract. TryInteract changes state, saves, and refreshes visuals. The HUD and compass read
 * the same state to point at the current target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Persistence;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    public sealed class HavenHalloweenMission : MonoBehaviour, IGameplayHudSource
    {
        public const string MissionId = "haven-little-spook";
        private const string SaveKey = "DradeRa.Halloween.V1";
        private const float InteractionRadius = 3.5f, CompanionRadius = 12f;
        /// <summary>
        /// Set by the first Awake; a later copy logs an error and disables itself, so every static
        /// property reads this one object.
        /// </summary>
        private static HavenHalloweenMission instance;
        [SerializeField] private MissionDefinition definition;
        [SerializeField] private Transform player;
        [SerializeField] private DragonetteRecoveryController rosie, glimmer, fern;
        [SerializeField, Min(5)] private float growthStageSeconds = 30f;
        [SerializeField] private Transform patch, celebration;
        [SerializeField] private GameObject[] vines, greenPumpkins, ripePumpkins, webs;
        [SerializeField] private Transform[] lanternSites, webSites;
        [SerializeField] private GameObject[] lanternFaces;
        [SerializeField] private Light[] lanternLights;

        /// <summary>
        /// Bits 0 to 2 of each mask stand for the three lantern or web sites, so 7 means all three
        /// are placed; faces holds the chosen face (0 to 2) for each lantern.
        /// </summary>
        [Serializable] private sealed class State
        {
            public bool planted, watered, harvested, celebrated;
            public float growingSeconds;
            public int lanternMask, webMask;
            public int[] faces = new int[3];
        }
        private State state = new State();
        /// <summary>
        /// saveAfter throttles growth saves; inviteAfter spaces invitations five seconds apart;
        /// selectedFace is cycled with R and is not saved.
        /// </summary>
        private string loadedKey; private float saveAfter; private bool stateDirty; private int selectedFace; private float inviteAfter;
        /// <summary>
        /// Maps each friend on its way here to the generation returned by
        /// TryBeginTemporaryAssignment, so ReleaseFriends can cancel that exact assignment.
        /// </summary>
        private readonly Dictionary<DragonetteRecoveryController, int> invitations = new Dictionary<DragonetteRecoveryController, int>();
        private readonly List<DragonetteRecoveryController> hostedFriends = new List<DragonetteRecoveryController>();
        public static bool IsInstalled => instance && instance.isActiveAndEnabled;
        /// <summary>
        /// Offered only when all three friends are assigned and each reports itself resident at
        /// Haven.
        /// </summary>
        public static bool CanOffer => IsInstalled && instance.rosie && instance.glimmer && instance.fern && instance.rosie.IsResidentAtHaven && instance.glimmer.IsResidentAtHaven && instance.fern.IsResidentAtHaven;
        public static bool ObjectivesComplete => IsInstalled && instance.state.celebrated && instance.state.harvested && instance.state.lanternMask == 7 && instance.state.webMask == 7;
        public static int LanternCount => IsInstalled ? Count(instance.state.lanternMask) : 0;
        public static int WebCount => IsInstalled ? Count(instance.state.webMask) : 0;
        public static bool Planted => IsInstalled && instance.state.planted;
        public static bool Watered => IsInstalled && instance.state.watered;
        public static bool Harvested => IsInstalled && instance.state.harvested;
        public static bool Celebrated => IsInstalled && instance.state.celebrated;
        private bool Active => MissionTimelineController.IsTracked(MissionId) && MissionTimelineController.IsAccepted(MissionId) && !MissionTimelineController.IsComplete(MissionId);
        /// <summary>
        /// With the default 30-second stage, pumpkins are ripe once 60 seconds of growth have built
        /// up.
        /// </summary>
        private bool Ripe => state.growingSeconds >= growthStageSeconds * 2f;
        /// <summary>
        /// Counts the low three bits, for example 5 (101) gives 2.
        /// </summary>
        private static int Count(int mask) => (mask & 1) + (mask >> 1 & 1) + (mask >> 2 & 1);

        private void Awake()
        {
            if (instance && instance != this) { Debug.LogError("Duplicate Halloween mission.", this); enabled = false; return; }
            instance = this; Load();
        }
        private void Start()
        {
            if (!ValidateReferences(out string error)) { Debug.LogError(error, this); enabled = false; return; }
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            if (!timeline) { Debug.LogError("Halloween requires the mission timeline.", this); enabled = false; return; }
            timeline.Register(definition); ApplyVisuals();
        }
        /// <summary>
        /// Requires three entries in each visual and site group and nine lantern faces, three per
        /// lantern, because later code indexes these arrays directly.
        /// </summary>
        public bool ValidateReferences(out string error)
        {
            error = "Halloween requires its definition, player, three friends and all authored visual stages.";
            if (!definition || definition.MissionId != MissionId || !player || !rosie || !glimmer || !fern || !patch || !celebration) return false;
            foreach (var group in new[] { vines, greenPumpkins, ripePumpkins, webs })
                if (group == null || group.Length != 3 || Array.Exists(group, item => !item)) return false;
            if (lanternFaces == null || lanternFaces.Length != 9 || Array.Exists(lanternFaces, item => !item)) return false;
            if (lanternLights == null || lanternLights.Length != 3 || Array.Exists(lanternLights, item => !item)) return false;
            foreach (var group in new[] { lanternSites, webSites })
                if (group == null || group.Length != 3 || Array.Exists(group, item => !item)) return false;
            error = string.Empty; return true;
        }
        private void Load()
        {
            loadedKey = DradeRaSave.Key(SaveKey); stateDirty = false;
            // An absent key reads as "{}", which yields a State with default values.
            try { state = JsonUtility.FromJson<State>(SyncedPlayerPrefs.GetString(loadedKey, "{}")) ?? new State(); }
            catch (ArgumentException) { state = new State(); Debug.LogWarning("Invalid Halloween save; starting this optional story again.", this); }
            // Clamping guards against edited or old saves: growth cannot exceed ripeness, masks
            // keep only the three site bits, and faces stay within the three available faces.
            state.growingSeconds = Mathf.Clamp(state.growingSeconds, 0f, growthStageSeconds * 2f); state.lanternMask &= 7; state.webMask &= 7;
            if (state.faces == null || state.faces.Length != 3) state.faces = new int[3];
            for (var i = 0; i < 3; i++) state.faces[i] = Mathf.Clamp(state.faces[i], 0, 2);
        }
        private void Save()
        {
            // Writes only when something changed and the active save key still matches the key the
            // state was read from.
            if (!stateDirty || loadedKey != DradeRaSave.Key(SaveKey)) return;
            // The next throttled growth save waits at least five unscaled seconds.
            SyncedPlayerPrefs.SetString(loadedKey, JsonUtility.ToJson(state)); DradeRaSave.MarkProgress(); SyncedPlayerPrefs.Save(); stateDirty = false; saveAfter = Time.unscaledTime + 5f;
        }
        public static void ClearProgress()
        {
            SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key(SaveKey));
            // Resets the live copy to defaults and rebinds it to the current key so the scene
            // matches the cleared save.
            if (instance) { instance.state = new State(); instance.stateDirty = false; instance.loadedKey = DradeRaSave.Key(SaveKey); instance.ApplyVisuals(); }
        }
        private void OnApplicationPause(bool paused) { if (paused) Save(); }
        private void OnApplicationFocus(bool focused) { if (!focused) Save(); }
        private void OnDestroy() { ReleaseFriends(); Save(); if (instance == this) instance = null; }
        private bool Near(Transform t, float radius) => t && player && Vector3.Distance(t.position, player.position) <= radius;
        private bool FriendNear(DragonetteRecoveryController friend, Transform target) => friend && friend.HasSavedResidence && Vector3.Distance(friend.transform.position, target.position) <= CompanionRadius;
        /// <summary>
        /// The night window wraps past midnight: 18:30 up to 5:30.
        /// </summary>
        private bool IsNight => FantasyDayNightController.Active && (FantasyDayNightController.Active.CurrentHour >= 18.5f || FantasyDayNightController.Active.CurrentHour < 5.5f);
        private void Update()
        {
            // When the key from DradeRaSave.Key changes, state is reloaded from the new key
            // rather than carried over.
            if (loadedKey != DradeRaSave.Key(SaveKey)) { Load(); ApplyVisuals(); }
            // Growth requires only acceptance, not Active, so pumpkins keep growing while the
            // mission is untracked; growth stops at ripeness.
            if (MissionTimelineController.IsAccepted(MissionId) && state.watered && !Ripe && Time.deltaTime > 0f)
            {
                state.growingSeconds = Mathf.Min(growthStageSeconds * 2f, state.growingSeconds + Time.deltaTime);
                // During growth the state is saved at most every five seconds, and it is also
                // saved at the moment the pumpkins ripen.
                stateDirty = true; ApplyVisuals(); if (Time.unscaledTime >= saveAfter || Ripe) Save();
            }
            // Friends are released when the mission is inactive or the player is more than 16
            // units from the current target.
            if (!Active || !Near(Target, 16f)) ReleaseFriends();
            else
            {
                foreach (var friend in hostedFriends) if (friend) friend.HoldWithinResidentActivity(this, player.position);
                // Invites only the friend the current stage needs; once lanterns and webs are
                // done, all three are invited for the celebration.
                if (Time.time >= inviteAfter) { inviteAfter = Time.time + 5f; if (!state.harvested) Invite(rosie); else if (state.lanternMask != 7) Invite(glimmer); else if (state.webMask != 7) Invite(fern); else { Invite(rosie); Invite(glimmer); Invite(fern); } }
            }
            if (!Active || MissionTimelineController.BlocksContextInput || Time.deltaTime <= 0f) return;
            // Cycles cheerful, surprised, and gently spooky, and only during the lantern stage.
            if (state.harvested && state.lanternMask != 7 && UnityEngine.Input.GetKeyDown(KeyCode.R)) selectedFace = (selectedFace + 1) % 3;
            if (DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
        }
        private void Invite(DragonetteRecoveryController friend)
        {
            // Skips friends already hosted and friends without a saved residence.
            if (!friend || hostedFriends.Contains(friend) || !friend.HasSavedResidence) return;
            Transform destination = Target;
            // A friend already within CompanionRadius of the target is hosted at once; otherwise
            // it is sent there unless it is busy or following the player.
            if (FriendNear(friend, destination) && friend.TryBeginResidentActivity(this, destination)) { hostedFriends.Add(friend); return; }
            if (friend.HasActiveAssignment || friend.IsFollowingPlayer) return;
            // The completion callback drops the pending invitation before deciding whether to host
            // the friend.
            if (friend.TryBeginTemporaryAssignment(new DragonetteActivityAssignment(this, destination, result => { invitations.Remove(friend); InvitationArrived(friend, destination, result); }, 2f, 60f, 5f, .15f, false, 70), out int generation)) invitations[friend] = generation;
        }
        private void InvitationArrived(DragonetteRecoveryController friend, Transform destination, DragonetteAssignmentResult result)
        {
            // Hosts the friend only if it actually arrived and the player is still within 16 units
            // of that destination.
            if (result == DragonetteAssignmentResult.Arrived && Active && Near(destination, 16f) && friend && friend.TryBeginResidentActivity(this, destination)) hostedFriends.Add(friend);
        }
        private void ReleaseFriends()
        {
            // Iterates a snapshot so the loop stays valid even if a cancelled assignment's
            // callback removes its entry while the loop runs.
            foreach (var pair in invitations.ToArray()) if (pair.Key) pair.Key.CancelTemporaryAssignment(pair.Value, DragonetteAssignmentCancelReason.Requested);
            invitations.Clear();
            foreach (var friend in hostedFriends) if (friend) friend.EndResidentActivity(this);
            hostedFriends.Clear();
        }
        public bool TryInteract()
        {
            if (!Active || MissionTimelineController.BlocksContextInput) return false;
            if (!state.harvested)
            {
                if (!Near(patch, InteractionRadius) || !FriendNear(rosie, patch)) return false;
                // Three presses at the patch plant, then water; the third press harvests only once
                // the pumpkins are ripe.
                if (!state.planted) state.planted = true; else if (!state.watered) state.watered = true; else if (Ripe) state.harvested = true; else return false;
            }
            else if (state.lanternMask != 7)
            {
                // Sites fill in index order; with lanternMask 3, slot 2 is next.
                int slot = FirstMissing(state.lanternMask);
                if (!Near(lanternSites[slot], InteractionRadius) || !FriendNear(glimmer, lanternSites[slot])) return false;
                // Records the face selected at placement time.
                state.faces[slot] = selectedFace; state.lanternMask |= 1 << slot;
            }
            else if (state.webMask != 7)
            {
                int slot = FirstMissing(state.webMask);
                if (!Near(webSites[slot], InteractionRadius) || !FriendNear(fern, webSites[slot])) return false;
                state.webMask |= 1 << slot;
            }
            else
            {
                // The final step needs the player at the celebration spot at night, with all three
                // friends nearby.
                if (!Near(celebration, InteractionRadius) || !IsNight || !FriendNear(rosie, celebration) || !FriendNear(glimmer, celebration) || !FriendNear(fern, celebration)) return false;
                state.celebrated = true;
            }
            // Every successful step saves immediately, releases current helpers, and clears
            // inviteAfter so the next stage's friend is invited on the next frame.
            stateDirty = true; Save(); ApplyVisuals(); ReleaseFriends(); inviteAfter = 0f;
            if (ObjectivesComplete) MissionTimelineController.NotifyMissionCompleted(MissionId);
            return true;
        }
        /// <summary>
        /// Returns -1 only for a full mask; callers check for 7 first.
        /// </summary>
        private static int FirstMissing(int mask) { for (var i = 0; i < 3; i++) if ((mask & (1 << i)) == 0) return i; return -1; }
        /// <summary>
        /// Points at the patch until harvest, then the next empty lantern site, then the next empty
        /// web site, then the celebration spot.
        /// </summary>
        private Transform Target => state.harvested ? state.lanternMask != 7 ? lanternSites[FirstMissing(state.lanternMask)] : state.webMask != 7 ? webSites[FirstMissing(state.webMask)] : celebration : patch;
        /// <summary>
        /// Empty while pumpkins are still growing, so the HUD shows no action during that wait.
        /// </summary>
        private string Action => !state.planted ? "Plant pumpkins with Rosie" : !state.watered ? "Water the patch with Rosie" : !state.harvested ? (Ripe ? "Harvest three pumpkins with Rosie" : "") : state.lanternMask != 7 ? "Carve and place a " + new[] { "cheerful", "surprised", "gently spooky" }[selectedFace] + " lantern" : state.webMask != 7 ? "Welcome a web-weaver with Fern" : "Celebrate together";
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!Active || !Near(Target, InteractionRadius)) return false;
            // In the final stage this picks Fern, but ready is recomputed below for all three
            // friends.
            var friend = !state.harvested ? rosie : state.lanternMask != 7 ? glimmer : fern;
            bool ready = FriendNear(friend, Target);
            // The countdown rounds up; with 42.3 seconds grown and 30-second stages, it shows 18s.
            string guidance = !ready ? "Invite " + (!state.harvested ? "Rosie" : state.lanternMask != 7 ? "Glimmer" : "Fern") + " and wait for your friend." : state.watered && !state.harvested && !Ripe ? "Rosie tends the vines. Explore nearby while they grow: " + Mathf.CeilToInt(growthStageSeconds * 2f - state.growingSeconds) + "s." : state.harvested && state.lanternMask != 7 ? "R changes face: cheerful / surprised / gently spooky. Glimmer shares Haven's welcoming tradition." : state.lanternMask == 7 && state.webMask == 7 ? "Gather Rosie, Glimmer and Fern here after sunset." : "A little kindness makes Haven feel like home.";
            // The celebration prompt becomes actionable only at night with all three friends at
            // the spot.
            if (state.lanternMask == 7 && state.webMask == 7) ready = IsNight && FriendNear(rosie, celebration) && FriendNear(glimmer, celebration) && FriendNear(fern, celebration);
            string action = ready ? Action : "";
            prompt = new GameplayHudPrompt("A Little Spook at Haven", guidance, action.Length > 0 ? DradeRaControls.ContextActionLabel : "", action, 133, new Color(1f, .6f, .18f));
            return true;
        }
        public static bool TryGetCompassTarget(out Transform target, out string label)
        {
            target = null; label = "";
            if (!IsInstalled || !instance.Active) return false;
            target = instance.Target;
            label = !instance.state.harvested ? "ROSIE'S PUMPKIN PATCH" : instance.state.lanternMask != 7 ? "GLIMMER'S JACK-O'-LANTERNS" : instance.state.webMask != 7 ? "FERN'S WEB-WEAVERS" : "HALLOWEEN GATHERING · AFTER SUNSET";
            // A Transform converts to false when it is missing, so a lost target reports no
            // compass target.
            return target;
        }
        private void ApplyVisuals()
        {
            if (vines == null || vines.Length != 3 || lanternFaces == null || lanternFaces.Length != 9) return;
            for (var i = 0; i < 3; i++)
            {
                // Vines show from planting until the first growth stage ends; green pumpkins then
                // appear, and ripe ones show from ripeness until harvest.
                if (vines[i]) vines[i].SetActive(state.planted && (!state.watered || state.growingSeconds < growthStageSeconds));
                if (greenPumpkins[i]) greenPumpkins[i].SetActive(state.watered && state.growingSeconds >= growthStageSeconds);
                if (ripePumpkins[i]) ripePumpkins[i].SetActive(Ripe && !state.harvested);
                if (webs[i]) webs[i].SetActive((state.webMask & (1 << i)) != 0);
                // Faces are stored three per lantern, so lantern 1, face 2 is entry 5; a face
                // shows only if its lantern is placed and that face was chosen.
                for (var f = 0; f < 3; f++) if (lanternFaces[i * 3 + f]) lanternFaces[i * 3 + f].SetActive((state.lanternMask & (1 << i)) != 0 && state.faces[i] == f);
                if (lanternLights[i]) lanternLights[i].gameObject.SetActive((state.lanternMask & (1 << i)) != 0);
            }
        }
    }
}
