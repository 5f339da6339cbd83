/*
 * Animates two butterfly children along small looping paths with flapping wings, touching only
 * local transforms. Awake caches the butterfly and wing transforms and their start positions, and
 * Update offsets each butterfly from its cached origin every frame.
 */
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Bounded visual life for a Haven island's two resident butterflies.
    /// It changes transforms only; all narrative and interaction state remains
    /// outside a disposable visual consequence.
    /// </summary>
    public sealed class HavenIslandWildlifePresentation : MonoBehaviour
    {
        readonly Transform[] butterflies = new Transform[2];
        readonly Transform[] left = new Transform[2];
        readonly Transform[] right = new Transform[2];
        readonly Vector3[] origins = new Vector3[2];
        float elapsed;

        void Awake()
        {
            for (int index = 0; index < 2; index++)
            {
                butterflies[index] = transform.Find("Butterfly " + index);
                // Any missing butterfly or wing disables the component, so Update never reads a
                // partly filled array.
                if (!butterflies[index])
                {
                    enabled = false;
                    return;
                }
                origins[index] = butterflies[index].localPosition;
                left[index] = butterflies[index].Find("Left wing");
                right[index] = butterflies[index].Find("Right wing");
                if (!left[index] || !right[index])
                {
                    enabled = false;
                    return;
                }
            }
        }

        void Update()
        {
            elapsed += Time.deltaTime;
            for (int index = 0; index < 2; index++)
            {
                // Phase advances 0.6 radians per second, and the 2.4 offset keeps the two
                // butterflies apart; the path is an ellipse 0.65 by 0.55 with a 0.2 vertical bob.
                float phase = elapsed * 0.6f + index * 2.4f;
                butterflies[index].localPosition = origins[index] + new Vector3(
                    Mathf.Sin(phase) * 0.65f,
                    Mathf.Sin(phase * 1.7f) * 0.2f,
                    Mathf.Cos(phase) * 0.55f);
                butterflies[index].localRotation = Quaternion.Euler(
                    0f, phase * Mathf.Rad2Deg + 90f, 0f);
                // The wing angle swings between 5 and 65 degrees, mirrored for the right wing.
                float flutter = 35f + Mathf.Sin(elapsed * 18f + index) * 30f;
                left[index].localRotation = Quaternion.Euler(0f, 0f, flutter);
                right[index].localRotation = Quaternion.Euler(0f, 0f, -flutter);
            }
        }
    }
}
