using UnityEngine;

namespace DradeRa.Weather
{
    /// <summary>
    /// The camera's companion aura effect. The diagnostic count is how many aura shader
    /// properties it has live; nothing drives the aura in this build, so it stays 0.
    /// </summary>
    public sealed class AtmosphereCompanionEffects : MonoBehaviour
    {
        public int DiagnosticLiveCompanionAuraPropertyCount { get; private set; }
    }
}
