using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Creatures.Moonlight
{
    public sealed partial class MoonlightReview
    {
        /// <summary>
        /// The review suite: opens Haven, finds Moonlight at Pinewatch and the main camera, then
        /// runs the coat diagnostic when a coat source switch is given, else the atlas sampling
        /// review. A missing subject throws, which Start records as the failure.
        /// </summary>
        private IEnumerator Run()
        {
            if (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall")
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return null;
            var moonlight = GameObject.Find("Generated/Shoreline/Haven Offshore Islands/Pinewatch/Moonlight");
            if (!moonlight) throw new InvalidOperationException("Moonlight absent");
            var camera = Camera.main;
            if (!camera) throw new InvalidOperationException("Review camera absent");
            var arguments = System.Environment.GetCommandLineArgs();
            if (Array.IndexOf(arguments, "-moonlightCoatSource") >= 0 || Array.IndexOf(arguments, "-moonlightCoatUVSource") >= 0)
            {
                var animation = moonlight.GetComponentInChildren<Animation>();
                var skin = moonlight.GetComponentInChildren<SkinnedMeshRenderer>();
                if (!animation || !skin) throw new InvalidOperationException("Moonlight animation or skin absent");
                yield return CoatDiagnostic(moonlight, camera, animation, skin);
            }
            else
            {
                yield return CatAtlasSamplingReview(moonlight, camera);
            }
        }
    }
}
