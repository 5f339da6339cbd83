using System;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Community;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif

namespace DradeRa.UI
{
    public sealed partial class DradeRaplayHud : MonoBehaviour
    {
        private void ExitToMainMenu()
        {
            FantasyDayNightController.Active?.SaveCurrentState();
            DradeRaSave.MarkProgress();
            pauseMenuOpen = false;
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SceneManager.LoadScene("LoadingScreen", LoadSceneMode.Single);
        }

        private void QuitGame()
        {
            FantasyDayNightController.Active?.SaveCurrentState();
            DradeRaSave.MarkProgress();
            Time.timeScale = 1f;
            Application.Quit();
        }

        /// <summary>Compact seven-dragon roster badge. It stays available while travelling so players can see who is still waiting or has returned home.</summary>
        private void DrawRoster(float width)
        {
            int found = dragonettes.Count(IsFound);
            Rect rect = new Rect(20f, 20f, 520f, 64f);
            DrawPanel(rect, panelTexture, new Color(0.55f, 0.98f, 1f, 0.86f));
            for (int i = 0; i < 7; i++)
            {
                Rect chip = new Rect(rect.x + 14f + i * 38f, rect.y + 9f, 38f, 38f);
                GUI.color = i < dragonettes.Length && IsFound(dragonettes[i]) ? Color.white : new Color(0.35f, 0.43f, 0.48f, 0.72f);
                GUI.DrawTexture(chip, GetHeadshot(i < dragonettes.Length ? dragonettes[i] : null), ScaleMode.ScaleToFit, true);
            }
            GUI.color = Color.white;
            GUI.Label(new Rect(rect.x + 283f, rect.y + 12f, 220f, 25f), "Dragons found   " + found + " / 7", bodyStyle);
            GUI.Label(new Rect(rect.x + 283f, rect.y + 36f, 220f, 18f), found == 7 ? "Haven family complete  ✓" : (7 - found) + " still exploring", smallStyle);
        }

        /// <summary>Supplies badge: raw and cooked fish, Gale's feeds while growing,
        /// nest bundles and dry wood.</summary>
        private void DrawSupplies(float height)
        {
            bool matureFamily = DradeRaSave.IsGaleYoung;
            bool haveGale = DradeRaSave.IsGaleHatchling;
            int supplyRows = matureFamily ? 4 : 5;
            float supplyHeight = 48f + supplyRows * 68f;
            Rect rect = new Rect(20f, Mathf.Max(125f, height * 0.39f), 224f, supplyHeight);
            DrawPanel(rect, panelStrongTexture, new Color(0.59f, 0.96f, 1f, 0.72f));
            GUI.Label(new Rect(rect.x + 17f, rect.y + 10f, rect.width - 34f, 26f), "SUPPLIES", titleStyle);
            float y = rect.y + 43f;
            DrawSupplyRow(rect.x + 14f, y, fishIcon, "Raw fish", DradeRaSave.FishInventory.ToString(), "Catch while swimming", new Color(0.94f, 0.44f, 0.39f));
            y += 68f;
            DrawSupplyRow(rect.x + 14f, y, cookedFishIcon, "Cooked fish", DradeRaSave.CookedFishInventory.ToString(), "5 seconds at the fire", new Color(1f, 0.72f, 0.3f));
            y += 68f;
            if (!matureFamily)
            {
                int feedCount = haveGale ? DradeRaSave.GaleHatchlingFeedCount : DradeRaSave.GaleFeedCount;
                int feedTarget = haveGale ? 8 : 5;
                DrawSupplyRow(rect.x + 14f, y, feedIcon, haveGale ? "Hatchling feeds" : "Newborn feeds", feedCount + " / " + feedTarget, "Cooked fish only", new Color(0.99f, 0.42f, 0.58f));
                y += 68f;
            }
            int nestMaterials = DradeRaSave.GaleNestMaterialCount;
            string nestHint = matureFamily || DradeRaSave.IsGaleNestDelivered ? "Nest complete" : nestMaterials >= 5 ? "Return to Haven" : haveGale ? "Gather with Gale" : "Unlocks as hatchling";
            DrawSupplyRow(rect.x + 14f, y, nestIcon, "Nest bundles", nestMaterials + " / " + 5, nestHint, new Color(0.5f, 0.89f, 0.55f));
            y += 68f;
            string woodHint = DradeRaSave.IsCommunalCampTimberPackCarried ? "Camp timber pack" : DradeRaSave.IsHavenWoodCarried ? "Carrying one bundle" : DradeRaSave.IsHavenWoodRackBuilt ? "Stored in Haven rack" : "Stacked beside the hearth";
            DrawSupplyRow(rect.x + 14f, y, woodIcon, "Dry wood", DradeRaSave.HavenWoodStock + " / " + 12, woodHint, new Color(0.78f, 0.57f, 0.31f));
        }

