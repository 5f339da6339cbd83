/*
 * Burns carried Haven wood at a family hearth or island campfire to brighten every child light and
 * particle system for half a game hour. Awake records each light's intensity and range and each
 * emitter's rate, and ApplyBoost always scales from those recorded values, so repeated boosts
 * never compound. The boost end is an absolute game hour; Update compares it against the day-night
 * clock each frame and applies or removes the boost only when the state changes. The family hearth
 * stores its end hour in the save, so a reload resumes the glow, while an island fire keeps it
 * only in memory.
 */
using DradeRa.Atmosphere;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// A family hearth or island campfire where carried Haven wood can be burned
    /// to brighten the fire's lights and particles for thirty game minutes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenHearthWoodStoker : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Half a game hour, which is the 30 game minutes the HUD text promises.
        /// </summary>
        private const float BoostGameHours = 0.5f;

        [SerializeField] private bool islandFire;

        [SerializeField, Min(1f)] private float interactionDistance = 5.5f;
        [SerializeField, Min(1f)] private float lightIntensityMultiplier = 2.4f;
        [SerializeField, Min(1f)] private float lightRangeMultiplier = 1.35f;
        [SerializeField, Min(1f)] private float particleRateMultiplier = 2.2f;
        /// <summary>
        /// -1 means no boost, since game hours from the clock are never negative.
        /// </summary>
        private double boostUntilGameHour = -1d;
        private Transform player;
        private Light[] lights;
        private float[] baseIntensities;
        private float[] baseRanges;
        private ParticleSystem[] particles;
        private float[] baseRates;
        /// <summary>
        /// Last state applied to the lights, so ApplyBoost runs only on a change.
        /// </summary>
        private bool boosted;

        /// <summary>
        /// Awake reads this flag to decide whether to load the saved end hour, so calling it after
        /// Awake leaves the hearth's saved boost in place.
        /// </summary>
        public void ConfigureIslandFire()
        {
            islandFire = true;
        }

        public bool IsIslandFire => islandFire;
        public bool IsBoosted => CurrentGameHour < boostUntilGameHour;

        private double CurrentGameHour
        {
            get
            {
                FantasyDayNightController night = FantasyDayNightController.Active;
                // Two elapsed days at hour 6.5 give 54.5; with no active controller the clock
                // reads 0.
                return night == null ? 0d : night.ElapsedGameDays * 24d + night.CurrentHour;
            }
        }

        private void Awake()
        {
            // A restored boost is not applied here; the first Update sees IsBoosted differ from
            // boosted and applies it.
            boostUntilGameHour = islandFire ? -1d : DradeRaSave.HearthBoostUntilGameHour;
            lights = GetComponentsInChildren<Light>(true);
            baseIntensities = new float[lights.Length];
            baseRanges = new float[lights.Length];
            for (int index = 0; index < lights.Length; index++)
            {
                baseIntensities[index] = lights[index].intensity;
                baseRanges[index] = lights[index].range;
            }

            particles = GetComponentsInChildren<ParticleSystem>(true);
            baseRates = new float[particles.Length];
            for (int index = 0; index < particles.Length; index++)
            {
                baseRates[index] = particles[index].emission.rateOverTimeMultiplier;
            }
        }

        private void Update()
        {
            if (player == null)
            {
                player = GameObject.FindGameObjectWithTag("Player")?.transform;
            }

            // Expiry is checked before the interaction early-returns, so the glow ends even while
            // the player is away.
            bool active = IsBoosted;
            if (active != boosted)
            {
                ApplyBoost(active);
            }

            // Unlike the lesson point, this range check uses full 3D distance.
            if (player == null || !DradeRaSave.IsHavenWoodCarried ||
                Vector3.Distance(player.position, transform.position) > interactionDistance ||
                !DradeRaControls.ContextActionPressed)
            {
                return;
            }

            if (!DradeRaplayHud.TryClaimContextAction(this))
            {
                return;
            }

            TryStoke();
        }

        public bool TryStoke()
        {
            // Burning the wood is tested last, so wood is used up only when the domestic-mission
            // and timber-pack checks pass.
            if ((!islandFire && HavenDomesticLifeController.IsDomesticMissionActive) ||
                DradeRaSave.IsCommunalCampTimberPackCarried || !DradeRaSave.TryBurnCarriedHavenWood())
            {
                return false;
            }

            // Restoking resets rather than extends: stoking at hour 54.4 with an end of 54.5 gives
            // a new end of 54.9.
            boostUntilGameHour = CurrentGameHour + BoostGameHours;
            if (!islandFire)
            {
                DradeRaSave.SetHearthBoostUntilGameHour((float)boostUntilGameHour);
            }
            ApplyBoost(true);
            Debug.Log($"HAVEN_HEARTH_STOKED island={islandFire} boostUntilGameHour={boostUntilGameHour:0.00}", this);
            return true;
        }

        private void ApplyBoost(bool active)
        {
            boosted = active;
            for (int index = 0; index < lights.Length; index++)
            {
                // A base intensity of 3 with multiplier 2.4 gives 7.2 while boosted and returns to
                // exactly 3 afterward.
                lights[index].intensity = baseIntensities[index] * (active ? lightIntensityMultiplier : 1f);
                lights[index].range = baseRanges[index] * (active ? lightRangeMultiplier : 1f);
            }

            for (int index = 0; index < particles.Length; index++)
            {
                // The emission module is a handle, so setting the multiplier on this local copy
                // changes the particle system itself.
                ParticleSystem.EmissionModule emission = particles[index].emission;
                emission.rateOverTimeMultiplier = baseRates[index] * (active ? particleRateMultiplier : 1f);
            }
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // An island fire shows no prompt without wood, while the family hearth shows one to
            // anyone in range.
            if (islandFire && !DradeRaSave.IsHavenWoodCarried)
            {
                return false;
            }

            if (player == null || Vector3.Distance(player.position, transform.position) > interactionDistance)
            {
                return false;
            }

            // Wood carried during the hearth's domestic mission, or alongside the timber pack, is
            // treated as cargo meant for elsewhere, so the action label stays empty.
            bool domesticCargo = DradeRaSave.IsHavenWoodCarried && ((!islandFire && HavenDomesticLifeController.IsDomesticMissionActive) || DradeRaSave.IsCommunalCampTimberPackCarried);
            string action = DradeRaSave.IsHavenWoodCarried && !domesticCargo ? DradeRaControls.ContextActionLabel : string.Empty;
            // The timber pack message takes priority, then the cargo warning, then the boost
            // state.
            string label = DradeRaSave.IsCommunalCampTimberPackCarried ? "Carry the timber pack to Pinewatch" :
                domesticCargo ? "This bundle belongs at the marked wood stack" :
                IsBoosted ? "The family fire is glowing strongly" :
                "One dry bundle brightens the fire for 30 game minutes";
            string detail = domesticCargo ? "Follow the compass to store it" :
                DradeRaSave.IsHavenWoodCarried ? "Add wood to the fire" :
                islandFire ? "Collect dry wood nearby" : "Bring a bundle from the rack";
            prompt = new GameplayHudPrompt(islandFire ? "Island campfire" : "Family hearth", label, action, detail, 118,
                new Color(1f, 0.48f, 0.16f));
            return true;
        }
    }
}
