namespace DradeRa.Community
{
    /// <summary>The choice page offers values 1 to 3.</summary>
    public enum HavenPersonalTradition
    {
        Unchosen = 0,
        WelcomeGathering = 1,
        QuietOuting = 2,
        TimeTogether = 3,
        WeatherToSee = TimeTogether,
    }
}
