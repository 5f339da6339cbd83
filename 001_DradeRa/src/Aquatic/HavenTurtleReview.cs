/*
 * Checks the six Haven turtles over 48 seconds of game time, using the main camera itself as a
 * close follow camera. Capture saves the camera's state, forces every turtle animator to animate
 * even offscreen, and bakes each skinned mesh once as a rest pose. Each half-second sample
 * measures travel, depth, obstacle clearance and rig deformation for all turtles while LateUpdate
 * frames one subject. Afterwards it restores animators and camera, writes Result.txt, throws with
 * the result text on failure, and quits only when asked.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DradeRa.Aquatic
{
    [DefaultExecutionOrder(32001)]
    public sealed class HavenTurtleReview : MonoBehaviour
    {
        Camera reviewCamera; Transform subject;

        public static System.Collections.IEnumerator Capture(string directory, bool quit)
        {
            Directory.CreateDirectory(directory);
            var root = GameObject.Find("Generated/Shoreline/Haven Turtles");
            if (!root) throw new InvalidOperationException("Missing shipping turtles.");
            var turtles = root.transform.Cast<Transform>().ToArray();
            // The turtles are the root's direct children; any count other than six stops the
            // review before the camera is touched.
            if (turtles.Length != 6) throw new InvalidOperationException("Expected six turtles.");
            var owner = new GameObject("Turtle Review").AddComponent<HavenTurtleReview>();
            owner.reviewCamera = Camera.main;
            Camera original = owner.reviewCamera; Vector3 originalPosition = original.transform.position;
            Quaternion originalRotation = original.transform.rotation; float originalFov = original.fieldOfView;
            float originalNear = original.nearClipPlane; original.fieldOfView = 55; original.nearClipPlane = .025f;
            FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>()?.SetTimeOfDay(11);
            var starts = turtles.Select(t => t.transform.position).ToArray();
            var renderers = turtles.Select(t => t.GetComponentInChildren<SkinnedMeshRenderer>()).ToArray();
            var cullingModes = turtles.Select(t => t.GetComponentInChildren<Animator>().cullingMode).ToArray();
            var bakedMesh = new Mesh(); var rest = new Vector3[turtles.Length][]; var travel = new float[6]; var movement = new float[6];
            // AlwaysAnimate keeps offscreen turtles posing, so their baked meshes keep changing;
            // each rest array holds the vertices baked before sampling starts.
            for (int i = 0; i < turtles.Length; i++) { turtles[i].GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate; renderers[i].BakeMesh(bakedMesh); rest[i] = bakedMesh.vertices; }
            bool submerged = true, clearance = true; bool finite = true;
            // Give the turtle's authored waiting, rise, mid-head glances, full
            // sweep and descent some breathing room between maximum-rate frames.
            for (int frame = 0; frame < 96; frame++)
            {
                // Integer division gives each turtle 16 consecutive samples as the camera subject:
                // samples 0 to 15 show turtle 0, and 80 to 95 show turtle 5.
                int subject = frame / 16;
                owner.subject = turtles[subject]; yield return new WaitForSeconds(.5f);
                for (int i = 0; i < turtles.Length; i++)
                {
                    var r = renderers[i]; travel[i] = Mathf.Max(travel[i], Vector3.Distance(starts[i], turtles[i].transform.position));
                    // A turtle whose bounds top reaches 10.35 keeps submerged true only if its
                    // TurtleRoamingController reports OnLand.
                    submerged &= r.bounds.max.y < 10.35f || turtles[i].GetComponent<TurtleRoamingController>()?.OnLand == true;
                    // Any non-trigger collider other than terrain within 0.32 of the bounds center
                    // makes clearance false for the rest of the run.
                    clearance &= !Physics.OverlapSphere(r.bounds.center, .32f, ~0, QueryTriggerInteraction.Ignore).Any(c => c is not TerrainCollider);
                    r.BakeMesh(bakedMesh); var now = bakedMesh.vertices;
                    // Every 17th vertex is compared with the rest vertex at the same index, which
                    // relies on each baked mesh keeping its rest vertex count.
                    for (int v = 0; v < now.Length; v += 17)
                    {
                        finite &= float.IsFinite(now[v].sqrMagnitude); movement[i] = Mathf.Max(movement[i], (now[v] - rest[i][v]).magnitude);
                    }
                }
                // Samples 5 and 13 of each turtle's 16 are captured, giving two images per turtle
                // and twelve in total.
                if (frame % 16 is 5 or 13)
                {
                    string shot = Path.Combine(directory, turtles[subject].name + "-" + frame + ".png");
                    // In batch mode the camera renders into a temporary 1280x720 texture that is
                    // read back and encoded; the previous target and the active texture are
                    // restored afterwards.
                    if (Application.isBatchMode)
                    {
                        var target = new RenderTexture(1280, 720, 24); RenderTexture previousActive = RenderTexture.active;
                        RenderTexture previousTarget = original.targetTexture;
                        original.targetTexture = target; original.Render(); RenderTexture.active = target;
                        var image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                        image.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); image.Apply();
                        File.WriteAllBytes(shot, image.EncodeToPNG());
                        original.targetTexture = previousTarget; RenderTexture.active = previousActive;
                        Destroy(target); Destroy(image);
                    }
                    else
                    {
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(shot);
                    }
                }
            }
            // A pass needs every turtle to have moved more than 2 units from its start and to show
            // rig deformation above 0.001 at some sampled vertex.
            bool pass = submerged && clearance && finite && travel.All(v => v > 2) && movement.All(v => v > .001f);
            string result = $"TURTLE_RUNTIME pass={pass} count=6 submerged={submerged} obstacleClearance={clearance} finite={finite} seconds=48\n";
            for (int i = 0; i < 6; i++) result += $"{turtles[i].name}: travel={travel[i]:F3} rigMovement={movement[i]:F4}\n";
            for (int i = 0; i < 6; i++) turtles[i].GetComponentInChildren<Animator>().cullingMode = cullingModes[i];
            File.WriteAllText(Path.Combine(directory, "Result.txt"), result); Debug.Log(result);
            Destroy(bakedMesh); owner.subject = null; Destroy(owner);
            original.transform.SetPositionAndRotation(originalPosition, originalRotation); original.fieldOfView = originalFov; original.nearClipPlane = originalNear;
            if (!pass) throw new InvalidOperationException(result);
            if (quit) { yield return new WaitForSecondsRealtime(2); Application.Quit(0); }
        }
        void LateUpdate()
        {
            if (!subject || !reviewCamera) return;
            Vector3 target = subject.GetComponentInChildren<Renderer>().bounds.center;
            // The camera sits 1.6 ahead of, 1.5 to the right of and 0.45 above the subject's first
            // renderer bounds center, looking at that center.
            reviewCamera.transform.position = target + subject.forward*1.6f + subject.right*1.5f + Vector3.up*.45f;
            reviewCamera.transform.LookAt(target); reviewCamera.enabled = true;
        }
    }
}
