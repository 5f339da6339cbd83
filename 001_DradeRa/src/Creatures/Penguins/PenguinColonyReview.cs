/*
 * Runs an automated check of the cave penguin colony when the game is launched with a command-line
 * flag. Install creates a persistent host, and Start loads the CrystalCave scene, then steps
 * Capture by hand so that any exception is written to a file and the player exits with code 1.
 * Capture first checks the colony layout, then sets up its own camera, lights and animation
 * settings. For the given seconds it samples every penguin twice a second, takes five screenshots
 * of each family in turn, and writes a progress file. At the end it judges pass or fail from
 * PenguinRoamer's counters and PenguinSkinProbe foot bounds, writes Result.txt and
 * Trajectories.csv, and its finally block restores the frame rate, culling and LOD settings it
 * changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Creatures.Penguins
{
    public sealed class PenguinColonyReview : MonoBehaviour
    {
        /// <summary>
        /// The command-line token that turns the check on; the argument that follows it is read as
        /// the output directory.
        /// </summary>
        const string Argument = "-penguinColonyReview";

        /// <summary>
        /// Runs once after the first scene loads; without the flag it returns before creating
        /// anything, so normal play is untouched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!System.Environment.GetCommandLineArgs().Contains(Argument)) return;
            var host = new GameObject("Penguin Colony Review");
            // DontDestroyOnLoad keeps the host, and so the running coroutine, alive while Start
            // replaces the scene with CrystalCave.
            DontDestroyOnLoad(host); host.AddComponent<PenguinColonyReview>();
        }

        IEnumerator Start()
        {
            var arguments = System.Environment.GetCommandLineArgs();
            string directory = arguments[Array.IndexOf(arguments, Argument) + 1];
            Application.runInBackground = true;
            yield return SceneManager.LoadSceneAsync("CrystalCave");
            // Waits one more frame so the loaded scene's components, including each
            // PenguinRoamer's Start, have run before Capture reads them.
            yield return null;
            var capture = Capture(directory, 120f);
            // C# forbids yield inside a try that has a catch, so the inner enumerator is advanced
            // by hand and only each MoveNext call is wrapped.
            while (true) {
                bool advanced;
                try { advanced = capture.MoveNext(); }
                catch (Exception exception) {
                    Debug.LogException(exception);
                    // The failure text goes beside the other outputs, and Quit(1) gives a nonzero
                    // exit code to whatever launched the player.
                    File.WriteAllText(Path.Combine(directory, "Failure.txt"), exception.ToString());
                    Application.Quit(1); yield break;
                }
                // False means Capture finished normally, including its finally block.
                if (!advanced) break;
                yield return capture.Current;
            }
            yield return new WaitForEndOfFrame();
            yield return null;
            Application.Quit(0);
        }

        /// <summary>
        /// Yields null once per frame until the given seconds of game time pass; throws
        /// InvalidOperationException on a wrong layout, a penguin with no floor under it, or a
        /// failed pass.
        /// </summary>
        public static IEnumerator Capture(string directory, float seconds)
        {
            Directory.CreateDirectory(directory);
            // Fixes the frame rate at 60 for the run; the old value is put back in the finally
            // block.
            var oldFrame = Application.targetFrameRate; Application.targetFrameRate = 60;
            var animals = UnityEngine.Object.FindObjectsByType<PenguinRoamer>(FindObjectsSortMode.None)
                .OrderBy(a => a.name).ToArray();
            if (animals.Length != 14 || animals.Count(a => a.IsBaby) != 3)
                throw new InvalidOperationException("Expected 11 adult penguins and 3 babies.");
            // Penguins sharing an identical Home vector form one family; ordering by x makes
            // Family1 to Family3 run along the world x axis.
            var families = animals.GroupBy(a => a.Home).OrderBy(g => g.Key.x).ToArray();
            if (families.Length != 3)
                throw new InvalidOperationException("Expected three separate penguin homes.");
            var cameraObject = new GameObject("Penguin Review Camera");
            var camera = cameraObject.AddComponent<Camera>(); camera.tag = "MainCamera";
            cameraObject.AddComponent<AudioListener>(); camera.nearClipPlane = .05f; camera.farClipPlane = 150;
            camera.fieldOfView = 65; camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            // Inactive objects are included so that a disabled CaveLights parent is still found;
            // each of its direct children is switched on.
            foreach (var lights in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (lights.CompareTag("CaveLights")) foreach (Transform light in lights) light.gameObject.SetActive(true);
            foreach (var tuner in UnityEngine.Object.FindObjectsByType<CaveSceneTuner>(FindObjectsSortMode.None))
                tuner.ApplyCaveAtmosphere();
            foreach (var animal in animals) {
                // AlwaysAnimate keeps off-screen penguins animating so their foot bones and skin
                // bounds are still measured; the finally block resets it to CullUpdateTransforms.
                animal.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animal.GetComponent<LODGroup>().ForceLOD(0);
            }
            var probes = animals.ToDictionary(a => a, a => new PenguinSkinProbe(
                a.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name.EndsWith("LOD0"))));
            var trace = new StringBuilder("seconds,name,x,y,z,travel,arrivals,scurries,guardianDistance\n");
            // Sampling starts at once, the first screenshot round comes 4 seconds in, and the
            // first progress file comes 20 seconds in.
            float started = Time.time, nextSample = started, nextShot = started + 4f, nextProgress = started + 20f;
            float maxHomeDistance = 0, minGroundGap = float.PositiveInfinity, maxGuardianDistance = 0;
            float minFootGap = float.PositiveInfinity;
            int captures = 0, samples = 0;
            bool finite = true, navigable = true;
            // Babies and adults use different foot bone names; First throws if a penguin lacks its
            // bone.
            var footBones = animals.Select(a => a.GetComponentsInChildren<Transform>().First(t =>
                t.name == (a.IsBaby ? "Bone_004" : "Bone_003"))).ToArray();
            // Each foot bone's starting rotation; animationMotion keeps the largest angle away
            // from it, and the pass needs more than 3 degrees for every penguin to prove the walk
            // animation really plays.
            var firstRotations = footBones.Select(b => b.localRotation).ToArray();
            var animationMotion = new float[animals.Length];
            try {
                while (Time.time - started < seconds) {
                    // The camera follows the family for the next shot round: with captures at 0 it
                    // watches family 0, and after all three rounds Min keeps it on the third.
                    var family = families[Mathf.Min(captures, 2)]; var centre = family.Key;
                    camera.transform.position = centre + new Vector3(1.5f, 2.7f, -6.4f);
                    camera.transform.LookAt(centre + Vector3.up * .4f);
                    for (int i = 0; i < animals.Length; i++)
                        animationMotion[i] = Mathf.Max(animationMotion[i], Quaternion.Angle(
                            firstRotations[i], footBones[i].localRotation));
                    if (Time.time >= nextSample) {
                        nextSample = Time.time + .5f; samples++;
                        foreach (var animal in animals) {
                            // A single non-finite position anywhere in the run clears finite for
                            // good.
                            var p = animal.transform.position; finite &= float.IsFinite(p.sqrMagnitude);
                            navigable &= animal.enabled && animal.Agent.isOnNavMesh;
                            maxHomeDistance = Mathf.Max(maxHomeDistance, Vector3.Distance(p, animal.Home));
                            // The ray starts 0.4 above the penguin and reaches 1 unit down, so it
                            // finds floor from 0.4 above to 0.6 below the root on any layer,
                            // ignoring triggers.
                            if (!Physics.Raycast(p + Vector3.up * .4f, Vector3.down, out var hit, 1, ~0,
                                QueryTriggerInteraction.Ignore))
                                throw new InvalidOperationException(
                                    "Penguin has no floor support: " + animal.name + " " + p);
                            // A negative gap means the root is below the floor; the pass allows
                            // down to -0.12.
                            minGroundGap = Mathf.Min(minGroundGap, p.y - hit.point.y);
                            // The lowest skinned vertex in the current pose against the same floor
                            // hit; the pass allows down to -0.08.
                            float footGap = probes[animal].Measure().min.y - hit.point.y;
                            minFootGap = Mathf.Min(minFootGap, footGap);
                            // Adults have no Guardian, so their gap is 0 and only babies can raise
                            // maxGuardianDistance.
                            float gap = animal.Guardian
                                ? Vector3.Distance(p, animal.Guardian.transform.position) : 0;
                            maxGuardianDistance = Mathf.Max(maxGuardianDistance, gap);
                            // Invariant formatting keeps '.' as the decimal separator in every
                            // culture, so commas only ever separate the CSV columns.
                            trace.AppendLine(FormattableString.Invariant($"{Time.time-started:F1},{animal.name},{p.x:F3},{p.y:F3},{p.z:F3},{animal.DistanceTravelled:F2},{animal.DestinationsReached},{animal.Scurries},{gap:F2}"));
                        }
                    }
                    // Only three rounds run, about 4, 8 and 12 seconds in; ++captures numbers the
                    // files 1 to 3 and moves the camera to the next family from the next frame on.
                    if (Time.time >= nextShot && captures < 3) {
                        SaveImage(camera, Path.Combine(directory, $"Family{++captures}.png"));
                        camera.transform.position = centre + Vector3.up * 1.8f; camera.transform.LookAt(centre + new Vector3(0,12,5));
                        SaveImage(camera, Path.Combine(directory, $"IceRoof{captures}.png"));
                        // Single throws unless the family has exactly one baby; its guardian
                        // anchors the two adult shots.
                        var baby = family.Single(a => a.IsBaby); var guardian = baby.Guardian;
                        var detailCentre = guardian.transform.position + Vector3.up * .45f;
                        camera.transform.position = detailCentre + guardian.transform.forward * 2 + guardian.transform.right * .8f + Vector3.up * .35f;
                        // The detail shots narrow the field of view to 42 degrees; it goes back to
                        // 65 once the baby shot is taken.
                        camera.transform.LookAt(detailCentre); camera.fieldOfView = 42;
                        SaveImage(camera, Path.Combine(directory, $"AdultDetail{captures}.png"));
                        camera.transform.position = detailCentre - guardian.transform.forward * 2 + guardian.transform.right * 1.2f + Vector3.up * .25f;
                        camera.transform.LookAt(detailCentre);
                        SaveImage(camera, Path.Combine(directory, $"AdultBack{captures}.png"));
                        var babyCentre = baby.transform.position + Vector3.up * .27f;
                        camera.transform.position = babyCentre + baby.transform.forward * 1.2f +
                                                    baby.transform.right * .5f + Vector3.up * .2f;
                        camera.transform.LookAt(babyCentre);
                        SaveImage(camera, Path.Combine(directory, $"BabyDetail{captures}.png"));
                        camera.fieldOfView = 65;
                        nextShot = Time.time + 4f;
                    }
                    if (Time.time >= nextProgress) {
                        nextProgress = Time.time + 20f;
                        // Overwritten each time, so the file always shows the latest totals.
                        File.WriteAllText(Path.Combine(directory, "Progress.txt"),
                            $"elapsed={Time.time-started:F1} minFootGap={minFootGap:F3}\n" +
                            string.Join("\n", animals.Select(a => $"{a.name} travelled={a.DistanceTravelled:F1} arrivals={a.DestinationsReached}")));
                    }
                    yield return null;
                }
                // All conditions must hold; for example, a penguin that travelled 7 units but
                // reached only one destination fails the whole run.
                bool pass = finite && navigable && maxHomeDistance < 5.9f && maxGuardianDistance < 5f &&
                            minGroundGap > -.12f && minFootGap > -.08f &&
                            animals.All(a => a.DistanceTravelled > 6f && a.DestinationsReached >= 2) &&
                            animationMotion.All(a => a > 3f);
                // The counts printed here are fixed text; the checks at the start have already
                // made them true.
                var result = new StringBuilder(FormattableString.Invariant(
                    $"PENGUIN_RUNTIME pass={pass} seconds={seconds} adults=11 babies=3 families=3 samples={samples} finite={finite} navigable={navigable} maxHomeDistance={maxHomeDistance:F3} minRootFloorGap={minGroundGap:F3} minFootFloorGap={minFootGap:F3} maxGuardianDistance={maxGuardianDistance:F3}\n"));
                for (int i = 0; i < animals.Length; i++)
                    result.AppendLine($"{animals[i].name} travel={animals[i].DistanceTravelled:F2} arrivals={animals[i].DestinationsReached} scurries={animals[i].Scurries} footRotationDegrees={animationMotion[i]:F2}");
                File.WriteAllText(Path.Combine(directory, "Result.txt"), result.ToString());
                File.WriteAllText(Path.Combine(directory, "Trajectories.csv"), trace.ToString());
                // The throw comes after both files are written, so a failed run still leaves its
                // results; Start's catch then writes Failure.txt and exits with code 1.
                Debug.Log(result.ToString()); if (!pass) throw new InvalidOperationException(result.ToString());
            } finally {
                Application.targetFrameRate = oldFrame;
                // The Unity null check skips penguins already destroyed; ForceLOD(-1) gives LOD
                // choice back to the LODGroup.
                foreach (var animal in animals) if (animal) {
                    animal.Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    animal.GetComponent<LODGroup>().ForceLOD(-1);
                }
                UnityEngine.Object.Destroy(cameraObject);
            }
        }

        /// <summary>
        /// Renders one frame into a 1600×1000 off-screen target, copies it to a CPU texture, and
        /// writes it as PNG. ReadPixels reads from the active render texture, so that must be set
        /// first. The camera's target and the active texture are restored afterwards, even on
        /// failure.
        /// </summary>
        static void SaveImage(Camera camera, string path)
        {
            var target = new RenderTexture(1600, 1000, 24); var old = camera.targetTexture; var active = RenderTexture.active;
            var image = new Texture2D(1600, 1000, TextureFormat.RGB24, false);
            try {
                camera.targetTexture = target;
                camera.Render(); RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 1600, 1000), 0, 0); image.Apply();
                File.WriteAllBytes(path, image.EncodeToPNG());
            } finally {
                camera.targetTexture = old; RenderTexture.active = active;
                Destroy(target); Destroy(image);
            }
        }
    }
}