        private void DrawSupplyRow(float x, float y, Texture icon, string label, string count, string hint, Color accent)
        {
            GUI.DrawTexture(new Rect(x, y, 48f, 48f), icon, ScaleMode.ScaleToFit, true);
            Color old = GUI.color;
            GUI.color = accent;
            GUI.Label(new Rect(x + 58f, y + 2f, 112f, 22f), count, countStyle);
            GUI.color = old;
            GUI.Label(new Rect(x + 58f, y + 23f, 138f, 18f), label, bodyStyle);
            GUI.Label(new Rect(x + 58f, y + 40f, 138f, 26f), hint, wrappedSmallStyle);
        }

        /// <summary>Travelling-companion badge and chooser.</summary>
        private void DrawNearbySelector(float width, float height)
        {
            DragonetteRecoveryController[] travelling = GetTravellingDragonettes();
            DragonetteRecoveryController[] social = dragonettes.Where(IsFound)
                .OrderBy(item => item.RecoveryOrder).ToArray();
            string basis = HavenOccasionController.Active?.IsPresentingFamilyGift == true
                ? "Gathered with our family"
                : travelling.Length > 0
                    ? (HavenOccasionController.Active?.IsSharingIslandPicnic == true
                        ? "Picnicking"
                        : HavenOccasionController.Active?.IsSharingFernPicnic == true
                            ? "Picnicking"
                            : HavenOccasionController.Active?.IsGaleGatheringActive == true
                                ? "Gathered"
                                : HavenJourneyPartyController.Active?.IsCampActivityActive == true
                                    ? "Camping"
                                    : "Travelling") + " with " + string.Join(" + ", travelling.Select(item => item.Identity.DisplayName))
                    : "No companion";
            int home = Mathf.Max(0, dragonettes.Count(IsFound) - travelling.Length - social.Count(item => item.State == DragonetteRecoveryState.ReturningHome));
            string badgeStatus = social.Count(item => item.State == DragonetteRecoveryState.ReturningHome) > 0
                ? home + " home · " + social.Count(item => item.State == DragonetteRecoveryState.ReturningHome) + " returning"
                : home + " home";
            Rect badge = new Rect(width - 290f, 20f, 270f, 54f);
            DrawPanel(badge, panelTexture, new Color(0.7f, 1f, 1f, 0.82f));
            if (GUI.Button(badge, GUIContent.none, GUIStyle.none))
            {
                SetNearbyChooserOpen(!nearbyChooserOpen);
            }
            GUI.Label(new Rect(badge.x + 10f, badge.y + 9f, badge.width - 20f, 36f), "TAB  " + basis + "  •  " + badgeStatus + "  " + (nearbyChooserOpen ? "⌃" : "›"), centeredStyle);
            if (!nearbyChooserOpen) return;

            HavenJourneyPartyController journey = HavenJourneyPartyController.Active;
            bool swimmingVisible, campfireVisible;
            CompanionExtras(out swimmingVisible, out campfireVisible);
            Rect chooser = CompanionChooserRect(width, height, social.Length, swimmingVisible, campfireVisible);
            DrawPanel(chooser, panelStrongTexture, new Color(0.72f, 0.98f, 1f, 0.92f));
            GUI.Label(new Rect(chooser.x + 18f, chooser.y + 10f, 285f, 30f), "TRAVELLING COMPANIONS", titleStyle);
            if (GUI.Button(new Rect(chooser.xMax - 45f, chooser.y + 9f, 30f, 30f), "×", centeredStyle))
            {
                SetNearbyChooserOpen(false);
                return;
            }

            if (social.Length == 0)
            {
                GUI.Label(new Rect(chooser.x + 18f, chooser.y + 52f, chooser.width - 36f, 36f), "No dragonettes have joined the Haven yet.", bodyStyle);
                return;
            }

            Rect viewport = new Rect(chooser.x + 4f, chooser.y + 44f, chooser.width - 8f, chooser.height - 48f);
            Rect content = new Rect(0f, 0f, viewport.width - 18f, social.Length * 58f + 46f + (swimmingVisible ? 44f : 0f) + (campfireVisible ? 44f : 0f));
            companionChooserScroll = SharedHudPresentation.BeginScrollView(viewport, companionChooserScroll, content, false, true);
            for (int row = 0; row < social.Length; row++)
            {
                DrawCompanionRow(new Rect(4f, row * 58f, content.width - 8f, 52f), social[row], row);
            }
            float extraY = 8f + social.Length * 58f;
            Rect nameOption = new Rect(4f, extraY, content.width - 8f, 38f);
            if (GUI.Button(nameOption, GUIContent.none, rowButtonStyle))
            {
                residentNameLabelsVisible = !residentNameLabelsVisible;
                SyncedPlayerPrefs.SetInt(ResidentNameLabelsPreference, residentNameLabelsVisible ? 1 : 0);
                SyncedPlayerPrefs.Save();
            }
            GUI.Label(nameOption, "Name labels   " + (residentNameLabelsVisible ? "ON" : "OFF"), centeredStyle);
            if (swimmingVisible)
            {
                Rect lessonOption = new Rect(nameOption.x, nameOption.yMax + 5f, nameOption.width, 38f);
                if (GUI.Button(lessonOption, GUIContent.none, rowButtonStyle))
                {
                    if (journey.IsPractisingSwimming) journey.StopSwimmingPractice();
                    else journey.TryBeginSwimmingPractice();
                }
                GUI.Label(lessonOption, journey.IsPractisingSwimming ? "End swimming practice" : "Learn swimming with Tide", centeredStyle);
            }
            if (campfireVisible)
            {
                Rect campOption = new Rect(nameOption.x, nameOption.yMax + (swimmingVisible ? 49f : 5f), nameOption.width, 38f);
                if (GUI.Button(campOption, GUIContent.none, rowButtonStyle))
                {
                    if (journey.IsCampActivityActive) journey.EndCampActivity(true);
                    else if (!journey.TryBeginNearbyCamp(out campFeedback))
                        campFeedbackUntil = Time.unscaledTime + 5f;
                }
                string campText = journey.IsCampActivityActive
                    ? (journey.IsLeavingCamp ? "Leaving through the camp entrance" : journey.IsSettledAtCamp ? (journey.State.Companions.Count + 1) + " campers · Resume travelling" : "Gathering · keep the aisle clear")
                    : Time.unscaledTime < campFeedbackUntil ? campFeedback : "Settle at our shared camp";
                GUI.Label(campOption, campText, centeredStyle);
            }
            SharedHudPresentation.EndScrollView();
        }

