using UnityEngine;

namespace DradeRa.Presentation
{
    /// <summary>
    /// Orbits the gameplay camera around the player; scripted views disable it so it does not pull the camera off them.
    /// </summary>
    public sealed class RetroCameraOrbit : MonoBehaviour
    {
    }
}
