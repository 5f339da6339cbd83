/*
 * Runs a scripted visual review of the Bamboohush scene as a coroutine. It moves the main camera
 * through aerial, panda, landing, river and coastal viewpoints and captures a named image at each,
 * while command-line flags switch on extra diagnosis, comparison and absorption passes. Scene
 * facts are asserted through Require along the way: shader support, daytime and night route-light
 * state, and submerged cove ground. The shared day/night clock is held at noon, switched to
 * midnight with lunar-day overrides for the night shots, then returned to noon with the override
 * cleared.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Atmosphere;
using DradeRa.Water;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Reads sites.Anchor as the origin for every offset below and sites.Point(1) for the
        /// landing view; each Capture follows a yielded frame so the new camera pose is rendered
        /// first.
        /// </summary>
        private IEnumerator BamboohushVisualViews(BamboohushSites sites)
        {
            // When the river optics component is active, only the optional marine review and the
            // V23 views run, and the coroutine ends without any of the checks below.
            if (BamboohushRiverOptics.Active)
            {
                if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushLocalAbsorptionReview"))
                    yield return BeginBamboohushMarineReview(sites);
                yield return BamboohushV23VisualViews(sites);
                yield break;
            }
            Require(Shader.Find("AbstractOcclusion/WebGpuWater/WaterSurface").isSupported,
                "production ocean shader is supported on the actual graphics device");
            var camera = Camera.main;
            var clock = FantasyDayNightController.Active;
            clock.SetTimeOfDay(12f);
            // The field of view is narrowed to 35 for the aerial and water comparison shots and
            // restored before the panda close-ups.
            var originalFov = camera.fieldOfView;
            camera.fieldOfView = 35f;
            camera.transform.position = sites.Anchor + new Vector3(280f, 240f, -330f);
            camera.transform.LookAt(sites.Anchor + Vector3.up * 38f);
            // The extra one-second wait uses real time, so it still elapses if the time scale has
            // been changed.
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushWaterDiagnosis") ||
                System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushLocalAbsorptionReview"))
                yield return new WaitForSecondsRealtime(1f);
            // Let the authored water surface and depth/colour prepasses converge
            // before recording the review image.
            yield return null;
            yield return Capture("Bamboohush-aerial-day");
            // The marine review starts only after the aerial image is captured, so that image is
            // taken without it.
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushLocalAbsorptionReview"))
                yield return BeginBamboohushMarineReview(sites);
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushWaterDiagnosis"))
                yield return BamboohushWaterComparisonViews(sites);
            camera.fieldOfView = originalFov;

            var panda = BamboohushDetail.Active.Panda;
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushPandaDiagnosis"))
                yield return PandaSurfaceDiagnosis(panda);
            // Places the camera 5 units ahead of the panda, 3 to its right and 1.6 up, aimed at a
            // point 0.65 above its origin.
            camera.transform.position = panda.transform.position + panda.transform.forward * 5f +
                                        panda.transform.right * 3f + Vector3.up * 1.6f;
            camera.transform.LookAt(panda.transform.position + Vector3.up * .65f);
            yield return null;
            yield return Capture("Bamboohush-panda-close");
            // The idle motion proof runs between the two panda captures, so the second image shows
            // the same pose after that proof has played.
            yield return PandaSkinMotionProof(panda, walking: false);
            yield return Capture("Bamboohush-panda-idle-later");

            // Includes lights on inactive objects. The same array is reused for the night checks,
            // which expect these exact six lights to switch on.
            var routeLights = SceneManager.GetSceneByName("Bamboohush").GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<Light>(true)).ToArray();
            Require(routeLights.Length == 6 && routeLights.All(l => !l.enabled),
                "six shared route lanterns use no daytime light sources");
            camera.transform.position = sites.Point(1) + new Vector3(0f, 3f, -5f);
            camera.transform.LookAt(sites.Anchor + new Vector3(-40f, 35f, -4f));
            yield return null;
            yield return Capture("Bamboohush-landing-day");

            // Camera and target positions are offsets from sites.Anchor, not world positions.
            foreach (var view in new (string name, Vector3 camera, Vector3 target)[]
            {
                ("river-bank", new Vector3(-40f,20f,-51f), new Vector3(-48f,14f,-42f)),
                ("lower-bend", new Vector3(-48f,21f,-85f), new Vector3(-75f,15f,-63f)),
                ("channel-sidewall", new Vector3(-47f,17f,-51f), new Vector3(-58f,12.7f,-58f)),
                ("river-ocean-join", new Vector3(-70f,11.2f,-80f), new Vector3(-60f,12.3f,-62f)),
                ("tidal-mouth", new Vector3(-84f,23f,-101f), new Vector3(-73f,10.5f,-84f)),
                ("falls", new Vector3(-8f,36f,25f), new Vector3(-13f,43f,42f)),
                ("bamboo-glade", new Vector3(47f,35f,-54f), new Vector3(47f,36f,-40f)),
                ("limestone-crossing", new Vector3(-28f,27f,-21f), new Vector3(-28f,32f,-4f))
            })
            {
                var eye = sites.Anchor + view.camera;
                // One downward ray per viewpoint keeps the camera above the
                // island ground.
                var hits = Physics.RaycastAll(new Vector3(eye.x, 160f, eye.z), Vector3.down,
                    180f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                    .Where(hit => hit.collider.gameObject.scene.name == "Bamboohush")
                    .OrderBy(hit => hit.distance).ToArray();
                // The ray starts at world height 160 and travels 180, reaching down to -20. Hits
                // come only from Bamboohush colliders, and the nearest hit is the highest ground.
                // For example, a planned eye height of 20 over ground at 19.5 becomes max(20,
                // 21.3) = 21.3.
                if (hits.Length > 0) eye.y = Mathf.Max(eye.y, hits[0].point.y + 1.8f);
                camera.transform.position = eye;
                camera.transform.LookAt(sites.Anchor + view.target);
                yield return null;
                yield return Capture("Bamboohush-" + view.name + "-day");
            }
            var offshore = sites.Anchor + new Vector3(65f,10.25f,-155f);
            // measuredY is logged whether or not a surface was found, alongside the names of
            // water-tagged colliders within 2 units.
            var measuredOcean = LocalWaterSurface.TryGetSurfaceAt(offshore, out var measuredY);
            Debug.Log("BAMBOOHUSH_SEA_PROBE position=" + offshore + " localSurface=" + measuredOcean +
                " y=" + measuredY + " waterColliders=" + string.Join(",", Physics.OverlapSphere(offshore,
                2f, Physics.AllLayers, QueryTriggerInteraction.Collide)
                .Where(c => c.CompareTag("Water")).Select(c => c.name)));
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-bamboohushVisualOnly"))
            {
                var cove = sites.Anchor + new Vector3(110f, 10.25f, -145f);
                Require(LocalWaterSurface.TryGetSurfaceAt(cove, out var coveSurface),
                    "coastal comparison uses the production ocean surface");
                // The ray starts 0.2 above the measured surface and reaches 40 down, finding the
                // first island collider below the water.
                var floor = Physics.RaycastAll(new Vector3(cove.x, coveSurface + .2f, cove.z),
                    Vector3.down, 40f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                    .Where(hit => hit.collider.gameObject.scene.name == "Bamboohush")
                    .OrderBy(hit => hit.distance).ToArray();
                // Ground more than 2 below the surface guarantees that the underwater camera,
                // placed 1.5 below the surface, sits at least 0.5 above the floor.
                Require(floor.Length > 0 && floor[0].point.y < coveSurface - 2f,
                    "underwater comparison has actual submerged island ground and camera clearance");
                camera.transform.position = new Vector3(cove.x, coveSurface + 2f, cove.z);
                camera.transform.LookAt(sites.Anchor + new Vector3(65f,18f,-122f));
                yield return null;
                yield return Capture("Bamboohush-coastal-headland-shore");
                camera.transform.position = new Vector3(cove.x, coveSurface - 1.5f, cove.z);
                // The camera aims at a point 0.4 above the floor height found by the ray.
                camera.transform.LookAt(new Vector3(sites.Anchor.x + 95f, floor[0].point.y + .4f,
                    sites.Anchor.z - 136f));
                yield return null;
                yield return Capture("Bamboohush-coastal-cove-underwater");
                Debug.Log("BAMBOOHUSH_COVE_PROBE position=" + cove + " surface=" + coveSurface +
                          " ground=" + floor[0].point + " collider=" + floor[0].collider.name);
            }
            // Runs only in player builds. It profiles with the marine review region on, then off,
            // then turns it back on, waiting half a second after each switch so the change takes
            // effect.
            if (!Application.isEditor && System.Array.Exists(System.Environment.GetCommandLineArgs(),
                arg => arg == "-bamboohushLocalAbsorptionReview"))
            {
                yield return BamboohushProfile("local-absorption-active-underwater");
                marineReviewRegion.enabled = false;
                yield return new WaitForSecondsRealtime(.5f);
                yield return BamboohushProfile("local-absorption-disabled-underwater");
                marineReviewRegion.enabled = true;
                yield return new WaitForSecondsRealtime(.5f);
            }

            yield return BamboohushProfile("detail-day");
            camera.transform.position = sites.Anchor + new Vector3(120f,90f,-160f);
            camera.transform.LookAt(sites.Anchor + new Vector3(0f,38f,0f));
            // Lunar day 0 gives the new-moon image and lunar day 14 gives the full-moon image,
            // both taken from the same elevated viewpoint at midnight.
            foreach (var moon in new[]{0,14})
            {
                clock.SetTimeOfDay(0f);
                clock.SetLunarDay(moon);
                // Two rendered frames let the clock switch the route lights
                // on for the night before they are checked.
                yield return null;
                yield return null;
                // Every previously disabled lantern must now be enabled with range 18, intensity
                // above 11.9 and no shadows.
                Require(routeLights.All(l => l.enabled && l.range == 18f && l.intensity > 11.9f &&
                        l.shadows == LightShadows.None), "night route has six bounded shadow-free shared lantern sources at lunar day " + moon);
                yield return Capture(moon == 0 ? "Bamboohush-new-moon" : "Bamboohush-full-moon");
            }
            // Clearing the lunar override and returning to noon leaves the clock as it was before
            // the night shots.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(12f);
        }
    }
}
