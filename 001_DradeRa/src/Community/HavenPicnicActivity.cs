namespace DradeRa.Community
{
    /// <summary>Values are bit positions in the offered-activity mask; Stories (bit 0) is always offered.</summary>
    public enum HavenPicnicActivity
    {
        Stories = 0,
        Swimming = 1,
        Plants = 2,
        Sky = 3,
    }
}