        private void DrawCompanionRow(Rect rect, DragonetteRecoveryController dragonette, int row)
        {
            bool selected = dragonette.State == DragonetteRecoveryState.ResidentFollowing;
            bool choosable = selected || dragonette.IsResidentAtHaven || dragonette.CanRejoinReturningParty;
            bool clicked;
            if (choosable) clicked = GUI.Button(rect, GUIContent.none, rowButtonStyle);
            else
            {
                GUI.Box(rect, GUIContent.none, mutedGlassStyle);
                clicked = false;
            }
            SharedHudPresentation.Portrait(new Rect(rect.x + 7f, rect.y + 7f, 48f, 48f), GetHeadshot(dragonette), dragonette.RecoveryOrder);
            GUI.Label(new Rect(rect.x + 58f, rect.y + 5f, rect.width - 234f, 28f), dragonette.Identity.DisplayName, bodyStyle);
            GUI.Label(new Rect(rect.x + 58f, rect.y + 33f, rect.width - 234f, rect.height - 38f), GetLifeStage(dragonette), smallStyle);
            DragonetteSocialActivityPresentation foodActivity = dragonette.GetComponent<DragonetteSocialActivityPresentation>();
            int supportedControlSlot = Mathf.Clamp(dragonette.RecoveryOrder + 1, 1, 7);
            string numberPrefix = SharedHudPresentation.Touch ? "" : supportedControlSlot + "  ";
            string status = selected ? numberPrefix + "Send home"
                : dragonette.State == DragonetteRecoveryState.Following ? "Travelling home"
                : dragonette.State == DragonetteRecoveryState.ReturningHome ? "Returning home"
                : foodActivity != null && foodActivity.IsPresenting ? foodActivity.ShortStatus
                : numberPrefix + "Take along";
            string leaderLabel = HavenJourneyPartyController.Active?.InvitationLabel(dragonette);
            if (!string.IsNullOrEmpty(leaderLabel))
                status = numberPrefix + leaderLabel;
            Rect toggle = new Rect(rect.xMax - 164f, rect.center.y - 24f, 150f, 48f);
            GUI.Box(toggle, GUIContent.none, selected ? SharedHudPresentation.SelectedButton : SharedHudPresentation.Button);
            GUI.Label(new Rect(toggle.x + 12f, toggle.y, toggle.width - 24f, toggle.height), status, selected ? SharedHudPresentation.Light : centeredStyle);
            if (!clicked) return;
            if (dragonette.TrySelectFromHudWithSource("hud-row")) SetNearbyChooserOpen(false);
        }

