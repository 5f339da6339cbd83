using UnityEngine;

namespace DradeRa.Presentation
{
    /// <summary>
    /// Sets how far the gameplay camera stands from the player; scripted views disable it so it does not pull the camera off them.
    /// </summary>
    public sealed class PlayerCameraZoom : MonoBehaviour
    {
    }
}
