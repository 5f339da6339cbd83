/*
 * Destination of a gift journey; None (0) means no destination.
 */
namespace DradeRa.Community
{
    public enum HavenGiftJourneyDestination
    {
        None = 0,
        HavenShoreline = 1,
        PinewatchFlowers = 2,
    }
}
