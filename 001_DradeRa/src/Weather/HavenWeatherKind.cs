namespace DradeRa.Weather
{
    /// <summary>
    /// In the order of HavenWeatherSchedule.Forecast's bands, driest first; Clear is the default.
    /// </summary>
    public enum HavenWeatherKind
    {
        Clear,
        Breezy,
        LightRain,
        MediumRain,
        PassingShower
    }
}
