/*
 * Lists the two kinds of Haven occasion with fixed numeric values.
 */
namespace DradeRa.Community
{
    public enum HavenOccasionKind
    {
        Birthday = 0,
        WelcomeDay = 1,
    }
}
