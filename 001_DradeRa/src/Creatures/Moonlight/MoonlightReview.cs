/*
 * Command-line review harness that runs the game in an isolated save, poses the cat models at a
 * fixed spot, writes rendered images and a result text to an output folder, then quits. Install
 * runs before the first scene loads, and only when a review flag is present; it prepares the save
 * and spawns a persistent instance. Start either runs the live Visit camera or drives the capture
 * suite through a stack of nested enumerators, writing any exception to Failure.txt. The review
 * coroutines set up pose, material and camera, call Capture for each view, and restore what they
 * changed in finally blocks. Every file write goes to output, which Start sets.
 */
using System;
using System.Collections;
using DradeRa.Atmosphere;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Creatures.Moonlight
{
    public sealed partial class MoonlightReview : MonoBehaviour
    {
        /// <summary>
        /// The argument that follows this flag names the output folder.
        /// </summary>
        private const string Argument = "-moonlightReview";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            var arguments = System.Environment.GetCommandLineArgs();
            if (!System.Linq.Enumerable.Contains(arguments, Argument) && !System.Linq.Enumerable.Contains(arguments, "-moonlightVisit")) return;
            Application.runInBackground = true;
            // A fresh GUID per run keeps separate runs from sharing one isolated save.
            DradeRaSave.BeginIsolatedContractTest("Moonlight." + Guid.NewGuid().ToString("N"));
            DradeRaSave.ClearKnownProgress();
            // Each mission found under Resources/Missions is marked complete in the isolated save.
            foreach (var mission in Resources.LoadAll<MissionDefinition>("Missions")) SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + mission.MissionId), 1);
            var owner = new GameObject("Moonlight Review");
            // Survives scene loads, so Visit can load another scene and keep running.
            DontDestroyOnLoad(owner);
            owner.AddComponent<MoonlightReview>();
        }

        private string output;

        private IEnumerator Start()
        {
            var arguments = System.Environment.GetCommandLineArgs();
            // When both flags are given, Visit wins. Visit only ends if Moonlight is destroyed,
            // and this path never calls Quit.
            if (System.Linq.Enumerable.Contains(arguments, "-moonlightVisit")) { yield return Visit(); yield break; }
            // Precondition: -moonlightReview must be followed by a path. If it is the last
            // argument, this index is out of range and throws.
            output = arguments[Array.IndexOf(arguments, Argument) + 1];
            System.IO.Directory.CreateDirectory(output);
            // Runs nested enumerators by hand instead of letting Unity nest them, so a single
            // try/catch covers every level. C# does not allow yield return inside a try that has a
            // catch.
            var suite = new System.Collections.Generic.Stack<IEnumerator>();
            suite.Push(Run());
            var failed = false;
            while (suite.Count > 0)
            {
                object current = null;
                bool advanced;
                try { advanced = suite.Peek().MoveNext(); if (advanced) current = suite.Peek().Current; }
                catch (Exception exception) { System.IO.File.WriteAllText(System.IO.Path.Combine(output, "Failure.txt"), exception.ToString()); Debug.LogException(exception); failed = true; break; }
                // A finished enumerator is popped and its parent resumes in the same pass. A
                // yielded IEnumerator is pushed and started at once. Any other value (null or a
                // wait object) goes to Unity, so frames pass.
                if (!advanced) suite.Pop();
                else if (current is IEnumerator nested) suite.Push(nested);
                else yield return current;
            }
            // Exit code 1 after any exception, 0 otherwise.
            Application.Quit(failed ? 1 : 0);
        }

        /// <summary>
        /// Live, isolated-save view that follows Moonlight at Pinewatch.
        /// This is reached only via -moonlightVisit.
        /// </summary>
        private IEnumerator Visit()
        {
            var scene = SceneManager.GetActiveScene();
            if (scene.name != "CartoonDargonVerySmall") yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // Waits in real time so a zero timeScale cannot stall it; the next line then resumes
            // normal time.
            yield return new WaitForSecondsRealtime(3f);
            Time.timeScale = 1f;
            // Found by its full hierarchy path. The follow loop below ends once this object is
            // destroyed.
            var moonlight = GameObject.Find("Generated/Shoreline/Haven Offshore Islands/Pinewatch/Moonlight");
            var dragon = GameObject.FindGameObjectWithTag("Player");
            if (dragon)
            {
                // Control and physics are turned off so the player dragon stays parked 150 units
                // along +x from Moonlight.
                foreach (var controller in dragon.GetComponents<WowDragonController>()) controller.enabled = false;
                var body = dragon.GetComponent<Rigidbody>();
                if (body) body.isKinematic = true;
                dragon.transform.position = moonlight.transform.position + Vector3.right * 150f;
            }
            var camera = Camera.main;
            // Every camera script except URP's camera data component is disabled, so only this
            // loop moves the camera.
            foreach (var behaviour in camera.GetComponents<MonoBehaviour>())
                if (!(behaviour is UnityEngine.Rendering.Universal.UniversalAdditionalCameraData)) behaviour.enabled = false;
            // Detaching keeps the world pose, so parent motion no longer affects the camera.
            camera.transform.SetParent(null, true);
            camera.fieldOfView = 45f;
            camera.nearClipPlane = .02f;
            FantasyDayNightController.Active.SetTimeOfDay(11f);
            Debug.Log("MOONLIGHT_VISIT live Pinewatch view; isolated save; close the app to leave review");
            while (moonlight)
            {
                var target = moonlight.transform.position + Vector3.up * .32f;
                // Frame-rate-independent smoothing: at 60 fps, 1 − e^(−5/60) ≈ 0.08, so the camera
                // covers about 8% of the remaining gap each frame. It settles at offset (1.8, 1.2,
                // 2.3) from a point 0.32 above the cat.
                camera.transform.position = Vector3.Lerp(camera.transform.position, target + new Vector3(1.8f, 1.2f, 2.3f), 1 - Mathf.Exp(-Time.deltaTime * 5f));
                camera.transform.LookAt(target);
                yield return null;
            }
        }

        private IEnumerator CatAtlasSamplingReview(GameObject moonlight, Camera camera)
        {
            // SingleOrDefault throws if two cats match and returns null if none do; the null case
            // is handled on the next line.
            var cat = System.Linq.Enumerable.SingleOrDefault(UnityEngine.Object.FindObjectsByType<CabinCat>(FindObjectsSortMode.None), owner => owner.Cat && owner.Cat.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name == "Sunny Whiskers");
            if (!cat || !cat.Cat) throw new InvalidOperationException("Sunny missing");
            // These components are disabled so that only the sampled clips set the pose and
            // expression.
            cat.enabled = false; moonlight.GetComponent<MoonlightExpressions>().enabled = false;
            var sunny = cat.Cat.gameObject;
            if (sunny == moonlight) throw new InvalidOperationException("Review subjects must be distinct cats");
            foreach (var eye in sunny.GetComponentsInChildren<DradeRa.Creatures.Dragonettes.DragonetteEyeAnimator>()) eye.enabled = false;
            // A fixed world point where each cat is posed in turn; count totals the corrected
            // shots.
            var anchor = new Vector3(-396.2f, 10.956f, -83.38f); var count = 0;
            foreach (var subject in new[] { moonlight, sunny })
            {
                (subject == moonlight ? sunny : moonlight).transform.position = anchor + Vector3.right * 20f;
                subject.transform.position = anchor;
                var skin = subject.GetComponentInChildren<SkinnedMeshRenderer>();
                var original = skin.sharedMaterial;
                // Precondition: the cat material must already have the correction keyword enabled,
                // and the camera must allow MSAA.
                if (!original.IsKeywordEnabled("_CAT_ATLAS_CENTROID") || !camera.allowMSAA) throw new InvalidOperationException("Cat correction or normal camera smoothing absent");
                // Keyword toggles go to a copy, so the shared material is never changed; the
                // finally block puts the original back and destroys the copy.
                var material = new Material(original); var animation = subject.GetComponentInChildren<Animation>(); animation.Stop();
                try
                {
                    skin.sharedMaterial = material;
                    foreach (var pose in new[] { "Watch", "Walk", "Sniff", "Groom" })
                    {
                        var clip = animation.GetClip(pose); if (!clip) throw new InvalidOperationException("Cat clip missing: " + pose);
                        // Samples each clip at a quarter of its length to get a still pose.
                        clip.SampleAnimation(animation.gameObject, clip.length * .25f);
                        foreach (var side in new[] { -1f, 1f })
                        {
                            // Views from each side, a little forward and above. Multiplied by 2 at
                            // the capture, this places the camera 2 m from the target.
                            var direction = (subject.transform.right * side + subject.transform.forward * .4f + Vector3.up * .3f).normalized;
                            // Only the Watch pose also gets an uncorrected baseline, which adds
                            // two extra shots per cat.
                            if (pose == "Watch")
                            {
                                material.DisableKeyword("_CAT_ATLAS_CENTROID");
                                yield return Capture(camera, $"Atlas-{subject.name}-Uncorrected-{side}", anchor + Vector3.up * .33f, direction * 2f);
                            }
                            material.EnableKeyword("_CAT_ATLAS_CENTROID");
                            yield return Capture(camera, $"Atlas-{subject.name}-{pose}-{side}", anchor + Vector3.up * .33f, direction * 2f);
                            // Counts only corrected shots: 4 poses × 2 sides = 8 per cat, 16 in
                            // total.
                            ++count;
                        }
                    }
                }
                finally { skin.sharedMaterial = original; UnityEngine.Object.Destroy(material); }
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(output, "Result.txt"), $"CAPTURED cats=2 correctedPoses={count} clips=4 sides=2 MSAAEnabled={camera.allowMSAA}. Own meshes/textures/rigs untouched; isolated save. Native visual inspection required.");
        }

        /// <summary>
        /// Holder for JsonUtility, which reads into a class. The file must contain a "uv" array.
        /// </summary>
        [Serializable] private sealed class CoatSurface { public Vector2[] uv; }

        private IEnumerator CoatDiagnostic(GameObject cat, Camera camera, Animation animation, SkinnedMeshRenderer skin)
        {
            cat.GetComponent<MoonlightExpressions>().enabled = false; animation.Stop();
            animation.GetClip("Watch").SampleAnimation(animation.gameObject, 0f);
            cat.transform.position = new Vector3(-396.2f, 10.956f, -83.38f);
            // texture is the material's own asset, not a copy. Its filter mode is changed in place
            // and restored in finally.
            var original = skin.sharedMaterial; var texture = (Texture2D)original.GetTexture("_BaseMap"); var filter = texture.filterMode; var originalMSAA = camera.allowMSAA;
            // A cloned mesh, so replacing its UVs leaves the built mesh untouched.
            var material = new Material(original); var originalMesh = skin.sharedMesh; var preciseMesh = UnityEngine.Object.Instantiate(originalMesh);
            var arguments = System.Environment.GetCommandLineArgs();
            var sourceIndex = Array.IndexOf(arguments, "-moonlightCoatSource");
            var rawTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Without this flag, rawTexture stays a blank 2×2 texture and the RawSourceTexture
            // variant renders the same as Original.
            if (sourceIndex >= 0) ImageConversion.LoadImage(rawTexture, System.IO.File.ReadAllBytes(arguments[sourceIndex + 1]));
            var uvIndex = Array.IndexOf(arguments, "-moonlightCoatUVSource");
            if (uvIndex >= 0) preciseMesh.uv = JsonUtility.FromJson<CoatSurface>(System.IO.File.ReadAllText(arguments[uvIndex + 1])).uv;
            try
            {
                skin.sharedMaterial = material;
                foreach (var variant in new[] { "Original", "NoMSAA", "NoEyeProfile", "ZeroNormalScale", "NoNormal", "NoSpecular", "PointAlbedo", "SolidSurface", "RawSourceTexture", "FullPrecisionUV" })
                {
                    // Each variant starts from the original's properties, so changes do not pile
                    // up. MSAA is off only for NoMSAA, and it stays off if it was off to begin
                    // with.
                    material.CopyPropertiesFromMaterial(original); camera.allowMSAA = variant != "NoMSAA" && originalMSAA;
                    if (variant == "NoEyeProfile") material.SetFloat("_EyeSurfaceProfile", 0f);
                    if (variant == "ZeroNormalScale") material.SetFloat("_BumpScale", 0f);
                    texture.filterMode = filter;
                    skin.sharedMesh = variant == "FullPrecisionUV" ? preciseMesh : originalMesh;
                    if (variant == "RawSourceTexture" && sourceIndex >= 0) material.SetTexture("_BaseMap", rawTexture);
                    if (variant == "NoNormal" || variant == "SolidSurface") material.DisableKeyword("_NORMALMAP");
                    if (variant == "NoSpecular" || variant == "SolidSurface") { material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF"); }
                    if (variant == "PointAlbedo") texture.filterMode = FilterMode.Point;
                    if (variant == "SolidSurface") { material.SetTexture("_BaseMap", Texture2D.whiteTexture); material.SetColor("_BaseColor", new Color(.06f, .06f, .06f)); material.SetFloat("_EyeSurfaceProfile", 0f); }
                    // 10 variants × 3 distances = 30 captures, the count stated in the result
                    // text.
                    foreach (var distance in new[] { 2f, 4f, 8f })
                    {
                        var target = cat.transform.position + Vector3.up * .33f;
                        var direction = (cat.transform.right + cat.transform.forward * .4f + Vector3.up * .3f).normalized;
                        yield return Capture(camera, $"Coat-{variant}-{distance:F0}m", target, direction * distance);
                    }
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(output, "Result.txt"), "DIAGNOSTIC: 30 paired native/offscreen views, shipping Moonlight pose at Haven, 2/4/8m. " + $"Texture={texture.width}x{texture.height} {texture.format} mips={texture.mipmapCount}; " + $"mesh={skin.sharedMesh.vertexCount} vertices, builtUV={originalMesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.TexCoord0)}, preciseUV={preciseMesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.TexCoord0)}. Isolated setup; no visual success verdict.");
            }
            finally { skin.sharedMaterial = original; texture.filterMode = filter; camera.allowMSAA = originalMSAA; skin.sharedMesh = originalMesh; UnityEngine.Object.Destroy(preciseMesh); UnityEngine.Object.Destroy(rawTexture); UnityEngine.Object.Destroy(material); }
        }

        private IEnumerator Capture(Camera camera, string name, Vector3 target, Vector3 offset)
        {
            // Aims the camera, then lets one frame pass before rendering.
            camera.transform.position = target + offset;
            camera.transform.LookAt(target);
            yield return null;
            // 1280×720 with a 24-bit depth buffer; the finally block releases it.
            var rt = RenderTexture.GetTemporary(1280, 720, 24);
            var texture = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            var old = camera.targetTexture;
            var activeTexture = RenderTexture.active;
            try
            {
                camera.targetTexture = rt;
                camera.Render();
                RenderTexture.active = rt;
                texture.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                texture.Apply();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(output, name + ".png"), texture.EncodeToPNG());
                // Restored before the native screenshot, so that shot comes from the camera's
                // normal output. The finally block repeats the restore for the exception path.
                camera.targetTexture = old;
                RenderTexture.active = activeTexture;
                // Native screenshots are taken only outside the editor.
                if (!Application.isEditor)
                {
                    // Waits for the end of the frame so the screen holds the fully rendered frame
                    // before it is captured.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(output, name + "-Native.png"));
                    yield return null;
                    yield return null;
                }
            }
            finally { camera.targetTexture = old; RenderTexture.active = activeTexture; Destroy(texture); RenderTexture.ReleaseTemporary(rt); }
        }
    }
}
