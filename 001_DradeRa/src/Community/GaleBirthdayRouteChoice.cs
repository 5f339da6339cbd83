/*
 * The birthday route choice; None (0) means no route is chosen.
 */
namespace DradeRa.Community
{
    public enum GaleBirthdayRouteChoice
    {
        None = 0,
        FlyTogether = 1,
        GroundViewpoint = 2,
    }
}
