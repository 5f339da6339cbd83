/*
 * Gives a render scale factor for a palette and stage: Teal dragonettes from Hatchling through
 * Adult render at 0.8, and every other combination renders at 1.
 */
namespace DradeRa.Creatures.Dragonettes
{
    public static class DragonetteVisualSize
    {
        public const float TideOlderStageMultiplier = 0.8f;

        public static float Multiplier(DragonettePalette palette, DragonetteDevelopmentStage stage)
        {
            return palette == DragonettePalette.Teal
                && (stage == DragonetteDevelopmentStage.Hatchling
                    || stage == DragonetteDevelopmentStage.Young
                    || stage == DragonetteDevelopmentStage.Adolescent
                    || stage == DragonetteDevelopmentStage.Adult)
                ? TideOlderStageMultiplier
                : 1f;
        }
    }
}