        private void HandleCompanionShortcuts()
        {
            for (int recoveryOrder = 0; recoveryOrder < 7; recoveryOrder++)
            {
                if (!DradeRaControls.CompanionShortcutPressed(recoveryOrder)) continue;
                DragonetteRecoveryController dragonette = dragonettes.FirstOrDefault(item => IsFound(item) && item.RecoveryOrder == recoveryOrder);
                if (dragonette != null && dragonette.TrySelectFromHudWithSource("hud-number-shortcut")) SetNearbyChooserOpen(false);
                return;
            }
        }

        private void DrawAllFoundToast(float width)
        {
            if (Time.unscaledTime >= allFoundToastUntil) return;
            Rect rect = new Rect(width * 0.5f - 155f, 105f, 310f, 54f);
            DrawPanel(rect, successTexture, new Color(0.62f, 1f, 0.78f, 0.94f));
            GUI.Label(new Rect(rect.x + 12f, rect.y + 9f, rect.width - 24f, 36f), "All dragonettes found!  ✓", centeredStyle);
        }

        private void UpdateAllFoundEvent()
        {
            int found = dragonettes.Count(IsFound);
            if (!foundCountInitialized)
            {
                foundCountInitialized = true;
                previousFoundCount = found;
                if (found == 7 && !DradeRaSave.HasCelebratedAllDragonettes)
                    DradeRaSave.MarkAllDragonettesCelebrated();
                return;
            }
            if (previousFoundCount < 7 && found == 7 && !DradeRaSave.HasCelebratedAllDragonettes)
            {
                allFoundToastUntil = Time.unscaledTime + 6f;
                DradeRaSave.MarkAllDragonettesCelebrated();
            }
            previousFoundCount = found;
        }

        /// <summary>
        /// Dragonettes currently with the player: following, on an expedition,
        /// taking part in a gathering, or at the shared camp.
        /// </summary>
        private DragonetteRecoveryController[] GetTravellingDragonettes()
        {
            HavenJourneyPartyController journey = HavenJourneyPartyController.Active;
            HavenOccasionController gathering = HavenOccasionController.Active;
            BamboohushExpedition islandCompany = BamboohushExpedition.Active;
            LagoonveilExpedition lagoonCompany = LagoonveilExpedition.Active;
            bool campCompany = journey != null && journey.OwnsCurrentSave && journey.IsCampActivityActive;
            return dragonettes.Where(item => item != null && (item.IsFollowingPlayer
                || (islandCompany != null && islandCompany.IsParticipant(item))
                || (lagoonCompany != null && lagoonCompany.IsParticipant(item))
                || (gathering != null && (gathering.IsFamilyGiftParticipant(item)
                    || gathering.IsIslandPicnicParticipant(item)
                    || gathering.IsGaleGatheringParticipant(item)
                    || gathering.IsFernPicnicParticipant(item)
                    || gathering.IsWarmMountainParticipant(item)
                    || gathering.IsMountainMarkerParticipant(item)
                    || gathering.IsKeepsakeCraftingParticipant(item)
                    || gathering.IsPersonalTraditionParticipant(item)))
                || (campCompany && item.Identity != null && Enum.TryParse(item.Identity.DisplayName, out HavenFriend beachFriend) && journey.State.Contains(beachFriend))))
                .OrderBy(item => item.RecoveryOrder == 0 ? 0 : 1)
                .ThenBy(item => item.Assignment == null ? int.MaxValue : item.Assignment.NicheIndex)
                .ToArray();
        }

        /// <summary>Cared-for dragonettes near the player, nearest first.</summary>
        private DragonetteRecoveryController[] GetNearbyCaredDragonettes()
        {
            if (player == null) return Array.Empty<DragonetteRecoveryController>();
            return dragonettes.Where(item => item != null && IsFound(item)
                && !item.IsFollowingPlayer && PlanarDistance(item.transform.position, player.position) <= 14f)
                .OrderBy(item => PlanarDistance(item.transform.position, player.position)).ToArray();
        }

