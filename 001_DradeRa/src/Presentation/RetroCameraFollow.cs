using UnityEngine;

namespace DradeRa.Presentation
{
    /// <summary>
    /// Keeps the gameplay camera following the player; scripted views disable it so it does not pull the camera off them.
    /// </summary>
    public sealed class RetroCameraFollow : MonoBehaviour
    {
    }
}
