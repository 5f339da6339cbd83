namespace DradeRa.Community
{
    /// <summary>Fern's nearby picnic is held at the Haven site.</summary>
    public enum HavenBirthdayPlace
    {
        None = 0,
        Haven = 1,
        NearbyPicnic = Haven,
        Pinewatch = 2,
    }
}