        private void SetNearbyChooserOpen(bool open)
        {
            if (nearbyChooserOpen == open) return;
            BlockMenuTransition();
            nearbyChooserOpen = open;
            if (open)
            {
                chooserTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                cursorLockBeforeChooser = Cursor.lockState;
                cursorVisibleBeforeChooser = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else RestoreCursor();
        }

        private void RestoreCursor()
        {
            Time.timeScale = chooserTimeScale;
            Cursor.lockState = cursorLockBeforeChooser;
            Cursor.visible = cursorVisibleBeforeChooser;
        }

        /// <summary>Maps a recovery order to its portrait slot; the two orders differ.</summary>
        public static int PortraitIndexForRecoveryOrder(int recoveryOrder)
        {
            switch (recoveryOrder)
            {
                case 0: return 6; // Gale
                case 1: return 1; // Rosie
                case 2: return 4; // Glimmer
                case 3: return 2;
                case 4: return 3;
                case 5: return 0;
                case 6: return 5;
                default: return -1;
            }
        }

        /// <summary>Selects the most specific life-stage portrait for a resident,
        /// falling back to the newborn portrait and then the default icon.</summary>
        private Texture GetHeadshot(DragonetteRecoveryController dragonette)
        {
            int recoveryOrder = dragonette == null ? -1 : dragonette.RecoveryOrder;
            int portraitIndex = PortraitIndexForRecoveryOrder(recoveryOrder);
            if (recoveryOrder == 1 && DradeRaSave.IsFriendHatchling(1) && rosieYoungHeadshot != null)
                return rosieYoungHeadshot;
            if (recoveryOrder == 2 && DradeRaSave.IsFriendHatchling(2) && glimmerYoungHeadshot != null)
                return glimmerYoungHeadshot;
            if (recoveryOrder == 0)
            {
                if (DradeRaSave.IsGaleJuvenile && galeAdolescentHeadshot != null) return galeAdolescentHeadshot;
                if (DradeRaSave.IsGaleYoung && galeYoungHeadshot != null) return galeYoungHeadshot;
                if (DradeRaSave.IsGaleHatchling && galeHatchlingHeadshot != null) return galeHatchlingHeadshot;
            }
            if (newbornHeadshots != null && portraitIndex >= 0 && portraitIndex < newbornHeadshots.Length && newbornHeadshots[portraitIndex] != null)
                return newbornHeadshots[portraitIndex];
            return dragonIcons[Mathf.Clamp(portraitIndex, 0, dragonIcons.Length - 1)];
        }

        /// <summary>Life-stage label shown in the companion chooser.</summary>
        private static string GetLifeStage(DragonetteRecoveryController dragonette)
        {
            int recoveryOrder = dragonette == null ? -1 : dragonette.RecoveryOrder;
            if (recoveryOrder != 0) return DragonetteStageResolver.ResolveStage(recoveryOrder) + "  •  Haven resident";
            if (DradeRaSave.IsGaleJuvenile) return "Adolescent  •  First Flight complete";
            if (DradeRaSave.IsGaleYoung) return "Young  •  Nest complete";
            if (!DradeRaSave.IsGaleHatchling) return "Newborn  •  Growing";
            return "Hatchling  •  Growing";
        }

        public static bool TryGetSelectedContext(out IGameplayHudSource source, out GameplayHudPrompt prompt)
        {
            source = null;
            prompt = default;
            if (instance == null || instance.player == null) return false;
            float bestDistance = float.PositiveInfinity;
            foreach (IGameplayHudSource candidate in instance.sources)
            {
                Component behaviour = candidate as Component;
                if (behaviour == null || behaviour.gameObject == null || !behaviour.gameObject.activeInHierarchy) continue;
                Behaviour enabledBehaviour = behaviour as Behaviour;
                if (enabledBehaviour != null && !enabledBehaviour.isActiveAndEnabled) continue;
                GameplayHudPrompt candidatePrompt;
                if (!candidate.TryGetHudPrompt(out candidatePrompt)) continue;
                Vector3 delta = behaviour.transform.position - instance.player.position;
                float distance = delta.x * delta.x + delta.z * delta.z;
                bool actionKeyDiffers = source != null && candidatePrompt.HasActionKey != prompt.HasActionKey;
                if (actionKeyDiffers && !candidatePrompt.HasActionKey) continue;
                bool samePriority = source != null && candidatePrompt.Priority == prompt.Priority;
                if (source != null && !actionKeyDiffers && (candidatePrompt.Priority < prompt.Priority || (samePriority && distance >= bestDistance))) continue;
                source = candidate;
                prompt = candidatePrompt;
                bestDistance = distance;
            }
            return source != null;
        }

        // One press performs one action: only the selected provider may claim
        // the context key, and only once per frame.
        public static bool TryClaimContextAction(IGameplayHudSource source)
        {
            if (instance == null || instance.contextClaimFrame == Time.frameCount
                || !TryGetSelectedContext(out IGameplayHudSource selected, out _) || source != selected) return false;
            instance.contextClaimFrame = Time.frameCount;
            return true;
        }
    }
}
