/*
 * Lets a swimming dragon catch nearby fish and reports progress to the on-screen prompt or the
 * gameplay HUD. Update rescans for the closest catchable fish on a timer and, when the context
 * action is pressed, passes it to Capture, which records the species in the save, sets a short
 * message and raises FishCaptured. CanCapture is the one gate shared by scanning, capturing, OnGUI
 * and TryGetHudPrompt, so each of them re-checks swimming, availability and range. nearestFish and
 * the message fields are shared between the capture path and both display paths.
 */
using System;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class DragonFishingController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Horizontal reach, measured in the XZ plane only; height is checked separately against
        /// captureHeightTolerance.
        /// </summary>
        [SerializeField] [Min(.5f)] private float captureDistance = 2.6f;
        [SerializeField] [Min(.5f)] private float captureHeightTolerance = 1.8f;
        /// <summary>
        /// The target is rescanned at most this often, so a fish that comes into reach can take up
        /// to this long to become the target.
        /// </summary>
        [SerializeField] [Min(.05f)] private float targetRefreshInterval = .2f;

        private WowDragonController dragonController;
        private RespawningCatchableFish nearestFish;
        /// <summary>
        /// Starts at zero, so the first Update always scans.
        /// </summary>
        private float nextTargetRefresh;
        private float messageUntil;
        private string message;
        private GUIStyle promptStyle;

        /// <summary>Fires with the exact fish a Wyrm has accepted as caught.</summary>
        public event Action<RespawningCatchableFish> FishCaptured;

        /// <summary>
        /// CanCapture returns false when this object has no WowDragonController, so fishing never
        /// works without one.
        /// </summary>
        private void Awake() => dragonController = GetComponent<WowDragonController>();

        private void Update()
        {
            if (Time.time >= nextTargetRefresh)
            {
                nextTargetRefresh = Time.time + targetRefreshInterval;
                nearestFish = FindNearestFish();
            }

            // The cached target can be up to one refresh interval old, so CanCapture is run again
            // here before acting on it.
            if (CanCapture(nearestFish) && DradeRaControls.ContextActionPressed)
                Capture(nearestFish);
        }

        public bool Capture(RespawningCatchableFish fish)
        {
            // Both checks must pass: the range and state gate, then the fish's own Capture, which
            // can refuse. Nothing is recorded unless both succeed.
            if (!CanCapture(fish) || !fish.Capture())
                return false;

            DradeRaSave.AddFishSpecies(fish.Species, 1);
            message = $"Caught a {GetSpeciesName(fish.Species)}!  Take it to the Haven fire  •  Raw {DradeRaSave.FishInventory}";
            messageUntil = Time.time + 2.5f;
            // Clearing the target hides the catch prompt, so the catch message can show until the
            // next scan finds a fish.
            nearestFish = null;
            Debug.Log($"DRAGON_FISHING Caught '{fish.name}' species={fish.Species} while swimming. Fish={DradeRaSave.FishInventory}; respawn={fish.RespawnSeconds:0.#}s.", this);
            FishCaptured?.Invoke(fish);
            return true;
        }

        /// <summary>
        /// Adds one fish to the save directly, with no species, range check, message or event.
        /// </summary>
        public void CatchFishImmediatelyForTests() => DradeRaSave.AddFish(1);

        /// <summary>
        /// Any species other than Guppy is named as clownfish.
        /// </summary>
        private static string GetSpeciesName(FantasyFishSpecies species)
            => species == FantasyFishSpecies.Guppy ? "raw guppy" : "raw clownfish";

        private RespawningCatchableFish FindNearestFish()
        {
            RespawningCatchableFish best = null;
            var bestDistance = float.MaxValue;
            foreach (var candidate in FindObjectsByType<RespawningCatchableFish>(FindObjectsInactive.Exclude))
            {
                if (!CanCapture(candidate)) continue;
                // Ranks by full 3D squared distance, while CanCapture filters on flat distance and
                // height separately. Squaring skips the square root but keeps the order.
                var distance = (candidate.transform.position - transform.position).sqrMagnitude;
                // On a tie the earlier candidate is kept.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            return best;
        }

        private bool CanCapture(RespawningCatchableFish fish)
        {
            if (fish == null || !fish.IsAvailable || dragonController == null || !dragonController.IsSwimming) return false;
            var fishPosition = fish.transform.position;
            // Example: dragon at (0,0,0) and fish at (2,1,1) gives a flat distance of √5 ≈ 2.24 ≤
            // 2.6 and a height of 1 ≤ 1.8, so the fish can be caught. A fish at (2,2,1) fails on
            // height.
            var flatDistance = Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(fishPosition.x, fishPosition.z));
            return flatDistance <= captureDistance &&
                Mathf.Abs(transform.position.y - fishPosition.y) <= captureHeightTolerance;
        }

        private void OnGUI()
        {
            // Drawn only while DradeRaplayHud is inactive.
            if (DradeRaplayHud.IsActive) return;
            EnsureStyle();
            // The catch prompt takes precedence. The catch message appears only while no fish is
            // catchable and fewer than 2.5 s have passed since the catch.
            var text = CanCapture(nearestFish)
                ? $"Left click to catch {nearestFish.name}  •  Raw {DradeRaSave.FishInventory}  •  Cooked {DradeRaSave.CookedFishInventory}"
                : Time.time < messageUntil ? message : null;
            if (string.IsNullOrWhiteSpace(text)) return;
            // A 500×40 box, centred horizontally and placed 142 px above the bottom edge.
            var rect = new Rect(Screen.width * .5f - 250f, Screen.height - 142f, 500f, 40f);
            GUI.Box(rect, text, promptStyle);
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            if (CanCapture(nearestFish))
            {
                prompt = new GameplayHudPrompt(
                    "Fishing",
                    $"Raw {DradeRaSave.FishInventory}  •  Cooked {DradeRaSave.CookedFishInventory}",
                    DradeRaControls.ContextActionLabel,
                    "Catch fish",
                    priority: 100,
                    accent: new Color(.45f, .92f, 1f));
                return true;
            }
            // The post-catch message has no input label and is given a higher priority value than
            // the catch prompt.
            if (Time.time < messageUntil)
            {
                prompt = new GameplayHudPrompt(
                    "Fishing",
                    message,
                    string.Empty,
                    "Take it to the Haven fire",
                    priority: 112,
                    accent: new Color(.45f, .92f, 1f));
                return true;
            }
            prompt = default;
            return false;
        }

        private void EnsureStyle()
        {
            // Created lazily because GUI.skin can only be read inside OnGUI.
            if (promptStyle != null) return;
            promptStyle = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };
            promptStyle.normal.textColor = new Color(.72f, .96f, 1f);
        }
    }
}
