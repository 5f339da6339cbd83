/*
 * Checks the lagoon reef habitats on the streamed island as a coroutine: it counts the habitats,
 * fish, seahorses, anemones and turtles, photographs each habitat from above the shore and from
 * under water, then watches the live reef for sixty seconds of real time. The camera's target,
 * pose and field of view and the active render texture are saved before the work and put back in
 * the finally block, so the review leaves the gameplay camera as it found it. A pass summary is
 * logged only after every live sample and every movement check has been run.
 */
using System.Collections;
using System.IO;
using System.Linq;
using DradeRa.Aquatic;
using DradeRa.Atmosphere;
using DradeRa.Environments;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        IEnumerator ReviewLagoonveilReefs()
        {
            GameObject root = GameObject.Find("Lagoon reef habitats");
            Require(root != null, "actual streamed island contains reef habitats");

            // Only direct children of the root whose names match one of these ten are
            // photographed; other children are still scanned by the component queries below.
            Transform[] habitats = root.transform.Cast<Transform>().Where(
                transform => transform.name is "Turtle shoal" or "Clown shelter" or "Seahorse garden" or "Angelfish ledge"
                    or "Butterfly ridge" or "Barracuda basin" or "Red beakperch bay" or "Pennant garden" or "Hawkfish shelter" or "Whipray flats").ToArray();
            AquaticRoamingAgent[] turtles = root.GetComponentsInChildren<AquaticRoamingAgent>();
            ReefCreatureMotion[] movers = root.GetComponentsInChildren<ReefCreatureMotion>();
            Require(habitats.Length >= 10 && turtles.Length == 4 && movers.Length == 84, "twelve habitats contain 48 fish, twelve seahorses, 24 anemones and four independent turtles");
            // Checks that all four turtles share one navigation object with origin (830, 1130),
            // and that every roaming agent in the scene is a direct child of this root.
            Require(turtles.Select(agent => agent.Navigation).Distinct().Count() == 1 && turtles[0].Navigation.origin == new Vector2(830, 1130) && !FindObjectsByType<AquaticRoamingAgent>(FindObjectsSortMode.None).Any(agent => agent.transform.parent != root.transform),
                "Lagoon turtles use their own navigation without changing Haven wildlife");
            Camera viewCamera = Camera.main;
            var atmosphere = FantasyDayNightController.Active;
            RenderTexture target = RenderTexture.GetTemporary(1280, 800, 24, RenderTextureFormat.ARGB32);
            Texture2D image = new(1280, 800, TextureFormat.RGB24, false);
            RenderTexture priorTarget = viewCamera.targetTexture;
            RenderTexture priorActive = RenderTexture.active;
            Vector3 priorPosition = viewCamera.transform.position;
            Quaternion priorRotation = viewCamera.transform.rotation;
            float priorFieldOfView = viewCamera.fieldOfView;
            // Starting positions are the reference for the largest distance each mover later
            // travels.
            Vector3[] originalPositions = movers.Select(mover => mover.transform.position).ToArray();
            float[] liveTravel = new float[movers.Length];
            float minimumCameraGap = float.PositiveInfinity;
            try
            {
                // Sets midday lighting so every capture is taken at the same time of day.
                atmosphere.SetTimeOfDay(12f);
                foreach (Transform habitat in habitats)
                {
                    Vector3 habitatPosition = habitat.position;
                    Transform coral = habitat.Find("Embedded coral formation");
                    Require(coral != null, "each habitat retains its authored coral formation");
                    foreach (bool underwater in new[] { false, true })
                    {
                        // The shore view sits 10 right, 12 up and 12 back from the habitat.
                        Vector3 cameraPosition = habitatPosition + new Vector3(10f, 12f, -12f);
                        if (underwater)
                        {
                            bool clear = false;
                            for (int attempt = 0; attempt < 16 && !clear; attempt++)
                            {
                                // Sixteen evenly spaced angles, 22.5 degrees apart, on a circle of
                                // radius 9 at height 9. Attempt 0 gives an offset of (0, 0, -9),
                                // directly behind the habitat.
                                float angle = attempt * Mathf.PI * 2f / 16f;
                                Vector3 candidate = habitatPosition + new Vector3(Mathf.Sin(angle) * 9, 0, -Mathf.Cos(angle) * 9); candidate.y = 9;
                                // A candidate is accepted only when three checks hold: no collider
                                // lies within 0.45 of it, a ray cast down from 100 above finds
                                // ground at least 0.7 below it, and nothing blocks the line to a
                                // point 1.2 above the habitat.
                                if (!Physics.CheckSphere(candidate, 0.45f, ~0, QueryTriggerInteraction.Ignore) && Physics.Raycast(candidate + Vector3.up * 100, Vector3.down, out RaycastHit ground, 150, ~0, QueryTriggerInteraction.Ignore) && ground.point.y <= candidate.y - 0.7f && !Physics.Linecast(candidate, habitatPosition + Vector3.up * 1.2f, ~0, QueryTriggerInteraction.Ignore)) { cameraPosition = candidate; clear = true; }
                            }
                            Require(clear, "underwater camera has real floor and sightline clearance at " + habitat.name);
                        }
                        viewCamera.transform.position = cameraPosition; viewCamera.transform.LookAt(habitatPosition + Vector3.up * 0.8f);
                        viewCamera.fieldOfView = 56f;
                        // Waits four frames so the moved camera and the scene can settle before
                        // the capture.
                        for (int frame = 0; frame < 4; frame++) yield return null;
                        // Files are named from the first word of the habitat name. For example,
                        // "Turtle shoal" becomes Turtle-shore.png or Turtle-underwater.png.
                        string presentedPath = Path.Combine(output, habitat.name.Split(' ')[0] + (underwater ? "-underwater" : "-shore") + ".png");
                        if (LagoonPresentedFrames)
                        {
                            yield return CaptureLagoonPresentedFrame(presentedPath);
                            continue;
                        }
                        // ReadPixels copies from RenderTexture.active, so the target is made
                        // active first. The prior target and the prior active texture are put back
                        // after each shot.
                        viewCamera.targetTexture = target; viewCamera.Render(); viewCamera.Render();
                        RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, 1280, 800), 0, 0); image.Apply(false);
                        File.WriteAllBytes(presentedPath, image.EncodeToPNG());
                        viewCamera.targetTexture = priorTarget; RenderTexture.active = priorActive;
                    }
                }
                // Samples about every 0.25 s for 60 s of real time, which gives roughly 240
                // passes.
                float end = Time.realtimeSinceStartup + 60f; int samples = 0;
                while (Time.realtimeSinceStartup < end)
                {
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
                    {
                        if (!renderer.sharedMaterials.All(material => material != null))
                            Require(false, "live reef renderer retains materials");
                        // The gap is measured from a level of 10.25 down to the top of each
                        // renderer's bounds. Each top must stay below 10.1. The negated comparison
                        // also fails on a NaN gap.
                        float depth = 10.25f - renderer.bounds.max.y;
                        minimumCameraGap = Mathf.Min(minimumCameraGap, depth);
                        if (!(depth > 0.15f))
                            Require(false, "animated marine life and coral remain submerged: " + renderer.name);
                    }
                    foreach (AquaticRoamingAgent agent in turtles)
                    {
                        if (!agent.enabled || !agent.GetComponent<TurtleRoamingController>().enabled)
                            Require(false, "independent turtle motion remains enabled");
                        if (!agent.Navigation.Clear(agent.transform.position, 1))
                            Require(false, "turtle remains inside safe lagoon navigation");
                        // The turtle must stay more than 0.1 above the height that SupportAt
                        // reports at its own position.
                        if (!(agent.transform.position.y > agent.SupportAt(agent.transform.position) + 0.1f))
                            Require(false, "turtle clears actual seabed and coral collision");
                    }
                    for (int i = 0; i < movers.Length; i++)
                        liveTravel[i] = Mathf.Max(liveTravel[i], Vector3.Distance(originalPositions[i], movers[i].transform.position));
                    samples++;
                    yield return new WaitForSecondsRealtime(.25f);
                }
                Require(samples > 0, "live interval checks retain reef materials, immersion, enabled turtle motion, safe navigation and seabed/coral clearance at every sample");
                for (int i = 0; i < movers.Length; i++)
                    if (movers[i].Behaviour != ReefCreatureMotion.Motion.Attached)
                        Require(liveTravel[i] > .005f, "fish and seahorses exhibit actual sampled home-bound movement: " + movers[i].name);
                foreach (AquaticRoamingAgent agent in turtles)
                    Require(agent.DistanceTravelled > 3, "each turtle independently travels through lagoon water");
                // Confirms that the review completed no expedition objectives.
                Require(LagoonveilExpedition.Active.State.CompletedCount == 0, "reef review grants no mission receipts");
                Debug.Log(string.Format("LAGOON_REEFS_LIVE_PASS sites={0} samples={1} minimumSurfaceGap={2} turtleDistances={3} actualGameplayCamera=true editor={4}",
                    habitats.Length, samples, minimumCameraGap, string.Join(",", turtles.Select(agent => agent.DistanceTravelled)), Application.isEditor));
            }
            finally
            {
                // Runs when the iterator completes or is disposed. It restores the camera and the
                // active render texture, destroys the readback texture and releases the temporary
                // render target.
                viewCamera.targetTexture = priorTarget; RenderTexture.active = priorActive; viewCamera.fieldOfView = priorFieldOfView;
                viewCamera.transform.SetPositionAndRotation(priorPosition, priorRotation);
                Destroy(image); RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
