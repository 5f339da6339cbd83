namespace DradeRa.UI
{
    /// <summary>
    /// A scene behaviour that can offer the gameplay HUD one context prompt. The HUD gathers every
    /// active source each refresh and selects one prompt by priority, action key and distance.
    /// </summary>
    public interface IGameplayHudSource
    {
        bool TryGetHudPrompt(out GameplayHudPrompt prompt);
    }
}
