namespace DradeRa.Missions
{
    /// <summary>
    /// Something the dragon's fire can light or warm. Returns false when the fire is refused
    /// (already lit, out of reach, nothing wired), so it counts as not received.
    /// </summary>
    public interface IDragonFireReceiver
    {
        bool ReceiveDragonFire();
    }
}
