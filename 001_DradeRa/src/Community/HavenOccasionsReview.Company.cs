using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        // The company of the mountain marker and volcano keepsake runs, set as each run finds its
        // actors and read by the placements below.
        private Transform player;
        private DragonetteRecoveryController glimmer;
        private DragonetteRecoveryController violet;
        private Collider actualGround;
        private HavenVolcanoKeepsakeSites sites;

        /// <summary>
        /// Stands the player and Glimmer, and Violet when bringViolet, on measured ground by the
        /// centre (PlaceHelpers).
        /// </summary>
        private void Tap(Vector3 centre, bool bringViolet)
        {
            var company = new PandaOrchard
            {
                actualGround = actualGround, player = player, glimmer = glimmer, violet = violet,
            };
            PlaceHelpers(centre, bringViolet, ref company);
        }

        /// <summary>Stands the player and Violet on measured ground by stone site place (Collect).</summary>
        private void PrepareGround(int place)
        {
            var company = new BambooCourse
            {
                actualGround = actualGround, sites = sites, player = player, violet = violet,
            };
            Collect(place, ref company);
        }

        /// <summary>True when the resident's active assignment is owned by the meal service.</summary>
        private static bool IsMealCook(HavenHouseholdMealService service,
            DragonetteRecoveryController resident)
        {
            return new MealAssignmentFilter { service = service }.IsAssignedToService(resident);
        }
    }
}
