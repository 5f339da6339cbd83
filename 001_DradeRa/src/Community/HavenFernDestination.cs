/*
 * Fern's outing destination; NearbyPicnic is zero, the default value.
 */
namespace DradeRa.Community
{
    public enum HavenFernDestination
    {
        NearbyPicnic = 0,
        PinewatchVisit = 1,
    }
}
